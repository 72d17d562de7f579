// Stand-in for the ACadSharp package: HATCH with its boundary paths and pattern.
using System.Collections.ObjectModel;
using CSMath;

namespace ACadSharp.Entities
{
    public class Hatch : Entity
    {
        public bool IsSolid { get; set; }
        public HatchPattern Pattern { get; set; } = new HatchPattern("SOLID");
        /// <summary>Radians.</summary>
        public double PatternAngle { get; set; }
        public double PatternScale { get; set; } = 1.0;
        public List<BoundaryPath> Paths { get; set; } = new List<BoundaryPath>();
        public List<XY> SeedPoints { get; set; } = new List<XY>();
        internal double Elevation { get; set; }
        internal XYZ Normal { get; set; } = XYZ.AxisZ;
        internal short Style { get; set; }
        internal short PatternType { get; set; } = 1;
        internal bool IsDouble { get; set; }
        internal override string ObjectName => "HATCH";

        public class BoundaryPath
        {
            /// <summary>Group 92 (2 = polyline).</summary>
            internal int Flags { get; set; }

            public ObservableCollection<Edge> Edges { get; } = new ObservableCollection<Edge>();

            public abstract class Edge { }

            public class Line : Edge
            {
                public XY Start { get; set; }
                public XY End { get; set; }
            }

            public class Arc : Edge
            {
                public XY Center { get; set; }
                public double Radius { get; set; }
                /// <summary>Radians.</summary>
                public double StartAngle { get; set; }
                /// <summary>Radians.</summary>
                public double EndAngle { get; set; }
                public bool CounterClockWise { get; set; } = true;
            }

            public class Ellipse : Edge
            {
                internal XY Center { get; set; }
                /// <summary>Relative to the center.</summary>
                internal XY MajorAxisEndPoint { get; set; }
                internal double MinorToMajorRatio { get; set; } = 1.0;
                /// <summary>Radians.</summary>
                internal double StartAngle { get; set; }
                /// <summary>Radians.</summary>
                internal double EndAngle { get; set; } = Math.PI * 2;
                internal bool CounterClockWise { get; set; } = true;

                public Entity ToEntity() => new Entities.Ellipse
                {
                    Center = new XYZ(Center.X, Center.Y, 0),
                    MajorAxisEndPoint = new XYZ(MajorAxisEndPoint.X, MajorAxisEndPoint.Y, 0),
                    RadiusRatio = MinorToMajorRatio,
                    StartParameter = CounterClockWise ? StartAngle : Math.PI * 2 - EndAngle,
                    EndParameter = CounterClockWise ? EndAngle : Math.PI * 2 - StartAngle,
                };
            }

            /// <summary>Polyline path; each vertex is (x, y, bulge).</summary>
            public class Polyline : Edge
            {
                public List<XYZ> Vertices { get; } = new List<XYZ>();
                internal bool HasBulge { get; set; }
                internal bool IsClosed { get; set; } = true;
            }

            /// <summary>Spline edge, kept for writing; the engine does not draw it.</summary>
            internal class Spline : Edge
            {
                public int Degree;
                public bool Rational;
                public bool Periodic;
                public List<double> Knots = new();
                public List<XYZ> ControlPoints = new(); // z = weight
                public List<XY> FitPoints = new();
                public XY? StartTangent;
                public XY? EndTangent;
            }
        }
    }

    public class HatchPattern
    {
        public HatchPattern(string name) { Name = name; }

        internal string Name { get; set; }

        public List<Line> Lines { get; set; } = new List<Line>();

        public class Line
        {
            /// <summary>Radians.</summary>
            public double Angle { get; set; }
            internal XY BasePoint { get; set; }
            public XY Offset { get; set; }
            internal List<double> DashLengths { get; } = new List<double>();
        }
    }
}
