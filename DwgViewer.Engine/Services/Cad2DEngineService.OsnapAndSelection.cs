/*
 * Provides plotting, object-snap, picking and box-selection routines for a 2D CAD viewer, all
 * working on lists of CadRenderEntity in world coordinates. The PDF export renders each chosen
 * sheet region to a bitmap, encodes it as PNG and stretches it over one page sized in millimetres.
 * FindNearestOsnap narrows entities by layer and by a square search box, hands each survivor to
 * CollectEntityOsnaps, then adds candidates from the in-progress polyline and from pairwise
 * intersections of the segments gathered along the way, all through one OsnapQueryState passed by
 * reference so every registration updates the same best hit. HitTestEntity and ApplyBoxSelection
 * build on DistanceToEntity and DoesEntityCrossBox, which in turn reuse the segment helpers
 * defined here.
 */
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Common;

namespace DwgViewer.Engine.Services
{
    /// <summary>
    /// 오토캐드 2D 도면 전용 엔진 (엔티티 구조 분석, OSNAP 스냅, 객체/윈도우 선택, PDF 변환).
    /// </summary>
    public sealed partial class Cad2DEngineService
    {
        /// <summary>
        /// 다중 시트 경계 영역(CadBlockSheetRegion)들을 가로/세로 자동 회전시켜 1페이지 단위의 다중 페이지 도면(Multi-Page Book)으로 직출력(플로팅)합니다.
        /// LineWeight 및 CTB/STB Plot Style 설정을 지원합니다.
        /// </summary>
        public async Task ExportSheetRegionsToMultiPagePdfAsync(
            string localPdfPath,
            string originalFilePath,
            IReadOnlyList<CadRenderEntity> entities,
            HashSet<string> visibleLayers,
            IReadOnlyList<CadBlockSheetRegion> selectedSheets,
            bool useMonochromeCtb,
            bool showLineWeights,
            bool isA3Paper = true,
            string? plotStyleFileName = null,
            CancellationToken cancellationToken = default)
        {
            // The output path is checked against the source file before any rendering, so a
            // refused path fails fast with SafeFileService's message and no work is started.
            if (SafeFileService.IsProtectedOriginalOrServerPath(localPdfPath, originalFilePath, out string blockMsg))
            {
                throw new InvalidOperationException(blockMsg);
            }

            // Rendering and PDF building run on a thread-pool task; the token passed to Task.Run
            // only stops a task that has not yet started, so cancellation during the plot depends
            // on the per-sheet check inside the loop.
            await Task.Run(() =>
            {
                using var doc = new PdfSharp.Pdf.PdfDocument();
                doc.Info.Title = Path.GetFileNameWithoutExtension(localPdfPath);
                doc.Info.Creator = "DwgViewer Multi-Sheet Plotter";

                // Pixel sizes are given for landscape and swapped per sheet for portrait, so each
                // paper size needs only one pair of constants.
                int landscapePixelW = isA3Paper ? 3508 : 2480;
                int landscapePixelH = isA3Paper ? 2480 : 1748;

                foreach (var sheetReg in selectedSheets)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A square region counts as landscape. Example: bounds 800 x 600 on A3 give
                    // 3508 x 2480 pixels and a 420 x 297 mm page; bounds 600 x 800 give 2480 x
                    // 3508 pixels and 297 x 420 mm.
                    bool isLandscape = sheetReg.Bounds.Width >= sheetReg.Bounds.Height;
                    int pixelW = isLandscape ? landscapePixelW : landscapePixelH;
                    int pixelH = isLandscape ? landscapePixelH : landscapePixelW;

                    // Millimetre sizes follow the same orientation choice as the pixel sizes: A3
                    // is 420 x 297 or 297 x 420, the other paper 297 x 210 or 210 x 297.
                    double paperW = isA3Paper ? (isLandscape ? 420d : 297d) : (isLandscape ? 297d : 210d);
                    double paperH = isA3Paper ? (isLandscape ? 297d : 420d) : (isLandscape ? 210d : 297d);

                    // The bitmap is disposed at the end of each iteration, so only one page image
                    // is held at a time.
                    using var pageBmp = RenderPlotBitmap(
                        entities, visibleLayers, sheetReg.Bounds,
                        pixelW, pixelH, useMonochromeCtb, showLineWeights,
                        fitToPaper: true, customScalePercent: 100.0,
                        paperWidthMm: paperW, drawMarginGuide: false,
                        plotStyleFileName: plotStyleFileName);

                    using var img = SkiaSharp.SKImage.FromBitmap(pageBmp);
                    // Encoding to PNG gives PdfSharp a byte stream it can load as an image;
                    // quality 100 is passed for the encoder.
                    using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    byte[] pngBytes = data.ToArray();

                    // Width and height are set after Orientation, so the page ends up with exactly
                    // the millimetre sizes chosen above.
                    var pdfPage = doc.AddPage();
                    pdfPage.Orientation = isLandscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
                    pdfPage.Width = PdfSharp.Drawing.XUnit.FromMillimeter(paperW);
                    pdfPage.Height = PdfSharp.Drawing.XUnit.FromMillimeter(paperH);

                    using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(pdfPage);
                    // The stream wraps the PNG bytes read-only with a publicly visible buffer, so
                    // XImage can read it without another copy being made here.
                    using var memStream = new MemoryStream(pngBytes, 0, pngBytes.Length, false, true);
                    using var xImg = PdfSharp.Drawing.XImage.FromStream(memStream);
                    // The image is drawn from the origin to the full page width and height in
                    // points, so its aspect follows the page, not the bitmap.
                    gfx.DrawImage(xImg, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
                }

                // With no sheets selected the document has no pages and no file is written at all.
                if (doc.PageCount > 0)
                {
                    SafeFileService.PreparePdfDocumentForStandardZlib(doc);
                    doc.Save(localPdfPath);
                }
            }, cancellationToken);
        }


