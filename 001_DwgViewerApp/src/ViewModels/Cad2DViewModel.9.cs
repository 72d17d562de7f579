using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DwgViewer.App.Services;
using DwgViewer.Engine.Drawing;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Parsing;
using DwgViewer.Engine.Rendering;
using DwgViewer.Engine.Services;
using DwgViewer.Engine.Text;
using Microsoft.Win32;
using DxMat3 = System.Numerics.Matrix3x2;
using DxPoint = System.Numerics.Vector2;

namespace DwgViewer.App.ViewModels;

public partial class Cad2DViewModel : ObservableObject
{
    /// <summary>인라인 문자열 기울기(도).</summary>
    [ObservableProperty]
    private double _inlineTextObliqueDeg;

    /// <summary>Open Documents / Draft 탭 전환.</summary>
    [ObservableProperty]
    private CadOpenDocumentTabItem? _activeDocumentTab;

    /// <summary>
    /// Each underscored field becomes a generated public property, such as PartItem, that raises
    /// PropertyChanged only when the new value differs. Bindings must target that property, not the
    /// field.
    /// </summary>
    [ObservableProperty]
    private PartMasterItem _partItem;

    [ObservableProperty]
    private string _windowTitle;

    [ObservableProperty]
    private string _headerSummaryText;

    [ObservableProperty]
    private string _currentFilePath;

    [ObservableProperty]
    private string _dwgVersionBadge;

    [ObservableProperty]
    private string _partTypeDisplay;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private string _cursorCoordText;

    /// <summary>
    /// These counts are plain ints with no clamping here, so whichever code sets them decides their
    /// range.
    /// </summary>
    [ObservableProperty]
    private int _totalEntityCount;

    [ObservableProperty]
    private int _selectedEntityCount;

    [ObservableProperty]
    private bool _isGridEnabled;

    [ObservableProperty]
    private bool _isSnapEnabled;

    [ObservableProperty]
    private bool _isOrthoEnabled;

    [ObservableProperty]
    private bool _isPolarEnabled;

    [ObservableProperty]
    private bool _isOsnapEnabled;

    [ObservableProperty]
    private bool _isLineWeightEnabled;

    [ObservableProperty]
    private bool _isMonochromePreview;

    /// <summary>
    /// Each object-snap kind is its own flag, so several can be on at once. They sit beside the
    /// separate IsOsnapEnabled switch.
    /// </summary>
    [ObservableProperty]
    private bool _osnapEndpoint;

    [ObservableProperty]
    private bool _osnapMidpoint;

    [ObservableProperty]
    private bool _osnapCenter;

    [ObservableProperty]
    private bool _osnapQuadrant;

    [ObservableProperty]
    private bool _osnapIntersection;

    [ObservableProperty]
    private bool _osnapPerpendicular;

    [ObservableProperty]
    private bool _osnapTangent;

    [ObservableProperty]
    private bool _osnapNode;

    [ObservableProperty]
    private CadActiveTool _activeTool;

    /// <summary>
    /// ToolStep is stored apart from ActiveTool, so changing the tool does not reset it here.
    /// </summary>
    [ObservableProperty]
    private int _toolStep;

    [ObservableProperty]
    private bool _isSelectingObjectsForModify;

    /// <summary>
    /// The offset, fillet, chamfer and text-height values have no range checks here, so zero or
    /// negative values are stored as given.
    /// </summary>
    [ObservableProperty]
    private double _offsetDistanceMm;

    [ObservableProperty]
    private double _filletRadiusMm;

    [ObservableProperty]
    private double _chamferDistanceMm;

    [ObservableProperty]
    private double _defaultTextHeightMm;
}
