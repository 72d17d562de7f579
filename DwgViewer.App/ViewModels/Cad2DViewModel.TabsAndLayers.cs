/*
 * Manages the open-drawing tabs and the layer list of the 2D CAD view model, and keeps the
 * property combo boxes in step with the current selection. Switching tabs first saves the outgoing
 * tab's state. It then reloads layers, dimension and text styles, entities and plot settings from
 * the incoming tab, and clears all undo and redo history. Layer edits push an undo snapshot first,
 * then update the layer, reapply it to the entities that reference it by name, and request a
 * redraw. SyncPropertyCombosFromSelection sets the color, line weight and line type combos from
 * the first selected entity, or from the current drawing settings when nothing is selected.
 */
using CommunityToolkit.Mvvm.Input;
using DwgViewer.Engine.Models;
using DwgViewer.App.Models;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel
{
    [RelayCommand]
    public void SelectDocumentTab(CadOpenDocumentTabItem? tab)
    {
        // Any call that arrives while a switch is already in progress returns here, as does a
        // click on the tab that is already active.
        if (tab is null || _isSwitchingTab || ReferenceEquals(tab, ActiveDocumentTab))
        {
            return;
        }

        _isSwitchingTab = true;
        try
        {
            // This must run before ActiveDocumentTab changes, so the current layers, entities and
            // styles are saved to the tab being left.
            SaveCurrentStateToActiveTab();

            foreach (var t in OpenDocumentTabs)
            {
                t.IsActive = ReferenceEquals(t, tab);
            }

            ActiveDocumentTab = tab;
            
            PartItem = tab.PartItem;
            PartTypeDisplay = "CAD";
            CurrentFilePath = tab.FilePath;
            DwgVersionBadge = tab.DwgVersionBadge;
            IsColorDependentPlotStyle = tab.IsColorDependentPlotStyle;
            PlotStyleModeBadgeText = IsColorDependentPlotStyle ? "CTB 모드" : "STB 모드";
            
            // 도면 탭이 전환되었으므로, 새 도면에 맞는 플롯 스타일 목록을 갱신
            RefreshAvailablePlotStyles();

            RefreshWindowTitle(tab.TabTitle);
            UpdateHeaderSummary(tab.TabTitle);

            // Undo and redo history belong to the drawing being left, so switching tabs drops it
            // rather than letting it apply to the new one.
            _undoStack.Clear();
            _redoStack.Clear();
            _undoLayerStack.Clear();
            _redoLayerStack.Clear();

            _allLayers.Clear();
            FilteredLayers.Clear();
            // Each restored layer gets the redraw hook; a layer object returned to later has its
            // earlier hook replaced, so one visibility change requests one redraw.
            foreach (var l in tab.Layers)
            {
                AttachLayerPropertyHook(l);
                _allLayers.Add(l);
                FilteredLayers.Add(l);
            }

            // The flag stays true only while the dimension style list is rebuilt and its selection
            // restored. The saved style name is matched case-insensitively. If there is no match,
            // the first style is used, or null if the tab has none.
            _isLoadingDimensionStyles = true;
            DimensionStyles.Clear();
            foreach (var d in tab.DimensionStyles) DimensionStyles.Add(d);
            SelectedDimensionStyle = DimensionStyles.FirstOrDefault(d => string.Equals(d.Name, tab.SelectedDimStyleName, StringComparison.OrdinalIgnoreCase))
                                     ?? DimensionStyles.FirstOrDefault();
            _isLoadingDimensionStyles = false;

            TextStyles.Clear();
            foreach (var ts in tab.TextStyles) TextStyles.Add(ts);
            SelectedTextStyleOption = TextStyles.FirstOrDefault();

            BlockSheetRegions.Clear();
            foreach (var b in tab.BlockSheetRegions) BlockSheetRegions.Add(b);

            // This builds a new list that holds the tab's entity objects, so the tab's own
            // collection is not the one this view model later reassigns.
            Entities = tab.Entities.ToList();
            DrawingExtents = tab.DrawingExtents;
            TotalEntityCount = Entities.Count;
            SelectedEntityCount = Entities.Count(e => e.IsSelected);
            CustomPlotWindowBounds = tab.CustomPlotWindowBounds;
            UsePlotWindowArea = tab.UsePlotWindowArea;

            // The saved active layer name is matched case-insensitively, falling back to the first
            // layer. It is also stored as the user's choice, which SyncPropertyCombosFromSelection
            // restores when nothing is selected.
            _isSyncingSelectionProperties = true;
            ActiveLayer = _allLayers.FirstOrDefault(l => string.Equals(l.Name, tab.ActiveLayerName, StringComparison.OrdinalIgnoreCase))
                          ?? _allLayers.FirstOrDefault();
            _userActiveLayer = ActiveLayer;
            _isSyncingSelectionProperties = false;

            // If the restored entities include a selected one, this can replace the active layer
            // just chosen with that entity's layer.
            SyncPropertyCombosFromSelection();

            StatusMessage = $"도면 탭 전환: {tab.TabTitle} (객체 {Entities.Count:N0}개)";

            RequestZoomExtents?.Invoke();
        }
        finally
        {
            _isSwitchingTab = false;
        }
    }

    [RelayCommand]
    public void CloseDocumentTab(CadOpenDocumentTabItem? tab)
    {
        if (tab is null)
        {
            return;
        }

        var idx = OpenDocumentTabs.IndexOf(tab);
        if (idx < 0)
        {
            return;
        }

        // This must be read before removal, because afterwards the tab can no longer be compared
        // with the list.
        var wasActive = ReferenceEquals(tab, ActiveDocumentTab);
        OpenDocumentTabs.RemoveAt(idx);

        // Closing the last tab leaves a blank drawing with an empty file path rather than no
        // drawing at all.
        if (OpenDocumentTabs.Count == 0)
        {
            ActiveDocumentTab = null;
            CurrentFilePath = string.Empty;
            PartItem = new PartMasterItem();
            InitializeBlankDrawing();
            return;
        }

        if (wasActive)
        {
            // This picks the tab to the left of the closed one, or the new first tab. Example:
            // closing index 0 of three tabs leaves two, and Clamp(-1, 0, 1) gives 0, the tab that
            // was second. Closing index 2 gives Clamp(1, 0, 1) = 1, the tab that was to its left.
            var nextTab = OpenDocumentTabs[Math.Clamp(idx - 1, 0, OpenDocumentTabs.Count - 1)];
            // Clearing this first means the removed tab is no longer active when SelectDocumentTab
            // saves state before switching.
            ActiveDocumentTab = null;
            SelectDocumentTab(nextTab);
        }
    }

    // One handler for every layer, so a layer hooked again can drop its earlier hook first.
    private System.ComponentModel.PropertyChangedEventHandler? _layerPropertyHook;

    private void AttachLayerPropertyHook(CadLayerItem layer)
    {
        // The handler is created once and reused, so the same delegate instance can be
        // unsubscribed later. Only changes to visibility, frozen or locked state request a redraw.
        _layerPropertyHook ??= (_, e) =>
        {
            if (e.PropertyName is nameof(CadLayerItem.IsVisible) or nameof(CadLayerItem.IsFrozen) or nameof(CadLayerItem.IsLocked))
            {
                RequestCanvasRedraw?.Invoke();
            }
        };
        // Removing a handler that was never added does nothing, so this pair leaves each layer
        // with exactly one subscription however often it is hooked.
        layer.PropertyChanged -= _layerPropertyHook;
        layer.PropertyChanged += _layerPropertyHook;
    }
    
    public CadLayerItem? FindLayerByName(string layerName)
    {
        // A blank or whitespace name resolves to the first layer, or to null when there are no
        // layers. Otherwise the match is case-insensitive and yields null if no layer has the
        // name.
        if (string.IsNullOrWhiteSpace(layerName))
        {
            return _allLayers.FirstOrDefault();
        }

        return _allLayers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    }

    public void RefreshLayerEntityCounts()
    {
        foreach (var layer in _allLayers)
        {
            layer.EntityCount = 0;
        }

        // Each entity costs one scan of the layer list. An entity whose layer name matches no
        // layer is not counted, and one with a blank layer name counts toward the first layer.
        foreach (var ent in Entities)
        {
            var layer = FindLayerByName(ent.LayerName);
            if (layer is not null)
            {
                layer.EntityCount++;
            }
        }
    }

    public void SyncPropertyCombosFromSelection()
    {
        _isSyncingSelectionProperties = true;
        try
        {
            // Only the first selected entity drives the combos; other selected entities are not
            // consulted.
            var firstSel = Entities.FirstOrDefault(e => e.IsSelected);
            if (firstSel != null)
            {
                var layer = FindLayerByName(firstSel.LayerName);
                if (layer != null)
                {
                    ActiveLayer = layer;
                    // Entry 0 is treated as the ByLayer option only when it is flagged so; its
                    // swatch is refreshed to show the layer's color.
                    if (ColorComboOptions.Count > 0 && ColorComboOptions[0].IsByLayer)
                    {
                        ColorComboOptions[0].SwatchHex = layer.ColorHex;
                    }
                }

                if (firstSel.IsColorByLayer)
                {
                    SelectedColorOption = ColorComboOptions.FirstOrDefault(c => c.IsByLayer);
                }
                else
                {
                    // This formats a hex color from the RGB bytes. Example: 255, 128, 0 gives
                    // "#FF8000".
                    var entHex = $"#{firstSel.ColorR:X2}{firstSel.ColorG:X2}{firstSel.ColorB:X2}";
                    // An ACI index in 1..255 allows a match by index even if the swatch hex
                    // differs; any other index matches by hex only.
                    var hasFixedAciColor = firstSel.AciColorIndex is >= 1 and <= 255;
                    var matched = ColorComboOptions.FirstOrDefault(c => !c.IsByLayer && !c.IsCustomPicker &&
                        (string.Equals(c.SwatchHex, entHex, StringComparison.OrdinalIgnoreCase)
                         || (hasFixedAciColor && c.AciIndex == firstSel.AciColorIndex)));

                    if (matched is null)
                    {
                        matched = new CadColorComboOption
                        {
                            DisplayText = "색상 (" + entHex + ")",
                            SwatchHex = entHex,
                            AciIndex = firstSel.AciColorIndex
                        };
                        // The new option goes just before the current last entry, or at index 0
                        // when the list is empty. Later selections of the same color then find it
                        // instead of adding another.
                        ColorComboOptions.Insert(Math.Max(0, ColorComboOptions.Count - 1), matched);
                    }

                    SelectedColorOption = matched;
                }

                if (firstSel.IsLineWeightByLayer)
                {
                    SelectedLineWeightOption = LineWeightComboOptions.FirstOrDefault(w => w.IsByLayer);
                }
                else
                {
                    // This chooses the non-ByLayer weight with the smallest absolute difference.
                    // Example: 0.33 mm against options 0.30 and 0.35 gives differences 0.03 and
                    // 0.02, so 0.35 is chosen. On a tie the earlier option wins, because OrderBy
                    // keeps the list order.
                    var closest = LineWeightComboOptions.Where(w => !w.IsByLayer)
                        .OrderBy(w => Math.Abs(w.WeightMm - firstSel.LineWeightMm))
                        .FirstOrDefault();
                    SelectedLineWeightOption = closest ?? LineWeightComboOptions.FirstOrDefault();
                }

                // The checks run in a fixed order, so an entity flagged both phantom and dashed
                // shows as phantom. The last branch picks the first plain continuous option.
                if (firstSel.IsLineTypeByLayer)
                {
                    SelectedLineTypeOption = LineTypeComboOptions.FirstOrDefault(t => t.IsByLayer);
                }
                else if (firstSel.IsPhantomLine)
                {
                    SelectedLineTypeOption = LineTypeComboOptions.FirstOrDefault(t => t.IsPhantomLine);
                }
                else if (firstSel.IsCenterLine)
                {
                    SelectedLineTypeOption = LineTypeComboOptions.FirstOrDefault(t => t.IsCenterLine);
                }
                else if (firstSel.IsDashed)
                {
                    SelectedLineTypeOption = LineTypeComboOptions.FirstOrDefault(t => t.IsDashed);
                }
                else
                {
                    SelectedLineTypeOption = LineTypeComboOptions.FirstOrDefault(t =>
                        !t.IsByLayer && !t.IsDashed && !t.IsCenterLine && !t.IsPhantomLine);
                }

                return;
            }

            // With nothing selected, this restores the layer the user last chose, but only if that
            // layer still exists; a deleted layer is skipped.
            if (_userActiveLayer != null && _allLayers.Contains(_userActiveLayer))
            {
                ActiveLayer = _userActiveLayer;
            }
            if (ActiveLayer != null && ColorComboOptions.Count > 0 && ColorComboOptions[0].IsByLayer)
            {
                ColorComboOptions[0].SwatchHex = ActiveLayer.ColorHex;
            }
            // In ByLayer line-type mode, the dash flags are copied from the active layer so the
            // match below reflects that layer.
            if (UseByLayerLineType && ActiveLayer != null)
            {
                SelectedIsDashed = ActiveLayer.IsDashed;
                SelectedIsCenterLine = ActiveLayer.IsCenterLine;
                SelectedIsPhantomLine = ActiveLayer.IsPhantomLine;
            }

            // A fixed color with no matching swatch falls back to the first option in the list.
            SelectedColorOption = UseByLayerColor
                ? ColorComboOptions.FirstOrDefault(c => c.IsByLayer)
                : (ColorComboOptions.FirstOrDefault(c => !c.IsByLayer && !c.IsCustomPicker && string.Equals(c.SwatchHex, SelectedDrawingColorHex, StringComparison.OrdinalIgnoreCase))
                   ?? ColorComboOptions.FirstOrDefault());

            SelectedLineWeightOption = UseByLayerLineWeight
                ? LineWeightComboOptions.FirstOrDefault(w => w.IsByLayer)
                : (LineWeightComboOptions.Where(w => !w.IsByLayer).OrderBy(w => Math.Abs(w.WeightMm - SelectedLineWeightMm)).FirstOrDefault()
                   ?? LineWeightComboOptions.FirstOrDefault());

            SelectedLineTypeOption = UseByLayerLineType
                ? LineTypeComboOptions.FirstOrDefault(t => t.IsByLayer)
                : LineTypeComboOptions.FirstOrDefault(t => !t.IsByLayer && t.IsDashed == SelectedIsDashed && t.IsCenterLine == SelectedIsCenterLine && t.IsPhantomLine == SelectedIsPhantomLine);
        }
        finally
        {
            // This runs on every exit, including the early return after handling a selected
            // entity.
            _isSyncingSelectionProperties = false;
        }
    }
    
    /// <summary>
    /// This returns the same list object as a read-only view, so later additions and removals show
    /// through it.
    /// </summary>
    public IReadOnlyList<CadLayerItem> AllLayers => _allLayers;

    /// <summary>
    /// Counts are recomputed before the dialog opens so it shows current numbers.
    /// </summary>
    [RelayCommand] public void OpenLayerManager() { RefreshLayerEntityCounts(); RequestOpenLayerManagerDialog?.Invoke(); }
    
    [RelayCommand] 
    public void OpenDimStyleManager() 
    { 
        if (IsReadOnlyViewerMode) { StatusMessage = "뷰어 모드에서는 치수 스타일을 편집할 수 없습니다."; return; }
        RequestOpenDimStyleManagerDialog?.Invoke(); 
    }

    public CadLayerItem AddNewLayer(string name, byte r, byte g, byte b, short aci, string lineTypeName, float lineWeightMm)
    {
        // In viewer mode nothing is added. The active layer, the first layer, or a new unlisted
        // layer named "0" is returned so callers always get a layer.
        if (IsReadOnlyViewerMode) { StatusMessage = "뷰어 모드에서는 새 도면층을 추가할 수 없습니다."; return ActiveLayer ?? _allLayers.FirstOrDefault() ?? new CadLayerItem { Name = "0" }; }
        // A blank name is replaced with a numbered one. Example: with 5 layers it becomes
        // "Layer_6". If that name already exists, the existing layer is returned below.
        var finalName = string.IsNullOrWhiteSpace(name) ? $"Layer_{_allLayers.Count + 1}" : name.Trim();
        var existingLayer = FindLayerByName(finalName);
        // A duplicate name, compared case-insensitively, returns the existing layer without
        // pushing an undo snapshot or changing it.
        if (existingLayer != null) return existingLayer;

        PushUndoSnapshot();
        // The dash, center and phantom flags come from the line type name, so the rendering flags
        // agree with the name stored on the layer.
        DwgViewer.Engine.Services.Cad2DEngineService.ClassifyLineTypeFlags(lineTypeName, null, out var isPhantom, out var isCenter, out var isDashed);

        var newLayer = new CadLayerItem
        {
            Name = finalName,
            ColorR = r,
            ColorG = g,
            ColorB = b,
            AciColorIndex = aci,
            LineTypeName = lineTypeName,
            LineWeightMm = lineWeightMm,
            IsPhantomLine = isPhantom,
            IsCenterLine = isCenter,
            IsDashed = isDashed
        };
        newLayer.RebuildSearchIndex();
        AttachLayerPropertyHook(newLayer);
        _allLayers.Add(newLayer);
        FilteredLayers.Add(newLayer);
        ActiveLayer = newLayer;
        _userActiveLayer = newLayer;

        StatusMessage = $"새 도면층 [{finalName}] 추가됨";
        RequestCanvasRedraw?.Invoke();
        return newLayer;
    }

    public bool DeleteLayer(CadLayerItem layer, out string reason)
    {
        if (IsReadOnlyViewerMode) { reason = "뷰어 모드에서는 도면층을 삭제할 수 없습니다."; return false; }
        reason = string.Empty;
        // Layers "0" and "Defpoints" are protected in any letter case.
        if (layer.Name.Equals("0", StringComparison.OrdinalIgnoreCase) || layer.Name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase))
        {
            reason = "기본 도면층(0, Defpoints)은 삭제할 수 없습니다.";
            return false;
        }

        PushUndoSnapshot();
        // Entities move to layer "0" when it exists, otherwise to the first other layer. With no
        // layer left at all, only their layer name is set to "0".
        var fallbackLayer = FindLayerByName("0") ?? _allLayers.FirstOrDefault(l => l != layer);
        var fallbackName = fallbackLayer?.Name ?? "0";

        foreach (var ent in Entities.Where(e => string.Equals(e.LayerName, layer.Name, StringComparison.OrdinalIgnoreCase)))
        {
            if (fallbackLayer != null)
            {
                DwgViewer.Engine.Services.Cad2DEngineService.ApplyLayerToEntity(ent, fallbackLayer);
            }
            else
            {
                ent.LayerName = fallbackName;
            }
        }

        _allLayers.Remove(layer);
        FilteredLayers.Remove(layer);
        if (ReferenceEquals(ActiveLayer, layer))
        {
            ActiveLayer = fallbackLayer;
            _userActiveLayer = fallbackLayer;
        }

        // Counts are rebuilt after the reassignment so the fallback layer includes the entities it
        // just received.
        RefreshLayerEntityCounts();
        StatusMessage = $"도면층 [{layer.Name}] 삭제 완료 (소속 객체는 [{fallbackName}] 도면층으로 이동됨)";
        RequestCanvasRedraw?.Invoke();
        return true;
    }

    public void UpdateLayerPropertiesAndRefreshEntities(CadLayerItem layer, string? newName = null)
    {
        // In viewer mode the layer is left unchanged and no snapshot is pushed; only a redraw is
        // requested.
        if (IsReadOnlyViewerMode) { RequestCanvasRedraw?.Invoke(); return; }
        PushUndoSnapshot();

        var oldName = layer.Name;
        // A rename happens only if the new name is non-blank, the layer is not "0", the name
        // differs ignoring case, and the name is unused. Example: "Walls" to "walls" is skipped as
        // no change.
        if (!string.IsNullOrWhiteSpace(newName)
            && !oldName.Equals("0", StringComparison.OrdinalIgnoreCase)
            && !oldName.Equals(newName.Trim(), StringComparison.OrdinalIgnoreCase)
            && FindLayerByName(newName.Trim()) is null)
        {
            layer.Name = newName.Trim();
            foreach (var ent in Entities.Where(e => string.Equals(e.LayerName, oldName, StringComparison.OrdinalIgnoreCase)))
            {
                ent.LayerName = layer.Name;
            }
        }

        // Flags are re-derived because the caller may have changed LineTypeName directly on the
        // layer.
        DwgViewer.Engine.Services.Cad2DEngineService.ClassifyLineTypeFlags(layer.LineTypeName, null, out var isPhantom, out var isCenter, out var isDashed);
        layer.IsPhantomLine = isPhantom;
        layer.IsCenterLine = isCenter;
        layer.IsDashed = isDashed;
        layer.RebuildSearchIndex();

        // Entities are matched by the layer's current name, which is the new one if a rename took
        // place.
        foreach (var ent in Entities.Where(e => string.Equals(e.LayerName, layer.Name, StringComparison.OrdinalIgnoreCase)))
        {
            DwgViewer.Engine.Services.Cad2DEngineService.ApplyLayerToEntity(ent, layer);
        }

        SyncPropertyCombosFromSelection();
        RequestCanvasRedraw?.Invoke();
    }
    
    public void ApplyDimensionStyleChangesToDrawing(CadDimensionStyleInfo style)
    {
        PushUndoSnapshot();
        var count = 0;
        // A dimension is updated if it uses this style by name or if it is selected, whatever
        // style it had.
        foreach (var ent in Entities.Where(e => e.Kind == CadEntityKind.Dimension && (string.Equals(e.DimensionStyleName, style.Name, StringComparison.OrdinalIgnoreCase) || e.IsSelected)))
        {
            DwgViewer.Engine.Services.Cad2DEngineService.ApplyDimensionStyleToEntity(ent, style);
            count++;
        }

        SelectedDimensionStyle = style;
        // The style's effective text height becomes the default height for new text.
        DefaultTextHeightMm = style.EffectiveTextHeight;
        StatusMessage = $"치수 스타일 [{style.Name}] 설정 저장 완료 (도면 내 치수 {count}개 자동 갱신)";
        RequestCanvasRedraw?.Invoke();
    }

    [RelayCommand]
    private void SelectLineWeight(double weightMm) { SelectedLineWeightMm = Math.Clamp(weightMm, 0.05, 2.50); }

    [RelayCommand]
    private void SelectDrawingColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return;
        // Choosing an explicit color turns off ByLayer color, and the color is applied to the
        // highlighted entities at once.
        UseByLayerColor = false;
        SelectedDrawingColorHex = hex;
        ColorModeStatusText = "지정 색상 (" + hex + ")";
        ApplySelectedColorToHighlightedEntities(hex);
    }

    [RelayCommand] private void SelectByLayerColor() => SelectedColorOption = ColorComboOptions.FirstOrDefault(c => c.IsByLayer);

    [RelayCommand] private void PickCustomDrawingColor()
    {
        // If the list has no custom-picker option, the command does nothing.
        var opt = ColorComboOptions.FirstOrDefault(c => c.IsCustomPicker);
        if (opt != null)
        {
            SelectedColorOption = null; // Force re-trigger if same
            SelectedColorOption = opt;
        }
    }
}