        public static CadOsnapHit? FindNearestOsnap(
            IReadOnlyList<CadRenderEntity> entities,
            HashSet<string> visibleLayerNames,
            CadPoint2D cursorWorld,
            double snapRadiusWorld,
            CadOsnapMode activeModes,
            CadPoint2D? referencePoint = null,
            IReadOnlyList<CadPoint2D>? activePolylinePoints = null)
        {
            if (activeModes == CadOsnapMode.None)
            {
                return null;
            }

            // The squared snap radius is the starting threshold held in the state, so distance
            // comparisons can avoid square roots.
            double bestDistSq = snapRadiusWorld * snapRadiusWorld;
            CadOsnapHit? bestHit = null;

            // The search box is a square of side twice the snap radius centred on the cursor, used
            // only to cull entities cheaply.
            var searchBox = new CadBoundingBox2D(
                cursorWorld.X - snapRadiusWorld, cursorWorld.Y - snapRadiusWorld,
                cursorWorld.X + snapRadiusWorld, cursorWorld.Y + snapRadiusWorld
            );

            // This list is shared through the state: per-entity collection and the active-polyline
            // loop both append segments, and all of them are intersected pairwise at the end.
            var nearbySegments = new List<(CadPoint2D A, CadPoint2D B)>(24);

            // Per-entity snaps run through CollectEntityOsnaps with this state;
            // RegisterOsnapCandidate drops modes not in activeModes.
            var state = new OsnapQueryState
            {
                searchBox = searchBox,
                snapRadiusWorld = snapRadiusWorld,
                activeModes = activeModes,
                referencePoint = referencePoint,
                cursorWorld = cursorWorld,
                nearbySegments = nearbySegments,
                bestDistSq = bestDistSq,
                bestHit = bestHit
            };

            // Wrapping the call keeps the polyline and intersection candidates competing against
            // the same best hit as the entity snaps, because state is passed by reference.
            void RegisterCandidate(CadOsnapMode mode, CadPoint2D candidateWorldPt, string label, double priority)
                => RegisterOsnapCandidate(mode, candidateWorldPt, label, priority, ref state);

            foreach (var ent in entities)
            {
                // Entities with a null or empty layer name are never filtered out here; all others
                // must appear in the visible set.
                if (!string.IsNullOrEmpty(ent.LayerName) && !visibleLayerNames.Contains(ent.LayerName))
                {
                    continue;
                }

                // Bounds are recomputed on the entity itself, so this query mutates entities whose
                // bounds were invalid.
                if (!ent.Bounds.IsValid)
                {
                    ent.RecomputeBounds();
                }

                // Only entities whose bounds reach the search box get the more costly per-entity
                // snap collection.
                if (!ent.Bounds.Intersects(searchBox, snapRadiusWorld))
                {
                    continue;
                }

                CollectEntityOsnaps(ent, ref state);
            }

            // Include current drawing session vertices
            if (activePolylinePoints != null && activePolylinePoints.Count > 0)
            {
                // Every placed vertex is an endpoint candidate except the last one when there are
                // at least two points. Example: [P0, P1, P2] registers P0 and P1; a single point
                // [P0] registers P0.
                for (int i = 0; i < activePolylinePoints.Count; i++)
                {
                    // Skip the cursor point itself (last point)
                    if (i == activePolylinePoints.Count - 1 && activePolylinePoints.Count >= 2) continue;

                    RegisterCandidate(CadOsnapMode.Endpoint, activePolylinePoints[i], "끝점 (Endpoint)", 0.68);
                }
                // Each consecutive pair forms a segment, and a segment contributes only when the
                // cursor lies within the snap radius of it.
                for (int i = 0; i < activePolylinePoints.Count - 1; i++)
                {
                    var segA = activePolylinePoints[i];
                    var segB = activePolylinePoints[i + 1];
                    double distToSeg = DistancePointToSegment(cursorWorld, segA, segB);
                    if (distToSeg <= snapRadiusWorld)
                    {
                        var mid = new CadPoint2D((segA.X + segB.X) * 0.5, (segA.Y + segB.Y) * 0.5);
                        RegisterCandidate(CadOsnapMode.Midpoint, mid, "중간점 (Midpoint)", 0.80);

                        // Perpendicular and nearest skip the final segment, the one ending at the
                        // last point. Example: with three points segments 0 and 1 exist, and only
                        // segment 0 gets these snaps.
                        if (i < activePolylinePoints.Count - 2)
                        {
                            if (activeModes.HasFlag(CadOsnapMode.Perpendicular))
                            {
                                // The perpendicular foot is taken from the reference point when
                                // given, otherwise from the last polyline point, and only counts
                                // if it falls within the segment.
                                if (TryProjectPerpendicularOnSegment(referencePoint ?? activePolylinePoints[activePolylinePoints.Count - 1], segA, segB, out var perpPt))
                                {
                                    RegisterCandidate(CadOsnapMode.Perpendicular, perpPt, "직교점 (Perpendicular)", 0.90);
                                }
                            }
                            if (activeModes.HasFlag(CadOsnapMode.Nearest))
                            {
                                var nPt = ClosestPointOnSegment(cursorWorld, segA, segB);
                                RegisterCandidate(CadOsnapMode.Nearest, nPt, "근처점 (Nearest)", 1.05);
                            }
                        }

                        // Qualifying segments join the entity segments so intersections between
                        // the drawing session and existing geometry can be found below.
                        if (activeModes.HasFlag(CadOsnapMode.Intersection))
                        {
                            nearbySegments.Add((segA, segB));
                        }
                    }
                }
            }

            // Intersections among nearby segments
            if (activeModes.HasFlag(CadOsnapMode.Intersection) && nearbySegments.Count >= 2)
            {
                // Only the first 32 collected segments are paired, capping the work at 32 x 31 / 2
                // = 496 intersection tests.
                for (int i = 0; i < Math.Min(nearbySegments.Count, 32); i++)
                {
                    for (int j = i + 1; j < Math.Min(nearbySegments.Count, 32); j++)
                    {
                        if (TryIntersectSegments(nearbySegments[i].A, nearbySegments[i].B, nearbySegments[j].A, nearbySegments[j].B, out var inter))
                        {
                            RegisterCandidate(CadOsnapMode.Intersection, inter, "교차점 (Intersection)", 0.65);
                        }
                    }
                }
            }

            // The result comes from the state, since the registrations updated state.bestHit and
            // not the local bestHit copied into it.
            return state.bestHit;
        }

