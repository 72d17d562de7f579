using CommunityToolkit.Mvvm.ComponentModel;

namespace DwgViewer.App.Models;

/// <summary>
/// Color ComboBox 옵션 DTO (ByLayer, ACI preset, custom picker entry)
/// </summary>
public sealed partial class CadColorComboOption : ObservableObject
{
    /// <summary>화면 ComboBox에 표시되는 텍스트명</summary>
    public string DisplayText { get; set; } = string.Empty;

    /// <summary>#RRGGBB swatch; the ByLayer entry follows the active layer, so it notifies.</summary>
    [ObservableProperty] private string _swatchHex = "#FFFFFF";

    /// <summary>AutoCAD Color Index</summary>
    public short AciIndex { get; set; }

    /// <summary>레이어 색상을 그대로 상속받을지(ByLayer) 여부</summary>
    public bool IsByLayer { get; set; }

    /// <summary>"사용자 색상 선택..." entry that opens the colour picker</summary>
    public bool IsCustomPicker { get; set; }
}
