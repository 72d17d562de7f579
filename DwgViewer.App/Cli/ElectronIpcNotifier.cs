using System.IO;
using System.IO.Pipes;
using System.Text.Json;

namespace DwgViewer.App.Cli;

/// <summary>
/// Link to the Electron host: the single-instance named pipe (this user only) and one-way event
/// messages, one JSON object per line on stdout.
/// </summary>
public static class ElectronIpcNotifier
{
    private static readonly string PipeName = "DwgViewer.SingleInstance." + Environment.UserName;
    private static readonly object OutLock = new();
    private static CancellationTokenSource? _serverCts;

    private sealed record OpenRequest(List<string> Files, bool ReadOnly);

    /// <summary>
    /// Sends the files and the viewer-mode flag to a running instance. True when it took them.
    /// </summary>
    public static bool TryForwardToRunningInstance(CliOptions options)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.Connect(500);
            using var reader = new StreamReader(client);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(new OpenRequest(options.FilePaths, options.IsReadOnlyViewerMode)));

            // The server answers "ok" once it has read the request.
            var ack = reader.ReadLineAsync();
            return ack.Wait(3000) && ack.Result == "ok";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Listens for other instances; the callback runs on a pool thread, not the UI thread.
    /// </summary>
    public static void StartSingleInstancePipeServer(Action<IReadOnlyList<string>, bool> onOpenRequest)
    {
        StopSingleInstancePipeServer();
        var cts = new CancellationTokenSource();
        _serverCts = cts;
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                NamedPipeServerStream server;
                try
                {
                    // One server instance only: when another instance owns the pipe, this one stops.
                    server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                }
                catch
                {
                    return;
                }

                OpenRequest? request = null;
                using (server)
                {
                    try
                    {
                        await server.WaitForConnectionAsync(cts.Token);
                        using var reader = new StreamReader(server);
                        using var writer = new StreamWriter(server) { AutoFlush = true };
                        var line = await reader.ReadLineAsync(cts.Token);
                        request = line == null ? null : JsonSerializer.Deserialize<OpenRequest>(line);
                        if (request != null) await writer.WriteLineAsync("ok");
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch
                    {
                        // A broken connection or a bad request is skipped.
                    }
                }

                if (request != null)
                {
                    try { onOpenRequest(request.Files, request.ReadOnly); } catch { }
                }
            }
        });
    }

    public static void StopSingleInstancePipeServer()
    {
        var cts = Interlocked.Exchange(ref _serverCts, null);
        cts?.Cancel();
    }

    public static void EmitAppReady(string mode, IEnumerable<string> filePaths)
        => Emit(new { @event = "app-ready", mode, files = filePaths });

    public static void EmitError(string message, string? filePath = null)
        => Emit(new { @event = "error", message, filePath });

    public static void EmitFileSaved(string filePath, string format)
        => Emit(new { @event = "file-saved", filePath, format });

    public static void EmitPdfExported(string? sourcePath, string pdfPath, int pageCount)
        => Emit(new { @event = "pdf-exported", sourcePath, pdfPath, pageCount });

    public static void EmitSheetsExported(int count, string outputFolder, IEnumerable<string> filePaths)
        => Emit(new { @event = "sheets-exported", count, outputFolder, files = filePaths });

    private static void Emit(object message)
    {
        try
        {
            var line = JsonSerializer.Serialize(message);
            lock (OutLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
        catch
        {
            // Notifications never throw, with or without a host.
        }
    }
}
