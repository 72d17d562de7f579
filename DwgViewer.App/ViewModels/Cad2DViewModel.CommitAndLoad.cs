/*
 * Handles a 2D CAD view model's editing and document work: picking line, polyline, circle and arc
 * geometry near a world point, committing an interactive polyline or inline text as a new entity,
 * and building entities styled from their layer or from the user's current choices. It also loads
 * DWG/DXF files into document tabs, copies a plot region to the clipboard as a PNG image, and
 * opens local files through a dialog. These members share the Entities list, _allLayers,
 * ActiveLayer and the undo stacks. Each commit pushes an undo snapshot before it changes Entities,
 * and then asks the canvas to redraw through RequestCanvasRedraw.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using DwgViewer.App.Cli;
using DwgViewer.App.Models;
using DwgViewer.Engine.Common;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using SkiaSharp;

namespace DwgViewer.App.ViewModels
{
    public partial class Cad2DViewModel
    {
        private bool TryPickLineOrSegment(
            CadPoint2D worldPt,
            double pickRadiusWorld,
            out CadRenderEntity? lineSegment)
        {
            // The out value is cleared first so that a false result always comes with null.
            lineSegment = null;
            var visibleLayers = GetVisibleLayerSet();
            // The hit tolerance is 1.5 times the pick radius. For example, a 2.0 radius accepts
            // segments less than 3.0 away, and every accepted hit then narrows the threshold to
            // its own distance.
            var minDist = pickRadiusWorld * 1.5;

            // Walks from the end of the list so the last-drawn entity, which sits on top, is
            // tested first; a later candidate replaces an earlier one only when its distance is
            // less than the current best, so the topmost entity wins a tie.
            for (var i = Entities.Count - 1; i >= 0; i--)
            {
                var ent = Entities[i];
                // Entities on layers missing from the visible set can't be picked, whatever their
                // distance.
                if (!visibleLayers.Contains(ent.LayerName))
                {
                    continue;
                }

                if (ent.Kind == CadEntityKind.Line)
                {
                    var d = Cad2DEngineService.DistancePointToSegment(worldPt, ent.StartPoint, ent.EndPoint);
                    if (d < minDist)
                    {
                        minDist = d;
                        // The result is a new bare Line holding only the two endpoints, not the
                        // picked entity, so it carries no layer or style and editing it leaves the
                        // drawing unchanged.
                        lineSegment = new CadRenderEntity
                        {
                            Kind = CadEntityKind.Line,
                            StartPoint = ent.StartPoint,
                            EndPoint = ent.EndPoint
                        };
                    }
                }
                else if (ent.Kind == CadEntityKind.Polyline && ent.Vertices.Count >= 2)
                {
                    // Polylines with fewer than two vertices are skipped by the condition above,
                    // so segment indexing here always has a pair to read.
                    var vertexCount = ent.Vertices.Count;
                    // A closed polyline with 4 vertices gives 4 segments, the last running from
                    // vertex 3 back to vertex 0; an open one gives 3.
                    var segmentCount = ent.IsClosed ? vertexCount : vertexCount - 1;
                    for (var j = 0; j < segmentCount; j++)
                    {
                        var v1 = ent.Vertices[j];
                        // The modulo wraps only on the closing segment of a closed polyline, where
                        // j + 1 equals vertexCount.
                        var v2 = ent.Vertices[(j + 1) % vertexCount];
                        var d = Cad2DEngineService.DistancePointToSegment(worldPt, v1, v2);
                        if (d < minDist)
                        {
                            minDist = d;
                            lineSegment = new CadRenderEntity
                            {
                                Kind = CadEntityKind.Line,
                                StartPoint = v1,
                                EndPoint = v2
                            };
                        }
                    }
                }
            }

            return lineSegment != null;
        }

        private bool TryPickCircleOrArc(
            CadPoint2D worldPt,
            double pickRadiusWorld,
            out CadRenderEntity? target)
        {
            target = null;
            var visibleLayers = GetVisibleLayerSet();
            // The tolerance is 1.6 times the pick radius, a little wider than the line picker's,
            // so a 2.0 radius accepts curves less than 3.2 away.
            var minDist = pickRadiusWorld * 1.6;

            for (var i = Entities.Count - 1; i >= 0; i--)
            {
                var ent = Entities[i];
                if (!visibleLayers.Contains(ent.LayerName))
                {
                    continue;
                }

                if (ent.Kind is CadEntityKind.Circle or CadEntityKind.Arc)
                {
                    // The distance is measured to the drawn curve. For an arc a point off the
                    // sweep is measured to the nearer end, so the missing part of the circle is
                    // no hit. As with lines, the topmost entity wins a tie.
                    var d = Cad2DEngineService.DistanceToEntity(ent, worldPt);
                    if (d < minDist)
                    {
                        minDist = d;
                        // Unlike the line picker, this returns the drawing's own entity, so a
                        // caller that edits the result changes the drawing.
                        target = ent;
                    }
                }
            }

            return target != null;
        }

        public void CommitActivePolyline(bool closeLoop)
        {
            // In read-only mode the method returns before the tool state reset below, so the
            // active tool stays as it was.
            if (IsReadOnlyViewerMode)
            {
                return;
            }

            // With fewer than two points nothing is added and no undo snapshot is taken, but the
            // tool is still reset below, so the call acts as a cancel.
            if (ActivePolylinePoints.Count >= 2)
            {
                // Falls back to the active layer, then to the first loaded layer, then to a new
                // layer item named "0" that is never added to _allLayers.
                var layer = ActiveLayer ?? _allLayers.FirstOrDefault() ?? new CadLayerItem { Name = "0" };
                // The snapshot is taken before the add, so an undo returns the list to its state
                // before the polyline.
                PushUndoSnapshot();
                var poly = CreateStyledEntity(CadEntityKind.Polyline, layer);
                // The points are copied so the new entity doesn't share its vertex list with
                // ActivePolylinePoints.
                poly.Vertices = new List<CadPoint2D>(ActivePolylinePoints);
                poly.IsClosed = closeLoop;
                // Bounds are recomputed only after the vertices and the closed flag are set,
                // because both affect them.
                poly.RecomputeBounds();
                Entities.Add(poly);
                // TotalEntityCount is not tied to the list, so it is set again after each add.
                TotalEntityCount = Entities.Count;
                StatusMessage = $"폴리라인 완료: 정점 {poly.Vertices.Count}개";
            }

            // This reset runs whether or not a polyline was committed.
            ResetInteractiveStepState();
            ActiveTool = CadActiveTool.None;
            CommandPromptText = "명령:";
            RequestCanvasRedraw?.Invoke();
        }

        public CadRenderEntity? CommitInlineTextEntity(CadPoint2D worldPt, string textValue, CadRenderEntity? editingTarget)
        {
            // Read-only mode changes nothing and still returns a non-null entity: the untouched
            // target, or a throwaway Text entity that is never added to Entities.
            if (IsReadOnlyViewerMode)
            {
                return editingTarget ?? new CadRenderEntity { Kind = CadEntityKind.Text };
            }

            var layer = ActiveLayer ?? _allLayers.FirstOrDefault() ?? new CadLayerItem { Name = "0" };
            // One undo snapshot covers both the edit path and the create path.
            PushUndoSnapshot();

            var finalVal = textValue ?? string.Empty;
            // Underline is kept as a leading "\L" or "%%u" code. With underline on, "\L" is added
            // only when neither code is already there. With underline off, "\L" and then "%%u" are
            // stripped, so "\L%%uABC" becomes "ABC".
            if (InlineTextIsUnderlined && !finalVal.StartsWith(@"\L", StringComparison.OrdinalIgnoreCase) && !finalVal.StartsWith("%%u", StringComparison.OrdinalIgnoreCase))
            {
                finalVal = @"\L" + finalVal;
            }
            else if (!InlineTextIsUnderlined)
            {
                if (finalVal.StartsWith(@"\L", StringComparison.OrdinalIgnoreCase))
                {
                    finalVal = finalVal.Substring(2, finalVal.Length - 2);
                }
                if (finalVal.StartsWith("%%u", StringComparison.OrdinalIgnoreCase))
                {
                    finalVal = finalVal.Substring(3, finalVal.Length - 3);
                }
            }

            // The text style is captured once here and read by the local function, so the edited
            // entity and its dimension text get the same style.
            var chosenStyle = SelectedTextStyleOption;

            // Applies the final text, a height of at least 0.8 (0.5 becomes 0.8), the chosen
            // style's font fields when a style is chosen, bold, and an oblique angle clamped to
            // ±45 degrees (60 becomes 45).
            void ApplyInlineFormattingToTarget(CadRenderEntity target)
            {
                target.TextValue = finalVal;
                target.TextHeight = Math.Max(0.8, DefaultTextHeightMm);
                if (chosenStyle != null)
                {
                    target.TextStyleName = chosenStyle.Name;
                    target.TextFontFile = chosenStyle.FontFile;
                    target.TextBigFontFile = chosenStyle.BigFontFile;
                    target.TextWidthFactor = chosenStyle.WidthFactor;
                }
                target.TextIsBold = InlineTextIsBold;
                target.TextObliqueDeg = (float)Math.Clamp(InlineTextObliqueDeg, -45.0, 45.0);
            }

            if (editingTarget != null)
            {
                ApplyInlineFormattingToTarget(editingTarget);
                // For a dimension group only the first Text sub-entity is reformatted. Its bounds
                // are recomputed before the parent's so the parent can use them.
                if (editingTarget.Kind == CadEntityKind.DimGroup && editingTarget.SubEntities.Count > 0)
                {
                    var dimText = editingTarget.SubEntities.FirstOrDefault(s => s.Kind == CadEntityKind.Text);
                    if (dimText != null)
                    {
                        ApplyInlineFormattingToTarget(dimText);
                        dimText.RecomputeBounds();
                    }
                }

                // Clears the inline-editing flag so the entity is treated as committed text again.
                editingTarget.IsInlineEditing = false;
                editingTarget.RecomputeBounds();

                // Every other entity that has sub-entities recomputes its bounds, not only the one
                // holding the edited text, so the cost grows with the number of grouped entities.
                foreach (var e in Entities)
                {
                    if (e.SubEntities.Count > 0 && e != editingTarget)
                    {
                        e.RecomputeBounds();
                    }
                }

                // The message shows the raw textValue, not finalVal with its underline code.
                StatusMessage = editingTarget.IsBlockAttribute
                    ? $"블록 속성 문자 [{editingTarget.AttributeTag}] 수정 완료: '{textValue}'"
                    : $"문자 수정 완료: '{textValue}' (높이={DefaultTextHeightMm:0.#}mm)";
                RequestCanvasRedraw?.Invoke();
                // The same reference is returned and is not added again, because it is already in
                // the drawing.
                return editingTarget;
            }

            var txt = CreateStyledEntity(CadEntityKind.Text, layer);
            txt.TextPosition = worldPt;
            // Dimension-style font fields are applied first. The inline formatting below
            // overwrites them when a text style is chosen, and it always overwrites the oblique
            // angle with the clamped inline value.
            if (SelectedDimensionStyle is not null)
            {
                txt.TextStyleName = SelectedDimensionStyle.TextStyleName;
                txt.TextFontFile = SelectedDimensionStyle.TextFontFile;
                txt.TextBigFontFile = SelectedDimensionStyle.TextBigFontFile;
                txt.TextWidthFactor = SelectedDimensionStyle.TextWidthFactor;
                txt.TextObliqueDeg = SelectedDimensionStyle.TextObliqueDeg;
            }

            ApplyInlineFormattingToTarget(txt);
            txt.RecomputeBounds();
            Entities.Add(txt);
            TotalEntityCount = Entities.Count;
            // Stores the raw text without underline handling, with null turned into an empty
            // string.
            PendingTextContent = textValue ?? string.Empty;
            StatusMessage = $"문자 삽입 완료: '{textValue}' (스타일={txt.TextStyleName}, 높이={txt.TextHeight:0.#}mm)";
            RequestCanvasRedraw?.Invoke();
            return txt;
        }

        public CadRenderEntity CreateStyledEntity(CadEntityKind kind, CadLayerItem layer)
        {
            byte r, g, b;
            short aci;
            // Color, line weight and line type are each taken from the layer or from the user's
            // choice on their own. The three ByLayer flags are stored on the entity below.
            if (UseByLayerColor)
            {
                r = layer.ColorR;
                g = layer.ColorG;
                b = layer.ColorB;
                aci = layer.AciColorIndex;
            }
            else
            {
                (r, g, b) = ParseHexToRgb(SelectedDrawingColorHex);
                // With no color option selected, the ACI index falls back to 1 while the RGB still
                // comes from the hex string.
                aci = SelectedColorOption?.AciIndex ?? 1;
            }

            float lw;
            if (UseByLayerLineWeight)
            {
                // The layer's line weight is used as it is; only the user's choice is clamped
                // below.
                lw = layer.LineWeightMm;
            }
            else
            {
                // A selection of 3.0 mm becomes 2.5 and 0.01 becomes 0.05.
                lw = (float)Math.Clamp(SelectedLineWeightMm, 0.05, 2.5);
            }

            // A layer whose line type name is blank or "Continuous" (any case, trimmed) gives a
            // solid line under ByLayer even if its dashed, center or phantom flags are set.
            var layerHasExplicitLT = !string.IsNullOrWhiteSpace(layer.LineTypeName) &&
                                      !string.Equals(layer.LineTypeName.Trim(), "Continuous", StringComparison.OrdinalIgnoreCase);
            bool dash, center, phantom;
            if (UseByLayerLineType)
            {
                dash = layerHasExplicitLT && layer.IsDashed;
                center = layerHasExplicitLT && layer.IsCenterLine;
                phantom = layerHasExplicitLT && layer.IsPhantomLine;
            }
            else
            {
                dash = SelectedIsDashed;
                center = SelectedIsCenterLine;
                phantom = SelectedIsPhantomLine;
            }

            var entity = new CadRenderEntity
            {
                Kind = kind,
                LayerName = layer.Name,
                ColorR = r,
                ColorG = g,
                ColorB = b,
                AciColorIndex = aci,
                LineWeightMm = lw,
                IsDashed = dash,
                IsCenterLine = center,
                IsPhantomLine = phantom,
                IsColorByLayer = UseByLayerColor,
                IsLineWeightByLayer = UseByLayerLineWeight,
                IsLineTypeByLayer = UseByLayerLineType,
                IsUserCreated = true
            };

            // The dimension style is applied only to dimension groups, and only when one is
            // selected.
            if (kind == CadEntityKind.DimGroup && SelectedDimensionStyle is not null)
            {
                Cad2DEngineService.ApplyDimensionStyleToEntity(entity, SelectedDimensionStyle);
            }

            return entity;
        }

        public async Task InitializeFromRequestAsync(OpenDocumentRequest request)
        {
            // User settings load before the request is applied, so the request's read-only flag
            // and part item take precedence over them.
            LoadUserSettings();
            IsReadOnlyViewerMode = request.IsReadOnlyViewerMode;
            PartItem = request.PartItem;
            PartTypeDisplay = "CAD";

            AppendCommandHistory($"DwgViewer 2D CAD 초기화 완료 (모드: {ModeBadgeText} · 원본 읽기 전용 보호)");

            // A blank path or a file that doesn't exist leads to an empty "new drawing" instead of
            // an error.
            if (!string.IsNullOrWhiteSpace(request.TargetFilePath) &&
                File.Exists(request.TargetFilePath))
            {
                await LoadCadFileInternalAsync(request.TargetFilePath, request.PartItem);
            }
            else
            {
                InitializeBlankDrawing();
                RefreshWindowTitle("새 도면.dwg");

                if (IsReadOnlyViewerMode)
                {
                    StatusMessage = "뷰어 전용 모드 — 상단 [열기] 또는 도면 드래그 앤 드롭으로 DWG/DXF 파일을 열람하세요.";
                }
            }
        }

        public async Task LoadCadFileInternalAsync(string filePath, PartMasterItem? overridePartItem = null)
        {
            // An unusable path returns silently, with no status message and no tab change.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            // Paths are compared case-insensitively; a file already open only switches to its tab
            // and is not read again.
            var existing = OpenDocumentTabs.FirstOrDefault(t => 
                string.Equals(t.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                SelectDocumentTab(existing);
                return;
            }

            try
            {
                // The current drawing's state is saved to its tab before any field below is
                // replaced by the new document.
                SaveCurrentStateToActiveTab();

                // IsBusy is cleared in the finally block, so it resets whether the load succeeds
                // or fails.
                IsBusy = true;
                StatusMessage = $"DWG/DXF 도면 로드 중: {Path.GetFileName(filePath)}...";

                // Without an override, a part item is made from the file name: part number without
                // the extension, part name with it.
                var targetPart = overridePartItem ?? new PartMasterItem
                {
                    PartNo = Path.GetFileNameWithoutExtension(filePath),
                    PartName = Path.GetFileName(filePath),
                    DwgFilePath = filePath
                };

                var doc = await _engine.LoadCadReadOnlyAsync(filePath, targetPart);
                PartItem = targetPart;
                PartTypeDisplay = "CAD";
                CurrentFilePath = filePath;
                // Drops the " (Read-Only)" suffix from the version text for the badge.
                DwgVersionBadge = doc.DwgVersionText.Replace(" (Read-Only)", "");
                IsColorDependentPlotStyle = doc.IsColorDependentPlotStyle;
                PlotStyleModeBadgeText = IsColorDependentPlotStyle ? "CTB 모드" : "STB 모드";
                RefreshAvailablePlotStyles();

                RefreshWindowTitle(doc.FileName);
                UpdateHeaderSummary(doc.FileName);

                // Undo and redo histories of the previous drawing are cleared so they can't be
                // replayed onto this one.
                _undoStack.Clear();
                _redoStack.Clear();
                _undoLayerStack.Clear();
                _redoLayerStack.Clear();

                _allLayers.Clear();
                FilteredLayers.Clear();
                foreach (var layer in doc.Layers)
                {
                    // The property hook is attached before the layer joins either collection.
                    AttachLayerPropertyHook(layer);
                    _allLayers.Add(layer);
                    FilteredLayers.Add(layer);
                }

                Entities = doc.Entities;
                DrawingExtents = doc.Extents;
                TotalEntityCount = Entities.Count;
                SelectedEntityCount = 0;

                // This flag is set while ActiveLayer is assigned and cleared before
                // SyncPropertyCombosFromSelection runs.
                _isSyncingSelectionProperties = true;
                // Priority: a solid layer named "1", then a solid "0", then the first visible,
                // unlocked solid layer, then any "0", then the first layer; null if the file has
                // no layers.
                var initialActiveLayer = _allLayers.FirstOrDefault(l =>
                        string.Equals(l.Name, "1", StringComparison.OrdinalIgnoreCase) &&
                        !l.IsCenterLine && !l.IsDashed && !l.IsPhantomLine)
                    ?? _allLayers.FirstOrDefault(l =>
                        string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase) &&
                        !l.IsCenterLine && !l.IsDashed && !l.IsPhantomLine)
                    ?? _allLayers.FirstOrDefault(l =>
                        l.IsVisible && !l.IsLocked && !l.IsCenterLine && !l.IsDashed && !l.IsPhantomLine)
                    ?? _allLayers.FirstOrDefault(l =>
                        string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase))
                    ?? _allLayers.FirstOrDefault();
                ActiveLayer = initialActiveLayer;
                _userActiveLayer = ActiveLayer;
                _isSyncingSelectionProperties = false;
                SyncPropertyCombosFromSelection();

                // The plot area returns to the full drawing extents for the new document.
                CustomPlotWindowBounds = null;
                UsePlotWindowArea = false;
                PlotAreaSummaryText = $"전체 도면 ({DrawingExtents.Width:0.0} × {DrawingExtents.Height:0.0} mm)";

                _isLoadingDimensionStyles = true;
                DimensionStyles.Clear();
                foreach (var ds in doc.DimensionStyles)
                {
                    DimensionStyles.Add(ds);
                }

                // Picks the dimension style name used by the most dimension groups, ignoring case.
                // With 5 groups on "ISO-25" and 3 on "Standard", it picks "ISO-25". On a tie the
                // stable sort keeps the group met first.
                var dominantDimStyle = Entities
                    .Where(e => e.Kind == CadEntityKind.DimGroup && !string.IsNullOrWhiteSpace(e.DimensionStyleName))
                    .GroupBy(e => e.DimensionStyleName, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault();

                // Falls back from the dominant style to the first name containing "GALLARIO", then
                // "ISO", then the first style; it stays null if the document has none.
                SelectedDimensionStyle = DimensionStyles.FirstOrDefault(d =>
                    string.Equals(d.Name, dominantDimStyle, StringComparison.OrdinalIgnoreCase))
                    ?? DimensionStyles.FirstOrDefault(d => d.Name.Contains("GALLARIO", StringComparison.OrdinalIgnoreCase))
                    ?? DimensionStyles.FirstOrDefault(d => d.Name.Contains("ISO", StringComparison.OrdinalIgnoreCase))
                    ?? DimensionStyles.FirstOrDefault();
                if (SelectedDimensionStyle is not null)
                {
                    // The default text height follows the chosen dimension style, so new inline
                    // text matches the dimensions.
                    DefaultTextHeightMm = SelectedDimensionStyle.EffectiveTextHeight;
                }

                _isLoadingDimensionStyles = false;

                TextStyles.Clear();
                foreach (var ts in doc.TextStyles)
                {
                    TextStyles.Add(ts);
                }

                SelectedTextStyleOption = TextStyles.FirstOrDefault(t => t.Name.Contains("GALLARIO", StringComparison.OrdinalIgnoreCase))
                                        ?? TextStyles.FirstOrDefault();

                BlockSheetRegions.Clear();
                foreach (var br in doc.BlockSheetRegions)
                {
                    BlockSheetRegions.Add(br);
                }

                // The tab records the path, title, part and plot-style mode;
                // RegisterAndActivateTab makes it current.
                var newTab = new CadOpenDocumentTabItem
                {
                    FilePath = filePath,
                    TabTitle = doc.FileName,
                    PartItem = PartItem,
                    DwgVersionBadge = DwgVersionBadge,
                    IsColorDependentPlotStyle = IsColorDependentPlotStyle
                };
                RegisterAndActivateTab(newTab);

                AppendCommandHistory($"도면 로드 완료: {doc.FileName} | 도면층 {_allLayers.Count}개 | 도면시트 {BlockSheetRegions.Count}개 | 객체 {Entities.Count:N0}개 ({PlotStyleModeBadgeText})");
                StatusMessage = $"[{ModeBadgeText}] 로드 완료: {doc.FileName} (객체 {Entities.Count:N0}개, 시트 {BlockSheetRegions.Count}개, {PlotStyleModeBadgeText})";
                // Zooms to the extents only after every collection is filled.
                RequestZoomExtents?.Invoke();
            }
            catch (Exception ex)
            {
                // A failure is logged, sent to the host through the IPC notifier, shown in a
                // message box and put in the status bar; IsBusy is still cleared by finally.
                AppLogger.LogError("2D DWG/DXF 도면 로드 실패", ex, "Cad2D", filePath);
                ElectronIpcNotifier.EmitError("도면 로드 실패: " + ex.Message, filePath);
                MessageBox.Show($"DWG/DXF 도면을 여는 중 오류가 발생했습니다:\n{ex.Message}", "도면 로드 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusMessage = "도면 로드 실패";
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        public void OpenMultiSheetManager()
        {
            // Does nothing when no handler is attached to the dialog request.
            RequestOpenMultiSheetManagerDialog?.Invoke();
        }

        public void CopyPlotRegionToClipboard(CadBoundingBox2D regionBox)
        {
            // A region under 1.0 in either width or height is rejected before any rendering.
            if (regionBox.Width < 1.0 || regionBox.Height < 1.0)
            {
                StatusMessage = "캡처 영역이 너무 작습니다.";
                return;
            }

            try
            {
                // A square region counts as landscape. A 500 × 300 region renders at 2480 × 1748
                // pixels with a paper width of 420; a 300 × 500 region renders at 1748 × 2480 with
                // 297.
                var isLandscape = regionBox.Width >= regionBox.Height;
                var outW = isLandscape ? 2480 : 1748;
                var outH = isLandscape ? 1748 : 2480;
                var paperW = isLandscape ? 420.0 : 297.0;

                using var bmp = Cad2DEngineService.RenderPlotBitmap(
                    Entities,
                    GetVisibleLayerSet(),
                    regionBox,
                    outW,
                    outH,
                    UseMonochromeCtb,
                    IsLineWeightEnabled,
                    true,
                    100,
                    paperW,
                    false,
                    SelectedPlotStyleFileName);

                // The Skia bitmap is encoded to PNG bytes and then decoded into a WPF BitmapImage,
                // because the clipboard call takes a WPF image.
                using var image = SKImage.FromBitmap(bmp);
                using var pngData = image.Encode(SKEncodedImageFormat.Png, 100);
                using var ms = new MemoryStream(pngData.ToArray());
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad makes EndInit read the whole stream, so disposing the memory stream when
                // the method ends doesn't harm the image.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                // Freezing makes the image read-only and usable from other threads.
                bitmapImage.Freeze();

                Clipboard.SetImage(bitmapImage);

                var summaryMsg = $"출력 캡처 완료 ({outW}×{outH}px, {SelectedPlotStyleFileName}) — 클립보드에 복사되었습니다.";
                StatusMessage = summaryMsg;
                AppendCommandHistory(summaryMsg);
            }
            catch (Exception ex)
            {
                // Failures only log and update the status line; no dialog is shown.
                AppLogger.LogError("출력 캡처 클립보드 복사 실패", ex, "Cad2D");
                StatusMessage = "캡처 복사 실패: " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task OpenLocalCadFileAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "2D CAD 도면 열기 (다중 선택 시 탭으로 동시 열람 · 원본 읽기 전용)",
                Filter = "AutoCAD / Inventor 2D 도면 (*.dwg;*.dxf)|*.dwg;*.dxf|DWG 도면 (*.dwg)|*.dwg|DXF 도면 (*.dxf)|*.dxf|모든 파일 (*.*)|*.*",
                InitialDirectory = DwgViewer.Engine.Common.SafeCadFileHelper.GetDefaultLocalSaveDirectory(),
                Multiselect = true
            };

            // A cancelled dialog or an empty selection does nothing.
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                foreach (var file in dlg.FileNames)
                {
                    var tempPart = new PartMasterItem
                    {
                        PartNo = Path.GetFileNameWithoutExtension(file),
                        PartName = Path.GetFileName(file),
                        DwgFilePath = file
                    };
                    // Files load one after another, each awaited; a file that is already open just
                    // activates its tab.
                    await LoadCadFileInternalAsync(file, tempPart);
                }
            }
        }
    }
}
