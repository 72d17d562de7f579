/*
 * Runs the modify commands of the 2D view model against the shared Entities list: a hatch built
 * from boundary loops, rectangular and polar arrays, crossing-window trim and extend, and rotate
 * and scale of the current selection. Each command hands its geometry to Cad2DEngineService and
 * then updates undo state, entity counts, selection, the status message and the active tool,
 * usually ending with a canvas redraw request. Array is split into steps:
 * OpenArrayDialogForSelection seeds spacing and raises RequestOpenArrayDialog,
 * StartPolarArrayCenterPick can interrupt it to take a center point, and
 * ExecuteArrayWithParameters applies the chosen parameters. Crossing trim and extend clone the
 * whole list first, edit Entities in place, and then either push that clone as the undo state or
 * restore it when nothing changed.
 */
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel
{
    // ─── HATCH 경계 루프로부터 해치 생성 ─────────────────────────────────────
    private void CommitHatchFromLoops(List<List<CadPoint2D>> boundaryLoops, CadLayerItem curLayer)
    {
        // The styled polyline is built only to borrow the color, ACI index and line weight that
        // curLayer's style would give; the entity itself is never added.
        var styleSource = CreateStyledEntity(CadEntityKind.Polyline, curLayer);
        var hatch = Cad2DEngineService.CreateHatchEntityFromLoops(boundaryLoops, curLayer.Name, styleSource.ColorR, styleSource.ColorG, styleSource.ColorB, styleSource.AciColorIndex, styleSource.LineWeightMm, HatchPatternName, HatchSpacingMm, HatchAngleDeg);
        // A null result means the engine rejected the loops, so no undo snapshot is pushed and the
        // list is left as it was.
        if (hatch != null)
        {
            // The snapshot is taken before Add so that undo restores the list without the hatch.
            PushUndoSnapshot();
            Entities.Add(hatch);
            TotalEntityCount = Entities.Count;
            RefreshLayerEntityCounts();
            StatusMessage = $"해치(HATCH) 생성 완료: 패턴={HatchPatternName}, 간격={HatchSpacingMm:0.#}mm, 각도={HatchAngleDeg:0.#}°";
            return;
        }

        StatusMessage = "해치 영역이 너무 작거나 유효한 경계가 아닙니다.";
    }

    // ─── ARRAY (AR) Dialog Trigger and Orchestrator ──────────────────────────
    public void OpenArrayDialogForSelection()
    {
        var selected = Entities.Where(e => e.IsSelected).ToList();
        // With nothing selected, the method returns before any spacing, tool or prompt state is
        // touched.
        if (selected.Count == 0)
        {
            StatusMessage = "배열할 객체를 먼저 선택하세요.";
            return;
        }

        // The union of all selected bounds gives the selection extent, and each span is floored at
        // 10. For example, a selection 4 wide and 30 tall gives spanX 10 and spanY 30, so the
        // seeded spacings become 15 and 45.
        double minX = selected.Min(e => e.Bounds.MinX);
        double minY = selected.Min(e => e.Bounds.MinY);
        double maxX = selected.Max(e => e.Bounds.MaxX);
        double maxY = selected.Max(e => e.Bounds.MaxY);
        double spanX = Math.Max(10.0, maxX - minX);
        double spanY = Math.Max(10.0, maxY - minY);

        // Spacing is only reseeded while both values still equal exactly 50.0, so spacing the user
        // has already changed is kept across dialog openings.
        if (CurrentArrayParameters.ColumnSpacing == 50.0 && CurrentArrayParameters.RowSpacing == 50.0)
        {
            CurrentArrayParameters.ColumnSpacing = Math.Round(spanX * 1.5, 1);
            CurrentArrayParameters.RowSpacing = Math.Round(spanY * 1.5, 1);
        }

        // Any half-finished tool step is cleared and the Select tool restored before the dialog
        // opens.
        ResetInteractiveStepState();
        ActiveTool = CadActiveTool.Select;
        CommandPromptText = "명령:";
        RequestOpenArrayDialog?.Invoke();
    }

    public void StartPolarArrayCenterPick()
    {
        IsSelectingObjectsForModify = false;
        ActiveTool = CadActiveTool.ArrayCenter;
        ToolStep = 1;
        // This flag is set alongside the ArrayCenter tool at step 1, marking that the array dialog
        // is to come back once the center point is taken.
        ReopenArrayDialogAfterCenterPick = true;
        CommandPromptText = "원형 배열(ARRAY) 중심점 지정:";
        StatusMessage = "원형 배열 — 도면에서 회전 기준 중심점을 클릭하세요 (오스냅 사용 가능).";
        RequestCanvasRedraw?.Invoke();
    }

    public void ExecuteArrayWithParameters(CadArrayParameters param)
    {
        // The parameters are stored even if the run aborts below, so the next dialog opening shows
        // the last values entered.
        CurrentArrayParameters = param;

        var locked = GetLockedLayerSet();
        // Selected entities on locked layers are left out of the array.
        var selected = Entities.Where(e => e.IsSelected && !locked.Contains(e.LayerName)).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "배열 복사할 선택 객체가 없습니다.";
            return;
        }

        var arrayEntities = Cad2DEngineService.CreateArrayEntities(selected, param);
        // An empty result means no copies, so no undo snapshot is pushed and selection and tool
        // state are kept.
        if (arrayEntities.Count == 0)
        {
            StatusMessage = "생성할 배열 복사본이 없습니다 (개수 2 이상 필요).";
            return;
        }

        PushUndoSnapshot();
        foreach (var ent in arrayEntities)
        {
            Entities.Add(ent);
        }

        TotalEntityCount = Entities.Count;
        RefreshLayerEntityCounts();
        // Clearing selection after the copies are added leaves neither the originals nor the
        // copies selected.
        ClearAllSelections();
        ResetInteractiveStepState();
        ActiveTool = CadActiveTool.Select;
        CommandPromptText = "명령:";

        if (param.Mode == CadArrayMode.Rectangular)
        {
            StatusMessage = $"사각 배열 완료: {param.Columns}열 × {param.Rows}행 (간격 ΔX={param.ColumnSpacing:0.#}, ΔY={param.RowSpacing:0.#} mm) — {arrayEntities.Count}개 생성";
        }
        else
        {
            StatusMessage = $"원형 배열 완료: 항목 {param.PolarCount}개, 채우기 각도 {param.FillAngleDeg:0.#}° — {arrayEntities.Count}개 생성";
        }

        RequestCanvasRedraw?.Invoke();
    }

    /// <summary>
    /// Returns the Line that trim or extend should act on. A Line hit is returned as is. For a
    /// Polyline hit that is not in Entities, it returns the nearest visible, unlocked Line in
    /// Entities to the click, at any distance, or null if there is none. For a Polyline hit that is
    /// in Entities, it explodes the polyline in place and returns the segment closest to the click.
    /// Any other kind gives null. No undo snapshot is taken here.
    /// </summary>
    private CadRenderEntity? ResolveTargetLineForTrimExtend(CadRenderEntity hit, CadPoint2D clickPt)
    {
        if (hit.Kind == CadEntityKind.Line) return hit;
        if (hit.Kind == CadEntityKind.Polyline && hit.Vertices.Count >= 2)
        {
            if (!Entities.Contains(hit))
            {
                var visible = GetVisibleLayerSet();
                var locked = GetLockedLayerSet();
                CadRenderEntity? bestLine = null;
                double bestDist = double.MaxValue;
                foreach (var e in Entities)
                {
                    if (e.Kind == CadEntityKind.Line && visible.Contains(e.LayerName) && !locked.Contains(e.LayerName))
                    {
                        double d = Cad2DEngineService.DistancePointToSegment(clickPt, e.StartPoint, e.EndPoint);
                        if (d < bestDist) { bestDist = d; bestLine = e; }
                    }
                }
                return bestLine;
            }

            var subLines = Cad2DEngineService.ExplodePolylineToLines(hit);
            if (subLines.Count == 0) return null;

            // The sub-lines are appended at the end of Entities rather than at the polyline's old
            // index, so drawing order changes.
            int idx = Entities.IndexOf(hit);
            if (idx >= 0) Entities.RemoveAt(idx);
            Entities.AddRange(subLines);

            CadRenderEntity? nearestSegment = null;
            double nearestSegmentDist = double.MaxValue;
            foreach (var l in subLines)
            {
                double d = Cad2DEngineService.DistancePointToSegment(clickPt, l.StartPoint, l.EndPoint);
                if (d < nearestSegmentDist) { nearestSegmentDist = d; nearestSegment = l; }
            }
            return nearestSegment;
        }
        return null;
    }

    /// <summary>
    /// Returns how many line segments were trimmed. Zero leaves Entities restored to its prior
    /// content.
    /// </summary>
    public int ExecuteCrossingTrim(CadPoint2D cornerA, CadPoint2D cornerB)
    {
        var box = CadBoundingBox2D.FromPoints([cornerA, cornerB]);
        var visible = GetVisibleLayerSet();
        var locked = GetLockedLayerSet();
        // Deep clones are taken before anything changes, so the same list can serve either as the
        // undo entry or as the rollback.
        var beforeSnapshot = Entities.Select(e => e.Clone()).ToList();

        // 1) Explode any boundary polylines intersecting the box to permit line-to-line trimming
        var polylinesToExplode = Entities.Where(e => e.Kind == CadEntityKind.Polyline && visible.Contains(e.LayerName) && !locked.Contains(e.LayerName))
                                         .Where(p => CadBoundingBox2D.FromPoints(p.Vertices).Intersects(box))
                                         .ToList();
        // Polylines whose vertex bounds touch the box are exploded first, so their edges can act
        // as line boundaries and be trimmed as lines. If no trim succeeds, these explosions are
        // undone by the restore below.
        foreach (var polyline in polylinesToExplode)
        {
            var subLines = Cad2DEngineService.ExplodePolylineToLines(polyline);
            if (subLines.Count > 0)
            {
                Entities.Remove(polyline);
                Entities.AddRange(subLines);
            }
        }

        // 2) Collect target lines crossing the selection box
        var candidates = Entities.Where(e => e.Kind == CadEntityKind.Line && visible.Contains(e.LayerName) && !locked.Contains(e.LayerName))
                                 .ToList();

        int trimmedCount = 0;
        CadPoint2D clickPoint = default;

        foreach (var t in candidates)
        {
            // Entities is passed into the trim call and changes during this loop, so any candidate
            // no longer in the list is skipped.
            if (!Entities.Contains(t)) continue;
            if (Cad2DEngineService.TryGetSegmentPointInsideBox(t.StartPoint, t.EndPoint, box, out clickPoint))
            {
                if (Cad2DEngineService.TryTrimLineEntity(t, Entities, visible, clickPoint, out var replacement))
                {
                    // A non-null replacement is added as a new entity. Either way the trim counts
                    // once.
                    if (replacement != null)
                    {
                        Entities.Add(replacement);
                    }
                    trimmedCount++;
                }
            }
        }

        if (trimmedCount > 0)
        {
            // The pre-explosion clone is pushed directly, because taking a snapshot now would
            // capture the edited list. A new edit also clears redo.
            _undoStack.Push(beforeSnapshot);
            _redoStack.Clear();
            TotalEntityCount = Entities.Count;
            StatusMessage = $"걸치기 자르기(TRIM) 완료: {trimmedCount}개 구간 절단됨";
        }
        else
        {
            // Reassigning Entities to the clone list discards the exploded polylines and any
            // partial edits.
            Entities = beforeSnapshot;
            TotalEntityCount = Entities.Count;
            StatusMessage = "걸치기 영역 내에 교차 경계선으로 자를 수 있는 선분이 없습니다.";
        }

        RequestCanvasRedraw?.Invoke();
        return trimmedCount;
    }

    /// <summary>
    /// Follows the same explode, edit, then commit-or-restore sequence as ExecuteCrossingTrim. Here
    /// each success extends a line in place and adds nothing, and the count is of extended lines.
    /// </summary>
    public int ExecuteCrossingExtend(CadPoint2D cornerA, CadPoint2D cornerB)
    {
        var box = CadBoundingBox2D.FromPoints([cornerA, cornerB]);
        var visible = GetVisibleLayerSet();
        var locked = GetLockedLayerSet();
        var beforeSnapshot = Entities.Select(e => e.Clone()).ToList();

        // 1) Explode boundary polylines touching the box
        var polylinesToExplode = Entities.Where(e => e.Kind == CadEntityKind.Polyline && visible.Contains(e.LayerName) && !locked.Contains(e.LayerName))
                                         .Where(p => CadBoundingBox2D.FromPoints(p.Vertices).Intersects(box))
                                         .ToList();
        foreach (var polyline in polylinesToExplode)
        {
            var subLines = Cad2DEngineService.ExplodePolylineToLines(polyline);
            if (subLines.Count > 0)
            {
                Entities.Remove(polyline);
                Entities.AddRange(subLines);
            }
        }

        // 2) Find target lines crossing the box
        var candidates = Entities.Where(e => e.Kind == CadEntityKind.Line && visible.Contains(e.LayerName) && !locked.Contains(e.LayerName))
                                 .ToList();

        int extendedCount = 0;
        CadPoint2D clickPoint = default;

        foreach (var t in candidates)
        {
            if (!Entities.Contains(t)) continue;
            if (Cad2DEngineService.TryGetSegmentPointInsideBox(t.StartPoint, t.EndPoint, box, out clickPoint))
            {
                if (Cad2DEngineService.TryExtendLineEntity(t, Entities, visible, clickPoint))
                {
                    extendedCount++;
                }
            }
        }

        if (extendedCount > 0)
        {
            _undoStack.Push(beforeSnapshot);
            _redoStack.Clear();
            TotalEntityCount = Entities.Count;
            StatusMessage = $"걸치기 연장(EXTEND) 완료: {extendedCount}개 선분 연장됨";
        }
        else
        {
            Entities = beforeSnapshot;
            TotalEntityCount = Entities.Count;
            StatusMessage = "걸치기 영역 내에 전방 경계선으로 연장할 수 있는 선분이 없습니다.";
        }

        RequestCanvasRedraw?.Invoke();
        return extendedCount;
    }

    /// <summary>
    /// Returns true as soon as any entity is selected, whatever the count. Otherwise it hit-tests
    /// visible, unlocked entities within pickRadiusWorld and selects the single hit.
    /// </summary>
    private bool EnsureOrPickSingleSelection(CadPoint2D worldPt, double pickRadiusWorld)
    {
        bool hasSelection = Entities.Any(e => e.IsSelected);
        if (hasSelection) return true;

        var visible = GetVisibleLayerSet();
        var locked = GetLockedLayerSet();
        var hit = Cad2DEngineService.HitTestEntity(Entities, visible, locked, worldPt, pickRadiusWorld);
        if (hit != null)
        {
            hit.IsSelected = true;
            // SelectedEntityCount is set only in this branch, where exactly one entity has just
            // been selected.
            SelectedEntityCount = 1;
            return true;
        }

        StatusMessage = "대상 객체를 먼저 선택하세요.";
        return false;
    }

    private void ApplyRotationToSelected(CadPoint2D pivot, double angleDeg)
    {
        // Degrees become radians for RotateAround; for example, 90 gives π/2.
        double rad = angleDeg * Math.PI / 180.0;
        PushUndoSnapshot();

        var selected = Entities.Where(e => e.IsSelected).ToList();
        foreach (var ent in selected)
        {
            // Each point is rotated by rad about pivot, and the degree angle with a scale of 1.0
            // is passed along to TransformEntityInPlace.
            Cad2DEngineService.TransformEntityInPlace(ent, p => p.RotateAround(pivot, rad), angleDeg, 1.0);
        }

        ClearAllSelections();
        StatusMessage = $"회전 완료: 객체 {selected.Count}개 ({angleDeg:0.00}°)";
        ResetInteractiveStepState();
        ActiveTool = CadActiveTool.Select;
        CommandPromptText = "명령:";
        RequestCanvasRedraw?.Invoke();
    }

    private void ApplyScaleToSelected(CadPoint2D pivot, double scale)
    {
        PushUndoSnapshot();

        var selected = Entities.Where(e => e.IsSelected).ToList();
        foreach (var ent in selected)
        {
            // Each point is scaled about pivot, and a zero angle with the scale factor is passed
            // along to TransformEntityInPlace.
            Cad2DEngineService.TransformEntityInPlace(ent, p => p.ScaleAround(pivot, scale), 0.0, scale);
        }

        // As with rotation, the selection is cleared and the Select tool restored once the
        // transform is applied.
        ClearAllSelections();
        StatusMessage = $"축척 변경 완료: 객체 {selected.Count}개 ({scale:0.###}x)";
        ResetInteractiveStepState();
        ActiveTool = CadActiveTool.Select;
        CommandPromptText = "명령:";
        RequestCanvasRedraw?.Invoke();
    }
}
