/*
 * Describes one text style choice for a picker; StyleName, FontFile, DefaultWidthFactor,
 * DefaultObliqueDeg and DefaultIsBold each have an alias property that reads and writes the same
 * value.
 */
namespace DwgViewer.Engine.Models;

/// <summary>
/// Available font/text style options for the style picker.
/// </summary>
public sealed class CadTextStyleOption
{
    public string StyleName { get; set; } = "Standard";
    /// <summary>
    /// Alias of StyleName, so setting Name also changes StyleName; FontFileName, WidthFactor,
    /// ObliqueDeg and IsBold work the same way.
    /// </summary>
    public string Name { get => StyleName; set => StyleName = value; }
    public string FontFile { get; set; } = "romans.shx";
    public string FontFileName { get => FontFile; set => FontFile = value; }
    public string BigFontFile { get; set; } = "whgtxt.shx";
    public float DefaultWidthFactor { get; set; } = 1.0f;
    public float WidthFactor { get => DefaultWidthFactor; set => DefaultWidthFactor = value; }
    public float DefaultObliqueDeg { get; set; } = 0f;
    public float ObliqueDeg { get => DefaultObliqueDeg; set => DefaultObliqueDeg = value; }
    public bool DefaultIsBold { get; set; } = false;
    public bool IsBold { get => DefaultIsBold; set => DefaultIsBold = value; }
    public double FixedHeight { get; set; }
    /// <summary>
    /// With the defaults this gives "Standard (romans.shx)"; DisplayText and ToString return the
    /// same string.
    /// </summary>
    public string DisplayName => StyleName + " (" + FontFile + ")";
    public string DisplayText => DisplayName;
    public override string ToString() => DisplayName;
}
