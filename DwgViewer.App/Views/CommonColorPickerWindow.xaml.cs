/*
 * A modal color picker that keeps the current color as hue, saturation and value fields and
 * rebuilds every control from them. Drags on the saturation/value square and hue bar, the RGB
 * sliders, the hex text box and the preset swatch buttons each write new HSV values and then call
 * UpdateAllUiFromCurrentHsv. That method recomputes the hex string, preview, sliders, labels and
 * indicator positions. A suppress flag set during that refresh stops the slider and text-box
 * handlers from feeding back. Callers use TryPickColor, which shows the dialog and hands back the
 * hex only when Apply closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DwgViewer.App.Views;

public partial class CommonColorPickerWindow : Window
{
    /// <summary>
    /// BuildQuickSwatches turns each entry into a button, and clicking a button applies that hex.
    /// </summary>
    private static readonly string[] PresetSwatches =
    {
        "#DC2626", "#EF4444", "#F97316", "#F59E0B", "#EAB308", "#FACC15", "#84CC16", "#22C55E", "#10B981", "#14B8A6",
        "#06B6D4", "#0EA5E9", "#2563EB", "#3B82F6", "#6366F1", "#8B5CF6", "#A855F7", "#D946EF", "#EC4899", "#F43F5E",
        "#FFFFFF", "#CBD5E1", "#64748B", "#0F172A"
    };

    private double _hue;
    private double _saturation = 0.85;
    private double _value = 0.86;
    private bool _isDraggingSv;
    private bool _isDraggingHue;
    /// <summary>
    /// True only while UpdateAllUiFromCurrentHsv writes to controls, so the slider and text
    /// handlers return early instead of re-entering.
    /// </summary>
    private bool _suppressUiEvents;

    public string SelectedColorHex { get; private set; } = "#DC2626";

    public CommonColorPickerWindow(string initialHex)
    {
        InitializeComponent();
        BuildQuickSwatches();
        
        // The initial color is applied on Loaded because the canvases have no laid-out size in the
        // constructor, and the thumbs would be placed as if the area were 1 pixel wide.
        Loaded += (_, _) =>
        {
            ApplyHexColor(string.IsNullOrWhiteSpace(initialHex) ? "#DC2626" : initialHex);
        };
    }

    /// <summary>
    /// A null owner leaves the dialog unowned, and on cancel pickedHex is the caller's initialHex
    /// unchanged, even if it was blank.
    /// </summary>
    public static bool TryPickColor(Window owner, string initialHex, out string pickedHex)
    {
        var dialog = new CommonColorPickerWindow(initialHex);
        if (owner != null)
        {
            dialog.Owner = owner;
        }

        if (dialog.ShowDialog() == true)
        {
            pickedHex = dialog.SelectedColorHex;
            return true;
        }

        pickedHex = initialHex;
        return false;
    }

    private void BuildQuickSwatches()
    {
        QuickSwatchesGrid.Children.Clear();
        foreach (var hex in PresetSwatches)
        {
            var color = ParseHexOrDefault(hex, Colors.Red);
            var button = new Button
            {
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                ToolTip = hex
            };
            // Each iteration captures its own hex, so every button applies its own swatch.
            button.Click += (_, _) => ApplyHexColor(hex);
            QuickSwatchesGrid.Children.Add(button);
        }
    }

    #region Color Space Conversions

    private void ApplyHexColor(string hex)
    {
        // An unparseable hex falls back to 220,38,38, which is the same color as the #DC2626
        // default.
        var color = ParseHexOrDefault(hex, System.Windows.Media.Color.FromRgb(220, 38, 38));
        RgbToHsv(color.R, color.G, color.B, out _hue, out _saturation, out _value);
        UpdateAllUiFromCurrentHsv(updateHexBox: true);
    }

    private void UpdateAllUiFromCurrentHsv(bool updateHexBox)
    {
        // The finally block clears the flag even if a control update throws, so later user input
        // is not silently ignored.
        _suppressUiEvents = true;
        try
        {
            // 1. Update Hue Base Square Backdrop Rectangle (1.0, 1.0, PureHue)
            var pureHueColor = HsvToRgb(_hue, 1.0, 1.0);
            SvBaseHueRect.Fill = new SolidColorBrush(pureHueColor);

            // 2. Compute main color combinations
            var finalColor = HsvToRgb(_hue, _saturation, _value);
            // Uppercase two-digit hex per channel, for example R=220, G=38, B=38 gives "#DC2626".
            SelectedColorHex = $"#{finalColor.R:X2}{finalColor.G:X2}{finalColor.B:X2}";

            // 3. Update UI Display Fill Box
            PreviewColorBorder.Background = new SolidColorBrush(finalColor);

            // 4. Update slider settings and labels
            SliderR.Value = finalColor.R;
            // Each slider assignment raises ValueChanged. Without the suppress flag, setting R
            // first would recompute HSV from the new R mixed with the old G and B.
            SliderG.Value = finalColor.G;
            SliderB.Value = finalColor.B;
            TextR.Text = finalColor.R.ToString();
            TextG.Text = finalColor.G.ToString();
            TextB.Text = finalColor.B.ToString();

            // 5. Update Hex input textbox (avoid triggers feedback loops)
            if (updateHexBox)
            {
                // Skipped when the change came from the hex box itself, so text the user is typing
                // is not rewritten under them.
                HexInputBox.Text = SelectedColorHex;
            }

            UpdateCanvasIndicators();
        }
        finally
        {
            _suppressUiEvents = false;
        }
    }

    private void UpdateCanvasIndicators()
    {
        // Before layout, ActualWidth and ActualHeight are 0, and the floor of 1 avoids dividing by
        // or scaling with zero.
        var width = Math.Max(1.0, SvCanvasGrid.ActualWidth);
        var height = Math.Max(1.0, SvCanvasGrid.ActualHeight);

        // Square Selector Thumb Coordinates (thumb diameter = 14px)
        var thumbX = (_saturation * width) - 7.0;
        // Value runs top to bottom, so v=1 puts the thumb at the top edge.
        var thumbY = ((1.0 - _value) * height) - 7.0;
        // The clamp lets the 14px thumb overhang each edge by at most 5px. For example, with width
        // 200 and saturation 1, thumbX is 193, which is clamped to 191.
        Canvas.SetLeft(SvSelectorThumb, Math.Clamp(thumbX, -5.0, width - 9.0));
        Canvas.SetTop(SvSelectorThumb, Math.Clamp(thumbY, -5.0, height - 9.0));

        // Hue Bar Indicator Y-position
        var hueHeight = Math.Max(1.0, HueBarGrid.ActualHeight);
        // Hue maps linearly down the bar. With hue 180 and height 200, the 5px indicator is
        // centered at 100, so its top is 97.5.
        var hueY = (_hue / 360.0 * hueHeight) - 2.5;
        // The inner Max keeps the clamp's upper bound from dropping below 0 on a bar shorter than
        // 5px, because Math.Clamp throws when min exceeds max.
        Canvas.SetTop(HueIndicatorBar, Math.Clamp(hueY, 0.0, Math.Max(0.0, hueHeight - 5.0)));
    }

    #endregion

    #region Mouse Event Handlers

    private void SvCanvasGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingSv = true;
        // Capture keeps move and up events arriving when the pointer leaves the square, and
        // UpdateSvFromPoint clamps those outside points to the edges.
        SvCanvasGrid.CaptureMouse();
        UpdateSvFromPoint(e.GetPosition(SvCanvasGrid));
    }

    private void SvCanvasGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingSv) return;
        UpdateSvFromPoint(e.GetPosition(SvCanvasGrid));
    }

    private void SvCanvasGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingSv) return;
        _isDraggingSv = false;
        SvCanvasGrid.ReleaseMouseCapture();
    }

    private void UpdateSvFromPoint(System.Windows.Point pt)
    {
        var width = Math.Max(1.0, SvCanvasGrid.ActualWidth);
        var height = Math.Max(1.0, SvCanvasGrid.ActualHeight);
        // For example, point (50, 30) in a 200x120 square gives saturation 0.25 and value 0.75.
        _saturation = Math.Clamp(pt.X / width, 0.0, 1.0);
        _value = Math.Clamp(1.0 - (pt.Y / height), 0.0, 1.0);
        UpdateAllUiFromCurrentHsv(updateHexBox: true);
    }

    private void HueBarGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingHue = true;
        HueBarGrid.CaptureMouse();
        UpdateHueFromPoint(e.GetPosition(HueBarGrid));
    }

    private void HueBarGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingHue) return;
        UpdateHueFromPoint(e.GetPosition(HueBarGrid));
    }

    private void HueBarGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingHue) return;
        _isDraggingHue = false;
        HueBarGrid.ReleaseMouseCapture();
    }

    private void UpdateHueFromPoint(System.Windows.Point pt)
    {
        var height = Math.Max(1.0, HueBarGrid.ActualHeight);
        // The bottom edge is held just under 360, so hue stays in the 0 to 360 range that
        // HsvToRgb's sectors expect.
        _hue = Math.Clamp(pt.Y / height * 360.0, 0.0, 359.9);
        UpdateAllUiFromCurrentHsv(updateHexBox: true);
    }

    private void RgbSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressUiEvents) return;

        // Slider values are doubles, so they are rounded and clamped before the byte cast.
        byte r = (byte)Math.Clamp(Math.Round(SliderR.Value), 0, 255);
        byte g = (byte)Math.Clamp(Math.Round(SliderG.Value), 0, 255);
        byte b = (byte)Math.Clamp(Math.Round(SliderB.Value), 0, 255);

        // Any gray loses its previous hue here, because RgbToHsv returns hue 0 when all channels
        // are equal.
        RgbToHsv(r, g, b, out _hue, out _saturation, out _value);
        UpdateAllUiFromCurrentHsv(updateHexBox: true);
    }

    private void HexInputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressUiEvents) return;

        var text = HexInputBox.Text.Trim();
        // Input is accepted with or without a leading '#'.
        if (!text.StartsWith('#')) text = "#" + text;

        // Only the six-digit form is parsed. Shorter partial input is ignored until complete, and
        // non-hex characters make ConvertFromString throw, which the catch swallows.
        if (text.Length == 7)
        {
            try
            {
                var converted = System.Windows.Media.ColorConverter.ConvertFromString(text);
                if (converted is System.Windows.Media.Color c)
                {
                    RgbToHsv(c.R, c.G, c.B, out _hue, out _saturation, out _value);
                    // Passing false leaves the box text as the user typed it, including its case
                    // and lack of '#'.
                    UpdateAllUiFromCurrentHsv(updateHexBox: false);
                }
            }
            catch
            {
                // Ignore invalid color strings while user is typing
            }
        }
    }

    #endregion

    #region Button Event Handlers

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to true is what makes ShowDialog in TryPickColor return true.
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    #endregion

    #region Color Conversion Math Routines

    private static System.Windows.Media.Color ParseHexOrDefault(string hex, System.Windows.Media.Color fallback)
    {
        try
        {
            // ConvertFromString also accepts named colors and #AARRGGBB, but callers read only R,
            // G and B, so alpha is dropped.
            var converted = System.Windows.Media.ColorConverter.ConvertFromString(hex);
            if (converted is System.Windows.Media.Color c)
            {
                return c;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private static System.Windows.Media.Color HsvToRgb(double h, double s, double v)
    {
        var chroma = v * s;
        // x is the second-largest channel before offset. With h=90, (1.5 % 2) - 1 is 0.5, so x =
        // 0.5 × chroma. With s=v=1, that sector yields R=128 and G=255.
        var x = chroma * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
        // m lifts every channel so that the largest equals v.
        var m = v - chroma;

        double r, g, b;
        if (h < 60) { r = chroma; g = x; b = 0; }
        else if (h < 120) { r = x; g = chroma; b = 0; }
        else if (h < 180) { r = 0; g = chroma; b = x; }
        else if (h < 240) { r = 0; g = x; b = chroma; }
        else if (h < 300) { r = x; g = 0; b = chroma; }
        else { r = chroma; g = 0; b = x; }

        byte rb = (byte)Math.Clamp(Math.Round((r + m) * 255.0), 0, 255);
        byte gb = (byte)Math.Clamp(Math.Round((g + m) * 255.0), 0, 255);
        byte bb = (byte)Math.Clamp(Math.Round((b + m) * 255.0), 0, 255);

        return System.Windows.Media.Color.FromRgb(rb, gb, bb);
    }

    private static void RgbToHsv(byte r, byte g, byte b, out double h, out double s, out double v)
    {
        double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double delta = max - min;

        // A gray has no defined hue, so hue is set to 0.
        if (delta <= 0.000001)
        {
            h = 0;
        }
        else if (Math.Abs(max - rf) <= 0.000001)
        {
            // C# % keeps the sign of the dividend, so this can be negative. For example, 255,0,128
            // gives about -30.1, which becomes 329.9 below.
            h = 60.0 * (((gf - bf) / delta) % 6.0);
        }
        else if (Math.Abs(max - gf) <= 0.000001)
        {
            h = 60.0 * (((bf - rf) / delta) + 2.0);
        }
        else
        {
            h = 60.0 * (((rf - gf) / delta) + 4.0);
        }

        if (h < 0.0) h += 360.0;

        // Black has max 0, so saturation is forced to 0 instead of dividing by zero.
        s = max <= 0.000001 ? 0.0 : delta / max;
        v = max;
    }

    #endregion
}
