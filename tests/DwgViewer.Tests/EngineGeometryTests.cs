/*
 * Exercises the static geometry routines of Cad2DEngineService, through the alias E, in the way
 * the drawing tools call them: dimensions, revision clouds, hatching and boundary finding,
 * transforms, offset, trim and extend, fillet and chamfer, arrays, explode and stretch. GeomBuild
 * makes lines, circles, arcs and polylines with their bounds already computed, because the
 * routines read Bounds. GeomBuild.Pt compares points within a tolerance. Only layer "0" is visible
 * in most calls, so trim, extend and boundary searches look only at entities on that layer. The
 * last two tests check that each tool refuses input it cannot build, and that a refused call
 * leaves its entities unchanged.
 */
using DwgViewer.Engine.Models;
using Xunit;
using E = DwgViewer.Engine.Services.Cad2DEngineService;

namespace DwgViewer.Tests;

/// <summary>Builds entities the way the tools leave them (bounds computed).</summary>
internal static class GeomBuild
{
    /// <summary>
    /// RecomputeBounds runs after every field is set, because it reads the finished geometry.
    /// </summary>
    public static CadRenderEntity Done(CadRenderEntity e) { e.RecomputeBounds(); return e; }

    public static CadRenderEntity Line(double x1, double y1, double x2, double y2, string layer = "0")
        => Done(new() { Kind = CadEntityKind.Line, LayerName = layer, StartPoint = new(x1, y1), EndPoint = new(x2, y2) });

    public static CadRenderEntity Circle(double cx, double cy, double r, string layer = "0")
        => Done(new() { Kind = CadEntityKind.Circle, LayerName = layer, Center = new(cx, cy), RadiusX = r, RadiusY = r });

    public static CadRenderEntity Arc(double cx, double cy, double r, double startDeg, double endDeg)
        => Done(new() { Kind = CadEntityKind.Arc, Center = new(cx, cy), RadiusX = r, RadiusY = r, StartAngleDeg = startDeg, EndAngleDeg = endDeg });

    /// <summary>
    /// The coordinates come as flat x, y pairs, so the array must have an even length.
    /// </summary>
    public static CadRenderEntity Poly(bool closed, params double[] xy)
    {
        var e = new CadRenderEntity { Kind = CadEntityKind.Polyline, IsClosed = closed };
        for (int i = 0; i < xy.Length; i += 2) e.Vertices.Add(new(xy[i], xy[i + 1]));
        return Done(e);
    }

    /// <summary>
    /// Points are compared with an absolute tolerance, and the failure message shows both the
    /// expected and the actual point.
    /// </summary>
    public static void Pt(double x, double y, CadPoint2D? actual, double tol = 1e-6)
    {
        Assert.NotNull(actual);
        Assert.True(Math.Abs(actual!.Value.X - x) <= tol && Math.Abs(actual.Value.Y - y) <= tol,
            $"expected ({x}, {y}), got ({actual.Value.X}, {actual.Value.Y})");
    }
}

public sealed class EngineGeometryTests
{
    /// <summary>
    /// Only layer "0" is visible here, so entities on HIDDEN are ignored as cutters and boundaries.
    /// </summary>
    private static readonly HashSet<string> Visible = ["0"];

    /// <summary>
    /// A 10 by 10 square made of four separate lines, with a circle of radius 2 at its centre
    /// forming a hole.
    /// </summary>
    private static List<CadRenderEntity> SquareOfLinesWithHole() =>
    [
        GeomBuild.Line(0, 0, 10, 0), GeomBuild.Line(10, 0, 10, 10), GeomBuild.Line(10, 10, 0, 10), GeomBuild.Line(0, 10, 0, 0),
        GeomBuild.Circle(5, 5, 2),
    ];

