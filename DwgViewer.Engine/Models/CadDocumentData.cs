using CommunityToolkit.Mvvm.ComponentModel;

namespace DwgViewer.Engine.Models;

/// <summary>
/// Represents a block reference region in the master drawing's Model space
/// that can be selected for publishing as an individual publication.
/// </summary>
public partial class CadBlockSheetRegion : ObservableObject
{
    /// <summary>
    /// Regions start selected so every region is included in publishing unless the user deselects
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>Index of this region (0-based).</summary>
    public int Index { get; set; }

    /// <summary>Name of the INSERT block referenced in this region.</summary>
    public string BlockName { get; set; } = string.Empty;

    /// <summary>
    /// DrawingTitle and PartNo are aliases that read and write SheetTitle and PartNoText.
    /// </summary>
    public string DrawingTitle { get => SheetTitle; set => SheetTitle = value; }

    /// <summary>Sheet name from SheetCover attribute.</summary>
    public string SheetTitle { get; set; } = string.Empty;

    public string PartNo { get => PartNoText; set => PartNoText = value; }

    /// <summary>PART NO from SheetCover attribute.</summary>
    public string PartNoText { get; set; } = string.Empty;

    /// <summary>Total entity count in this region.</summary>
    public int EntityCount { get; set; }

    /// <summary>World-coordinate bounding box of this region.</summary>
    public CadBoundingBox2D Bounds { get; set; }

    /// <summary>Human-readable size summary (e.g. "420.0 × 297.0 mm").</summary>
    public string SizeSummary => $"{Bounds.Width:0.0} × {Bounds.Height:0.0} mm ({OrientationLabel})";

    /// <summary>Landscape or Portrait determined from bounds aspect ratio.</summary>
    public string OrientationLabel => Bounds.Width >= Bounds.Height ? "가로" : "세로";

    /// <summary>World-coordinate bounding box summary for sorting and diagnostics.</summary>
    public string CoordSummary => $"X:{Bounds.MinX:0.0}~{Bounds.MaxX:0.0}, Y:{Bounds.MinY:0.0}~{Bounds.MaxY:0.0}";

    /// <summary>Display label for UI controls.</summary>
    public string DisplayName
    {
        // The label adds detail in steps: the part number when present, otherwise the sheet title,
        // otherwise the size summary; Index is padded to two digits, e.g. "#03".
        get
        {
            if (string.IsNullOrWhiteSpace(PartNoText))
            {
                if (string.IsNullOrWhiteSpace(SheetTitle))
                    return $"#{Index:00}  {BlockName} ({SizeSummary})";
                return $"#{Index:00}  {SheetTitle} ({BlockName})";
            }

            return $"#{Index:00}  [{PartNoText}] {SheetTitle} ({BlockName})";
        }
    }
}

/// <summary>
/// Represents an entire document, such as a DWG drawing or DXF blueprint,
/// which can be easily serialized or loaded by any CAD format adapter.
/// </summary>
public sealed class CadDocumentData
{
    /// <summary>Base file name of the open drawing.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Absolute file system path of the drawing.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>The AutoCAD DWG version dynamically parsed.</summary>
    public string DwgVersionText { get; set; } = "AC1015 (AutoCAD 2000)";

    /// <summary>Flag indicating if the drawing uses Color-dependent plot styles.</summary>
    public bool IsColorDependentPlotStyle { get; set; } = true;

    /// <summary>All layers available in the drawing.</summary>
    public List<CadLayerItem> Layers { get; set; } = [];

    /// <summary>Available Dimension Styles extracted from the document's DimStyle Table.</summary>
    public List<CadDimensionStyleInfo> DimensionStyles { get; set; } = [];

    /// <summary>Available font/text styles extracted from the document's Text Style Table.</summary>
    public List<CadTextStyleOption> TextStyles { get; set; } = [];

    /// <summary>List of isolated entity structures ready for WPF Binding.</summary>
    public List<CadRenderEntity> Entities { get; set; } = [];

    /// <summary>
    /// Block reference regions found in the Model space of a master/catalog drawing.
    /// One entry per INSERT block, sorted by position (X then Y).
    /// </summary>
    public List<CadBlockSheetRegion> BlockSheetRegions { get; set; } = [];

    /// <summary>Extents serving as the default zoom target.</summary>
    public CadBoundingBox2D Extents { get; set; } = new(0, 0, 420.0, 297.0);
}
