/*
 * Handles the property-bar combos for colour, line weight, line type, active layer, plot-style
 * file and dimension style. Each handler first checks for null, for the
 * _isSyncingSelectionProperties or _isLoadingDimensionStyles flags, and for read-only viewer mode.
 * It then updates the drawing defaults, and if selected entities sit on unlocked layers, it pushes
 * one undo snapshot, changes them, reports a status and asks for a redraw. Raising
 * _isSyncingSelectionProperties stops these handlers from writing back into entities while combos
 * are set from the selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DwgViewer.App.Models;
using DwgViewer.App.Views;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel : ObservableObject
{
    [ObservableProperty] private CadColorComboOption? _selectedColorOption;
    /// <summary>
    /// Runs whenever the colour combo changes. The custom-picker entry opens a dialog and
    /// re-selects a concrete option. Every other option sets the drawing colour and recolours the
    /// selected, unlocked entities.
    /// </summary>
    partial void OnSelectedColorOptionChanged(CadColorComboOption? value)
    {
        if (value == null || _isSyncingSelectionProperties) return;
        if (IsReadOnlyViewerMode)
        {
            return;
        }

        if (value.IsCustomPicker)
        {
            // "사용자..." 선택 시 색상 선택 대화상자 즉시 호출
            if (CommonColorPickerWindow.TryPickColor(System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive), SelectedDrawingColorHex, out var pickedHex))
            {
                // 선택한 색상과 같은 항목이 없으면 사용자 색상 콤보 항목 생성
                var existingCustom = ColorComboOptions.FirstOrDefault(c =>
                    !c.IsByLayer && !c.IsCustomPicker && string.Equals(c.SwatchHex, pickedHex, StringComparison.OrdinalIgnoreCase));

                // Picked colours are matched case-insensitively against existing non-ByLayer
                // swatches, so picking the same hex twice reuses one entry instead of adding
                // duplicates.
                if (existingCustom == null)
                {
                    existingCustom = new CadColorComboOption
                    {
                        DisplayText = $"사용자 ({pickedHex})",
                        SwatchHex = pickedHex,
                        AciIndex = 7 // 근사적 일반 색상 인덱스
                    };
                    // Inserts before the current last item, so with 5 options the new entry goes
                    // to index 4. Math.Max keeps the index at 0 when the list is empty.
                    ColorComboOptions.Insert(Math.Max(0, ColorComboOptions.Count - 1), existingCustom);
                }

                SelectedColorOption = existingCustom; // 재귀 OnSelectedColorOptionChanged 재트리거 후 일반 색상 경로 처리
            }
            else
            {
                SyncPropertyCombosFromSelection(); // 취소 시 속성바 원본 복원
            }
            // Returning here keeps the picker entry itself out of the colour-applying code below,
            // whether the dialog was confirmed or cancelled.
            return;
        }

        UseByLayerColor = value.IsByLayer;

        if (!value.IsByLayer)
        {
            SelectedDrawingColorHex = value.SwatchHex;
            ColorModeStatusText = value.DisplayText;
        }
        else if (ActiveLayer != null)
        {
            SelectedDrawingColorHex = ActiveLayer.ColorHex;
            ColorModeStatusText = $"ByLayer ({ActiveLayer.Name})";
        }

        // Entities on locked layers are filtered out. ToList captures the selection before any
        // entity is modified.
        var locked = GetLockedLayerSet();
        var selected = Entities.Where(e => e.IsSelected && !locked.Contains(e.LayerName)).ToList();
        if (selected.Count > 0)
        {
            // One snapshot is taken before the loop, so a single undo restores every recoloured
            // entity together.
            PushUndoSnapshot();
            foreach (var entity in selected)
            {
                if (value.IsByLayer)
                {
                    entity.IsColorByLayer = true;
                    // If the entity's layer name matches no layer, only the ByLayer flag is set
                    // and the entity keeps its current RGB and ACI values.
                    var layer = FindLayerByName(entity.LayerName);
                    if (layer != null)
                    {
                        entity.ColorR = layer.ColorR;
                        entity.ColorG = layer.ColorG;
                        entity.ColorB = layer.ColorB;
                        entity.AciColorIndex = layer.AciColorIndex;
                    }
                }
                else
                {
                    var (r, g, b) = ParseHexToRgb(value.SwatchHex);
                    entity.IsColorByLayer = false;
                    entity.ColorR = r;
                    entity.ColorG = g;
                    entity.ColorB = b;
                    entity.AciColorIndex = value.AciIndex;
                }
            }
            StatusMessage = $"선택된 객체 {selected.Count}개의 색상 변경: {value.DisplayText}";
            RequestCanvasRedraw?.Invoke();
        }
        else
        {
            StatusMessage = $"그리기 색상: {value.DisplayText}";
        }
    }

    [ObservableProperty] private CadLineWeightComboOption? _selectedLineWeightOption;
    /// <summary>
    /// Same pattern as the colour handler, applied to line weight. ByLayer marks entities as
    /// following their layer; any other option writes its millimetre weight directly.
    /// </summary>
    partial void OnSelectedLineWeightOptionChanged(CadLineWeightComboOption? value)
    {
        if (value == null || _isSyncingSelectionProperties) return;
        if (IsReadOnlyViewerMode)
        {
            return;
        }

        UseByLayerLineWeight = value.IsByLayer;
        if (!value.IsByLayer)
        {
            // The flag is raised around this assignment so handlers that test
            // _isSyncingSelectionProperties return early while the millimetre value is updated.
            _isSyncingSelectionProperties = true;
            SelectedLineWeightMm = value.WeightMm;
            _isSyncingSelectionProperties = false;
        }

        var locked = GetLockedLayerSet();
        var selected = Entities.Where(e => e.IsSelected && !locked.Contains(e.LayerName)).ToList();
        if (selected.Count > 0)
        {
            PushUndoSnapshot();
            foreach (var entity in selected)
            {
                if (value.IsByLayer)
                {
                    entity.IsLineWeightByLayer = true;
                    var layer = FindLayerByName(entity.LayerName);
                    // An entity whose layer cannot be found falls back to 0.25 mm.
                    entity.LineWeightMm = layer?.LineWeightMm ?? 0.25f;
                }
                else
                {
                    entity.IsLineWeightByLayer = false;
                    // WeightMm is narrowed to float to fit the entity's field.
                    entity.LineWeightMm = (float)value.WeightMm;
                }
            }
            StatusMessage = $"선택된 객체 {selected.Count}개의 선 굵기 변경: {value.DisplayText}";
            RequestCanvasRedraw?.Invoke();
        }
        else
        {
            StatusMessage = $"기본 선 굵기: {value.DisplayText}";
        }
    }

    [ObservableProperty] private CadLineTypeComboOption? _selectedLineTypeOption;
    partial void OnSelectedLineTypeOptionChanged(CadLineTypeComboOption? value)
    {
        if (value == null || _isSyncingSelectionProperties) return;
        if (IsReadOnlyViewerMode)
        {
            return;
        }

        // The three line-type flags are copied into the drawing defaults even for the ByLayer
        // option, using whatever flags that option carries.
        UseByLayerLineType = value.IsByLayer;
        SelectedIsDashed = value.IsDashed;
        SelectedIsCenterLine = value.IsCenterLine;
        SelectedIsPhantomLine = value.IsPhantomLine;

        var locked = GetLockedLayerSet();
        var selected = Entities.Where(e => e.IsSelected && !locked.Contains(e.LayerName)).ToList();
        if (selected.Count > 0)
        {
            PushUndoSnapshot();
            foreach (var entity in selected)
            {
                if (value.IsByLayer)
                {
                    entity.IsLineTypeByLayer = true;
                    var layer = FindLayerByName(entity.LayerName);
                    // A missing layer leaves all three flags false on the entity.
                    entity.IsDashed = layer?.IsDashed ?? false;
                    entity.IsCenterLine = layer?.IsCenterLine ?? false;
                    entity.IsPhantomLine = layer?.IsPhantomLine ?? false;
                }
                else
                {
                    entity.IsLineTypeByLayer = false;
                    entity.IsDashed = value.IsDashed;
                    entity.IsCenterLine = value.IsCenterLine;
                    entity.IsPhantomLine = value.IsPhantomLine;
                }
            }
            StatusMessage = $"선택된 객체 {selected.Count}개의 선 종류 변경: {value.DisplayText}";
            RequestCanvasRedraw?.Invoke();
        }
        else
        {
            StatusMessage = $"기본 선 종류: {value.DisplayText}";
        }
    }

    /// <summary>
    /// A file name containing "acad" in any case turns monochrome off, so "acad.ctb" gives false
    /// and "monochrome.ctb" gives true. Empty or whitespace names change nothing and save nothing.
    /// This handler does not check viewer mode.
    /// </summary>
    partial void OnSelectedPlotStyleFileNameChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            UseMonochromeCtb = !value.Contains("acad", StringComparison.OrdinalIgnoreCase);
            SaveUserSettings();
        }
    }

    [ObservableProperty] private CadLayerItem? _activeLayer;
    /// <summary>
    /// Changing the active layer either moves the selected, unlocked entities onto it or, with
    /// nothing selected, makes it the layer for new drawing.
    /// </summary>
    partial void OnActiveLayerChanged(CadLayerItem? value)
    {
        if (value == null) return;

        // 1) 현재 그리기 껍데기(ByLayer) 미리보기 정보 갱신
        if (ColorComboOptions.Count > 0 && ColorComboOptions[0].IsByLayer)
        {
            // The ByLayer preview swatch, expected at index 0, is updated before the sync guard,
            // so it follows the layer even while combos are being synced from a selection.
            ColorComboOptions[0].SwatchHex = value.ColorHex;
        }

        if (_isSyncingSelectionProperties) return;
        if (IsReadOnlyViewerMode)
        {
            StatusMessage = "뷰어 모드에서는 객체 도면층을 변경할 수 없습니다.";
            return;
        }

        var locked = GetLockedLayerSet();
        var selected = Entities.Where(e => e.IsSelected && !locked.Contains(e.LayerName)).ToList();
        if (selected.Count > 0)
        {
            PushUndoSnapshot();
            foreach (var entity in selected)
            {
                // The entity's layer membership changes, not just its displayed properties.
                Cad2DEngineService.ApplyLayerToEntity(entity, value);
            }
            // Moving entities between layers changes per-layer counts and can change
            // ByLayer-derived properties, so both counts and combos are refreshed.
            RefreshLayerEntityCounts();
            SyncPropertyCombosFromSelection();
            StatusMessage = $"선택된 객체 {selected.Count}개의 도면층을 [{value.Name}](으)로 변경했습니다.";
            RequestCanvasRedraw?.Invoke();
        }
        else
        {
            // With no selection, the choice is stored as the user's own active layer, separate
            // from layer changes caused by selecting entities.
            _userActiveLayer = value;

            // 빈 캔버스 상태에서 레이어만 변경 시, ByLayer 모드가 켜져 있다면 도구모음 속성도 즉시 동기화
            if (UseByLayerColor)
            {
                SelectedDrawingColorHex = value.ColorHex;
                ColorModeStatusText = $"ByLayer ({value.Name})";
            }

            if (UseByLayerLineType)
            {
                SelectedIsDashed = value.IsDashed;
                SelectedIsCenterLine = value.IsCenterLine;
                SelectedIsPhantomLine = value.IsPhantomLine;
            }
        }
    }

    private AsyncRelayCommand? _saveCadFileCommand;
    /// <summary>
    /// The command is created on first access and reused afterwards.
    /// </summary>
    public IAsyncRelayCommand SaveCadFileCommand => _saveCadFileCommand ??= new AsyncRelayCommand(ExecuteFullSaveAsync);

    [ObservableProperty] private CadDimensionStyleInfo? _selectedDimensionStyle;
    partial void OnSelectedDimensionStyleChanged(CadDimensionStyleInfo? value)
    {
        // _isLoadingDimensionStyles suppresses this handler while the style list is being filled,
        // so loading never restyles entities.
        if (value == null || _isLoadingDimensionStyles) return;
        if (IsReadOnlyViewerMode)
        {
            return;
        }

        // The default text height takes the style's effective height whether or not any dimensions
        // are selected.
        DefaultTextHeightMm = value.EffectiveTextHeight;

        // Only Dimension entities are affected. Other kinds in the selection keep their styling,
        // and dimensions on locked layers are left out.
        var locked = GetLockedLayerSet();
        var selected = Entities.Where(e => e.IsSelected && e.Kind == CadEntityKind.Dimension && !locked.Contains(e.LayerName)).ToList();
        if (selected.Count > 0)
        {
            PushUndoSnapshot();
            foreach (var entity in selected)
            {
                Cad2DEngineService.ApplyDimensionStyleToEntity(entity, value);
            }
            StatusMessage = $"선택된 치수 {selected.Count}개에 치수 스타일 [{value.Name}] 적용 완료";
            RequestCanvasRedraw?.Invoke();
        }
        else
        {
            StatusMessage = $"현재 치수 스타일(DIMSTYLE): {value.DisplayName}";
        }
    }
}