    [Fact]
    public void Dimensions_LinearAlignedAngularRadiusDiameter()
    {
        var lin = new CadRenderEntity();
        // The text point (15,20) lies above the 30 by 10 span, so the dimension is horizontal and
        // measures the X distance of 30.
        E.ConfigureLinearDimension(lin, new(0, 0), new(30, 10), new(15, 20), false);
        Assert.Equal((CadEntityKind.Dimension, CadDimensionSubKind.LinearHorizontal, "30"), (lin.Kind, lin.DimSubKind, lin.TextValue));
        // With the text point to the right at (40,5), the same entity is reconfigured as a
        // vertical dimension of 10, with text rotated 90°.
        E.ConfigureLinearDimension(lin, new(0, 0), new(30, 10), new(40, 5), false);
        Assert.Equal((CadDimensionSubKind.LinearVertical, "10", 90.0), (lin.DimSubKind, lin.TextValue, lin.TextRotationDeg));

        var ali = new CadRenderEntity();
        // The points are 50 apart, a 30-40-50 triangle. The dimension line passes through (-8,6),
        // so it is shifted by the vector (-8,6): it starts at (-8,6) and ends at (30-8, 40+6) =
        // (22,46).
        E.ConfigureAlignedDimension(ali, new(0, 0), new(30, 40), new(-8, 6));
        Assert.Equal((CadDimensionSubKind.Aligned, "50"), (ali.DimSubKind, ali.TextValue));
        GeomBuild.Pt(-8, 6, ali.StartPoint);
        GeomBuild.Pt(22, 46, ali.EndPoint);

        var ang = new CadRenderEntity();
        // Lines along 0° and 90° meeting at the origin, with the pick at (5,5) between them, give
        // a 90° angle centred at the origin.
        Assert.True(E.ConfigureAngularDimension(ang, GeomBuild.Line(0, 0, 10, 0), GeomBuild.Line(0, 0, 0, 10), new(5, 5)));
        Assert.Equal((CadDimensionSubKind.Angular, "90°", 0.0, 90.0), (ang.DimSubKind, ang.TextValue, ang.StartAngleDeg, ang.EndAngleDeg));
        GeomBuild.Pt(0, 0, ang.Center);

        var circle = GeomBuild.Circle(0, 0, 5);
        var rad = new CadRenderEntity();
        // Picking (10,0) on a radius-5 circle puts the extension point on the circle at (5,0).
        E.ConfigureRadialDimension(rad, circle, new(10, 0), false);
        Assert.Equal((CadDimensionSubKind.Radius, "R5"), (rad.DimSubKind, rad.TextValue));
        GeomBuild.Pt(5, 0, rad.DimExtPoint1);
        var dia = new CadRenderEntity();
        E.ConfigureRadialDimension(dia, circle, new(10, 0), true);
        Assert.Equal((CadDimensionSubKind.Diameter, "Ø10"), (dia.DimSubKind, dia.TextValue));
    }

    [Fact]
    public void RevisionCloud_ScallopsBulgeOutwardAroundTheBox()
    {
        // The corners are passed swapped, so the box is 40 wide and 100 tall. 5 arcs along each 40
        // side and 11 along each 100 side make 32 arcs of 5 points each, 160 vertices in all.
        var v = E.CreateRevisionCloudVertices(new(40, 0), new(0, 100));
        // 5 + 11 + 5 + 11 arcs of 5 points each, starting at the top-left corner.
        Assert.Equal(160, v.Count);
        GeomBuild.Pt(0, 100, v[0]);
        // No vertex lies strictly inside the box, and some lie above its top or left of its left
        // side, so every scallop bulges outward.
        Assert.DoesNotContain(v, p => p.X > 1e-9 && p.X < 40 - 1e-9 && p.Y > 1e-9 && p.Y < 100 - 1e-9);
        Assert.True(v.Max(p => p.Y) > 100 && v.Min(p => p.X) < 0);
    }

