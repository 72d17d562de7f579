namespace DwgViewer.Engine.Models;

/// <summary>
/// Dimension style metadata from a DWG document's DimStyle table.
/// Contains key rendering parameters extracted at load time.
/// </summary>
public sealed class CadDimensionStyleInfo
{
    /// <summary>
    /// Defaults mirror the entity-level dimension defaults so a missing DimStyle entry renders like
    /// a new entity.
    /// </summary>
    public string Name { get; set; } = "ISO-25";

    /// <summary>Dimension text height (DIMTXT).</summary>
    public double TextHeight { get; set; } = 3.5;

    /// <summary>Arrow size (DIMASZ).</summary>
    public double ArrowSize { get; set; } = 2.5;

    /// <summary>Extension line offset from the definition point (DIMEXO).</summary>
    public double ExtensionLineOffset { get; set; } = 0.625;

    /// <summary>Extension line extension beyond the dim line (DIMEXE).</summary>
    public double ExtensionLineExtension { get; set; } = 1.25;

    /// <summary>Global scale factor for dimension measurement output (DIMSCALE).</summary>
    public double ScaleFactor { get; set; } = 1.0;

    /// <summary>Linear measurement factor (DIMLFAC).</summary>
    public double LinearScaleFactor { get; set; } = 1.0;

    /// <summary>Decimal places for dimension text (based on DIMDEC/DIMTDEC).</summary>
    public short DecimalPlaces { get; set; } = 2;

    /// <summary>Dimension line RGB color (DIMCLRD).</summary>
    public byte DimLineColorR { get; set; } = 255;
    /// <summary>
    /// DimLineColorG, DimLineColorB and DimLineAci are set alongside DimLineColorR and must be kept
    /// in step with it.
    /// </summary>
    public byte DimLineColorG { get; set; } = 68;
    public byte DimLineColorB { get; set; } = 68;
    public short DimLineAci { get; set; } = 1;

    /// <summary>Dimension text RGB color (DIMCLRT).</summary>
    public byte TextColorR { get; set; } = 226;
    public byte TextColorG { get; set; } = 232;
    public byte TextColorB { get; set; } = 240;
    public short TextAci { get; set; } = 7;

    /// <summary>Text style name (DIMTXSTY).</summary>
    public string TextStyleName { get; set; } = "Standard";
    /// <summary>
    /// The dimension style defaults to a different font file than the text style option's
    /// romans.shx.
    /// </summary>
    public string TextFontFile { get; set; } = "isocp.shx";
    public string TextBigFontFile { get; set; } = "whgtxt.shx";
    public float TextWidthFactor { get; set; } = 1f;
    public float TextObliqueDeg { get; set; }
    public bool TextIsBold { get; set; }

    /// <summary>Effective text height = TextHeight * ScaleFactor (min 1).</summary>
    public double EffectiveTextHeight => Math.Max(1.0, TextHeight * (ScaleFactor > 0.0001 ? ScaleFactor : 1.0));

    /// <summary>Effective arrow size = ArrowSize * ScaleFactor (min 0.8).</summary>
    public double EffectiveArrowSize => Math.Max(0.8, ArrowSize * (ScaleFactor > 0.0001 ? ScaleFactor : 1.0));

    /// <summary>Effective extension line offset.</summary>
    public double EffectiveExtOffset => Math.Max(0.2, ExtensionLineOffset * (ScaleFactor > 0.0001 ? ScaleFactor : 1.0));

    /// <summary>Effective extension line extension.</summary>
    public double EffectiveExtExtension => Math.Max(0.3, ExtensionLineExtension * (ScaleFactor > 0.0001 ? ScaleFactor : 1.0));

    /// <summary>Name + summary for UI ComboBox display.</summary>
    public string DisplayName => $"{Name} (H:{EffectiveTextHeight:0.##})";

    /// <summary>Display string for UI ComboBox summary.</summary>
    public string DisplaySummary => DisplayName;

    /// <summary>
    /// ComboBox items fall back to ToString, so it returns the same label as DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;

    /// <summary>Create a deep copy.</summary>
    public CadDimensionStyleInfo Clone() => new()
    {
        Name = Name,
        TextHeight = TextHeight,
        ArrowSize = ArrowSize,
        ExtensionLineOffset = ExtensionLineOffset,
        ExtensionLineExtension = ExtensionLineExtension,
        ScaleFactor = ScaleFactor,
        LinearScaleFactor = LinearScaleFactor,
        DecimalPlaces = DecimalPlaces,
        DimLineColorR = DimLineColorR,
        DimLineColorG = DimLineColorG,
        DimLineColorB = DimLineColorB,
        DimLineAci = DimLineAci,
        TextColorR = TextColorR,
        TextColorG = TextColorG,
        TextColorB = TextColorB,
        TextAci = TextAci,
        TextStyleName = TextStyleName,
        TextFontFile = TextFontFile,
        TextBigFontFile = TextBigFontFile,
        TextWidthFactor = TextWidthFactor,
        TextObliqueDeg = TextObliqueDeg,
        TextIsBold = TextIsBold
    };
}
