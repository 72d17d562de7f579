// Stand-in for the ACadSharp package: the entity kinds DwgViewer.Engine reads and writes.
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    public enum TextHorizontalAlignment : short { Left = 0, Center = 1, Right = 2, Aligned = 3, Middle = 4, Fit = 5 }

    public enum TextVerticalAlignmentType : short { Baseline = 0, Bottom = 1, Middle = 2, Top = 3 }

    /// <summary>Constant names for <see cref="TextVerticalAlignmentType"/>, as the engine's switch patterns use them.</summary>
    public static class TextVerticalAlignment
    {
        public const TextVerticalAlignmentType Baseline = TextVerticalAlignmentType.Baseline;
        public const TextVerticalAlignmentType Bottom = TextVerticalAlignmentType.Bottom;
        public const TextVerticalAlignmentType Middle = TextVerticalAlignmentType.Middle;
        public const TextVerticalAlignmentType Top = TextVerticalAlignmentType.Top;
    }

    public enum AttachmentPointType : short
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
    }

    public enum LeaderCreationType : short
    {
        CreatedWithTextAnnotation = 0, CreatedWithToleranceAnnotation = 1, CreatedWithBlockReferenceAnnotation = 2, CreatedWithoutAnnotation = 3,
    }

    public abstract class Entity : CadObject
    {
        public Layer? Layer { get; set; }
        public LineType? LineType { get; set; }
        public Color Color { get; set; } = Color.ByLayer;
        public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
        public bool IsInvisible { get; set; }

        /// <summary>The DXF entity name (group 0).</summary>
        internal abstract string ObjectName { get; }
    }

    public class Line : Entity
    {
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
        internal override string ObjectName => "LINE";
    }

    public class Circle : Entity
    {
        public XYZ Center { get; set; }
        public double Radius { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal override string ObjectName => "CIRCLE";
    }

    public class Arc : Circle
    {
        /// <summary>Radians.</summary>
        public double StartAngle { get; set; }
        /// <summary>Radians.</summary>
        public double EndAngle { get; set; }
        internal override string ObjectName => "ARC";
    }

    public class Point : Entity
    {
        internal XYZ Location { get; set; }
        internal override string ObjectName => "POINT";
    }

    public class Ellipse : Entity
    {
        public XYZ Center { get; set; }
        /// <summary>Relative to the center.</summary>
        public XYZ MajorAxisEndPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double RadiusRatio { get; set; } = 1.0;
        public double StartParameter { get; set; }
        public double EndParameter { get; set; } = Math.PI * 2;
        public bool IsFullEllipse => Math.Abs(StartParameter) < 1e-9 && Math.Abs(EndParameter - Math.PI * 2) < 1e-9;
        internal override string ObjectName => "ELLIPSE";
    }

    public class Solid : Entity
    {
        public XYZ FirstCorner { get; set; }
        public XYZ SecondCorner { get; set; }
        public XYZ ThirdCorner { get; set; }
        public XYZ FourthCorner { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal override string ObjectName => "SOLID";
    }

    public class Spline : Entity
    {
        public List<XYZ> ControlPoints { get; } = new List<XYZ>();
        public List<XYZ> FitPoints { get; } = new List<XYZ>();
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public bool IsClosed { get => (Flags & 1) != 0; set => Flags = value ? (short)(Flags | 1) : (short)(Flags & ~1); }
        internal short Flags { get; set; }
        internal short Degree { get; set; } = 3;
        internal List<double> Knots { get; } = new List<double>();
        internal List<double> Weights { get; } = new List<double>();
        internal override string ObjectName => "SPLINE";
    }

    public class LwPolyline : Entity
    {
        public List<Vertex> Vertices { get; private set; } = new List<Vertex>();
        public bool IsClosed { get => (Flags & 1) != 0; set => Flags = value ? (short)(Flags | 1) : (short)(Flags & ~1); }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        internal short Flags { get; set; }
        internal double Elevation { get; set; }
        internal double ConstantWidth { get; set; }
        internal override string ObjectName => "LWPOLYLINE";

        public override CadObject Clone()
        {
            var clone = (LwPolyline)base.Clone();
            clone.Vertices = Vertices.Select(v => new Vertex(v.Location) { Bulge = v.Bulge, StartWidth = v.StartWidth, EndWidth = v.EndWidth }).ToList();
            return clone;
        }

        public class Vertex
        {
            public Vertex(XY location) { Location = location; }

            public XY Location { get; set; }
            public double Bulge { get; set; }
            internal double StartWidth { get; set; }
            internal double EndWidth { get; set; }
        }
    }

    /// <summary>POLYLINE vertex (VERTEX).</summary>
    public abstract class Vertex : Entity
    {
        public XYZ Location { get; set; }
        internal double Bulge { get; set; }
        internal short Flags { get; set; }
        internal override string ObjectName => "VERTEX";
    }

    public class Vertex2D : Vertex { }

    public class Vertex3D : Vertex { }

    public abstract class Polyline<T> : Entity where T : Vertex
    {
        public SeqendCollection<T> Vertices { get; } = new SeqendCollection<T>();
        public bool IsClosed { get => (Flags & 1) != 0; set => Flags = value ? (short)(Flags | 1) : (short)(Flags & ~1); }
        internal short Flags { get; set; }
        internal override string ObjectName => "POLYLINE";
    }

    public class Polyline2D : Polyline<Vertex2D> { }

    public class Polyline3D : Polyline<Vertex3D> { }

    public class TextEntity : Entity
    {
        public string Value { get; set; } = string.Empty;
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Height { get; set; } = 1.0;
        public double WidthFactor { get; set; } = 1.0;
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        /// <summary>Radians.</summary>
        public double ObliqueAngle { get; set; }
        public TextStyle? Style { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignmentType VerticalAlignment { get; set; }
        internal override string ObjectName => "TEXT";
    }

    public abstract class AttributeBase : TextEntity
    {
        public string Tag { get; set; } = string.Empty;
        /// <summary>Multi-line attribute text (embedded MTEXT), or null.</summary>
        public MText? MText { get; set; }
        /// <summary>Group 70.</summary>
        internal short AttributeFlags { get; set; }
    }

    /// <summary>ATTRIB.</summary>
    public class AttributeEntity : AttributeBase
    {
        internal override string ObjectName => "ATTRIB";
    }

    /// <summary>ATTDEF.</summary>
    public class AttributeDefinition : AttributeBase
    {
        internal string Prompt { get; set; } = string.Empty;
        internal override string ObjectName => "ATTDEF";
    }

    public class MText : Entity
    {
        public string Value { get; set; } = string.Empty;
        public XYZ InsertPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Height { get; set; } = 1.0;
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        public TextStyle? Style { get; set; }
        public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
        internal double RectangleWidth { get; set; }
        internal override string ObjectName => "MTEXT";
    }

    public class Insert : Entity
    {
        public BlockRecord? Block { get; set; }
        public XYZ InsertPoint { get; set; }
        public double XScale { get; set; } = 1.0;
        public double YScale { get; set; } = 1.0;
        internal double ZScale { get; set; } = 1.0;
        /// <summary>Radians.</summary>
        public double Rotation { get; set; }
        public SeqendCollection<AttributeEntity> Attributes { get; private set; } = new SeqendCollection<AttributeEntity>();
        internal override string ObjectName => "INSERT";

        public override CadObject Clone()
        {
            var clone = (Insert)base.Clone();
            clone.Attributes = new SeqendCollection<AttributeEntity>();
            foreach (AttributeEntity a in Attributes) clone.Attributes.Add((AttributeEntity)a.Clone());
            return clone;
        }
    }

    public abstract class Dimension : Entity
    {
        /// <summary>The anonymous *D block holding the drawn geometry.</summary>
        public BlockRecord? Block { get; set; }
        public DimensionStyle? Style { get; set; }
        /// <summary>Group 10.</summary>
        internal XYZ DefinitionPoint { get; set; }
        /// <summary>Group 11.</summary>
        public XYZ TextMiddlePoint { get; set; }
        /// <summary>Group 12.</summary>
        public XYZ InsertionPoint { get; set; }
        /// <summary>Group 1 text override ("" = measured value).</summary>
        public string Text { get; set; } = string.Empty;
        /// <summary>Group 42.</summary>
        public double Measurement { get; internal set; }
        /// <summary>Group 70 (type in the low bits).</summary>
        internal short Flags { get; set; }
        internal override string ObjectName => "DIMENSION";
    }

    public class DimensionDiameter : Dimension { }

    public class DimensionRadius : Dimension { }

    /// <summary>Linear, aligned, angular and ordinate dimensions; their own codes are kept as read.</summary>
    internal sealed class DimensionOther : Dimension { }

    public class Leader : Entity
    {
        public DimensionStyle? Style { get; set; }
        public List<XYZ> Vertices { get; set; } = new List<XYZ>();
        public bool ArrowHeadEnabled { get; set; } = true;
        public LeaderCreationType CreationType { get; set; } = LeaderCreationType.CreatedWithoutAnnotation;
        public double TextWidth { get; set; }
        /// <summary>Group 340: the annotation (MTEXT, TEXT, INSERT ...).</summary>
        public Entity? AssociatedAnnotation { get; internal set; }
        internal short PathType { get; set; }
        internal short HookLineDirection { get; set; }
        internal bool HasHookline { get; set; }
        internal double TextHeight { get; set; }
        internal override string ObjectName => "LEADER";

        public override CadObject Clone()
        {
            var clone = (Leader)base.Clone();
            clone.Vertices = new List<XYZ>(Vertices);
            return clone;
        }
    }
}
