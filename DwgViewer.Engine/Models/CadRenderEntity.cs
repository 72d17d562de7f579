using System.Text.RegularExpressions;

namespace DwgViewer.Engine.Models;

/// <summary>
/// Central entity model used for rendering and hit-testing across all supported file types.
/// </summary>
public sealed class CadRenderEntity
{
    /// <summary>Unique runtime identifier for selection and mutation tracking.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public CadEntityKind Kind { get; set; }
    public string LayerName { get; set; } = "0";
    public byte ColorR { get; set; } = 226;
    public byte ColorG { get; set; } = 232;
    public byte ColorB { get; set; } = 240;
    public short AciColorIndex { get; set; } = 7;
    public bool IsColorByLayer { get; set; } = true;
    public string PlotStyleName { get; set; } = "ByLayer";
    public float LineWeightMm { get; set; } = 0.25f;
    public bool IsLineWeightByLayer { get; set; } = true;
    /// <summary>Explicit dash flag preserved from the CAD source linetype name.</summary>
    public bool IsDashed { get; set; }
    /// <summary>True when the linetype name suggests a centre line (center=, *center, *center2, etc.).</summary>
    public bool IsCenterLine { get; set; }
    /// <summary>True when the linetype name suggests a phantom line (phantom, phantom2, etc.).</summary>
    public bool IsPhantomLine { get; set; }
    public bool IsLineTypeByLayer { get; set; } = true;
    public bool IsSelected { get; set; }
    public bool IsUserCreated { get; set; }
    public bool IsInlineEditing { get; set; }

    // ---- Geometry data (coordinates are in drawing/world units = mm for our app) ----
    public CadPoint2D StartPoint { get; set; } = new();
    public CadPoint2D EndPoint { get; set; } = new();
    public List<CadPoint2D> Vertices { get; set; } = [];
    public bool IsClosed { get; set; }
    public CadPoint2D Center { get; set; } = new();
    public double RadiusX { get; set; }
    public double RadiusY { get; set; }
    public double StartAngleDeg { get; set; }
    public double EndAngleDeg { get; set; }
    public double RotationDeg { get; set; }

    // ---- Text data ----
    public string TextValue { get; set; } = string.Empty;
    public double TextHeight { get; set; } = 3.5;
    public double TextRotationDeg { get; set; }
    public CadPoint2D TextPosition { get; set; } = new();
    public string TextStyleName { get; set; } = "Standard";
    /// <summary>Font file referenced by the text style (e.g. "romans.shx", "txt.shx", "arial.ttf").</summary>
    public string TextFontFile { get; set; } = "romans.shx";
    /// <summary>Big font file (for CJK / Unicode characters in DWG TextStyle); empty if not used.</summary>
    public string TextBigFontFile { get; set; } = "whgtxt.shx";
    public float TextWidthFactor { get; set; } = 1.0f;

    // ---- Dimension data ----
    public string DimensionStyleName { get; set; } = "ISO-25";
    public double DimArrowSize { get; set; } = 2.5;
    public double DimExtOffset { get; set; } = 0.625;
    public double DimExtExtension { get; set; } = 1.25;
    public CadPoint2D DimExtPoint1 { get; set; } = new();
    public CadPoint2D DimExtPoint2 { get; set; } = new();
    public CadPoint2D DimLinePoint { get; set; } = new();
    public byte DimTextColorR { get; set; } = 226;
    public byte DimTextColorG { get; set; } = 232;
    public byte DimTextColorB { get; set; } = 240;
    public short DimTextAci { get; set; } = 7;

    // ---- Composite / children ----
    /// <summary>Sub-entities for INSERT blocks or group decomposition.</summary>
    public List<CadRenderEntity> SubEntities { get; set; } = [];
    /// <summary>Block or group name for INSERT entities.</summary>
    public string BlockName { get; set; } = string.Empty;
    public bool IsBlockAttribute { get; set; }
    /// <summary>Tag name for block attribute (ATTDEF) entities.</summary>
    public string AttributeTag { get; set; } = string.Empty;
    /// <summary>Prompt string for block attribute (ATTDEF) entities.</summary>
    public string AttributePrompt { get; set; } = string.Empty;

    // ---- Source provenance ----
    /// <summary>AutoCAD document relative handle value for round-trip write-back.</summary>
    public ulong SourceAcadHandle { get; set; }

    // ---- Computed bounds (updated on mutation) ----
    public CadBoundingBox2D Bounds { get; set; } = new();

