/*
 * Starts the application from its command-line arguments in one of three ways: a headless PDF
 * conversion that exits with its own code, forwarding the files to a running instance and
 * quitting, or opening a Cad2DWindow. Unless a new window is forced, a pipe server passes incoming
 * file requests to the main window on the UI thread, and OnExit stops that server.
 */
using System.Text;
using System.Windows;
using System.Windows.Threading;
using DwgViewer.Engine.Common;
using DwgViewer.App.Cli;
using DwgViewer.App.Views;

namespace DwgViewer.App;

/// <summary>
/// Desktop App is Part of DwgViewer module.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Registers the code-page encodings that .NET lacks by default, so legacy encodings can
        // be resolved.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Registered before any conversion or window work, so that UI-thread exceptions from
        // either are logged and reported.
        DispatcherUnhandledException += (_, exArgs) =>
        {
            AppLogger.LogError("처리되지 않은 UI 스레드 예외", exArgs.Exception);
            ElectronIpcNotifier.EmitError($"UI 예외: {exArgs.Exception.Message}");
        };

        var options = CliOptions.Parse(e.Args);

        // headless PDF 변환
        if (options.IsConvertPdf)
        {
            // No window is created here, and the conversion's result becomes the process exit
            // code.
            var exitCode = await HeadlessPdfConverter.RunAsync(options);
            Shutdown(exitCode);
            return;
        }

        // 대화형 모드
        if (!options.ForceNewWindow && options.FilePaths.Count > 0 && ElectronIpcNotifier.TryForwardToRunningInstance(options))
        {
            // Forwarding is tried only when files were given and a new window isn't forced.
            Shutdown(0);
            return;
        }

        var window = new Cad2DWindow(options);
        MainWindow = window;
        // Closing the main window ends the application, even if other windows are still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        if (!options.ForceNewWindow)
        {
            ElectronIpcNotifier.StartSingleInstancePipeServer((incomingFiles, isReadOnlyMode) =>
            {
                // The open request is marshalled to the UI thread. The main window is read again
                // when the request runs, and the request is dropped if that window isn't a
                // Cad2DWindow.
                Dispatcher.InvokeAsync(async () =>
                {
                    if (Current?.MainWindow is Cad2DWindow w)
                    {
                        await w.OpenFilesFromExternalIpcAsync(incomingFiles, isReadOnlyMode);
                    }
                });
            });
        }

        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stops the pipe server so that no file requests are accepted once the application is
        // exiting.
        ElectronIpcNotifier.StopSingleInstancePipeServer();
        base.OnExit(e);
    }
}
