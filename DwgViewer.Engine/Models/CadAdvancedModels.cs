/*
 * Defines plain value types for 2D CAD work: a combinable set of snap modes with a hit record that
 * pairs a mode with a point, an axis-aligned box with containment and overlap tests, and settings
 * for rectangular or polar arrays. The box's tests take an optional margin that widens this box on
 * every side.
 */
namespace DwgViewer.Engine.Models;

/// <summary>스냅 식별자</summary>
[Flags]
public enum CadOsnapMode
{
    None = 0,
    Endpoint = 1 << 0,
    Midpoint = 1 << 1,
    Center = 1 << 2,
    Node = 1 << 3,
    Quadrant = 1 << 4,
    Intersection = 1 << 5,
    Insertion = 1 << 6,
    Perpendicular = 1 << 7,
    Tangent = 1 << 8,
    Nearest = 1 << 9,
    ApparentIntersection = 1 << 10,
    Extension = 1 << 11,
    GeometricCenter = 1 << 12,
    /// <summary>
    /// Quad has the same bit as Quadrant, so the two names can be swapped freely and setting both
    /// sets only one flag.
    /// </summary>
    Quad = Quadrant
}

public readonly record struct CadOsnapHit(CadOsnapMode Mode, CadPoint2D Point, string KorName, double Priority = 0);

/// <summary>2D 단순화 경계 박스</summary>
public readonly record struct CadBoundingBox2D(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// Inverted extents report a width of 0 rather than a negative width.
    /// </summary>
    public double Width => Math.Max(0, MaxX - MinX);
    public double Height => Math.Max(0, MaxY - MinY);
    public CadPoint2D Center => new((MinX + MaxX) * 0.5, (MinY + MaxY) * 0.5);
    /// <summary>
    /// A NaN in any coordinate fails the ordering comparisons, so such a box reports invalid.
    /// </summary>
    public bool IsValid => MaxX >= MinX && MaxY >= MinY && !double.IsInfinity(MinX) && !double.IsNaN(MinX);

    public bool Contains(CadPoint2D pt, double margin = 0)
        => pt.X >= MinX - margin && pt.X <= MaxX + margin &&
           pt.Y >= MinY - margin && pt.Y <= MaxY + margin;

    public bool FullyContains(CadBoundingBox2D other)
        => other.MinX >= MinX && other.MaxX <= MaxX &&
           other.MinY >= MinY && other.MaxY <= MaxY;

    /// <summary>
    /// Boxes count as overlapping unless they are fully apart on one axis, so touching edges
    /// overlap: with this box at X 0..10 and the other at 10..20, 10 &gt; 10 is false.
    /// </summary>
    public bool Intersects(CadBoundingBox2D other, double margin = 0)
        => !(other.MaxX < MinX - margin || other.MinX > MaxX + margin ||
             other.MaxY < MinY - margin || other.MinY > MaxY + margin);

    public static CadBoundingBox2D FromPoints(IEnumerable<CadPoint2D> points)
    {
        // The starting values are the extremes, so the first usable point sets all four bounds; a
        // single point gives a zero-size box that still counts as valid.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        foreach (var p in points)
        {
            // Points with a NaN or infinite coordinate are skipped and do not widen the box.
            if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) continue;
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
            any = true;
        }
        // If there are no points, or every point was skipped, the result is a fixed 0..100 square,
        // not an invalid box.
        if (!any) return new CadBoundingBox2D(0, 0, 100, 100);
        return new CadBoundingBox2D(minX, minY, maxX, maxY);
    }
}

/// <summary>배열 종류</summary>
public enum CadArrayMode
{
    Rectangular,
    Polar
}

public sealed class CadArrayParameters
{
    /// <summary>
    /// Defaults to Rectangular because that is the enum's zero value.
    /// </summary>
    public CadArrayMode Mode { get; set; }
    public int Columns { get; set; } = 4;
    public int Rows { get; set; } = 3;
    public double ColumnSpacing { get; set; } = 50;
    public double RowSpacing { get; set; } = 50;
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public int PolarCount { get; set; } = 6;
    public double FillAngleDeg { get; set; } = 360;
    public bool RotateItems { get; set; } = true;
}
