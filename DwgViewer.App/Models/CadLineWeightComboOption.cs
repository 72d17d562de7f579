namespace DwgViewer.App.Models;

/// <summary>
/// LineWeight ComboBox 옵션 DTO
/// </summary>
public sealed class CadLineWeightComboOption
{
    /// <summary>화면 ComboBox에 표시되는 텍스트명 (도면층별, 0.25 mm, ...)</summary>
    public string DisplayText { get; set; } = string.Empty;

    /// <summary>선 굵기 (mm)</summary>
    public double WeightMm { get; set; }

    /// <summary>레이어 속성을 그대로 상속받을지(ByLayer) 여부</summary>
    public bool IsByLayer { get; set; }

    /// <summary>ComboBox 미리보기 선 두께 (px)</summary>
    public double PreviewThicknessPx { get; set; }
}
