/*
 * Handles change hooks for this view model's observable settings. Most hooks only persist settings
 * through SaveUserSettings. Grid, line-weight and monochrome changes also ask the canvas to
 * redraw, since they alter how drawings look. Switching read-only viewer mode refreshes the
 * mode-dependent bindings, the command prompt and the window title without saving. Changing the
 * selected line weight rewrites the weight of every selected entity as one undoable step.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel : ObservableObject
{
    partial void OnIsReadOnlyViewerModeChanged(bool value)
    {
        // Raises notifications so bindings re-read the edit-mode flag and badge text and colour
        // after the mode flips.
        OnPropertyChanged(nameof(IsEditModeEnabled));
        OnPropertyChanged(nameof(ModeBadgeText));
        OnPropertyChanged(nameof(ModeBadgeBackgroundHex));

        // CommandPromptText 업데이트
        CommandPromptText = value ? "뷰어:" : "명령:";

        RefreshWindowTitle();
    }

    partial void OnIsCoordinateVisibleChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnHatchPatternNameChanged(string value)
    {
        SaveUserSettings();
    }

    partial void OnHatchSpacingMmChanged(double value)
    {
        SaveUserSettings();
    }

    partial void OnHatchAngleDegChanged(double value)
    {
        SaveUserSettings();
    }

    partial void OnIsGridEnabledChanged(bool value)
    {
        SaveUserSettings();
        // RequestCanvasRedraw may be null, in which case the grid change is only saved.
        RequestCanvasRedraw?.Invoke();
    }

    partial void OnIsSnapEnabledChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnIsOrthoEnabledChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnIsPolarEnabledChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnIsOsnapEnabledChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnIsLineWeightEnabledChanged(bool value)
    {
        SaveUserSettings();
        RequestCanvasRedraw?.Invoke();
    }

    partial void OnIsMonochromePreviewChanged(bool value)
    {
        SaveUserSettings();
        RequestCanvasRedraw?.Invoke();
    }

    partial void OnOsnapEndpointChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapMidpointChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapCenterChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapQuadrantChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapIntersectionChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapPerpendicularChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapTangentChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOsnapNodeChanged(bool value)
    {
        SaveUserSettings();
    }

    partial void OnOffsetDistanceMmChanged(double value)
    {
        SaveUserSettings();
    }

    partial void OnFilletRadiusMmChanged(double value)
    {
        SaveUserSettings();
    }

    partial void OnChamferDistanceMmChanged(double value)
    {
        SaveUserSettings();
    }

    partial void OnDefaultTextHeightMmChanged(double value)
    {
        SaveUserSettings();
    }

    partial void OnSelectedLineWeightMmChanged(double value)
    {
        // While selection properties are being synced into this property, the change is not a user
        // edit, so no entity or undo state is touched.
        if (_isSyncingSelectionProperties) return;

        // The value is clamped to 0.05–2.50 mm before applying, so 3.0 becomes 2.50 and 0.0
        // becomes 0.05.
        var mm = (float)Math.Clamp(value, 0.05, 2.50);
        // 개별 객체 선 굵기를 설정할 때는 ByLayer 선굵기 모드를 강제 해제(Override)합니다.
        UseByLayerLineWeight = false;

        // The selected entities are copied to a list first so the count and the loop see the same
        // set.
        var targets = Entities.Where(e => e.IsSelected).ToList();
        if (targets.Count > 0)
        {
            // One snapshot taken before the loop lets the whole batch be undone in a single step.
            PushUndoSnapshot();
            foreach (var entity in targets)
            {
                entity.IsLineWeightByLayer = false;
                entity.LineWeightMm = mm;
            }
            StatusMessage = $"선택된 객체 {targets.Count}개의 선 굵기 변경: {mm:0.00} mm";
            RequestCanvasRedraw?.Invoke();
        }
        else
        {
            // With nothing selected, only the status message changes.
            StatusMessage = $"기본 선 굵기: {mm:0.00} mm";
        }
    }
}
