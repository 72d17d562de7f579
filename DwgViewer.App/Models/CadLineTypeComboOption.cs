using System.Windows.Media;

namespace DwgViewer.App.Models;

/// <summary>
/// LineType ComboBox 옵션 DTO
/// </summary>
public sealed class CadLineTypeComboOption
{
    /// <summary>화면 ComboBox에 표시되는 텍스트명 (ByLayer, CONTINUOUS, DASHED, CENTER, PHANTOM, HIDDEN)</summary>
    public string DisplayText { get => DisplayName; set => DisplayName = value; }

    /// <summary>화면 ComboBox에 표시되는 텍스트명 (ByLayer, CONTINUOUS, DASHED, CENTER, PHANTOM, HIDDEN)</summary>
    public string DisplayName { get; set; } = "ByLayer";

    /// <summary>DXF LineType 설정 코드명 (ByLayer = 레이어의 원본 타입 상속)</summary>
    public string Code { get; set; } = "ByLayer";

    /// <summary>레이어 속성을 그대로 상속받을지(ByLayer) 여부</summary>
    public bool IsByLayer { get; set; }

    /// <summary>일반 점선(Dashed / Hidden) 여부</summary>
    public bool IsDashed { get; set; }

    /// <summary>중심선(Center) 여부</summary>
    public bool IsCenterLine { get; set; }

    /// <summary>경계선(Phantom) 여부</summary>
    public bool IsPhantomLine { get; set; }

    /// <summary>전용 DashArray 패턴</summary>
    public DoubleCollection? DashArray { get; set; }
}