    [Fact]
    public void Hatch_FromClosedLoopsAndFromPointInside()
    {
        var ents = SquareOfLinesWithHole();
        // Two loops are found: the square, with area 100, and the circle.
        Assert.True(E.TryBuildClosedLoopsFromEntities(ents, out var loops));
        Assert.Equal(2, loops.Count);
        Assert.Equal(100, E.ComputePolygonAbsArea(loops[0]), 3);

        // ANSI31 at scale 1 and 45° gives line sub-entities clipped to the square. The circle loop
        // acts as a hole, so each line stays more than 1.9 from the centre, just under the hole
        // radius of 2.
        var hatch = E.CreateHatchEntityFromLoops(loops, "H", 255, 0, 0, 1, 0.25f, "ANSI31", 1.0, 45.0);
        Assert.NotNull(hatch);
        Assert.NotEmpty(hatch!.SubEntities);
        foreach (var s in hatch.SubEntities)
        {
            Assert.Equal(CadEntityKind.Line, s.Kind);
            Assert.True(new CadBoundingBox2D(-1e-6, -1e-6, 10 + 1e-6, 10 + 1e-6).FullyContains(s.Bounds));
            Assert.True(E.DistancePointToSegment(new(5, 5), s.StartPoint, s.EndPoint) > 1.9, "hatch line crosses the hole");
        }
        // The SOLID pattern gives a SolidFill entity and not pattern lines.
        var solid = E.CreateHatchEntityFromLoops([loops[1]], "H", 255, 0, 0, 1, 0.25f, "SOLID", 1.0, 0);
        Assert.Equal(CadEntityKind.SolidFill, solid!.Kind);

        // A point between the square and the circle returns both the outer loop and the hole loop.
        Assert.True(E.TryFindEnclosingBoundaryAtPoint(ents, Visible, new(1, 1), out var region));
        Assert.Equal(2, region.Count);
        Assert.Equal(100, E.ComputePolygonAbsArea(region[0]), 3);
        // A point inside the circle returns the circle loop itself: a box 4 wide centred at (5,5).
        Assert.True(E.TryFindEnclosingBoundaryAtPoint(ents, Visible, new(5, 5), out var inHole));
        var holeBox = CadBoundingBox2D.FromPoints(inHole[0]);
        GeomBuild.Pt(5, 5, holeBox.Center);
        Assert.Equal(4, holeBox.Width, 2);

        // An outline of two-vertex polylines is found as well.
        List<CadRenderEntity> sides = [GeomBuild.Poly(false, 0, 0, 10, 0), GeomBuild.Poly(false, 10, 0, 10, 10), GeomBuild.Poly(false, 10, 10, 0, 10), GeomBuild.Poly(false, 0, 10, 0, 0)];
        // Four open two-vertex polylines are joined at their shared ends into one boundary, just
        // like the lines.
        Assert.True(E.TryFindEnclosingBoundaryAtPoint(sides, Visible, new(1, 1), out var polyRegion));
        Assert.Equal(100, E.ComputePolygonAbsArea(polyRegion[0]), 3);
    }

    [Fact]
    public void MoveRotateScaleMirror_AsTheToolsCallThem()
    {
        var line = GeomBuild.Line(0, 0, 10, 0);
        E.TransformEntityInPlace(line, p => p.Offset(5, 5));
        GeomBuild.Pt(5, 5, line.StartPoint);
        GeomBuild.Pt(15, 5, line.EndPoint);

        var arc = GeomBuild.Arc(10, 0, 2, 0, 90);
        // The point function rotates the arc's centre, and the separate 90 argument turns its
        // angles from 0–90 to 90–180.
        E.TransformEntityInPlace(arc, p => p.RotateAround(new(0, 0), Math.PI / 2), 90, 1.0);
        GeomBuild.Pt(0, 10, arc.Center);
        Assert.Equal((90.0, 180.0), (arc.StartAngleDeg, arc.EndAngleDeg));

        var circle = GeomBuild.Circle(10, 0, 2);
        // The function moves the centre and the scale of 2 doubles the radius from 2 to 4.
        E.TransformEntityInPlace(circle, p => p.ScaleAround(new(0, 0), 2), 0.0, 2);
        GeomBuild.Pt(20, 0, circle.Center);
        Assert.Equal(4.0, circle.RadiusX);

        var poly = GeomBuild.Poly(false, 1, 0, 3, 2);
        // Mirroring the clone must leave the source polyline's vertices unchanged.
        var mirrored = poly.Clone();
        E.TransformEntityInPlace(mirrored, p => p.MirrorAcross(new(0, 0), new(0, 1)));
        GeomBuild.Pt(-1, 0, mirrored.Vertices[0]);
        GeomBuild.Pt(-3, 2, mirrored.Vertices[1]);
        GeomBuild.Pt(1, 0, poly.Vertices[0]);
    }

    [Fact]
    public void Offset_LineToClickedSide_CircleOutwardAndInward()
    {
        // The click at (5,-3) is below the line, so the offset copy lies 2 below it, at y = -2.
        var off = E.CreateOffsetEntity(GeomBuild.Line(0, 0, 10, 0), new(5, -3), 2);
        GeomBuild.Pt(0, -2, off.StartPoint);
        GeomBuild.Pt(10, -2, off.EndPoint);
        // A click outside the circle grows the radius from 5 to 7, and a click inside shrinks it
        // to 3.
        Assert.Equal(7, E.CreateOffsetEntity(GeomBuild.Circle(0, 0, 5), new(9, 0), 2).RadiusX);
        Assert.Equal(3, E.CreateOffsetEntity(GeomBuild.Circle(0, 0, 5), new(1, 0), 2).RadiusX);
    }