    // ---- Text alignment ----
    /// <summary>DXF horizontal alignment: 0=Left, 1=Center, 2=Right</summary>
    public int TextHorizAlign { get; set; }
    /// <summary>DXF vertical alignment: 0=Baseline, 1=Bottom, 2=Middle, 3=Top</summary>
    public int TextVertAlign { get; set; }
    /// <summary>Oblique angle in degrees for italic effect (0 = upright), drawn as a skew.</summary>
    public float TextObliqueDeg { get; set; } = 0f;
    /// <summary>Bold flag from the text style's font flags (0x2000000) or an inline MText bold code.</summary>
    public bool TextIsBold { get; set; } = false;
    /// <summary>True when the source text used an underline format (e.g. \L ... \l).</summary>
    public bool TextIsUnderlined { get; set; } = false;

    // ---- Dimension sub-kind ----
    /// <summary>Sub-type: Linear=0, Aligned=1, Angular=2, Radius=3, Diameter=4, Ordinate=5</summary>
    public CadDimensionSubKind DimSubKind { get; set; } = CadDimensionSubKind.Linear;

    // ---- Clone ----
    public CadRenderEntity Clone() => new()
    {
        Id = Guid.NewGuid(),
        Kind = Kind,
        LayerName = LayerName,
        ColorR = ColorR, ColorG = ColorG, ColorB = ColorB,
        AciColorIndex = AciColorIndex,
        IsColorByLayer = IsColorByLayer,
        PlotStyleName = PlotStyleName,
        LineWeightMm = LineWeightMm,
        IsLineWeightByLayer = IsLineWeightByLayer,
        IsDashed = IsDashed,
        IsCenterLine = IsCenterLine,
        IsPhantomLine = IsPhantomLine,
        IsLineTypeByLayer = IsLineTypeByLayer,
        IsSelected = false,
        IsUserCreated = IsUserCreated,
        IsInlineEditing = false,
        StartPoint = StartPoint,
        EndPoint = EndPoint,
        Vertices = [.. Vertices],
        IsClosed = IsClosed,
        Center = Center,
        RadiusX = RadiusX,
        RadiusY = RadiusY,
        StartAngleDeg = StartAngleDeg,
        EndAngleDeg = EndAngleDeg,
        RotationDeg = RotationDeg,
        TextValue = TextValue,
        TextHeight = TextHeight,
        TextRotationDeg = TextRotationDeg,
        TextPosition = TextPosition,
        TextStyleName = TextStyleName,
        TextFontFile = TextFontFile,
        TextBigFontFile = TextBigFontFile,
        TextWidthFactor = TextWidthFactor,
        TextObliqueDeg = TextObliqueDeg,
        TextIsBold = TextIsBold,
        TextIsUnderlined = TextIsUnderlined,
        TextHorizAlign = TextHorizAlign,
        TextVertAlign = TextVertAlign,
        DimSubKind = DimSubKind,
        DimExtPoint1 = DimExtPoint1,
        DimExtPoint2 = DimExtPoint2,
        DimLinePoint = DimLinePoint,
        DimensionStyleName = DimensionStyleName,
        DimArrowSize = DimArrowSize,
        DimExtOffset = DimExtOffset,
        DimExtExtension = DimExtExtension,
        DimTextColorR = DimTextColorR,
        DimTextColorG = DimTextColorG,
        DimTextColorB = DimTextColorB,
        DimTextAci = DimTextAci,
        SubEntities = SubEntities.Count > 0
                     ? SubEntities.Select(static s => s.Clone()).ToList()
                     : [],
        BlockName = BlockName,
        IsBlockAttribute = IsBlockAttribute,
        AttributeTag = AttributeTag,
        AttributePrompt = AttributePrompt,
        SourceAcadHandle = SourceAcadHandle,
        Bounds = Bounds,   
    };

