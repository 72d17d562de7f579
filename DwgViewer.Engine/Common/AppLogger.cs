using System.Text;

namespace DwgViewer.Engine.Common;

/// <summary>Persistent error/warning log under %LOCALAPPDATA%\DwgViewer. Thread-safe; never throws.</summary>
public static class AppLogger
{
    private static readonly object SyncRoot = new();

    public static void LogError(string message, Exception? ex = null, string? category = null, string? filePath = null)
        => Write("ERROR", message, ex, category, filePath);

    public static void LogWarning(string message, Exception? ex = null)
        => Write("WARN", message, ex, null, null);

    private static void Write(string level, string message, Exception? ex, string? category, string? filePath)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(level).Append(']');
            if (!string.IsNullOrWhiteSpace(category)) sb.Append(" [").Append(category).Append(']');
            sb.Append(' ').Append(message);
            if (!string.IsNullOrWhiteSpace(filePath)) sb.Append(" (").Append(filePath).Append(')');
            if (ex != null) sb.AppendLine().Append(ex);
            sb.AppendLine();

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DwgViewer");
            lock (SyncRoot)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "dwgviewer.log"), sb.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never throw.
        }
    }
}
