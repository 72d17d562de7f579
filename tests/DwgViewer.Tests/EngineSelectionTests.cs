/*
 * Checks picking, box selection and object snaps of the engine against small shapes built in
 * memory, with layer 0 visible and layer LOCK visible but locked. The Snap helper calls
 * FindNearestOsnap with an aperture of 2 and asserts that any returned mode is one of those
 * requested, so each case can test a single mode. Further cases show that hidden layers are
 * skipped everywhere, while locked layers are skipped for picking and selection but still snap.
 */
using DwgViewer.Engine.Models;
using Xunit;
using static DwgViewer.Tests.GeomBuild;
using E = DwgViewer.Engine.Services.Cad2DEngineService;

namespace DwgViewer.Tests;

public sealed class EngineSelectionTests
{
    private static readonly HashSet<string> Visible = ["0", "LOCK"];
    private static readonly HashSet<string> Locked = ["LOCK"];

    private static CadPoint2D? Snap(IReadOnlyList<CadRenderEntity> ents, double x, double y, CadOsnapMode mode, CadPoint2D? reference = null)
    {
        var hit = E.FindNearestOsnap(ents, Visible, new(x, y), 2.0, mode, reference);
        if (hit is { } h) Assert.True(mode.HasFlag(h.Mode));
        return hit?.Point;
    }

    [Fact]
    public void Osnap_EachModeOnLinesAndCircle()
    {
        CadRenderEntity[] ents = [Line(0, 0, 10, 0), Circle(20, 0, 5), Line(40, 50, 60, 50), Line(50, 40, 50, 60)];
        Pt(0, 0, Snap(ents, 0.3, 0.2, CadOsnapMode.Endpoint));
        Pt(5, 0, Snap(ents, 5.2, 0.3, CadOsnapMode.Midpoint));
        Pt(20, 0, Snap(ents, 20.5, 0.5, CadOsnapMode.Center));
        // Quadrant needs no reference point.
        Pt(20, 5, Snap(ents, 20.3, 5.4, CadOsnapMode.Quadrant));
        Pt(50, 50, Snap(ents, 50.5, 50.6, CadOsnapMode.Intersection));
        // The foot of the perpendicular from (4, 7) onto the line along the x axis is (4, 0).
        Pt(4, 0, Snap(ents, 4.3, 0.5, CadOsnapMode.Perpendicular, new CadPoint2D(4, 7)));
        Pt(3, 0, Snap(ents, 3, 0.5, CadOsnapMode.Nearest));
        // From (30, 30) no entity is within the aperture of 2, so even Nearest returns null.
        Assert.Null(Snap(ents, 30, 30, CadOsnapMode.Endpoint | CadOsnapMode.Nearest));
    }

    [Fact]
    public void Osnap_ArcAcrossZero_PolylineLastAndClosingEdges()
    {
        // Arc from 300° to 60°: its ends and its middle (at 0°) lie on the right side.
        CadRenderEntity[] arc = [Arc(0, 0, 10, 300, 60)];
        Pt(5, 10 * Math.Sin(Math.PI / 3), Snap(arc, 5.3, 8.4, CadOsnapMode.Endpoint));
        Pt(5, -10 * Math.Sin(Math.PI / 3), Snap(arc, 5.3, -8.4, CadOsnapMode.Endpoint));
        // The midpoint is at 0°, halfway along the 120° sweep that crosses zero, not at 180°.
        Pt(10, 0, Snap(arc, 10.4, 0.3, CadOsnapMode.Midpoint));
        Pt(10, 0, Snap(arc, 9.6, -0.3, CadOsnapMode.Quadrant));

        var open = Poly(false, 0, 0, 10, 0, 10, 10, 0, 10);
        var closed = Poly(true, 100, 0, 110, 0, 110, 10, 100, 10);
        CadRenderEntity[] polys = [open, closed];
        // The open polyline's last edge, (10, 10) to (0, 10), has its midpoint at (5, 10); the
        // closed one's closing edge, (100, 10) to (100, 0), has its midpoint at (100, 5).
        Pt(5, 10, Snap(polys, 5.2, 10.4, CadOsnapMode.Midpoint));
        Pt(105, 10, Snap(polys, 105.2, 9.6, CadOsnapMode.Midpoint));
        Pt(100, 5, Snap(polys, 100.3, 5.2, CadOsnapMode.Midpoint));
        Pt(100, 3, Snap(polys, 100.4, 3, CadOsnapMode.Nearest));
        // The perpendicular from (105, 6) meets the closing edge x = 100 at (100, 6).
        Pt(100, 6, Snap(polys, 101, 6, CadOsnapMode.Perpendicular, new CadPoint2D(105, 6)));
        Pt(105, 5, Snap(polys, 105.5, 5.5, CadOsnapMode.GeometricCenter));
        // The open polyline has no closing edge from (0,10) back to (0,0).
        Assert.Null(Snap(polys, 0.5, 5, CadOsnapMode.Midpoint | CadOsnapMode.Nearest));
    }

