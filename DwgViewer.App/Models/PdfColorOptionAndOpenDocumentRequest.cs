namespace DwgViewer.App.Models;

/// <summary>
/// 컬러맵 출력용 색상 행 DTO
/// </summary>
public sealed class PdfColorOption
{
    /// <summary>색상 레이어명</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>hex 색상코드 (#RRGGBB)</summary>
    public string Hex { get; set; } = "#FFFFFF";
}

/// <summary>
/// 메인 뷰어에 전달되는 도면 열기 파라미터
/// </summary>
public sealed class OpenDocumentRequest
{
    /// <summary>
    /// Defaults to an empty item and path rather than null, so readers of a request need not
    /// null-check.
    /// </summary>
    public DwgViewer.Engine.Models.PartMasterItem PartItem { get; init; } = new();
    public bool IsReadOnlyViewerMode { get; init; }
    public string TargetFilePath { get; init; } = string.Empty;
}
