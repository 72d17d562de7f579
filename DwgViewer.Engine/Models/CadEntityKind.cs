namespace DwgViewer.Engine.Models;

/// <summary>Kind of a render entity. Alias names for one kind share one value.</summary>
public enum CadEntityKind
{
    Line,
    Polyline,
    Circle,
    Arc,
    Ellipse,
    Text,
    MText,
    Dimension,
    DimLine,
    Arrow,
    Point,
    Hatch,
    SolidFill,
    BlockInsert,
    DimGroup = Dimension,
    DimensionArc = Dimension,
    Solid = SolidFill,
    Block = BlockInsert
}

/// <summary>Dimension sub-type (Linear=0, Aligned=1, Angular=2, Radius=3, Diameter=4, Ordinate=5).</summary>
public enum CadDimensionSubKind
{
    Linear = 0,
    Aligned = 1,
    Angular = 2,
    Radius = 3,
    Diameter = 4,
    Ordinate = 5,
    LinearVertical = 6,
    LinearHorizontal = Linear,
    Angular3Point = Angular,
    Radial = Radius
}
