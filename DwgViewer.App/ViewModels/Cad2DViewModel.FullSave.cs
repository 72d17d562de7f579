/*
 * Saves the open drawing over its own local file after checks and a one-time confirmation.
 * Read-only mode stops the save. A missing or unsaved file, a network path, or a path
 * IsLocalDriveFilePath rejects goes to SaveLocalCadCopyAsync instead. Otherwise the engine writes
 * layers and entities back to the same path. The host is then notified with the saved format, and
 * the status and command history report the backup name.
 */
using System.IO;
using System.Windows;
using DwgViewer.App.Cli;
using DwgViewer.Engine.Common;

namespace DwgViewer.App.ViewModels;

/// <summary>
/// 2D 뷰어 도면 저장 처리
/// </summary>
public partial class Cad2DViewModel
{
    internal async Task ExecuteFullSaveAsync()
    {
        if (IsReadOnlyViewerMode)
        {
            StatusMessage = "뷰어 전용 모드에서는 도면을 저장할 수 없습니다.";
            return;
        }

        if (string.IsNullOrWhiteSpace(CurrentFilePath) || !File.Exists(CurrentFilePath))
        {
            StatusMessage = "새 도면은 저장 위치를 지정해야 합니다 — [다른이름 저장]을 엽니다.";
            await SaveLocalCadCopyAsync();
            return;
        }

        if (CurrentFilePath.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase) ||
            !SafeCadFileHelper.IsLocalDriveFilePath(CurrentFilePath, out _))
        {
            // 보호된 원본(서버·드라이브 미상)에는 편집본 저장 절대 금지 → 다른이름 저장으로 안내
            await SaveLocalCadCopyAsync();
            return;
        }

        var fileName = Path.GetFileName(CurrentFilePath);
        // The question is asked once per path; after a Yes, later saves of the same path skip the
        // dialog.
        if (!_overwriteConfirmedPaths.Contains(CurrentFilePath))
        {
            var answer = MessageBox.Show(
                $"로컬 원본 파일에 덮어써서 저장합니다:\n{CurrentFilePath}\n\n" +
                $"· 저장 직전 원본은 '{fileName}.bak' 으로 같은 폴더에 백업됩니다.\n\n계속하시겠습니까?",
                "덮어쓰기 저장 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
            {
                StatusMessage = "저장이 취소되었습니다.";
                return;
            }

            _overwriteConfirmedPaths.Add(CurrentFilePath);
        }

        var targetPath = CurrentFilePath;

        try
        {
            IsBusy = true;
            StatusMessage = $"파일 저장 중: {fileName}...";

            // Source and target are the same path, with allowOverwriteLocalOriginal set so the
            // engine writes the .bak before replacing the file.
            await _engine.SaveToLocalCadFileAsync(
                targetPath,
                targetPath,
                _allLayers,
                Entities,
                allowOverwriteLocalOriginal: true);

            // The format tag follows the extension case-insensitively: plan.DXF reports
            // DXF_AC1015, and any other extension reports DWG_AC1015.
            var savedFormat = Path.GetExtension(targetPath).Equals(".dxf", StringComparison.OrdinalIgnoreCase)
                ? "DXF_AC1015" : "DWG_AC1015";
            ElectronIpcNotifier.EmitFileSaved(targetPath, savedFormat);

            AppendCommandHistory($"저장 완료: {targetPath} | 백업: {fileName}.bak");
            StatusMessage = $"저장 완료: {targetPath} (백업: {fileName}.bak)";
        }
        catch (Exception ex)
        {
            // A failure is logged, sent to the host, shown in a dialog and put in the status text.
            // IsBusy is cleared in finally on both paths.
            DwgViewer.Engine.Common.AppLogger.LogError("2D 도면 저장 실패", ex, "Cad2D", targetPath);
            ElectronIpcNotifier.EmitError($"저장 실패: {ex.Message}", targetPath);
            MessageBox.Show($"저장 중 오류가 발생했습니다:\n{ex.Message}", "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusMessage = "저장 실패 (원본은 변경되지 않았습니다)";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
