namespace DwgViewer.App.ViewModels;

/// <summary>
/// Active drawing/modify tool. The pieces name one tool in several ways (the alias switch sets
/// one name, the click handler and previews test another), so those names share one value.
/// </summary>
public enum CadActiveTool
{
    None = 0,
    Pointer = None,
    Select = None,

    Line,
    Polyline,
    Circle,
    Arc,
    Rectangle,
    Box,
    CloudBox,
    Revcloud,
    RevCloud = Revcloud,
    RevisionCloud = Revcloud,
    Hatch,
    Array,
    ArrayCenter = Array,
    ArrayPolar = Array,
    PolarArray = Array,
    Capture,
    Clip,
    BlockWindowPick = Clip,
    Text,
    MText = Text,

    DimLinear,
    DimLin = DimLinear,
    LinearDimension = DimLinear,
    DimAligned,
    DimAli = DimAligned,
    AlignedDimension = DimAligned,
    DimAngular,
    DimAng = DimAngular,
    AngularDimension = DimAngular,
    DimRadius,
    DimRad = DimRadius,
    RadialDimension = DimRadius,
    DimDiameter,
    DimDia = DimDiameter,
    DiameterDimension = DimDiameter,

    Measure,
    MeasureDist = Measure,
    Distance = Measure,
    Area,

    Erase,
    Explode,
    Move,
    Copy,
    Stretch,
    Rotate,
    Scale,
    Mirror,
    Offset,
    Trim,
    Extend,
    Fillet,
    FilletLine = Fillet,
    Chamfer,
    ChamferLine = Chamfer,
    PlotWindow,
    PlotWindowPick = PlotWindow
}
