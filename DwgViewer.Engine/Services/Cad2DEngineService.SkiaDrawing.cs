/*
 * Renders CAD entities onto a SkiaSharp canvas, mapping world points through the caller's toScreen
 * delegate and world lengths through worldToScreenScale. DrawSingleEntityOnSkiaCanvas is the entry
 * point. An entity that has children is drawn by recursing into each child, temporarily recoloring
 * and re-dashing the shared paints and then restoring them. An entity without children is drawn
 * according to its kind. Dimensions go to DrawDimensionEntityOnSkiaCanvas, which builds extension
 * lines, dimension lines and arrowheads in world units before drawing the label, and
 * DrawWorldArrowhead fills the arrow triangles for it. The three SKPaint objects are shared across
 * the whole call tree, so every branch that changes them puts them back before returning.
 */
using SkiaSharp;
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services
{
    /// <summary>
    /// 2D CAD Engine 서비스
    /// </summary>
    public sealed partial class Cad2DEngineService
    {
        /// <summary>
        /// Any entity with at least one SubEntity is treated purely as a container: its own Kind
        /// geometry is never drawn, only its children are. The same paint objects are reused for
        /// every child and every nesting level.
        /// </summary>
        public static void DrawSingleEntityOnSkiaCanvas(SKCanvas canvas, CadRenderEntity ent, double worldToScreenScale, Func<CadPoint2D, SKPoint> toScreen, SKPaint strokePaint, SKPaint fillPaint, SKFont textFont, SKPaint textPaint, bool isPlotMode = false)
        {
            // 계층형 블록 참조인 경우 펼쳐진 자식들을 순회하며 재귀적으로 그림
            if (ent.SubEntities.Count > 0)
            {
                // Saves the incoming paint state so that per-child colors and dash patterns do not
                // leak into sibling entities the caller draws after this container.
                SKColor originalStroke = strokePaint.Color;
                SKColor originalFill = fillPaint.Color;
                SKColor originalText = textPaint.Color;
                SKPathEffect originalEffect = strokePaint.PathEffect;

                // CAD 배경색(진한 회색/검은색)인 경우 백지 출력 대비로 색상 반전(검은색) 로직 체크
                bool isMonochromeDisplay = (originalStroke == new SKColor(248, 250, 252)); // #F8FAFC 판별

                // The dash patterns are built once per container and disposed after all children
                // are drawn. Their lengths are not multiplied by worldToScreenScale, so the
                // pattern size does not follow the drawing's zoom.
                using (var dashEffect = SKPathEffect.CreateDash(new float[] { 8f, 4f }, 0f)) // DASHED: 8 unit dash, 4 unit gap
                using (var centerEffect = SKPathEffect.CreateDash(new float[] { 14f, 4f, 3f, 4f }, 0f)) // CENTER: 14 unit dash, 4 unit gap, 3 unit dot, 4 unit gap
                using (var phantomEffect = SKPathEffect.CreateDash(new float[] { 16f, 4f, 3f, 4f, 3f, 4f }, 0f)) // PHANTOM: 16 unit dash, 4 unit gap, 3 dot, 4 gap, 3 dot, 4 gap
                {
                    // Each child recurses with the same paints. A nested container saves the
                    // values this loop just set and restores them, so control returns to this
                    // level's per-child state.
                    foreach (var subEnt in ent.SubEntities)
                    {
                        // 하위 요소 전부 인라인 텍스트 편집 중이거나, 상위 차원선 인라인 텍스트 편집 중인 자식은 건너뛰기
                        if (subEnt.IsInlineEditing) continue;
                        // While a dimension is being edited inline, only its text children are
                        // hidden, so the editor is not overdrawn by the stored label; its lines
                        // and arrows still render.
                        if (ent.IsInlineEditing && ent.Kind == CadEntityKind.Dimension && subEnt.Kind == CadEntityKind.Text) continue;

                        // When the container is selected, the caller's paints and path effect are
                        // used unchanged for every child. Otherwise, phantom takes priority over
                        // center and center over dashed. A child with none of these flags gets a
                        // null effect, so an inherited dash pattern does not carry over to it.
                        if (!ent.IsSelected)
                        {
                            // 개별 하위 요소 단위로 고유 색상 적용
                            if (!isPlotMode && !isMonochromeDisplay)
                            {
                                // In normal display each child uses its own RGB for stroke, fill
                                // and text. In plot mode, or when the incoming stroke is exactly
                                // (248,250,252), the inherited colors are kept for all children.
                                var subStrokeColor = new SKColor(subEnt.ColorR, subEnt.ColorG, subEnt.ColorB);
                                strokePaint.Color = subStrokeColor;
                                fillPaint.Color = subStrokeColor;
                                textPaint.Color = subStrokeColor;
                            }

                            // 각 하위 요소 단위로 점선/중심선/가상선 패턴(Dash Effect) 적용
                            strokePaint.PathEffect = subEnt.IsPhantomLine ? phantomEffect :
                                                     subEnt.IsCenterLine ? centerEffect :
                                                     subEnt.IsDashed ? dashEffect : null;
                        }

                        // Children are drawn in list order, so later children paint over earlier
                        // ones.
                        DrawSingleEntityOnSkiaCanvas(canvas, subEnt, worldToScreenScale, toScreen, strokePaint, fillPaint, textFont, textPaint, isPlotMode);
                    }

                    // 자식 렌더링 후 상위 팔레트 복원
                    strokePaint.Color = originalStroke;
                    fillPaint.Color = originalFill;
                    textPaint.Color = originalText;
                    strokePaint.PathEffect = originalEffect;
                }
                // Returning here ensures the container's own Kind is never drawn through the
                // switch below.
                return;
            }

            // 엔티티 종류별 Skia Canvas 렌더링
            switch (ent.Kind)
            {
                case CadEntityKind.Line:
                    {
                        var p1 = toScreen(ent.StartPoint);
                        var p2 = toScreen(ent.EndPoint);
                        canvas.DrawLine(p1, p2, strokePaint);
                        break;
                    }

                // A polyline with fewer than two vertices draws nothing. When IsClosed is set, a
                // final segment back to the first vertex is added.
                case CadEntityKind.Polyline:
                    {
                        if (ent.Vertices.Count >= 2)
                        {
                            using (var path = new SKPath())
                            {
                                path.MoveTo(toScreen(ent.Vertices[0]));
                                for (int i = 1; i < ent.Vertices.Count; i++)
                                {
                                    path.LineTo(toScreen(ent.Vertices[i]));
                                }
                                if (ent.IsClosed) path.Close();
                                canvas.DrawPath(path, strokePaint);
                            }
                        }
                        break;
                    }

                case CadEntityKind.Circle:
                    {
                        var c = toScreen(ent.Center);
                        // RadiusX is the world radius. Circles smaller than half a pixel are
                        // skipped; for example, radius 0.2 at scale 2 gives 0.4 px and is skipped.
                        float pr = (float)(ent.RadiusX * worldToScreenScale);
                        if (pr >= 0.5f)
                        {
                            canvas.DrawCircle(c.X, c.Y, pr, strokePaint);
                        }
                        break;
                    }

                case CadEntityKind.Arc:
                    {
                        var c = toScreen(ent.Center);
                        float pr = (float)(ent.RadiusX * worldToScreenScale);
                        if (pr >= 0.5f)
                        {
                            // A sweep that normalizes to almost zero is treated as a full turn, so
                            // equal start and end angles draw a complete circle instead of
                            // nothing.
                            double sweep = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                            if (sweep < 1e-5) sweep = 360.0;
                            // Y축이 하향으로 플립되었을 때 스윕 방향 반전 처리
                            float startAngle = (float)(-ent.StartAngleDeg);
                            // Negating both angles turns a counterclockwise world arc into the
                            // matching arc on the Y-down screen. For example, start 0 and end 90
                            // become start 0 with sweep -90 in Skia.
                            float sweepAngle = (float)(-sweep);

                            // AddArc takes the oval's bounding box, so this is the square around
                            // the screen center with the pixel radius as its half-side.
                            var rect = new SKRect(c.X - pr, c.Y - pr, c.X + pr, c.Y + pr);
                            using (var path = new SKPath())
                            {
                                path.AddArc(rect, startAngle, sweepAngle);
                                canvas.DrawPath(path, strokePaint);
                            }
                        }
                        break;
                    }

                case CadEntityKind.Text:
                    {
                        // Blank text and text under inline editing draw nothing; the editor shows
                        // that text instead.
                        if (string.IsNullOrWhiteSpace(ent.TextValue) || ent.IsInlineEditing) break;
                        float heightPx = (float)(ent.TextHeight * worldToScreenScale);
                        // Text shorter than 2.5 px on screen is skipped to avoid drawing
                        // unreadable marks.
                        if (heightPx >= 2.5f)
                        {
                            var tPos = toScreen(ent.TextPosition);
                            // The font manager draws relative to the canvas origin, so the canvas
                            // is moved to the insertion point and rotated there. Restore then
                            // undoes both transforms for the following entities. The text color is
                            // passed explicitly from textPaint.
                            canvas.Save();
                            canvas.Translate(tPos.X, tPos.Y);
                            if (Math.Abs(ent.TextRotationDeg) > 0.001)
                            {
                                // 반시계(CCW) 수학적 방향과 일치시키기 위해 음수 회전 각도(-ent.TextRotationDeg) 적용
                                canvas.RotateDegrees((float)(-ent.TextRotationDeg));
                            }
                            CadFontManager.DrawCadTextEntity(canvas, ent, heightPx, textPaint.Color, isPlotMode);
                            canvas.Restore();
                        }
                        break;
                    }

                case CadEntityKind.Point:
                    {
                        var p = toScreen(ent.StartPoint);
                        // A point is drawn as a filled dot with a fixed 2.5 px radius, regardless
                        // of zoom.
                        canvas.DrawCircle(p.X, p.Y, 2.5f, fillPaint);
                        break;
                    }

                case CadEntityKind.Dimension:
                    {
                        DrawDimensionEntityOnSkiaCanvas(canvas, ent, worldToScreenScale, toScreen, strokePaint, fillPaint, textPaint, isPlotMode);
                        break;
                    }

                case CadEntityKind.SolidFill:
                    {
                        // A solid fill needs at least three vertices. The outline is always closed
                        // and drawn with the fill paint, not the stroke paint.
                        if (ent.Vertices.Count >= 3)
                        {
                            using (var path = new SKPath())
                            {
                                path.MoveTo(toScreen(ent.Vertices[0]));
                                for (int i = 1; i < ent.Vertices.Count; i++)
                                {
                                    path.LineTo(toScreen(ent.Vertices[i]));
                                }
                                path.Close();
                                canvas.DrawPath(path, fillPaint);
                            }
                        }
                        break;
                    }
            }
        }

        private static void DrawDimensionEntityOnSkiaCanvas(SKCanvas canvas, CadRenderEntity ent, double worldToScreenScale, Func<CadPoint2D, SKPoint> toScreen, SKPaint strokePaint, SKPaint fillPaint, SKPaint textPaint, bool isPlotMode = false)
        {
            // Text height is floored at 2.2 world units, and unset dimension style values fall
            // back to multiples of it. For example, TextHeight 2.5 with all style values zero
            // gives arrowLen 2.05, extGap 0.625 and extExe 1.125.
            double sz = Math.Max(2.2, ent.TextHeight);
            double arrowLen = (ent.DimArrowSize > 0.1) ? ent.DimArrowSize : (sz * 0.82);
            double extGap = (ent.DimExtOffset >= 0.05) ? ent.DimExtOffset : (sz * 0.25);
            double extExe = (ent.DimExtExtension >= 0.05) ? ent.DimExtExtension : (sz * 0.45);

            // Draws an extension line from a measured point toward the dimension line corner. The
            // line starts a gap away from the point and overshoots the corner by extExe. The gap
            // is capped at 35% of the distance: a distance of 1 with extGap 0.625 uses a gap of
            // 0.35. A zero-length line is skipped.
            void drawExtLine(CadPoint2D origin, CadPoint2D dimCorner)
            {
                double dx = dimCorner.X - origin.X;
                double dy = dimCorner.Y - origin.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < 0.0001) return;
                double ux = dx / dist;
                double uy = dy / dist;

                double g = Math.Min(extGap, dist * 0.35);
                var p0 = new CadPoint2D(origin.X + ux * g, origin.Y + uy * g);
                var p1 = new CadPoint2D(dimCorner.X + ux * extExe, dimCorner.Y + uy * extExe);

                canvas.DrawLine(toScreen(p0), toScreen(p1), strokePaint);
            }

            void drawDimLineWithArrows(CadPoint2D c1, CadPoint2D c2)
            {
                canvas.DrawLine(toScreen(c1), toScreen(c2), strokePaint);
                double segLen = c1.DistanceTo(c2);
                // Arrows sit inside the dimension line when it is at least 2.1 arrow lengths long.
                // Otherwise, leaders of 1.8 arrow lengths are drawn outward and the arrows point
                // inward from outside. For example, with arrowLen 2 the threshold is 4.2, so a
                // 3-unit line gets 3.6-unit leaders.
                if (segLen >= arrowLen * 2.1)
                {
                    DrawWorldArrowhead(canvas, toScreen, c1, c2, arrowLen, fillPaint);
                    DrawWorldArrowhead(canvas, toScreen, c2, c1, arrowLen, fillPaint);
                }
                else
                {
                    // A zero-length dimension line gets no arrows, because its direction is
                    // undefined.
                    if (segLen > 0.0001)
                    {
                        double ux = (c2.X - c1.X) / segLen;
                        double uy = (c2.Y - c1.Y) / segLen;
                        var o1 = new CadPoint2D(c1.X - ux * arrowLen * 1.8, c1.Y - uy * arrowLen * 1.8);
                        var o2 = new CadPoint2D(c2.X + ux * arrowLen * 1.8, c2.Y + uy * arrowLen * 1.8);
                        canvas.DrawLine(toScreen(o1), toScreen(c1), strokePaint);
                        canvas.DrawLine(toScreen(c2), toScreen(o2), strokePaint);
                        DrawWorldArrowhead(canvas, toScreen, c1, o1, arrowLen, fillPaint);
                        DrawWorldArrowhead(canvas, toScreen, c2, o2, arrowLen, fillPaint);
                    }
                }
            }

            switch (ent.DimSubKind)
            {
                // For a vertical dimension, the dimension line lies at DimLinePoint.X, and each
                // corner takes the Y value of its measured point.
                case CadDimensionSubKind.LinearVertical:
                    {
                        var def1 = ent.DimExtPoint1;
                        var def2 = ent.DimExtPoint2;
                        var dl = ent.DimLinePoint;

                        double x = dl.X;
                        var c1 = new CadPoint2D(x, def1.Y);
                        var c2 = new CadPoint2D(x, def2.Y);

                        drawExtLine(def1, c1);
                        drawExtLine(def2, c2);
                        drawDimLineWithArrows(c1, c2);
                        break;
                    }

                case CadDimensionSubKind.Aligned:
                    {
                        var def1 = ent.DimExtPoint1;
                        var def2 = ent.DimExtPoint2;
                        double baseLen = def1.DistanceTo(def2);
                        if (baseLen > 1e-5)
                        {
                            double ux = (def2.X - def1.X) / baseLen;
                            double uy = (def2.Y - def1.Y) / baseLen;
                            double nx = -uy;
                            double ny = ux;

                            // d is the signed distance of DimLinePoint from the measured baseline,
                            // taken along its left normal. Both corners shift by d, so the
                            // dimension line runs parallel to the baseline. For example, def1
                            // (0,0), def2 (10,0) and DimLinePoint (5,3) give c1 (0,3) and c2
                            // (10,3).
                            double d = (ent.DimLinePoint.X - def1.X) * nx + (ent.DimLinePoint.Y - def1.Y) * ny;
                            var c1 = new CadPoint2D(def1.X + nx * d, def1.Y + ny * d);
                            var c2 = new CadPoint2D(def2.X + nx * d, def2.Y + ny * d);

                            drawExtLine(def1, c1);
                            drawExtLine(def2, c2);
                            drawDimLineWithArrows(c1, c2);
                        }
                        // When both measured points coincide, no lines are drawn for this case,
                        // but the label below is still drawn.
                        break;
                    }

                case CadDimensionSubKind.Angular:
                    {
                        var cptCenter = ent.Center;
                        // The arc radius is floored at 1 world unit, and the arc is skipped when
                        // it would be under 1 px. c1 and c2 are the arc's endpoints at the start
                        // and end angles.
                        double radiusWorld = Math.Max(1.0, ent.RadiusX);
                        float radiusPx = (float)(radiusWorld * worldToScreenScale);
                        if (radiusPx >= 1.0f)
                        {
                            double a1 = ent.StartAngleDeg * Math.PI / 180.0;
                            double a2 = ent.EndAngleDeg * Math.PI / 180.0;
                            var c1 = new CadPoint2D(cptCenter.X + radiusWorld * Math.Cos(a1), cptCenter.Y + radiusWorld * Math.Sin(a1));
                            var c2 = new CadPoint2D(cptCenter.X + radiusWorld * Math.Cos(a2), cptCenter.Y + radiusWorld * Math.Sin(a2));

                            drawExtLine(ent.DimExtPoint1, c1);
                            drawExtLine(ent.DimExtPoint2, c2);

                            var screenCpt = toScreen(cptCenter);
                            double sweep = CadRenderEntity.NormalizeDeg(ent.EndAngleDeg - ent.StartAngleDeg);
                            if (sweep < 1e-5) sweep = 360.0;
                            var rect = new SKRect(screenCpt.X - radiusPx, screenCpt.Y - radiusPx, screenCpt.X + radiusPx, screenCpt.Y + radiusPx);
                            using (var path = new SKPath())
                            {
                                path.AddArc(rect, (float)(-ent.StartAngleDeg), (float)(-sweep));
                                canvas.DrawPath(path, strokePaint);

                                // 호의 양 끝단(c1, c2)에서 접선 방향으로 화살촉 배치
                                // 시작점: 접선 방향 연장 (-sin, +cos)
                                var arrowTail1 = new CadPoint2D(c1.X - Math.Sin(a1) * arrowLen, c1.Y + Math.Cos(a1) * arrowLen);
                                // The tail lies along the counterclockwise tangent at the start,
                                // which points back along the arc. The arrow therefore sits on the
                                // arc with its tip at the start end. The tail follows a straight
                                // tangent, not the curve.
                                DrawWorldArrowhead(canvas, toScreen, c1, arrowTail1, arrowLen, fillPaint);

                                // 종료점: 반대 접선 방향 연장 (+sin, -cos)
                                var arrowTail2 = new CadPoint2D(c2.X + Math.Sin(a2) * arrowLen, c2.Y - Math.Cos(a2) * arrowLen);
                                // At the end angle the tail follows the clockwise tangent, again
                                // back along the arc, so the two arrows point away from each
                                // other.
                                DrawWorldArrowhead(canvas, toScreen, c2, arrowTail2, arrowLen, fillPaint);
                            }
                        }
                        break;
                    }

                case CadDimensionSubKind.Radius:
                case CadDimensionSubKind.Diameter:
                    {
                        var p_center = ent.Center;
                        var p_arc = ent.DimExtPoint1;
                        var p_ext = ent.DimExtPoint2;
                        var p_dim = ent.DimLinePoint;

                        // For a diameter, the line runs from DimExtPoint2 to DimExtPoint1 with an
                        // arrow at each end. For a radius, the line runs from the center to
                        // DimExtPoint1 with a single arrow. In both cases each arrow's body points
                        // toward the center.
                        if (ent.DimSubKind == CadDimensionSubKind.Diameter)
                        {
                            canvas.DrawLine(toScreen(p_ext), toScreen(p_arc), strokePaint);
                            canvas.DrawLine(toScreen(p_arc), toScreen(p_dim), strokePaint);
                            DrawWorldArrowhead(canvas, toScreen, p_arc, p_center, arrowLen, fillPaint);
                            DrawWorldArrowhead(canvas, toScreen, p_ext, p_center, arrowLen, fillPaint);
                        }
                        else
                        {
                            canvas.DrawLine(toScreen(p_center), toScreen(p_arc), strokePaint);
                            canvas.DrawLine(toScreen(p_arc), toScreen(p_dim), strokePaint);
                            DrawWorldArrowhead(canvas, toScreen, p_arc, p_center, arrowLen, fillPaint);
                        }

                        double dir = (p_dim.X >= p_center.X) ? 1.0 : -1.0;
                        // A horizontal landing leaves DimLinePoint on the side away from the
                        // center. Its length is the larger of 2.8 text heights and 0.62 text
                        // heights per character, and null text counts as 3 characters. For
                        // example, with sz 2.5, a 5-character label gives max(7, 7.75) = 7.75.
                        double landLen = Math.Max(sz * 2.8, (ent.TextValue?.Length ?? 3) * sz * 0.62);
                        var p_land = new CadPoint2D(p_dim.X + dir * landLen, p_dim.Y);
                        canvas.DrawLine(toScreen(p_dim), toScreen(p_land), strokePaint);
                        break;
                    }

                // LinearHorizontal and any unhandled sub-kind use a horizontal dimension line at
                // DimLinePoint.Y, with corners at each measured point's X.
                default: // LinearHorizontal & Others
                    {
                        var def1 = ent.DimExtPoint1;
                        var def2 = ent.DimExtPoint2;
                        var dl = ent.DimLinePoint;

                        double y = dl.Y;
                        var c1 = new CadPoint2D(def1.X, y);
                        var c2 = new CadPoint2D(def2.X, y);

                        drawExtLine(def1, c1);
                        drawExtLine(def2, c2);
                        drawDimLineWithArrows(c1, c2);
                        break;
                    }
            }

            // ── 치수보조선과 화살촉을 그린 뒤, 치수 문자 위치에 치수 문자열 렌더링 ──
            if (!ent.IsInlineEditing && !string.IsNullOrWhiteSpace(ent.TextValue))
            {
                // The label height comes from the floored sz rather than the raw TextHeight, which
                // keeps it in proportion with the arrow defaults. Labels under 2.5 px are skipped.
                float heightPx = (float)(sz * worldToScreenScale);
                if (heightPx >= 2.5f)
                {
                    var tPos = toScreen(ent.TextPosition);
                    canvas.Save();
                    canvas.Translate(tPos.X, tPos.Y);
                    if (Math.Abs(ent.TextRotationDeg) > 0.001)
                    {
                        // DXF CCW 각도와 Canvas 좌표계 회전 방향 반전 일치
                        canvas.RotateDegrees((float)(-ent.TextRotationDeg));
                    }

                    // 선택되지 않았고 plot 모드가 아닐 때 치수문자 개별 색상 적용
                    var dimTextColor = textPaint.Color;
                    // Selected dimensions and plot output use textPaint's color. Otherwise, the
                    // dimension's own text RGB is used.
                    if (!ent.IsSelected && !isPlotMode)
                    {
                        dimTextColor = new SKColor(ent.DimTextColorR, ent.DimTextColorG, ent.DimTextColorB);
                    }

                    CadFontManager.DrawCadTextEntity(canvas, ent, heightPx, dimTextColor, isPlotMode);
                    canvas.Restore();
                }
            }
        }

        // 치수 화살표 채움 삼각형 렌더링
        private static void DrawWorldArrowhead(SKCanvas canvas, Func<CadPoint2D, SKPoint> toScreen, CadPoint2D tip, CadPoint2D tail, double arrowLen, SKPaint fillPaint)
        {
            // The arrowhead is a triangle whose tip is at tip and whose base lies arrowLen back
            // toward tail, with a half-width of 0.18 arrowLen. For example, arrowLen 2 gives a
            // base 2 units back and 0.36 to each side. It is built in world units, so it scales
            // with zoom. When tip and tail coincide, nothing is drawn.
            double dx = tail.X - tip.X;
            double dy = tail.Y - tip.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-6) return;
            double ux = dx / d;
            double uy = dy / d;
            double px = -uy;
            double py = ux;

            double arrowWidth = arrowLen * 0.18;
            var p_base1 = new CadPoint2D(tip.X + ux * arrowLen + px * arrowWidth, tip.Y + uy * arrowLen + py * arrowWidth);
            var p_base2 = new CadPoint2D(tip.X + ux * arrowLen - px * arrowWidth, tip.Y + uy * arrowLen - py * arrowWidth);

            using (var path = new SKPath())
            {
                path.MoveTo(toScreen(tip));
                path.LineTo(toScreen(p_base1));
                path.LineTo(toScreen(p_base2));
                path.Close();
                canvas.DrawPath(path, fillPaint);
            }
        }
    }
}