    [Fact]
    public void HitTest_PicksTheNearestEntityWithinTolerance()
    {
        var line = Line(0, 0, 10, 0);
        var circle = Circle(5, 3, 2);
        CadRenderEntity[] ents = [line, circle];
        // At (2, 0.3) the line is 0.3 away, while the circle of radius 2 about (5, 3) is about
        // 2.04 away.
        Assert.Same(line, E.HitTestEntity(ents, Visible, Locked, new(2, 0.3), 0.5));
        // At (5, 0.8) the line is 0.8 away, beyond the 0.5 tolerance, and the circle only 0.2.
        Assert.Same(circle, E.HitTestEntity(ents, Visible, Locked, new(5, 0.8), 0.5));
        // The circle's centre is 2 from its outline, so a point inside the circle does not count
        // as a hit.
        Assert.Null(E.HitTestEntity(ents, Visible, Locked, new(5, 3), 0.5));
        // On a tie the entity drawn last, on top, is picked.
        var top = Line(0, 0, 10, 0);
        Assert.Same(top, E.HitTestEntity([line, circle, top], Visible, Locked, new(2, 0.3), 0.5));
    }

    [Fact]
    public void BoxSelection_WindowNeedsWholeEntity_CrossingNeedsRealTouch()
    {
        var inside = Line(0, 0, 10, 0);
        var across = Line(5, 5, 30, 5);
        var diagonalOutside = Line(0, 20, 20, 0);
        var circle = Circle(6, 3, 1);
        CadRenderEntity[] ents = [inside, across, diagonalOutside, circle];

        // In window mode only the inside line and the circle, whose bounds are 5–7 by 2–4, lie
        // wholly in the box.
        Assert.Equal(2, E.ApplyBoxSelection(ents, Visible, Locked, new(-1, -1), new(12, 7), false, false));
        Assert.Equal(new[] { true, false, false, true }, ents.Select(e => e.IsSelected));

        // Corners given in the other order make the same box.
        Assert.Equal(3, E.ApplyBoxSelection(ents, Visible, Locked, new(12, 7), new(-1, -1), true, false));
        Assert.Equal(new[] { true, true, false, true }, ents.Select(e => e.IsSelected));

        // With the last flag set, the one entity touched, the crossing line, leaves the selection
        // while the others keep their state, and the return is 1.
        Assert.Equal(1, E.ApplyBoxSelection(ents, Visible, Locked, new(20, 4), new(25, 6), true, true));
        Assert.Equal(new[] { true, false, false, true }, ents.Select(e => e.IsSelected));
    }

    // ---- rules ----

    [Fact]
    public void HiddenAndLockedLayers_AreNotPickedOrSelected_HiddenNotSnapped()
    {
        var locked = Line(0, 0, 10, 0, "LOCK");
        var hidden = Line(0, 1, 10, 1, "OFF");
        CadRenderEntity[] ents = [locked, hidden];

        Assert.Null(E.HitTestEntity(ents, Visible, Locked, new(5, 0.6), 2));
        Assert.Equal(0, E.ApplyBoxSelection(ents, Visible, Locked, new(-1, -1), new(11, 2), true, false));
        Assert.DoesNotContain(ents, e => e.IsSelected);

        // A locked layer still snaps; a hidden one does not.
        Pt(10, 0, Snap(ents, 10.1, 1.1, CadOsnapMode.Endpoint));
        // Requesting no mode gives no snap.
        Assert.Null(Snap(ents, 5, 0.2, CadOsnapMode.None));
    }

    [Fact]
    public void Osnap_LineOffersNoTangent_TangentOnCircleNeedsReference()
    {
        CadRenderEntity[] ents = [Line(0, 0, 10, 0), Circle(20, 0, 5)];
        Assert.Null(Snap(ents, 5, 0.1, CadOsnapMode.Tangent, new CadPoint2D(5, 5)));
        Assert.Null(Snap(ents, 23, 4, CadOsnapMode.Tangent));
        // From (30,0) the tangent points sit at ±60° on the circle.
        Pt(22.5, 5 * Math.Sin(Math.PI / 3), Snap(ents, 23, 4, CadOsnapMode.Tangent, new CadPoint2D(30, 0)));
    }
}
