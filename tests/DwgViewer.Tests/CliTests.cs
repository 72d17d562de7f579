/*
 * Tests the command-line layer: how CliOptions.Parse turns arguments into a viewer mode, print
 * settings and deduplicated full file paths, how HeadlessPdfConverter.RunAsync uses those options
 * to write a PDF and report an exit code, and how a second launch hands its files to a running
 * instance over ElectronIpcNotifier's pipe. Each test instance gets its own temporary folder,
 * which is created in the constructor and removed in Dispose, so conversion output never leaks
 * between tests. The single-instance test starts and stops the shared pipe server itself, so it
 * needs no setup from other tests.
 */
using DwgViewer.App.Cli;
using DwgViewer.Engine.Common;
using PdfSharp.Pdf.IO;
using Xunit;

namespace DwgViewer.Tests;

public sealed class CliTests : IDisposable
{
    /// <summary>
    /// A GUID suffix gives every test instance a separate folder, so tests that run in parallel
    /// never write the same PDF path.
    /// </summary>
    private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "dwgviewer-cli-" + Guid.NewGuid().ToString("N"));

    public CliTests() => Directory.CreateDirectory(_tempDir);

    public void Dispose()
    {
        // Cleanup errors are swallowed so that a file still held open cannot fail a test that has
        // already passed.
        try { Directory.Delete(_tempDir, true); } catch { }
    }

    /// <summary>
    /// Samples are read from the Data folder beside the test assembly, not from the working
    /// directory.
    /// </summary>
    private static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// Import mode is enough to read the page count, which is the only thing these tests check in
    /// the produced PDF.
    /// </summary>
    private static int PageCount(string pdfPath) => PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import).PageCount;

    // ---- CliOptions.Parse rules ----

    [Theory]
    [InlineData(new string[0], "edit")]
    [InlineData(new[] { "--mode", "view" }, "view")]
    [InlineData(new[] { "-m", "VIEWER" }, "view")]
    [InlineData(new[] { "--mode", "readonly" }, "view")]
    [InlineData(new[] { "--view", "--mode", "banana" }, "edit")]
    [InlineData(new[] { "--readonly" }, "view")]
    [InlineData(new[] { "--view", "--edit" }, "edit")]
    [InlineData(new[] { "--view", "--mode" }, "view")]
    public void Parse_Modes(string[] args, string expectedMode)
    {
        // These cases pin the mode rules: the default is edit, mode values are case-insensitive
        // aliases, and the last mode flag wins. An unknown --mode value gives edit even after
        // --view, while a --mode with no value leaves the earlier --view in place.
        var o = CliOptions.Parse(args);
        Assert.Equal(expectedMode, o.Mode);
        Assert.Equal(expectedMode == "view", o.IsReadOnlyViewerMode);
    }

    [Fact]
    public void Parse_FlagsWithAndWithoutValues()
    {
        // Flag names are case-insensitive and values are normalised: paper is upper-cased, the CTB
        // name trimmed, and landscape and multi-sheet lower-cased. The unknown --bogus does not
        // take the next token as its value, so --new-window still applies, and the trailing
        // --paper with no value keeps the earlier A4.
        var o = CliOptions.Parse(["--PAPER", "a4", "--ctb", " acad.ctb ", "--landscape", "Portrait", "--multi-sheet", "OFF",
            "--bogus", "--new-window", "-f", "a.dxf", "--paper"]);
        Assert.Equal("A4", o.PaperSize);
        Assert.Equal("acad.ctb", o.CtbName);
        Assert.Equal("portrait", o.LandscapeMode);
        Assert.Equal("off", o.MultiSheetMode);
        Assert.True(o.ForceNewWindow);
        Assert.Equal([Path.GetFullPath("a.dxf")], o.FilePaths);
        Assert.False(o.IsConvertPdf);

        // An unsupported paper size such as B5 falls back to A3.
        Assert.Equal("A3", CliOptions.Parse(["--paper", "B5"]).PaperSize);

        var noFolder = CliOptions.Parse(["--verify-ui"]);
        Assert.Null(noFolder.VerifyUiOutputFolder);
        Assert.False(noFolder.ForceNewWindow);

        // The surrounding quotes are stripped before the folder is made absolute, and giving a
        // folder also forces a new window.
        var verify = CliOptions.Parse(["--verify-ui", "\"out\""]);
        Assert.Equal(Path.GetFullPath("out"), verify.VerifyUiOutputFolder);
        Assert.True(verify.ForceNewWindow);
    }

    [Fact]
    public void Parse_DropsDuplicatePaths()
    {
        // The quoted upper-case name and "./a.dxf" both resolve to the first path, so duplicates
        // are compared case-insensitively after normalising. The whitespace-only entry is dropped,
        // and first-seen order is kept.
        var o = CliOptions.Parse(["a.dxf", "\"A.DXF\"", "--file", "./a.dxf", "b.dwg", "  "]);
        Assert.Equal([Path.GetFullPath("a.dxf"), Path.GetFullPath("b.dwg")], o.FilePaths);
    }

    [Fact]
    public void Parse_ConvertPdfInputAndDefaultOutput()
    {
        // The first positional path becomes the input and the extra "y.dxf" is ignored. The
        // default output is the local save directory plus the input's file name with a .pdf
        // extension, so x.dwg becomes x.pdf.
        var o = CliOptions.Parse(["--convert-pdf", "dir/x.dwg", "y.dxf"]);
        Assert.True(o.IsConvertPdf);
        Assert.Equal(Path.GetFullPath("dir/x.dwg"), o.InputPath);
        Assert.Equal(Path.Combine(SafeCadFileHelper.GetDefaultLocalSaveDirectory(), "x.pdf"), o.OutputPath);

        // An explicit -i wins over the positional path, and -o is made absolute.
        var explicitPaths = CliOptions.Parse(["--convert-pdf", "x.dwg", "-i", "in.dxf", "-o", "o/out.pdf"]);
        Assert.Equal(Path.GetFullPath("in.dxf"), explicitPaths.InputPath);
        Assert.Equal(Path.GetFullPath("o/out.pdf"), explicitPaths.OutputPath);

        // Without --convert-pdf no input or output is derived.
        var plain = CliOptions.Parse(["x.dwg"]);
        Assert.Null(plain.InputPath);
        Assert.Null(plain.OutputPath);
    }

    // ---- --convert-pdf ----

    [Theory]
    [InlineData("two-sheets.dxf", new string[0], 2)]
    [InlineData("loose.dxf", new string[0], 1)]
    [InlineData("two-sheets.dxf", new[] { "--multi-sheet", "off" }, 1)]
    [InlineData("two-sheets.dxf", new[] { "--paper", "A4", "--landscape", "portrait", "--ctb", "acad.ctb" }, 2)]
    public async Task ConvertPdf_WritesOnePagePerSheetOrOne(string sample, string[] extra, int expectedPages)
    {
        // The output folder does not exist yet; the converter makes it.
        var pdf = Path.Combine(_tempDir, "sub", "out.pdf");
        // The collection spread appends each case's extra flags after the fixed input and output
        // arguments.
        var options = CliOptions.Parse(["--convert-pdf", "-i", Sample(sample), "-o", pdf, .. extra]);

        // An exit code of zero means success; the page count then shows one page per detected
        // sheet, or a single page when there is no title block or multi-sheet is off.
        Assert.Equal(0, await HeadlessPdfConverter.RunAsync(options));
        Assert.Equal(expectedPages, PageCount(pdf));
    }

    [Fact]
    public async Task ConvertPdf_MissingOrUnsupportedInputFails()
    {
        var pdf = Path.Combine(_tempDir, "missing.pdf");
        Assert.NotEqual(0, await HeadlessPdfConverter.RunAsync(
            CliOptions.Parse(["--convert-pdf", Path.Combine(_tempDir, "nope.dxf"), "-o", pdf])));
        // A failed conversion must leave no PDF behind, not even an empty file.
        Assert.False(File.Exists(pdf));

        var txt = Path.Combine(_tempDir, "note.txt");
        File.WriteAllText(txt, "not a drawing");
        var pdf2 = Path.Combine(_tempDir, "note.pdf");
        Assert.NotEqual(0, await HeadlessPdfConverter.RunAsync(CliOptions.Parse(["--convert-pdf", txt, "-o", pdf2])));
        Assert.False(File.Exists(pdf2));

        // --convert-pdf with no input at all.
        Assert.NotEqual(0, await HeadlessPdfConverter.RunAsync(CliOptions.Parse(["--convert-pdf"])));
    }

    // ---- single instance ----

    [Fact]
    public async Task SecondInstance_ForwardsFilesAndViewerFlagToRunningServer()
    {
        // RunContinuationsAsynchronously keeps the awaiting test code off the pipe server's
        // callback thread, and TrySetResult stops a second delivery from throwing.
        var received = new TaskCompletionSource<(IReadOnlyList<string> Files, bool ReadOnly)>(TaskCreationOptions.RunContinuationsAsynchronously);
        ElectronIpcNotifier.StartSingleInstancePipeServer((files, ro) => received.TrySetResult((files, ro)));
        try
        {
            var second = CliOptions.Parse(["--view", "a.dxf", "b.dwg"]);
            Assert.True(ElectronIpcNotifier.TryForwardToRunningInstance(second));

            // The five-second WaitAsync bounds the test, so a message that never arrives fails it
            // instead of hanging it.
            var (files, readOnly) = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(second.FilePaths, files);
            Assert.True(readOnly);
        }
        finally
        {
            ElectronIpcNotifier.StopSingleInstancePipeServer();
        }

        // After a short pause for the server to close, forwarding must report that no running
        // instance exists.
        await Task.Delay(200);
        Assert.False(ElectronIpcNotifier.TryForwardToRunningInstance(CliOptions.Parse(["a.dxf"])));
    }
}
