namespace DwgViewer.App.Views;

/// <summary>출력 범위 (plot area)</summary>
public enum CadPlotAreaMode
{
    Extents,
    View,
    Window
}

/// <summary>플롯 축척 (plot scale)</summary>
public enum CadPlotScaleMode
{
    FitToPaper,
    CustomRatio
}

/// <summary>
/// Snapshot of the plot preview dialog's settings; defaults match the dialog's initial state.
/// </summary>
public sealed class CadPrintOptions
{
    public string PrinterName { get; set; } = string.Empty;
    public int Copies { get; set; } = 1;
    public bool UseMonochromeCtb { get; set; } = true;
    public string SelectedPlotStyleFileName { get; set; } = "GALLARIO.ctb";
    public bool ShowLineWeights { get; set; }
    public string PaperSizeCode { get; set; } = "A3";
    public bool IsAutoOrientation { get; set; } = true;
    public bool IsLandscape { get; set; } = true;
    public CadPlotAreaMode AreaMode { get; set; } = CadPlotAreaMode.Extents;
    public CadPlotScaleMode ScaleMode { get; set; } = CadPlotScaleMode.FitToPaper;
    public double CustomScalePercent { get; set; } = 100.0;
}
