using CommunityToolkit.Mvvm.ComponentModel;

namespace DwgViewer.Engine.Models;

/// <summary>
/// Observable VM tab container allowing multiple CAD files to stay open concurrently.
/// </summary>
public partial class CadOpenDocumentTabItem : ObservableObject
{
    /// <summary>Unique identifier for this open tab.</summary>
    public Guid TabId { get; init; } = Guid.NewGuid();

    /// <summary>Associated part master metadata mapping.</summary>
    public PartMasterItem PartItem { get; set; } = new();

    /// <summary>
    /// Changing TabHeader also raises TabTitle, because TabTitle only wraps it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TabTitle))]
    private string _tabHeader = "새 도면";

    public string TabTitle { get => TabHeader; set => TabHeader = value; }

    /// <summary>
    /// IsSelected and IsActive are aliases of IsActiveTab, whose change notification also raises
    /// both of them.
    /// </summary>
    public bool IsSelected
    {
        get => IsActiveTab;
        set => IsActiveTab = value;
    }

    public bool IsActive
    {
        get => IsActiveTab;
        set => IsActiveTab = value;
    }

    [ObservableProperty] private string _filePath = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelected))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private bool _isActiveTab;

    /// <summary>
    /// This is left null until it is assigned, unlike the other string members that have defaults.
    /// </summary>
    public string SelectedDimensionStyleName { get; set; }
    public string SelectedDimStyleName { get => SelectedDimensionStyleName; set => SelectedDimensionStyleName = value; }

    /// <summary>Parsed DWG version description.</summary>
    public string DwgVersionBadge { get; set; } = "AC1015";

    /// <summary>Indicates whether plot styling depends on color indices.</summary>
    public bool IsColorDependentPlotStyle { get; set; } = true;

    /// <summary>Layer metadata items.</summary>
    public List<CadLayerItem> Layers { get; set; } = [];

    /// <summary>Available Dimension Styles extracted from the document's DimStyle Table.</summary>
    public List<CadDimensionStyleInfo> DimensionStyles { get; set; } = [];

    /// <summary>Available font/text styles extracted from the document's Text Style Table.</summary>
    public List<CadTextStyleOption> TextStyles { get; set; } = [];

    /// <summary>The currently active or target layer for commands and new entities.</summary>
    public string ActiveLayerName { get; set; } = "0";

    /// <summary>Main render entities scene collection.</summary>
    public List<CadRenderEntity> Entities { get; set; } = [];

    /// <summary>
    /// INSERT block reference regions in the Model space of a master catalog drawing.
    /// Empty for detail-sheet DWG files.
    /// </summary>
    public List<CadBlockSheetRegion> BlockSheetRegions { get; set; } = [];

    /// <summary>Extents serving as the logical zoom anchor.</summary>
    public CadBoundingBox2D DrawingExtents { get; set; } = new(0, 0, 420.0, 297.0);

    /// <summary>Undo entity snapshots stack.</summary>
    public List<List<CadRenderEntity>> UndoHistory { get; set; } = [];

    /// <summary>Redo entity snapshots stack.</summary>
    public List<List<CadRenderEntity>> RedoHistory { get; set; } = [];

    /// <summary>Undo layer snapshots stack.</summary>
    public List<List<CadLayerItem>> UndoLayerHistory { get; set; } = [];

    /// <summary>Redo layer snapshots stack.</summary>
    public List<List<CadLayerItem>> RedoLayerHistory { get; set; } = [];

    /// <summary>User-defined custom plot window area recorded for this tab.</summary>
    public CadBoundingBox2D? CustomPlotWindowBounds { get; set; } = null;

    /// <summary>Flag denoting whether this tab overrides plot borders with the window frame.</summary>
    public bool UsePlotWindowArea { get; set; } = false;
}