        /// <summary>
        /// Projects pt onto the line through a and b with parameter t, and succeeds only when the
        /// foot lies on the segment. Degenerate segments (squared length below 1e-10) fail.
        /// Example: pt (5,3), a (0,0), b (10,0) gives t = 0.5 and projected (5,0); pt (12,3) gives
        /// t = 1.2 and returns false.
        /// </summary>
        public static bool TryProjectPerpendicularOnSegment(CadPoint2D pt, CadPoint2D a, CadPoint2D b, out CadPoint2D projected)
        {
            projected = default;
            double segLenSq = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            if (segLenSq < 1e-10) return false;

            double t = ((pt.X - a.X) * (b.X - a.X) + (pt.Y - a.Y) * (b.Y - a.Y)) / segLenSq;
            if (t < 0 || t > 1.0) return false;

            projected = new CadPoint2D(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
            return true;
        }

        /// <summary>
        /// Returns the two tangent points on the circle seen from externalPt, or an empty list when
        /// the point is inside or within 1e-6 of the circle. Example: centre (0,0), radius 1, point
        /// (2,0): d = 2, offset = acos(0.5) = 60 degrees, tangents (0.5, 0.866) and (0.5, -0.866).
        /// </summary>
        public static List<CadPoint2D> ComputeCircleTangentsFromPoint(CadPoint2D externalPt, CadPoint2D center, double radius)
        {
            var tangents = new List<CadPoint2D>(2);
            double dx = externalPt.X - center.X;
            double dy = externalPt.Y - center.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);

            if (d <= radius + 1e-6) return tangents;

            double baseAngle = Math.Atan2(dy, dx);
            double offsetAngle = Math.Acos(Math.Clamp(radius / d, -1.0, 1.0));

            tangents.Add(new CadPoint2D(
                center.X + radius * Math.Cos(baseAngle + offsetAngle),
                center.Y + radius * Math.Sin(baseAngle + offsetAngle)
            ));
            tangents.Add(new CadPoint2D(
                center.X + radius * Math.Cos(baseAngle - offsetAngle),
                center.Y + radius * Math.Sin(baseAngle - offsetAngle)
            ));

            return tangents;
        }

