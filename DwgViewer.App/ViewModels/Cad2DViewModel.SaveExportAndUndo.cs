/*
 * Implements the 2D view model's commands for saving, exporting, setting the plot area and
 * undo/redo, and runs the step that confirms a selection for the modify tools. Saving and PDF
 * export ask the user for a local path through UiFileDialogHelper and pass the in-memory Entities
 * and layers to the engine. They then report through StatusMessage, a message box and the Electron
 * IPC notifier, with IsBusy held true while the engine call runs. Modify tools first open a
 * selection phase, and ConfirmModifySelectionAndProceed then either finishes the command or moves
 * it on to point picking. Undo and redo swap whole cloned snapshots of entities and layers between
 * paired stacks.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using DwgViewer.App.Common;

namespace DwgViewer.App.ViewModels
{
    /// <summary>
    /// LibreCAD(QCAD) 스타일 2D CAD 뷰어 및 편집 제어 ViewModel
    /// MVVM CommunityToolkit.Mvvm 사용
    /// </summary>
    public partial class Cad2DViewModel : ObservableObject
    {
        /// <summary>
        /// Copies the opened drawing file from disk, not the in-memory edits, to a local place the
        /// user picks; the suggested name is the file name without its extension.
        /// </summary>
        [RelayCommand]
        private async Task DownloadOriginalCadFileAsync()
        {
            // An empty path or a file that no longer exists on disk shows an information box and
            // stops before any dialog opens.
            if (string.IsNullOrWhiteSpace(CurrentFilePath) || !System.IO.File.Exists(CurrentFilePath))
            {
                MessageBox.Show("현재 열린 원본 도면 파일이 없습니다.", "다운로드 안내", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string localPath = await UiFileDialogHelper.DownloadSingleFileToLocalAsync(CurrentFilePath, System.IO.Path.GetFileNameWithoutExtension(CurrentFilePath));
            // An empty or whitespace result means the copy was cancelled or gave no path, so
            // nothing is reported.
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                StatusMessage = "원본 도면 로컬 다운로드 완료: " + localPath;
                MessageBox.Show($"원본 도면 파일이 로컬 PC로 복사되었습니다:\n{localPath}", "다운로드 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Writes the edited Entities and _allLayers to a new path the user picks; the opened path
        /// goes both to the prompt and to the engine.
        /// </summary>
        [RelayCommand]
        private async Task SaveLocalCadCopyAsync()
        {
            // Read-only viewer mode stops the command before the save dialog appears.
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 전용 모드에서는 도면을 저장할 수 없습니다.";
                return;
            }

            // With no opened file the suggested name starts from "Drawing"; with plan.dwg open it
            // starts from "plan".
            string baseName = !string.IsNullOrWhiteSpace(CurrentFilePath)
                ? System.IO.Path.GetFileNameWithoutExtension(CurrentFilePath)
                : "Drawing";

            // 쓰기 가능한 로컬 폴더(다운로드/문서/바탕화면)만 저장 대상으로 허용
            string localPath = UiFileDialogHelper.PromptSafeLocalSavePath(
                defaultFileName: $"{baseName}_편집본.dwg",
                filter: "AutoCAD DWG 도면 (*.dwg)|*.dwg|AutoCAD DXF 도면 (*.dxf)|*.dxf",
                title: "편집된 2D 도면을 로컬 PC에 다른 이름으로 저장 (원본 보존)",
                openedSourcePath: CurrentFilePath);

            // An empty path means the dialog was cancelled, and nothing is written.
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                try
                {
                    // IsBusy is set before the await and cleared in finally, so it drops on
                    // success and on failure.
                    IsBusy = true;
                    StatusMessage = $"로컬 PC에 도면 저장 중: {localPath}...";

                    // 순수 로컬 파일시스템 쓰기 저장 (서버 전송 REST API 없음)
                    await _engine.SaveToLocalCadFileAsync(localPath, CurrentFilePath, _allLayers, Entities);

                    // The IPC format label depends only on the chosen extension, compared without
                    // case: ".DXF" gives DXF_AC1015, and any other extension, .dwg included, gives
                    // DWG_AC1015.
                    string formatStr = System.IO.Path.GetExtension(localPath).Equals(".dxf", StringComparison.OrdinalIgnoreCase)
                        ? "DXF_AC1015" 
                        : "DWG_AC1015";
                    // The saved-file event is sent only after the engine call returns without
                    // throwing.
                    Cli.ElectronIpcNotifier.EmitFileSaved(localPath, formatStr);

                    StatusMessage = $"로컬 PC 저장 완료: {localPath}";
                    MessageBox.Show($"편집된 도면이 로컬 PC에 저장되었습니다:\n{localPath}\n\n(원본 도면 파일은 변경되지 않았습니다.)", "다른이름 저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // A failure is logged with the target path, sent over IPC and shown to the
                    // user; it is not rethrown, so the command ends normally.
                    Engine.Common.AppLogger.LogError("2D 도면 다른이름 저장 실패", ex, "Cad2D", localPath);
                    Cli.ElectronIpcNotifier.EmitError($"다른이름 저장 실패: {ex.Message}", localPath);
                    MessageBox.Show($"저장 중 오류가 발생했습니다:\n{ex.Message}", "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Switches to the PLOTWIN tool by name; this command sets no plot bounds itself.
        /// </summary>
        [RelayCommand]
        private void PickPlotWindowArea()
        {
            ActivateToolByName("PLOTWIN");
        }

        [RelayCommand]
        private void ResetPlotAreaToExtents()
        {
            // Clearing both the custom window and its flag makes ExportPlotPdfAsync fall back to a
            // single sheet region or to the effective extents.
            CustomPlotWindowBounds = null;
            UsePlotWindowArea = false;
            var ext = GetEffectiveExtents();
            // The size is shown with one decimal place, so extents of 420 by 297 appear as 420.0 ×
            // 297.0.
            PlotAreaSummaryText = $"\uC804\uCCB4 \uB3C4\uBA74 ({ext.Width:0.0} × {ext.Height:0.0} mm)";
            StatusMessage = "인쇄 범위가 전체 도면 영역으로 초기화되었습니다.";
            // A redraw is requested so the canvas shows the reset plot area.
            RequestCanvasRedraw?.Invoke();
        }

        /// <summary>
        /// Chooses between two export paths: several detected sheet regions become a multi-page
        /// PDF, and anything else becomes one page from the custom window, the only sheet region or
        /// the effective extents.
        /// </summary>
        [RelayCommand]
        public async Task ExportPlotPdfAsync()
        {
            // An empty drawing stops the export before any save dialog opens.
            if (Entities.Count == 0)
            {
                MessageBox.Show("변환할 도면 엔티티가 없습니다.", "PDF 변환 안내", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested PDF name falls back to "Drawing" in the same way as the DWG save.
            string baseName = !string.IsNullOrWhiteSpace(CurrentFilePath)
                ? System.IO.Path.GetFileNameWithoutExtension(CurrentFilePath)
                : "Drawing";

            // 쓰기 가능한 로컬 폴더(다운로드/문서/바탕화면)만 저장 대상으로 허용
            string localPdfPath = UiFileDialogHelper.PromptSafeLocalSavePath(
                defaultFileName: $"{baseName}.pdf",
                filter: "PDF 도면 문서 (*.pdf)|*.pdf",
                title: "2D CAD 도면을 PDF 파일로 변환 저장",
                openedSourcePath: CurrentFilePath);

            // A cancelled dialog returns an empty path, and no PDF is produced.
            if (!string.IsNullOrWhiteSpace(localPdfPath))
            {
                try
                {
                    // IsBusy is cleared in finally, which also runs after the early return on the
                    // multi-sheet path.
                    IsBusy = true;

                    // 블록 시트 타이틀 블록 영역(A1~A4 부속 테두리·제목란 등)이 감지된 경우:
                    // 사용자가 특정 시트(BlockSheetRegions.A1/A2 등)를 선택했으면 선택된 시트만, 선택이 없으면 감지된 전체 시트를
                    // 별개의 다중 페이지 PDF 파일로 병합 출력하여 A1/A2/A3/A4 규격이 중복되지 않도록 합니다.
                    if (!UsePlotWindowArea && BlockSheetRegions.Count > 1)
                    {
                        // 변환 직전 실제 렌더링 캔버스의 도면 엔티티와 시트 영역을 동기화
                        Cad2DEngineService.RefreshSheetRegionsFromLiveEntities(BlockSheetRegions, Entities, CurrentFilePath);

                        // Selected sheets with valid bounds win. For example, three valid sheets
                        // with one selected give a one-page PDF, while no selection and two valid
                        // sheets give two pages.
                        var targetSheets = BlockSheetRegions.Where(s => s.IsSelected && s.Bounds.IsValid).ToList();
                        if (targetSheets.Count == 0)
                        {
                            targetSheets = BlockSheetRegions.Where(s => s.Bounds.IsValid).ToList();
                        }

                        // A single target sheet is plotted by the same call, as a one-page PDF
                        // of that sheet; only when no sheet is valid does control fall through to
                        // the single-page path below.
                        if (targetSheets.Count > 0)
                        {
                            // The status and IPC page count both equal targetSheets.Count, one
                            // page for each sheet passed in.
                            await _engine.ExportSheetRegionsToMultiPagePdfAsync(
                                localPdfPath,
                                CurrentFilePath,
                                Entities,
                                GetVisibleLayerSet(),
                                targetSheets,
                                UseMonochromeCtb,
                                IsLineWeightEnabled,
                                IsPlotA3Paper,
                                SelectedPlotStyleFileName);

                            Cli.ElectronIpcNotifier.EmitPdfExported(CurrentFilePath, localPdfPath, targetSheets.Count);
                            StatusMessage = $"다중 시트 PDF 변환 완료 ({targetSheets.Count}페이지, {SelectedPlotStyleFileName}): {localPdfPath}";
                            MessageBox.Show($"감지된 {targetSheets.Count}개 도면 시트가 다중 페이지 PDF({SelectedPlotStyleFileName})로 변환 저장되었습니다:\n{localPdfPath}",
                                "PDF 변환 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                            // The return skips the single-page export below.
                            return;
                        }
                    }

                    // 그 외 (단일 시트 도면, Plot Window 영역 변환 등)는 현재 지정된 영역을 변환
                    var extents = GetEffectiveExtents();
                    // Priority order is the custom window (only when UsePlotWindowArea is on and
                    // bounds exist), then the single valid sheet region, then the extents. A run
                    // that reaches here with several sheets, none valid, falls to the extents.
                    var plotBox = UsePlotWindowArea && CustomPlotWindowBounds.HasValue
                        ? CustomPlotWindowBounds.Value
                        : (BlockSheetRegions.Count == 1 && BlockSheetRegions[0].Bounds.IsValid
                            ? BlockSheetRegions[0].Bounds
                            : extents);

                    // A square box counts as landscape because the test is width >= height; a 297
                    // by 420 box is plotted in portrait.
                    bool isLandscapePlot = (plotBox.Width >= plotBox.Height);
                    string orientLabel = isLandscapePlot ? "가로" : "세로";

                    // The two literal arguments are the same for every single-page export; only
                    // the box, orientation and style options change.
                    await _engine.ExportPlotToLocalPdfAsync(
                        localPdfPath,
                        CurrentFilePath,
                        Entities,
                        GetVisibleLayerSet(),
                        plotBox,
                        UseMonochromeCtb,
                        IsLineWeightEnabled,
                        IsPlotA3Paper,
                        isLandscapePlot,
                        100.0,
                        true,
                        SelectedPlotStyleFileName);

                    // The single-page path always reports a page count of 1.
                    Cli.ElectronIpcNotifier.EmitPdfExported(CurrentFilePath, localPdfPath, 1);
                    StatusMessage = $"PDF 변환 완료 ({orientLabel}, {SelectedPlotStyleFileName}): {localPdfPath}";
                    MessageBox.Show($"현재 도면 영역({plotBox.Width:0.0} × {plotBox.Height:0.0} mm, {orientLabel} · {SelectedPlotStyleFileName})이 PDF 파일로 변환 저장되었습니다:\n{localPdfPath}",
                        "PDF 변환 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Errors from either export path are handled here in the same way as save
                    // errors.
                    Engine.Common.AppLogger.LogError("PDF 플롯 변환 실패", ex, "Cad2D", localPdfPath);
                    Cli.ElectronIpcNotifier.EmitError($"PDF 변환 실패: {ex.Message}", localPdfPath);
                    MessageBox.Show($"PDF 변환 중 오류가 발생했습니다:\n{ex.Message}", "PDF 변환 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Printing depends entirely on whatever handler is attached to RequestDirectPrintDialog;
        /// with none attached, nothing happens.
        /// </summary>
        [RelayCommand]
        private void PrintDrawingDirect()
        {
            // 사용자들이 프린터 설정을 직접 할 수 있고 인쇄물 등록(미리보기)이 가능하도록, 보편적이고 안정적인 WPF 시스템 인쇄 대화상자 호출
            RequestDirectPrintDialog?.Invoke();
        }

        /// <summary>
        /// Clears the flag on every entity, sets the count to zero and then refreshes the property
        /// combos so they stop showing values from the old selection.
        /// </summary>
        public void ClearAllSelections()
        {
            foreach (var e in Entities)
            {
                e.IsSelected = false;
            }
            SelectedEntityCount = 0;
            SyncPropertyCombosFromSelection();
        }

        /// <summary>
        /// Prepares a modify tool and opens its selection phase; ConfirmModifySelectionAndProceed
        /// later decides what follows once the user confirms.
        /// </summary>
        private void StartModifyToolWithSelectionPhase(CadActiveTool tool, string korTitle, string basePointPrompt)
        {
            // Read-only mode returns before any selection or tool state changes.
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 전용 모드에서는 수정 명령을 사용할 수 없습니다.";
                return;
            }

            // Any selection made before the command is dropped, along with earlier stretch
            // crossing boxes, so only objects picked during this phase count.
            ClearAllSelections();
            StretchCrossingBoxes.Clear();
            ActiveTool = tool;
            // AutoCAD는 명령 실행 전 선택(명사-동사)을 기본으로 하나, 
            // LibreCAD 스타일의 동사-명사 선택이나 객체 선택을 여러 번 할 수 있도록 선택 단계를 열어둡니다.
            IsSelectingObjectsForModify = true;
            // The step index and both step points are reset so no point from an earlier command
            // carries over.
            ToolStep = 0;
            StepPoint1 = null;
            StepPoint2 = null;

            // Only Stretch asks for a right-to-left crossing window; every other tool uses the
            // general selection prompt.
            if (tool == CadActiveTool.Stretch)
            {
                CommandPromptText = $"{korTitle} 걸치기 창(우→좌)으로 객체 선택 후 Enter·우클릭:";
                StatusMessage = $"{korTitle} — 우측에서 좌측으로 걸치기 창(Crossing Window)을 지정하여 신축할 정점/객체를 선택한 뒤 Enter/Space/우클릭으로 확정하세요.";
            }
            else
            {
                CommandPromptText = $"{korTitle} 객체 선택 (선택 후 Space·우클릭 확정):";
                StatusMessage = $"{korTitle} — 대상 객체를 선택한 뒤 Space/Enter/우클릭으로 확정하세요 (취소: Space/ESC).";
            }
        }

        /// <summary>
        /// Returns false only when no selection phase is open, so the caller can treat the key some
        /// other way; every other path returns true.
        /// </summary>
        public bool ConfirmModifySelectionAndProceed()
        {
            if (!IsSelectingObjectsForModify) return false;

            // The count covers every selected entity, including those on locked layers.
            int count = Entities.Count(e => e.IsSelected);
            // Erase removes through EraseSelectedEntities, which skips locked-layer entities, so
            // fewer than count may be removed; the command ends either way.
            if (ActiveTool == CadActiveTool.Erase)
            {
                if (count > 0)
                {
                    EraseSelectedEntities();
                }
                else
                {
                    StatusMessage = "지우기 종료.";
                }
                ResetInteractiveStepState();
                ActiveTool = CadActiveTool.None;
                CommandPromptText = "명령:";
                RequestCanvasRedraw?.Invoke();
                return true;
            }

            // Explode finishes the command at once, like Erase.
            if (ActiveTool == CadActiveTool.Explode)
            {
                if (count > 0)
                {
                    // 명사-동사 방식: 객체를 선택한 뒤 EXPLODE 명령을 실행해 선택 객체를 개별 객체로 분해
                    ExplodeSelectedEntities();
                }
                else
                {
                    StatusMessage = "분해 종료.";
                }
                ResetInteractiveStepState();
                ActiveTool = CadActiveTool.None;
                CommandPromptText = "명령:";
                RequestCanvasRedraw?.Invoke();
                return true;
            }

            // Hatch also finishes at once. Its selection is cleared only when something was
            // selected, because an empty selection has nothing to clear.
            if (ActiveTool == CadActiveTool.Hatch)
            {
                if (count > 0)
                {
                    TryCommitHatchFromSelectedEntities();
                    // 형상을 구성한 도면 객체는 AutoCAD처럼 삭제하지 않고 모두 유지하되, 명령 완료 시 이중 음영을 피하기 위해 선택 상태는 해제합니다.
                    ClearAllSelections();
                }
                else
                {
                    StatusMessage = "해치 종료.";
                }
                ResetInteractiveStepState();
                ActiveTool = CadActiveTool.None;
                CommandPromptText = "명령:";
                RequestCanvasRedraw?.Invoke();
                return true;
            }

            // Array keeps ActiveTool and the selection and only closes the selection phase, so the
            // dialog works on the selected objects. With nothing selected it ends like the other
            // tools.
            if (ActiveTool == CadActiveTool.Array)
            {
                if (count > 0)
                {
                    // 선택을 마치면 선택 단계를 종료하고 배열 팝업을 엽니다.
                    IsSelectingObjectsForModify = false;
                    OpenArrayDialogForSelection();
                }
                else
                {
                    StatusMessage = "배열 종료.";
                    ResetInteractiveStepState();
                    ActiveTool = CadActiveTool.None;
                    CommandPromptText = "명령:";
                }
                RequestCanvasRedraw?.Invoke();
                return true;
            }

            // 아무것도 선택하지 않고 스페이스바/엔터만 눌렀다면 모든 명령 즉시 중단 및 취소
            if (count == 0)
            {
                // The remaining tools cancel entirely when confirmed with no selection.
                TerminateActiveCommandBySpaceOrEnter();
                return true;
            }

            // 객체가 선택된 상태에서 스페이스바/엔터가 입력되면 선택된 객체 유지하며 다음 좌표 입력 단계로 진입
            IsSelectingObjectsForModify = false;
            // From here the tool collects points; the selection stays set so the later steps act
            // on it.
            ToolStep = 0;
            StepPoint1 = null;

            // Only Move, Copy, Rotate, Scale, Stretch and Mirror get new prompts; any other tool
            // reaching here keeps its earlier prompt and status.
            switch (ActiveTool)
            {
                case CadActiveTool.Move:
                    CommandPromptText = "이동(MOVE) 기준점 지정:";
                    StatusMessage = $"이동 (M) — 객체 {count}개 선택 확정. 기준점을 지정하세요.";
                    break;
                case CadActiveTool.Copy:
                    CommandPromptText = "복사(COPY) 기준점 지정:";
                    StatusMessage = $"복사 (CO) — 객체 {count}개 선택 확정. 기준점을 지정하세요.";
                    break;
                case CadActiveTool.Rotate:
                    CommandPromptText = "회전(ROTATE) 기준점 지정:";
                    StatusMessage = $"회전 (RO) — 객체 {count}개 선택 확정. 회전 기준점을 지정하세요.";
                    break;
                case CadActiveTool.Scale:
                    CommandPromptText = "축척(SCALE) 기준점 지정:";
                    StatusMessage = $"축척 (SC) — 객체 {count}개 선택 확정. 축척 기준점을 지정하세요.";
                    break;
                case CadActiveTool.Stretch:
                    CommandPromptText = "신축(STRETCH) 기준점 지정:";
                    StatusMessage = $"신축 (S) — 객체 {count}개 선택 확정. 기준점을 지정하세요.";
                    break;
                case CadActiveTool.Mirror:
                    CommandPromptText = "대칭(MIRROR) 대칭선 첫 번째 점 지정:";
                    StatusMessage = $"대칭 (MI) — 객체 {count}개 선택 확정. 대칭선 첫 번째 점을 지정하세요.";
                    break;
            }

            RequestCanvasRedraw?.Invoke();
            return true;
        }

        /// <summary>
        /// Must run before Entities or layers change. It pushes the Clone() of every entity and
        /// layer onto paired stacks, and clearing redo means any new edit discards the redo
        /// history.
        /// </summary>
        public void PushUndoSnapshot()
        {
            var snapshot = Entities.Select(e => e.Clone()).ToList();
            _undoStack.Push(snapshot);
            var layerSnapshot = _allLayers.Select(l => l.Clone()).ToList();
            _undoLayerStack.Push(layerSnapshot);
            _redoStack.Clear();
            _redoLayerStack.Clear();
        }

        /// <summary>
        /// Puts the snapshot's own layer objects into both layer lists, attaches the property hook
        /// to each and picks the active layer again by name.
        /// </summary>
        private void RestoreLayerSnapshot(List<CadLayerItem> layerSnapshot)
        {
            // The name is read before the lists are cleared because ActiveLayer will point to a
            // new object. An active "Walls" maps to the snapshot's "WALLS"; if no layer matches,
            // the first layer is used, and an empty snapshot gives null.
            var prevActiveName = ActiveLayer?.Name;
            // The flag stays true while the lists and ActiveLayer change, and finally clears it
            // even if a hook throws.
            _isSyncingSelectionProperties = true;
            try
            {
                _allLayers.Clear();
                FilteredLayers.Clear();
                foreach (var l in layerSnapshot)
                {
                    AttachLayerPropertyHook(l);
                    _allLayers.Add(l);
                    FilteredLayers.Add(l);
                }
                ActiveLayer = _allLayers.FirstOrDefault(l => string.Equals(l.Name, prevActiveName, StringComparison.OrdinalIgnoreCase))
                              ?? _allLayers.FirstOrDefault();
            }
            finally
            {
                _isSyncingSelectionProperties = false;
            }
            // Counts and combos are refreshed after the flag is cleared.
            RefreshLayerEntityCounts();
            SyncPropertyCombosFromSelection();
        }

        /// <summary>
        /// Saves the current state to the redo stacks, then restores the newest undo snapshot.
        /// Entity and layer stacks are popped as a pair, with the layer pop guarded by its count.
        /// </summary>
        [RelayCommand]
        public void UndoLastAction()
        {
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 전용 모드에서는 실행 취소를 사용할 수 없습니다.";
                return;
            }
            if (_undoStack.Count == 0)
            {
                StatusMessage = "더 이상 실행 취소할 작업이 없습니다.";
                return;
            }

            var currentSnapshot = Entities.Select(e => e.Clone()).ToList();
            _redoStack.Push(currentSnapshot);
            var currentLayers = _allLayers.Select(l => l.Clone()).ToList();
            _redoLayerStack.Push(currentLayers);

            // Entities becomes the popped list itself, and the next snapshot clones it again.
            Entities = _undoStack.Pop();
            if (_undoLayerStack.Count > 0)
            {
                RestoreLayerSnapshot(_undoLayerStack.Pop());
            }
            TotalEntityCount = Entities.Count;
            // The selected count is rebuilt from the IsSelected flags kept in the snapshot.
            SelectedEntityCount = Entities.Count(e => e.IsSelected);

            // Tool and step state are reset so no command in progress continues against the
            // restored entities.
            ResetInteractiveStepState();
            ActiveTool = CadActiveTool.None;
            CommandPromptText = "명령:";
            StatusMessage = "실행 취소 (Ctrl+Z) 완료";
            RequestCanvasRedraw?.Invoke();
        }

        /// <summary>
        /// Mirrors UndoLastAction. It pushes onto the undo stacks directly instead of calling
        /// PushUndoSnapshot, so the redo stacks keep their remaining entries for further redos.
        /// </summary>
        [RelayCommand]
        public void RedoLastAction()
        {
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 전용 모드에서는 다시 실행을 사용할 수 없습니다.";
                return;
            }
            if (_redoStack.Count == 0)
            {
                StatusMessage = "다시 실행할 작업이 없습니다.";
                return;
            }

            var currentSnapshot = Entities.Select(e => e.Clone()).ToList();
            _undoStack.Push(currentSnapshot);
            var currentLayers = _allLayers.Select(l => l.Clone()).ToList();
            _undoLayerStack.Push(currentLayers);

            Entities = _redoStack.Pop();
            if (_redoLayerStack.Count > 0)
            {
                RestoreLayerSnapshot(_redoLayerStack.Pop());
            }
            TotalEntityCount = Entities.Count;
            SelectedEntityCount = Entities.Count(e => e.IsSelected);

            ResetInteractiveStepState();
            ActiveTool = CadActiveTool.None;
            CommandPromptText = "명령:";
            StatusMessage = "다시 실행 (Ctrl+Y) 완료";
            RequestCanvasRedraw?.Invoke();
        }

        /// <summary>
        /// Returns how many entities were removed. Locked-layer entities stay, and an undo snapshot
        /// is pushed only when something will be removed, so a no-op leaves history unchanged.
        /// </summary>
        public int EraseSelectedEntities()
        {
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 전용 모드에서는 객체를 삭제할 수 없습니다.";
                return 0;
            }

            var lockedLayers = GetLockedLayerSet();
            // Locking is checked by matching each entity's LayerName against the set from
            // GetLockedLayerSet.
            var selected = Entities.Where(e => e.IsSelected && !lockedLayers.Contains(e.LayerName)).ToList();
            if (selected.Count == 0) return 0;

            PushUndoSnapshot();
            foreach (var e in selected)
            {
                Entities.Remove(e);
            }
            // Totals and per-layer counts are refreshed after removal.
            TotalEntityCount = Entities.Count;
            RefreshLayerEntityCounts();
            // Entities left on locked layers are still selected, so they are counted again.
            SelectedEntityCount = Entities.Count(e => e.IsSelected);
            StatusMessage = $"객체 {selected.Count}개 삭제됨";
            RequestCanvasRedraw?.Invoke();
            return selected.Count;
        }

        /// <summary>
        /// 선택된 복합 객체(블록 참조·치수·다각선 등)를 AutoCAD EXPLODE 처럼 분해해 개별 도면 객체로 대체합니다
        /// (Ctrl+Z로 분해 전 상태 즉시 복원 가능).
        /// </summary>
        public int ExplodeSelectedEntities()
        {
            // Read-only mode returns 0 before anything is checked.
            if (IsReadOnlyViewerMode)
            {
                StatusMessage = "뷰어 전용 모드에서는 객체를 분해할 수 없습니다.";
                return 0;
            }

            var lockedLayers = GetLockedLayerSet();
            // An entity qualifies if it is selected, not on a locked layer, and has sub-entities
            // or is a polyline with at least two vertices; a one-vertex polyline is skipped.
            var selected = Entities
                .Where(e => e.IsSelected && !lockedLayers.Contains(e.LayerName)
                    && (e.SubEntities.Count > 0 || (e.Kind == CadEntityKind.Polyline && e.Vertices.Count >= 2)))
                .ToList();

            if (selected.Count == 0)
            {
                StatusMessage = "선택된 객체 중 분해(EXPLODE)할 수 있는 블록·치수·폴리선이 없습니다.";
                return 0;
            }

            // The snapshot is taken once, before any replacement, so a single undo restores all
            // exploded objects.
            PushUndoSnapshot();

            int explodedCount = 0;
            int createdCount = 0;
            foreach (var ent in selected)
            {
                var exploded = Cad2DEngineService.ExplodeEntity(ent);
                // An empty result leaves the original entity in place and uncounted.
                if (exploded.Count == 0) continue;

                // The pieces go in at the original index to keep drawing order; if the entity is
                // not found, they are appended.
                int index = Entities.IndexOf(ent);
                if (index >= 0)
                {
                    Entities.RemoveAt(index);
                    Entities.InsertRange(index, exploded);
                }
                else
                {
                    Entities.AddRange(exploded);
                }

                // Two blocks that explode into 3 and 4 pieces give explodedCount 2 and
                // createdCount 7.
                explodedCount++;
                createdCount += exploded.Count;
            }

            // The selection is cleared after all replacements, including on any entities that
            // failed to explode.
            ClearAllSelections();
            TotalEntityCount = Entities.Count;
            RefreshLayerEntityCounts();

            string msg = $"💥 분해(EXPLODE) 완료: 복합 객체 {explodedCount}개 → 개별 객체 {createdCount}개로 분해됨 (Ctrl+Z로 복원 가능)";
            StatusMessage = msg;
            AppendCommandHistory(msg);
            RequestCanvasRedraw?.Invoke();

            // The return value counts the originals that were replaced, not the pieces created.
            return explodedCount;
        }

        /// <summary>
        /// 선택된 닫힌 객체(원·폴리선·객체 경계 그룹 등)의 경계 형상을 추출해 자동 해치(Hatch) 객체를 생성합니다.
        /// </summary>
        public bool TryCommitHatchFromSelectedEntities(CadLayerItem? targetLayer = null)
        {
            // All selected entities are used as boundary input.
            var selected = Entities.Where(e => e.IsSelected).ToList();
            if (selected.Count == 0)
                return false;

            // A failed build and a build that yields no loops show the same message, and the
            // selection is kept so the user can adjust it.
            if (!Cad2DEngineService.TryBuildClosedLoopsFromEntities(selected, out var loops) || loops.Count == 0)
            {
                StatusMessage = "선택한 객체들이 닫힌 경계(폐곡선)를 이루지 않습니다. 폐공간 내부 점을 클릭하거나 닫힌 객체들을 선택하세요.";
                return false;
            }

            // Layer choice falls back in order: the argument, the active layer, the first layer,
            // then a new layer named "0" that is not added to the layer lists here.
            var hatchLayer = targetLayer ?? ActiveLayer ?? AllLayers.FirstOrDefault() ?? new CadLayerItem { Name = "0" };
            CommitHatchFromLoops(loops, hatchLayer);
            // The selection is cleared only after a hatch is committed.
            ClearAllSelections();
            return true;
        }
    }
}