    // ---- Bounds recomputation ----
    public void RecomputeBounds()
    {
        // For INSERT/block reference: aggregate bounds from all sub-entities
        if (SubEntities.Count > 0)
        {
            // Start at the opposite extremes so the first valid child bounds always replace them;
            // hasAny records whether any child contributed at all.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool hasAny = false;
            foreach (var se in SubEntities)
            {
                // Children are recomputed first, so nested INSERTs aggregate bottom-up through the
                // whole block tree.
                se.RecomputeBounds();
                if (se.Bounds.IsValid)
                {
                    if (se.Bounds.MinX < minX) minX = se.Bounds.MinX;
                    if (se.Bounds.MinY < minY) minY = se.Bounds.MinY;
                    if (se.Bounds.MaxX > maxX) maxX = se.Bounds.MaxX;
                    if (se.Bounds.MaxY > maxY) maxY = se.Bounds.MaxY;
                    hasAny = true;
                }
            }
            // When no child has valid bounds, control falls through to the entity's own Kind so an
            // empty block still gets geometry bounds.
            if (hasAny)
            {
                Bounds = new CadBoundingBox2D(minX, minY, maxX, maxY);
                return;
            }
        }

        switch (Kind)
        {
            case CadEntityKind.Line:
                Bounds = CadBoundingBox2D.FromPoints([StartPoint, EndPoint]);
                break;
            case CadEntityKind.Polyline:
            case CadEntityKind.SolidFill:
                // An empty vertex list yields a zero-size box at the origin rather than calling
                // FromPoints with no points.
                Bounds = Vertices.Count > 0
                    ? CadBoundingBox2D.FromPoints(Vertices)
                    : new CadBoundingBox2D(0, 0, 0, 0);
                break;
            case CadEntityKind.Circle:
                // Only RadiusX is used, so a circle is assumed to be round; RadiusY plays no part
                // here.
                Bounds = new CadBoundingBox2D(
                    Center.X - RadiusX, Center.Y - RadiusX,
                    Center.X + RadiusX, Center.Y + RadiusX);
                break;
            case CadEntityKind.Arc:
                {
                    // Collect extreme points: start, end, and any cardinal angles inside the arc sweep
                    var arcPts = new List<CadPoint2D>(8)
                    {
                        GetPointOnArc(StartAngleDeg),
                        GetPointOnArc(EndAngleDeg)
                    };
                    // Test cardinal angles 0, 90, 180, 270 to catch extremes
                    double[] cardinals = [0, 90, 180, 270];
                    // An arc's axis-aligned extremes can only occur at its endpoints or where it
                    // crosses 0, 90, 180 or 270 degrees; e.g. an arc from 45 to 135 adds the 90
                    // degree top point.
                    foreach (var c in cardinals)
                    {
                        if (IsAngleOnArcSweep(c, StartAngleDeg, EndAngleDeg))
                            arcPts.Add(GetPointOnArc(c));
                    }
                    Bounds = CadBoundingBox2D.FromPoints(arcPts);
                    break;
                }
            case CadEntityKind.Ellipse:
                {
                    // Using the larger radius for both axes gives a square box that contains the
                    // ellipse at any RotationDeg, at the cost of being loose when the radii
                    // differ.
                    double r = Math.Max(RadiusX, RadiusY);
                    Bounds = new CadBoundingBox2D(
                        Center.X - r, Center.Y - r,
                        Center.X + r, Center.Y + r);
                    break;
                }
            case CadEntityKind.Text:
                {
                    // Height is floored at 0.8 and the width factor clamped to 0.3..3 so tiny or
                    // extreme styles still produce a selectable box.
                    double textH = Math.Max(0.8, TextHeight);
                    double wf = Math.Clamp(TextWidthFactor, 0.3f, 3f);
                    // Each newline starts a logical line; a null TextValue is treated as a single
                    // empty line.
                    var lines = (TextValue ?? string.Empty).Split('\n');
                    // Estimate max display character count per logical line.
                    // AutoCAD text formatting codes (\L, \l, \S...;) are invisible
                    // in the final layout and must NOT be counted as visible characters,
                    // otherwise the bounds rectangle is wider and shifts dim-text selection hits.
                    int maxDisplayChars = 1;
                    foreach (var rawLine in lines)
                    {
                        // 0) Convert stack formatting spans before removing other CAD control codes.
                        //    \S38.055/29.19;  -> 38.055
                        //    \S+0.5#-0.2;     -> +0.5
                        // The longer of the two stacked parts is kept.
                        var lineNoStack = rawLine.Contains("\\S", StringComparison.OrdinalIgnoreCase)
                            ? Regex.Replace(
                                rawLine,
                                @"\\[Ss]([^;^#/]*?)([\^#/])([^;]*?);",
                                static m =>
                                {
                                    // Group 1 is the upper part and group 3 the lower part of the
                                    // stack; ties keep the upper part.
                                    var numerator = m.Groups[1].Value;
                                    var denominator = m.Groups[3].Value;
                                    return numerator.Length < denominator.Length
                                        ? denominator
                                        : numerator;
                                })
                            : rawLine;

                        // Only the \L and \l underline codes are stripped here; other formatting
                        // codes still count as visible characters.
                        var cleaned = lineNoStack
                            .Replace("\\L", "").Replace("\\l", "");
                        int nc = 0;
                        // Characters above 127 count double, so "AB" counts 2 and two CJK
                        // characters count 4.
                        foreach (var ch in cleaned) nc += ch > 127 ? 2 : 1;
                        // maxDisplayChars starts at 1 so empty text still gets a minimum width.
                        if (nc > maxDisplayChars) maxDisplayChars = nc;
                    }
                    // Estimate width: each ASCII char ~0.56*H, CJK char ~1.12*H
                    double estimatedWidth = Math.Max(textH * 0.8, maxDisplayChars * textH * 0.56 * wf);
                    // Height includes line spacing
                    int lineCount = lines.Length;
                    // Worked example: 2 lines at height 3.5 give 2 * 3.5 * 1.45 = 10.15 units
                    // tall.
                    double lineSpacing = textH * 1.45;
                    double estimatedHeight = lineCount * lineSpacing;
                    // Horizontal range based on alignment
                    double xLeft = TextHorizAlign switch
                    {
                        1 => TextPosition.X - estimatedWidth * 0.5, // Center
                        2 => TextPosition.X - estimatedWidth,        // Right
                        _ => TextPosition.X,                          // Left
                    };
                    // Example: 10 ASCII characters at height 3.5 and width factor 1 give 10 * 3.5
                    // * 0.56 = 19.6 units wide.
                    double xRight = xLeft + estimatedWidth;
                    // Vertical range based on alignment
                    double yTop, yBot;
                    // Values 0 and 1 and anything out of range fall to the default branch, which
                    // places the top 1.1 * height above the insertion point.
                    switch (TextVertAlign)
                    {
                        case 2: // Middle: center on Y
                            yTop = TextPosition.Y + estimatedHeight * 0.5;
                            yBot = yTop - estimatedHeight;
                            break;
                        case 3: // Top: Y is top edge
                            yTop = TextPosition.Y;
                            yBot = TextPosition.Y - estimatedHeight;
                            break;
                        default: // Baseline / Bottom
                            yTop = TextPosition.Y + textH * 1.1;
                            yBot = yTop - estimatedHeight;
                            break;
                    }

                    // Padding is proportional to height, e.g. 0.7 units for 3.5 high text, on all
                    // four sides.
                    double padding = textH * 0.2; // Small padding for easier selection
                    Bounds = new CadBoundingBox2D(
                        xLeft - padding,
                        yBot - padding,
                        xRight + padding,
                        yTop + padding);
                    break;
                }
            case CadEntityKind.Dimension:
                {
                    var pts = new List<CadPoint2D>(8)
                    {
                        DimExtPoint1, DimExtPoint2, DimLinePoint, TextPosition
                    };
                    // For radius, diameter and angular kinds the centre and a square of RadiusX
                    // around it are added, so the box covers the measured circle as well as the
                    // leader.
                    if (DimSubKind is CadDimensionSubKind.Radius or CadDimensionSubKind.Diameter or CadDimensionSubKind.Angular3Point)
                    {
                        // Include center for radius/diameter/angular leaders.
                        pts.Add(Center);
                        // A radius at or below 0.001 is treated as absent so a zero-radius square
                        // is not added.
                        if (RadiusX > 0.001)
                        {
                            pts.Add(new CadPoint2D(Center.X - RadiusX, Center.Y - RadiusX));
                            pts.Add(new CadPoint2D(Center.X + RadiusX, Center.Y + RadiusX));
                        }
                    }
                    Bounds = CadBoundingBox2D.FromPoints(pts);
                    break;
                }
            case CadEntityKind.Point:
                // A point gets a fixed 1 x 1 unit box so it can still be hit-tested.
                Bounds = new CadBoundingBox2D(
                    StartPoint.X - 0.5, StartPoint.Y - 0.5,
                    StartPoint.X + 0.5, StartPoint.Y + 0.5);
                break;
        }
    }

