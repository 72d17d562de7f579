/*
 * Finds the object-snap point nearest the cursor, builds the 2D transforms used to flatten block
 * inserts, and prunes an entity collection against live edits and a sheet area.
 * CollectEntityOsnaps walks a render entity, descending into sub-entities whose bounds touch the
 * search box, and passes every geometric candidate to RegisterOsnapCandidate. That method keeps
 * the single closest hit in an OsnapQueryState shared by reference, and line segments near the
 * cursor are gathered there for intersection work. BlockTransform2D composes nested inserts with
 * Combine and maps points, lengths and angles through the result.
 */
using ACadSharp;
using ACadSharp.Entities;
using DwgViewer.Engine.Models;
using CSMath;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    /// <summary>State of one FindNearestOsnap query.</summary>
    private struct OsnapQueryState
    {
        /// <summary>
        /// Area used to decide which sub-entities are worth visiting, widened by snapRadiusWorld in
        /// the Intersects test.
        /// </summary>
        public CadBoundingBox2D searchBox;
        public double snapRadiusWorld;
        public CadOsnapMode activeModes;
        /// <summary>
        /// Point the user picked earlier; Perpendicular uses it in place of the cursor when
        /// present, and Tangent works only when it is set.
        /// </summary>
        public CadPoint2D? referencePoint;
        public CadPoint2D cursorWorld;
        /// <summary>
        /// Segments within snapRadiusWorld of the cursor, gathered only when Intersection is
        /// active; this code only fills the list.
        /// </summary>
        public List<(CadPoint2D A, CadPoint2D B)> nearbySegments;
        /// <summary>
        /// Squared distance of the current best hit; its starting value also caps the distance at
        /// which any candidate is accepted.
        /// </summary>
        public double bestDistSq;
        public CadOsnapHit? bestHit;
    }

    /// <summary>
    /// Ranks by squared distance only; priority is stored on the hit but does not affect which
    /// candidate wins. On an exact tie the earlier hit stays. Example: bestDistSq 4 with a hit
    /// already set, candidate 1.5 away gives 2.25 and replaces it; a candidate at exactly 2.0 gives
    /// 4 and is ignored.
    /// </summary>
    private static void RegisterOsnapCandidate(CadOsnapMode mode, CadPoint2D candidateWorldPt, string label, double priority, ref OsnapQueryState state)
    {
        if (!state.activeModes.HasFlag(mode))
        {
            return;
        }

        double dSq = candidateWorldPt.DistanceSquaredTo(state.cursorWorld);
        if (dSq <= state.bestDistSq)
        {
            // With no hit yet, a candidate at exactly the starting limit is still taken.
            if (state.bestHit == null || dSq < state.bestDistSq)
            {
                state.bestHit = new CadOsnapHit(mode, candidateWorldPt, label, priority);
                state.bestDistSq = dSq;
            }
        }
    }

    private static void CollectEntityOsnaps(CadRenderEntity ent, ref OsnapQueryState state)
    {
        // A composite entity contributes only through its children; its own geometry fields are
        // not examined.
        if (ent.SubEntities.Count > 0)
        {
            foreach (var child in ent.SubEntities)
            {
                // Child bounds are computed lazily here so the Intersects test below sees real
                // extents.
                if (!child.Bounds.IsValid) child.RecomputeBounds();
                if (child.Bounds.Intersects(state.searchBox, state.snapRadiusWorld))
                {
                    CollectEntityOsnaps(child, ref state);
                }
            }
            return;
        }

        switch (ent.Kind)
        {
            case CadEntityKind.Line:
                var ls = ent.StartPoint;
                var le = ent.EndPoint;
                RegisterOsnapCandidate(CadOsnapMode.Endpoint, ls, "끝점 (Endpoint)", 0.70, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Endpoint, le, "끝점 (Endpoint)", 0.70, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Midpoint, new CadPoint2D((ls.X + le.X) * 0.5, (ls.Y + le.Y) * 0.5), "중간점 (Midpoint)", 0.80, ref state);

                if (state.activeModes.HasFlag(CadOsnapMode.Perpendicular))
                {
                    // Perpendicular falls back to the cursor when there is no reference point.
                    var basePt = state.referencePoint ?? state.cursorWorld;
                    if (TryProjectPerpendicularOnSegment(basePt, ls, le, out var perpPt))
                    {
                        RegisterOsnapCandidate(CadOsnapMode.Perpendicular, perpPt, "직교점 (Perpendicular)", 0.90, ref state);
                    }
                }

                if (state.activeModes.HasFlag(CadOsnapMode.Nearest))
                {
                    var nearPt = ClosestPointOnSegment(state.cursorWorld, ls, le);
                    RegisterOsnapCandidate(CadOsnapMode.Nearest, nearPt, "근처점 (Nearest)", 1.05, ref state);
                }

                // Only segments actually passing within the snap radius of the cursor are kept,
                // which keeps the intersection list short.
                if (state.activeModes.HasFlag(CadOsnapMode.Intersection) && DistancePointToSegment(state.cursorWorld, ls, le) <= state.snapRadiusWorld)
                {
                    state.nearbySegments.Add((ls, le));
                }
                break;

            case CadEntityKind.Polyline:
            case CadEntityKind.SolidFill:
                var poly = ent.Vertices;
                if (poly.Count == 0) return;

                // A closed shape gets one extra segment from the last vertex back to the first via
                // the modulo below. Example: 4 vertices give 4 segments when closed and 3 when
                // open; a single vertex gives none, so it snaps only as an endpoint.
                int loopCount = ent.IsClosed ? poly.Count : poly.Count - 1;

                // 그립 포인트 보존 (Vertices)
                for (int vi = 0; vi < poly.Count; vi++)
                {
                    RegisterOsnapCandidate(CadOsnapMode.Endpoint, poly[vi], "끝점 (Endpoint)", 0.70, ref state);
                }

                // 도형의 기하 중앙점 연산
                if (state.activeModes.HasFlag(CadOsnapMode.GeometricCenter) || state.activeModes.HasFlag(CadOsnapMode.Center))
                {
                    // A shape counts as closed either by flag or when its ends lie within 1.0
                    // drawing unit of each other.
                    if (poly.Count >= 3 && (ent.IsClosed || poly[0].DistanceTo(poly[poly.Count - 1]) < 1.0))
                    {
                        // Drops a last vertex that repeats the first, so a square stored as 5
                        // points averages 4 distinct corners and lands on its true center. The
                        // result is a vertex average, not an area centroid.
                        int vertToAvg = (poly.Count > 3 && poly[0].DistanceTo(poly[poly.Count - 1]) < 0.0001) ? poly.Count - 1 : poly.Count;

                        double sumX = 0, sumY = 0;
                        for (int vi = 0; vi < vertToAvg; vi++)
                        {
                            sumX += poly[vi].X;
                            sumY += poly[vi].Y;
                        }
                        var geomCenter = new CadPoint2D(sumX / vertToAvg, sumY / vertToAvg);
                        // When both modes are on, only the GeometricCenter candidate is offered.
                        if (state.activeModes.HasFlag(CadOsnapMode.GeometricCenter))
                        {
                            RegisterOsnapCandidate(CadOsnapMode.GeometricCenter, geomCenter, "기하중심 (Geometric Center)", 0.82, ref state);
                        }
                        else
                        {
                            RegisterOsnapCandidate(CadOsnapMode.Center, geomCenter, "기하중심 (Center)", 0.85, ref state);
                        }
                    }
                }

                for (int i = 0; i < loopCount; i++)
                {
                    var p1 = poly[i];
                    var p2 = poly[(i + 1) % poly.Count];

                    RegisterOsnapCandidate(CadOsnapMode.Midpoint, new CadPoint2D((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5), "중간점 (Midpoint)", 0.80, ref state);

                    if (state.activeModes.HasFlag(CadOsnapMode.Perpendicular))
                    {
                        var basePt = state.referencePoint ?? state.cursorWorld;
                        if (TryProjectPerpendicularOnSegment(basePt, p1, p2, out var perpPt))
                        {
                            RegisterOsnapCandidate(CadOsnapMode.Perpendicular, perpPt, "직교점 (Perpendicular)", 0.90, ref state);
                        }
                    }

                    if (state.activeModes.HasFlag(CadOsnapMode.Nearest))
                    {
                        var nearPt = ClosestPointOnSegment(state.cursorWorld, p1, p2);
                        RegisterOsnapCandidate(CadOsnapMode.Nearest, nearPt, "근처점 (Nearest)", 1.05, ref state);
                    }

                    if (state.activeModes.HasFlag(CadOsnapMode.Intersection) && DistancePointToSegment(state.cursorWorld, p1, p2) <= state.snapRadiusWorld)
                    {
                        state.nearbySegments.Add((p1, p2));
                    }
                }
                break;

            case CadEntityKind.Circle:
                var cCenter = ent.Center;
                // Circles use RadiusX for every offset, so the four quadrants are at 0°, 90°, 180°
                // and 270° at that radius.
                double cRx = ent.RadiusX;

                RegisterOsnapCandidate(CadOsnapMode.Center, cCenter, "중심점 (Center)", 0.75, ref state);
                RegisterOsnapCandidate(CadOsnapMode.GeometricCenter, cCenter, "기하중심 (Geometric Center)", 0.78, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Quadrant, new CadPoint2D(cCenter.X + cRx, cCenter.Y), "사분점 (Quadrant)", 0.85, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Quadrant, new CadPoint2D(cCenter.X - cRx, cCenter.Y), "사분점 (Quadrant)", 0.85, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Quadrant, new CadPoint2D(cCenter.X, cCenter.Y + cRx), "사분점 (Quadrant)", 0.85, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Quadrant, new CadPoint2D(cCenter.X, cCenter.Y - cRx), "사분점 (Quadrant)", 0.85, ref state);

                // Zero-radius circles are skipped, since every point would collapse onto the
                // center.
                if (state.activeModes.HasFlag(CadOsnapMode.Nearest) && cRx > 1e-6)
                {
                    // Nearest is the point where the ray from the center toward the cursor meets
                    // the circle.
                    double angle = Math.Atan2(state.cursorWorld.Y - cCenter.Y, state.cursorWorld.X - cCenter.X);
                    var nearPt = new CadPoint2D(cCenter.X + cRx * Math.Cos(angle), cCenter.Y + cRx * Math.Sin(angle));
                    RegisterOsnapCandidate(CadOsnapMode.Nearest, nearPt, "근처점 (Nearest)", 1.05, ref state);
                }

                // 접선점(Tangent) 기하 산출기 통합
                if (state.activeModes.HasFlag(CadOsnapMode.Tangent) && state.referencePoint.HasValue)
                {
                    var tanPts = ComputeCircleTangentsFromPoint(state.referencePoint.Value, cCenter, cRx);
                    foreach (var tp in tanPts)
                    {
                        RegisterOsnapCandidate(CadOsnapMode.Tangent, tp, "접점 (Tangent)", 0.90, ref state);
                    }
                }
                break;

            case CadEntityKind.Arc:
                var aCenter = ent.Center;
                double aR = ent.RadiusX;
                var aStart = ent.GetPointOnArc(ent.StartAngleDeg);
                var aEnd = ent.GetPointOnArc(ent.EndAngleDeg);

                // A difference that normalizes to about zero is treated as a full 360° sweep, so
                // the midpoint lands opposite the start instead of on it.
                double sweep = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                if (sweep < 1e-6) sweep = 360.0;
                var amid = ent.GetPointOnArc(ent.StartAngleDeg + sweep * 0.5);

                RegisterOsnapCandidate(CadOsnapMode.Endpoint, aStart, "끝점 (Endpoint)", 0.70, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Endpoint, aEnd, "끝점 (Endpoint)", 0.70, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Midpoint, amid, "중간점 (Midpoint)", 0.80, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Center, aCenter, "중심점 (Center)", 0.80, ref state);

                if (state.activeModes.HasFlag(CadOsnapMode.Nearest) && aR > 1e-6)
                {
                    // The angle is converted to degrees because the arc helpers take degrees; it
                    // is offered only when it lies inside the arc's sweep.
                    double angle = Math.Atan2(state.cursorWorld.Y - aCenter.Y, state.cursorWorld.X - aCenter.X) * 180.0 / Math.PI;
                    if (CadRenderEntity.IsAngleOnArcSweep(angle, ent.StartAngleDeg, ent.EndAngleDeg))
                    {
                        RegisterOsnapCandidate(CadOsnapMode.Nearest, ent.GetPointOnArc(angle), "근처점 (Nearest)", 1.05, ref state);
                    }
                }

                // Only the 0°, 90°, 180° and 270° points that fall inside the sweep are offered as
                // quadrants.
                for (int angle = 0; angle < 360; angle += 90)
                {
                    if (CadRenderEntity.IsAngleOnArcSweep(angle, ent.StartAngleDeg, ent.EndAngleDeg))
                    {
                        RegisterOsnapCandidate(CadOsnapMode.Quadrant, ent.GetPointOnArc(angle), "사분점 (Quadrant)", 0.85, ref state);
                    }
                }
                break;

            case CadEntityKind.Text:
                RegisterOsnapCandidate(CadOsnapMode.Node, ent.TextPosition, "노드 (Node)", 0.95, ref state);
                break;

            case CadEntityKind.Dimension:
                // Dimensions snap at their two extension points and at the text position.
                RegisterOsnapCandidate(CadOsnapMode.Endpoint, ent.DimExtPoint1, "끝점 (Endpoint)", 0.80, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Endpoint, ent.DimExtPoint2, "끝점 (Endpoint)", 0.80, ref state);
                RegisterOsnapCandidate(CadOsnapMode.Node, ent.TextPosition, "노드 (Node)", 0.90, ref state);
                break;

            case CadEntityKind.Point:
                // A point entity stores its location in StartPoint.
                RegisterOsnapCandidate(CadOsnapMode.Node, ent.StartPoint, "노드 (Node)", 0.75, ref state);
                break;
        }
    }

    /// <summary>
    /// One clipping step on a parameter range [u0, u1]: p is the change of the tested quantity
    /// along the segment and q the room left before the boundary. Returns false when the range
    /// becomes empty. Example: p = -2, q = -1 gives ratio 0.5, so with u0 = 0 and u1 = 1 the range
    /// narrows to [0.5, 1].
    /// </summary>
    internal static bool Clip(double p, double q, ref double u0, ref double u1)
    {
        // Parallel to the boundary: kept whole if inside (q >= 0), rejected otherwise.
        if (Math.Abs(p) < 1e-12)
        {
            return q >= 0.0;
        }

        double ratio = q / p;
        // A negative p marks an entering crossing, which can only raise u0; a positive p marks a
        // leaving crossing, which can only lower u1.
        if (p < 0.0)
        {
            if (ratio > u1) return false;
            if (ratio > u0) u0 = ratio;
        }
        else
        {
            if (ratio < u0) return false;
            if (ratio < u1) u1 = ratio;
        }
        return true;
    }

    #region Block Expansion / Linearization Geometrics
    /// <summary>
    /// Affine map that subtracts Base, applies the 2x2 matrix and then adds Offset. Example: base
    /// (1,0), offset (10,0) and a 90° rotation (M11 0, M12 -1, M21 1, M22 0) send (2,0) to relative
    /// (1,0) and then to (10,1).
    /// </summary>
    private readonly record struct BlockTransform2D(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY, double BaseX, double BaseY)
    {
        public static BlockTransform2D Identity => new(1, 0, 0, 1, 0, 0, 0, 0);

        public double Determinant => M11 * M22 - M12 * M21;

        /// <summary>
        /// Angle of the first matrix column, i.e. where the local X axis points after the
        /// transform.
        /// </summary>
        public double RotationRad => Math.Atan2(M21, M11);

        public CadPoint2D Apply(double x, double y)
        {
            double relX = x - BaseX;
            double relY = y - BaseY;
            double outX = OffsetX + M11 * relX + M12 * relY;
            double outY = OffsetY + M21 * relX + M22 * relY;
            return new CadPoint2D(outX, outY);
        }

        public CadPoint2D Apply(XYZ pt, double normalZ = 1.0)
        {
            // A downward normal mirrors X before the transform; the Z coordinate is dropped.
            double x = normalZ < -0.5 ? -pt.X : pt.X;
            return Apply(x, pt.Y);
        }

        /// <summary>
        /// Uses the longer of the two column lengths, so non-uniform scaling overstates the shorter
        /// axis. Example: x scale 2 and y scale 3 turn a length of 1 into 3.
        /// </summary>
        public double ApplyScale(double val)
        {
            double sx = Math.Sqrt(M11 * M11 + M21 * M21);
            double sy = Math.Sqrt(M12 * M12 + M22 * M22);
            return val * Math.Max(sx, sy);
        }

        /// <summary>
        /// Maps the unit direction through the matrix rather than adding RotationRad, so mirrors
        /// and non-uniform scales bend the angle correctly.
        /// </summary>
        public double ApplyAngleRad(double localRad)
        {
            double cos = Math.Cos(localRad);
            double sin = Math.Sin(localRad);
            double x = M11 * cos + M12 * sin;
            double y = M21 * cos + M22 * sin;
            return Math.Atan2(y, x);
        }

        public double ApplyAngleDeg(double localDeg)
        {
            return CadRenderEntity.NormalizeDeg(ApplyAngleRad(localDeg * Math.PI / 180.0) * 180.0 / Math.PI);
        }

        public double ApplyTextAngleDeg(double localDeg)
        {
            // A pure X mirror (negative determinant, M11 negative, M21 near zero) just negates the
            // text angle. Example: M11 -1 and M22 1 turn 30° into -30°, normalized. Every other
            // case adds the rotation.
            if (Determinant < 0.0 && M11 < 0.0 && Math.Abs(M21) < 0.0001)
            {
                return CadRenderEntity.NormalizeDeg(-localDeg);
            }
            return CadRenderEntity.NormalizeDeg(localDeg + RotationRad * 180.0 / Math.PI);
        }

        /// <summary>
        /// The nested matrix is parent times local, where local scales first and rotates second.
        /// The new offset is the insertion point mapped through the parent, and the child block's
        /// own base point replaces the old one.
        /// </summary>
        public BlockTransform2D Combine(double insX, double insY, double sx, double sy, double rotRad, double baseX, double baseY)
        {
            var insOrigin = Apply(insX, insY);

            double cos = Math.Cos(rotRad);
            double sin = Math.Sin(rotRad);

            double m11_local = sx * cos;
            double m12_local = -sy * sin;
            double m21_local = sx * sin;
            double m22_local = sy * cos;

            double m11_new = this.M11 * m11_local + this.M12 * m21_local;
            double m12_new = this.M11 * m12_local + this.M12 * m22_local;
            double m21_new = this.M21 * m11_local + this.M22 * m21_local;
            double m22_new = this.M21 * m12_local + this.M22 * m22_local;

            return new BlockTransform2D(m11_new, m12_new, m21_new, m22_new, insOrigin.X, insOrigin.Y, baseX, baseY);
        }
    }

    #endregion
    #region Project / Parsing Infrastructure

    /// <summary>
    /// Syncs tracked entities with their live edits and removes orphans and entities outside the
    /// sheet from one entity collection.
    /// </summary>
    private static void ApplyStateAndRemoveOrphansNative(CadObjectCollection<Entity> collection, bool hasHandleTracking, Dictionary<ulong, CadRenderEntity> liveByHandle, CadDocument doc, Dictionary<string, CadLayerItem> tempLayerMap, CadBoundingBox2D sheetBounds)
        {
            // Iterates over a copy because entities are removed from the collection after the
            // loop.
            var entsSnapshot = collection.ToList();
            var entitiesToRemove = new List<Entity>();

            foreach (var e in entsSnapshot)
            {
                // Tracked entities are kept only if a live render entity shares their handle, and
                // they then take that entity's edits; handle 0 falls through to the geometric
                // test.
                if (hasHandleTracking && e.Handle != 0)
                {
                    if (!liveByHandle.TryGetValue(e.Handle, out var matchedCad))
                    {
                        entitiesToRemove.Add(e);
                        continue;
                    }

                    Cad2DEngineService.SyncLiveModificationsToAcadEntity(e, matchedCad, doc);
                    continue;
                }

                var blockFlats = new List<CadRenderEntity>();
                // Flattened with the identity transform, so the resulting bounds are in the
                // collection's own coordinates.
                Cad2DEngineService.FlattenEntityRecursive(
                    e,
                    BlockTransform2D.Identity,
                    null,
                    null,
                    null,
                    tempLayerMap,
                    null,
                    blockFlats,
                    0);

                // Entities that produce no flattened geometry are removed.
                if (blockFlats.Count == 0)
                {
                    entitiesToRemove.Add(e);
                    continue;
                }

                var boundPts = new List<CadPoint2D>(blockFlats.Count * 2);
                foreach (var cad in blockFlats)
                {
                    if (cad.Bounds.IsValid)
                    {
                        boundPts.Add(new CadPoint2D(cad.Bounds.MinX, cad.Bounds.MinY));
                        boundPts.Add(new CadPoint2D(cad.Bounds.MaxX, cad.Bounds.MaxY));
                    }
                }

                // Fewer than two points means no piece had valid bounds, so there is no box to
                // test against the sheet.
                if (boundPts.Count < 2)
                {
                    entitiesToRemove.Add(e);
                    continue;
                }

                var ebox = CadBoundingBox2D.FromPoints(boundPts);
                // Kept when any flattened piece belongs to the sheet, or when its whole box does.
                bool matchesFilter = blockFlats.Any(cad => IsEntityBelongingToSheet(cad, sheetBounds));
                if (!matchesFilter && !Cad2DEngineService.IsEntityBoundsBelongingToSheet(ebox, sheetBounds))
                {
                    entitiesToRemove.Add(e);
                }
            }

            foreach (var r in entitiesToRemove)
            {
                collection.Remove(r);
            }
        }
    #endregion
}
