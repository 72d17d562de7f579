/*
 * Rebuilds a CAD document from the session's original file bytes, folds the viewer's current
 * layers and entities into it, and writes it to disk. It also estimates a closed outline around a
 * clicked world point from render entities. The save path re-reads rawBytes on every call and then
 * makes three changes. First SyncUiLayersToCadDocument pushes the UI layers into the document.
 * Next ApplyStateAndRemoveOrphansNative reconciles the file's entities against the live ones
 * matched by handle. Last, entities without a usable handle are appended as new objects before
 * WriteCadDocumentToFile runs.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services
{
    public sealed partial class Cad2DEngineService
    {
        // 파일 시스템 직접 강제 덮어쓰기 원천 커스텀 Writer
        public async Task OverwriteSourceFileDirectlyFromSessionAsync(string localSavePath, List<CadRenderEntity> currentEntities, CadBoundingBox2D sheetBounds, byte[] rawBytes, string srcExt, List<CadLayerItem> currentLayers)
        {
            // The whole read-modify-write runs on the thread pool, so the caller is not blocked.
            // Exceptions such as the unsupported-format error surface when the returned task is
            // awaited.
            await Task.Run(() =>
            {
                using MemoryStream ms = new MemoryStream(rawBytes, false);
                CadDocument doc;
                // The comparison is exact and case-sensitive: srcExt must be lowercase with its
                // dot, so ".DWG" throws NotSupportedException.
                if (srcExt == ".dwg") doc = DwgReader.Read(ms);
                else if (srcExt == ".dxf") doc = DxfReader.Read(ms);
                else throw new NotSupportedException("지원하지 않는 2D CAD 파일 형식입니다: " + srcExt);

                // Keys ignore case, blank names are skipped, and a later layer with the same name
                // replaces an earlier one. The map holds Clone() results, not the list items.
                Dictionary<string, CadLayerItem> tempLayerMap = new Dictionary<string, CadLayerItem>(StringComparer.OrdinalIgnoreCase);
                foreach (CadLayerItem layer in currentLayers)
                {
                    if (!string.IsNullOrWhiteSpace(layer.Name)) tempLayerMap[layer.Name] = layer.Clone();
                }
                SyncUiLayersToCadDocument(doc, currentLayers);

                // Only entities inside sheetBounds are considered. File-origin entities (not
                // user-created, nonzero handle) are keyed by handle, and a duplicate handle keeps
                // the last one. Everything else, including user-created entities that carry a
                // handle, goes to syntheticOnly and is appended as new.
                Dictionary<ulong, CadRenderEntity> liveByHandle = new Dictionary<ulong, CadRenderEntity>();
                List<CadRenderEntity> syntheticOnly = new List<CadRenderEntity>();
                foreach (CadRenderEntity re in currentEntities)
                {
                    if (!IsEntityBelongingToSheet(re, sheetBounds)) continue;
                    if (!re.IsUserCreated && re.SourceAcadHandle != 0) liveByHandle[re.SourceAcadHandle] = re;
                    else syntheticOnly.Add(re);
                }
                // This checks every entity, not just those on the sheet, so an off-sheet entity
                // with a handle still turns tracking on.
                bool hasHandleTracking = currentEntities.Any(e => e.SourceAcadHandle != 0);

                // Appended entities must land in the same collection that was reconciled. It stays
                // on model space unless model space is empty and a paper-space block is used
                // instead.
                CadObjectCollection<Entity> activeCollection = doc.Entities;
                if (doc.Entities.Any())
                {
                    ApplyStateAndRemoveOrphansNative(doc.Entities, hasHandleTracking, liveByHandle, doc, tempLayerMap, sheetBounds);
                }
                else
                {
                    // This picks the block record whose name contains "Paper_Space" and has the
                    // most entities. If none exists, nothing is reconciled, but user entities are
                    // still appended to doc.Entities.
                    BlockRecord? paperBr = doc.BlockRecords.Where(br => br.Name.Contains("Paper_Space", StringComparison.OrdinalIgnoreCase)).OrderByDescending(br => br.Entities.Count).FirstOrDefault();
                    if (paperBr != null)
                    {
                        activeCollection = paperBr.Entities;
                        ApplyStateAndRemoveOrphansNative(paperBr.Entities, hasHandleTracking, liveByHandle, doc, tempLayerMap, sheetBounds);
                    }
                }

                foreach (CadRenderEntity userEnt in syntheticOnly)
                {
                    AppendLiveRenderEntityToCollection(userEnt, activeCollection, doc);
                }

                // The output format follows the save path, not srcExt, so a DXF source can be
                // written as DWG. A path with no extension defaults to ".dwg".
                string targetExt = Path.GetExtension(localSavePath).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(targetExt)) targetExt = ".dwg";
                WriteCadDocumentToFile(doc, localSavePath, targetExt);
            });
        }

        /// <summary>
        /// Returns an outline in world coordinates, or null. The first stage returns a closed shape
        /// hit directly within maxSearchRadius. Otherwise every entity is flattened into candidate
        /// closed polygons, and the one with an edge nearest the seed point wins.
        /// </summary>
        public List<CadPoint2D>? EstimateClosedRegionBoundaryFromEntities(List<CadRenderEntity> entities, double worldX, double worldY, double maxSearchRadius)
        {
            CadPoint2D seedPoint = new CadPoint2D(worldX, worldY);
            CadRenderEntity? hitEnt = null;

            if (TryFindNearestEntityWithDistance(entities, worldX, worldY, maxSearchRadius, out int idx, out _))
            {
                hitEnt = entities[idx];
            }

            if (hitEnt != null)
            {
                // Open polylines and other kinds fall through to the candidate search. This fast
                // path skips the radius and NaN checks that the second stage applies.
                if (hitEnt.Kind == CadEntityKind.Circle || hitEnt.Kind == CadEntityKind.Ellipse || (hitEnt.Kind == CadEntityKind.Polyline && hitEnt.IsClosed))
                {
                    return ExtractVerticesFromEntity(hitEnt);
                }
            }

            List<List<CadPoint2D>> candidateClosedPolys = new List<List<CadPoint2D>>();
            List<(CadPoint2D Start, CadPoint2D End)> rawSegments = new List<(CadPoint2D, CadPoint2D)>();

            void CollectSegmentsRecursive(CadRenderEntity ent)
            {
                // Annotations and hatches never contribute boundaries.
                if (ent.Kind == CadEntityKind.Dimension || ent.Kind == CadEntityKind.Text || ent.Kind == CadEntityKind.MText || ent.Kind == CadEntityKind.Hatch) return;
                // A vertex-less polyline with more than four sub-entities is ignored whole rather
                // than decomposed.
                if (ent.Kind == CadEntityKind.Polyline && ent.Vertices.Count == 0 && ent.SubEntities.Count > 4) return;

                // Container entities contribute only through their children, and their own Kind is
                // not used.
                if (ent.SubEntities.Count > 0)
                {
                    foreach (CadRenderEntity sub in ent.SubEntities) CollectSegmentsRecursive(sub);
                    return;
                }

                switch (ent.Kind)
                {
                    case CadEntityKind.Circle:
                        // Circles with radius 0.1 or less are dropped. The rest are sampled at 64
                        // points, one every 5.625 degrees.
                        if (ent.RadiusX > 0.1)
                        {
                            List<CadPoint2D> circlePts = new List<CadPoint2D>(64);
                            for (int i = 0; i < 64; i++) { double a = i * Math.PI * 2.0 / 64; circlePts.Add(new CadPoint2D(ent.Center.X + ent.RadiusX * Math.Cos(a), ent.Center.Y + ent.RadiusX * Math.Sin(a))); }
                            candidateClosedPolys.Add(circlePts);
                            for (int i = 0; i < circlePts.Count; i++) rawSegments.Add((circlePts[i], circlePts[(i + 1) % circlePts.Count]));
                        }
                        break;
                    case CadEntityKind.Ellipse:
                        if (ent.RadiusX > 0.1 && ent.RadiusY > 0.1)
                        {
                            List<CadPoint2D> ellPts = new List<CadPoint2D>(64);
                            // StartAngleDeg serves as the ellipse rotation, as in
                            // ExtractVerticesFromEntity, so both paths give the same outline. With
                            // rotation 90, the local point (RadiusX, 0) maps to Center + (0,
                            // RadiusX).
                            double rotRad = ent.StartAngleDeg * Math.PI / 180.0; double cosRot = Math.Cos(rotRad); double sinRot = Math.Sin(rotRad);
                            for (int i = 0; i < 64; i++)
                            {
                                double t = i * Math.PI * 2.0 / 64;
                                double px = ent.RadiusX * Math.Cos(t); double py = ent.RadiusY * Math.Sin(t);
                                ellPts.Add(new CadPoint2D(ent.Center.X + px * cosRot - py * sinRot, ent.Center.Y + px * sinRot + py * cosRot));
                            }
                            candidateClosedPolys.Add(ellPts);
                            for (int i = 0; i < ellPts.Count; i++) rawSegments.Add((ellPts[i], ellPts[(i + 1) % ellPts.Count]));
                        }
                        break;
                    case CadEntityKind.Polyline:
                        if (ent.Vertices.Count >= 2)
                        {
                            // Ends within 0.5 units count as closed. For example, first (0,0) and
                            // last (0.3,0.4) are exactly 0.5 apart, so the polyline becomes a
                            // candidate.
                            bool isClosedOrNearlyClosed = ent.IsClosed || (ent.Vertices[0].DistanceTo(ent.Vertices[^1]) <= 0.5);
                            if (isClosedOrNearlyClosed && ent.Vertices.Count >= 3)
                            {
                                List<CadPoint2D> polyPts = new List<CadPoint2D>(ent.Vertices);
                                // A repeated closing vertex is dropped only when more than three
                                // points remain. A four-point triangle whose last point repeats
                                // the first becomes three points.
                                if (polyPts.Count > 3 && polyPts[0].DistanceTo(polyPts[^1]) < 0.0001) polyPts.RemoveAt(polyPts.Count - 1);
                                candidateClosedPolys.Add(polyPts);
                            }
                            // Closed polylines get the wrap-around segment from the last vertex
                            // back to the first.
                            int segLimit = isClosedOrNearlyClosed ? ent.Vertices.Count : ent.Vertices.Count - 1;
                            for (int i = 0; i < segLimit; i++)
                            {
                                CadPoint2D p1 = ent.Vertices[i]; CadPoint2D p2 = ent.Vertices[(i + 1) % ent.Vertices.Count];
                                if (p1.DistanceTo(p2) > 0.0001) rawSegments.Add((p1, p2));
                            }
                        }
                        break;
                    case CadEntityKind.Line:
                        if (ent.StartPoint.DistanceTo(ent.EndPoint) > 0.0001) rawSegments.Add((ent.StartPoint, ent.EndPoint));
                        break;
                    case CadEntityKind.Arc:
                        if (ent.RadiusX > 0.1)
                        {
                            // A zero sweep is treated as a full circle. About one segment per 6
                            // degrees, clamped to 6..48: a 90° arc gives 15, 20° gives 6, and 360°
                            // gives 48.
                            double arcSweep = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                            if (arcSweep < 0.00001) arcSweep = 360.0;
                            int segmentCount = Math.Clamp((int)(arcSweep / 6.0), 6, 48);
                            CadPoint2D lastP = ent.GetPointOnArc(ent.StartAngleDeg);
                            for (int k = 1; k <= segmentCount; k++) { CadPoint2D currP = ent.GetPointOnArc(ent.StartAngleDeg + (arcSweep * k / segmentCount)); rawSegments.Add((lastP, currP)); lastP = currP; }
                        }
                        break;
                }
            }

            foreach (CadRenderEntity e in entities) CollectSegmentsRecursive(e);

            if (candidateClosedPolys.Count > 0)
            {
                double bestMinDist = double.MaxValue; List<CadPoint2D>? best = null;
                foreach (List<CadPoint2D> poly in candidateClosedPolys)
                {
                    if (poly.Count < 3) continue;
                    double minEdgeDist = double.MaxValue;
                    // This measures the distance from the seed to the nearest edge, not
                    // containment, so a polygon just beside the click can win over one around it.
                    for (int k = 0; k < poly.Count; k++) { CadPoint2D p1 = poly[k]; CadPoint2D p2 = poly[(k + 1) % poly.Count]; double d = Cad2DEngineService.DistancePointToSegment(seedPoint, p1, p2); if (d < minEdgeDist) minEdgeDist = d; }
                    if (minEdgeDist < bestMinDist) { bestMinDist = minEdgeDist; best = poly; }
                }
                // A candidate is accepted within three times the search radius: with radius 10,
                // its nearest edge must lie within 30 units.
                if (best != null && bestMinDist <= maxSearchRadius * 3.0)
                {
                    // A winner whose points all sit at the origin, or that has any NaN or infinite
                    // coordinate, yields null rather than falling back to the next candidate.
                    if (best.Count > 0 && best.All(p => Math.Abs(p.X) < 0.0001 && Math.Abs(p.Y) < 0.0001)) return null;
                    for (int i = 0; i < best.Count; i++) { CadPoint2D p = best[i]; if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) return null; }
                    return best;
                }
            }
            return null;
        }

        /// <summary>Index and distance of the entity nearest to (worldX, worldY) within maxSearchRadius.</summary>
        private static bool TryFindNearestEntityWithDistance(List<CadRenderEntity> entities, double worldX, double worldY, double maxSearchRadius, out int index, out double distance)
        {
            // An index of -1 means no entity was found within the radius, and the method then
            // returns false.
            index = -1;
            distance = double.MaxValue;
            CadPoint2D pt = new CadPoint2D(worldX, worldY);
            for (int i = 0; i < entities.Count; i++)
            {
                double d = DistanceToEntity(entities[i], pt);
                // The strict less-than keeps the earliest entity when distances tie.
                if (d <= maxSearchRadius && d < distance) { distance = d; index = i; }
            }
            return index >= 0;
        }

        /// <summary>Outline points of a closed shape: circle and ellipse sampled at 64 points, polyline vertices.</summary>
        private static List<CadPoint2D> ExtractVerticesFromEntity(CadRenderEntity ent)
        {
            List<CadPoint2D> pts = new List<CadPoint2D>(64);
            switch (ent.Kind)
            {
                case CadEntityKind.Circle:
                    for (int i = 0; i < 64; i++) { double a = i * Math.PI * 2.0 / 64; pts.Add(new CadPoint2D(ent.Center.X + ent.RadiusX * Math.Cos(a), ent.Center.Y + ent.RadiusX * Math.Sin(a))); }
                    break;
                case CadEntityKind.Ellipse:
                    double rotRad = ent.StartAngleDeg * Math.PI / 180.0; double cosRot = Math.Cos(rotRad); double sinRot = Math.Sin(rotRad);
                    for (int i = 0; i < 64; i++)
                    {
                        double t = i * Math.PI * 2.0 / 64;
                        double px = ent.RadiusX * Math.Cos(t); double py = ent.RadiusY * Math.Sin(t);
                        pts.Add(new CadPoint2D(ent.Center.X + px * cosRot - py * sinRot, ent.Center.Y + px * sinRot + py * cosRot));
                    }
                    break;
                default:
                    // Polylines and any other kind return their Vertices as they are, which may be
                    // empty.
                    pts.AddRange(ent.Vertices);
                    // This applies the same closing-vertex trim as the candidate search, so both
                    // stages return the same point count for one polyline.
                    if (pts.Count > 3 && pts[0].DistanceTo(pts[^1]) < 0.0001) pts.RemoveAt(pts.Count - 1);
                    break;
            }
            return pts;
        }
    }
}
