/*
 * Turns one drawing entity, and through recursion the entities nested in its block inserts and
 * dimension blocks, into flat render records appended to a shared output list. Each call first
 * resolves the effective layer, colour, ACI index, line weight and line type, letting layer-"0"
 * and ByBlock children inherit from the enclosing insert or dimension. A type switch then maps the
 * entity through the accumulated block transform into one or more CadRenderEntity items. Inserts
 * and block-backed dimensions recurse into private child lists that become SubEntities of a single
 * container record. The layer map is shared by all calls and gains an item whenever a new
 * effective layer name is met, and a closing pass stamps ByLayer flags, plus the source handle at
 * top level, on what this call appended.
 */
using ACadSharp;
using ACadSharp.Entities;
using CSMath;
using DwgViewer.Engine.Models;

namespace DwgViewer.Engine.Services;

public sealed partial class Cad2DEngineService
{
    /// <summary>
    /// tf maps this entity's own coordinates into output space. parentLayerName, parentColor and
    /// parentAci carry what the enclosing insert or dimension resolved. depth rises by one per
    /// insert or dimension level.
    /// </summary>
    private static void FlattenEntityRecursive(
        Entity ent,
        BlockTransform2D tf,
        string parentLayerName,
        (byte R, byte G, byte B)? parentColor,
        short? parentAci,
        Dictionary<string, CadLayerItem> layerMap,
        PartMasterItem? partMeta,
        List<CadRenderEntity> outList,
        int depth)
    {
        // Nesting past depth 8 is cut off, so a block that inserts itself directly or indirectly
        // stops after nine levels instead of overflowing the stack. Invisible entities produce
        // nothing.
        if (depth > 8 || ent.IsInvisible) return;
        // Attribute definitions inside a block produce nothing here; attribute text is emitted
        // from Insert.Attributes in the INSERT branch.
        if (ent is AttributeDefinition) return;

        // An entity with no layer object is treated as lying on layer "0".
        var origLayer = ent.Layer?.Name ?? "0";
        // Layer "0", in any case, takes the parent's layer when one is given. For example, a child
        // on "0" under an insert on "WALL" gets "WALL", while a child on "DOOR" keeps "DOOR".
        var effectiveLayer = origLayer.Equals("0", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(parentLayerName)
            ? parentLayerName
            : origLayer;

        // An effective layer name missing from the shared map gets a default item, so the colour
        // and line-weight resolution below always has one. The map is mutated, so later calls see
        // the new item.
        if (!layerMap.TryGetValue(effectiveLayer, out var lit))
        {
            lit = new CadLayerItem { Name = effectiveLayer };
            lit.RebuildSearchIndex();
            layerMap[effectiveLayer] = lit;
        }

        // Colour and ACI index resolve against the effective layer's item. The parent's values are
        // passed for the ByBlock case.
        var (R, G, B) = ResolveEntityColor(ent.Color, lit, parentColor);
        short aci = ResolveEntityAciIndex(ent.Color, lit, parentAci);
        float lw = ResolveEntityLineWeight(ent.LineWeight, lit.LineWeightMm);

        // ByBlock with no parent colour has no block colour to take, so it is flagged like
        // ByLayer.
        bool isColorByLayer = ent.Color.IsByLayer || (ent.Color.IsByBlock && parentColor == null);
        // Default line weight is grouped with ByLayer and ByBlock, so all three are flagged as
        // layer-driven.
        bool isLineWeightByLayer = ent.LineWeight == LineWeightType.ByLayer ||
                                  ent.LineWeight == LineWeightType.ByBlock ||
                                  ent.LineWeight == LineWeightType.Default;

        // ---- 선종(LineType) 판정 ----
        var etLineType = ent.LineType;
        // A missing line type object yields an empty name, which then counts as ByLayer.
        var explicitLT = etLineType?.Name ?? "";
        bool isLineTypeByLayer = string.IsNullOrWhiteSpace(explicitLT) || 
                                 explicitLT.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) || 
                                 explicitLT.Equals("ByBlock", StringComparison.OrdinalIgnoreCase);
        // The fallback line type comes from effectiveLayer, as colour and layer do: a layer-"0"
        // child inside a block takes the line type of the insert's layer.
        string lineTypeName = isLineTypeByLayer
            ? (effectiveLayer != origLayer ? lit.LineTypeName : ent.Layer?.LineType?.Name ?? "Continuous")
            : explicitLT;

        // These flags feed the per-kind records and are reapplied in the closing pass.
        ClassifyLineTypeFlags(lineTypeName, effectiveLayer, out bool isPhantom, out bool isCenter, out bool isDashed);

        // Marks where this call's output begins in the shared list. The closing loop then touches
        // only records appended for this entity, including extra arrowheads or hatch pieces, and
        // never earlier siblings.
        int outStart = outList.Count;

        // 1. LINE
        if (ent is Line line)
        {
            // Only X and Y of each endpoint pass through the 2D transform.
            var p1 = tf.Apply(line.StartPoint.X, line.StartPoint.Y);
            var p2 = tf.Apply(line.EndPoint.X, line.EndPoint.Y);

            var lineEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Line,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                StartPoint = p1,
                EndPoint = p2
            };
            lineEnt.RecomputeBounds();
            outList.Add(lineEnt);
        }
        // 2. ARC
        else if (ent is Arc arc)
        {
            // A normal Z below -0.5 marks an arc in a flipped object coordinate system. It is
            // passed to Apply with each point and later compared with the block mirror.
            var extr = arc.Normal.Z;
            var pCenter = tf.Apply(arc.Center, extr);

            // The radius is scaled to one value used for both RadiusX and RadiusY.
            double s = tf.ApplyScale(arc.Radius);

            // 아크 시작/끝점을 변환된 좌표계에서 다시 구해서 오차 없이 각도 정규화
            var pStart = tf.Apply(new XYZ(arc.Center.X + arc.Radius * Math.Cos(arc.StartAngle), arc.Center.Y + arc.Radius * Math.Sin(arc.StartAngle), arc.Center.Z), extr);
            var pEnd = tf.Apply(new XYZ(arc.Center.X + arc.Radius * Math.Cos(arc.EndAngle), arc.Center.Y + arc.Radius * Math.Sin(arc.EndAngle), arc.Center.Z), extr);

            // Angles are measured from the transformed centre to the transformed endpoints and
            // converted to degrees before NormalizeDeg. For example, an offset of (0, 5) from the
            // centre gives 90.
            var angS = CadRenderEntity.NormalizeDeg(Math.Atan2(pStart.Y - pCenter.Y, pStart.X - pCenter.X) * 180.0 / Math.PI);
            var angE = CadRenderEntity.NormalizeDeg(Math.Atan2(pEnd.Y - pCenter.Y, pEnd.X - pCenter.X) * 180.0 / Math.PI);

            // 법선 반전과 블록 미러링 중 하나만 있으면 화면상 호의 스윕 방향이 반대가 되므로 보정
            bool isArcNormalFlipped = extr < -0.5;
            // A negative determinant means the composed block transform mirrors.
            bool isBlockTransformFlipped = tf.Determinant < 0;
            // Example: a 0→90 arc in a block mirrored about Y maps its ends to 180 and 90.
            // Swapping gives 90→180, the counter-clockwise sweep over the mirrored quarter. With
            // both a flipped normal and a mirror, the flips cancel and no swap is made.
            if (isArcNormalFlipped != isBlockTransformFlipped)
            {
                // 스윕 방향을 역전시키기 위해 시작각과 끝각을 상호 교체
                (angS, angE) = (angE, angS);
            }

            var arcEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Arc,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Center = pCenter,
                RadiusX = s,
                RadiusY = s,
                StartAngleDeg = angS,
                EndAngleDeg = angE
            };
            arcEnt.RecomputeBounds();
            outList.Add(arcEnt);
        }
        // 3. CIRCLE
        else if (ent is Circle circ)
        {
            // The centre is transformed with the normal's Z like an arc. The radius becomes one
            // scaled value, so the circle stays round.
            var pCenter = tf.Apply(circ.Center, circ.Normal.Z);
            double s = tf.ApplyScale(circ.Radius);

            var circEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Circle,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Center = pCenter,
                RadiusX = s,
                RadiusY = s
            };
            circEnt.RecomputeBounds();
            outList.Add(circEnt);
        }
        // 4. LWPOLYLINE
        else if (ent is LwPolyline lwp)
        {
            // Polylines with fewer than two vertices append nothing and leave at once.
            if (lwp.Vertices.Count < 2) return;

            // Below -0.5 the polyline lies in a flipped system. X coordinates and bulges are
            // negated to mirror it back, using the same threshold as arcs.
            var extr = lwp.Normal.Z;
            // The capacity is only a starting guess; bulged segments add more points.
            var pts = new List<CadPoint2D>(lwp.Vertices.Count * 2);

            int count = lwp.Vertices.Count;
            // Closed polylines visit every vertex and wrap to vertex 0 through the modulo, so the
            // closing segment can carry a bulge. Open ones stop one short and add the last vertex
            // after the loop. For example, with 4 vertices a closed polyline walks 0-1, 1-2, 2-3,
            // 3-0, while an open one walks 0-1, 1-2, 2-3 and then adds vertex 3.
            int limit = lwp.IsClosed ? count : count - 1;

            for (int i = 0; i < limit; i++)
            {
                var vStart = lwp.Vertices[i];
                var vEnd = lwp.Vertices[(i + 1) % count];

                var origX1 = extr < -0.5 ? -vStart.Location.X : vStart.Location.X;
                var origY1 = vStart.Location.Y;
                var origX2 = extr < -0.5 ? -vEnd.Location.X : vEnd.Location.X;
                var origY2 = vEnd.Location.Y;
                // Negating X mirrors the segment, which reverses its turn direction, so the bulge
                // sign must flip with it.
                var origBulge = (extr < -0.5 ? -vStart.Bulge : vStart.Bulge);

                // Each segment adds only its start vertex. The end comes from the next iteration,
                // the wrap to vertex 0, or the tail step below.
                pts.Add(tf.Apply(origX1, origY1));

                // Bulges within 0.00001 of zero are treated as straight; otherwise points along
                // the arc are appended between the two vertices.
                if (Math.Abs(origBulge) > 0.00001)
                {
                    AppendBulgeArcPoints(origX1, origY1, origX2, origY2, origBulge, tf, pts);
                }
            }

            // A closed polyline does not repeat its first point; IsClosed is set on the record
            // instead.
            if (!lwp.IsClosed)
            {
                var vLast = lwp.Vertices[^1];
                pts.Add(tf.Apply(extr < -0.5 ? -vLast.Location.X : vLast.Location.X, vLast.Location.Y));
            }

            var lwpEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Vertices = pts,
                IsClosed = lwp.IsClosed
            };
            lwpEnt.RecomputeBounds();
            outList.Add(lwpEnt);
        }
        // 5. POLYLINE2D
        else if (ent is Polyline2D p2d)
        {
            // The vertices are materialised once so the count check and the projection share one
            // list. Only X and Y are transformed.
            var verts = p2d.Vertices.ToList();
            if (verts.Count < 2) return;

            var pts = verts.Select(v => tf.Apply(v.Location.X, v.Location.Y)).ToList();

            var p2dEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Vertices = pts,
                IsClosed = p2d.IsClosed
            };
            p2dEnt.RecomputeBounds();
            outList.Add(p2dEnt);
        }
        // 6. POLYLINE3D
        else if (ent is Polyline3D p3d)
        {
            // As with Polyline2D, each 3D vertex is projected by dropping Z before the transform.
            var verts = p3d.Vertices.ToList();
            if (verts.Count < 2) return;

            var pts = verts.Select(v => tf.Apply(v.Location.X, v.Location.Y)).ToList();

            var p3dEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Vertices = pts,
                IsClosed = p3d.IsClosed
            };
            p3dEnt.RecomputeBounds();
            outList.Add(p3dEnt);
        }
        // 7. ELLIPSE
        else if (ent is Ellipse ell)
        {
            // The ellipse arrives already sampled and transformed. Only a full ellipse is marked
            // closed.
            var pts = SampleEllipsePoints(ell, tf);
            if (pts.Count < 2) return;

            var ellEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Vertices = pts,
                IsClosed = ell.IsFullEllipse
            };
            ellEnt.RecomputeBounds();
            outList.Add(ellEnt);
        }
        // 8. SPLINE
        else if (ent is Spline spline)
        {
            // The spline arrives already sampled and transformed into output points. Fewer than
            // two points appends nothing.
            var pts = SampleSplinePoints(spline, tf);
            if (pts.Count < 2) return;

            var splineEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                IsDashed = isDashed, IsCenterLine = isCenter,
                Vertices = pts,
                IsClosed = spline.IsClosed
            };
            splineEnt.RecomputeBounds();
            outList.Add(splineEnt);
        }
        // 9. SOLID
        else if (ent is ACadSharp.Entities.Solid solid)
        {
            // Each corner is transformed with the normal's Z, as for arcs and circles.
            var p0 = tf.Apply(solid.FirstCorner, solid.Normal.Z);
            var p1 = tf.Apply(solid.SecondCorner, solid.Normal.Z);
            var p2 = tf.Apply(solid.ThirdCorner, solid.Normal.Z);
            var p3 = tf.Apply(solid.FourthCorner, solid.Normal.Z);

            // Solid corners are stored with the third and fourth swapped relative to the outline,
            // so the boundary is built as 1, 2, 4, 3.
            var pts = new List<CadPoint2D>(4) { p0, p1 };
            // When the fourth corner coincides with the third (squared distance up to 1e-8), the
            // solid is a triangle. Corner 4 is then dropped, leaving 1, 2, 3.
            if (p3.DistanceSquaredTo(p2) > 1e-8)
            {
                pts.Add(p3);
            }
            pts.Add(p2);

            var solidEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.SolidFill,
                LayerName = effectiveLayer,
                ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw,
                Vertices = pts,
                IsClosed = true
            };
            solidEnt.RecomputeBounds();
            outList.Add(solidEnt);
        }
        // 10. HATCH (해치 평탄화)
        else if (ent is Hatch hatch)
        {
            // Hatch records go straight into outList, possibly several of them. The closing pass
            // flags them all because they lie after outStart.
            FlattenHatchEntity(hatch, tf, effectiveLayer, R, G, B, aci, lw, outList);
        }
        // 11. LEADER
        else if (ent is ACadSharp.Entities.Leader leader)
        {
            if (leader.Vertices.Count < 2) return;

            // The leader starts from the entity's colour and may switch to the style's
            // dimension-line colour below.
            byte leaderR = R, leaderG = G, leaderB = B;
            short leaderAci = aci;
            bool leaderIsColorByLayer = isColorByLayer;

            // A ByLayer or ByBlock leader whose style sets an explicit dimension-line colour takes
            // that colour. It is then no longer flagged ByLayer.
            if ((leader.Color.IsByLayer || leader.Color.IsByBlock) && leader.Style != null &&
                !leader.Style.DimensionLineColor.IsByLayer && !leader.Style.DimensionLineColor.IsByBlock)
            {
                var dimCol = leader.Style.DimensionLineColor;
                (leaderR, leaderG, leaderB) = ResolveEntityColor(dimCol, lit, (R, G, B));
                leaderAci = ResolveEntityAciIndex(dimCol, lit, aci);
                leaderIsColorByLayer = false;
            }

            var pts = leader.Vertices
                .Select(v => tf.Apply(v.X, v.Y))
                .ToList();

            // 마지막 구간이 거의 수평이면 끝점을 직전 점의 높이에 맞춰 수평 랜딩으로 정리
            if (pts.Count >= 3)
            {
                var pLast = pts[^1];
                var pPrev = pts[^2];
                var xDiff = Math.Abs(pLast.X - pPrev.X);
                var yDiff = Math.Abs(pLast.Y - pPrev.Y);

                // The last segment is snapped level when it runs more across than up and its rise
                // is within 3.5 scaled units. For example, end points (10,20) then (30,21.5)
                // become (10,20) then (30,20).
                if (xDiff > yDiff && yDiff <= tf.ApplyScale(3.5))
                {
                    pts[^1] = new CadPoint2D(pLast.X, pPrev.Y);
                }
            }

            var lastPt = pts[^1];
            // By default text runs in the leader's direction: +1 when the end lies at or right of
            // the start, else -1. An annotation below may override this.
            double leaderTextSign = lastPt.X >= pts[0].X ? 1.0 : -1.0;
            // This factor multiplies the arrow size and the distance allowed between annotation
            // and leader end.
            double leaderDimScale = ResolveLeaderDimScale(leader);

            // The starting gap is the leader's stored text width, floored at zero and then scaled.
            double gapTextWidth = tf.ApplyScale(Math.Max(0.0, leader.TextWidth));
            bool isAttachedGap = false;
            CadPoint2D? transformedAnnot = null;

            if (leader.AssociatedAnnotation is MText mAnnotGap)
            {
                transformedAnnot = tf.Apply(mAnnotGap.InsertPoint, mAnnotGap.Normal.Z);
                // MText Attachment 에 따라 글자 전개 방향 결정
                int attachGap = (int)mAnnotGap.AttachmentPoint;
                if (attachGap == 3 || attachGap == 6 || attachGap == 9)
                {
                    // 우측 정렬: 글자가 왼쪽으로 전개
                    leaderTextSign = -1.0;
                }
                else if (attachGap == 1 || attachGap == 4 || attachGap == 7)
                {
                    // 좌측 정렬: 글자가 오른쪽으로 전개
                    leaderTextSign = 1.0;
                }
                else
                {
                    // 중앙 정렬: 글자 기준점이 리더 시작점의 어느 쪽인지로 판정
                    if (Math.Abs(transformedAnnot.Value.X - pts[0].X) > 0.001)
                    {
                        // The sign is only replaced when the annotation lies more than 0.001 off
                        // the start's X; otherwise the leader-direction sign stays.
                        leaderTextSign = transformedAnnot.Value.X >= pts[0].X ? 1.0 : -1.0;
                    }
                }

                var gapMText = CleanAutoCadText(mAnnotGap.Value, mAnnotGap.Style?.Filename);
                // Height is floored at 1.5 so even tiny text yields a usable width estimate.
                double annotHeight = Math.Max(1.5, tf.ApplyScale(mAnnotGap.Height));
                double measuredWidth = EstimateCleanedTextWidth(gapMText, annotHeight, 1.0);
                gapTextWidth = Math.Max(gapTextWidth, measuredWidth);

                // Attachments 1–3 anchor at the top and 4–6 at the middle, so the bottom is found
                // by subtracting the full or half height. 7–9 already anchor at the bottom.
                double textBottomY = attachGap switch
                {
                    1 or 2 or 3 => transformedAnnot.Value.Y - annotHeight,
                    4 or 5 or 6 => transformedAnnot.Value.Y - annotHeight * 0.5,
                    _ => transformedAnnot.Value.Y
                };
                // The text counts as sitting on the landing when its bottom is no more than 15% of
                // its height below the leader end. For example, with height 3.5 and end Y 100, a
                // bottom at 99.5 qualifies but 99.4 does not.
                isAttachedGap = textBottomY >= lastPt.Y - annotHeight * 0.15;
            }
            else if (leader.AssociatedAnnotation is TextEntity tAnnotGap)
            {
                // Single-line text has no attachment code, so direction only follows which side of
                // the leader start the insert point lies on.
                transformedAnnot = tf.Apply(tAnnotGap.InsertPoint, tAnnotGap.Normal.Z);
                if (Math.Abs(transformedAnnot.Value.X - pts[0].X) > 0.001)
                {
                    leaderTextSign = transformedAnnot.Value.X >= pts[0].X ? 1.0 : -1.0;
                }

                var gapText = CleanAutoCadText(tAnnotGap.Value, tAnnotGap.Style?.Filename);
                double annotHeight = Math.Max(1.5, tf.ApplyScale(tAnnotGap.Height));
                // The text's own width factor is used when above 0.05, else 1.
                double measuredWidth = EstimateCleanedTextWidth(gapText, annotHeight, tAnnotGap.WidthFactor > 0.05 ? tAnnotGap.WidthFactor : 1.0);
                gapTextWidth = Math.Max(gapTextWidth, measuredWidth);

                // Middle and top alignments subtract half or all of the height to reach the
                // bottom. Other alignments use the insert Y as the bottom.
                double textBottomY = tAnnotGap.VerticalAlignment switch
                {
                    ACadSharp.Entities.TextVerticalAlignment.Middle => transformedAnnot.Value.Y - annotHeight * 0.5,
                    ACadSharp.Entities.TextVerticalAlignment.Top => transformedAnnot.Value.Y - annotHeight,
                    _ => transformedAnnot.Value.Y
                };
                isAttachedGap = textBottomY >= lastPt.Y - annotHeight * 0.15;
            }

            // Text sitting on the landing extends the leader underneath it. Widths of 0.2 or less
            // are ignored.
            if (isAttachedGap && gapTextWidth > 0.2)
            {
                // 글자 밑줄(랜딩) 연장
                double gapBaseX = lastPt.X;
                // The underline starts at the annotation's X when that lies within 12 scaled
                // units, times the dim scale, of the leader end. Otherwise it starts at the end
                // itself.
                if (transformedAnnot.HasValue &&
                    Math.Abs(transformedAnnot.Value.X - lastPt.X) <= tf.ApplyScale(12.0 * leaderDimScale))
                {
                    gapBaseX = transformedAnnot.Value.X;
                }

                // Example: base X 50, sign -1 and width 20 add a point at X 30 on the end's Y. The
                // point is skipped if it lands within 0.2 of the end.
                double gapX = gapBaseX + (leaderTextSign * gapTextWidth);
                if (Math.Abs(gapX - lastPt.X) > 0.2)
                {
                    pts.Add(new CadPoint2D(gapX, lastPt.Y));
                }
            }
            else if (pts.Count == 2 &&
                     (leader.CreationType == ACadSharp.Entities.LeaderCreationType.CreatedWithTextAnnotation ||
                      leader.CreationType == ACadSharp.Entities.LeaderCreationType.CreatedWithToleranceAnnotation))
            {
                // A sloped two-point text or tolerance leader with no attached text gets a level
                // landing one arrow length long before its end. The arrow size falls back to 2.5
                // when there is no style or its size is 0.1 or less. For example, start (0,0), end
                // (20,10), sign +1 and arrow 2.5 insert a knee at (17.5,10).
                var arrowH = tf.ApplyScale((leader.Style != null && leader.Style.ArrowSize > 0.1 ? leader.Style.ArrowSize : 2.5) * leaderDimScale);
                double distX = Math.Abs(lastPt.X - pts[0].X);
                if (Math.Abs(lastPt.Y - pts[0].Y) > 0.2 && distX > arrowH + 0.5)
                {
                    pts.Insert(1, new CadPoint2D(lastPt.X - (leaderTextSign * arrowH), lastPt.Y));
                }
            }

            // 화살촉(Head) 독립 SolidFill 엔티티 생성
            if (leader.ArrowHeadEnabled && pts.Count >= 2)
            {
                var arrowH = tf.ApplyScale((leader.Style != null && leader.Style.ArrowSize > 0.1 ? leader.Style.ArrowSize : 2.5) * leaderDimScale);
                // A style arrow whose name contains "Blank", in any case, is handled as a hollow
                // arrow.
                bool isBlankArrow = leader.Style?.LeaderArrow?.Name != null &&
                                    leader.Style.LeaderArrow.Name.Contains("Blank", StringComparison.OrdinalIgnoreCase);
                // p1 and p2 are captured before the trim below, so the arrowhead still points at
                // the original tip.
                var p1 = pts[0];
                var p2 = pts[1];
                if (isBlankArrow)
                {
                    var dx = p2.X - p1.X;
                    var dy = p2.Y - p1.Y;
                    var len = Math.Sqrt(dx * dx + dy * dy);
                    // A blank arrow shortens the line by one arrow length so it ends at the
                    // arrow's base. Segments no longer than 1.1 arrow lengths stay whole. For
                    // example, from (0,0) toward (10,0) with arrow 2.5, the start moves to
                    // (2.5,0).
                    if (len > arrowH * 1.1)
                    {
                        pts[0] = new CadPoint2D(p1.X + (dx / len * arrowH), p1.Y + (dy / len * arrowH));
                    }
                }
                AppendArrowheadSolid(p1, p2, arrowH, effectiveLayer, leaderR, leaderG, leaderB, leaderAci, lw, outList, isBlankArrow);
                // If a record was appended, the last one is the arrowhead. It gets the leader's
                // colour-ByLayer state directly because the closing pass does not set flags for
                // leaders.
                if (outList.Count > outStart)
                {
                    outList[^1].IsColorByLayer = leaderIsColorByLayer;
                }
            }

            // The leader line's line type is never flagged ByLayer. Its flags are set here because
            // the closing pass only assigns the handle for leaders.
            var leaderEnt = new CadRenderEntity
            {
                Kind = CadEntityKind.Polyline,
                LayerName = effectiveLayer,
                ColorR = leaderR, ColorG = leaderG, ColorB = leaderB, AciColorIndex = leaderAci, IsColorByLayer = leaderIsColorByLayer, LineWeightMm = lw,
                IsLineWeightByLayer = isLineWeightByLayer,
                IsLineTypeByLayer = false,
                Vertices = pts,
                IsClosed = false
            };
            leaderEnt.RecomputeBounds();
            outList.Add(leaderEnt);
        }
        // 12. MULTILEADER
        else if (ent is ACadSharp.Entities.MultiLeader mleader)
        {
            // Multileader records go straight into outList, so the closing pass flags them like
            // any other kind.
            FlattenMultiLeaderEntity(mleader, tf, effectiveLayer, R, G, B, aci, lw, outList);
        }
        // 13. TEXT
        else if (ent is TextEntity txt)
        {
            // The text's own oblique angle is passed in, and font file, oblique and bold come back
            // from the style.
            var (backupFont, txtObliqueDeg, txtIsBold) = ResolveTextStyleFontAndFlags(txt.Style, txt.ObliqueAngle);
            // The font name used for cleaning falls back to the style name when no font file
            // resolved.
            var lfName = string.IsNullOrWhiteSpace(backupFont) ? (txt.Style?.Name ?? "") : backupFont;
            var cleanedText = CleanAutoCadText(txt.Value, lfName);
            // Text that cleans to blank appends no record, so the closing pass has nothing to
            // update.
            if (string.IsNullOrWhiteSpace(cleanedText))
            {
                // 아무 내용 없음
            }
            else
            {
                // Horizontal codes are 0 left, 1 centre and 2 right; Middle counts as centre.
                int horiz = txt.HorizontalAlignment switch
                {
                    ACadSharp.Entities.TextHorizontalAlignment.Center => 1,
                    ACadSharp.Entities.TextHorizontalAlignment.Right => 2,
                    ACadSharp.Entities.TextHorizontalAlignment.Middle => 1,
                    _ => 0
                };
                // Vertical codes are 0 baseline, 1 bottom, 2 middle and 3 top. Any other vertical
                // alignment combined with horizontal Middle becomes 2, so the text is centred both
                // ways.
                int vert = txt.VerticalAlignment switch
                {
                    ACadSharp.Entities.TextVerticalAlignment.Bottom => 1,
                    ACadSharp.Entities.TextVerticalAlignment.Middle => 2,
                    ACadSharp.Entities.TextVerticalAlignment.Top => 3,
                    _ => txt.HorizontalAlignment == ACadSharp.Entities.TextHorizontalAlignment.Middle ? 2 : 0
                };

                var insPt = txt.InsertPoint;
                // Aligned text is placed by its alignment point, unless both of its coordinates
                // are within 1e-6 of zero. In that case the point is treated as unset and the
                // insert point is kept.
                if ((horiz != 0 || vert != 0) && (Math.Abs(txt.AlignmentPoint.X) > 1e-6 || Math.Abs(txt.AlignmentPoint.Y) > 1e-6))
                {
                    insPt = txt.AlignmentPoint;
                }

                var pt = tf.Apply(insPt, txt.Normal.Z);
                // The scaled height is floored at 0.8.
                double height = Math.Max(0.8, tf.ApplyScale(txt.Height));
                // Rotation goes from radians to degrees, then through the transform's text-angle
                // mapping.
                var rot = tf.ApplyTextAngleDeg(txt.Rotation * 180.0 / Math.PI);

                // The width factor uses the entity's own when above 0.05, else the style's when
                // above 0.05, else 1. It is later clamped to 0.25–3.
                double ratio = (txt.WidthFactor > 0.05) ? txt.WidthFactor : ((txt.Style?.Width > 0.05) ? txt.Style.Width : 1.0);

                var fontFile = backupFont;
                // A font file or style name flagged by IsGdtFontName is replaced by romans.shx.
                if (IsGdtFontName(fontFile) || IsGdtFontName(txt.Style?.Name))
                {
                    fontFile = "romans.shx";
                }

                var txtEnt = new CadRenderEntity
                {
                    Kind = CadEntityKind.Text,
                    LayerName = effectiveLayer,
                    ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci,
                    LineWeightMm = lw,
                    TextValue = cleanedText,
                    TextHeight = height,
                    TextRotationDeg = rot,
                    TextPosition = pt,
                    TextStyleName = txt.Style?.Name ?? "Standard",
                    TextFontFile = fontFile,
                    TextBigFontFile = txt.Style?.BigFontFilename ?? "",
                    TextWidthFactor = (float)Math.Clamp(ratio, 0.25, 3.0),
                    TextObliqueDeg = (float)Math.Clamp(txtObliqueDeg, -45.0, 45.0),
                    TextIsBold = txtIsBold,
                    TextHorizAlign = horiz,
                    TextVertAlign = vert
                };
                txtEnt.RecomputeBounds();
                outList.Add(txtEnt);
            }
        }
        // 14. MTEXT
        else if (ent is MText mtxt)
        {
            // MText 내부 서식 인라인 태그 스캔 (\S, \fArial|... 등)
            ExtractMTextInlineStyle(mtxt.Value, out string? inlineFont, out double? iRatio, out double? iOblique, out bool? iBold, out double? iH);

            // MText has no entity oblique angle, so 0 is passed and the style supplies the
            // fallback oblique and bold.
            var (backupFont, styleObliqueDeg, styleBold) = ResolveTextStyleFontAndFlags(mtxt.Style, 0.0);
            // Cleaning prefers an inline font from the value, then the style's font file, then the
            // style name.
            var cleanedText = CleanAutoCadText(mtxt.Value, string.IsNullOrWhiteSpace(inlineFont) ? (string.IsNullOrWhiteSpace(backupFont) ? (mtxt.Style?.Name ?? "") : backupFont) : inlineFont);
            if (string.IsNullOrWhiteSpace(cleanedText))
            {
                // 내용 없음
            }
            else
            {
                var pt = tf.Apply(mtxt.InsertPoint, mtxt.Normal.Z);
                // An inline height from the formatting codes wins only when above 0.4; otherwise
                // the entity height is used.
                var actualHeight = (iH.HasValue && iH.Value > 0.4) ? iH.Value : mtxt.Height;
                double height = Math.Max(0.8, tf.ApplyScale(actualHeight));
                var rot = tf.ApplyTextAngleDeg(mtxt.Rotation * 180.0 / Math.PI);

                // MText 정렬(Attachment) 규약 파싱
                int horiz = (int)mtxt.AttachmentPoint switch
                {
                    2 or 5 or 8 => 1, // Center
                    3 or 6 or 9 => 2, // Right
                    _ => 0          // Left
                };
                // Attachment 1–9 runs row by row from top-left to bottom-right. The column gives
                // the horizontal code and the row gives the vertical: 3 top, 2 middle, 1 bottom.
                // For example, 6 gives right-middle (2,2), and unknown values fall back to
                // left-top.
                int vert = (int)mtxt.AttachmentPoint switch
                {
                    1 or 2 or 3 => 3, // Top
                    4 or 5 or 6 => 2, // Middle
                    7 or 8 or 9 => 1, // Bottom
                    _ => 3
                };

                // Inline overrides win over style values for width, oblique and bold.
                double ratio = iRatio ?? ((mtxt.Style?.Width > 0.05) ? mtxt.Style.Width : 1.0);
                double oblique = iOblique ?? styleObliqueDeg;
                bool bold = iBold ?? styleBold;

                var fontFile = !string.IsNullOrWhiteSpace(inlineFont) ? inlineFont : backupFont;
                if (IsGdtFontName(fontFile) || IsGdtFontName(mtxt.Style?.Name))
                {
                    fontFile = "romans.shx";
                }

                var mtxtEnt = new CadRenderEntity
                {
                    Kind = CadEntityKind.Text,
                    LayerName = effectiveLayer,
                    ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci,
                    LineWeightMm = lw,
                    TextValue = cleanedText,
                    TextHeight = height,
                    TextRotationDeg = rot,
                    TextPosition = pt,
                    TextStyleName = mtxt.Style?.Name ?? "Standard",
                    TextFontFile = fontFile,
                    TextBigFontFile = mtxt.Style?.BigFontFilename ?? "",
                    TextWidthFactor = (float)Math.Clamp(ratio, 0.25, 3.0),
                    TextObliqueDeg = (float)Math.Clamp(oblique, -45.0, 45.0),
                    TextIsBold = bold,
                    TextHorizAlign = horiz,
                    TextVertAlign = vert
                };
                mtxtEnt.RecomputeBounds();
                outList.Add(mtxtEnt);
            }
        }
        // 15. DIMENSION (측정 치수선)
        else if (ent is Dimension dim)
        {
            // The dimension style's text style supplies the fallback font and flags, used when
            // there is no text child or for the blockless text.
            var (backupFont, styleObliqueDeg, styleBold) = ResolveTextStyleFontAndFlags(dim.Style?.Style, 0.0);

            // Dimensions with a non-empty block are drawn from that block's geometry.
            if (dim.Block != null && dim.Block.Entities.Count > 0)
            {
                // The block is placed by translation only on top of the current transform: scale
                // 1, no rotation and a zero base point.
                var dimTf = tf.Combine(dim.InsertionPoint.X, dim.InsertionPoint.Y, 1.0, 1.0, 0.0, 0.0, 0.0);

                var childList = new List<CadRenderEntity>();
                foreach (var sub in dim.Block.Entities)
                {
                    if (sub is not ACadSharp.Entities.Point)
                    {
                        // Children recurse into a private list with this dimension's layer and
                        // colour as their parent values. depth + 1 counts toward the nesting cap.
                        FlattenEntityRecursive(sub, dimTf, effectiveLayer, (R, G, B), aci,
                            layerMap, partMeta, childList, depth + 1);
                    }
                }
                if (childList.Count > 0)
                {
                    // The first text child supplies the dimension's text fields. Without one, the
                    // values come from the dimension and its style.
                    var dynText = childList.FirstOrDefault(s => s.Kind == CadEntityKind.Text);

                    var cdim = new CadRenderEntity
                    {
                        Kind = CadEntityKind.Dimension,
                        LayerName = effectiveLayer,
                        ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci, LineWeightMm = lw
                    };
                    cdim.DimensionStyleName = dim.Style?.Name ?? "ISO-25";
                    cdim.TextValue = dynText?.TextValue ?? CleanAutoCadText(dim.Text, backupFont);
                    // Example: with no text child and no style the height is 3.5, and a style
                    // height of 1 is raised to 1.5.
                    cdim.TextHeight = dynText?.TextHeight ?? Math.Max(1.5, dim.Style?.TextHeight ?? 3.5);
                    cdim.TextRotationDeg = dynText?.TextRotationDeg ?? 0.0;
                    cdim.TextPosition = dynText?.TextPosition ?? tf.Apply(dim.TextMiddlePoint.X, dim.TextMiddlePoint.Y);
                    cdim.TextStyleName = dynText?.TextStyleName ?? dim.Style?.Style?.Name ?? "Standard";
                    cdim.TextFontFile = dynText?.TextFontFile ?? (!string.IsNullOrWhiteSpace(backupFont) ? backupFont : "isocp.shx");
                    cdim.TextBigFontFile = dynText?.TextBigFontFile ?? dim.Style?.Style?.BigFontFilename ?? "";
                    cdim.TextWidthFactor = dynText?.TextWidthFactor ?? 1.0f;
                    cdim.TextObliqueDeg = dynText?.TextObliqueDeg ?? (float)styleObliqueDeg;
                    cdim.TextIsBold = dynText?.TextIsBold ?? styleBold;
                    // Children stay in SubEntities rather than outList, so the closing pass flags
                    // only the container. The children already received flags in their own calls
                    // and, being nested, no handle.
                    cdim.SubEntities = childList;
                    cdim.RecomputeBounds();
                    outList.Add(cdim);
                }
            }
            // 블록 데이터가 없는 치수는 Text 폴백
            else
            {
                // Without a block, the text is rebuilt from the measurement: diameters get Ø and
                // radii R, with at most two decimals. For example, a radius of 12.5 gives "R12.5".
                var diamPrefix = dim is DimensionDiameter ? "Ø" : (dim is DimensionRadius ? "R" : "");
                var calcVal = dim.Measurement;
                var generatedText = $"{diamPrefix}{calcVal:0.##}";

                var overrideText = CleanAutoCadText(dim.Text, backupFont);
                // A blank or "<>" override uses the generated text. Otherwise each "<>" in the
                // override is replaced by it, so "2x <>" becomes "2x Ø10".
                var mainText = string.IsNullOrWhiteSpace(overrideText) || overrideText == "<>"
                    ? generatedText
                    : overrideText.Replace("<>", generatedText);

                // Fallback text uses a fixed height of 2.8, is centred both ways, and sets no line
                // weight.
                var dimTextEnt = new CadRenderEntity
                {
                    Kind = CadEntityKind.Text,
                    LayerName = effectiveLayer,
                    ColorR = R, ColorG = G, ColorB = B, AciColorIndex = aci,
                    TextValue = mainText,
                    TextHeight = 2.8,
                    TextPosition = tf.Apply(dim.TextMiddlePoint.X, dim.TextMiddlePoint.Y),
                    TextStyleName = dim.Style?.Style?.Name ?? "Standard",
                    TextFontFile = !string.IsNullOrWhiteSpace(backupFont) ? backupFont : "romans.shx",
                    TextBigFontFile = dim.Style?.Style?.BigFontFilename ?? "",
                    TextObliqueDeg = (float)styleObliqueDeg,
                    TextIsBold = styleBold,
                    TextHorizAlign = 1,
                    TextVertAlign = 2
                };
                dimTextEnt.RecomputeBounds();
                outList.Add(dimTextEnt);
            }
        }
        // 16. INSERT (블록 참조)
        else if (ent is Insert ins)
        {
            // Block children and attribute texts collect here and become the container's
            // SubEntities, not entries of outList.
            var childTempList = new List<CadRenderEntity>();

            // --- (1) 블록 기하(Geometry) 재귀 평탄화 ---
            if (ins.Block != null)
            {
                // The child transform composes the insert point, X/Y scale, rotation and block
                // base point with the current one, so nested inserts chain down the hierarchy.
                var subTf = tf.Combine(ins.InsertPoint.X, ins.InsertPoint.Y, ins.XScale, ins.YScale, ins.Rotation, ins.Block.BlockEntity.BasePoint.X, ins.Block.BlockEntity.BasePoint.Y);
                foreach (var sub in ins.Block.Entities)
                {
                    // Children inherit this insert's effective layer, colour and ACI for their
                    // layer-"0" and ByBlock cases.
                    FlattenEntityRecursive(sub, subTf, effectiveLayer, (R, G, B), aci,
                        layerMap, partMeta, childTempList, depth + 1);
                }
            }

            // --- (2) 블럭 내부 글자(ATTRIB) 스캔 및 파트 메타 폴백 ---
            if (ins.Attributes != null)
            {
                foreach (var attrib in ins.Attributes)
                {
                    if (attrib.IsInvisible) continue;

                    // A non-blank MText value of a multiline attribute wins; otherwise the
                    // single-line value is used.
                    string? aText = !string.IsNullOrWhiteSpace(attrib.MText?.Value) ? attrib.MText.Value : attrib.Value;

                    // 값이 비어 있으면 파트 메타에서 폴백
                    if (partMeta != null && string.IsNullOrWhiteSpace(aText))
                    {
                        // A blank value is filled from part metadata by tag, when metadata is
                        // given.
                        aText = ResolveTitleBlockFallbackFromPartMeta(attrib.Tag, partMeta);
                    }

                    var attrLayerName = attrib.Layer?.Name ?? "0";
                    // Layer "0" takes the insert's effective layer, just as for the entity itself.
                    var effectiveAttrLayer = attrLayerName.Equals("0", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(effectiveLayer)
                        ? effectiveLayer
                        : attrLayerName;

                    // Unlike the entity's layer, an unknown attribute layer is not added to the
                    // map; the insert's layer item is used instead.
                    if (!layerMap.TryGetValue(effectiveAttrLayer, out var attrLit))
                    {
                        attrLit = lit;
                    }

                    var (aR, aG, aB) = ResolveEntityColor(attrib.Color, attrLit, (R, G, B));
                    short aAci = ResolveEntityAciIndex(attrib.Color, attrLit, aci);

                    // Inline format codes in the value can override font, width, oblique and bold.
                    ExtractMTextInlineStyle(aText, out string? aInFont, out double? aIRatio, out double? aIOblique, out bool? aIBold, out double? aIH);

                    var (aFontRaw, attrStyleObliqueDeg, aBoldS) = ResolveTextStyleFontAndFlags(attrib.Style, attrib.ObliqueAngle);
                    var aFont = string.IsNullOrWhiteSpace(aInFont) ? aFontRaw : aInFont;

                    var aCleaned = CleanAutoCadText(aText, aFont);
                    // An attribute is skipped only when both its text and its tag are blank. A
                    // tagged attribute with blank text still yields a record.
                    if (string.IsNullOrWhiteSpace(aCleaned) && string.IsNullOrWhiteSpace(attrib.Tag)) continue;

                    int aHorz = attrib.HorizontalAlignment switch
                    {
                        ACadSharp.Entities.TextHorizontalAlignment.Center => 1,
                        ACadSharp.Entities.TextHorizontalAlignment.Right => 2,
                        ACadSharp.Entities.TextHorizontalAlignment.Middle => 1,
                        _ => 0
                    };
                    int aVert = attrib.VerticalAlignment switch
                    {
                        ACadSharp.Entities.TextVerticalAlignment.Bottom => 1,
                        ACadSharp.Entities.TextVerticalAlignment.Middle => 2,
                        ACadSharp.Entities.TextVerticalAlignment.Top => 3,
                        _ => attrib.HorizontalAlignment == ACadSharp.Entities.TextHorizontalAlignment.Middle ? 2 : 0
                    };

                    var aPos = attrib.InsertPoint;
                    if ((aHorz != 0 || aVert != 0) && (Math.Abs(attrib.AlignmentPoint.X) > 1e-6 || Math.Abs(attrib.AlignmentPoint.Y) > 1e-6))
                    {
                        aPos = attrib.AlignmentPoint;
                    }

                    // Attributes are placed with tf, the transform the insert itself lives in, not
                    // with subTf.
                    var pt = tf.Apply(aPos.X, aPos.Y);
                    double height = tf.ApplyScale(attrib.Height);
                    // Attributes whose scaled height is below 0.35 are dropped. Others are floored
                    // at 0.8, so 0.5 becomes 0.8.
                    if (height < 0.35) continue; // 보이지 않을 정도로 작은 글자 숨김

                    height = Math.Max(0.8, height);
                    var rot = tf.ApplyTextAngleDeg(attrib.Rotation * 180.0 / Math.PI);

                    // The width factor chain is: inline value, then the attribute's own when above
                    // 0.05, then the style's when above 0.05, then 1.
                    double ratio = aIRatio ?? ((attrib.WidthFactor > 0.05) ? attrib.WidthFactor : ((attrib.Style?.Width > 0.05) ? attrib.Style.Width : 1.0));
                    double oblique = aIOblique ?? attrStyleObliqueDeg;
                    bool bold = aIBold ?? aBoldS;

                    // The tag fills both AttributeTag and AttributePrompt.
                    var attrEnt = new CadRenderEntity
                    {
                        Kind = CadEntityKind.Text,
                        LayerName = effectiveAttrLayer,
                        ColorR = aR, ColorG = aG, ColorB = aB, AciColorIndex = aAci,
                        TextValue = aCleaned,
                        TextHeight = height,
                        TextRotationDeg = rot,
                        TextPosition = pt,
                        TextStyleName = attrib.Style?.Name ?? "Standard",
                        TextFontFile = aFont,
                        TextBigFontFile = attrib.Style?.BigFontFilename ?? "",
                        TextWidthFactor = (float)Math.Clamp(ratio, 0.25, 3.0),
                        TextObliqueDeg = (float)Math.Clamp(oblique, -45.0, 45.0),
                        TextIsBold = bold,
                        TextHorizAlign = aHorz,
                        TextVertAlign = aVert,
                        IsBlockAttribute = true,
                        AttributeTag = attrib.Tag ?? string.Empty,
                        AttributePrompt = attrib.Tag ?? string.Empty
                    };
                    attrEnt.RecomputeBounds();
                    childTempList.Add(attrEnt);
                }
            }

            // An insert whose block and attributes yield nothing emits no container. The container
            // alone carries the ByLayer flags and, at depth 0, the insert's handle, because the
            // closing pass skips inserts.
            if (childTempList.Count > 0)
            {
                // 블록 컨테이너 엔티티 생성 — 자식 SubEntities 보존
                var insertContainer = new CadRenderEntity
                {
                    Kind = CadEntityKind.BlockInsert,
                    BlockName = !string.IsNullOrWhiteSpace(ins.Block?.Name) ? ins.Block.Name : "BLOCK",
                    LayerName = effectiveLayer,
                    ColorR = R,
                    ColorG = G,
                    ColorB = B,
                    AciColorIndex = aci,
                    LineWeightMm = lw,
                    IsColorByLayer = isColorByLayer,
                    IsLineWeightByLayer = isLineWeightByLayer,
                    IsLineTypeByLayer = isLineTypeByLayer,
                    IsPhantomLine = isPhantom,
                    IsCenterLine = isCenter,
                    IsDashed = isDashed,
                    StartPoint = tf.Apply(ins.InsertPoint.X, ins.InsertPoint.Y),
                    SubEntities = childTempList,
                    SourceAcadHandle = (depth == 0 ? ent.Handle : 0UL)
                };
                insertContainer.RecomputeBounds();
                outList.Add(insertContainer);
            }
        }

        // 생성된 엔티티에 ByLayer 계열 플래그 상속 및 최상위 도면 원본 핸들 할당
        if (ent is not Insert)
        {
            // Leader records keep the colour state and fixed line type set in their branch, so
            // only their handle is stamped.
            bool isLeaderEnt = ent is ACadSharp.Entities.Leader;
            // Every record this call appended is covered; for example, a hatch that produced three
            // records gets all three stamped.
            for (int i = outStart; i < outList.Count; i++)
            {
                if (!isLeaderEnt)
                {
                    outList[i].IsColorByLayer = isColorByLayer;
                    outList[i].IsLineWeightByLayer = isLineWeightByLayer;
                    outList[i].IsLineTypeByLayer = isLineTypeByLayer;
                    outList[i].IsPhantomLine = isPhantom;
                    outList[i].IsCenterLine = isCenter;
                    outList[i].IsDashed = isDashed;
                }
                // Only top-level entities record their source handle here; nested calls do not set
                // it.
                if (depth == 0)
                {
                    outList[i].SourceAcadHandle = ent.Handle;
                }
            }
        }
    }
}
