/*
 * Chamfers two lines, builds linear, aligned, angular and radial dimension entities, offsets
 * lines, circles, arcs and polylines, trims and extends a line against other visible geometry, and
 * explodes polylines or block-like entities into separate entities. Every routine is static and
 * works directly on CadRenderEntity objects, changing the entities passed in and calling
 * RecomputeBounds after each geometry change. Trim and extend share one model: every crossing is
 * expressed as a parameter t along the target line, with 0 at its start and 1 at its end.
 * TryIntersectLinesInfinite and GetLineCircleIntersectionParams supply these parameters. Entities
 * created by offset, trim and explode are flagged IsUserCreated.
 */
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services
{
    public sealed partial class Cad2DEngineService
    {
        public static bool TryChamferLines(CadRenderEntity line1, CadPoint2D click1, CadRenderEntity line2, CadPoint2D click2, double dist1, double dist2, bool applyChanges, out CadRenderEntity chamferLine, out CadPoint2D newL1Start, out CadPoint2D newL1End, out CadPoint2D newL2Start, out CadPoint2D newL2End)
        {
            // The out points start as the lines' current endpoints, so a false return hands the
            // caller unchanged geometry.
            chamferLine = null;
            newL1Start = line1.StartPoint;
            newL1End = line1.EndPoint;
            newL2Start = line2.StartPoint;
            newL2End = line2.EndPoint;

            // Both entities must be lines, and they must be two different entities, because one
            // line cannot be chamfered against itself.
            if (line1.Kind != CadEntityKind.Line || line2.Kind != CadEntityKind.Line || line1 == line2)
                return false;

            double dx1 = line1.EndPoint.X - line1.StartPoint.X;
            double dy1 = line1.EndPoint.Y - line1.StartPoint.Y;
            double dx2 = line2.EndPoint.X - line2.StartPoint.X;
            double dy2 = line2.EndPoint.Y - line2.StartPoint.Y;
            // det is the 2D cross product of the two direction vectors. A value near zero means
            // the lines are parallel or collinear, which leaves no single corner to chamfer.
            double det = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(det) < 1e-7)
                return false;

            // t places the corner on line1's infinite extension and may fall outside 0..1. For
            // example, line1 (0,0)-(10,0) and line2 (12,-5)-(12,5) give det = 100, t = 120/100 =
            // 1.2 and a corner at (12,0), past line1's end.
            double t = ((line2.StartPoint.X - line1.StartPoint.X) * dy2 - (line2.StartPoint.Y - line1.StartPoint.Y) * dx2) / det;
            var inter = new CadPoint2D(line1.StartPoint.X + t * dx1, line1.StartPoint.Y + t * dy1);

            // Determine retained sides based on click coordinates relative to synthetic intersection vertex
            var (keepP1, onStart1) = ChooseKeptLineEndpoint(line1.StartPoint, line1.EndPoint, inter, click1);
            // The returned flag records whether the kept point is the line's start. The flag is
            // read again when the new endpoints are assembled below.
            var (keepP2, onStart2) = ChooseKeptLineEndpoint(line2.StartPoint, line2.EndPoint, inter, click2);

            // These corner-to-kept-end lengths bound the setbacks, and both lines are rebuilt
            // between their kept end and the corner.
            double distK1 = keepP1.DistanceTo(inter);
            double distK2 = keepP2.DistanceTo(inter);

            if (distK1 < 0.0001 || distK2 < 0.0001)
                return false; // Too short/degenerate

            // The unit vectors point from the corner toward each kept end, and the cut points are
            // placed along them.
            double u1X = (keepP1.X - inter.X) / distK1;
            double u1Y = (keepP1.Y - inter.Y) / distK1;
            double u2X = (keepP2.X - inter.X) / distK2;
            double u2Y = (keepP2.Y - inter.Y) / distK2;

            // Negative distances are clamped to zero, which gives a sharp corner on that side.
            double safeDist1 = Math.Max(0, dist1);
            double safeDist2 = Math.Max(0, dist2);

            // A setback must stop at least 0.001 short of the kept end. For example, distK1 = 10
            // and dist1 = 9.9995 fails, because 9.9995 >= 9.999.
            if (safeDist1 >= distK1 - 0.001 || safeDist2 >= distK2 - 0.001)
                return false;

            // Setback points are measured from the corner toward the kept endpoints, e.g. a kept
            // end 10 away along +X with dist1 = 2 gives (inter.X + 2, inter.Y).
            var cutPoint1 = new CadPoint2D(inter.X + u1X * safeDist1, inter.Y + u1Y * safeDist1);
            var cutPoint2 = new CadPoint2D(inter.X + u2X * safeDist2, inter.Y + u2Y * safeDist2);

            // Create trimmed chamfer segment if distances are > 0, otherwise leave pure intersection corner
            if (safeDist1 > 0.00001 || safeDist2 > 0.00001)
            {
                // The chamfer segment copies line1's layer and style. When both distances are zero
                // it stays null, and the lines are still trimmed or extended to meet exactly at
                // the corner.
                chamferLine = new CadRenderEntity
                {
                    Kind = CadEntityKind.Line,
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
                    StartPoint = cutPoint1,
                    EndPoint = cutPoint2
                };
                chamferLine.RecomputeBounds();
            }

            // Each line keeps its kept endpoint on the same end it came from. If onStart1 is true,
            // the new line1 runs from keepP1 to cutPoint1; otherwise it runs from cutPoint1 to
            // keepP1.
            newL1Start = onStart1 ? keepP1 : cutPoint1;
            newL1End = onStart1 ? cutPoint1 : keepP1;
            newL2Start = onStart2 ? keepP2 : cutPoint2;
            newL2End = onStart2 ? cutPoint2 : keepP2;

            // With applyChanges false, nothing is mutated, so the out values can serve as a
            // preview of the result.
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

        /// <summary>
        /// Turns ent into a horizontal or vertical linear dimension whose value is the absolute X
        /// or Y span between p1 and p2. The choice of axis depends on keepSubKind, the points'
        /// alignment or the position of dLine.
        /// </summary>
        public static void ConfigureLinearDimension(CadRenderEntity ent, CadPoint2D p1, CadPoint2D p2, CadPoint2D dLine, bool keepSubKind = false)
        {
            ent.Kind = CadEntityKind.Dimension;
            
            ent.DimExtPoint1 = p1;
            ent.DimExtPoint2 = p2;
            ent.DimLinePoint = dLine;

            double dx = Math.Abs(p2.X - p1.X);
            double dy = Math.Abs(p2.Y - p1.Y);
            double midX = (p1.X + p2.X) * 0.5;
            double midY = (p1.Y + p2.Y) * 0.5;

            bool vertical;
            // Keeping the sub kind yields vertical only when it is already LinearVertical. Any
            // other existing sub kind becomes horizontal.
            if (keepSubKind)
            {
                vertical = ent.DimSubKind == CadDimensionSubKind.LinearVertical;
            }
            else if (dx < 0.0001 && dy >= 0.0001) vertical = true;
            else if (dy < 0.0001 && dx >= 0.0001) vertical = false;
            else
            {
                // The points are neither purely horizontal nor purely vertical, so the axis is
                // chosen from where dLine lies relative to the points' bounding box.
                double minX = Math.Min(p1.X, p2.X);
                double maxX = Math.Max(p1.X, p2.X);
                double minY = Math.Min(p1.Y, p2.Y);
                double maxY = Math.Max(p1.Y, p2.Y);
                // Each distance measures how far dLine lies outside the points' X or Y range, and
                // is zero inside it. For p1 (0,0), p2 (10,5) and dLine (15,2), dDistToX = 5 and
                // dDistToY = 0, so the result is vertical and measures 5.
                double dDistToX = dLine.X < minX ? (minX - dLine.X) : (dLine.X > maxX ? (dLine.X - maxX) : 0);
                double dDistToY = dLine.Y < minY ? (minY - dLine.Y) : (dLine.Y > maxY ? (dLine.Y - maxY) : 0);
                if (dDistToX > 0.001 || dDistToY > 0.001)
                    vertical = dDistToX > dDistToY;
                else
                {
                    // When dLine lies inside the box, its offset from the midpoint is scaled by
                    // each span, with a minimum divisor of 1. For p1 (0,0), p2 (10,4) and dLine
                    // (5,3), normX = 0 and normY = 0.25, so the result is horizontal.
                    double normX = Math.Abs(dLine.X - midX) / Math.Max(1.0, dx);
                    double normY = Math.Abs(dLine.Y - midY) / Math.Max(1.0, dy);
                    vertical = normX > normY;
                }
            }

            // A text height of 0.5 or less is replaced by 3.0, and the replacement is written back
            // to the entity.
            double textH = ent.TextHeight > 0.5 ? ent.TextHeight : 3.0;
            ent.TextHeight = textH;
            ent.TextHorizAlign = 1;
            ent.TextVertAlign = 1;

            if (vertical)
            {
                ent.DimSubKind = CadDimensionSubKind.LinearVertical;
                // The "0.##" format shows at most two decimals and drops trailing zeros, so 7.0
                // appears as "7" and 12.5 as "12.5".
                ent.TextValue = $"{dy:0.##}";
                ent.TextRotationDeg = 90;
                // Vertical text is rotated 90 degrees and sits a quarter of the text height to the
                // left of the dimension line, at the points' mid Y.
                ent.TextPosition = new CadPoint2D(dLine.X - textH * 0.25, midY);
            }
            else
            {
                ent.DimSubKind = CadDimensionSubKind.LinearHorizontal;
                ent.TextValue = $"{dx:0.##}";
                ent.TextRotationDeg = 0;
                // Horizontal text sits a quarter of the text height above the dimension line, at
                // the points' mid X.
                ent.TextPosition = new CadPoint2D(midX, dLine.Y + textH * 0.25);
            }

            ent.RecomputeBounds();
        }

        /// <summary>
        /// Builds an aligned dimension that shows the true distance between p1 and p2. Its
        /// dimension line runs parallel to p1-p2 and passes at dLine's perpendicular offset.
        /// </summary>
        public static void ConfigureAlignedDimension(CadRenderEntity ent, CadPoint2D p1, CadPoint2D p2, CadPoint2D dLine)
        {
            ent.Kind = CadEntityKind.Dimension;
            ent.DimSubKind = CadDimensionSubKind.Aligned;
            
            ent.DimExtPoint1 = p1;
            ent.DimExtPoint2 = p2;
            ent.DimLinePoint = dLine;

            double dist = p1.DistanceTo(p2);
            double textH = ent.TextHeight > 0.5 ? ent.TextHeight : 3.0;
            ent.TextHeight = textH;
            ent.TextValue = $"{dist:0.##}";
            ent.TextHorizAlign = 1;
            ent.TextVertAlign = 1;

            // Coincident points give no direction, so the line collapses onto the points and the
            // text is placed at dLine.
            if (dist < 0.000001)
            {
                ent.StartPoint = p1;
                ent.EndPoint = p2;
                ent.TextPosition = dLine;
                ent.RecomputeBounds();
                return;
            }

            double uX = (p2.X - p1.X) / dist;
            double uY = (p2.Y - p1.Y) / dist;
            // n is u rotated 90 degrees counterclockwise, which makes it the left-hand normal of
            // p1-p2.
            double nX = -uY;
            double nY = uX;

            // offset is the signed perpendicular distance from the line p1-p2 to dLine, and both
            // points are shifted by it. For p1 (0,0), p2 (10,0) and dLine (3,4), n = (0,1) and
            // offset = 4, so the dimension line runs from (0,4) to (10,4).
            double offset = (dLine.X - p1.X) * nX + (dLine.Y - p1.Y) * nY;

            var p1dim = new CadPoint2D(p1.X + nX * offset, p1.Y + nY * offset);
            var p2dim = new CadPoint2D(p2.X + nX * offset, p2.Y + nY * offset);

            ent.StartPoint = p1dim;
            ent.EndPoint = p2dim;

            // Keep the text readable: its angle stays within (-90, 90] degrees
            double rawDeg = Math.Atan2(uY, uX) * 180.0 / Math.PI;
            // The angle is folded by 180 degrees, so a measurement from (10,0) to (0,0) gives a
            // raw angle of 180, which becomes 0, and -90 becomes 90.
            if (rawDeg > 90.0) rawDeg -= 180.0;
            else if (rawDeg <= -90.0) rawDeg += 180.0;
            ent.TextRotationDeg = rawDeg;

            // The text is pushed along the normal of the folded angle, toward the text's upward
            // side, which is not necessarily toward dLine. In the example above, with textH 3, the
            // text lands at (5, 4.75).
            double rawRad = rawDeg * Math.PI / 180.0;
            double textNormalX = -Math.Sin(rawRad);
            double textNormalY = Math.Cos(rawRad);

            ent.TextPosition = new CadPoint2D(
                (p1dim.X + p2dim.X) * 0.5 + textNormalX * textH * 0.25,
                (p1dim.Y + p2dim.Y) * 0.5 + textNormalY * textH * 0.25
            );

            ent.RecomputeBounds();
        }

        /// <summary>
        /// Builds an angular dimension between two lines given by their endpoints, with arcPassPt
        /// selecting the sector and the arc radius. When TryIntersectLinesInfinite reports no
        /// intersection, it returns false before ent is touched.
        /// </summary>
        public static bool ConfigureAngularDimension(CadRenderEntity ent, CadPoint2D l1A, CadPoint2D l1B, CadPoint2D l2A, CadPoint2D l2B, CadPoint2D arcPassPt)
        {
            if (!TryIntersectLinesInfinite(l1A, l1B, l2A, l2B, out var interPt, out double _, out double _))
                return false;

            ent.Kind = CadEntityKind.Dimension;
            ent.DimSubKind = CadDimensionSubKind.Angular;
            ent.Center = interPt;
            // The arc radius is the corner-to-pass-point distance, raised to at least 2.
            double arcRadius = Math.Max(2.0, interPt.DistanceTo(arcPassPt));
            ent.RadiusX = arcRadius;
            ent.RadiusY = arcRadius;
            ent.DimLinePoint = arcPassPt;

            // The angles are normalized with NormalizeDeg so they can be sorted and compared
            // against the arc sweep.
            double passPointAngle = CadRenderEntity.NormalizeDeg(Math.Atan2(arcPassPt.Y - interPt.Y, arcPassPt.X - interPt.X) * 180.0 / Math.PI);
            
            double line1Angle = CadRenderEntity.NormalizeDeg(Math.Atan2(l1B.Y - l1A.Y, l1B.X - l1A.X) * 180.0 / Math.PI);
            double line1AngleOpposite = CadRenderEntity.NormalizeDeg(line1Angle + 180.0);
            double line2Angle = CadRenderEntity.NormalizeDeg(Math.Atan2(l2B.Y - l2A.Y, l2B.X - l2A.X) * 180.0 / Math.PI);
            double line2AngleOpposite = CadRenderEntity.NormalizeDeg(line2Angle + 180.0);

            // The four ray directions from the corner split the plane into four sectors. After
            // sorting, each adjacent pair bounds one sector, and the pair (3,0) closes the
            // wrap-around sector.
            double[] sortedAngles = new[] { line1Angle, line1AngleOpposite, line2Angle, line2AngleOpposite };
            Array.Sort(sortedAngles);

            double bestStart = sortedAngles[0], bestEnd = sortedAngles[1];
            // The first sector that contains the pass point's direction is chosen. If none
            // matches, the first two sorted angles remain. For example, lines at 0 and 90 degrees
            // give {0,90,180,270}, and a pass point at 45 degrees picks 0..90, so the text reads
            // "90°".
            for (int i = 0; i < 4; i++)
            {
                double a1 = sortedAngles[i];
                double a2 = sortedAngles[(i + 1) % 4];
                if (CadRenderEntity.IsAngleOnArcSweep(passPointAngle, a1, a2))
                {
                    bestStart = a1;
                    bestEnd = a2;
                    break;
                }
            }

            // A sweep under 0.0001 is replaced by 180.
            double actualSweep = CadRenderEntity.NormalizeDeg(bestEnd - bestStart);
            if (actualSweep < 0.0001) actualSweep = 180.0;

            ent.StartAngleDeg = bestStart;
            ent.EndAngleDeg = bestEnd;

            // Each extension point is the endpoint of its line that lies nearer the intersection.
            // On a tie, the A endpoint is used.
            ent.DimExtPoint1 = l1A.DistanceTo(interPt) > l1B.DistanceTo(interPt) ? l1B : l1A;
            ent.DimExtPoint2 = l2A.DistanceTo(interPt) > l2B.DistanceTo(interPt) ? l2B : l2A;

            double textH = ent.TextHeight > 0.5 ? ent.TextHeight : 3.0;
            ent.TextHeight = textH;
            ent.TextValue = $"{actualSweep:0.##}°";
            ent.TextHorizAlign = 1;
            ent.TextVertAlign = 2;
            ent.TextRotationDeg = 0;

            // The text sits at the middle of the swept angle, 0.85 text heights beyond the arc.
            double midAngleDeg = bestStart + actualSweep * 0.5;
            double midAngleRad = midAngleDeg * Math.PI / 180.0;
            double textRadius = arcRadius + textH * 0.85;
            ent.TextPosition = new CadPoint2D(
                interPt.X + textRadius * Math.Cos(midAngleRad),
                interPt.Y + textRadius * Math.Sin(midAngleRad)
            );

            ent.RecomputeBounds();
            return true;
        }

        /// <summary>
        /// Builds a radius or diameter dimension, with the leader direction taken from the center
        /// toward leaderPt.
        /// </summary>
        public static void ConfigureRadialDimension(CadRenderEntity ent, CadPoint2D center, double radius, CadPoint2D leaderPt, bool isDiameter)
        {
            ent.Kind = CadEntityKind.Dimension;
            ent.DimSubKind = isDiameter ? CadDimensionSubKind.Diameter : CadDimensionSubKind.Radial;
            ent.Center = center;
            ent.RadiusX = radius;
            ent.RadiusY = radius;
            ent.DimLinePoint = leaderPt;

            double dx = leaderPt.X - center.X;
            double dy = leaderPt.Y - center.Y;
            double dLen = Math.Sqrt(dx * dx + dy * dy);
            // When leaderPt coincides with the center, there is no direction, so the +X axis is
            // used.
            double uX = dLen > 0.000001 ? dx / dLen : 1.0;
            double uY = dLen > 0.000001 ? dy / dLen : 0.0;

            // The extension points are the two circle points on the diameter through the leader.
            // DimExtPoint1 is on the leader's side.
            ent.DimExtPoint1 = new CadPoint2D(center.X + uX * radius, center.Y + uY * radius);
            ent.DimExtPoint2 = new CadPoint2D(center.X - uX * radius, center.Y - uY * radius);

            double textH = ent.TextHeight > 0.5 ? ent.TextHeight : 3.0;
            ent.TextHeight = textH;
            double val = isDiameter ? radius * 2.0 : radius;
            // The diameter value doubles the radius, and the prefix shows which kind it is. A
            // radius of 6 gives "R6" or "Ø12".
            ent.TextValue = isDiameter ? $"Ø{val:0.##}" : $"R{val:0.##}";
            ent.TextRotationDeg = 0;
            ent.TextHorizAlign = 1;
            ent.TextVertAlign = 1;

            // The landing extends right or left depending on the leader's X direction. Its length
            // is either 2.8 text heights or an estimate of the text width at 0.62 text heights per
            // character, whichever is larger. For textH 3 and "R12.5", max(8.4, 9.3) = 9.3, so the
            // text centre shifts 4.65 along the landing.
            double dirX = uX >= 0 ? 1.0 : -1.0;
            double landingLength = Math.Max(textH * 2.8, ent.TextValue.Length * textH * 0.62);

            ent.TextPosition = new CadPoint2D(
                leaderPt.X + dirX * landingLength * 0.5,
                leaderPt.Y + textH * 0.25
            );

            ent.RecomputeBounds();
        }

        /// <summary>
        /// Delegates using the two line entities' endpoints.
        /// </summary>
        public static bool ConfigureAngularDimension(CadRenderEntity ent, CadRenderEntity line1, CadRenderEntity line2, CadPoint2D arcPos)
        {
            return ConfigureAngularDimension(ent, line1.StartPoint, line1.EndPoint, line2.StartPoint, line2.EndPoint, arcPos);
        }

        public static void ConfigureRadialDimension(CadRenderEntity ent, CadRenderEntity circleOrArc, CadPoint2D leaderPt, bool isDiameter)
        {
            // Uses RadiusX as the radius of the circle or arc.
            ConfigureRadialDimension(ent, circleOrArc.Center, circleOrArc.RadiusX, leaderPt, isDiameter);
        }

        /// <summary>
        /// Returns an offset copy of a line, circle, arc or polyline, or returns null. Null comes
        /// back for a distance of 0.000001 or less, a zero-length line, a radius that would
        /// collapse, or any other kind of entity.
        /// </summary>
        public static CadRenderEntity CreateOffsetEntity(CadRenderEntity src, CadPoint2D sidePoint, double offsetDist)
        {
            if (offsetDist <= 0.000001) return null;

            if (src.Kind == CadEntityKind.Line)
            {
                double dirX = src.EndPoint.X - src.StartPoint.X;
                double dirY = src.EndPoint.Y - src.StartPoint.Y;
                double len2d = Math.Sqrt(dirX * dirX + dirY * dirY);
                if (len2d < 0.000001) return null;

                double nX = -dirY / len2d;
                double nY = dirX / len2d;
                
                // The sign of sidePoint's projection on the left-hand normal selects the side. A
                // point exactly on the line counts as left.
                double dotB = (sidePoint.X - src.StartPoint.X) * nX + (sidePoint.Y - src.StartPoint.Y) * nY;
                double mult = dotB >= 0 ? 1.0 : -1.0;

                var parallel = src.Clone();
                parallel.IsUserCreated = true;
                parallel.SourceAcadHandle = 0;
                parallel.StartPoint = src.StartPoint.Offset(nX * offsetDist * mult, nY * offsetDist * mult);
                parallel.EndPoint = src.EndPoint.Offset(nX * offsetDist * mult, nY * offsetDist * mult);
                parallel.RecomputeBounds();
                return parallel;
            }
            else if (src.Kind == CadEntityKind.Circle || src.Kind == CadEntityKind.Arc)
            {
                double distB = sidePoint.DistanceTo(src.Center);
                // A side point on or outside the radius grows the circle; a point inside shrinks
                // it. For r = 5 and an offset of 2, an inside point gives 3, while an offset of 6
                // would give -1 and returns null. This code does not change the arc's angles.
                double newR = distB >= src.RadiusX ? src.RadiusX + offsetDist : src.RadiusX - offsetDist;
                if (newR <= 0.0001) return null;

                var parallel = src.Clone();
                parallel.IsUserCreated = true;
                parallel.SourceAcadHandle = 0;
                parallel.RadiusX = newR;
                parallel.RadiusY = newR;
                parallel.RecomputeBounds();
                return parallel;
            }
            else if (src.Kind == CadEntityKind.Polyline && src.Vertices.Count >= 2)
            {
                // Polylines are not offset segment by segment. Each vertex is moved radially from
                // the bounds centre by offsetDist. The move is outward when sidePoint is at least
                // as far from the centre as the first vertex is.
                var c = src.Bounds.Center;
                double distB = sidePoint.DistanceTo(c);
                bool outward = distB >= src.Vertices[0].DistanceTo(c);
                double mult = outward ? 1.0 : -1.0;

                var parallel = src.Clone();
                parallel.IsUserCreated = true;
                parallel.SourceAcadHandle = 0;
                for (int i = 0; i < parallel.Vertices.Count; i++)
                {
                    var v = parallel.Vertices[i];
                    double vx = v.X - c.X;
                    double vy = v.Y - c.Y;
                    double vLen = Math.Sqrt(vx * vx + vy * vy);
                    // A vertex lying on the centre has no radial direction and stays where it is.
                    // For the square (0,0)-(10,10), the vertex (0,0) moved outward by 1 ends near
                    // (-0.707, -0.707).
                    if (vLen > 0.000001)
                    {
                        parallel.Vertices[i] = new CadPoint2D(
                            v.X + (vx / vLen) * offsetDist * mult,
                            v.Y + (vy / vLen) * offsetDist * mult
                        );
                    }
                }
                parallel.RecomputeBounds();
                return parallel;
            }

            return null;
        }

        // ==========================================
        // TRIM & EXTEND EDIT TOOLS
        // ==========================================

        public static bool TryTrimLineEntity(CadRenderEntity targetLine, IReadOnlyList<CadRenderEntity> allEntities, HashSet<string> visibleLayers, CadPoint2D clickPt, out CadRenderEntity secondPiece)
        {
            // Removes the piece of targetLine between the two cutting crossings that surround the
            // click. It may shorten either end or split the line in two, returning the far part as
            // secondPiece, which the caller must add itself.
            secondPiece = null;
            if (targetLine.Kind != CadEntityKind.Line) return false;

            var lineStart = targetLine.StartPoint;
            var lineEnd = targetLine.EndPoint;
            double vx = lineEnd.X - lineStart.X;
            double vy = lineEnd.Y - lineStart.Y;

            // PointAt uses the endpoints captured before any mutation, so later cuts stay in the
            // original parameter space.
            CadPoint2D PointAt(double t) => new CadPoint2D(lineStart.X + t * vx, lineStart.Y + t * vy);

            double len2 = vx * vx + vy * vy;
            if (len2 < 1e-8) return false;

            // The click is projected onto the line and clamped to 0..1. For the line (0,0)-(10,0)
            // and a click at (3,2), tClick = 30/100 = 0.3.
            double tClick = Math.Clamp(((clickPt.X - lineStart.X) * vx + (clickPt.Y - lineStart.Y) * vy) / len2, 0.0, 1.0);
            // The ends 0 and 1 are always candidates, so the click always falls inside some
            // interval.
            var candidateTs = new List<double> { 0.0, 1.0 };

            foreach (var ent in allEntities)
            {
                // The target itself and entities on layers not in visibleLayers never act as
                // cutting edges.
                if (ent.Id == targetLine.Id || !visibleLayers.Contains(ent.LayerName)) continue;

                if (ent.Kind == CadEntityKind.Line)
                {
                    if (TryIntersectLinesInfinite(lineStart, lineEnd, ent.StartPoint, ent.EndPoint, out var _, out double tA, out double tB))
                    {
                        // A crossing counts only when it lies strictly inside the target and
                        // within the other segment, allowing a 0.0001 tolerance.
                        if (tA > 0.0001 && tA < 0.9999 && tB >= -0.0001 && tB <= 1.0001)
                            candidateTs.Add(tA);
                    }
                }
                else if (ent.Kind == CadEntityKind.Polyline && ent.Vertices.Count >= 2)
                {
                    int segCount = ent.IsClosed ? ent.Vertices.Count : ent.Vertices.Count - 1;
                    for (int j = 0; j < segCount; j++)
                    {
                        var vStart = ent.Vertices[j];
                        var vEnd = ent.Vertices[(j + 1) % ent.Vertices.Count];
                        if (TryIntersectLinesInfinite(lineStart, lineEnd, vStart, vEnd, out var _, out double tA, out double tB))
                        {
                            if (tA > 0.0001 && tA < 0.9999 && tB >= -0.0001 && tB <= 1.0001)
                                candidateTs.Add(tA);
                        }
                    }
                }
                else if (ent.Kind == CadEntityKind.Circle || ent.Kind == CadEntityKind.Arc)
                {
                    // Circle and arc hits are kept only when they fall inside the target line's
                    // interior.
                    var hits = GetLineCircleIntersectionParams(lineStart, lineEnd, ent.Center, ent.RadiusX, ent.Kind == CadEntityKind.Arc, ent.StartAngleDeg, ent.EndAngleDeg);
                    foreach (var tVal in hits)
                    {
                        if (tVal > 0.0001 && tVal < 0.9999)
                            candidateTs.Add(tVal);
                    }
                }
            }

            // Only the two end candidates are present, so no cutting edge crosses the line.
            if (candidateTs.Count <= 2) return false;

            candidateTs.Sort();

            double sTarget = 0.0, eTarget = 1.0;
            // The interval that brackets the click is selected. Because of the tolerance, a click
            // exactly on a cut point takes the interval that ends there.
            for (int j = 0; j < candidateTs.Count - 1; j++)
            {
                if (tClick >= candidateTs[j] - 1e-5 && tClick <= candidateTs[j + 1] + 1e-5)
                {
                    sTarget = candidateTs[j];
                    eTarget = candidateTs[j + 1];
                    break;
                }
            }

            // With cuts at 0.3 and 0.7 on (0,0)-(10,0), a click at 0.1 moves the start to (3,0), a
            // click at 0.9 moves the end to (7,0), and a click at 0.5 splits the line into
            // (0,0)-(3,0) and (7,0)-(10,0).
            if (sTarget <= 0.0001 && eTarget < 0.9999)
            {
                targetLine.StartPoint = PointAt(eTarget);
                targetLine.RecomputeBounds();
                return true;
            }
            if (eTarget >= 0.9999 && sTarget > 0.0001)
            {
                targetLine.EndPoint = PointAt(sTarget);
                targetLine.RecomputeBounds();
                return true;
            }
            if (sTarget > 0.0001 && eTarget < 0.9999)
            {
                // The original end is saved before it is overwritten, because it becomes the end
                // of the second piece.
                var originalEnd = targetLine.EndPoint;
                targetLine.EndPoint = PointAt(sTarget);
                targetLine.RecomputeBounds();

                secondPiece = targetLine.Clone();
                secondPiece.IsUserCreated = true;
                secondPiece.SourceAcadHandle = 0;
                secondPiece.StartPoint = PointAt(eTarget);
                secondPiece.EndPoint = originalEnd;
                secondPiece.RecomputeBounds();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Extends the line end nearer the click to the closest boundary crossing on its extension,
        /// and returns false when no visible entity lies ahead.
        /// </summary>
        public static bool TryExtendLineEntity(CadRenderEntity targetLine, IReadOnlyList<CadRenderEntity> allEntities, HashSet<string> visibleLayers, CadPoint2D clickPt)
        {
            if (targetLine.Kind != CadEntityKind.Line) return false;

            var lineStart = targetLine.StartPoint;
            var lineEnd = targetLine.EndPoint;
            // The click picks which end to extend, and a tie goes to the end point.
            bool extendEnd = clickPt.DistanceTo(lineEnd) <= clickPt.DistanceTo(lineStart);

            // bestT starts at an extreme, so the first valid crossing wins and each later one
            // replaces it only if it is nearer the chosen end.
            double bestT = extendEnd ? double.MaxValue : double.MinValue;
            bool found = false;

            void ConsiderCandidateT(double t1)
            {
                // Only crossings beyond the end (t > 1.0001) or before the start (t < -0.0001)
                // count. For the line (0,0)-(10,0) with boundaries at x = 15 and x = 20, t = 1.5
                // is chosen and the end moves to (15,0).
                if (extendEnd && t1 > 1.0001 && t1 < bestT)
                {
                    bestT = t1;
                    found = true;
                }
                else if (!extendEnd && t1 < -0.0001 && t1 > bestT)
                {
                    bestT = t1;
                    found = true;
                }
            }

            void CheckSegment(CadPoint2D p3, CadPoint2D p4)
            {
                if (TryIntersectLinesInfinite(lineStart, lineEnd, p3, p4, out var _, out double t1, out double t2))
                {
                    // The boundary segment must itself be hit within its own extent, allowing a
                    // 0.0001 tolerance.
                    if (t2 < -0.0001 || t2 > 1.0001) return;
                    ConsiderCandidateT(t1);
                }
            }

            foreach (var ent in allEntities)
            {
                if (ent.Id == targetLine.Id || !visibleLayers.Contains(ent.LayerName)) continue;

                if (ent.Kind == CadEntityKind.Line)
                {
                    CheckSegment(ent.StartPoint, ent.EndPoint);
                }
                else if (ent.Kind == CadEntityKind.Polyline && ent.Vertices.Count >= 2)
                {
                    int segCount = ent.IsClosed ? ent.Vertices.Count : ent.Vertices.Count - 1;
                    for (int j = 0; j < segCount; j++)
                        CheckSegment(ent.Vertices[j], ent.Vertices[(j + 1) % ent.Vertices.Count]);
                }
                else if (ent.Kind == CadEntityKind.Circle || ent.Kind == CadEntityKind.Arc)
                {
                    // Circle and arc parameters go straight to the candidate check, without an
                    // extra segment-extent test.
                    var hits = GetLineCircleIntersectionParams(lineStart, lineEnd, ent.Center, ent.RadiusX, ent.Kind == CadEntityKind.Arc, ent.StartAngleDeg, ent.EndAngleDeg);
                    foreach (var tInf in hits)
                        ConsiderCandidateT(tInf);
                }
            }

            if (!found) return false;

            var p = new CadPoint2D(
                lineStart.X + bestT * (lineEnd.X - lineStart.X),
                lineStart.Y + bestT * (lineEnd.Y - lineStart.Y)
            );

            if (extendEnd)
            {
                targetLine.EndPoint = p;
            }
            else
            {
                targetLine.StartPoint = p;
            }

            targetLine.RecomputeBounds();
            return true;
        }

        /// <summary>
        /// Splits a polyline into one line per segment, including the closing segment when the
        /// polyline is closed. A closed triangle gives three lines and an open one gives two.
        /// Segments shorter than 1e-4 are skipped.
        /// </summary>
        public static List<CadRenderEntity> ExplodePolylineToLines(CadRenderEntity poly)
        {
            var results = new List<CadRenderEntity>();
            if (poly.Kind != CadEntityKind.Polyline || poly.Vertices.Count < 2)
                return results;

            int segCount = poly.IsClosed ? poly.Vertices.Count : poly.Vertices.Count - 1;
            for (int j = 0; j < segCount; j++)
            {
                var vStart = poly.Vertices[j];
                var vEnd = poly.Vertices[(j + 1) % poly.Vertices.Count];
                if (vStart.DistanceSquaredTo(vEnd) < 1e-8) continue;

                // Each segment copies the polyline's layer, colour, plot style, weight and
                // line-type flags.
                var seg = new CadRenderEntity
                {
                    Kind = CadEntityKind.Line,
                    LayerName = poly.LayerName,
                    ColorR = poly.ColorR,
                    ColorG = poly.ColorG,
                    ColorB = poly.ColorB,
                    AciColorIndex = poly.AciColorIndex,
                    PlotStyleName = poly.PlotStyleName,
                    LineWeightMm = poly.LineWeightMm,
                    IsDashed = poly.IsDashed,
                    IsCenterLine = poly.IsCenterLine,
                    IsPhantomLine = poly.IsPhantomLine,
                    IsColorByLayer = poly.IsColorByLayer,
                    IsLineWeightByLayer = poly.IsLineWeightByLayer,
                    IsLineTypeByLayer = poly.IsLineTypeByLayer,
                    IsUserCreated = true,
                    StartPoint = vStart,
                    EndPoint = vEnd
                };
                seg.RecomputeBounds();
                results.Add(seg);
            }
            return results;
        }

        // ==========================================
        // EXPLODE TOOLS
        // ==========================================

        public static List<CadRenderEntity> ExplodeEntity(CadRenderEntity ent)
        {
            // Direct sub-entities take priority and are returned as detached clones. Without
            // sub-entities, a polyline is split into lines; every other kind gives an empty list.
            var results = new List<CadRenderEntity>();
            
            if (ent.SubEntities.Count > 0)
            {
                foreach (var sub in ent.SubEntities)
                {
                    var clone = sub.Clone();
                    // The flags are cleared so each copy behaves as a standalone, unselected
                    // entity rather than a block attribute.
                    clone.IsSelected = false;
                    clone.IsBlockAttribute = false;
                    clone.IsUserCreated = true;
                    clone.SourceAcadHandle = 0;
                    clone.RecomputeBounds();
                    results.Add(clone);
                }
                return results;
            }

            if (ent.Kind == CadEntityKind.Polyline && ent.Vertices.Count >= 2)
            {
                return ExplodePolylineToLines(ent);
            }

            return results;
        }

        /// <summary>
        /// Walks the sub-entity tree depth-first and collects every Text entity flagged
        /// IsBlockAttribute, at any depth and in tree order. The list holds the original objects
        /// rather than copies, so any edit made through it changes the block itself.
        /// </summary>
        public static List<CadRenderEntity> CollectAllBlockAttributes(CadRenderEntity blockEnt)
        {
            var list = new List<CadRenderEntity>();
            void Traverse(CadRenderEntity cur)
            {
                foreach (var sub in cur.SubEntities)
                {
                    if (sub.Kind == CadEntityKind.Text && sub.IsBlockAttribute)
                    {
                        list.Add(sub);
                    }
                    if (sub.SubEntities.Count > 0)
                    {
                        Traverse(sub);
                    }
                }
            }
            Traverse(blockEnt);
            return list;
        }
    }
}