        /// <summary>
        /// Solves p1 + t1(p2-p1) = p3 + t2(p4-p3) using the 2D cross product as denominator;
        /// parallel or collinear segments are rejected. Both parameters allow 1e-5 slack so
        /// touching endpoints count. Example: (0,0)-(2,2) with (0,2)-(2,0): denom = -8, t1 = t2 =
        /// 0.5, intersection (1,1).
        /// </summary>
        public static bool TryIntersectSegments(CadPoint2D p1, CadPoint2D p2, CadPoint2D p3, CadPoint2D p4, out CadPoint2D intersection)
        {
            intersection = default;
            double d1x = p2.X - p1.X;
            double d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X;
            double d2y = p4.Y - p3.Y;

            double denom = d1x * d2y - d1y * d2x;
            if (Math.Abs(denom) < 1e-10) return false;

            double dx = p3.X - p1.X;
            double dy = p3.Y - p1.Y;

            double t1 = (dx * d2y - dy * d2x) / denom;
            double t2 = (dx * d1y - dy * d1x) / denom;

            if (t1 >= -0.00001 && t1 <= 1.00001 && t2 >= -0.00001 && t2 <= 1.00001)
            {
                intersection = new CadPoint2D(p1.X + t1 * d1x, p1.Y + t1 * d1y);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same solution as TryIntersectSegments without the range check; t1 is the position along
        /// p1-p2 and u2 along p3-p4, left to the caller to test.
        /// </summary>
        public static bool TryIntersectLinesInfinite(CadPoint2D p1, CadPoint2D p2, CadPoint2D p3, CadPoint2D p4, out CadPoint2D intersection, out double t1, out double u2)
        {
            intersection = default;
            t1 = u2 = 0;
            double d1x = p2.X - p1.X;
            double d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X;
            double d2y = p4.Y - p3.Y;

            double denom = d1x * d2y - d1y * d2x;
            if (Math.Abs(denom) < 1e-10) return false;

            double dx = p3.X - p1.X;
            double dy = p3.Y - p1.Y;

            t1 = (dx * d2y - dy * d2x) / denom;
            u2 = (dx * d1y - dy * d1x) / denom;

            intersection = new CadPoint2D(p1.X + t1 * d1x, p1.Y + t1 * d1y);
            return true;
        }

        public static double DistancePointToSegment(CadPoint2D p, CadPoint2D a, CadPoint2D b)
        {
            var closest = ClosestPointOnSegment(p, a, b);
            return p.DistanceTo(closest);
        }

        /// <summary>
        /// Clamps the projection parameter to [0,1], so points beyond either end map to that
        /// endpoint; a segment shorter than about 1e-6 returns a.
        /// </summary>
        public static CadPoint2D ClosestPointOnSegment(CadPoint2D p, CadPoint2D a, CadPoint2D b)
        {
            double l2 = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
            if (l2 < 1e-12) return a;

            double t = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / l2;
            t = Math.Clamp(t, 0.0, 1.0);

            return new CadPoint2D(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y));
        }

        /// <summary>
        /// Returns the entity nearest worldPt within pickToleranceWorld. Unlike FindNearestOsnap,
        /// an entity's layer must be in visibleLayers even when its name is empty, and locked
        /// layers are skipped.
        /// </summary>
        public static CadRenderEntity? HitTestEntity(IReadOnlyList<CadRenderEntity> entities, HashSet<string> visibleLayers, HashSet<string> lockedLayers, CadPoint2D worldPt, double pickToleranceWorld)
        {
            CadRenderEntity? best = null;
            double bestDist = pickToleranceWorld;

            // Entities are walked from last (topmost) to first. The first hit may lie right on the
            // tolerance; after that only a strictly nearer entity replaces it, so on equal
            // distance the entity with the highest index wins.
            for (int i = entities.Count - 1; i >= 0; i--)
            {
                var ent = entities[i];
                if (!visibleLayers.Contains(ent.LayerName) || lockedLayers.Contains(ent.LayerName))
                {
                    continue;
                }

                // The bounds test with tolerance rejects far entities before the per-kind distance
                // is computed.
                if (!ent.Bounds.Contains(worldPt, pickToleranceWorld))
                {
                    continue;
                }

                double dist = DistanceToEntity(ent, worldPt);
                if (best == null ? dist <= bestDist : dist < bestDist)
                {
                    bestDist = dist;
                    best = ent;
                }
            }

            return best;
        }

        /// <summary>
        /// Distance from pt to an entity's outline. A composite uses the minimum over its children
        /// recursively and ignores its own geometry. Circles and arcs use RadiusX only; text is 0
        /// inside its bounds, otherwise measured to TextPosition; unknown kinds fall back to
        /// StartPoint.
        /// </summary>
        public static double DistanceToEntity(CadRenderEntity ent, CadPoint2D pt)
        {
            if (ent.SubEntities.Count > 0)
            {
                double best = double.MaxValue;
                foreach (var sub in ent.SubEntities)
                {
                    double d = DistanceToEntity(sub, pt);
                    if (d < best) best = d;
                }
                return best;
            }

            switch (ent.Kind)
            {
                case CadEntityKind.Line:
                    return DistancePointToSegment(pt, ent.StartPoint, ent.EndPoint);

                case CadEntityKind.Polyline:
                case CadEntityKind.SolidFill:
                    var verts = ent.Vertices;
                    // An empty vertex list returns MaxValue so it can never beat the pick
                    // tolerance.
                    if (verts.Count == 0) return double.MaxValue;
                    if (verts.Count == 1) return pt.DistanceTo(verts[0]);

                    double minD = double.MaxValue;
                    // A closed outline adds the wrap segment through the modulo: four closed
                    // vertices give segments 0-1, 1-2, 2-3 and 3-0, while four open ones give only
                    // the first three.
                    int segCount = ent.IsClosed ? verts.Count : verts.Count - 1;
                    for (int i = 0; i < segCount; i++)
                    {
                        double d = DistancePointToSegment(pt, verts[i], verts[(i + 1) % verts.Count]);
                        if (d < minD) minD = d;
                    }
                    return minD;

                case CadEntityKind.Circle:
                    return Math.Abs(pt.DistanceTo(ent.Center) - ent.RadiusX);

                case CadEntityKind.Arc:
                    double d2center = pt.DistanceTo(ent.Center);
                    // Inside the sweep the distance is the radial gap to the arc; outside it the
                    // nearer arc endpoint is used instead, since the closest point on the full
                    // circle is not on the arc.
                    double angDeg = Math.Atan2(pt.Y - ent.Center.Y, pt.X - ent.Center.X) * 180.0 / Math.PI;
                    if (CadRenderEntity.IsAngleOnArcSweep(angDeg, ent.StartAngleDeg, ent.EndAngleDeg))
                    {
                        return Math.Abs(d2center - ent.RadiusX);
                    }
                    else
                    {
                        var pS = ent.GetPointOnArc(ent.StartAngleDeg);
                        var pE = ent.GetPointOnArc(ent.EndAngleDeg);
                        return Math.Min(pt.DistanceTo(pS), pt.DistanceTo(pE));
                    }

                case CadEntityKind.Text:
                    if (ent.Bounds.Contains(pt))
                    {
                        return 0.0;
                    }
                    return pt.DistanceTo(ent.TextPosition);

                case CadEntityKind.Dimension:
                    // Each dimension counts as near when either its text position or one
                    // representative line is near, whichever is smaller.
                    double textD = pt.DistanceTo(ent.TextPosition);
                    switch (ent.DimSubKind)
                    {
                        case CadDimensionSubKind.LinearVertical:
                            // A vertical linear dimension line runs at DimLinePoint.X between the
                            // two extension points' Y values.
                            var yLineStart = new CadPoint2D(ent.DimLinePoint.X, ent.DimExtPoint1.Y);
                            var yLineEnd = new CadPoint2D(ent.DimLinePoint.X, ent.DimExtPoint2.Y);
                            return Math.Min(textD, DistancePointToSegment(pt, yLineStart, yLineEnd));

                        case CadDimensionSubKind.Aligned:
                            return Math.Min(textD, DistancePointToSegment(pt, ent.StartPoint, ent.EndPoint));

                        case CadDimensionSubKind.Angular:
                            return Math.Min(textD, Math.Abs(pt.DistanceTo(ent.Center) - ent.RadiusX));

                        case CadDimensionSubKind.Radius:
                        case CadDimensionSubKind.Diameter:
                            var leaderDist = DistancePointToSegment(pt, ent.DimExtPoint1, ent.DimLinePoint);
                            return Math.Min(textD, leaderDist);

                        default:
                            // Other subkinds, Linear included, use a horizontal dimension line at
                            // DimLinePoint.Y between the extension points' X values.
                            var xLineStart = new CadPoint2D(ent.DimExtPoint1.X, ent.DimLinePoint.Y);
                            var xLineEnd = new CadPoint2D(ent.DimExtPoint2.X, ent.DimLinePoint.Y);
                            return Math.Min(textD, DistancePointToSegment(pt, xLineStart, xLineEnd));
                    }

                default:
                    return pt.DistanceTo(ent.StartPoint);
            }
        }

        /// <summary>
        /// Window mode (isCrossing false) needs the entity bounds fully inside the box; crossing
        /// mode needs the bounds to overlap and the geometry to be inside or actually cross it.
        /// Targets get IsSelected set to !subtractSelection, and the returned count includes
        /// entities whose flag was already at that value.
        /// </summary>
        public static int ApplyBoxSelection(IReadOnlyList<CadRenderEntity> entities, HashSet<string> visibleLayers, HashSet<string> lockedLayers, CadPoint2D cornerA, CadPoint2D cornerB, bool isCrossing, bool subtractSelection)
        {
            // Building the box from both corners lets the user drag in any direction.
            var selBox = CadBoundingBox2D.FromPoints(new[] { cornerA, cornerB });
            int count = 0;

            foreach (var ent in entities)
            {
                if (!visibleLayers.Contains(ent.LayerName) || lockedLayers.Contains(ent.LayerName))
                {
                    continue;
                }

                bool isTarget = false;
                if (!isCrossing)
                {
                    // Window selection: fully enclosed
                    isTarget = selBox.FullyContains(ent.Bounds);
                }
                else
                {
                    // Crossing selection: touches/intersects
                    if (selBox.Intersects(ent.Bounds))
                    {
                        isTarget = selBox.FullyContains(ent.Bounds) || DoesEntityCrossBox(ent, selBox);
                    }
                }

                if (isTarget)
                {
                    ent.IsSelected = !subtractSelection;
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Tests whether the entity's actual geometry, not just its bounds, reaches the box. A
        /// composite is true as soon as one child overlapping the box is contained or crosses it. A
        /// segment hits when either end is inside or it crosses one of the four box edges, so a
        /// segment passing straight through is caught.
        /// </summary>
        public static bool DoesEntityCrossBox(CadRenderEntity ent, CadBoundingBox2D box)
        {
            if (ent.SubEntities.Count > 0)
            {
                foreach (var sub in ent.SubEntities)
                {
                    if (!box.Intersects(sub.Bounds))
                    {
                        continue;
                    }

                    if (box.FullyContains(sub.Bounds) || DoesEntityCrossBox(sub, box))
                    {
                        return true;
                    }
                }

                return false;
            }

            var boxC0 = new CadPoint2D(box.MinX, box.MinY);
            var boxC1 = new CadPoint2D(box.MaxX, box.MinY);
            var boxC2 = new CadPoint2D(box.MaxX, box.MaxY);
            var boxC3 = new CadPoint2D(box.MinX, box.MaxY);

            bool SegmentHitsBox(CadPoint2D a, CadPoint2D b)
            {
                if (box.Contains(a) || box.Contains(b))
                {
                    return true;
                }

                return TryIntersectSegments(a, b, boxC0, boxC1, out _) ||
                       TryIntersectSegments(a, b, boxC1, boxC2, out _) ||
                       TryIntersectSegments(a, b, boxC2, boxC3, out _) ||
                       TryIntersectSegments(a, b, boxC3, boxC0, out _);
            }

            switch (ent.Kind)
            {
                case CadEntityKind.Line:
                    return SegmentHitsBox(ent.StartPoint, ent.EndPoint);

                case CadEntityKind.Polyline:
                case CadEntityKind.SolidFill:
                    var verts = ent.Vertices;
                    if (verts.Count == 1)
                    {
                        return box.Contains(verts[0]);
                    }
                    int segCount = ent.IsClosed ? verts.Count : verts.Count - 1;
                    for (int i = 0; i < segCount; i++)
                    {
                        if (SegmentHitsBox(verts[i], verts[(i + 1) % verts.Count]))
                        {
                            return true;
                        }
                    }
                    return false;

                case CadEntityKind.Circle:
                    // Clamping the centre into the box gives the box point nearest the centre; if
                    // even that lies outside the radius, circle and box do not meet.
                    double closestX = Math.Clamp(ent.Center.X, box.MinX, box.MaxX);
                    double closestY = Math.Clamp(ent.Center.Y, box.MinY, box.MaxY);
                    var closestPt = new CadPoint2D(closestX, closestY);
                    double distSq = ent.Center.DistanceSquaredTo(closestPt);
                    double radiusSq = ent.RadiusX * ent.RadiusX;

                    if (distSq > radiusSq)
                    {
                        return false;
                    }
                    // If every box corner is strictly inside the circle the box sits within the
                    // disc and the outline never touches it, so false. Example: radius 10 at the
                    // origin with box (-1,-1)-(1,1): farthest corner squared is 2, below 100,
                    // result false.
                    double farthestSq = Math.Max(Math.Max(ent.Center.DistanceSquaredTo(boxC0), ent.Center.DistanceSquaredTo(boxC1)),
                                                 Math.Max(ent.Center.DistanceSquaredTo(boxC2), ent.Center.DistanceSquaredTo(boxC3)));
                    return farthestSq >= radiusSq;

                case CadEntityKind.Arc:
                    // The arc is tested as a chord polyline of about 5 degrees per step, clamped
                    // to 8-72 steps. Example: a 90 degree sweep gives 18 steps; a zero sweep is
                    // treated as a full circle and gives 72.
                    double sweep = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                    if (sweep < 0.00001) sweep = 360.0;
                    int steps = Math.Clamp((int)(sweep / 5.0), 8, 72);
                    var prev = ent.GetPointOnArc(ent.StartAngleDeg);
                    if (box.Contains(prev))
                    {
                        return true;
                    }

                    for (int i = 1; i <= steps; i++)
                    {
                        double ang = ent.StartAngleDeg + sweep * i / steps;
                        var cur = ent.GetPointOnArc(ang);
                        if (SegmentHitsBox(prev, cur))
                        {
                            return true;
                        }
                        prev = cur;
                    }
                    return false;

                case CadEntityKind.Dimension:
                    // Text position and extension points give a quick hit test before the
                    // dimension's lines are checked.
                    if (box.Contains(ent.TextPosition) || box.Contains(ent.DimExtPoint1) || box.Contains(ent.DimExtPoint2))
                    {
                        return true;
                    }

                    if (ent.DimSubKind == CadDimensionSubKind.LinearVertical)
                    {
                        var p1Y = new CadPoint2D(ent.DimLinePoint.X, ent.DimExtPoint1.Y);
                        var p2Y = new CadPoint2D(ent.DimLinePoint.X, ent.DimExtPoint2.Y);
                        return SegmentHitsBox(ent.DimExtPoint1, p1Y) ||
                               SegmentHitsBox(ent.DimExtPoint2, p2Y) ||
                               SegmentHitsBox(p1Y, p2Y);
                    }
                    else if (ent.DimSubKind == CadDimensionSubKind.Linear)
                    {
                        var p1 = new CadPoint2D(ent.DimExtPoint1.X, ent.DimLinePoint.Y);
                        var p2 = new CadPoint2D(ent.DimExtPoint2.X, ent.DimLinePoint.Y);
                        return SegmentHitsBox(ent.DimExtPoint1, p1) ||
                               SegmentHitsBox(ent.DimExtPoint2, p2) ||
                               SegmentHitsBox(p1, p2);
                    }
                    // Subkinds other than Linear and LinearVertical fall back to a bounds overlap
                    // test.
                    return box.Intersects(ent.Bounds);

                default:
                    return box.Intersects(ent.Bounds);
            }
        }



        /// <summary>
        /// Solves |a + t(b-a) - center| = radius as a quadratic in t and yields the roots without
        /// limiting them to [0,1]; for arcs, roots whose hit angle is off the sweep are dropped.
        /// Example: a (-2,0), b (2,0), unit circle at the origin: qA = 16, qB = -16, qC = 3,
        /// discriminant 64, roots 0.25 and 0.75, points (-1,0) and (1,0).
        /// </summary>
        private static IEnumerable<double> GetLineCircleIntersectionParams(CadPoint2D a, CadPoint2D b, CadPoint2D center, double radius, bool isArc, double startAngleDeg, double endAngleDeg)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double fx = a.X - center.X;
            double fy = a.Y - center.Y;

            double qA = dx * dx + dy * dy;
            if (qA < 1e-10) yield break;

            double qB = 2 * (fx * dx + fy * dy);
            double qC = fx * fx + fy * fy - radius * radius;

            double discriminant = qB * qB - 4 * qA * qC;
            if (discriminant < 0) yield break;

            double sqrtDisc = Math.Sqrt(discriminant);
            // A discriminant below 1e-10 is treated as tangency and yields a single root rather
            // than two almost equal ones.
            double[] roots = discriminant < 1e-10
                ? new[] { -qB / (2 * qA) }
                : new[] { (-qB - sqrtDisc) / (2 * qA), (-qB + sqrtDisc) / (2 * qA) };

            foreach (var t in roots)
            {
                if (isArc)
                {
                    double hitX = a.X + t * dx;
                    double hitY = a.Y + t * dy;
                    double angleDeg = Math.Atan2(hitY - center.Y, hitX - center.X) * 180.0 / Math.PI;
                    if (!CadRenderEntity.IsAngleOnArcSweep(angleDeg, startAngleDeg, endAngleDeg))
                        continue;
                }
                yield return t;
            }
        }

        /// <summary>
        /// Picks a block attribute near worldPt: a candidate must lie within the tolerance of its
        /// bounds, scores 0 when inside them or its distance to TextPosition otherwise, and must
        /// not exceed 1.8 times the tolerance. Because the test uses &lt;=, a later attribute wins
        /// ties.
        /// </summary>
        public static CadRenderEntity? FindHitBlockAttributeSubEntity(CadRenderEntity blockEnt, CadPoint2D worldPt, double pickToleranceWorld)
        {
            var attribs = CollectAllBlockAttributes(blockEnt);
            CadRenderEntity? bestAttrib = null;
            double bestD = pickToleranceWorld * 1.8;

            foreach (var attrib in attribs)
            {
                if (attrib.Bounds.Contains(worldPt, pickToleranceWorld))
                {
                    double d = attrib.Bounds.Contains(worldPt) ? 0 : worldPt.DistanceTo(attrib.TextPosition);
                    if (d <= bestD)
                    {
                        bestD = d;
                        bestAttrib = attrib;
                    }
                }
            }
            return bestAttrib;
        }

        /// <summary>
        /// Clips segment a-b against the box by narrowing its parameter range [t0, t1] once per box
        /// edge, in the style of Liang-Barsky clipping, then returns the midpoint of the part
        /// inside. Example: a (-5,5), b (15,5), box 0..10 on both axes: range 0.25 to 0.75, sample
        /// point (5,5).
        /// </summary>
        public static bool TryGetSegmentPointInsideBox(CadPoint2D a, CadPoint2D b, CadBoundingBox2D box, out CadPoint2D samplePt)
        {
            samplePt = default;
            double t0 = 0, t1 = 1;
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;

            if (!Clip(-dx, a.X - box.MinX, ref t0, ref t1)) return false;
            if (!Clip(dx, box.MaxX - a.X, ref t0, ref t1)) return false;
            if (!Clip(-dy, a.Y - box.MinY, ref t0, ref t1)) return false;
            if (!Clip(dy, box.MaxY - a.Y, ref t0, ref t1)) return false;

            if (t0 > t1) return false;

            double tMid = (t0 + t1) * 0.5;
            samplePt = new CadPoint2D(a.X + tMid * dx, a.Y + tMid * dy);
            return true;
        }
    }
}
