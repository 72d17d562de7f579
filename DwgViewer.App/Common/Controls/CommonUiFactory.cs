/*
 * Builds and styles WPF controls from code so they match controls styled in markup. Each creator
 * sets a few properties, then looks up a named style in application resources through TryGetStyle.
 * The style is applied only if found, so a missing resource leaves the default look instead of
 * throwing. The Apply methods restyle controls that already exist; the Create methods call them or
 * repeat the same lookup. CreateStyledButton skips resources and sets fixed colours directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DwgViewer.App.Common.Controls;

/// <summary>
/// 코드 비하인드에서 조립하는 UI 요소에 공통 스타일을 적용하는 공용 UI 팩토리 클래스
/// </summary>
public static class CommonUiFactory
{
    /// <summary>
    /// Application.Current.Resources 사전에서 지정한 키로 Style을 안전하게 조회합니다.
    /// </summary>
    public static Style? TryGetStyle(string key)
    {
        // Returns null when there is no running Application or the key is unknown. The as cast
        // also yields null when the key names something other than a Style.
        return Application.Current?.TryFindResource(key) as Style;
    }

    /// <summary>
    /// HexString 색상을 Brush 객체로 변환합니다.
    /// </summary>
    public static SolidColorBrush BrushFromHex(string hex)
    {
        // Accepts text BrushConverter understands, such as #RRGGBB or a colour name. Text it
        // cannot parse makes the converter throw.
        return (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
    }

    /// <summary>
    /// 기존 TextBox에 CommonTextBoxStyle을 일괄 적용합니다.
    /// </summary>
    public static void ApplyTextBoxStyle(TextBox tb)
    {
        var style = TryGetStyle("CommonTextBoxStyle");
        // An unresolved style leaves whatever style the box already had.
        if (style != null) tb.Style = style;
    }

    /// <summary>
    /// 기존 다중 라인 TextBox에 CommonMultilineTextBoxStyle을 일괄 적용합니다.
    /// </summary>
    public static void ApplyMultilineTextBoxStyle(TextBox tb)
    {
        var style = TryGetStyle("CommonMultilineTextBoxStyle");
        if (style != null) tb.Style = style;
    }

    /// <summary>
    /// 기존 ComboBox에 ModernDarkComboBoxStyle을 일괄 적용합니다.
    /// </summary>
    public static void ApplyComboBoxStyle(ComboBox cb, bool isEditable = false)
    {
        // IsEditable is always overwritten, even when the style lookup fails.
        cb.IsEditable = isEditable;
        var style = TryGetStyle("ModernDarkComboBoxStyle");
        if (style != null) cb.Style = style;
    }

    /// <summary>
    /// 공통 스타일이 적용된 단일 라인 TextBox를 생성합니다.
    /// </summary>
    public static TextBox CreateTextBox(string? text = null, string? tooltip = null, double height = 34.0, double width = double.NaN, string? initialText = null, string? toolTip = null)
    {
        // Text and tooltip each have two spellings. initialText wins over text, and toolTip wins
        // over tooltip, so CreateTextBox("a", initialText: "b") shows "b".
        var tb = new TextBox
        {
            Text = initialText ?? text ?? string.Empty,
            Height = height,
            ToolTip = toolTip ?? tooltip
        };
        // NaN means no explicit width, so the box sizes from its layout.
        if (!double.IsNaN(width))
        {
            tb.Width = width;
        }

        ApplyTextBoxStyle(tb);
        return tb;
    }

    /// <summary>
    /// 공통 스타일이 적용된 다중 라인 TextBox를 생성합니다.
    /// </summary>
    public static TextBox CreateMultilineTextBox(double height = 60.0, string? tooltip = null)
    {
        var tb = new TextBox
        {
            Height = height,
            ToolTip = tooltip
        };
        ApplyMultilineTextBoxStyle(tb);
        return tb;
    }

    /// <summary>
    /// ModernDarkComboBoxStyle이 적용된 ComboBox를 생성합니다.
    /// </summary>
    public static ComboBox CreateComboBox(bool isEditable = false, double height = 34.0, string? tooltip = null, double width = double.NaN, string? toolTip = null)
    {
        var cb = new ComboBox
        {
            IsEditable = isEditable,
            Height = height,
            ToolTip = toolTip ?? tooltip
        };
        if (!double.IsNaN(width))
        {
            cb.Width = width;
        }

        // ApplyComboBoxStyle sets IsEditable again to the same value before styling.
        ApplyComboBoxStyle(cb, isEditable);
        return cb;
    }

    /// <summary>
    /// CommonCheckBoxStyle이 적용된 CheckBox를 생성합니다.
    /// </summary>
    public static CheckBox CreateCheckBox(string? content = null, bool isChecked = false)
    {
        var cb = new CheckBox
        {
            Content = content,
            IsChecked = isChecked
        };
        var style = TryGetStyle("CommonCheckBoxStyle");
        if (style != null) cb.Style = style;
        return cb;
    }

    /// <summary>
    /// 범용 액션 버튼(CommonActionButtonStyle)을 생성합니다.
    /// </summary>
    public static Button CreateActionButton(object content, string? tooltip = null, double height = 34.0, Thickness? padding = null)
    {
        var btn = new Button
        {
            Content = content,
            Height = height,
            ToolTip = tooltip
        };
        var style = TryGetStyle("CommonActionButtonStyle");
        if (style != null)
        {
            btn.Style = style;
        }

        // A local Padding value takes precedence over the style's setter; null leaves the style's
        // own padding. The primary and outline creators follow the same steps with a different
        // style key.
        if (padding.HasValue)
        {
            btn.Padding = padding.Value;
        }

        return btn;
    }

    /// <summary>
    /// 핵심 실행 버튼(ModernPrimaryButtonStyle)을 생성합니다.
    /// </summary>
    public static Button CreatePrimaryButton(object content, string? tooltip = null, double height = 34.0, Thickness? padding = null)
    {
        var btn = new Button
        {
            Content = content,
            Height = height,
            ToolTip = tooltip
        };
        var style = TryGetStyle("ModernPrimaryButtonStyle");
        if (style != null)
        {
            btn.Style = style;
        }

        if (padding.HasValue)
        {
            btn.Padding = padding.Value;
        }

        return btn;
    }

    /// <summary>
    /// 보조 기능 버튼(CommonOutlineButtonStyle)을 생성합니다.
    /// </summary>
    public static Button CreateOutlineButton(object content, string? tooltip = null, double height = 34.0, Thickness? padding = null)
    {
        var btn = new Button
        {
            Content = content,
            Height = height,
            ToolTip = tooltip
        };
        var style = TryGetStyle("CommonOutlineButtonStyle");
        if (style != null)
        {
            btn.Style = style;
        }

        if (padding.HasValue)
        {
            btn.Padding = padding.Value;
        }

        return btn;
    }

    /// <summary>
    /// Solid-colour button for code-built windows; callers set MinWidth, Margin, ToolTip and Click.
    /// </summary>
    public static Button CreateStyledButton(string text, Color background, Brush foreground)
    {
        // Colours, border and weight are local values, so they take precedence over setters of any
        // implicit Button style for those properties.
        return new Button
        {
            Content = text,
            Height = 34.0,
            Padding = new Thickness(14, 0, 14, 0),
            Background = new SolidColorBrush(background),
            Foreground = foreground,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold
        };
    }

    /// <summary>
    /// Wraps the foreground colour in a new brush and delegates to the overload above.
    /// </summary>
    public static Button CreateStyledButton(string text, Color background, Color foreground)
        => CreateStyledButton(text, background, new SolidColorBrush(foreground));

    /// <summary>
    /// 필터 칩 토글 버튼(ModernFilterChipStyle)을 생성합니다.
    /// </summary>
    public static ToggleButton CreateFilterChipToggleButton(object content, object? tag = null, double height = 32.0)
    {
        var tb = new ToggleButton
        {
            Content = content,
            Tag = tag,
            Height = height
        };
        var style = TryGetStyle("ModernFilterChipStyle");
        if (style != null)
        {
            tb.Style = style;
        }

        return tb;
    }

    /// <summary>
    /// 기존 DataGrid에 ModernDataGridColumnHeaderStyle, ModernDataGridRowStyle, ModernDataGridCellStyle을 일괄 적용합니다.
    /// </summary>
    public static void ApplyStandardDataGridStyles(DataGrid grid)
    {
        // Colours are local values, so the grid keeps them even when the resource styles are
        // missing. The three styles are looked up independently, and each is applied only if
        // found.
        grid.Background = BrushFromHex("#111827");
        grid.Foreground = BrushFromHex("#E2E8F0");
        grid.BorderThickness = new Thickness(0);
        grid.HorizontalGridLinesBrush = BrushFromHex("#1E293B");
        grid.VerticalGridLinesBrush = BrushFromHex("#1E293B");

        var headerStyle = TryGetStyle("ModernDataGridColumnHeaderStyle");
        if (headerStyle != null) grid.ColumnHeaderStyle = headerStyle;

        var rowStyle = TryGetStyle("ModernDataGridRowStyle");
        if (rowStyle != null) grid.RowStyle = rowStyle;

        var cellStyle = TryGetStyle("ModernDataGridCellStyle");
        if (cellStyle != null) grid.CellStyle = cellStyle;
    }
}