    [Fact]
    public void Trim_RemovesClickedPiece_ExtendReachesNearestBoundary()
    {
        var target = GeomBuild.Line(0, 0, 10, 0);
        var all = new List<CadRenderEntity> { target, GeomBuild.Line(3, -5, 3, 5), GeomBuild.Line(7, -5, 7, 5) };
        // Cutters at x = 3 and x = 7 split the line. Clicking between them removes the middle
        // piece: the target keeps 0 to 3 and a new second piece covers 7 to 10.
        Assert.True(E.TryTrimLineEntity(target, all, Visible, new(5, 0.2), out var second));
        GeomBuild.Pt(3, 0, target.EndPoint);
        GeomBuild.Pt(7, 0, second.StartPoint);
        GeomBuild.Pt(10, 0, second.EndPoint);
        var startPiece = GeomBuild.Line(0, 0, 10, 0);
        all[0] = startPiece;
        // Clicking the start piece removes 0 to 3 by moving the start to x = 3. No second entity
        // is returned.
        Assert.True(E.TryTrimLineEntity(startPiece, all, Visible, new(1, 0), out var none));
        Assert.Null(none);
        GeomBuild.Pt(3, 0, startPiece.StartPoint);

        var ext = GeomBuild.Line(0, 0, 5, 0);
        var bounds = new List<CadRenderEntity> { ext, GeomBuild.Line(10, -5, 10, 5), GeomBuild.Line(20, -5, 20, 5), GeomBuild.Circle(-5, 0, 2) };
        // Clicking near the end extends it to the nearest boundary ahead, x = 10, and not x = 20.
        Assert.True(E.TryExtendLineEntity(ext, bounds, Visible, new(4, 0)));
        GeomBuild.Pt(10, 0, ext.EndPoint);
        // Clicking near the start extends it backward to the nearest crossing of the circle
        // centred at (-5,0) with radius 2, which is x = -3.
        Assert.True(E.TryExtendLineEntity(ext, bounds, Visible, new(0.5, 0)));
        GeomBuild.Pt(-3, 0, ext.StartPoint);
    }

    [Fact]
    public void Fillet_KeepsClickedSides_Chamfer_CutsCorner()
    {
        var l1 = GeomBuild.Line(-10, 0, 10, 0);
        var l2 = GeomBuild.Line(0, -10, 0, 10);
        // The clicks keep the positive halves of both lines. A radius-2 fillet trims them to start
        // at (2,0) and (0,2), and adds an arc centred at (2,2) from 180° to 270°, which touches
        // both lines.
        Assert.True(E.TryFilletLines(l1, new(5, 0), l2, new(0, 5), 2, true, out var arc, out _, out _, out _, out _));
        GeomBuild.Pt(2, 0, l1.StartPoint);
        GeomBuild.Pt(10, 0, l1.EndPoint);
        GeomBuild.Pt(0, 2, l2.StartPoint);
        Assert.Equal(CadEntityKind.Arc, arc!.Kind);
        GeomBuild.Pt(2, 2, arc.Center);
        Assert.Equal((2.0, 180.0, 270.0), (arc.RadiusX, arc.StartAngleDeg, arc.EndAngleDeg));

        var c1 = GeomBuild.Line(0, 0, 10, 0);
        var c2 = GeomBuild.Line(0, 0, 0, 10);
        // Chamfer distances 2 and 3 cut each line back from the corner, and the new segment joins
        // (2,0) to (0,3).
        Assert.True(E.TryChamferLines(c1, new(5, 0), c2, new(0, 5), 2, 3, true, out var cut, out _, out _, out _, out _));
        GeomBuild.Pt(2, 0, cut.StartPoint);
        GeomBuild.Pt(0, 3, cut.EndPoint);
        GeomBuild.Pt(2, 0, c1.StartPoint);
        GeomBuild.Pt(0, 3, c2.StartPoint);
    }

