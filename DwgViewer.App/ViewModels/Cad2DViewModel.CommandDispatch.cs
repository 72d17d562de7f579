/*
 * Turns typed command aliases, toolbar shortcut strings, and layer and color actions into changes
 * to the view model's tool, prompt, status text, layer collections and entity properties.
 * ActivateToolByName is the central dispatcher: it normalizes an alias, blocks editing commands in
 * read-only viewer mode, switches the active tool or opens a dialog, records a short alias in
 * _lastCommandAlias for repeating, and asks the canvas to redraw. ActivateToolByShortcut and
 * TerminateActiveCommandBySpaceOrEnter send Space, Esc and key names into that same path. The
 * color and layer-standard edits call PushUndoSnapshot before changing anything, so undo can
 * return to the earlier state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.ViewModels
{
    public partial class Cad2DViewModel : ObservableObject
    {
        /// <summary>
        /// Recolors each selected entity with the parsed color, or, when nothing is selected, only
        /// reports the picked color as the drawing color. Parsing never fails: a bad string falls
        /// back to ParseHexToRgb's default triple, so selected entities still receive a color.
        /// </summary>
        private void ApplySelectedColorToHighlightedEntities(string hex)
        {
            var rgb = ParseHexToRgb(hex);
            byte r = rgb.R;
            byte g = rgb.G;
            byte b = rgb.B;

            // The selection is materialized with ToList so that the undo decision, the loop and
            // the status message all use the same snapshot of selected entities.
            var selectedEntities = Entities.Where(e => e.IsSelected).ToList();
            if (selectedEntities.Count > 0)
            {
                // The snapshot is taken only when something will change, so an empty selection
                // adds no empty undo step.
                PushUndoSnapshot(); // 선택 객체 색상 변경 전 스냅샷 저장
                foreach (var ent in selectedEntities)
                {
                    // The by-layer flag is cleared before the RGB channels are written, so each
                    // recolored entity carries its own color values instead of the by-layer state.
                    ent.IsColorByLayer = false;
                    ent.ColorR = r;
                    ent.ColorG = g;
                    ent.ColorB = b;
                }
                StatusMessage = $"선택된 객체 {selectedEntities.Count}개의 색상 변경: {hex}";
                RequestCanvasRedraw?.Invoke();
            }
            else
            {
                StatusMessage = "그리기 색상 선택됨: " + hex;
            }
        }

        /// <summary>
        /// Converts "#RRGGBB", "RRGGBB" or "#AARRGGBB" text to RGB bytes, independent of culture.
        /// Any other shape (null, blank, wrong length, non-hex digits) returns the same fixed
        /// fallback triple, so callers never see an error. Example: " #FF3366 " trims to "FF3366"
        /// and gives (255, 51, 102); "#80FF3366" drops the leading "80" pair and gives the same
        /// result.
        /// </summary>
        public static (byte R, byte G, byte B) ParseHexToRgb(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return (220, 38, 38);
            }

            // TrimStart removes every leading '#', so "##FF3366" is accepted too.
            string hexDigits = hex.Trim().TrimStart('#');
            if (hexDigits.Length == 8) hexDigits = hexDigits.Substring(2); // #AARRGGBB 처리 지원

            // All three pairs must parse. If any pair fails, as in "FF33ZZ", the whole value falls
            // through to the fallback instead of returning a partial color; a 5- or 7-digit string
            // is not padded and also reaches the fallback.
            if (hexDigits.Length == 6 &&
                byte.TryParse(hexDigits.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte r) &&
                byte.TryParse(hexDigits.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte g) &&
                byte.TryParse(hexDigits.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b))
            {
                return (r, g, b);
            }

            return (220, 38, 38);
        }

        [RelayCommand]
        private void ExecuteLayerSearch(string query)
        {
            // An explicit query wins over LayerSearchText; only a null query reads the bound text.
            // Matching below is ordinal, so the uppercased tokens match only uppercase text in
            // SearchIndexText.
            string q = (query ?? LayerSearchText ?? string.Empty).Trim().ToUpperInvariant();
            // Space-separated tokens are combined with AND: "WALL 2F" keeps only layers whose
            // index text contains both "WALL" and "2F", in any order.
            string[] tokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // FilteredLayers is rebuilt from _allLayers on every search and keeps the order of
            // _allLayers.
            FilteredLayers.Clear();
            foreach (var ly in _allLayers)
            {
                // No tokens (an empty or all-space query) matches every layer, which is how
                // clearing the search restores the full list.
                bool isMatch = tokens.Length == 0 || tokens.All(t => ly.SearchIndexText.Contains(t, StringComparison.Ordinal));
                if (isMatch)
                {
                    FilteredLayers.Add(ly);
                }
            }
        }

        [RelayCommand]
        private void ClearLayerSearch()
        {
            // An empty string, not null, is passed, so ExecuteLayerSearch does not fall back to
            // LayerSearchText; the result is the unfiltered list.
            LayerSearchText = string.Empty;
            ExecuteLayerSearch(string.Empty);
        }

        [RelayCommand]
        private void ShowAllLayers()
        {
            // Unhides and thaws every layer, including layers currently filtered out of
            // FilteredLayers; no undo snapshot is pushed.
            foreach (var ly in _allLayers)
            {
                ly.IsVisible = true;
                ly.IsFrozen = false;
            }
            RequestCanvasRedraw?.Invoke();
        }

        [RelayCommand]
        private void HideUnselectedLayers()
        {
            // Layer names of selected entities are collected case-insensitively, so an entity on
            // "wall" keeps layer "WALL" visible.
            var selectedLayerNames = Entities.Where(e => e.IsSelected).Select(e => e.LayerName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // With no selection, the active layer stands in; with neither, the set stays empty and
            // every layer is hidden.
            if (selectedLayerNames.Count == 0 && ActiveLayer != null)
            {
                selectedLayerNames.Add(ActiveLayer.Name);
            }

            foreach (var ly in _allLayers)
            {
                // Only IsVisible is written here; the frozen state is left as it is.
                ly.IsVisible = selectedLayerNames.Contains(ly.Name);
            }
            RequestCanvasRedraw?.Invoke();
        }

        /// <summary>
        /// Replaces the whole layer table with the list returned by
        /// Cad2DEngineService.ApplyCompanyLayerStandard, which is also given Entities. Blocked in
        /// read-only viewer mode, and when there is neither an entity nor a layer to convert.
        /// </summary>
        [RelayCommand]
        private void ApplyCompanyStandardLayers()
        {
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 모드에서는 표준 레이어 변환을 사용할 수 없습니다.";
                return;
            }
            if (Entities.Count == 0 && _allLayers.Count == 0)
            {
                StatusMessage = "적용할 도면 객체가 없습니다.";
                return;
            }

            // The snapshot comes before the engine call and the rebuild below, so undo can return
            // to the original layer table.
            PushUndoSnapshot(); // 변환 전 스냅샷 저장

            // The count is captured now because _allLayers is cleared below; it feeds the
            // before-and-after figures in the history line.
            var originalLayerCount = _allLayers.Count;
            var stdLayers = Cad2DEngineService.ApplyCompanyLayerStandard(_allLayers, Entities);

            // The flag stays true while the collections are refilled and ActiveLayer is
            // reassigned, and the finally block resets it even if a hook or setter throws.
            // SyncPropertyCombosFromSelection runs only after the flag is cleared.
            _isSyncingSelectionProperties = true;
            try
            {
                _allLayers.Clear();
                FilteredLayers.Clear();
                foreach (var ly in stdLayers)
                {
                    // Each new layer gets its property hook before it joins the collections, since
                    // the previous layer objects are dropped from both lists.
                    AttachLayerPropertyHook(ly);
                    _allLayers.Add(ly);
                    FilteredLayers.Add(ly);
                }

                // Prefers a layer named exactly "1" (ordinal, case-sensitive), otherwise the first
                // layer. ActiveLayer becomes null if the engine returned no layers.
                ActiveLayer = _allLayers.FirstOrDefault(l => l.Name == "1") ?? _allLayers.FirstOrDefault();
                // The empty search text matches FilteredLayers, which was just filled with every
                // layer, unfiltered.
                LayerSearchText = string.Empty;
            }
            finally
            {
                _isSyncingSelectionProperties = false;
            }

            SyncPropertyCombosFromSelection();
            AppendCommandHistory($"사내 레이어 표준 적용 완료 (기존 {originalLayerCount}개 층 → 표준 {stdLayers.Count}개 층, Ctrl+Z로 원본 복원 가능)");
            StatusMessage = "사내 레이어 표준(0~8, Defpoints) 및 선종류별(1~4번) 변환이 적용되었습니다. (Ctrl+Z로 복원 가능)";
            RequestCanvasRedraw?.Invoke();
        }

        /// <summary>
        /// Returns the snap modes for the next pick. A one-shot override wins even when snapping is
        /// switched off, and an override of None means no snap at all. Otherwise the enabled
        /// toggles are ORed together: with Endpoint and Midpoint on, the result is Endpoint |
        /// Midpoint.
        /// </summary>
        public CadOsnapMode GetActiveOsnapFlags()
        {
            if (OneShotOsnapOverride.HasValue) return OneShotOsnapOverride.Value;
            if (!IsOsnapEnabled) return CadOsnapMode.None;

            CadOsnapMode combined = CadOsnapMode.None;
            if (OsnapEndpoint) combined |= CadOsnapMode.Endpoint;
            if (OsnapMidpoint) combined |= CadOsnapMode.Midpoint;
            // The single center toggle enables both center kinds at once.
            if (OsnapCenter) combined |= CadOsnapMode.Center | CadOsnapMode.GeometricCenter;
            if (OsnapQuadrant) combined |= CadOsnapMode.Quadrant;
            if (OsnapIntersection) combined |= CadOsnapMode.Intersection;
            if (OsnapPerpendicular) combined |= CadOsnapMode.Perpendicular;
            if (OsnapTangent) combined |= CadOsnapMode.Tangent;
            if (OsnapNode) combined |= CadOsnapMode.Node;
            return combined;
        }

        /// <summary>
        /// Stores a mode that applies to the next click only; the status text names it with the
        /// caller's label. None is stored as an override too, so GetActiveOsnapFlags then reports
        /// no snapping even while snapping is enabled.
        /// </summary>
        public void SetOneShotOsnapOverride(CadOsnapMode mode, string korName)
        {
            OneShotOsnapOverride = mode;
            if (mode == CadOsnapMode.None)
            {
                StatusMessage = "1회 스냅 오버라이드: [없음 (스냅 끄기)] — 다음 한 번의 클릭에만 적용됩니다.";
            }
            else
            {
                StatusMessage = $"1회 스냅 오버라이드: [{korName}] — 다음 한 번의 클릭에만 적용됩니다.";
            }
        }

        public void AppendCommandHistory(string line)
        {
            // Each entry is stamped with local wall-clock time, from hours to seconds.
            CommandHistoryLogs.Add($"[{DateTime.Now:HH:mm:ss}] {line}");
            // Trims from the front, so the log keeps only the newest 80 lines. The loop form also
            // handles a log that is already over the limit.
            while (CommandHistoryLogs.Count > 80)
            {
                CommandHistoryLogs.RemoveAt(0);
            }
        }

        /// <summary>
        /// Main command dispatcher. The alias is trimmed, stripped of leading underscores and
        /// uppercased with the invariant culture, so "_line " and "line" both become "LINE".
        /// Interactive step state is reset first, so switching tools mid-command discards partial
        /// input. Drawing and modify cases store one canonical short alias (LINE becomes "L",
        /// RECTANGLE becomes "REC") in _lastCommandAlias for repeating; select, undo, zoom, print,
        /// file and dialog commands do not, so they are never repeated.
        /// </summary>
        [RelayCommand]
        public void ActivateToolByName(string toolAlias)
        {
            if (string.IsNullOrWhiteSpace(toolAlias))
            {
                // _lastCommandAlias starts as "L" and is only ever set to an alias, so a blank
                // entry always has a command to repeat.
                toolAlias = _lastCommandAlias;
            }

            string cmd = toolAlias.Trim().TrimStart('_').ToUpperInvariant();
            ResetInteractiveStepState();

            if (IsReadOnlyViewerMode)
            {
                // In read-only viewer mode, only the listed view, measure, capture, layer, plot
                // and file commands pass. Anything else, unknown aliases included, drops back to
                // the Select tool with an explanatory status and returns before the switch.
                if (cmd is not ("SELECT" or "ESC" or "CAP" or "DI" or "LA" or "ZE" or "RE" or "DIST" or "CLIP" or
                    "ZOOM" or "PLOT" or "MEASURE" or "CAPTURE" or "PLOTWIN" or "LAYER" or
                    "SPLIT" or "REGEN" or "PRINT" or "MULTISHEET" or "BATCHPLOT" or "V" or "Z" or
                    "LAYERMANAGER" or "DISTANCE" or "OPEN" or "CLOSE" or "DOWNLOAD" or "EXPORTPDF" or "PLOTRESET"))
                {
                    ActiveTool = CadActiveTool.Select;
                    CommandPromptText = "뷰어:";
                    StatusMessage = $"뷰어 전용 모드에서는 '{cmd}' 편집 기능을 사용할 수 없습니다. (거리측정 DI · 캡처 CAP · 인쇄/PDF 변환 가능)";
                    RequestCanvasRedraw?.Invoke();
                    return;
                }
            }

            switch (cmd)
            {
                case "SELECT":
                case "ESC":
                case "V":
                    ActiveTool = CadActiveTool.Select;
                    // Esc and V share the SELECT case; the prompt and status differ only by viewer
                    // mode.
                    CommandPromptText = IsReadOnlyViewerMode ? "뷰어:" : "명령:";
                    StatusMessage = IsReadOnlyViewerMode
                        ? "뷰어 전용 모드 — 휠 줌/팬, 거리측정(DI), 캡처(CAP), 레이어 표시(LA), 인쇄 및 PDF 변환을 사용할 수 있습니다."
                        : "선택 / 이동 모드 — 객체를 클릭·드래그하여 이동하거나, 문자를 더블클릭하여 수정하세요.";
                    break;
                case "LINE":
                case "L":
                    _lastCommandAlias = "L";
                    ActiveTool = CadActiveTool.Line;
                    CommandPromptText = "선(LINE) 첫 번째 점 지정:";
                    StatusMessage = "선 그리기 (L) — 첫 번째 점을 클릭하세요.";
                    break;
                case "PL":
                case "PLINE":
                case "POLYLINE":
                    _lastCommandAlias = "PL";
                    ActiveTool = CadActiveTool.Polyline;
                    CommandPromptText = "폴리라인(PLINE) 시작점 지정 (우클릭/Enter 완료):";
                    StatusMessage = "폴리라인 (PL) — 정점들을 순서대로 클릭 후 우클릭 또는 Enter로 완료하세요.";
                    break;
                case "CIRCLE":
                case "C":
                    _lastCommandAlias = "C";
                    ActiveTool = CadActiveTool.Circle;
                    CommandPromptText = "원(CIRCLE) 중심점 지정:";
                    StatusMessage = "원 그리기 (C) — 중심점을 클릭한 후 반지름 점을 클릭하거나 반지름(mm)을 입력하세요.";
                    break;
                case "ARC":
                case "A":
                    _lastCommandAlias = "A";
                    ActiveTool = CadActiveTool.Arc;
                    CommandPromptText = "호(ARC) 중심점 지정:";
                    StatusMessage = "호 그리기 (A) — 중심점 → 시작점 → 끝점 순서로 클릭하세요.";
                    break;
                case "REC":
                case "RECTANG":
                case "RECTANGLE":
                case "B":
                    _lastCommandAlias = "REC";
                    ActiveTool = CadActiveTool.Rectangle;
                    CommandPromptText = "사각형(RECTANG) 첫 번째 구석점 지정:";
                    StatusMessage = "사각형 / 강조박스 (REC) — 대각선 두 구석점을 클릭하세요.";
                    break;
                case "RC":
                case "CLOUD":
                case "REVCLOUD":
                    _lastCommandAlias = "RC";
                    ActiveTool = CadActiveTool.Revcloud;
                    CommandPromptText = "구름마크(RC) 첫 번째 구석점 지정:";
                    StatusMessage = "구름마크 (RC) — 구름 표시할 영역의 대각선 두 구석점을 클릭하세요.";
                    break;
                case "BH":
                case "HATCH":
                case "H":
                    _lastCommandAlias = "H";
                    // With an existing selection, the hatch is committed from it at once. The
                    // interactive hatch tool starts only if that commit fails or nothing is
                    // selected.
                    if (Entities.Any(e => e.IsSelected))
                    {
                        if (TryCommitHatchFromSelectedEntities())
                        {
                            // On success the tool returns to Select, and the break leaves the
                            // switch before the interactive hatch setup.
                            ActiveTool = CadActiveTool.Select;
                            CommandPromptText = "명령:";
                            break;
                        }
                    }
                    ActiveTool = CadActiveTool.Hatch;
                    CommandPromptText = $"해치(HATCH) 내부 점 클릭 또는 객체 선택 (패턴={HatchPatternName}):";
                    StatusMessage = "해치 (H) — 폐공간 내부의 점을 찍거나 닫힌 객체를 클릭하세요 (완료: Space).";
                    break;
                case "CAP":
                case "CLIP":
                case "CAPTURE":
                    _lastCommandAlias = "CAP";
                    ActiveTool = CadActiveTool.Clip;
                    CommandPromptText = "출력 캡처(CAP) 첫 번째 구석점 지정:";
                    StatusMessage = "캡처 모드 (CAP) — 도면에서 캡처할 영역의 대각선 두 구석점을 클릭하면 출력 화면(흰 배경·플롯 스타일) 상태로 클립보드에 이미지가 복사됩니다.";
                    break;
                case "LA":
                case "LAYER":
                case "LAYERMANAGER":
                    // Dialog commands return instead of breaking, so they skip the final redraw
                    // and leave _lastCommandAlias unchanged.
                    OpenLayerManager();
                    return;
                case "DDIM":
                case "DIMSTYLE":
                case "D":
                    OpenDimStyleManager();
                    return;
                case "SPLIT":
                case "MULTISHEET":
                case "BATCHPLOT":
                    OpenMultiSheetManager();
                    return;
                case "TEXT":
                case "MT":
                case "MTEXT":
                case "DTEXT":
                case "SINGLELINETEXT":
                case "MULTILINETEXT":
                case "T":
                    _lastCommandAlias = "T";
                    ActiveTool = CadActiveTool.MText;
                    CommandPromptText = "문자(TEXT) 삽입 위치 클릭:";
                    StatusMessage = $"문자 입력 (T) — 도면 위 원하는 위치를 클릭하면 바로 문자를 입력할 수 있습니다 (높이: {DefaultTextHeightMm:0.#}mm).";
                    break;

                // ===== 치수 세트 =====
                case "DLI":
                case "DIM":
                case "DIMLINEAR":
                case "LINEAR":
                    _lastCommandAlias = "DLI";
                    ActiveTool = CadActiveTool.DimLinear;
                    CommandPromptText = "선형치수(DLI) 첫 번째 보조선 원점 지정:";
                    StatusMessage = "선형 치수 (DLI) — 측정할 두 기준점과 치수선 배치 위치를 클릭하세요 (마우스 위치에 따라 수평/수직 자동 전환).";
                    break;
                case "DAL":
                case "DIMALIGNED":
                case "ALIGNED":
                    _lastCommandAlias = "DAL";
                    ActiveTool = CadActiveTool.DimAligned;
                    CommandPromptText = "정렬치수(DAL) 첫 번째 보조선 원점 지정:";
                    StatusMessage = "정렬 치수 (DAL) — 경사 거리의 두 기준점과 치수선 위치를 클릭하세요.";
                    break;
                case "DAN":
                case "DIMANG":
                case "DIMANGULAR":
                case "ANGULAR":
                    _lastCommandAlias = "DAN";
                    ActiveTool = CadActiveTool.DimAngular;
                    CommandPromptText = "각도치수(DAN) 첫 번째 선 선택:";
                    StatusMessage = "각도 치수 (DAN) — 각도를 측정할 첫 번째 직선과 두 번째 직선을 클릭한 후 치수 호 위치를 지정하세요.";
                    break;
                case "DRA":
                case "DIMRAD":
                case "DIMRADIUS":
                case "RADIAL":
                    _lastCommandAlias = "DRA";
                    ActiveTool = CadActiveTool.DimRadius;
                    CommandPromptText = "반지름치수(DRA) 호 또는 원 선택:";
                    StatusMessage = "반지름 치수 (DRA) — 원(Circle) 또는 호(Arc)를 클릭한 후 치수선 배치 위치를 지정하세요.";
                    break;
                case "DDI":
                case "DIMDIA":
                case "DIMDIAMETER":
                case "DIAMETER":
                    _lastCommandAlias = "DDI";
                    ActiveTool = CadActiveTool.DimDiameter;
                    CommandPromptText = "지름치수(DDI) 호 또는 원 선택:";
                    StatusMessage = "지름 치수 (DDI) — 원(Circle) 또는 호(Arc)를 클릭한 후 치수선 배치 위치를 지정하세요.";
                    break;

                case "DI":
                case "DIST":
                case "MEASURE":
                case "DISTANCE":
                    _lastCommandAlias = "DI";
                    ActiveTool = CadActiveTool.Measure;
                    CommandPromptText = "거리측정(DI) 첫 번째 점 지정:";
                    StatusMessage = "거리 측정 (DI) — 거리를 잴 두 점을 클릭하세요 (도면을 변경하지 않고 측정값만 표시합니다).";
                    break;
                case "DEL":
                case "E":
                case "ERASE":
                    _lastCommandAlias = "E";
                    // Modify tools with a selection phase hand the tool, its label and the prompt
                    // for the next step to StartModifyToolWithSelectionPhase.
                    StartModifyToolWithSelectionPhase(CadActiveTool.Erase, "지우기(ERASE)", "지우기(ERASE) 완료");
                    break;
                case "X":
                case "EXPLODE":
                    _lastCommandAlias = "X";
                    // Explode acts at once on an existing selection and ends in Select; without a
                    // selection, it starts the selection phase first.
                    if (Entities.Any(e => e.IsSelected))
                    {
                        ExplodeSelectedEntities();
                        ActiveTool = CadActiveTool.Select;
                        CommandPromptText = "명령:";
                    }
                    else
                    {
                        StartModifyToolWithSelectionPhase(CadActiveTool.Explode, "분해(EXPLODE)", "분해(EXPLODE) 완료");
                    }
                    break;
                case "AR":
                case "ARRAY":
                    _lastCommandAlias = "AR";
                    // Array opens its dialog directly for an existing selection; otherwise it
                    // collects objects first.
                    if (Entities.Any(e => e.IsSelected))
                    {
                        OpenArrayDialogForSelection();
                    }
                    else
                    {
                        StartModifyToolWithSelectionPhase(CadActiveTool.Array, "배열(ARRAY)", "배열(ARRAY) 설정");
                    }
                    break;
                case "M":
                case "MOVE":
                    _lastCommandAlias = "M";
                    StartModifyToolWithSelectionPhase(CadActiveTool.Move, "이동(MOVE)", "이동(MOVE) 기준점 지정:");
                    break;
                case "CO":
                case "COPY":
                case "CP":
                    _lastCommandAlias = "CO";
                    StartModifyToolWithSelectionPhase(CadActiveTool.Copy, "복사(COPY)", "복사(COPY) 기준점 지정:");
                    break;
                case "RO":
                case "ROTATE":
                    _lastCommandAlias = "RO";
                    StartModifyToolWithSelectionPhase(CadActiveTool.Rotate, "회전(ROTATE)", "회전(ROTATE) 기준점 지정:");
                    break;
                case "SC":
                case "SCALE":
                    _lastCommandAlias = "SC";
                    StartModifyToolWithSelectionPhase(CadActiveTool.Scale, "축척(SCALE)", "축척(SCALE) 기준점 지정:");
                    break;
                case "S":
                case "STRETCH":
                    _lastCommandAlias = "S";
                    StartModifyToolWithSelectionPhase(CadActiveTool.Stretch, "신축(STRETCH)", "신축(STRETCH) 기준점 지정:");
                    break;
                case "O":
                case "OFFSET":
                    _lastCommandAlias = "O";
                    // Offset, trim, extend, fillet and chamfer pick their own objects by clicking,
                    // so any earlier selection is cleared first.
                    ClearAllSelections();
                    ActiveTool = CadActiveTool.Offset;
                    // The prompt shows the current distance with at most two decimals, for example
                    // 12.5 gives "12.5" and 3 gives "3".
                    CommandPromptText = $"간격띄우기(OFFSET) 객체 선택 (간격={OffsetDistanceMm:0.##}mm):";
                    StatusMessage = $"간격띄우기 (O) — 현재 간격 {OffsetDistanceMm:0.##}mm. 간격 값을 입력하거나 객체를 클릭한 뒤 방향을 클릭하세요.";
                    break;
                case "MI":
                case "MIRROR":
                    _lastCommandAlias = "MI";
                    StartModifyToolWithSelectionPhase(CadActiveTool.Mirror, "대칭(MIRROR)", "대칭(MIRROR) 기준선 첫 번째 점 지정:");
                    break;
                case "TR":
                case "TRIM":
                    _lastCommandAlias = "TR";
                    ClearAllSelections();
                    ActiveTool = CadActiveTool.Trim;
                    CommandPromptText = "자르기(TRIM) 자를 객체 선택 또는 걸치기 창 지정:";
                    StatusMessage = "자르기 (TR) — 잘라낼 선분을 직접 클릭하거나, 빈 공간을 클릭하여 걸치기(Crossing) 박스로 여러 선분을 한 번에 자르세요.";
                    break;
                case "EX":
                case "EXTEND":
                case "EXTENDLINE":
                    _lastCommandAlias = "EX";
                    ClearAllSelections();
                    ActiveTool = CadActiveTool.Extend;
                    CommandPromptText = "연장(EXTEND) 연장할 객체 선택 또는 걸치기 창 지정:";
                    StatusMessage = "연장 (EX) — 연장할 선분 끝부분을 직접 클릭하거나, 빈 공간을 클릭하여 걸치기(Crossing) 박스로 여러 선분을 한 번에 연장하세요.";
                    break;
                case "F":
                case "FILLET":
                case "FILLETLINE":
                    _lastCommandAlias = "F";
                    ClearAllSelections();
                    ActiveTool = CadActiveTool.Fillet;
                    CommandPromptText = $"라운드(FILLET) 첫 번째 선 선택 또는 반지름 입력 (R={FilletRadiusMm:0.##}mm):";
                    StatusMessage = $"라운드 (F) — 현재 반지름 R={FilletRadiusMm:0.##}mm. 반지름 숫자를 입력하거나 교차하는 두 직선(또는 폴리라인)을 차례대로 클릭하세요.";
                    break;
                case "CHA":
                case "CHAMFER":
                case "CHAMFERLINE":
                    _lastCommandAlias = "CHA";
                    ClearAllSelections();
                    ActiveTool = CadActiveTool.Chamfer;
                    CommandPromptText = $"모따기(CHAMFER) 첫 번째 선 선택 또는 거리 입력 (C={ChamferDistanceMm:0.##}mm):";
                    StatusMessage = $"모따기 (CHA) — 현재 모따기 거리 C={ChamferDistanceMm:0.##}mm. 거리 숫자를 입력하거나 교차하는 두 직선(또는 폴리라인)을 차례대로 클릭하세요.";
                    break;
                case "UNDO":
                case "U":
                    // Undo and redo run immediately and never become the repeat command.
                    UndoLastAction();
                    break;
                case "REDO":
                case "Y":
                    RedoLastAction();
                    break;
                case "RE":
                case "ZE":
                case "ZOOM":
                case "REGEN":
                case "Z":
                    // All these view aliases only request zoom to extents through the callback.
                    // The status text is set even when no handler is attached.
                    RequestZoomExtents?.Invoke();
                    StatusMessage = "전체 도면 범위로 화면을 맞췄습니다.";
                    break;
                case "PRINT":
                case "PLOT":
                    RequestDirectPrintDialog?.Invoke();
                    break;
                case "PLOTWIN":
                    ActiveTool = CadActiveTool.PlotWindow;
                    CommandPromptText = "인쇄 윈도우 첫 번째 구석점 지정:";
                    StatusMessage = "출력할 영역의 첫 번째 구석점과 반대편 구석점을 차례대로 클릭하세요.";
                    break;
                case "PLOTRESET":
                    ResetPlotAreaToExtents();
                    break;
                case "EXPORTPDF":
                    // These export and file commands delegate to the generated relay commands,
                    // with no parameter.
                    ExportPlotPdfCommand.Execute(null);
                    break;
                case "OPEN":
                    OpenLocalCadFileCommand.Execute(null);
                    break;
                case "CLOSE":
                    CloseDocumentTab(ActiveDocumentTab);
                    break;
                case "DOWNLOAD":
                    DownloadOriginalCadFileCommand.Execute(null);
                    break;
                default:
                    // An unknown alias only sets a status listing the supported short aliases; the
                    // tool is left as it was after the step reset.
                    StatusMessage = $"알 수 없는 명령: '{cmd}' (지원: L, PL, C, A, REC, RC, H, AR, CAP, LA, D, T, DLI, DAL, DAN, DRA, DDI, DI, E, X, M, CO, RO, SC, S, O, MI, TR, EX, F, CHA, Z)";
                    break;
            }

            // Every case that breaks ends here with a single redraw request; cases that returned
            // earlier do not reach it.
            RequestCanvasRedraw?.Invoke();
        }

        /// <summary>
        /// Toolbar buttons named after a key or alias (SPACE, ESC, DEL, CTRL+Z/S/P, L, C, M, ...) do
        /// what that key does in Window_PreviewKeyDown; plain aliases go to ActivateToolByName.
        /// </summary>
        [RelayCommand]
        public void ActivateToolByShortcut(string? shortcut)
        {
            // The key name is trimmed and uppercased, so "ctrl+z" also matches. A null shortcut
            // becomes an empty string and, through the default branch, repeats the last command in
            // ActivateToolByName.
            switch ((shortcut ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "ESC":
                    CancelCurrentCommandAndSelection();
                    break;
                case "SPACE":
                    // As Space on an empty command line: confirm the selection, end the tool, or
                    // repeat the last command.
                    if (IsSelectingObjectsForModify && ConfirmModifySelectionAndProceed()) break;
                    // A true result from ConfirmModifySelectionAndProceed ends the Space handling.
                    // A false one falls through to ending the active tool or, when no tool is
                    // active, repeating _lastCommandAlias.
                    if (ActiveTool != CadActiveTool.None) TerminateActiveCommandBySpaceOrEnter();
                    else ActivateToolByName(_lastCommandAlias);
                    break;
                case "DEL":
                    // DEL erases the current selection directly, instead of starting the ERASE
                    // selection phase that the DEL alias starts in ActivateToolByName.
                    EraseSelectedEntities();
                    break;
                case "CTRL+Z":
                    UndoLastAction();
                    break;
                case "CTRL+S":
                    SaveCadFileCommand.Execute(null);
                    break;
                case "CTRL+P":
                    PrintDrawingDirect();
                    break;
                default:
                    // The original string is passed on unchanged, because ActivateToolByName does
                    // its own normalizing.
                    ActivateToolByName(shortcut ?? string.Empty);
                    break;
            }
        }

        /// <summary>
        /// Finishes the current tool as Space or Enter would. A polyline with at least two vertices
        /// is committed and the method returns there, leaving the follow-up state to
        /// CommitActivePolyline; with fewer points, the polyline is dropped by the reset below. A
        /// hatch tool with a selection tries one commit, and its result is ignored. Every other
        /// path resets step state, returns to Select and reports the finished tool by its enum
        /// name, such as "Line".
        /// </summary>
        public void TerminateActiveCommandBySpaceOrEnter()
        {
            if (ActiveTool == CadActiveTool.Polyline && ActivePolylinePoints.Count >= 2)
            {
                CommitActivePolyline(false);
                return;
            }

            if (ActiveTool == CadActiveTool.Hatch)
            {
                if (Entities.Any(e => e.IsSelected))
                {
                    TryCommitHatchFromSelectedEntities();
                }
            }

            // The name is read before ActiveTool changes; otherwise the message would always name
            // Select.
            string finishedToolName = ActiveTool.ToString();
            ResetInteractiveStepState();
            ActiveTool = CadActiveTool.Select;
            CommandPromptText = "명령:";
            StatusMessage = $"{finishedToolName} 명령 완료.";
            RequestCanvasRedraw?.Invoke();
        }
    }
}