    /// <summary>Gets a point on an arc at the given angle (degrees, CCW from positive X-axis).</summary>
    public CadPoint2D GetPointOnArc(double angleDeg)
    {
        // Only RadiusX is used, so the point lies on a circle regardless of RadiusY.
        double angleRad = angleDeg * Math.PI / 180.0;
        return new CadPoint2D(Center.X + RadiusX * Math.Cos(angleRad), Center.Y + RadiusX * Math.Sin(angleRad));
    }

    /// <summary>
    /// Checks whether a test angle lies within the arc sweep (CCW from start to end).
    /// All angles in [0, 360).
    /// </summary>
    public static bool IsAngleOnArcSweep(double testDeg, double startDeg, double endDeg)
    {
        double s = NormalizeDeg(startDeg);
        double e = NormalizeDeg(endDeg);
        double t = NormalizeDeg(testDeg);
        // The sweep is measured counter-clockwise from start to end after wrapping, e.g. start 350
        // and end 10 give a 20 degree sweep.
        double sweep = NormalizeDeg(e - s);
        // Equal start and end angles are taken as a full circle, so every test angle lies on the
        // sweep.
        if (sweep < 1e-6) sweep = 360.0;
        // The 0.0001 tolerance keeps a cardinal angle that lands exactly on the end angle inside
        // the sweep.
        return NormalizeDeg(t - s) <= sweep + 0.0001;
    }

    public static double NormalizeDeg(double deg)
    {
        // C# % keeps the dividend's sign, so -90 % 360 is -90 and has 360 added to give 270.
        double d = deg % 360.0;
        return d < 0 ? d + 360.0 : d;
    }
}
