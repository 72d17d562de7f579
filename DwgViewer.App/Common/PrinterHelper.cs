/*
 * Lists installed print queues for printer pickers and chooses a default; the returned list is
 * never empty. Local and connected queues are read from the local print server. Any failure is
 * logged as a warning, and the fallback printer name fills an empty list. The default is the
 * system default queue when it appears in the list, otherwise the first entry.
 */
using EngineLogger = DwgViewer.Engine.Common.AppLogger;

namespace DwgViewer.App.Common;

/// <summary>
/// WPF UI용 시스템 프린터 조회 헬퍼
/// </summary>
public static class PrinterHelper
{
    /// <summary>
    /// 설치된 프린터 목록과 시스템 기본 프린터를 조회합니다.
    /// </summary>
    public static List<string> GetInstalledPrinterNames(out string defaultPrinter)
    {
        var printerNames = new List<string>();
        // Used if the system default cannot be read. That read has its own catch, so a failure
        // there does not stop the enumeration.
        defaultPrinter = "Microsoft Print to PDF";

        try
        {
            using (var localServer = new System.Printing.LocalPrintServer())
            {
                try
                {
                    if (localServer.DefaultPrintQueue != null && !string.IsNullOrWhiteSpace(localServer.DefaultPrintQueue.FullName))
                    {
                        defaultPrinter = localServer.DefaultPrintQueue.FullName;
                    }
                }
                catch { }

                using var queues = localServer.GetPrintQueues(new[] 
                { 
                    System.Printing.EnumeratedPrintQueueTypes.Local, 
                    System.Printing.EnumeratedPrintQueueTypes.Connections 
                });

                foreach (var queue in queues)
                {
                    // Each queue holds a spooler handle of its own, released when this pass ends.
                    using var heldQueue = queue;
                    // Prefers the full name and falls back to the short name. Queues with both
                    // names blank are skipped, and duplicates are matched case-insensitively.
                    var printerName = !string.IsNullOrWhiteSpace(queue.FullName) ? queue.FullName : queue.Name;
                    if (string.IsNullOrWhiteSpace(printerName)) continue;

                    if (!System.Linq.Enumerable.Contains(printerNames, printerName, StringComparer.OrdinalIgnoreCase))
                    {
                        printerNames.Add(printerName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            EngineLogger.LogWarning($"설치된 프린터 목록 조회 경고: {ex.Message}");
        }

        if (printerNames.Count == 0)
        {
            printerNames.Add("Microsoft Print to PDF");
        }

        // If the system default is a queue the enumeration missed, the first listed printer
        // becomes the default.
        if (!System.Linq.Enumerable.Contains(printerNames, defaultPrinter, StringComparer.OrdinalIgnoreCase))
        {
            defaultPrinter = printerNames[0];
        }

        return printerNames;
    }
}
