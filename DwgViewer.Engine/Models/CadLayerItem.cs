/*
 * Holds one layer as an observable view-model entry whose settable fields raise change
 * notifications. Changing any color byte also raises a change for the derived hex string. The
 * uppercase search text is only recomputed when RebuildSearchIndex is called, so it can fall
 * behind after edits. Clone copies every setting and then rebuilds that text from the copied
 * values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DwgViewer.Engine.Models;

/// <summary>레이어 항목 ViewModel</summary>
public partial class CadLayerItem : ObservableObject
{
    [ObservableProperty]
    private string _name = "0";

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private bool _isFrozen;

    [ObservableProperty]
    private bool _isLocked;

    /// <summary>
    /// Each color byte change also raises a change for ColorHex, so bindings to the hex string
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorHex))]
    private byte _colorR = 226;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorHex))]
    private byte _colorG = 232;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColorHex))]
    private byte _colorB = 240;

    [ObservableProperty]
    private float _lineWeightMm = 0.25f;

    [ObservableProperty]
    private int _entityCount;

    /// <summary>
    /// This property and the plain properties below raise no change notifications.
    /// </summary>
    public short AciColorIndex { get; set; } = 7;

    public string PlotStyleName { get; set; } = "Normal";

    public string LineTypeName { get; set; } = "Continuous";

    /// <summary>선종류(파선/일점쇄선 등) - True 인 경우 점선 표시</summary>
    public bool IsDashed { get; set; }

    public bool IsCenterLine { get; set; }

    public bool IsPhantomLine { get; set; }

    /// <summary>검색 인덱스 (대문자, 캐시)</summary>
    public string SearchIndexText { get; set; } = string.Empty;

    /// <summary>
    /// With the default bytes 226, 232 and 240, the result is "#E2E8F0".
    /// </summary>
    public string ColorHex => $"#{ColorR:X2}{ColorG:X2}{ColorB:X2}";

    public void RebuildSearchIndex()
    {
        // With the defaults, the result is "0 CONTINUOUS #E2E8F0". Callers must call this again
        // after changing the name, line type or color.
        SearchIndexText = $"{Name} {LineTypeName} {ColorHex}".ToUpperInvariant();
    }

    public CadLayerItem Clone()
    {
        var clone = new CadLayerItem
        {
            Name = Name,
            IsVisible = IsVisible,
            IsFrozen = IsFrozen,
            IsLocked = IsLocked,
            ColorR = ColorR, ColorG = ColorG, ColorB = ColorB,
            LineWeightMm = LineWeightMm,
            EntityCount = EntityCount,
            AciColorIndex = AciColorIndex,
            PlotStyleName = PlotStyleName,
            LineTypeName = LineTypeName,
            IsDashed = IsDashed,
            IsCenterLine = IsCenterLine,
            IsPhantomLine = IsPhantomLine
        };
        // SearchIndexText is not copied from the source. It is rebuilt here from the copied
        // values, so the clone's index matches its own fields.
        clone.RebuildSearchIndex();
        return clone;
    }
}
