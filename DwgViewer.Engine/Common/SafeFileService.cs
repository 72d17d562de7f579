using PdfSharp.Pdf;

namespace DwgViewer.Engine.Common;

/// <summary>
/// 원본 보호 / 읽기 전용 파일 접근 공통 서비스 (engine side; the app reaches it through SafeCadFileHelper).
/// </summary>
public static class SafeFileService
{
    /// <summary>Reads the whole file through a shared read-only handle that is released at once.</summary>
    public static async Task<byte[]> ReadAllBytesReadOnlyAsync(string path, CancellationToken ct = default)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
        using var ms = new MemoryStream();
        await fs.CopyToAsync(ms, ct);
        return ms.ToArray();
    }

    /// <summary>
    /// True (blocked) when the target is a server/UNC path or the opened original, unless
    /// overwriting the local original is allowed.
    /// </summary>
    public static bool IsProtectedOriginalOrServerPath(string targetPath, string? originalFilePath, out string reason, bool allowOverwriteLocalOriginal = false)
    {
        if (!SafeCadFileHelper.IsLocalDriveFilePath(targetPath, out reason))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(originalFilePath) &&
            string.Equals(Path.GetFullPath(targetPath), Path.GetFullPath(originalFilePath), StringComparison.OrdinalIgnoreCase) &&
            !allowOverwriteLocalOriginal)
        {
            reason = "열려 있는 원본 도면 파일에는 덮어쓸 수 없습니다.\n다른 이름(다른 위치)으로 저장해 주세요.";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>Sets PDFsharp's standard Flate (zlib) compression before Save.</summary>
    public static void PreparePdfDocumentForStandardZlib(PdfDocument doc)
    {
        doc.Options.NoCompression = false;
        doc.Options.CompressContentStreams = true;
        doc.Options.FlateEncodeMode = PdfFlateEncodeMode.Default;
    }
}

/// <summary>App-side name of <see cref="SafeFileService"/>, plus the local-folder helpers.</summary>
public static class SafeCadFileHelper
{
    public static bool IsProtectedOriginalOrServerPath(string targetPath, string? originalFilePath, out string reason, bool allowOverwriteLocalOriginal = false)
        => SafeFileService.IsProtectedOriginalOrServerPath(targetPath, originalFilePath, out reason, allowOverwriteLocalOriginal);

    public static Task<byte[]> ReadAllBytesReadOnlyAsync(string path, CancellationToken ct = default) => SafeFileService.ReadAllBytesReadOnlyAsync(path, ct);

    public static void PreparePdfDocumentForStandardZlib(PdfDocument doc) => SafeFileService.PreparePdfDocumentForStandardZlib(doc);

    /// <summary>True only for a path on a local drive (not UNC, not a mapped network drive).</summary>
    public static bool IsLocalDriveFilePath(string path, out string reason)
    {
        reason = "서버(네트워크) 경로에는 저장할 수 없습니다.\n사용자 로컬 PC 드라이브(바탕화면, 문서, 다운로드 등)를 선택해 주세요.";
        if (string.IsNullOrWhiteSpace(path)) return false;
        var trimmed = path.Trim();
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal)) return false;

        var full = Path.GetFullPath(trimmed);
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            var driveType = new DriveInfo(root).DriveType;
            if (driveType is DriveType.Network or DriveType.NoRootDirectory or DriveType.Unknown) return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>Default local save folder: Downloads, then Documents, then Desktop (created if needed).</summary>
    public static string GetDefaultLocalSaveDirectory()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new[]
        {
            string.IsNullOrEmpty(home) ? string.Empty : Path.Combine(home, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        }.Where(d => !string.IsNullOrWhiteSpace(d) && IsLocalDriveFilePath(d, out _)).ToList();

        foreach (var dir in candidates)
        {
            if (Directory.Exists(dir)) return dir;
        }

        foreach (var dir in candidates)
        {
            try
            {
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch { }
        }

        return !string.IsNullOrEmpty(home) && Directory.Exists(home) ? home : Path.GetTempPath();
    }
}
