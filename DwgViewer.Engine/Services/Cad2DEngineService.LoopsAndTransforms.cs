/*
 * Finds closed regions among loose line segments and edits drawing entities in place. Regions come
 * from one of two paths. The first splits segments at their crossings, welds nearby endpoints into
 * a node graph and walks its faces. The second casts 360 rays from a seed point. Both paths rely
 * on the shoelace area and even-odd inside tests defined here. The transform, stretch, layer and
 * fillet helpers write straight into CadRenderEntity fields, and stretching falls back to the
 * general transform for whole moves.
 */
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    /// <summary>
    /// Returns the counterclockwise faces of the arrangement the segments form. Segments are cut at
    /// every crossing, endpoints within weldTol share one node, and dead-end branches are pruned.
    /// Each directed edge is then walked by taking, at every node, the neighbour next clockwise
    /// from the arriving edge. A walk that returns to its starting edge becomes a loop only if its
    /// shoelace area exceeds 0.2. The clockwise outer boundary comes out negative and is dropped.
    /// </summary>
    private static List<List<CadPoint2D>> ExtractClosedLoopsFromSegments(
        List<(CadPoint2D A, CadPoint2D B)> inputSegments,
        double weldTol = 0.35)
    {
        var result = new List<List<CadPoint2D>>();
        // Fewer than three segments cannot enclose an area, so an empty list is returned.
        if (inputSegments.Count < 3) return result;

        // 1. Intersection Splitting
        var splitSegments = new List<(CadPoint2D A, CadPoint2D B)>();
        int count = inputSegments.Count;
        // Every segment is tested against every other, so this pass is quadratic in the segment
        // count.
        for (int i = 0; i < count; i++)
        {
            var s1 = inputSegments[i];
            double len1 = s1.A.DistanceTo(s1.B);
            if (len1 < 1e-4) continue;

            // ts holds the parameters where s1 is cut, with 0 and 1 keeping its own ends. Example:
            // (0,0)-(10,0) crossed at (4,0) gives t 0.4, so ts is 0, 0.4, 1 and the pieces
            // (0,0)-(4,0) and (4,0)-(10,0) are emitted.
            var ts = new List<double> { 0.0, 1.0 };
            for (int j = 0; j < count; j++)
            {
                if (i == j) continue;
                var s2 = inputSegments[j];
                if (TryIntersectSegments(s1.A, s1.B, s2.A, s2.B, out var pInt))
                {
                    // A distance ratio is a valid parameter here because the intersection lies on
                    // s1. Crossings within 0.0001 of an end are ignored since the ends are already
                    // in ts.
                    double t = s1.A.DistanceTo(pInt) / len1;
                    if (t > 0.0001 && t < 0.9999) ts.Add(t);
                }
            }

            ts.Sort();
            for (int k = 0; k < ts.Count - 1; k++)
            {
                double t1 = ts[k];
                double t2 = ts[k + 1];
                // Equal cut parameters, as when two segments cross s1 at the same spot, would give
                // empty pieces, so they are skipped.
                if (t2 - t1 < 0.0001) continue;

                var p1 = new CadPoint2D(
                    s1.A.X + (s1.B.X - s1.A.X) * t1,
                    s1.A.Y + (s1.B.Y - s1.A.Y) * t1);
                var p2 = new CadPoint2D(
                    s1.A.X + (s1.B.X - s1.A.X) * t2,
                    s1.A.Y + (s1.B.Y - s1.A.Y) * t2);

                if (p1.DistanceTo(p2) > 0.001)
                {
                    splitSegments.Add((p1, p2));
                }
            }
        }

        // 2. Build Adjacency Graph (Welded Nodes)
        var nodes = new List<CadPoint2D>();
        // Returns the first node within weldTol, so a node keeps the coordinates of the point that
        // created it. Example: (4,0) then (4.2,0.1) lie 0.22 apart, below the default 0.35, so
        // both get the same id. The search is linear, making the graph build quadratic in piece
        // count.
        int GetNodeId(CadPoint2D pt)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].DistanceTo(pt) < weldTol) return i;
            }
            nodes.Add(pt);
            return nodes.Count - 1;
        }

        var graph = new Dictionary<int, HashSet<int>>();
        foreach (var seg in splitSegments)
        {
            int id1 = GetNodeId(seg.A);
            int id2 = GetNodeId(seg.B);
            if (id1 == id2) continue; // Zero-length segment after welding nodes

            // Neighbours are stored in sets, so several pieces that weld to the same node pair
            // collapse into one undirected edge.
            if (!graph.TryGetValue(id1, out var set1)) graph[id1] = set1 = new HashSet<int>();
            if (!graph.TryGetValue(id2, out var set2)) graph[id2] = set2 = new HashSet<int>();
            set1.Add(id2);
            set2.Add(id1);
        }

        // 3. Dangling Pruning
        bool prunedAny = true;
        // A node with at most one neighbour cannot lie on a closed face. Removing one can leave
        // its neighbour with one, so passes repeat until none removes anything.
        while (prunedAny)
        {
            prunedAny = false;
            // ToList snapshots the entries so the dictionary can change during the pass. The
            // neighbour sets are live, so counts already reflect removals made earlier in the same
            // pass.
            foreach (var kvp in graph.ToList())
            {
                if (kvp.Value.Count <= 1)
                {
                    foreach (int n in kvp.Value)
                    {
                        if (graph.TryGetValue(n, out var nSet)) nSet.Remove(kvp.Key);
                    }
                    graph.Remove(kvp.Key);
                    prunedAny = true;
                }
            }
        }

        // After pruning, every remaining node has two or more neighbours, and a cycle needs at
        // least three nodes.
        if (graph.Count < 3) return result;

        // 4. Sort neighbors by polar angle
        var sortedGraph = new Dictionary<int, List<int>>();
        foreach (var kvp in graph)
        {
            int u = kvp.Key;
            var neighbors = kvp.Value;
            CadPoint2D ptU = nodes[u];
            // Atan2 ascending orders neighbours counterclockwise starting just past -180°.
            // Example: neighbours to the south, east, north and west sort as S, E, N, W.
            var sList = neighbors.OrderBy(n =>
            {
                CadPoint2D ptN = nodes[n];
                return Math.Atan2(ptN.Y - ptU.Y, ptN.X - ptU.X);
            }).ToList();
            sortedGraph[u] = sList;
        }

        // 5. Boundary walking
        var visitedEdges = new HashSet<(int, int)>();

        // visitedEdges marks each directed edge once, so each face is traced once, and the reverse
        // of an edge belongs to the adjacent face. Edges walked by a walk that never closes stay
        // marked as well.
        foreach (var kvp in sortedGraph)
        {
            int startNode = kvp.Key;
            var sN = kvp.Value;

            foreach (int nextNode in sN)
            {
                if (visitedEdges.Contains((startNode, nextNode))) continue;

                var polyIds = new List<int>();
                int curr = startNode;
                int next = nextNode;
                bool isClosed = false;

                // The 500-step cap ends runaway walks; a face with more edges than that is not
                // reported.
                for (int step = 0; step < 500; step++)
                {
                    if (visitedEdges.Contains((curr, next)))
                    {
                        isClosed = (curr == startNode && next == nextNode && polyIds.Count >= 3);
                        break;
                    }

                    visitedEdges.Add((curr, next));
                    polyIds.Add(curr);

                    // Pruning left every node with at least two neighbours, so this only guards
                    // the lookup.
                    if (!sortedGraph.TryGetValue(next, out var nNeighbors) || nNeighbors.Count < 2)
                        break;

                    int idx = nNeighbors.IndexOf(curr);
                    if (idx < 0) break;

                    // Find the next neighbor in clockwise order (the most 'left' turn when traveling from curr to next)
                    int nextConnIdx = (idx - 1 + nNeighbors.Count) % nNeighbors.Count;
                    // Example: arriving at a node from its west neighbour with ordering S, E, N, W
                    // gives idx 3, and idx-1 picks N. A walk heading east therefore turns north,
                    // keeping the face on its left.
                    int nextNextNode = nNeighbors[nextConnIdx];

                    curr = next;
                    next = nextNextNode;

                    // Fully closed cycle back to original step start
                    if (curr == startNode && next == nextNode && polyIds.Count >= 3)
                    {
                        isClosed = true;
                        break;
                    }
                }

                if (isClosed && polyIds.Count >= 3)
                {
                    // Face vertices are the welded node positions in walk order.
                    var poly = polyIds.Select(id => nodes[id]).ToList();
                    double signedArea = ComputePolygonSignedArea(poly);
                    // Keep only faces with a positive (counter-clockwise) shoelace area.
                    if (signedArea > 0.2)
                    {
                        result.Add(poly);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Casts one ray per degree from seed and keeps the nearest segment hit beyond 0.05 along each
    /// ray; the hits in angle order form a star-shaped outline around the seed. Fewer than 324
    /// hits, or a seed that does not test inside the outline, return false with polygon empty.
    /// Simplification leaving under three points also returns false.
    /// </summary>
    private static bool TryTraceEnclosingPolygonByRayCasting(
        CadPoint2D seed, List<(CadPoint2D A, CadPoint2D B)> segments, out List<CadPoint2D> polygon)
    {
        polygon = new List<CadPoint2D>();
        var rayHits = new CadPoint2D?[360];
        int hits = 0;

        for (int i = 0; i < 360; i++)
        {
            double rad = i * Math.PI * 2.0 / 360.0;
            double rx = Math.Cos(rad);
            double ry = Math.Sin(rad);

            double minD = double.MaxValue;
            CadPoint2D best = default;

            for (int s = 0; s < segments.Count; s++)
            {
                var a = segments[s].A;
                var b = segments[s].B;

                double sx = b.X - a.X;
                double sy = b.Y - a.Y;

                // Solves seed + t·r = a + u·s with 2D cross products: t is the distance along the
                // unit ray and u the position on the segment from a (0) to b (1). A near-zero
                // denom means the ray and segment are parallel. Example: seed (0,0), ray (1,0),
                // segment (5,-1)-(5,1) gives denom 2, t 5, u 0.5, hit (5,0).
                double denom = rx * sy - ry * sx;
                if (Math.Abs(denom) < 1e-9) continue;

                double ox = a.X - seed.X;
                double oy = a.Y - seed.Y;

                double t = (ox * sy - oy * sx) / denom;
                double u = (ox * ry - oy * rx) / denom;

                // A small minimum hit distance (0.05mm) allows narrow 
                // inner room corridors and tight door frames in dense DWG plans.
                if (t > 0.05 && u >= -0.0001 && u <= 1.0001 && t < minD)
                {
                    minD = t;
                    best = new CadPoint2D(seed.X + t * rx, seed.Y + t * ry);
                }
            }

            if (minD < double.MaxValue)
            {
                rayHits[i] = best;
                hits++;
            }
        }

        // At least 90% of the rays must hit a boundary.
        // If a boundary segment is missing or a door is open, too many rays escape 
        // and the region is simply NOT filled.
        if (hits < 324) return false;

        // Hits are appended in ray order, so the outline goes counterclockwise around the seed;
        // rays that missed are skipped.
        var candidate = new List<CadPoint2D>(hits);
        for (int i = 0; i < 360; i++)
        {
            if (rayHits[i].HasValue) candidate.Add(rayHits[i]!.Value);
        }

        if (candidate.Count < 3) return false;
        // An outline that folds over itself can leave the seed outside by the even-odd rule, and
        // such a trace is rejected.
        if (!IsPointInPolygon(seed, candidate)) return false;

        // Hits along one straight wall are nearly collinear, and simplifying at 0.12 reduces them
        // toward the wall corners.
        polygon = SimplifyCollinearPolygon(candidate, 0.12);
        return polygon.Count >= 3;
    }

    /// <summary>
    /// Drops vertices lying within toleranceMm of the chord between their two neighbours. Passes
    /// repeat until none drops or four or fewer points remain. Inputs of four or fewer points come
    /// back as the same list instance.
    /// </summary>
    private static List<CadPoint2D> SimplifyCollinearPolygon(List<CadPoint2D> pts, double toleranceMm)
    {
        if (pts.Count <= 4) return pts;

        var current = new List<CadPoint2D>(pts);
        bool merged = true;

        while (merged && current.Count > 4)
        {
            merged = false;
            var simplified = new List<CadPoint2D>(current.Count);
            int n = current.Count;

            for (int i = 0; i < n; i++)
            {
                // Neighbours come from the previous pass, not from simplified, so adjacent points
                // can both drop in one pass; the outer loop then re-checks the result.
                var p0 = current[(i - 1 + n) % n];
                var p1 = current[i];
                var p2 = current[(i + 1) % n];

                if (DistancePointToSegment(p1, p0, p2) <= toleranceMm)
                {
                    merged = true;
                    // Drop p1
                }
                else
                {
                    simplified.Add(p1);
                }
            }

            // A pass that would leave fewer than three points is discarded, and the previous
            // pass's points are returned.
            if (simplified.Count < 3) break;
            current = simplified;
        }

        return current;
    }

    /// <summary>
    /// Even-odd test with a ray toward +x: each edge that straddles pt.Y and crosses right of pt
    /// toggles inside. Example: square (0,0),(2,0),(2,2),(0,2) with pt (1,1) has only the x=2 edge
    /// crossing right of pt, so the result is true. Points exactly on an edge may land either way.
    /// </summary>
    public static bool IsPointInPolygon(CadPoint2D pt, IReadOnlyList<CadPoint2D> polygon)
    {
        if (polygon == null || polygon.Count < 3) return false;
        bool inside = false;
        int count = polygon.Count;
        // j trails i, so the first pass checks the closing edge from the last vertex to the first.
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            if (((pi.Y > pt.Y) != (pj.Y > pt.Y)) &&
                (pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y + 1e-15) + pi.X))
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>
    /// Shoelace formula, positive for counterclockwise order with Y up. Example:
    /// (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0, summing to 2, so the area is 1. The modulo
    /// supplies the closing edge; null or under three points gives 0.
    /// </summary>
    public static double ComputePolygonSignedArea(IReadOnlyList<CadPoint2D> poly)
    {
        if (poly == null || poly.Count < 3) return 0;
        double area = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            area += (a.X * b.Y) - (b.X * a.Y);
        }
        return area * 0.5;
    }

    public static double ComputePolygonAbsArea(IReadOnlyList<CadPoint2D> poly)
    {
        return Math.Abs(ComputePolygonSignedArea(poly));
    }

    /// <summary>
    /// Maps every point field through pointTransformer whatever the Kind, so fields unused by that
    /// kind move too. Radii, text height and dimension sizes scale by scaleFactor, and angles shift
    /// by angleDeltaDeg. These two values are not derived from the transformer, so callers pass
    /// matching ones, e.g. angleDeltaDeg 90 with a 90° rotation. Both radii share one factor, so
    /// only uniform scaling is expressible.
    /// </summary>
    public static void TransformEntityInPlace(
        CadRenderEntity ent,
        Func<CadPoint2D, CadPoint2D> pointTransformer,
        double angleDeltaDeg = 0,
        double scaleFactor = 1.0)
    {
        // Children are transformed first, each recomputing its own bounds before the parent's.
        if (ent.SubEntities.Count > 0)
        {
            foreach (var sub in ent.SubEntities)
            {
                TransformEntityInPlace(sub, pointTransformer, angleDeltaDeg, scaleFactor);
            }
        }

        ent.StartPoint = pointTransformer(ent.StartPoint);
        ent.EndPoint = pointTransformer(ent.EndPoint);

        for (int i = 0; i < ent.Vertices.Count; i++)
        {
            ent.Vertices[i] = pointTransformer(ent.Vertices[i]);
        }

        ent.Center = pointTransformer(ent.Center);
        ent.RadiusX *= scaleFactor;
        ent.RadiusY *= scaleFactor;
        ent.StartAngleDeg = CadRenderEntity.NormalizeDeg(ent.StartAngleDeg + angleDeltaDeg);
        ent.EndAngleDeg = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg + angleDeltaDeg);

        ent.TextPosition = pointTransformer(ent.TextPosition);
        ent.TextHeight *= scaleFactor;
        ent.TextRotationDeg = CadRenderEntity.NormalizeDeg(ent.TextRotationDeg + angleDeltaDeg);

        ent.DimExtPoint1 = pointTransformer(ent.DimExtPoint1);
        ent.DimExtPoint2 = pointTransformer(ent.DimExtPoint2);
        ent.DimLinePoint = pointTransformer(ent.DimLinePoint);
        ent.DimArrowSize *= scaleFactor;
        ent.DimExtOffset *= scaleFactor;
        ent.DimExtExtension *= scaleFactor;

        ent.RecomputeBounds();
    }

    /// <summary>
    /// Moves by (dx,dy) only the parts of ent that lie in any crossing box. An entity fully inside
    /// one box is translated whole.
    /// </summary>
    public static void StretchEntityInPlace(
        CadRenderEntity ent,
        IReadOnlyList<CadBoundingBox2D> crossingBoxes,
        double dx,
        double dy)
    {
        bool IsPointInCrossings(CadPoint2D pt)
        {
            foreach (var box in crossingBoxes)
            {
                if (box.Contains(pt))
                {
                    return true;
                }
            }
            return false;
        }

        // 1. Check if entity is completely inside the crossing box (full move)
        bool isFullyInside = false;
        foreach (var box in crossingBoxes)
        {
            if (box.FullyContains(ent.Bounds))
            {
                isFullyInside = true;
                break;
            }
        }

        if (isFullyInside)
        {
            TransformEntityInPlace(ent, p => p.Offset(dx, dy));
            return;
        }

        // 2. Compound entities stretch each sub-entity separately
        if (ent.SubEntities.Count > 0)
        {
            foreach (var sub in ent.SubEntities)
            {
                StretchEntityInPlace(sub, crossingBoxes, dx, dy);
            }
            // Also transform direct text labels if present
            if (IsPointInCrossings(ent.TextPosition))
            {
                ent.TextPosition = ent.TextPosition.Offset(dx, dy);
            }
            ent.RecomputeBounds();
            return;
        }

        // 3. Process distinct entity kinds
        switch (ent.Kind)
        {
            case CadEntityKind.Line:
            {
                // Moving only the endpoints inside a box stretches the line when one is inside and
                // translates it when both are.
                bool stretchStart = IsPointInCrossings(ent.StartPoint);
                bool stretchEnd = IsPointInCrossings(ent.EndPoint);

                if (stretchStart) ent.StartPoint = ent.StartPoint.Offset(dx, dy);
                if (stretchEnd) ent.EndPoint = ent.EndPoint.Offset(dx, dy);
                ent.RecomputeBounds();
                break;
            }
            case CadEntityKind.Polyline:
            case CadEntityKind.SolidFill:
            {
                // Each vertex is tested separately, so a box around part of a polyline drags only
                // those corners.
                for (int i = 0; i < ent.Vertices.Count; i++)
                {
                    if (IsPointInCrossings(ent.Vertices[i]))
                    {
                        ent.Vertices[i] = ent.Vertices[i].Offset(dx, dy);
                    }
                }
                ent.RecomputeBounds();
                break;
            }
            case CadEntityKind.Dimension:
            {
                bool ext1In = IsPointInCrossings(ent.DimExtPoint1);
                bool ext2In = IsPointInCrossings(ent.DimExtPoint2);
                bool dimLineIn = IsPointInCrossings(ent.DimLinePoint) || IsPointInCrossings(ent.TextPosition);

                if (ext1In) ent.DimExtPoint1 = ent.DimExtPoint1.Offset(dx, dy);
                if (ext2In) ent.DimExtPoint2 = ent.DimExtPoint2.Offset(dx, dy);
                // The dimension line also follows when both measured points move, so the dimension
                // keeps its offset from the geometry.
                if (dimLineIn || (ext1In && ext2In))
                {
                    ent.DimLinePoint = ent.DimLinePoint.Offset(dx, dy);
                }

                // Linear and aligned dimensions are rebuilt from the three points; other dimension
                // subkinds are translated whole.
                if (ent.DimSubKind == CadDimensionSubKind.Linear ||
                    ent.DimSubKind == CadDimensionSubKind.LinearVertical)
                {
                    ConfigureLinearDimension(ent, ent.DimExtPoint1, ent.DimExtPoint2, ent.DimLinePoint);
                }
                else if (ent.DimSubKind == CadDimensionSubKind.Aligned)
                {
                    ConfigureAlignedDimension(ent, ent.DimExtPoint1, ent.DimExtPoint2, ent.DimLinePoint);
                }
                else
                {
                    TransformEntityInPlace(ent, p => p.Offset(dx, dy));
                }
                break;
            }
            default:
            {
                // Any other kind, such as arcs or text, is translated whole once it reaches here,
                // whether or not a box covers its points.
                TransformEntityInPlace(ent, p => p.Offset(dx, dy));
                break;
            }
        }
    }

    /// <summary>
    /// Sets ent's layer name and, for each ByLayer flag, copies the layer's color, line weight or
    /// line type. forceByLayer turns all three flags on first, so every property follows the layer.
    /// </summary>
    public static void ApplyLayerToEntity(CadRenderEntity ent, CadLayerItem layer, bool forceByLayer = false)
    {
        ent.LayerName = layer.Name;
        if (forceByLayer)
        {
            ent.IsColorByLayer = true;
            ent.IsLineWeightByLayer = true;
            ent.IsLineTypeByLayer = true;
        }

        if (ent.IsColorByLayer)
        {
            ent.ColorR = layer.ColorR;
            ent.ColorG = layer.ColorG;
            ent.ColorB = layer.ColorB;
            ent.AciColorIndex = layer.AciColorIndex;
        }

        if (ent.IsLineWeightByLayer)
        {
            ent.LineWeightMm = layer.LineWeightMm;
        }

        if (ent.IsLineTypeByLayer)
        {
            ent.IsDashed = layer.IsDashed;
            ent.IsCenterLine = layer.IsCenterLine;
            ent.IsPhantomLine = layer.IsPhantomLine;
        }

        // Apply recursively to sub-entities of compound shapes
        if (ent.SubEntities.Count > 0)
        {
            // Only direct children are updated, and the parent's flags decide what they get, not
            // the children's own flags.
            foreach (var sub in ent.SubEntities)
            {
                sub.LayerName = layer.Name;
                // For dimensions, all sub-entities are assigned to the dimension's layer,
                // but the text sub-entity keeps its own color and line type.
                bool isDimText = ent.Kind == CadEntityKind.Dimension && sub.Kind == CadEntityKind.Text;
                if (ent.IsColorByLayer && !isDimText)
                {
                    sub.ColorR = layer.ColorR;
                    sub.ColorG = layer.ColorG;
                    sub.ColorB = layer.ColorB;
                    sub.AciColorIndex = layer.AciColorIndex;
                }
                // Line weight reaches dimension text too, unlike color and line type.
                if (ent.IsLineWeightByLayer)
                {
                    sub.LineWeightMm = layer.LineWeightMm;
                }
                if (ent.IsLineTypeByLayer && !isDimText)
                {
                    sub.IsDashed = layer.IsDashed;
                    sub.IsCenterLine = layer.IsCenterLine;
                    sub.IsPhantomLine = layer.IsPhantomLine;
                }
            }
        }
    }

    /// <summary>
    /// Picks the end of the line that survives trimming to inter, and whether it is the start.
    /// Example: a (0,0), b (10,0), inter (4,0), click (2,1) give dotA 8 and dotB -12, so a is kept.
    /// </summary>
    private static (CadPoint2D keptPoint, bool isFirstKept) ChooseKeptLineEndpoint(
        CadPoint2D a, CadPoint2D b, CadPoint2D inter, CadPoint2D click)
    {
        double da = a.DistanceTo(inter);
        double db = b.DistanceTo(inter);
        double segLen = a.DistanceTo(b);

        // Check if intersection falls strictly within segment
        if (da > 0.001 && db > 0.001 && (da + db) <= segLen * 1.001)
        {
            // Keep the endpoint on the same side of the intersection as the click
            double dotA = (a.X - inter.X) * (click.X - inter.X) + (a.Y - inter.Y) * (click.Y - inter.Y);
            double dotB = (b.X - inter.X) * (click.X - inter.X) + (b.Y - inter.Y) * (click.Y - inter.Y);
            return dotA >= dotB ? (a, true) : (b, false);
        }

        // Virtual extension: keep the endpoint further from the intersection point
        return da >= db ? (a, true) : (b, false);
    }

    /// <summary>
    /// Trims two lines to a corner at their intersection and, for a positive radius, builds the
    /// tangent arc. Outputs start as the current endpoints. Non-lines, the same object, parallel
    /// lines, a kept end at the intersection or a radius too big for the kept lengths return false.
    /// With applyChanges false the lines are untouched, so the outputs serve as a preview.
    /// </summary>
    public static bool TryFilletLines(
        CadRenderEntity line1, CadPoint2D click1, CadRenderEntity line2, CadPoint2D click2,
        double radius, bool applyChanges,
        out CadRenderEntity? filletArc, out CadPoint2D newL1Start, out CadPoint2D newL1End, out CadPoint2D newL2Start, out CadPoint2D newL2End)
    {
        filletArc = null;
        newL1Start = line1.StartPoint;
        newL1End = line1.EndPoint;
        newL2Start = line2.StartPoint;
        newL2End = line2.EndPoint;

        if (line1.Kind != CadEntityKind.Line || line2.Kind != CadEntityKind.Line || ReferenceEquals(line1, line2))
        {
            return false;
        }

        // 1. Compute intersection of infinite lines
        double dxA = line1.EndPoint.X - line1.StartPoint.X;
        double dyA = line1.EndPoint.Y - line1.StartPoint.Y;
        double dxB = line2.EndPoint.X - line2.StartPoint.X;
        double dyB = line2.EndPoint.Y - line2.StartPoint.Y;

        double denom = dxA * dyB - dyA * dxB;
        if (Math.Abs(denom) < 1e-7) return false; // Parallel

        // t1 is the parameter on line1 of the infinite-line intersection: the cross product of the
        // start offset with line2's direction over denom.
        double t1 = ((line2.StartPoint.X - line1.StartPoint.X) * dyB - (line2.StartPoint.Y - line1.StartPoint.Y) * dxB) / denom;
        CadPoint2D inter = new CadPoint2D(line1.StartPoint.X + t1 * dxA, line1.StartPoint.Y + t1 * dyA);

        // 2. Determine the kept endpoints
        var (keptP1, line1KeepsStart) = ChooseKeptLineEndpoint(line1.StartPoint, line1.EndPoint, inter, click1);
        var (keptP2, line2KeepsStart) = ChooseKeptLineEndpoint(line2.StartPoint, line2.EndPoint, inter, click2);

        // 3. Compute directions and distances to intersection for the kept segments
        double lenP1 = keptP1.DistanceTo(inter);
        double lenP2 = keptP2.DistanceTo(inter);
        // A kept end on the intersection gives no direction to fillet along.
        if (lenP1 < 1e-4 || lenP2 < 1e-4) return false;

        // Unit vectors from the intersection toward each kept end.
        double dxP1 = (keptP1.X - inter.X) / lenP1;
        double dyP1 = (keptP1.Y - inter.Y) / lenP1;

        double dxP2 = (keptP2.X - inter.X) / lenP2;
        double dyP2 = (keptP2.Y - inter.Y) / lenP2;

        double r = Math.Max(0.0, radius);
        CadPoint2D newP1, newP2;

        if (r <= 1e-5)
        {
            // Radius is 0: sharp corner. Clip both lines exactly at the intersection coordinate.
            newP1 = inter;
            newP2 = inter;
        }
        else
        {
            // 4. Compute angle between lines
            double dot = dxP1 * dxP2 + dyP1 * dyP2;
            double angle = Math.Acos(Math.Clamp(dot, -1.0, 1.0));

            // Parallel codirectional/back-to-back degenerate case aborts
            if (angle < 0.001 || (Math.PI - angle) < 0.001) return false;

            double halfAngle = angle * 0.5;
            double tanHalf = Math.Tan(halfAngle);
            double sinHalf = Math.Sin(halfAngle);

            if (tanHalf < 1e-5 || sinHalf < 1e-5) return false;

            // d is the tangent distance from the corner. Example: perpendicular lines with r 2
            // give tanHalf 1, so d 2, and sinHalf 0.707, so dCenter 2.83. With inter (0,0) and
            // directions (1,0) and (0,1), the contacts are (2,0) and (0,2) and the center is
            // (2,2).
            double d = r / tanHalf;

            // Guard against fillet radius exceeding segments lengths (line too short)
            if (d >= (lenP1 - 0.001) || d >= (lenP2 - 0.001)) return false;

            // Contact points
            newP1 = new CadPoint2D(inter.X + dxP1 * d, inter.Y + dyP1 * d);
            newP2 = new CadPoint2D(inter.X + dxP2 * d, inter.Y + dyP2 * d);

            // Center of fillet circle
            double sumX = dxP1 + dxP2;
            double sumY = dyP1 + dyP2;
            double len = Math.Sqrt(sumX * sumX + sumY * sumY);
            if (len < 1e-6) return false; // Back-to-back safety catch

            sumX /= len;
            sumY /= len;

            double dCenter = r / sinHalf;
            CadPoint2D center = new CadPoint2D(inter.X + sumX * dCenter, inter.Y + sumY * dCenter);

            // Compute start & end angles in degrees
            double ang1 = CadRenderEntity.NormalizeDeg(Math.Atan2(newP1.Y - center.Y, newP1.X - center.X) * 180.0 / Math.PI);
            double ang2 = CadRenderEntity.NormalizeDeg(Math.Atan2(newP2.Y - center.Y, newP2.X - center.X) * 180.0 / Math.PI);

            // Determine shorter arc going from ang1 to ang2 in counter-clockwise direction
            double diff = CadRenderEntity.NormalizeDeg(ang2 - ang1);
            double arcStart = diff <= 180.0 ? ang1 : ang2;
            double arcEnd = diff <= 180.0 ? ang2 : ang1;

            filletArc = new CadRenderEntity
            {
                Kind = CadEntityKind.Arc,
                LayerName = line1.LayerName,
                ColorR = line1.ColorR,
                ColorG = line1.ColorG,
                ColorB = line1.ColorB,
                AciColorIndex = line1.AciColorIndex,
                LineWeightMm = line1.LineWeightMm,
                IsDashed = line1.IsDashed,
                IsCenterLine = line1.IsCenterLine,
                IsColorByLayer = line1.IsColorByLayer,
                IsLineWeightByLayer = line1.IsLineWeightByLayer,
                IsLineTypeByLayer = line1.IsLineTypeByLayer,
                Center = center,
                RadiusX = r,
                RadiusY = r,
                StartAngleDeg = arcStart,
                EndAngleDeg = arcEnd
            };
            filletArc.RecomputeBounds();
        }

        // 5. Assign new coordinates
        // Orient lines so the kept point remains the connected point
        newL1Start = line1KeepsStart ? keptP1 : newP1;
        newL1End = line1KeepsStart ? newP1 : keptP1;

        newL2Start = line2KeepsStart ? keptP2 : newP2;
        newL2End = line2KeepsStart ? newP2 : keptP2;

        // The arc is returned either way; only this flag writes the new endpoints back.
        if (applyChanges)
        {
            line1.StartPoint = newL1Start;
            line1.EndPoint = newL1End;
            line1.RecomputeBounds();

            line2.StartPoint = newL2Start;
            line2.EndPoint = newL2End;
            line2.RecomputeBounds();
        }

        return true;
    }
}