    [Fact]
    public void Array_RectangularAndPolar()
    {
        // A 3 by 2 grid spaced 10 and 20 returns five copies; the original at (0,0) is not among
        // them.
        var rect = E.CreateArrayEntities([GeomBuild.Line(0, 0, 1, 0)],
            new CadArrayParameters { Mode = CadArrayMode.Rectangular, Columns = 3, Rows = 2, ColumnSpacing = 10, RowSpacing = 20 });
        Assert.Equal(new[] { (0.0, 20.0), (10.0, 0.0), (10.0, 20.0), (20.0, 0.0), (20.0, 20.0) },
            rect.Select(e => (e.StartPoint.X, e.StartPoint.Y)).OrderBy(p => p).ToArray());

        // Four items over 360° means 90° steps around the origin. Only the three new copies come
        // back, and RotateItems turns each one, so the first goes from (0,10) to (0,12).
        var polar = E.CreateArrayEntities([GeomBuild.Line(10, 0, 12, 0)],
            new CadArrayParameters { Mode = CadArrayMode.Polar, PolarCount = 4, FillAngleDeg = 360, RotateItems = true });
        Assert.Equal(3, polar.Count);
        GeomBuild.Pt(0, 10, polar[0].StartPoint);
        GeomBuild.Pt(0, 12, polar[0].EndPoint);
        GeomBuild.Pt(-10, 0, polar[1].StartPoint);
        GeomBuild.Pt(0, -10, polar[2].StartPoint);
    }

    [Fact]
    public void Explode_BlockDimensionAndPolyline()
    {
        var attr = GeomBuild.Done(new() { Kind = CadEntityKind.Text, IsBlockAttribute = true, TextValue = "P-1", SourceAcadHandle = 7 });
        var block = GeomBuild.Done(new() { Kind = CadEntityKind.BlockInsert, SourceAcadHandle = 5, SubEntities = [GeomBuild.Line(0, 0, 1, 0), attr] });
        // Exploding the block gives user-created parts with no source handle, and the attribute
        // becomes plain text that keeps its value.
        var parts = E.ExplodeEntity(block);
        Assert.Equal(2, parts.Count);
        Assert.All(parts, p => Assert.True(p.IsUserCreated && !p.IsBlockAttribute && p.SourceAcadHandle == 0));
        Assert.Equal("P-1", parts[1].TextValue);

        var dim = new CadRenderEntity();
        E.ConfigureLinearDimension(dim, new(0, 0), new(10, 0), new(5, 5));
        dim.SubEntities = [GeomBuild.Line(0, 5, 10, 5), GeomBuild.Done(new() { Kind = CadEntityKind.Arrow }), GeomBuild.Done(new() { Kind = CadEntityKind.Text, TextValue = "10" })];
        // A dimension explodes into its sub-entities in their stored order.
        Assert.Equal(new[] { CadEntityKind.Line, CadEntityKind.Arrow, CadEntityKind.Text }, E.ExplodeEntity(dim).Select(p => p.Kind));

        // A closed four-vertex polyline gives four lines, the last one closing from (0,10) back to
        // (0,0).
        var lines = E.ExplodeEntity(GeomBuild.Poly(true, 0, 0, 10, 0, 10, 10, 0, 10));
        Assert.Equal(4, lines.Count);
        GeomBuild.Pt(0, 10, lines[3].StartPoint);
        GeomBuild.Pt(0, 0, lines[3].EndPoint);
    }

    [Fact]
    public void Stretch_MovesOnlyPointsInTheBox_AndWholeEntitiesInside()
    {
        var poly = GeomBuild.Poly(true, 0, 0, 10, 0, 10, 5, 0, 5);
        var dim = new CadRenderEntity();
        E.ConfigureLinearDimension(dim, new(0, 0), new(10, 0), new(5, -8));
        var circle = GeomBuild.Circle(50, 50, 1);
        var across = GeomBuild.Line(9, -3, 9, 8);
        // The displacement is (5,0). Only points inside a box move, and an entity lying wholly
        // inside a box moves as a whole.
        CadBoundingBox2D[] boxes = [new(8, -1, 12, 6), new(45, 45, 55, 55)];
        foreach (var e in new[] { poly, dim, circle, across }) E.StretchEntityInPlace(e, boxes, 5, 0);

        // The two vertices at x = 10 lie in the first box and move to x = 15. The vertices at x =
        // 0 stay.
        Assert.Equal(new CadPoint2D[] { new(0, 0), new(15, 0), new(15, 5), new(0, 5) }, poly.Vertices);
        // The second extension point (10,0) moves to x = 15, so the measured text becomes 15,
        // while the first extension point stays at the origin.
        Assert.Equal("15", dim.TextValue);
        GeomBuild.Pt(0, 0, dim.DimExtPoint1);
        // The circle lies wholly inside the second box, so its centre moves by 5.
        GeomBuild.Pt(55, 50, circle.Center);
        // A line through a box with neither end inside stays put.
        GeomBuild.Pt(9, -3, across.StartPoint);
        GeomBuild.Pt(9, 8, across.EndPoint);

    }

    // ---- rules and refusals ----

