/*
 * Holds the state of the 2D CAD view model: the engine instance, undo and redo history, drawing
 * and annotation settings, plot options, command-line text, the layer lists and the current
 * entities. Most scalar fields use the CommunityToolkit [ObservableProperty] attribute, which
 * generates public properties with change notification, so the view can bind to them and see each
 * change. The collections are get-only, so their contents must be changed in place and a bound
 * control keeps the same instance. Defaults are chosen to agree with each other: each ByLayer flag
 * starts true, and ColorModeStatusText starts as "ByLayer" to match.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DwgViewer.App.Models;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel : ObservableObject
{
    /// <summary>
    /// Each view model creates its own engine, so engine state is not shared between open view
    /// models.
    /// </summary>
    private readonly Cad2DEngineService _engine = new Cad2DEngineService();
    /// <summary>
    /// Each undo or redo entry is a whole entity list, not a single change; the stacks are generic
    /// LIFO, so the most recent list pushed is restored first.
    /// </summary>
    private readonly Stack<List<CadRenderEntity>> _undoStack = new Stack<List<CadRenderEntity>>();
    private readonly Stack<List<CadRenderEntity>> _redoStack = new Stack<List<CadRenderEntity>>();
    /// <summary>
    /// Layer lists have their own undo and redo stacks, separate from the entity stacks, so layer
    /// history is not stored inside an entity entry.
    /// </summary>
    private readonly Stack<List<CadLayerItem>> _undoLayerStack = new Stack<List<CadLayerItem>>();
    private readonly Stack<List<CadLayerItem>> _redoLayerStack = new Stack<List<CadLayerItem>>();
    /// <summary>
    /// Starts as "L" rather than empty, so the field holds a command alias from the start.
    /// </summary>
    private string _lastCommandAlias = "L";
    /// <summary>
    /// Has a public setter, so callers may replace the whole parameter object instead of editing
    /// it.
    /// </summary>
    public CadArrayParameters CurrentArrayParameters { get; set; } = new CadArrayParameters();
    /// <summary>
    /// Starts true, and the badge text below starts in CTB wording to match it.
    /// </summary>
    [ObservableProperty] private bool _isColorDependentPlotStyle = true;
    [ObservableProperty] private string _plotStyleModeBadgeText = "CTB 모드";
    [ObservableProperty] private bool _isCoordinateVisible = true;

    public ObservableCollection<string> HatchPatternOptions { get; } = new ObservableCollection<string>
    {
        "ANSI31 (45° 사선)",
        "ANSI37 (교차 격자선)",
        "SOLID (단색 채우기)"
    };
    /// <summary>
    /// This default must stay character-for-character equal to the first HatchPatternOptions entry;
    /// if it does not, it matches no option in the list.
    /// </summary>
    [ObservableProperty] private string _hatchPatternName = "ANSI31 (45° 사선)";
    [ObservableProperty] private double _hatchSpacingMm = 3.0;
    /// <summary>
    /// Starts empty; entries are added in place because the property has no setter.
    /// </summary>
    public ObservableCollection<CadTextStyleOption> TextStyles { get; } = new ObservableCollection<CadTextStyleOption>();

    /// <summary>
    /// Starts empty and is filled in place, like the other get-only collections here.
    /// </summary>
    public ObservableCollection<CadBlockSheetRegion> BlockSheetRegions { get; } = new ObservableCollection<CadBlockSheetRegion>();
    public ObservableCollection<CadOpenDocumentTabItem> OpenDocumentTabs { get; } = new ObservableCollection<CadOpenDocumentTabItem>();

    /// <summary>
    /// Starts as an empty PartMasterItem rather than null.
    /// </summary>
    [ObservableProperty] private PartMasterItem _partItem = new PartMasterItem();
    [ObservableProperty] private string _windowTitle = "DwgViewer — 2D CAD";
    [ObservableProperty] private string _headerSummaryText = "도면을 불러오는 중...";
    [ObservableProperty] private string _currentFilePath = string.Empty;
    [ObservableProperty] private string _dwgVersionBadge = "AC1015";
    [ObservableProperty] private string _partTypeDisplay = "제품";
    [ObservableProperty] private string _statusMessage = "DWG/DXF 도면을 준비 중입니다...";
    [ObservableProperty] private string _cursorCoordText = "X: 0.00  Y: 0.00";

    /// <summary>
    /// These toggles all start on, so a fresh view shows grid, polar, object snap and line weights.
    /// </summary>
    [ObservableProperty] private bool _isGridEnabled = true;
    [ObservableProperty] private bool _isPolarEnabled = true;
    [ObservableProperty] private bool _isOsnapEnabled = true;
    [ObservableProperty] private bool _isLineWeightEnabled = true;

    /// <summary>
    /// The individual snap modes are separate flags from the IsOsnapEnabled master switch above,
    /// and they also all start on.
    /// </summary>
    [ObservableProperty] private bool _osnapEndpoint = true;
    [ObservableProperty] private bool _osnapMidpoint = true;
    [ObservableProperty] private bool _osnapCenter = true;
    [ObservableProperty] private bool _osnapQuadrant = true;
    [ObservableProperty] private bool _osnapIntersection = true;
    [ObservableProperty] private bool _osnapPerpendicular = true;
    [ObservableProperty] private bool _osnapTangent = true;
    [ObservableProperty] private bool _osnapNode = true;

    /// <summary>
    /// Lengths here are in millimetres.
    /// </summary>
    [ObservableProperty] private double _offsetDistanceMm = 10.0;
    [ObservableProperty] private double _filletRadiusMm = 2.0;
    [ObservableProperty] private double _chamferDistanceMm = 2.0;

    [ObservableProperty] private double _defaultTextHeightMm = 3.5;
    [ObservableProperty] private string _pendingTextContent = "확인 요망";

    /// <summary>
    /// 0.25 appears in LineWeightOptions, so this default matches one of its entries.
    /// </summary>
    [ObservableProperty] private double _selectedLineWeightMm = 0.25;
    [ObservableProperty] private string _selectedDrawingColorHex = "#F1F5F9";
    /// <summary>
    /// Each ByLayer flag is separate, so color, line weight and line type can each follow the layer
    /// or use an explicit value on its own.
    /// </summary>
    [ObservableProperty] private bool _useByLayerColor = true;
    [ObservableProperty] private bool _useByLayerLineWeight = true;
    [ObservableProperty] private bool _useByLayerLineType = true;
    [ObservableProperty] private string _colorModeStatusText = "ByLayer";

    // ── AutoCAD-style annotation combo boxes ──
    public ObservableCollection<CadColorComboOption> ColorComboOptions { get; } = new ObservableCollection<CadColorComboOption>
    {
        new CadColorComboOption { DisplayText = "ByLayer", SwatchHex = "#F1F5F9", IsByLayer = true, AciIndex = 7 },
        new CadColorComboOption { DisplayText = "빨강 (Red)", SwatchHex = "#FF0000", AciIndex = 1 },
        new CadColorComboOption { DisplayText = "노랑 (Yellow)", SwatchHex = "#FFFF00", AciIndex = 2 },
        new CadColorComboOption { DisplayText = "초록 (Green)", SwatchHex = "#00FF00", AciIndex = 3 },
        new CadColorComboOption { DisplayText = "하늘색 (Cyan)", SwatchHex = "#00FFFF", AciIndex = 4 },
        new CadColorComboOption { DisplayText = "파란색 (Blue)", SwatchHex = "#3B82F6", AciIndex = 5 },
        new CadColorComboOption { DisplayText = "선홍색 (Magenta)", SwatchHex = "#FF00FF", AciIndex = 6 },
        new CadColorComboOption { DisplayText = "흰색 (White)", SwatchHex = "#F1F5F9", AciIndex = 7 },
        new CadColorComboOption { DisplayText = "회색 (Gray)", SwatchHex = "#94A3B8", AciIndex = 8 },
        new CadColorComboOption { DisplayText = "주황 (Orange)", SwatchHex = "#F97316", AciIndex = 30 },
        new CadColorComboOption { DisplayText = "사용자 색상 선택...", SwatchHex = "#DC2626", IsCustomPicker = true, AciIndex = 1 }
    };

    /// <summary>
    /// The ByLayer entry has the same 0.25 mm weight as the explicit 0.25 entry but a thinner 1.6
    /// px preview; the explicit entries grow in preview thickness as weight grows, from 1.0 px at
    /// 0.05 mm to 5.6 px at 1.00 mm.
    /// </summary>
    public ObservableCollection<CadLineWeightComboOption> LineWeightComboOptions { get; } = new ObservableCollection<CadLineWeightComboOption>
    {
        new CadLineWeightComboOption { DisplayText = "도면층별", WeightMm = 0.25, IsByLayer = true, PreviewThicknessPx = 1.6 },
        new CadLineWeightComboOption { DisplayText = "0.05 mm", WeightMm = 0.05, PreviewThicknessPx = 1.0 },
        new CadLineWeightComboOption { DisplayText = "0.09 mm", WeightMm = 0.09, PreviewThicknessPx = 1.1 },
        new CadLineWeightComboOption { DisplayText = "0.13 mm", WeightMm = 0.13, PreviewThicknessPx = 1.3 },
        new CadLineWeightComboOption { DisplayText = "0.15 mm", WeightMm = 0.15, PreviewThicknessPx = 1.4 },
        new CadLineWeightComboOption { DisplayText = "0.18 mm", WeightMm = 0.18, PreviewThicknessPx = 1.6 },
        new CadLineWeightComboOption { DisplayText = "0.20 mm", WeightMm = 0.20, PreviewThicknessPx = 1.8 },
        new CadLineWeightComboOption { DisplayText = "0.25 mm", WeightMm = 0.25, PreviewThicknessPx = 2.0 },
        new CadLineWeightComboOption { DisplayText = "0.30 mm", WeightMm = 0.30, PreviewThicknessPx = 2.3 },
        new CadLineWeightComboOption { DisplayText = "0.35 mm", WeightMm = 0.35, PreviewThicknessPx = 2.6 },
        new CadLineWeightComboOption { DisplayText = "0.50 mm", WeightMm = 0.50, PreviewThicknessPx = 3.4 },
        new CadLineWeightComboOption { DisplayText = "0.70 mm", WeightMm = 0.70, PreviewThicknessPx = 4.4 },
        new CadLineWeightComboOption { DisplayText = "1.00 mm", WeightMm = 1.00, PreviewThicknessPx = 5.6 }
    };

    /// <summary>
    /// WPF dash arrays are in multiples of stroke thickness; CENTER2 {7, 2, 1.5, 2} gives a long
    /// dash, gap, short dash and gap. The ByLayer and Continuous entries set no DashArray.
    /// </summary>
    public ObservableCollection<CadLineTypeComboOption> LineTypeComboOptions { get; } = new ObservableCollection<CadLineTypeComboOption>
    {
        new CadLineTypeComboOption { DisplayText = "ByLayer", IsByLayer = true },
        new CadLineTypeComboOption { DisplayText = "Continuous (실선)" },
        new CadLineTypeComboOption { DisplayText = "DASHED2 (파선/은선)", IsDashed = true, DashArray = new System.Windows.Media.DoubleCollection { 4, 2 } },
        new CadLineTypeComboOption { DisplayText = "CENTER2 (1점쇄선/중심선)", IsCenterLine = true, DashArray = new System.Windows.Media.DoubleCollection { 7, 2, 1.5, 2 } },
        new CadLineTypeComboOption { DisplayText = "PHANTOM2 (2점쇄선/가상선)", IsPhantomLine = true, DashArray = new System.Windows.Media.DoubleCollection { 8, 2, 1.5, 2, 1.5, 2 } }
    };

    /// <summary>
    /// A shorter list of plain weight values, kept apart from the combo options above.
    /// </summary>
    public ObservableCollection<double> LineWeightOptions { get; } = new ObservableCollection<double>
    {
        0.18, 0.25, 0.35, 0.50, 0.70
    };

    /// <summary>
    /// The first entry's hex equals the swatch of the custom-picker entry in ColorComboOptions.
    /// </summary>
    public ObservableCollection<PdfColorOption> DrawingColorOptions { get; } = new ObservableCollection<PdfColorOption>
    {
        new PdfColorOption { Name = "빨강 (기본)", Hex = "#DC2626" },
        new PdfColorOption { Name = "파랑", Hex = "#2563EB" },
        new PdfColorOption { Name = "초록", Hex = "#16A34A" },
        new PdfColorOption { Name = "노랑", Hex = "#FACC15" },
        new PdfColorOption { Name = "하늘", Hex = "#38BDF8" },
        new PdfColorOption { Name = "주황", Hex = "#EA580C" },
        new PdfColorOption { Name = "보라", Hex = "#9333EA" },
        new PdfColorOption { Name = "순백", Hex = "#F8FAFC" }
    };

    /// <summary>
    /// Starts empty; entries are added in place later.
    /// </summary>
    public ObservableCollection<CadPlotStyleTable> AvailablePlotStyles { get; } = new ObservableCollection<CadPlotStyleTable>();
    [ObservableProperty] private bool _useMonochromeCtb = true;
    [ObservableProperty] private string _selectedPlotStyleFileName = "monochrome.ctb";
    /// <summary>
    /// Starts true, which agrees with the A3-sized default DrawingExtents below.
    /// </summary>
    [ObservableProperty] private bool _isPlotA3Paper = true;

    [ObservableProperty] private string _plotAreaSummaryText = "플롯 범위: 전체 도면 범위 (Extents)";

    /// <summary>
    /// Starts as the idle prompt text.
    /// </summary>
    [ObservableProperty]
    private string _commandPromptText = "명령:";

    [ObservableProperty]
    private string _commandInputText = string.Empty;

    /// <summary>
    /// Entries are added in place to this get-only collection.
    /// </summary>
    public ObservableCollection<string> CommandHistoryLogs { get; } = new ObservableCollection<string>();

    /// <summary>
    /// Holds every layer; it is private, and the view binds to FilteredLayers instead.
    /// </summary>
    private readonly ObservableCollection<CadLayerItem> _allLayers = new ObservableCollection<CadLayerItem>();
    /// <summary>
    /// Holds its own items rather than a view of _allLayers, so it must be refilled when either the
    /// layers or LayerSearchText change.
    /// </summary>
    public ObservableCollection<CadLayerItem> FilteredLayers { get; } = new ObservableCollection<CadLayerItem>();

    [ObservableProperty] private string _layerSearchText = string.Empty;
    public ObservableCollection<CadDimensionStyleInfo> DimensionStyles { get; } = new ObservableCollection<CadDimensionStyleInfo>();

    /// <summary>
    /// The setter is private, so only this class can replace the list; other code can still change
    /// its contents.
    /// </summary>
    public List<CadRenderEntity> Entities { get; private set; } = new List<CadRenderEntity>();
    /// <summary>
    /// Defaults to a 420 by 297 box at the origin, the A3 sheet size in millimetres.
    /// </summary>
    public CadBoundingBox2D DrawingExtents { get; private set; } = new CadBoundingBox2D(0, 0, 420, 297);

    /// <summary>
    /// Get-only lists that are cleared and refilled in place while a command runs.
    /// </summary>
    public List<CadPoint2D> ActivePolylinePoints { get; } = new List<CadPoint2D>();
    public List<CadBoundingBox2D> StretchCrossingBoxes { get; } = new List<CadBoundingBox2D>();

    /// <summary>
    /// Uses OrdinalIgnoreCase, so "C:\A.dwg" and "c:\a.dwg" count as the same confirmed path.
    /// </summary>
    private readonly HashSet<string> _overwriteConfirmedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private void OnArrayParamsRequested()
    {
        // ?.Invoke does nothing when no handler is attached, so a missing dialog handler cannot
        // throw here.
        RequestOpenArrayDialog?.Invoke();
    }
}
