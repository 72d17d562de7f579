/*
 * Geometry helpers for a 2D CAD editor. They build revision-cloud outlines and push
 * dimension-style settings onto dimension entities and their children. They turn closed loops into
 * a solid fill or a group of clipped hatch lines, and find those loops in a selection or around a
 * picked seed point. They also clone entities into rectangular or polar arrays. All members are
 * static and share no state. The two loop finders return lists in the form the hatch builder
 * takes: the selection finder puts the largest loop first, and the seed-point finder puts the
 * boundary first with any holes after it.
 */
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    // ─── 구름선(리비전 클라우드) 생성 ────────────────────────────────
    public static List<CadPoint2D> CreateRevisionCloudVertices(CadPoint2D cornerA, CadPoint2D cornerB)
    {
        // Corners may come in any order, so they are sorted into min/max before the outline is
        // built.
        double minX = Math.Min(cornerA.X, cornerB.X), maxX = Math.Max(cornerA.X, cornerB.X);
        double minY = Math.Min(cornerA.Y, cornerB.Y), maxY = Math.Max(cornerA.Y, cornerB.Y);
        // Width and height are floored at 0.5, so a zero-size drag still gives a small visible
        // cloud instead of a degenerate one.
        double w = Math.Max(0.5, maxX - minX), h = Math.Max(0.5, maxY - minY);
        // The target chord per scallop is 22% of the shorter side, clamped to 2..18. For example,
        // a 100×40 box gives 40×0.22 = 8.8.
        double chordTarget = Math.Clamp(Math.Min(w, h) * 0.22, 2.0, 18.0);

        var outputVertices = new List<CadPoint2D>(96);
        // Appends one edge's scallops. It adds each arc's start point and four interior points but
        // never the edge end, because the next edge starts there. The last edge ends at the first
        // vertex, so the closing point is left for the caller's closed shape.
        void AppendEdgeScallops(CadPoint2D start, CadPoint2D end, double outNormalX, double outNormalY)
        {
            double dist = start.DistanceTo(end);
            // With the 100×40 example, the top edge gets round(100/8.8) = 11 arcs. Any edge gets
            // at least 2 and at most 18 arcs, whatever its length.
            int arcCount = Math.Clamp((int)Math.Round(dist / chordTarget), 2, 18);
            double segDx = (end.X - start.X) / arcCount, segDy = (end.Y - start.Y) / arcCount;
            // Bulge height is 34% of one arc's chord. For 100/11 ≈ 9.09 that is about 3.09.
            double sagittaMm = (dist / arcCount) * 0.34;
            for (int i = 0; i < arcCount; i++)
            {
                double x0 = start.X + segDx * i, y0 = start.Y + segDy * i;
                double x1 = start.X + segDx * (i + 1), y1 = start.Y + segDy * (i + 1);
                outputVertices.Add(new CadPoint2D(x0, y0));
                const int subSteps = 4;
                for (int s = 1; s <= subSteps; s++)
                {
                    // Samples fall at t = 0.2, 0.4, 0.6 and 0.8 along the chord. The sine lifts
                    // them outward, peaking near 0.95 of the bulge at t = 0.4 and 0.6, while the
                    // chord endpoints stay on the rectangle.
                    double t = s / (double)(subSteps + 1);
                    double bump = Math.Sin(t * Math.PI) * sagittaMm;
                    outputVertices.Add(new CadPoint2D(
                        x0 + (x1 - x0) * t + outNormalX * bump,
                        y0 + (y1 - y0) * t + outNormalY * bump
                    ));
                }
            }
        }
        // Edges are walked clockwise (top, right, bottom, left) with matching outward normals, so
        // every bulge points away from the box. Each arc adds 5 vertices; the capacity of 96 is
        // only an initial size.
        AppendEdgeScallops(new CadPoint2D(minX, maxY), new CadPoint2D(maxX, maxY), 0.0, 1.0);
        AppendEdgeScallops(new CadPoint2D(maxX, maxY), new CadPoint2D(maxX, minY), 1.0, 0.0);
        AppendEdgeScallops(new CadPoint2D(maxX, minY), new CadPoint2D(minX, minY), 0.0, -1.0);
        AppendEdgeScallops(new CadPoint2D(minX, minY), new CadPoint2D(minX, maxY), -1.0, 0.0);
        return outputVertices;
    }

    // 치수 스타일 변경 시 엔티티 속성 일괄 동기화
    public static void ApplyDimensionStyleToEntity(CadRenderEntity ent, CadDimensionStyleInfo? style)
    {
        // A null style leaves the entity completely untouched, including its bounds.
        if (style is null) return;
        ent.DimensionStyleName = style.Name;
        ent.TextHeight = style.EffectiveTextHeight;
        ent.DimArrowSize = style.EffectiveArrowSize;
        ent.DimExtOffset = style.EffectiveExtOffset;
        ent.DimExtExtension = style.EffectiveExtExtension;
        // The entity's own colour is taken from the style's dimension-line colour. The text colour
        // goes to the separate DimText fields.
        ent.ColorR = style.DimLineColorR;
        ent.ColorG = style.DimLineColorG;
        ent.ColorB = style.DimLineColorB;
        ent.AciColorIndex = style.DimLineAci;
        ent.DimTextColorR = style.TextColorR;
        ent.DimTextColorG = style.TextColorG;
        ent.DimTextColorB = style.TextColorB;
        ent.DimTextAci = style.TextAci;

        // 텍스트 스타일 전파
        ent.TextStyleName    = style.TextStyleName;
        ent.TextFontFile     = style.TextFontFile;
        ent.TextBigFontFile  = style.TextBigFontFile;
        ent.TextWidthFactor  = style.TextWidthFactor;
        ent.TextObliqueDeg   = style.TextObliqueDeg;
        ent.TextIsBold       = style.TextIsBold;

        // Child propagation runs only for Dimension entities that have children. Text children get
        // the text colour, height and font settings; every other child gets only the line colour.
        if (ent.SubEntities.Count > 0 && ent.Kind == CadEntityKind.Dimension)
        {
            foreach (var sub in ent.SubEntities)
            {
                if (sub.Kind == CadEntityKind.Text)
                {
                    sub.ColorR = style.TextColorR;
                    sub.ColorG = style.TextColorG;
                    sub.ColorB = style.TextColorB;
                    sub.AciColorIndex = style.TextAci;
                    sub.TextHeight = style.EffectiveTextHeight;
                    sub.TextStyleName   = style.TextStyleName;
                    sub.TextFontFile    = style.TextFontFile;
                    sub.TextBigFontFile = style.TextBigFontFile;
                    sub.TextWidthFactor = style.TextWidthFactor;
                    sub.TextObliqueDeg  = style.TextObliqueDeg;
                    sub.TextIsBold      = style.TextIsBold;
                    // Text extents depend on the height, font and width factor just set, so each
                    // text child's bounds are refreshed before the parent's.
                    sub.RecomputeBounds();
                }
                else
                {
                    sub.ColorR = style.DimLineColorR;
                    sub.ColorG = style.DimLineColorG;
                    sub.ColorB = style.DimLineColorB;
                    sub.AciColorIndex = style.DimLineAci;
                }
            }
        }
        // Runs last so the parent bounds cover the refreshed children and the new text height.
        ent.RecomputeBounds();
    }

    // ── 해치(Hatch) 단일 시드/닫힌 형상 기반 채우기 보조 ────────────────────────
    public static CadRenderEntity? CreateHatchEntity(List<CadPoint2D> boundaryPolygon, string layerName, byte r, byte g, byte b, short aci, float lw, string patternName, double spacingMm, double angleDeg)
    {
        // A null polygon or one with fewer than three points gives no entity. Otherwise the
        // polygon is passed on as the only loop.
        if (boundaryPolygon == null || boundaryPolygon.Count < 3) return null;
        return CreateHatchEntityFromLoops([boundaryPolygon], layerName, r, g, b, aci, lw, patternName, spacingMm, angleDeg);
    }

    // ── 해치(Hatch) 구멍(Island) 인식 및 패턴 스캔-라인 다중 클리핑 ───────────
    public static CadRenderEntity? CreateHatchEntityFromLoops(List<List<CadPoint2D>> loops, string layerName, byte r, byte g, byte b, short aci, float lw, string patternName, double spacingMm, double angleDeg)
    {
        // Only the first loop's size is checked; any further loops are handed to the clipping step
        // as they are.
        if (loops == null || loops.Count == 0 || loops[0].Count < 3) return null;

        // A null name falls back to ANSI31. Matching is by upper-case substring, so any name
        // containing SOLID, ANSI37 or CROSS takes those paths.
        string upper = (patternName ?? "ANSI31").Trim().ToUpperInvariant();

        // A solid pattern with one loop becomes a single filled polygon. With several loops, holes
        // cannot be shown by one polygon, so the code falls through to dense 0.35 line spacing
        // clipped against all loops.
        if (upper.Contains("SOLID") || upper.Contains("단색"))
        {
            if (loops.Count == 1)
            {
                var solid = new CadRenderEntity
                {
                    Kind = CadEntityKind.SolidFill,
                    LayerName = layerName,
                    ColorR = r, ColorG = g, ColorB = b,
                    AciColorIndex = aci,
                    LineWeightMm = lw,
                    Vertices = [.. loops[0]],
                    IsClosed = true
                };
                solid.RecomputeBounds();
                return solid;
            }
            spacingMm = 0.35;
        }

        // Spacing is kept within 0.3..500. A zero or negative value becomes 0.3, and the solid
        // fallback's 0.35 passes unchanged.
        double safeSpacing = Math.Clamp(spacingMm, 0.3, 500.0);
        double baseAngleRad = angleDeg * Math.PI / 180.0;

        var hatchSubLines = new List<CadRenderEntity>();
        // Hatch lines are capped at 0.18 mm line weight, whatever weight is requested.
        AppendClippedHatchLines(loops, baseAngleRad, safeSpacing, layerName, r, g, b, aci, Math.Min(lw, 0.18f), hatchSubLines);

        // Cross patterns add a second line family turned 90 degrees, clipped against the same
        // loops and appended to the same list.
        if (upper.Contains("ANSI37") || upper.Contains("교차") || upper.Contains("CROSS"))
        {
            AppendClippedHatchLines(loops, baseAngleRad + Math.PI / 2.0, safeSpacing, layerName, r, g, b, aci, Math.Min(lw, 0.18f), hatchSubLines);
        }

        // If clipping produced no lines, for example on a loop too thin for one scan line, no
        // entity is returned.
        if (hatchSubLines.Count == 0) return null;

        // The result is a Polyline with no vertices of its own; the hatch lines live only as its
        // sub-entities.
        var patternGroup = new CadRenderEntity
        {
            Kind = CadEntityKind.Polyline,
            LayerName = layerName,
            ColorR = r, ColorG = g, ColorB = b,
            AciColorIndex = aci,
            LineWeightMm = Math.Min(lw, 0.18f),
            SubEntities = hatchSubLines
        };
        patternGroup.RecomputeBounds();
        return patternGroup;
    }

    // ── 다중 닫힌 윤곽선 자동 인식 및 동심원 구멍(Island) 스캔-라인 다중 클리핑 ─────
    public static bool TryBuildClosedLoopsFromEntities(IReadOnlyList<CadRenderEntity> selectedEntities, out List<List<CadPoint2D>> closedLoops)
    {
        var resultLoops = new List<List<CadPoint2D>>();
        // The out list is assigned before any early return, so a false result still hands back an
        // empty list.
        closedLoops = resultLoops;

        if (selectedEntities == null || selectedEntities.Count == 0) return false;

        var openSegments = new List<(CadPoint2D Start, CadPoint2D End)>();

        // Entities with children are replaced by their children recursively; a parent's own
        // geometry is then ignored.
        void CollectFromEntity(CadRenderEntity ent)
        {
            if (ent.SubEntities.Count > 0)
            {
                foreach (var sub in ent.SubEntities) CollectFromEntity(sub);
                return;
            }

            switch (ent.Kind)
            {
                case CadEntityKind.Circle:
                    // Circles and ellipses become 64-point closed polygons. Radii of 0.1 or less
                    // are skipped as too small.
                    if (ent.RadiusX > 0.1)
                    {
                        const int segC = 64;
                        var circPoly = new List<CadPoint2D>(segC);
                        for (int s = 0; s < segC; s++)
                        {
                            double ang = s * Math.PI * 2.0 / segC;
                            circPoly.Add(new CadPoint2D(
                                ent.Center.X + ent.RadiusX * Math.Cos(ang),
                                ent.Center.Y + ent.RadiusX * Math.Sin(ang)
                            ));
                        }
                        resultLoops.Add(circPoly);
                    }
                    break;

                case CadEntityKind.Ellipse:
                    if (ent.RadiusX > 0.1 && ent.RadiusY > 0.1)
                    {
                        const int segE = 64;
                        var ellPoly = new List<CadPoint2D>(segE);
                        // The ellipse's rotation is read from StartAngleDeg, and each point is
                        // turned by it around the centre.
                        double rotRad = ent.StartAngleDeg * Math.PI / 180.0;
                        double cosRot = Math.Cos(rotRad), sinRot = Math.Sin(rotRad);
                        for (int s = 0; s < segE; s++)
                        {
                            double t = s * Math.PI * 2.0 / segE;
                            double x0 = ent.RadiusX * Math.Cos(t), y0 = ent.RadiusY * Math.Sin(t);
                            ellPoly.Add(new CadPoint2D(
                                ent.Center.X + x0 * cosRot - y0 * sinRot,
                                ent.Center.Y + x0 * sinRot + y0 * cosRot
                            ));
                        }
                        resultLoops.Add(ellPoly);
                    }
                    break;

                case CadEntityKind.Polyline:
                case CadEntityKind.SolidFill:
                    if (ent.Vertices.Count >= 3)
                    {
                        // A polyline counts as a loop if it is flagged closed, if its ends lie
                        // within 1.5 of each other, or if it is the only selected entity. A
                        // duplicated closing point is dropped.
                        if (ent.IsClosed || (ent.Vertices[0].DistanceTo(ent.Vertices[^1]) <= 1.5) || selectedEntities.Count == 1)
                        {
                            var cleanVerts = new List<CadPoint2D>(ent.Vertices);
                            if (cleanVerts.Count > 3 && cleanVerts[0].DistanceTo(cleanVerts[^1]) < 1e-4)
                                cleanVerts.RemoveAt(cleanVerts.Count - 1);
                            
                            if (ComputePolygonAbsArea(cleanVerts) > 0.1)
                            {
                                resultLoops.Add(cleanVerts);
                                // This break leaves the switch, so an accepted loop is not also
                                // broken into segments. A loop of area 0.1 or less drops through
                                // to the segment path below.
                                break;
                            }
                        }
                    }
                    // Otherwise every edge becomes a loose segment, plus the closing edge when the
                    // polyline is flagged closed.
                    for (int k = 0; k < ent.Vertices.Count - 1; k++)
                        openSegments.Add((ent.Vertices[k], ent.Vertices[k + 1]));
                    if (ent.IsClosed && ent.Vertices.Count >= 2)
                        openSegments.Add((ent.Vertices[^1], ent.Vertices[0]));
                    break;

                case CadEntityKind.Line:
                    if (ent.StartPoint.DistanceTo(ent.EndPoint) > 1e-4)
                        openSegments.Add((ent.StartPoint, ent.EndPoint));
                    break;

                case CadEntityKind.Arc:
                    if (ent.RadiusX > 0.1)
                    {
                        // A zero sweep is treated as a full circle. The arc is cut into about one
                        // segment per 6 degrees, kept within 6..60: a 90° arc gives 15, and a 20°
                        // arc gives 3, which is raised to 6.
                        double sweepA = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                        if (sweepA < 1e-5) sweepA = 360.0;
                        int segs = Math.Clamp((int)(sweepA / 6.0), 6, 60);
                        CadPoint2D prev = ent.GetPointOnArc(ent.StartAngleDeg);
                        for (int s = 1; s <= segs; s++)
                        {
                            CadPoint2D cur = ent.GetPointOnArc(ent.StartAngleDeg + (sweepA * s / segs));
                            openSegments.Add((prev, cur));
                            prev = cur;
                        }
                    }
                    break;
            }
        }

        foreach (var e in selectedEntities) CollectFromEntity(e);

        // Loose segments are stitched into loops with a 0.6 end-matching tolerance, only when at
        // least three exist.
        if (openSegments.Count >= 3)
        {
            foreach (var loop in ExtractClosedLoopsFromSegments(openSegments, 0.6))
            {
                if (ComputePolygonAbsArea(loop) > 0.1)
                    resultLoops.Add(loop);
            }
        }

        // Largest area first, so the first loop is the one most likely to be the outer boundary.
        resultLoops.Sort((a, b) => ComputePolygonAbsArea(b).CompareTo(ComputePolygonAbsArea(a)));
        return resultLoops.Count > 0;
    }

    public static bool TryFindEnclosingBoundaryAtPoint(
        IReadOnlyList<CadRenderEntity> entities,
        HashSet<string> visibleLayers,
        CadPoint2D seedPoint,
        out List<List<CadPoint2D>> boundaryAndHoleLoops)
    {
        // Assigned first so the caller gets an empty list on every false return.
        boundaryAndHoleLoops = new List<List<CadPoint2D>>();
        if (entities == null || entities.Count == 0) return false;

        var candidateClosedPolys = new List<List<CadPoint2D>>();
        var rawSegments = new List<(CadPoint2D Start, CadPoint2D End)>();

        void CollectGeometry(CadRenderEntity ent)
        {
            // Children replace a parent recursively; only the top-level entity's layer is checked
            // against the visible set.
            if (ent.SubEntities.Count > 0) { foreach (var sub in ent.SubEntities) CollectGeometry(sub); return; }

            switch (ent.Kind)
            {
                case CadEntityKind.Circle:
                    if (ent.RadiusX > 0.1)
                    {
                        const int segC = 64;
                        var circPoly = new List<CadPoint2D>(segC);
                        for (int s = 0; s < segC; s++)
                        {
                            double ang = s * Math.PI * 2.0 / segC;
                            circPoly.Add(new CadPoint2D(
                                ent.Center.X + ent.RadiusX * Math.Cos(ang),
                                ent.Center.Y + ent.RadiusX * Math.Sin(ang)
                            ));
                        }
                        candidateClosedPolys.Add(circPoly);
                    }
                    break;

                case CadEntityKind.Ellipse:
                    if (ent.RadiusX > 0.1 && ent.RadiusY > 0.1)
                    {
                        const int segE = 64;
                        var ellPoly = new List<CadPoint2D>(segE);
                        double rotRad = ent.StartAngleDeg * Math.PI / 180.0;
                        double cosRot = Math.Cos(rotRad), sinRot = Math.Sin(rotRad);
                        for (int s = 0; s < segE; s++)
                        {
                            double t = s * Math.PI * 2.0 / segE;
                            double x0 = ent.RadiusX * Math.Cos(t), y0 = ent.RadiusY * Math.Sin(t);
                            ellPoly.Add(new CadPoint2D(
                                ent.Center.X + x0 * cosRot - y0 * sinRot,
                                ent.Center.Y + x0 * sinRot + y0 * cosRot
                            ));
                        }
                        candidateClosedPolys.Add(ellPoly);
                    }
                    break;

                case CadEntityKind.Polyline:
                case CadEntityKind.SolidFill:
                    if (ent.Vertices.Count >= 2)
                    {
                        // Unlike the selection version, a lone open polyline is not forced closed
                        // here, and closed ones are kept with no area test. Tiny loops are
                        // filtered later.
                        if (ent.Vertices.Count >= 3 && (ent.IsClosed || ent.Vertices[0].DistanceTo(ent.Vertices[^1]) <= 1.5))
                        {
                            var closedPoly = ent.Vertices.ToList();
                            if (closedPoly.Count > 3 && closedPoly[0].DistanceTo(closedPoly[^1]) < 1e-4)
                                closedPoly.RemoveAt(closedPoly.Count - 1);
                            candidateClosedPolys.Add(closedPoly);
                        }
                        else
                        {
                            for (int k = 0; k < ent.Vertices.Count - 1; k++)
                                rawSegments.Add((ent.Vertices[k], ent.Vertices[k + 1]));
                        }
                    }
                    break;

                case CadEntityKind.Line:
                    if (ent.StartPoint.DistanceTo(ent.EndPoint) > 1e-4)
                        rawSegments.Add((ent.StartPoint, ent.EndPoint));
                    break;

                case CadEntityKind.Arc:
                    if (ent.RadiusX > 0.1)
                    {
                        double sweepDeg = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                        if (sweepDeg < 1e-5) sweepDeg = 360.0;
                        int segs = Math.Clamp((int)(sweepDeg / 6.0), 6, 60);
                        CadPoint2D prev = ent.GetPointOnArc(ent.StartAngleDeg);
                        for (int s = 1; s <= segs; s++)
                        {
                            CadPoint2D cur = ent.GetPointOnArc(ent.StartAngleDeg + (sweepDeg * s / segs));
                            rawSegments.Add((prev, cur));
                            prev = cur;
                        }
                    }
                    break;
            }
        }

        // Only entities on visible layers contribute geometry.
        foreach (var ent in entities)
            if (visibleLayers.Contains(ent.LayerName)) CollectGeometry(ent);

        var enclosingCandidates = new List<(List<CadPoint2D> Poly, double Area)>();
        // Already-closed shapes become boundary candidates only if they contain the seed and
        // exceed 0.2 in area.
        foreach (var cp in candidateClosedPolys)
            if (IsPointInPolygon(seedPoint, cp))
            {
                double area = ComputePolygonAbsArea(cp);
                if (area > 0.2) enclosingCandidates.Add((cp, area));
            }

        if (rawSegments.Count >= 3)
        {
            // Only the 400 segments whose nearer endpoint is closest to the seed are stitched,
            // with a tighter 0.35 tolerance. This bounds the work on large drawings.
            var extracted = ExtractClosedLoopsFromSegments(
                rawSegments.OrderBy(s => (s.Start.DistanceSquaredTo(seedPoint) < s.End.DistanceSquaredTo(seedPoint) ? s.Start : s.End).DistanceTo(seedPoint)).Take(400).ToList(),
                0.35);
            foreach (var ep in extracted)
            {
                double area = ComputePolygonAbsArea(ep);
                if (area > 0.2)
                {
                    // Stitched loops join the candidate list even when they do not contain the
                    // seed, so they can later be picked up as holes.
                    candidateClosedPolys.Add(ep);
                    if (IsPointInPolygon(seedPoint, ep))
                        enclosingCandidates.Add((ep, area));
                }
            }
        }
        
        // Ray casting from the seed is tried only when neither closed shapes nor stitched loops
        // enclose it.
        if (enclosingCandidates.Count == 0 && rawSegments.Count >= 3)
        {
            if (TryTraceEnclosingPolygonByRayCasting(seedPoint, rawSegments, out var rayTracedPoly))
            {
                double rayArea = ComputePolygonAbsArea(rayTracedPoly);
                if (rayArea > 0.2)
                    enclosingCandidates.Add((rayTracedPoly, rayArea));
            }
        }

        if (enclosingCandidates.Count == 0)
            return false;

        // Ascending area: the smallest loop around the seed is the boundary, not some larger frame
        // that also contains it.
        enclosingCandidates.Sort((a, b) => a.Area.CompareTo(b.Area));

        var smallestEnclosingLoop = enclosingCandidates[0].Poly;
        double enclosingArea = enclosingCandidates[0].Area;
        boundaryAndHoleLoops.Add(smallestEnclosingLoop);
        // The outer bounding box gives a quick rejection test before the costlier point-in-polygon
        // checks.
        var outerBounds = CadBoundingBox2D.FromPoints(smallestEnclosingLoop);

        foreach (var cp in candidateClosedPolys)
        {
            double area = ComputePolygonAbsArea(cp);
            // 미세 면적이거나 외곽 경계와 면적이 거의 같은(94% 이상) 폐곡선은 구멍에서 제외
            if (area < 0.2) continue;
            // With an outer area of 100, loops of 94 or more are skipped. This also drops the
            // boundary itself and near-copies of it.
            if (area >= enclosingArea * 0.94) continue; 

            var cpBounds = CadBoundingBox2D.FromPoints(cp);
            if (outerBounds.FullyContains(cpBounds))
            {
                // A loop that contains the seed is not a hole around it, so it is never added as
                // an island.
                if (!IsPointInPolygon(seedPoint, cp))
                {
                    bool liesInsideOuterLoop = true;
                    // About twelve vertices are sampled. A 64-point circle gets stride 5 and tests
                    // indices 0, 5, …, 60, which is 13 points. All sampled points must lie inside
                    // the boundary for the loop to count as a hole.
                    int checkStride = Math.Max(1, cp.Count / 12);
                    for (int i = 0; i < cp.Count; i += checkStride)
                    {
                        if (!IsPointInPolygon(cp[i], smallestEnclosingLoop))
                        {
                            liesInsideOuterLoop = false;
                            break;
                        }
                    }

                    if (liesInsideOuterLoop) boundaryAndHoleLoops.Add(cp);
                }
            }
        }

        return true;
    }

    // ─── 배열 복제 (사각형/원형) ───
    public static List<CadRenderEntity> CreateArrayEntities(
        IReadOnlyList<CadRenderEntity> sourceEntities,
        CadArrayParameters arrayParams)
    {
        var output = new List<CadRenderEntity>();
        // Null or empty input, or missing parameters, give an empty list rather than an exception.
        if (sourceEntities == null || sourceEntities.Count == 0 || arrayParams == null) return output;

        if (arrayParams.Mode == CadArrayMode.Rectangular)
        {
            // Rows and columns are limited to 1..200. A 3×2 grid with two source entities yields
            // (6−1)×2 = 10 clones.
            int cols = Math.Clamp(arrayParams.Columns, 1, 200);
            int rows = Math.Clamp(arrayParams.Rows, 1, 200);
            double colSp = arrayParams.ColumnSpacing;
            double rowSp = arrayParams.RowSpacing;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // Cell (0,0) is where the sources already sit, so it is not cloned.
                    if (r == 0 && c == 0) continue; // 원본 객체는 이미 존재함

                    double dx = c * colSp;
                    double dy = r * rowSp;

                    foreach (var src in sourceEntities)
                    {
                        // Each clone is cleared of selection, marked user-created and given handle
                        // 0, so it carries no handle copied from its source.
                        var clone = src.Clone();
                        clone.IsSelected = false;
                        clone.IsUserCreated = true;
                        clone.SourceAcadHandle = 0;
                        // A pure translation: the angle argument is 0 here, while the rotating
                        // polar branch passes the step angle.
                        TransformEntityInPlace(clone, p => p.Offset(dx, dy), 0.0, 1.0);
                        output.Add(clone);
                    }
                }
            }
        }
        else // Polar
        {
            // At least two items are kept. A near-zero fill angle is read as a full circle.
            int count = Math.Clamp(arrayParams.PolarCount, 2, 360);
            double fillAngle = arrayParams.FillAngleDeg;
            if (Math.Abs(fillAngle) < 1e-4) fillAngle = 360.0;

            // For a full circle the angle is split by count, so the last copy does not land on the
            // original; 360° and 6 items give 60° steps. For a partial fill it is split by count−1
            // so the ends span the whole angle; 180° and 5 items give 45°, 90°, 135° and 180°.
            double stepDeg = (Math.Abs(Math.Abs(fillAngle) - 360.0) < 0.01)
                ? fillAngle / count
                : fillAngle / (count - 1);

            var center = new CadPoint2D(arrayParams.CenterX, arrayParams.CenterY);

            // 원본 객체들의 중심점 계산 (회전 시 복제본의 중심이 정확히 일치하도록 보정)
            var srcBounds = sourceEntities[0].Bounds;
            // The union of all source bounds gives one centre for the group, so the sources move
            // together as one item.
            for (int i = 1; i < sourceEntities.Count; i++)
            {
                var b = sourceEntities[i].Bounds;
                srcBounds = new CadBoundingBox2D(
                    Math.Min(srcBounds.MinX, b.MinX), Math.Min(srcBounds.MinY, b.MinY),
                    Math.Max(srcBounds.MaxX, b.MaxX), Math.Max(srcBounds.MaxY, b.MaxY));
            }
            var srcCenter = srcBounds.Center;

            // Starting at 1 skips angle 0, which is the original; each source gets count−1 copies.
            for (int i = 1; i < count; i++)
            {
                double angDeg = stepDeg * i;
                double angRad = angDeg * Math.PI / 180.0;

                foreach (var src in sourceEntities)
                {
                    var clone = src.Clone();
                    clone.IsSelected = false;
                    clone.IsUserCreated = true;
                    clone.SourceAcadHandle = 0;

                    // With rotation, every point turns around the array centre and the angle is
                    // passed on. Otherwise the clone is only shifted so the group centre follows
                    // the rotated path and keeps its orientation.
                    if (arrayParams.RotateItems)
                    {
                        TransformEntityInPlace(clone, p => p.RotateAround(center, angRad), angDeg, 1.0);
                    }
                    else
                    {
                        var rotatedCenter = srcCenter.RotateAround(center, angRad);
                        double dx = rotatedCenter.X - srcCenter.X;
                        double dy = rotatedCenter.Y - srcCenter.Y;
                        TransformEntityInPlace(clone, p => p.Offset(dx, dy), 0.0, 1.0);
                    }
                    output.Add(clone);
                }
            }
        }

        // Only the new clones are returned, never the sources.
        return output;
    }
}