    [Fact]
    public void FilletChamfer_RefuseParallelSameOrTooShortLines()
    {
        var a = GeomBuild.Line(0, 0, 10, 0);
        var b = GeomBuild.Line(0, 5, 10, 5);
        // Parallel lines have no corner, so the fillet is refused and no arc is returned.
        Assert.False(E.TryFilletLines(a, new(5, 0), b, new(5, 5), 1, true, out var arc, out _, out _, out _, out _));
        Assert.Null(arc);
        Assert.False(E.TryChamferLines(a, new(5, 0), b, new(5, 5), 1, 1, true, out _, out _, out _, out _, out _));
        // Filleting a line with itself is also refused.
        Assert.False(E.TryFilletLines(a, new(5, 0), a, new(6, 0), 1, true, out _, out _, out _, out _, out _));

        var c = GeomBuild.Line(0, 1, 0, 3);
        // The vertical line runs only from y = 1 to y = 3, too short for a radius-5 fillet, so the
        // call is refused.
        Assert.False(E.TryFilletLines(a, new(5, 0), c, new(0, 2), 5, true, out _, out _, out _, out _, out _));
        // A chamfer distance of 4 is longer than that line, so it is refused. The check after it
        // shows the line was left unchanged.
        Assert.False(E.TryChamferLines(a, new(5, 0), c, new(0, 2), 1, 4, true, out _, out _, out _, out _, out _));
        GeomBuild.Pt(0, 3, c.EndPoint);

        // Zero radius joins the lines at their corner without an arc.
        Assert.True(E.TryFilletLines(a, new(5, 0), c, new(0, 2), 0, true, out var none, out _, out _, out _, out _));
        // No arc is made; the vertical line's start moves down to the corner at (0,0).
        Assert.Null(none);
        GeomBuild.Pt(0, 0, c.StartPoint);
    }

    [Fact]
    public void TrimExtend_NeedAVisibleEdge()
    {
        var target = GeomBuild.Line(0, 0, 10, 0);
        var hiddenCutter = GeomBuild.Line(5, -5, 5, 5, "HIDDEN");
        var farLine = GeomBuild.Line(20, 5, 30, 5);
        // The far line never crosses y = 0, so there is nothing to trim against.
        Assert.False(E.TryTrimLineEntity(target, [target, farLine], Visible, new(5, 0), out _));
        // The only cutter is on the HIDDEN layer, which is not visible.
        Assert.False(E.TryTrimLineEntity(target, [target, hiddenCutter], Visible, new(5, 0), out _));
        // Nothing visible lies ahead of the end: the far line is above the path and the crossing
        // line is hidden. The refused extend leaves the end at (10,0).
        Assert.False(E.TryExtendLineEntity(target, [target, farLine, GeomBuild.Line(15, -5, 15, 5, "HIDDEN")], Visible, new(9, 0)));
        GeomBuild.Pt(10, 0, target.EndPoint);
        // Even with a visible cutter, a circle target is refused by the line trim.
        Assert.False(E.TryTrimLineEntity(GeomBuild.Circle(0, 0, 5), [hiddenCutter], ["0", "HIDDEN"], new(5, 0), out _));
    }

    [Fact]
    public void Offset_Explode_Angular_RefuseWhatTheyCannotBuild()
    {
        // An offset distance of zero yields no entity.
        Assert.Null(E.CreateOffsetEntity(GeomBuild.Line(0, 0, 10, 0), new(5, 3), 0));
        // Offsetting a radius-2 circle inward by 3 would need a negative radius, so nothing is
        // returned.
        Assert.Null(E.CreateOffsetEntity(GeomBuild.Circle(0, 0, 2), new(0.5, 0), 3));
        Assert.Empty(E.ExplodeEntity(GeomBuild.Circle(0, 0, 2)));
        // Parallel lines have no vertex to measure an angle from.
        Assert.False(E.ConfigureAngularDimension(new CadRenderEntity(), GeomBuild.Line(0, 0, 10, 0), GeomBuild.Line(0, 5, 10, 5), new(5, 3)));
        // The point (50,50) is outside every loop.
        Assert.False(E.TryFindEnclosingBoundaryAtPoint(SquareOfLinesWithHole(), Visible, new(50, 50), out _));
        // With only HIDDEN visible, none of the layer-0 entities can form a boundary.
        Assert.False(E.TryFindEnclosingBoundaryAtPoint(SquareOfLinesWithHole(), ["HIDDEN"], new(1, 1), out _));
    }
}
