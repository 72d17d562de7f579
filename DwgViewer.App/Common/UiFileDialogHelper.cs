/*
 * Asks the user for a local save location and copies a file there. PromptSafeLocalSavePath opens
 * the dialog in the source file's folder when that folder exists and is not a network share;
 * otherwise it opens in the default local save folder. It reopens the dialog until the user picks
 * a path that is neither a network share nor refused by IsProtectedOriginalOrServerPath.
 * DownloadSingleFileToLocalAsync builds the file name and filter from the source extension, gets a
 * path from that prompt and writes a byte copy.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using DwgViewer.Engine.Common;

namespace DwgViewer.App.Common;

/// <summary>
/// WPF 로컬 저장 다이얼로그 및 파일 핸들 즉시 해제 단일 파일 다운로드 헬퍼
/// </summary>
public static class UiFileDialogHelper
{
    /// <summary>
    /// 로컬 저장 다이얼로그를 실행합니다. (첫 경로는 열린 원본 폴더 또는 기본 로컬 저장 폴더)
    /// </summary>
    public static string? PromptSafeLocalSavePath(
        string defaultFileName,
        string filter,
        string title,
        string? openedSourcePath = null)
    {
        string initDir = SafeCadFileHelper.GetDefaultLocalSaveDirectory();

        if (!string.IsNullOrWhiteSpace(openedSourcePath))
        {
            try
            {
                // Network-share folders (starting with \\) are not used as the start folder, and
                // any path error keeps the default folder.
                var sourceDir = Path.GetDirectoryName(Path.GetFullPath(openedSourcePath));
                if (!string.IsNullOrWhiteSpace(sourceDir) &&
                    !sourceDir.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(sourceDir))
                {
                    initDir = sourceDir;
                }
            }
            catch { }
        }

        // Cancelling returns null. A refused choice shows a warning, and the dialog reopens with
        // the original defaults.
        while (true)
        {
            var dialog = new SaveFileDialog
            {
                Title = title,
                FileName = SanitizeFileName(defaultFileName),
                Filter = filter,
                InitialDirectory = initDir,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return null;
            }

            var selectedPath = dialog.FileName;
            if (selectedPath.Trim().StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("편집본 저장 및 PDF 내보내기는 사용자 로컬 PC 드라이브 경로에만 저장할 수 있습니다.\n" +
                                "로컬 폴더(바탕화면, 문서, 다운로드 등)를 선택해 주세요.", "로컬 저장 경로 안내", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }

            if (SafeCadFileHelper.IsProtectedOriginalOrServerPath(selectedPath, openedSourcePath, out var blockReason))
            {
                MessageBox.Show(blockReason, "원본 보호 안내", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }

            return selectedPath;
        }
    }

    /// <summary>
    /// 서버 도면 단일 파일을 로컬 PC로 핸들 즉시 해제 방식으로 다운로드(저장/열기)합니다.
    /// </summary>
    public static async Task<string?> DownloadSingleFileToLocalAsync(string sourcePath, string? defaultBaseName = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        var ext = Path.GetExtension(sourcePath);
        // A source \\srv\a\plan.dwg with base name "P-01" offers "P-01.dwg" and a *.dwg filter.
        var fileName = !string.IsNullOrWhiteSpace(defaultBaseName) ? (defaultBaseName + ext) : Path.GetFileName(sourcePath);

        var destPath = PromptSafeLocalSavePath(
            fileName,
            $"원본 도면 파일 (*{ext})|*{ext}|모든 파일 (*.*)|*.*",
            "원본 도면 로컬 PC 다운로드",
            sourcePath);

        if (string.IsNullOrWhiteSpace(destPath))
        {
            return null;
        }

        // The whole file is read into memory first and then written in one call. The destination
        // folder is created if missing, and a missing source or a cancelled prompt returns null
        // earlier.
        var bytes = await SafeCadFileHelper.ReadAllBytesReadOnlyAsync(sourcePath);
        var destFolder = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrWhiteSpace(destFolder))
        {
            Directory.CreateDirectory(destFolder);
        }

        await File.WriteAllBytesAsync(destPath, bytes);
        return destPath;
    }

    private static string SanitizeFileName(string name)
    {
        // Blank names get a fallback. Each invalid file-name character becomes '_', so "A/B:1"
        // becomes "A_B_1".
        if (string.IsNullOrWhiteSpace(name)) return "Drawing.dwg";
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
