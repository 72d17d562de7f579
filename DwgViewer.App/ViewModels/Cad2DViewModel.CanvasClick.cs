/*
 * Turns one left click on the 2D canvas, already converted to world coordinates, into the next
 * step of whichever CAD command is active. Each command is a small state machine kept in shared
 * view-model state: ToolStep counts completed clicks, while StepPoint1, StepPoint2 and
 * PendingTargetEntity hold earlier clicks or picked entities. When the last click arrives, the
 * command builds or edits entities in Entities, refreshes TotalEntityCount and the prompt text,
 * and usually resets to no tool. Geometry work goes to Cad2DEngineService. A final canvas redraw
 * runs unless a branch returns early to open a dialog or an inline text editor.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.ViewModels
{
    public partial class Cad2DViewModel : ObservableObject
    {
        /// <summary>
        /// Does one step of the active tool per call, so a command needing three points takes three
        /// calls. Between calls, progress lives only in ToolStep and the StepPoint/PendingTarget
        /// properties. The isShiftDown parameter is not read anywhere in this method.
        /// pickRadiusWorld is the hit-test tolerance in world units for every tool that picks an
        /// existing entity; Hatch widens it.
        /// </summary>
        public void HandleCanvasLeftClick(CadPoint2D worldPt, bool isShiftDown, double pickRadiusWorld = 2.0)
        {
            // New entities need a layer. This falls back to the first known layer, then to a
            // throwaway layer named "0". That fallback object stays local and is not added to
            // _allLayers here.
            CadLayerItem? activeLayer = ActiveLayer;
            if (activeLayer == null)
            {
                activeLayer = _allLayers.FirstOrDefault();
                if (activeLayer == null)
                    activeLayer = new CadLayerItem { Name = "0" };
            }

            // Blocks every editing tool while the current layer is locked. No tool, plot-window
            // picking and distance measuring only read the drawing, so they stay allowed.
            if (activeLayer.IsLocked && 
                ActiveTool != CadActiveTool.None && 
                ActiveTool != CadActiveTool.PlotWindowPick &&
                ActiveTool != CadActiveTool.MeasureDist)
            {
                // The array center pick at ToolStep 1 only records coordinates, so it is also let
                // through. Every other ArrayCenter step is blocked on a locked layer.
                if (ActiveTool != CadActiveTool.ArrayCenter || ToolStep != 1)
                {
                    // Returning here also skips the final redraw, and ToolStep is left as it was.
                    StatusMessage = $"현재 도면층 [{activeLayer.Name}]이(가) 잠겨 있어 편집할 수 없습니다.";
                    return;
                }
            }

            // Most cases follow the same pattern. ToolStep 0 stores the first point and moves to
            // step 1. The last step commits the change, calls ResetInteractiveStepState, and sets
            // ActiveTool back to None, except for tools that are meant to repeat.
            switch (ActiveTool)
            {
                // LINE keeps drawing a chain: after the first click, every further click adds a
                // segment and the tool never leaves step 1 here.
                case CadActiveTool.Line:
                    if (ToolStep == 0)
                    {
                        // The first click only records the start point; nothing is added to
                        // Entities yet.
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "선(LINE) 다음 점 지정 (Enter/Space/ESC/우클릭 종료):";
                    }
                    else if (StepPoint1 != null)
                    {
                        // The snapshot is taken before Entities.Add so that undo restores the
                        // drawing without this segment.
                        PushUndoSnapshot();
                        // CreateStyledEntity receives the chosen layer, so the entity lands on the
                        // active layer or on the fallback chosen above.
                        var entity = CreateStyledEntity(CadEntityKind.Line, activeLayer);
                        entity.StartPoint = StepPoint1.Value;
                        entity.EndPoint = worldPt;
                        // Bounds are recomputed after the endpoints are set, because hit tests and
                        // region intersection checks elsewhere in this method read entity Bounds.
                        entity.RecomputeBounds();
                        Entities.Add(entity);
                        // TotalEntityCount is a separate counter, not computed from Entities, so
                        // every branch that adds or removes entities sets it again.
                        TotalEntityCount = Entities.Count;

                        // The end of this segment becomes the start of the next one. For example,
                        // clicks at (0,0), (10,0) and (10,5) create two joined segments.
                        StepPoint1 = worldPt; // 연속 그리기 (Rubber Band 연속 이동)
                        StatusMessage = $"선 생성 완료 (길이: {entity.StartPoint.DistanceTo(entity.EndPoint):0.00} mm) — 다음 점을 클릭하거나 Enter/Space/ESC/우클릭으로 종료하세요.";
                    }
                    break;

                // Each click only appends a vertex to ActivePolylinePoints; this method never
                // creates a polyline entity. ToolStep is pinned to 1 and StepPoint1 tracks the
                // last vertex.
                case CadActiveTool.Polyline:
                    ActivePolylinePoints.Add(worldPt);
                    StepPoint1 = worldPt;
                    ToolStep = 1;
                    // The prompt shows how many vertices have been collected so far, e.g. "(3점"
                    // after the third click.
                    CommandPromptText = $"폴리라인 다음 정점 ({ActivePolylinePoints.Count}점, 우클릭/Enter 완료):";
                    break;

                // CIRCLE takes two clicks: the center, then a point on the rim that sets the
                // radius.
                case CadActiveTool.Circle:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "원(CIRCLE) 반지름 지정 (클릭 또는 반지름 입력):";
                    }
                    else if (StepPoint1 != null)
                    {
                        // The radius is the distance from the center to the second click, with a
                        // floor of 0.1. Clicking the center twice gives 0, which is raised to 0.1
                        // so the circle is never degenerate.
                        double radius = Math.Max(0.100, ((CadPoint2D)StepPoint1).DistanceTo(worldPt));
                        PushUndoSnapshot();
                        var entity = CreateStyledEntity(CadEntityKind.Circle, activeLayer);
                        entity.Center = StepPoint1.Value;
                        entity.RadiusX = radius;
                        // RadiusX and RadiusY get the same value, which makes the entity a true
                        // circle rather than an ellipse.
                        entity.RadiusY = radius;
                        entity.RecomputeBounds();
                        Entities.Add(entity);
                        TotalEntityCount = Entities.Count;
                        // Status shows both radius and diameter; with R = 12.5 it reads "R = 12.50
                        // mm (Ø = 25.00 mm)".
                        StatusMessage = $"원 생성 완료: R = {radius:0.00} mm (Ø = {radius * 2.0:0.00} mm)";
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                // ARC takes three clicks: the center, a point that fixes the radius and start
                // direction, and a point that only fixes the end direction.
                case CadActiveTool.Arc:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "호(ARC) 시작점 지정:";
                    }
                    else if (ToolStep == 1)
                    {
                        StepPoint2 = worldPt;
                        ToolStep = 2;
                        CommandPromptText = "호(ARC) 끝점 지정:";
                    }
                    else if (StepPoint1 != null && StepPoint2 != null)
                    {
                        var center = StepPoint1.Value;
                        // Only the second click sets the radius. The third click's distance from
                        // the center is ignored, so it can lie anywhere along the wanted end
                        // direction.
                        double radius = Math.Max(0.100, center.DistanceTo(StepPoint2.Value));
                        // Atan2 gives the direction of the second click from the center in
                        // radians, and the result is converted to degrees. A click straight above
                        // the center gives 90, one straight left gives 180.
                        double startAngle = Math.Atan2(StepPoint2.Value.Y - center.Y, StepPoint2.Value.X - center.X) * 180.0 / Math.PI;
                        // The end angle is worked out the same way from the third click. A click
                        // straight below the center gives -90 before normalization.
                        double endAngle = Math.Atan2(worldPt.Y - center.Y, worldPt.X - center.X) * 180.0 / Math.PI;

                        PushUndoSnapshot();
                        var entity = CreateStyledEntity(CadEntityKind.Arc, activeLayer);
                        entity.Center = center;
                        entity.RadiusX = radius;
                        entity.RadiusY = radius;
                        // Both angles are passed through CadRenderEntity.NormalizeDeg before they
                        // are stored and printed, so raw negative Atan2 results are not written to
                        // the entity as they are.
                        entity.StartAngleDeg = CadRenderEntity.NormalizeDeg(startAngle);
                        entity.EndAngleDeg = CadRenderEntity.NormalizeDeg(endAngle);
                        entity.RecomputeBounds();
                        Entities.Add(entity);
                        TotalEntityCount = Entities.Count;
                        StatusMessage = $"호 생성 완료: R = {radius:0.00} mm ({entity.StartAngleDeg:0.0}° ~ {entity.EndAngleDeg:0.0}°)";
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                // RECTANGLE is stored as a closed four-vertex polyline, not as a dedicated kind,
                // so it can be edited like any other polyline.
                case CadActiveTool.Rectangle:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "사각형 반대편 구석점 지정:";
                    }
                    else if (StepPoint1 != null)
                    {
                        var p1 = StepPoint1.Value;
                        var p2 = worldPt;

                        PushUndoSnapshot();
                        var entity = CreateStyledEntity(CadEntityKind.Polyline, activeLayer);
                        // Vertices go around the box starting at the first corner. With p1=(0,0)
                        // and p2=(30,20) the order is (0,0), (30,0), (30,20), (0,20), whatever
                        // direction the drag went.
                        entity.Vertices = new List<CadPoint2D>
                        {
                            new CadPoint2D(p1.X, p1.Y),
                            new CadPoint2D(p2.X, p1.Y),
                            new CadPoint2D(p2.X, p2.Y),
                            new CadPoint2D(p1.X, p2.Y)
                        };
                        entity.IsClosed = true;
                        entity.RecomputeBounds();
                        Entities.Add(entity);
                        TotalEntityCount = Entities.Count;
                        // Math.Abs keeps the reported size positive when the second corner lies
                        // left of or below the first.
                        StatusMessage = $"사각형 생성 완료: {Math.Abs(p2.X - p1.X):0.00} × {Math.Abs(p2.Y - p1.Y):0.00} mm";
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                case CadActiveTool.RevisionCloud:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "구름마크 반대편 구석점 지정:";
                    }
                    else if (StepPoint1 != null)
                    {
                        var p1 = StepPoint1.Value;
                        var p2 = worldPt;

                        // The two corners are handed to the engine service, which returns the
                        // cloud outline as a vertex list.
                        var vertices = Cad2DEngineService.CreateRevisionCloudVertices(p1, p2);
                        // With fewer than three vertices, no entity is added and no undo snapshot
                        // is taken. The tool still ends, so a failed cloud needs a restart.
                        if (vertices.Count >= 3)
                        {
                            PushUndoSnapshot();
                            var entity = CreateStyledEntity(CadEntityKind.Polyline, activeLayer);
                            entity.Vertices = vertices;
                            entity.IsClosed = true;
                            entity.RecomputeBounds();
                            Entities.Add(entity);
                            TotalEntityCount = Entities.Count;
                            StatusMessage = $"구름마크 생성 완료: {Math.Abs(p2.X - p1.X):0.00} × {Math.Abs(p2.Y - p1.Y):0.00} mm";
                        }
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                // TEXT ends the command at once and hands the click point to the
                // RequestStartInlineTextEdit handler, passing null as the second argument.
                // Returning here skips the final redraw.
                case CadActiveTool.Text:
                    ResetInteractiveStepState();
                    ActiveTool = CadActiveTool.None;
                    CommandPromptText = "명령:";
                    RequestStartInlineTextEdit?.Invoke(worldPt, null);
                    return;

                // Linear and aligned dimensions share the same three clicks: first extension
                // origin, second extension origin, then dimension line position. They differ only
                // in the engine call at the end.
                case CadActiveTool.DimLin:
                case CadActiveTool.DimAli:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "두 번째 치수 보조선 원점 지정:";
                    }
                    else if (ToolStep == 1)
                    {
                        StepPoint2 = worldPt;
                        ToolStep = 2;
                        CommandPromptText = "치수선 위치 지정:";
                    }
                    else if (StepPoint1 != null && StepPoint2 != null)
                    {
                        var p1 = StepPoint1.Value;
                        var p2 = StepPoint2.Value;
                        PushUndoSnapshot();
                        // Dimensions of every type in this method are created with kind
                        // DimensionArc. The text height is set before the engine call configures
                        // the geometry.
                        var entity = CreateStyledEntity(CadEntityKind.DimensionArc, activeLayer);
                        entity.TextHeight = DefaultTextHeightMm;

                        if (ActiveTool == CadActiveTool.DimLin)
                        {
                            // ConfigureLinearDimension receives the two origins, the placement
                            // click and false; ConfigureAlignedDimension receives no such flag.
                            Cad2DEngineService.ConfigureLinearDimension(entity, p1, p2, worldPt, false);
                        }
                        else
                        {
                            Cad2DEngineService.ConfigureAlignedDimension(entity, p1, p2, worldPt);
                        }

                        Entities.Add(entity);
                        TotalEntityCount = Entities.Count;
                        // TextValue is read after the engine call, so the status shows whatever
                        // measurement text that call produced.
                        StatusMessage = $"치수 기입 완료: {entity.TextValue} mm";
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                // Angular dimension: pick a first line, pick a second line, then click where the
                // arc goes. A missed pick leaves ToolStep unchanged and only updates the status,
                // so the user can simply click again.
                case CadActiveTool.DimAng:
                    if (ToolStep == 0)
                    {
                        if (TryPickLineOrSegment(worldPt, pickRadiusWorld, out var firstLine))
                        {
                            // The first line is kept in AngularFirstLineEntity. StepPoint1 records
                            // where it was clicked.
                            AngularFirstLineEntity = firstLine;
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = "각도치수(DAN) 두 번째 선 선택:";
                            StatusMessage = "각도 치수 (DAN) — 각도를 이룰 두 번째 직선(선분)을 클릭하세요.";
                        }
                        else
                        {
                            StatusMessage = "각도를 측정할 첫 번째 직선(선분)을 정확히 클릭하세요.";
                        }
                    }
                    else if (ToolStep == 1 && AngularFirstLineEntity != null)
                    {
                        if (TryPickLineOrSegment(worldPt, pickRadiusWorld, out var secondLine))
                        {
                            // The second pick is checked by configuring a throwaway entity with
                            // the current click as a trial placement. When configuration fails,
                            // the step does not advance, so parallel lines are rejected before the
                            // user is asked for a position.
                            var testEntity = new CadRenderEntity { Kind = CadEntityKind.DimensionArc, TextHeight = DefaultTextHeightMm };
                            if (Cad2DEngineService.ConfigureAngularDimension(testEntity, AngularFirstLineEntity, secondLine, worldPt))
                            {
                                // PendingTargetEntity now holds the second line, and step 2 needs
                                // both this and AngularFirstLineEntity.
                                PendingTargetEntity = secondLine;
                                StepPoint2 = worldPt;
                                ToolStep = 2;
                                CommandPromptText = "각도치수(DAN) 치수 호 위치 지정:";
                                StatusMessage = "각도 치수 (DAN) — 마우스를 움직여 각도 치수 호를 배치할 위치를 클릭하세요.";
                            }
                            else
                            {
                                StatusMessage = "선택한 두 직선이 서로 평행하여 각도를 측정할 수 없습니다. 다른 선을 클릭하세요.";
                            }
                        }
                        else
                        {
                            StatusMessage = "각도를 측정할 두 번째 직선(선분)을 정확히 클릭하세요.";
                        }
                    }
                    else if (ToolStep == 2 && AngularFirstLineEntity != null && PendingTargetEntity != null)
                    {
                        // The real entity is configured with the final click. The undo snapshot is
                        // pushed only after configuration succeeds, so a failed placement changes
                        // nothing and the tool stays at step 2.
                        var entity = CreateStyledEntity(CadEntityKind.DimensionArc, activeLayer);
                        entity.TextHeight = DefaultTextHeightMm;
                        if (Cad2DEngineService.ConfigureAngularDimension(entity, AngularFirstLineEntity, PendingTargetEntity, worldPt))
                        {
                            PushUndoSnapshot();
                            Entities.Add(entity);
                            TotalEntityCount = Entities.Count;
                            StatusMessage = $"각도 치수 기입 완료: {entity.TextValue}";
                            ResetInteractiveStepState();
                            ActiveTool = CadActiveTool.None;
                            CommandPromptText = "명령:";
                        }
                    }
                    break;

                // Radius and diameter dimensions share one flow. isDiameter only changes the
                // status text and the flag passed to the engine.
                case CadActiveTool.DimRad:
                case CadActiveTool.DimDia:
                    bool isDiameter = ActiveTool == CadActiveTool.DimDia;
                    if (ToolStep == 0)
                    {
                        // Step 0 must hit a circle or arc within the pick radius; otherwise only
                        // the status message changes.
                        if (TryPickCircleOrArc(worldPt, pickRadiusWorld, out var targetEnt))
                        {
                            PendingTargetEntity = targetEnt;
                            // StepPoint1 becomes the picked entity's center, not the click point.
                            StepPoint1 = targetEnt.Center;
                            ToolStep = 1;
                            CommandPromptText = "치수선 위치 지정:";
                            // The status shows the size before placement; with RadiusX 12.5 it
                            // reads "R12.5" for a radius dimension or "⌀25" for a diameter one.
                            StatusMessage = !isDiameter
                                ? $"반지름 치수 (DRA) — R{targetEnt.RadiusX:0.##} 치수선을 배치할 위치를 클릭하세요."
                                : $"지름 치수 (DDI) — ⌀{targetEnt.RadiusX * 2.0:0.##} 치수선을 배치할 위치를 클릭하세요.";
                        }
                        else
                        {
                            StatusMessage = "원(Circle) 또는 호(Arc)의 테두리를 클릭하세요.";
                        }
                    }
                    else if (PendingTargetEntity != null)
                    {
                        PushUndoSnapshot();
                        var entity = CreateStyledEntity(CadEntityKind.DimensionArc, activeLayer);
                        entity.TextHeight = DefaultTextHeightMm;
                        Cad2DEngineService.ConfigureRadialDimension(entity, PendingTargetEntity, worldPt, isDiameter);
                        Entities.Add(entity);
                        TotalEntityCount = Entities.Count;
                        StatusMessage = $"치수 기입 완료: {entity.TextValue}";
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                // DIST measures and changes nothing: no undo snapshot, no entity. This is why the
                // locked-layer guard lets it through.
                case CadActiveTool.MeasureDist:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "거리측정(DI) 두 번째 점 지정:";
                        StatusMessage = "거리 측정 — 두 번째 기준점을 클릭하세요.";
                    }
                    else if (StepPoint1 != null)
                    {
                        var p1 = StepPoint1.Value;
                        var p2 = worldPt;

                        // From (0,0) to (30,40) this gives distance 50.00, ΔX 30.00, ΔY 40.00 and
                        // an angle of about 53.1°. The deltas keep their sign, so measuring back
                        // the other way gives -30.00 and -40.00.
                        double distance = p1.DistanceTo(p2);
                        double dx = p2.X - p1.X;
                        double dy = p2.Y - p1.Y;
                        double angleDeg = CadRenderEntity.NormalizeDeg(Math.Atan2(dy, dx) * 180.0 / Math.PI);

                        string resultMsg = $"[측정 결과] 직선거리 = {distance:0.00} mm  |  ΔX = {dx:0.00} mm, ΔY = {dy:0.00} mm  |  각도 = {angleDeg:0.0}°";
                        StatusMessage = resultMsg;
                        // The result is also written to the command history, so it is still there
                        // after the status line changes.
                        AppendCommandHistory(resultMsg);

                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                    }
                    break;

                // ERASE deletes one entity per click and stays active for further clicks. Hidden
                // and locked layers are handed to the hit test, and a miss does nothing.
                case CadActiveTool.Erase:
                    var hitEntity = Cad2DEngineService.HitTestEntity(Entities, GetVisibleLayerSet(), GetLockedLayerSet(), worldPt, pickRadiusWorld);
                    if (hitEntity != null)
                    {
                        // A snapshot is only taken when something was actually hit, so missed
                        // clicks add no empty undo steps.
                        PushUndoSnapshot();
                        Entities.Remove(hitEntity);
                        TotalEntityCount = Entities.Count;
                        StatusMessage = $"객체 삭제됨 ({hitEntity.Kind}, 도면층: {hitEntity.LayerName})";
                    }
                    break;

                // MOVE and COPY need a selection first. With nothing selected, the click only
                // switches on selection mode and is not used as a base point.
                case CadActiveTool.Move:
                case CadActiveTool.Copy:
                    if (!Entities.Any(e => e.IsSelected))
                    {
                        IsSelectingObjectsForModify = true;
                        CommandPromptText = $"{ActiveTool.ToString().ToUpperInvariant()} 객체 선택:";
                    }
                    else
                    {
                        if (ToolStep == 0)
                        {
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = ActiveTool == CadActiveTool.Move ? "이동(MOVE) 두 번째 점 지정:" : "복사(COPY) 두 번째 점 지정 (ESC 종료):";
                        }
                        else if (StepPoint1 != null)
                        {
                            // The offset is the second click minus the base point; base (10,10)
                            // and click (25,5) give ΔX 15, ΔY -5.
                            double dx = worldPt.X - StepPoint1.Value.X;
                            double dy = worldPt.Y - StepPoint1.Value.Y;

                            PushUndoSnapshot();
                            // The selection is copied into a list before the loop, because the
                            // Copy branch adds to Entities while it iterates.
                            var selected = Entities.Where(e => e.IsSelected).ToList();

                            // MOVE edits the selected entities in place, clears the selection, and
                            // ends the tool.
                            if (ActiveTool == CadActiveTool.Move)
                            {
                                foreach (var ent in selected)
                                {
                                    Cad2DEngineService.TransformEntityInPlace(ent, p => p.Offset(dx, dy));
                                }
                                ClearAllSelections();
                                StatusMessage = $"이동 완료: 객체 {selected.Count}개 (ΔX={dx:0.00}, ΔY={dy:0.00} mm)";
                                ResetInteractiveStepState();
                                ActiveTool = CadActiveTool.None;
                                CommandPromptText = "명령:";
                            }
                            else
                            {
                                foreach (var ent in selected)
                                {
                                    // COPY adds offset clones of each selected entity. Each clone
                                    // is unselected, marked as user-created, and has
                                    // SourceAcadHandle reset to 0, so it is not treated as the
                                    // source entity.
                                    var clone = ent.Clone();
                                    clone.IsSelected = false;
                                    clone.IsUserCreated = true;
                                    clone.SourceAcadHandle = 0;
                                    Cad2DEngineService.TransformEntityInPlace(clone, p => p.Offset(dx, dy));
                                    Entities.Add(clone);
                                }
                                // ToolStep, StepPoint1 and the selection are left as they are, so
                                // every further click makes another set of copies offset from the
                                // same base point.
                                TotalEntityCount = Entities.Count;
                                StatusMessage = $"복사 완료: 객체 {selected.Count}개 복제됨 (연속 복사 가능, ESC/우클릭으로 종료)";
                            }
                        }
                    }
                    break;

                // STRETCH works like MOVE, but each entity is stretched against
                // StretchCrossingBoxes, which is prepared outside this method, rather than moved
                // as a whole.
                case CadActiveTool.Stretch:
                    if (!Entities.Any(e => e.IsSelected))
                    {
                        IsSelectingObjectsForModify = true;
                        CommandPromptText = "신축(STRETCH) 객체 선택 (걸치기 창):";
                    }
                    else
                    {
                        if (ToolStep == 0)
                        {
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = "신축(STRETCH) 두 번째 점 지정:";
                        }
                        else if (StepPoint1 != null)
                        {
                            double dx = worldPt.X - StepPoint1.Value.X;
                            double dy = worldPt.Y - StepPoint1.Value.Y;

                            PushUndoSnapshot();
                            var lockedLayers = GetLockedLayerSet();
                            // Selected entities on locked layers are skipped, and the reported
                            // count includes only those actually stretched.
                            var selected = Entities.Where(e => e.IsSelected && !lockedLayers.Contains(e.LayerName)).ToList();
                            foreach (var ent in selected)
                            {
                                Cad2DEngineService.StretchEntityInPlace(ent, StretchCrossingBoxes, dx, dy);
                            }
                            ClearAllSelections();
                            StatusMessage = $"신축(STRETCH) 완료: 객체 {selected.Count}개 (ΔX={dx:0.00}, ΔY={dy:0.00} mm)";
                            ResetInteractiveStepState();
                            ActiveTool = CadActiveTool.None;
                            CommandPromptText = "명령:";
                        }
                    }
                    break;

                // ROTATE continues only when EnsureOrPickSingleSelection returns true for this
                // click. The first click after that sets the base point.
                case CadActiveTool.Rotate:
                    if (EnsureOrPickSingleSelection(worldPt, pickRadiusWorld))
                    {
                        if (ToolStep == 0)
                        {
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = "회전 각도(°) 지정:";
                        }
                        else if (StepPoint1 != null)
                        {
                            // The rotation angle is the direction from the base point to the
                            // second click, measured from the positive X axis. A click straight
                            // above the base gives 90°, one to the left gives 180°.
                            double angleRad = Math.Atan2(worldPt.Y - StepPoint1.Value.Y, worldPt.X - StepPoint1.Value.X);
                            // The whole rotate step, including any state reset after it, happens
                            // inside ApplyRotationToSelected; this case does not reset the tool
                            // itself.
                            ApplyRotationToSelected(StepPoint1.Value, angleRad * 180.0 / Math.PI);
                        }
                    }
                    break;

                case CadActiveTool.Scale:
                    if (EnsureOrPickSingleSelection(worldPt, pickRadiusWorld))
                    {
                        if (ToolStep == 0)
                        {
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = "축척 비율 지정:";
                        }
                        else if (StepPoint1 != null)
                        {
                            // The scale factor is the distance from the base point to the click
                            // divided by 20, with a floor of 0.05. A click 40 units away gives
                            // 2.0; one 0.5 units away would give 0.025, which is raised to 0.05.
                            double scaleFactor = Math.Max(0.05, StepPoint1.Value.DistanceTo(worldPt) / 20.0);
                            ApplyScaleToSelected(StepPoint1.Value, scaleFactor);
                        }
                    }
                    break;

                // OFFSET: step 0 picks the entity to copy, and the next click sets which side the
                // copy goes. A missed pick at step 0 does nothing and gives no message.
                case CadActiveTool.Offset:
                    if (ToolStep == 0)
                    {
                        var targetEnt = Cad2DEngineService.HitTestEntity(Entities, GetVisibleLayerSet(), GetLockedLayerSet(), worldPt, pickRadiusWorld);
                        if (targetEnt != null)
                        {
                            PendingTargetEntity = targetEnt;
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = $"간격띄우기할 방향 점 지정 (간격={OffsetDistanceMm:0.##}mm):";
                        }
                    }
                    else if (PendingTargetEntity != null)
                    {
                        // The engine builds the offset copy at OffsetDistanceMm on the side of the
                        // click. When it returns null, no snapshot or entity is added and the
                        // status is left unchanged.
                        var offsetEnt = Cad2DEngineService.CreateOffsetEntity(PendingTargetEntity, worldPt, OffsetDistanceMm);
                        if (offsetEnt != null)
                        {
                            PushUndoSnapshot();
                            Entities.Add(offsetEnt);
                            TotalEntityCount = Entities.Count;
                            StatusMessage = $"간격띄우기 완료: {OffsetDistanceMm:0.##} mm";
                        }

                        // 간격띄우기도 CAD 표준처럼 객체 선택 상태로 즉시 돌아가 반복 작업이 가능하게 리셋
                        ResetInteractiveStepState();
                        // ActiveTool is deliberately not cleared, so OFFSET stays active after
                        // each copy.
                        CommandPromptText = $"간격띄우기(OFFSET) 객체 선택 (간격={OffsetDistanceMm:0.##}mm):";
                    }
                    break;

                // MIRROR leaves the originals in place and adds mirrored clones. The mirror line
                // runs through the base point and the second click.
                case CadActiveTool.Mirror:
                    if (EnsureOrPickSingleSelection(worldPt, pickRadiusWorld))
                    {
                        if (ToolStep == 0)
                        {
                            StepPoint1 = worldPt;
                            ToolStep = 1;
                            CommandPromptText = "대칭선 두 번째 점 지정:";
                        }
                        else if (StepPoint1 != null)
                        {
                            var lineA = StepPoint1.Value;
                            var lineB = worldPt;

                            PushUndoSnapshot();
                            var selected = Entities.Where(e => e.IsSelected).ToList();
                            foreach (var ent in selected)
                            {
                                var clone = ent.Clone();
                                clone.IsSelected = false;
                                clone.IsUserCreated = true;
                                clone.SourceAcadHandle = 0;
                                // Every point of the clone is reflected across the line through
                                // lineA and lineB. Clones get the same handle and selection reset
                                // as COPY.
                                Cad2DEngineService.TransformEntityInPlace(clone, p => p.MirrorAcross(lineA, lineB));
                                Entities.Add(clone);
                            }

                            ClearAllSelections();
                            TotalEntityCount = Entities.Count;
                            StatusMessage = $"대칭 복사 완료: 객체 {selected.Count}개";
                            ResetInteractiveStepState();
                            ActiveTool = CadActiveTool.None;
                            CommandPromptText = "명령:";
                        }
                    }
                    break;

                // TRIM cuts the clicked line at its nearest boundaries and stays active, so
                // several lines can be trimmed in a row.
                case CadActiveTool.Trim:
                    {
                        var trimTargetEnt = Cad2DEngineService.HitTestEntity(Entities, GetVisibleLayerSet(), GetLockedLayerSet(), worldPt, pickRadiusWorld);
                        if (trimTargetEnt != null)
                        {
                            // The snapshot is pushed before the attempt, because the failure
                            // branch restores Entities by popping that same snapshot.
                            PushUndoSnapshot();
                            // The clicked entity is turned into the line to work on, using the
                            // click point. A null result is treated as a failed trim.
                            var targetLine = ResolveTargetLineForTrimExtend(trimTargetEnt, worldPt);
                            if (targetLine != null && Cad2DEngineService.TryTrimLineEntity(targetLine, Entities, GetVisibleLayerSet(), worldPt, out var extraPart))
                            {
                                if (extraPart != null)
                                {
                                    // When the engine returns an extra entity from the trim, it is
                                    // appended to Entities.
                                    Entities.Add(extraPart);
                                }
                                TotalEntityCount = Entities.Count;
                                StatusMessage = "자르기(TRIM) 완료: 교차 구간이 절단되었습니다.";
                            }
                            else
                            {
                                // Rollback pops the snapshot just pushed back into Entities and
                                // drops the matching layer-stack entry when one exists. The failed
                                // attempt therefore leaves no undo step behind.
                                Entities = _undoStack.Pop();
                                if (_undoLayerStack.Count > 0) _undoLayerStack.Pop();
                                TotalEntityCount = Entities.Count;
                                StatusMessage = "선택한 선분과 교차하는 경계선이 없습니다.";
                            }
                        }
                        break;
                    }

                // EXTEND follows the same snapshot-then-rollback pattern as TRIM. Its engine call
                // returns only success or failure, with no extra entity.
                case CadActiveTool.Extend:
                    {
                        var extendTargetEnt = Cad2DEngineService.HitTestEntity(Entities, GetVisibleLayerSet(), GetLockedLayerSet(), worldPt, pickRadiusWorld);
                        if (extendTargetEnt != null)
                        {
                            PushUndoSnapshot();
                            var targetLine = ResolveTargetLineForTrimExtend(extendTargetEnt, worldPt);
                            if (targetLine != null && Cad2DEngineService.TryExtendLineEntity(targetLine, Entities, GetVisibleLayerSet(), worldPt))
                            {
                                TotalEntityCount = Entities.Count;
                                StatusMessage = "연장(EXTEND) 완료: 전방 경계선까지 연장되었습니다.";
                            }
                            else
                            {
                                Entities = _undoStack.Pop();
                                if (_undoLayerStack.Count > 0) _undoLayerStack.Pop();
                                TotalEntityCount = Entities.Count;
                                StatusMessage = "연장 방향 전방에 만나는 경계선이 없습니다.";
                            }
                        }
                        break;
                    }

                // FILLET and CHAMFER take two clicks on lines or polyline segments. Any other hit,
                // or a miss, only updates the status and leaves the step unchanged.
                case CadActiveTool.Fillet:
                case CadActiveTool.Chamfer:
                    {
                        bool isFilletOp = ActiveTool == CadActiveTool.Fillet;
                        var hitEnt = Cad2DEngineService.HitTestEntity(Entities, GetVisibleLayerSet(), GetLockedLayerSet(), worldPt, pickRadiusWorld);
                        if (hitEnt != null && (hitEnt.Kind == CadEntityKind.Line || hitEnt.Kind == CadEntityKind.Polyline))
                        {
                            if (ToolStep == 0)
                            {
                                // The first entity and the exact click point are both kept,
                                // because the click point later decides which segment of a
                                // polyline is meant.
                                PendingTargetEntity = hitEnt;
                                StepPoint1 = worldPt;
                                ToolStep = 1;
                                CommandPromptText = isFilletOp
                                    ? $"라운드(FILLET) 두 번째 선 선택 (R={FilletRadiusMm:0.##}mm):"
                                    : $"모따기(CHAMFER) 두 번째 선 선택 (C={ChamferDistanceMm:0.##}mm):";
                                StatusMessage = isFilletOp
                                    ? $"첫 번째 선 선택됨 — 라운드(R={FilletRadiusMm:0.##}mm)를 연결할 두 번째 직선을 클릭하세요."
                                    : $"첫 번째 선 선택됨 — 모따기(C={ChamferDistanceMm:0.##}mm)를 연결할 두 번째 직선을 클릭하세요.";
                            }
                            else if (PendingTargetEntity != null && StepPoint1 != null)
                            {
                                // The snapshot is pushed before resolving and editing, so each
                                // failure branch below can restore Entities by popping it.
                                PushUndoSnapshot();
                                var line1 = ResolveTargetLineForTrimExtend(PendingTargetEntity, StepPoint1.Value);
                                var line2 = ResolveTargetLineForTrimExtend(hitEnt, worldPt);

                                // The two resolved lines must be different objects; clicking the
                                // same line twice falls through to the error branch.
                                if (line1 != null && line2 != null && line1 != line2)
                                {
                                    CadRenderEntity? cornerEntity = null;
                                    CadPoint2D pointA = default, pointB = default, pointC = default, pointD = default;
                                    // The out points go to the two engine calls in opposite order:
                                    // pointD..pointA for fillet, pointA..pointD for chamfer. None
                                    // of the four is read afterwards; only cornerEntity and the edited
                                    // lines are kept.
                                    bool success = isFilletOp
                                        ? Cad2DEngineService.TryFilletLines(line1, StepPoint1.Value, line2, worldPt, FilletRadiusMm, true, out cornerEntity, out pointD, out pointC, out pointB, out pointA)
                                        : Cad2DEngineService.TryChamferLines(line1, StepPoint1.Value, line2, worldPt, ChamferDistanceMm, ChamferDistanceMm, true, out cornerEntity, out pointA, out pointB, out pointC, out pointD);

                                    if (success)
                                    {
                                        // The engine may return no corner entity. The edited lines
                                        // are already in Entities, so only the corner needs
                                        // adding.
                                        if (cornerEntity != null) Entities.Add(cornerEntity);
                                        TotalEntityCount = Entities.Count;
                                        // Layer entity counts are refreshed here because the
                                        // corner entity is added to the layer.
                                        RefreshLayerEntityCounts();
                                        StatusMessage = isFilletOp
                                            ? $"라운드(FILLET) 완료: R = {FilletRadiusMm:0.##} mm (연속 작업 가능, ESC로 종료)"
                                            : $"모따기(CHAMFER) 완료: C = {ChamferDistanceMm:0.##} mm (연속 작업 가능, ESC로 종료)";
                                        // After success, step state is reset but ActiveTool is
                                        // kept, so the next click starts a new first-line pick.
                                        ResetInteractiveStepState();
                                        CommandPromptText = isFilletOp
                                            ? $"라운드(FILLET) 첫 번째 선 선택 (R={FilletRadiusMm:0.##}mm):"
                                            : $"모따기(CHAMFER) 첫 번째 선 선택 (C={ChamferDistanceMm:0.##}mm):";
                                    }
                                    else
                                    {
                                        // On failure the snapshot is restored and the tool goes
                                        // back to the first-line pick with the same tool still
                                        // active.
                                        Entities = _undoStack.Pop();
                                        TotalEntityCount = Entities.Count;
                                        StatusMessage = isFilletOp
                                            ? $"두 직선이 평행하거나 반지름(R={FilletRadiusMm:0.##}mm)이 선분 길이보다 커서 라운드를 적용할 수 없습니다."
                                            : $"두 직선이 평행하거나 모따기 거리(C={ChamferDistanceMm:0.##}mm)가 선분 길이보다 커서 모따기를 적용할 수 없습니다.";
                                        ResetInteractiveStepState();
                                    }
                                }
                                else
                                {
                                    Entities = _undoStack.Pop();
                                    TotalEntityCount = Entities.Count;
                                    StatusMessage = "서로 다른 두 직선(선분)을 차례대로 클릭하세요.";
                                    ResetInteractiveStepState();
                                }
                            }
                        }
                        else
                        {
                            StatusMessage = isFilletOp
                                ? "라운드(FILLET)를 적용할 직선(또는 폴리라인 선분)을 클릭하세요."
                                : "모따기(CHAMFER)를 적용할 직선(또는 폴리라인 선분)을 클릭하세요.";
                        }
                        break;
                    }

                // HATCH tries three ways in order: a single clicked entity that is already closed,
                // a growing selection of clicked entities that together close, then an enclosed
                // area around a click on empty space.
                case CadActiveTool.Hatch:
                    // This is declared before the if chain because the else-if below fills it as
                    // an out argument.
                    List<List<CadPoint2D>>? enclosedLoops = null;
                    // Hatch hit-testing uses 1.5 times the normal pick radius, e.g. 3.0 world
                    // units with the default 2.0.
                    var hatchHitEnt = Cad2DEngineService.HitTestEntity(Entities, GetVisibleLayerSet(), GetLockedLayerSet(), worldPt, pickRadiusWorld * 1.5);
                    if (hatchHitEnt != null)
                    {
                        if (Cad2DEngineService.TryBuildClosedLoopsFromEntities(new[] { hatchHitEnt }, out var boundaryLoops))
                        {
                            CommitHatchFromLoops(boundaryLoops, activeLayer);
                            ClearAllSelections();
                            StatusMessage = $"객체 선택 해치 완료 ({hatchHitEnt.Kind}) — 계속 클릭하거나 Space/ESC로 종료하세요.";
                        }
                        else
                        {
                            // A clicked entity that is not closed on its own is toggled in or out
                            // of the selection. Clicking it again removes it.
                            hatchHitEnt.IsSelected = !hatchHitEnt.IsSelected;
                            SelectedEntityCount = Entities.Count(e => e.IsSelected);

                            var selEnts = Entities.Where(e => e.IsSelected).ToList();
                            // At least two selected entities are needed before their combined
                            // outline is tried, since one open entity was just shown not to close.
                            if (selEnts.Count >= 2 && Cad2DEngineService.TryBuildClosedLoopsFromEntities(selEnts, out var loops))
                            {
                                CommitHatchFromLoops(loops, activeLayer);
                                ClearAllSelections();
                                StatusMessage = $"연결된 경계 객체({selEnts.Count}개) 해치 완료 — 계속 클릭하거나 Space/ESC로 종료하세요.";
                            }
                            else
                            {
                                // When the selection does not yet close, it is kept, so the next
                                // click adds to it.
                                StatusMessage = $"해치 경계 객체 선택됨 ({SelectedEntityCount}개) — 닫힌 경계가 되도록 객체를 계속 선택하거나 폐공간 내부 점을 클릭하세요.";
                            }
                        }
                    }
                    else if (Cad2DEngineService.TryFindEnclosingBoundaryAtPoint(Entities, GetVisibleLayerSet(), worldPt, out enclosedLoops))
                    {
                        CommitHatchFromLoops(enclosedLoops, activeLayer);
                        ClearAllSelections();
                        StatusMessage = $"폐공간 해치 생성 완료 (경계 루프 {enclosedLoops.Count}개) — 다른 폐공간을 계속 클릭하거나 Space/ESC로 종료하세요.";
                    }
                    else
                    {
                        StatusMessage = "해치(HATCH) — 클릭한 위치에서 닫힌 폐공간 경계를 찾을 수 없습니다. 닫힌 영역 내부를 클릭하거나 경계 객체를 선택하세요.";
                    }
                    break;

                // At ToolStep 1 ArrayCenter is the center pick started elsewhere; at any other
                // step it starts the array command.
                case CadActiveTool.ArrayCenter:
                    if (ToolStep == 1) // 원형 배열 중심점 직접 클릭 지정
                    {
                        // The center is rounded to three decimals, so 12.34567 is stored as
                        // 12.346.
                        CurrentArrayParameters.CenterX = Math.Round(worldPt.X, 3);
                        CurrentArrayParameters.CenterY = Math.Round(worldPt.Y, 3);
                        ToolStep = 0;
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                        StatusMessage = $"원형 배열 중심점 지정 완료: ({CurrentArrayParameters.CenterX:0.###}, {CurrentArrayParameters.CenterY:0.###})";
                        if (ReopenArrayDialogAfterCenterPick)
                        {
                            // The flag is cleared before the dialog is requested, so a later
                            // center pick does not reopen the dialog unless it is asked for again.
                            ReopenArrayDialogAfterCenterPick = false;
                            RequestCanvasRedraw?.Invoke();
                            // The redraw is requested first, then the dialog is queued on the
                            // dispatcher at Background priority, so it opens after the current
                            // click handling finishes. Returning skips the final redraw, which has
                            // already been requested.
                            Application.Current?.Dispatcher.BeginInvoke(new Action(() => RequestOpenArrayDialog?.Invoke()), System.Windows.Threading.DispatcherPriority.Background);
                            return;
                        }
                    }
                    else
                    {
                        // With nothing selected, the click switches on selection mode. With a
                        // selection, it opens the array dialog directly.
                        if (!Entities.Any(e => e.IsSelected))
                        {
                            IsSelectingObjectsForModify = true;
                            CommandPromptText = "배열(ARRAY)할 객체 선택:";
                        }
                        else
                        {
                            OpenArrayDialogForSelection();
                        }
                    }
                    break;

                // BlockWindowPick takes two corner clicks and copies that area to the clipboard in
                // plot style. It is not exempt from the locked-layer guard at the top.
                case CadActiveTool.BlockWindowPick:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "출력 캡처(CAP) 반대편 구석점 지정:";
                        StatusMessage = "캡처 모드 (CAP) — 반대편 구석점을 클릭하면 해당 영역이 출력 상태(흰 배경·플롯 스타일)로 클립보드에 복사됩니다.";
                    }
                    else if (StepPoint1 != null)
                    {
                        var p1 = StepPoint1.Value;
                        var p2 = worldPt;
                        var capBox = CadBoundingBox2D.FromPoints(new[] { p1, p2 });
                        // Step state and the tool are reset before CopyPlotRegionToClipboard runs,
                        // so the prompt is already back to "명령:" during the copy.
                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";
                        CopyPlotRegionToClipboard(capBox);
                    }
                    break;

                // PlotWindowPick only records an area for printing or sheet splitting and never
                // edits entities, which is why the locked-layer guard lets it through.
                case CadActiveTool.PlotWindowPick:
                    if (ToolStep == 0)
                    {
                        StepPoint1 = worldPt;
                        ToolStep = 1;
                        CommandPromptText = "인쇄/분할 윈도우 반대편 구석점 지정:";
                    }
                    else if (StepPoint1 != null)
                    {
                        var p1 = StepPoint1.Value;
                        var p2 = worldPt;
                        var pickedBox = CadBoundingBox2D.FromPoints(new[] { p1, p2 });

                        // The picked box replaces any earlier custom plot window and switches
                        // plotting to window mode.
                        CustomPlotWindowBounds = pickedBox;
                        UsePlotWindowArea = true;
                        PlotAreaSummaryText = $"윈도우 지정 ({pickedBox.Width:0.0} × {pickedBox.Height:0.0} mm)";
                        StatusMessage = $"영역 지정 완료: {pickedBox.Width:0.0} × {pickedBox.Height:0.0} mm";

                        ResetInteractiveStepState();
                        ActiveTool = CadActiveTool.None;
                        CommandPromptText = "명령:";

                        if (ReopenMultiSheetDialogAfterWindowPick)
                        {
                            // The reopen flag is cleared before the manager dialog is requested,
                            // so the next window pick does not reopen it unless asked again.
                            ReopenMultiSheetDialogAfterWindowPick = false;
                            // Counts entities whose Bounds intersect the picked box, passing 2.0
                            // as the second argument of Intersects.
                            int entityCount = Entities.Count(e => pickedBox.Intersects(e.Bounds, 2.0));
                            // Index and the title number use the region count read before Add.
                            // With three regions already present, the new one gets index 4 and
                            // title "#4".
                            BlockSheetRegions.Add(new CadBlockSheetRegion
                            {
                                Index = BlockSheetRegions.Count + 1,
                                BlockName = "수동 지정 영역",
                                PartNo = PartItem.PartNo,
                                DrawingTitle = $"수동 분할 도면 #{BlockSheetRegions.Count + 1}",
                                Bounds = pickedBox,
                                EntityCount = entityCount,
                                IsSelected = true
                            });
                            RequestCanvasRedraw?.Invoke();
                            RequestOpenMultiSheetManagerDialog?.Invoke();
                            return;
                        }
                        else if (ReopenPrintPreviewAfterWindowPick)
                        {
                            // When the pick came from print preview, that flag is cleared and the
                            // print dialog is requested instead. Returning skips the duplicate
                            // final redraw.
                            ReopenPrintPreviewAfterWindowPick = false;
                            RequestCanvasRedraw?.Invoke();
                            RequestDirectPrintDialog?.Invoke();
                            return;
                        }
                    }
                    break;
            }

            // Every case that breaks instead of returning ends here, so the canvas is redrawn
            // after each handled click, including clicks that changed nothing.
            RequestCanvasRedraw?.Invoke();
        }
    }
}
