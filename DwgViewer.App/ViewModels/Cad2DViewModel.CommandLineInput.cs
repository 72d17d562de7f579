/*
 * Turns typed command-line text into drawing actions for the 2D CAD view model, and picks the
 * prompt shown near the cursor for the current tool step. ExecuteCommandLineInput clears the input
 * box and then tries these in order: empty input (confirm a selection, end the active command, or
 * repeat the last alias), closing a polyline, coordinate entry, a bare number read according to
 * the tool, text content, and finally a command alias. Parsed points go through
 * HandleCanvasLeftClick, so typed input follows the same step logic as mouse clicks. Cancelling
 * either commits an unfinished polyline or resets the shared step state and clears selections.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DwgViewer.Engine.Models;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel : ObservableObject
{
    /// <summary>
    /// The prompt is chosen from the box-select flag first, then the modify-selection flag, then
    /// ActiveTool with ToolStep. None and tools without an entry give an empty string. The Offset,
    /// Fillet and Chamfer prompts embed the current value with at most two decimals, so 2.5 shows
    /// as 2.5 and 3.0 shows as 3.
    /// </summary>
    public string GetCursorDynamicPrompt(bool isBoxSelecting)
    {
        if (isBoxSelecting)
            return "반대 구석 지정:";
        // Stretch gets its own selection prompt because it selects with a crossing window.
        if (IsSelectingObjectsForModify)
            return ActiveTool == CadActiveTool.Stretch ? "객체 선택 (걸치기 창):" : "객체 선택:";
        return ActiveTool switch
        {
            CadActiveTool.None => string.Empty,
            CadActiveTool.Line => ToolStep == 0 ? "첫 번째 점 지정:" : "다음 점 지정:",
            CadActiveTool.Polyline => ToolStep == 0 ? "시작점 지정:" : "다음 점 지정:",
            CadActiveTool.Circle => ToolStep == 0 ? "중심점 지정:" : "원의 반지름 지정:",
            CadActiveTool.Arc => ToolStep == 0 ? "호의 중심점 지정:" : ToolStep == 1 ? "호의 시작점 지정:" : "호의 끝점 지정:",
            CadActiveTool.Rectangle => ToolStep == 0 ? "첫 번째 구석점 지정:" : "다른 구석점 지정:",
            CadActiveTool.RevCloud => ToolStep == 0 ? "첫 번째 구석점 지정:" : "반대 구석 지정:",
            CadActiveTool.Hatch => "폐공간 내부 점 클릭 또는 객체 선택:",
            CadActiveTool.PolarArray => "원형 배열 중심점 지정:",
            CadActiveTool.Capture => ToolStep == 0 ? "캡처 첫 번째 구석점 지정:" : "캡처 반대 구석점 지정:",
            CadActiveTool.Text => "문자 시작점 지정:",
            CadActiveTool.DimLinear => ToolStep == 0 ? "첫 번째 치수 보조선 원점 지정:" : ToolStep == 1 ? "두 번째 치수 보조선 원점 지정:" : "치수선 위치 지정:",
            CadActiveTool.DimAligned => ToolStep == 0 ? "첫 번째 치수 보조선 원점 지정:" : ToolStep == 1 ? "두 번째 치수 보조선 원점 지정:" : "치수선 위치 지정:",
            CadActiveTool.DimAngular => ToolStep == 0 ? "첫 번째 선 선택:" : ToolStep == 1 ? "두 번째 선 선택:" : "치수 호 위치 지정:",
            CadActiveTool.DimRadius => ToolStep == 0 ? "호 또는 원 선택:" : "치수선 위치 지정:",
            CadActiveTool.DimDiameter => ToolStep == 0 ? "호 또는 원 선택:" : "치수선 위치 지정:",
            CadActiveTool.Measure => ToolStep == 0 ? "첫 번째 점 지정:" : "두 번째 점 지정:",
            CadActiveTool.Erase => "객체 선택:",
            CadActiveTool.Explode => "분해할 객체 선택:",
            CadActiveTool.Move => ToolStep == 0 ? "기준점 지정:" : "두 번째 점 지정:",
            CadActiveTool.Copy => ToolStep == 0 ? "기준점 지정:" : "두 번째 점 지정:",
            CadActiveTool.Stretch => ToolStep == 0 ? "기준점 지정:" : "두 번째 점 지정:",
            CadActiveTool.Rotate => ToolStep == 0 ? "기준점 지정:" : "회전 각도 지정:",
            CadActiveTool.Scale => ToolStep == 0 ? "기준점 지정:" : "축척 비율 지정:",
            CadActiveTool.Mirror => ToolStep == 0 ? "대칭선 첫 번째 점 지정:" : "대칭선 두 번째 점 지정:",
            CadActiveTool.Offset => ToolStep == 0 ? $"간격띄우기할 객체 선택 ({OffsetDistanceMm:0.##}):" : "간격띄우기할 방향 점 지정:",
            CadActiveTool.Trim => "자를 객체 선택 또는 걸치기:",
            CadActiveTool.Extend => "연장할 객체 선택 또는 걸치기:",
            CadActiveTool.Fillet => ToolStep == 0 ? $"첫 번째 선 선택 (R={FilletRadiusMm:0.##}):" : "두 번째 선 선택:",
            CadActiveTool.Chamfer => ToolStep == 0 ? $"첫 번째 선 선택 (C={ChamferDistanceMm:0.##}):" : "두 번째 선 선택:",
            CadActiveTool.Clip => ToolStep == 0 ? "첫 번째 구석점 지정:" : "반대 구석 지정:",
            _ => string.Empty
        };
    }

    public void ExecuteCommandLineInput(CadPoint2D currentCursorWorld)
    {
        // The text is read and trimmed before the bound property is cleared, so clearing the box
        // cannot lose it. Null is treated as empty.
        var rawTrim = (CommandInputText ?? string.Empty).Trim();
        CommandInputText = string.Empty;

        // Empty input acts like Enter or Space. A modify selection is confirmed first. If the
        // confirmation returns false, control falls through to ending the active tool. With no
        // tool active, the last used command alias is run again.
        if (string.IsNullOrWhiteSpace(rawTrim))
        {
            if (IsSelectingObjectsForModify)
            {
                if (ConfirmModifySelectionAndProceed()) return;
            }
            if (ActiveTool != CadActiveTool.None)
            {
                TerminateActiveCommandBySpaceOrEnter();
                return;
            }
            ActivateToolByName(_lastCommandAlias);
            return;
        }

        // "C" closes the polyline only when it has at least three vertices. With fewer vertices,
        // "C" is not a coordinate or a number, so it ends up in ActivateToolByName as an alias.
        if (ActiveTool == CadActiveTool.Polyline && rawTrim.Equals("C", StringComparison.OrdinalIgnoreCase) && ActivePolylinePoints.Count >= 3)
        {
            CommitActivePolyline(closeLoop: true);
            return;
        }

        // Coordinates are ignored while objects are being selected for a modify command.
        // StepPoint1 is the base for '@' relative input, and a pick radius of 2.0 world units is
        // passed with the synthetic click.
        if (ActiveTool != CadActiveTool.None && !IsSelectingObjectsForModify && TryParseCoordinateInput(rawTrim, StepPoint1, out var coordResult))
        {
            HandleCanvasLeftClick(coordResult, isShiftDown: false, pickRadiusWorld: 2.0);
            return;
        }

        // The meaning of a bare number depends on the active tool and step. The checks below run
        // in order, and the first match consumes the number.
        if (ActiveTool != CadActiveTool.None && !IsSelectingObjectsForModify && double.TryParse(rawTrim, NumberStyles.Float, CultureInfo.InvariantCulture, out double typedVal))
        {
            if (ActiveTool == CadActiveTool.Offset && ToolStep == 0)
            {
                // The offset distance is set only at step 0 and is clamped to at least 0.1.
                OffsetDistanceMm = Math.Max(0.1, typedVal);
                CommandPromptText = $"간격띄우기(OFFSET) 객체 선택 (간격={OffsetDistanceMm:0.##}mm):";
                StatusMessage = $"간격띄우기 거리 = {OffsetDistanceMm:0.##} mm 설정됨.";
                RequestCanvasRedraw?.Invoke();
                return;
            }
            if (ActiveTool == CadActiveTool.Fillet)
            {
                // A negative radius is clamped to zero, and zero is accepted. The value can be set
                // at either step, and the prompt keeps the current step.
                FilletRadiusMm = Math.Max(0.0, typedVal);
                CommandPromptText = ToolStep == 0 ? $"라운드(FILLET) 첫 번째 선 선택 (R={FilletRadiusMm:0.##}mm):" : $"라운드(FILLET) 두 번째 선 선택 (R={FilletRadiusMm:0.##}mm):";
                StatusMessage = $"라운드 반지름 R = {FilletRadiusMm:0.##} mm 설정됨.";
                RequestCanvasRedraw?.Invoke();
                return;
            }
            if (ActiveTool == CadActiveTool.Chamfer)
            {
                ChamferDistanceMm = Math.Max(0.0, typedVal);
                CommandPromptText = ToolStep == 0 ? $"모따기(CHAMFER) 첫 번째 선 선택 (C={ChamferDistanceMm:0.##}mm):" : $"모따기(CHAMFER) 두 번째 선 선택 (C={ChamferDistanceMm:0.##}mm):";
                StatusMessage = $"모따기 거리 C = {ChamferDistanceMm:0.##} mm 설정됨.";
                RequestCanvasRedraw?.Invoke();
                return;
            }
            // The radius is turned into a point on the circle so the normal click step can finish
            // it. For example, center (10,5) with 3 typed gives a click at (13,5). The radius is
            // clamped to at least 0.1.
            if (ActiveTool == CadActiveTool.Circle && ToolStep == 1 && StepPoint1.HasValue)
            {
                var center = StepPoint1.Value;
                var radVal = Math.Max(0.1, typedVal);
                HandleCanvasLeftClick(new CadPoint2D(center.X + radVal, center.Y), isShiftDown: false, pickRadiusWorld: 2.0);
                return;
            }
            if (ActiveTool == CadActiveTool.Rotate && ToolStep == 1 && StepPoint1.HasValue)
            {
                // The typed value is passed unchanged as the rotation amount around the base
                // point.
                ApplyRotationToSelected(StepPoint1.Value, typedVal);
                return;
            }
            if (ActiveTool == CadActiveTool.Scale && ToolStep == 1 && StepPoint1.HasValue)
            {
                // The scale factor is clamped to at least 0.01, so zero or negative factors never
                // reach the transform.
                ApplyScaleToSelected(StepPoint1.Value, Math.Max(0.01, typedVal));
                return;
            }

            // Direct distance entry places the point the typed length along the line from the
            // reference toward the cursor. The reference is the last polyline vertex, otherwise
            // StepPoint1. For example, reference (0,0), cursor (3,4) and 10 typed give magnitude 5
            // and target (6,8). If the cursor sits on the reference, the direction falls back to
            // +X. A negative length goes the opposite way. Without StepPoint1, the number falls
            // through to the checks below.
            if (StepPoint1.HasValue)
            {
                var prevRef = (ActiveTool == CadActiveTool.Polyline && ActivePolylinePoints.Count > 0) ? ActivePolylinePoints[^1] : StepPoint1.Value;
                var dx = currentCursorWorld.X - prevRef.X;
                var dy = currentCursorWorld.Y - prevRef.Y;
                var mag = Math.Sqrt(dx * dx + dy * dy);
                if (mag < 1e-6) { dx = 1.0; dy = 0.0; mag = 1.0; }
                var target = new CadPoint2D(prevRef.X + (dx / mag) * typedVal, prevRef.Y + (dy / mag) * typedVal);
                HandleCanvasLeftClick(target, isShiftDown: false, pickRadiusWorld: 2.0);
                return;
            }
        }

        // In the Text tool, any input that is not a known alias becomes the pending text. This
        // includes a bare number when no step point exists yet.
        if (ActiveTool == CadActiveTool.Text && !IsKnownCommandAlias(rawTrim))
        {
            PendingTextContent = rawTrim;
            StatusMessage = "기본 문자 내용: '" + PendingTextContent + "' — 도면 위 삽입 위치를 클릭하세요.";
            return;
        }

        ActivateToolByName(rawTrim);
    }

    /// <summary>
    /// The alias check is case-insensitive and only decides whether Text-tool input is a command or
    /// text content. Single letters such as "A" or "T" count as aliases, so they are never stored
    /// as text from here.
    /// </summary>
    private static bool IsKnownCommandAlias(string token)
    {
        var t = token.Trim().ToUpperInvariant();
        return t is "SELECT" or "CIRCLE" or "DIMANG" or "DIMRAD" or "DIMDIA" or "ROTATE" or "OFFSET" or "MIRROR" or "EXTEND"
            or "FILLET" or "LINE" or "CLIP" or "COPY" or "DDIM" or "DIST" or "TEXT" or "TRIM" or "MOVE" or "UNDO" or "REDO"
            or "ZOOM" or "PLOT" or "PL" or "RC" or "RO" or "BH" or "LA" or "MT" or "MI" or "DI" or "CO" or "CP" or "SC" or "TR"
            or "EX" or "ZE" or "PLINE" or "CLOUD" or "HATCH" or "LAYER" or "MTEXT" or "ERASE" or "SCALE" or "ARC" or "DRA"
            or "REC" or "DEL" or "CAP" or "DAL" or "DAN" or "DLI" or "DIM" or "DDI" or "CHA" or "RECTANG" or "CAPTURE"
            or "CHAMFER" or "MEASURE" or "EXPLODE" or "STRETCH" or "REVCLOUD" or "DIMSTYLE" or "DIMLINEAR" or "DIMRADIUS"
            or "DIMALIGNED" or "DIMANGULAR" or "DIMDIAMETER" or "A" or "B" or "C" or "D" or "E" or "F" or "H" or "L" or "M"
            or "O" or "S" or "T" or "U" or "V" or "X" or "Y" or "Z";
    }

    private static bool TryParseCoordinateInput(string text, CadPoint2D? basePt, out CadPoint2D result)
    {
        result = default;
        var input = text.Trim();
        bool relativeMode = input.StartsWith('@');
        if (relativeMode) input = input[1..].Trim();

        int polarIdx = input.IndexOf('<');
        // polarIdx > 0 requires a distance before '<'. A leading '<' falls to the comma form and
        // fails there. Once a '<' is found and parsing fails, false is returned without trying the
        // comma form.
        if (polarIdx > 0)
        {
            var distStr = input[..polarIdx].Trim();
            var angleStr = input[(polarIdx + 1)..].Trim();
            if (double.TryParse(distStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double dist) &&
                double.TryParse(angleStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double angleDeg))
            {
                double rad = angleDeg * Math.PI / 180.0;
                var origin = relativeMode && basePt.HasValue ? basePt.Value : new CadPoint2D(0.0, 0.0);
                result = new CadPoint2D(origin.X + (dist * Math.Cos(rad)), origin.Y + (dist * Math.Sin(rad)));
                return true;
            }
            return false;
        }

        // RemoveEmptyEntries makes "1,,2" split into two parts, which parse as (1,2). Any other
        // count of parts is rejected.
        var parts = input.Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
            double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
        {
            var origin = relativeMode && basePt.HasValue ? basePt.Value : new CadPoint2D(0.0, 0.0);
            result = new CadPoint2D(origin.X + x, origin.Y + y);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The toolkit generator exposes this method as a bindable command.
    /// </summary>
    [RelayCommand]
    public void CancelCurrentCommandAndSelection()
    {
        // Cancelling a polyline with two or more vertices commits it as an open polyline instead
        // of discarding it. In that case the selection and step state are left to
        // CommitActivePolyline.
        if (ActiveTool == CadActiveTool.Polyline && ActivePolylinePoints.Count >= 2)
        {
            CommitActivePolyline(closeLoop: false);
            return;
        }
        ResetInteractiveStepState();
        ClearAllSelections();
        if (ActiveTool != CadActiveTool.None)
        {
            ActiveTool = CadActiveTool.None;
            CommandPromptText = "명령:";
            StatusMessage = "명령이 취소되고 선택 모드로 전환되었습니다.";
        }
        else
        {
            CommandPromptText = "명령:";
            StatusMessage = "모든 객체 선택이 해제되었습니다.";
        }
        RequestCanvasRedraw?.Invoke();
    }

    /// <summary>
    /// Clears every per-step field shared by the tools but leaves ActiveTool unchanged, so callers
    /// decide whether the tool stays active.
    /// </summary>
    private void ResetInteractiveStepState()
    {
        ToolStep = 0;
        IsSelectingObjectsForModify = false;
        StepPoint1 = null;
        StepPoint2 = null;
        ActivePolylinePoints.Clear();
        PendingTargetEntity = null;
        AngularFirstLineEntity = null;
        StretchCrossingBoxes.Clear();
    }
}
