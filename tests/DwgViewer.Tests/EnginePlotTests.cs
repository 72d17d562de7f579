/*
 * Exercises plotting through the engine: raster plots are checked by sampling pixels where known
 * drawing points should land, PDF exports by reopening the file with PdfSharp, and plot style
 * tables by resolving colour and weight for entities of the sample two-sheet drawing. Each test
 * loads the sample afresh through TestData, builds the visible-layer set from the loaded layers
 * and passes it with the entities to the render or export call. External PIA style files are
 * written to the temp folder in a small binary layout built here, then loaded and resolved like
 * the built-in tables.
 */
using System.IO.Compression;
using System.Text;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace DwgViewer.Tests;

public sealed class EnginePlotTests : IDisposable
{
    private const int W = 2480, H = 1748; // the app's capture size (CopyPlotRegionToClipboard)
    private readonly TestData _data = new();
    private readonly Cad2DEngineService _engine = new();
    private readonly string _path = TestData.Sample("two-sheets.dxf");

    public void Dispose() => _data.Dispose();

    // As the app: monochrome unless the style name contains "acad".
    private static SKBitmap Plot(CadDocumentData doc, HashSet<string> visible, CadBoundingBox2D box, string ctb)
        => Cad2DEngineService.RenderPlotBitmap(doc.Entities, visible, box, W, H, !ctb.Contains("acad", StringComparison.OrdinalIgnoreCase), true, true, 100, 420.0, false, ctb);

    /// <summary>Darkest pixel within 3 px of where a world point lands (fit to paper, 1.6% margin, Y up).</summary>
    private static SKColor Ink(SKBitmap bmp, CadBoundingBox2D box, double x, double y)
    {
        // With 2480 × 1748 the margin is 1748 × 0.016 ≈ 27.97 px, and the scale is the smaller of
        // the two fitted ratios, so the whole box fits on the paper with the box centre at the
        // bitmap centre.
        double margin = Math.Min(W, H) * 0.016;
        double scale = Math.Min((W - 2 * margin) / box.Width, (H - 2 * margin) / box.Height);
        int px = (int)Math.Round(W * 0.5 + (x - box.Center.X) * scale);
        // Bitmap rows grow downward, so the world Y offset is subtracted from the centre row.
        int py = (int)Math.Round(H * 0.5 - (y - box.Center.Y) * scale);
        var darkest = SKColors.White;
        // A 7 × 7 window absorbs rounding and antialiasing; the darkest pixel is chosen by the sum
        // of its channels, so a single inked pixel is enough.
        for (int j = py - 3; j <= py + 3; j++)
            for (int i = px - 3; i <= px + 3; i++)
            {
                var c = bmp.GetPixel(i, j);
                if (c.Red + c.Green + c.Blue < darkest.Red + darkest.Green + darkest.Blue) darkest = c;
            }
        return darkest;
    }

    /// <summary>
    /// A pixel counts as ink when any one channel is below half, so a coloured line such as pure
    /// yellow (255, 255, 0) still qualifies through its blue.
    /// </summary>
    private static bool IsInked(SKColor c) => c.Red < 128 || c.Green < 128 || c.Blue < 128;

    [Fact]
    public async Task RenderPlotBitmap_Extents_DrawsEntitiesWhereTheyAre()
    {
        var doc = await TestData.LoadAsync(_engine, _path);

        using var bmp = Plot(doc, TestData.VisibleLayers(doc), doc.Extents, "monochrome.ctb");

        // A point at 45° on a circle lies at centre + r × 0.7071: 120 + 17.68 and 140 + 17.68 here
        // put the sheet 1 circle at (120, 140), and 570 + 21.21 puts sheet 2's at (570, 140).
        Assert.True(IsInked(Ink(bmp, doc.Extents, 137.68, 157.68))); // circle of sheet 1 (r 25) at 45°
        Assert.True(IsInked(Ink(bmp, doc.Extents, 591.21, 161.21))); // circle of sheet 2 (r 30) at 45°
        Assert.True(IsInked(Ink(bmp, doc.Extents, 870, 150)));  // border of sheet 2, right side
        // x 435 lies between the two sheets, so a white result shows that nothing is drawn in the
        // gap.
        Assert.Equal(SKColors.White, Ink(bmp, doc.Extents, 435, 150)); // gap between the sheets
    }

    // A colour table keeps the entity colour (yellow DIM layer); a monochrome table plots it black.
    [Theory]
    [InlineData("acad.ctb", 255, 255, 0)]
    [InlineData("monochrome.ctb", 0, 0, 0)]
    public async Task RenderPlotBitmap_OneSheet_DrawsItsEntitiesInThePlotStyleColour(string ctb, int r, int g, int b)
    {
        var doc = await TestData.LoadAsync(_engine, _path);
        // Index 1 is the second sheet; plotting only its bounds changes the scale, so Ink must be
        // given the same box to map points.
        var sheet = doc.BlockSheetRegions[1].Bounds;

        using var bmp = Plot(doc, TestData.VisibleLayers(doc), sheet, ctb);

        var dimLine = Ink(bmp, sheet, 530, 70);
        // The tolerance of 100 per channel allows for line pixels that are blended with the white
        // paper.
        Assert.True(Math.Abs(dimLine.Red - r) < 100 && Math.Abs(dimLine.Green - g) < 100 && Math.Abs(dimLine.Blue - b) < 100, dimLine.ToString());
        Assert.True(IsInked(Ink(bmp, sheet, 591.21, 161.21)));
        Assert.Equal(SKColors.White, Ink(bmp, sheet, 700, 200));
    }

    [Fact]
    public async Task RenderPlotBitmap_HiddenLayer_IsNotPlotted()
    {
        var doc = await TestData.LoadAsync(_engine, _path);
        // The layer is hidden before VisibleLayers is built, because the render call receives
        // visibility only through that set.
        doc.Layers.Single(l => l.Name == "OUTLINE").IsVisible = false;

        using var bmp = Plot(doc, TestData.VisibleLayers(doc), doc.Extents, "monochrome.ctb");

        // The sheet 1 circle lies on OUTLINE, so its sample point must now be blank paper.
        Assert.Equal(SKColors.White, Ink(bmp, doc.Extents, 137.68, 157.68));
    }

    [Theory]
    [InlineData(true, true, 420, 297)]
    [InlineData(false, false, 210, 297)]
    public async Task ExportPlotToLocalPdf_OnePageOfPaperSizeAndOrientation(bool isA3, bool isLandscape, double wMm, double hMm)
    {
        var doc = await TestData.LoadAsync(_engine, _path);
        var pdf = _data.Temp("plot.pdf");

        await _engine.ExportPlotToLocalPdfAsync(pdf, _path, doc.Entities, TestData.VisibleLayers(doc), doc.BlockSheetRegions[0].Bounds,
            true, true, isA3, isLandscape, 100.0, true, "monochrome.ctb");

        using var read = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        Assert.Equal(1, read.PageCount);
        var page = read.Pages[0];
        // Precision 0 compares the sizes rounded to whole millimetres.
        Assert.Equal(wMm, page.Width.Millimeter, 0);
        Assert.Equal(hMm, page.Height.Millimeter, 0);
        Assert.Equal(isLandscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait, page.Orientation);
    }

    [Fact]
    public async Task ExportSheetRegionsToMultiPagePdf_OnePagePerSheet()
    {
        var doc = await TestData.LoadAsync(_engine, _path);
        // Sheet bounds are refreshed from the live entities before filtering, so only selected
        // sheets with valid bounds reach the export; the sample gives two, one page each.
        Cad2DEngineService.RefreshSheetRegionsFromLiveEntities(doc.BlockSheetRegions, doc.Entities, _path);
        var pdf = _data.Temp("sheets.pdf");

        await _engine.ExportSheetRegionsToMultiPagePdfAsync(pdf, _path, doc.Entities, TestData.VisibleLayers(doc),
            doc.BlockSheetRegions.Where(s => s.IsSelected && s.Bounds.IsValid).ToList(), true, true, true, "monochrome.ctb");

        using var read = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        Assert.Equal(2, read.PageCount);
        Assert.All(read.Pages.Cast<PdfSharp.Pdf.PdfPage>(), p => Assert.Equal(420, p.Width.Millimeter, 0));
    }

    [Fact]
    public async Task ExportSheetRegionsToMultiPagePdf_NoSheets_WritesNoFile()
    {
        var doc = await TestData.LoadAsync(_engine, _path);
        var pdf = _data.Temp("none.pdf");

        await _engine.ExportSheetRegionsToMultiPagePdfAsync(pdf, _path, doc.Entities, TestData.VisibleLayers(doc),
            new List<CadBlockSheetRegion>(), true, true, true, "monochrome.ctb");

        // An empty sheet list must leave the target absent, not write an empty PDF.
        Assert.False(File.Exists(pdf));
    }

    // ---- Plot styles (CadPlotStyleService) ----

    [Fact]
    public void PlotStyles_BuiltInTables_AreListedAndUnknownNamesFallBackToTheCompanyTable()
    {
        var names = CadPlotStyleService.GetAvailablePlotStyles().Select(t => t.FileName).ToList();

        // The company table is listed first and is also the fallback for an unknown name, as the
        // last assert shows.
        Assert.Equal("GALLARIO.ctb", names[0]);
        Assert.Contains(CadPlotStyleService.MarkupHighlightStyleKey, names);
        foreach (var n in new[] { "GALLARIO_Logo.ctb", "GALLARIO.stb", "monochrome.ctb", "acad.ctb", "Grayscale.ctb" }) Assert.Contains(n, names);
        // The lookup ignores case, as the mixed-case STB name shows.
        Assert.True(CadPlotStyleService.GetPlotStyleTable("gallario.STB").IsStb);
        Assert.Equal("GALLARIO.ctb", CadPlotStyleService.GetPlotStyleTable("no-such.ctb").FileName);
    }

    // Entities from the drawing: 0x63 red CENTER line (ACI 1, 0.18 mm), 0x61 OUTLINE circle (ACI 7, 0.5 mm),
    // 0x65 green HIDDEN line (ACI 3, 0.25 mm).
    [Theory]
    [InlineData("acad.ctb", 0x63, false, true, 255, 0, 0, 0.18f)]        // object colour, drawing weight
    [InlineData("acad.ctb", 0x61, false, true, 0, 0, 0, 0.50f)]          // ACI 7 plots black
    [InlineData("monochrome.ctb", 0x63, false, false, 0, 0, 0, 0.25f)]   // table colour; weights off
    [InlineData("GALLARIO.ctb", 0x65, false, true, 0, 0, 0, 0.45f)]      // table weight wins
    [InlineData("Grayscale.ctb", 0x63, false, true, 76, 76, 76, 0.18f)]  // grey of red
    [InlineData("GALLARIO.stb", 0x65, false, true, 0, 0, 0, 0.30f)]      // ACI 3 -> named Style_2
    [InlineData(CadPlotStyleService.MarkupHighlightStyleKey, 0x63, true, true, 255, 0, 0, 0.25f)] // user markup keeps colour
    public async Task ResolveEntityPlotAppearance_ColourAndWeightFromTable(string table, int handle, bool userCreated, bool showLineWeights, int r, int g, int b, float lw)
    {
        var doc = await TestData.LoadAsync(_engine, _path);
        var ent = doc.Entities.Single(e => e.SourceAcadHandle == (ulong)handle);
        // The flag is set only in the markup-highlight case, where a user-created entity keeps its
        // own red.
        ent.IsUserCreated = userCreated;

        var (color, weight) = CadPlotStyleService.ResolveEntityPlotAppearance(ent, CadPlotStyleService.GetPlotStyleTable(table), showLineWeights);

        Assert.Equal(new SKColor((byte)r, (byte)g, (byte)b), color);
        // Weights are compared to three decimals.
        Assert.Equal(lw, weight, 3);
    }

    // PIA file: text header (60 bytes) then a zlib stream; the parser inflates from byte 62 (after the zlib header).
    private static byte[] PiaFile(string version, string payload)
    {
        using var ms = new MemoryStream();
        // The text header is padded with NUL to exactly 60 bytes, so the two zlib header bytes
        // fill offsets 60 and 61.
        ms.Write(Encoding.ASCII.GetBytes($"PIAFILEVERSION_2.0,{version},compress\r\npmzlibcodec".PadRight(60, '\0')));
        // The zlib stream must be disposed before ToArray so that its compressed data is flushed,
        // and leaveOpen keeps the memory stream usable after that.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(Encoding.UTF8.GetBytes(payload));
        return ms.ToArray();
    }

    // Style 0 (ACI 1): fixed orange 0xC2FF8000 at lineweight index 10 (0.35 mm); style 2 (ACI 3): object colour at 50% screening.
    private const string PiaPayload = "description=\"test\naci_table{\n 0=\"Heavy\n 2=\"Light\n}\nplot_style{\n 0{\n  name=\"Heavy\n  color=-1023442944\n  lineweight=10\n }\n 2{\n  name=\"Light\n  color=-1\n  screen=50\n }\n}\n";

    [Theory]
    [InlineData(".ctb", "CTBVER1")]
    [InlineData(".stb", "STBVER1")]
    public async Task LoadExternalPlotStyleFile_ParsesStylesAndResolvesEntities(string ext, string version)
    {
        // A GUID in the name keeps each file distinct, because a loaded table shows up in
        // GetAvailablePlotStyles, as the asserts check.
        var file = _data.Temp($"ext-{Guid.NewGuid():N}{ext}");
        File.WriteAllBytes(file, PiaFile(version, PiaPayload));
        var doc = await TestData.LoadAsync(_engine, _path);

        var table = CadPlotStyleService.LoadExternalPlotStyleFile(file);

        Assert.NotNull(table);
        Assert.Equal(ext == ".stb", table.IsStb);
        Assert.Contains(table, CadPlotStyleService.GetAvailablePlotStyles());
        // The red CENTER line has ACI 1, which the aci_table maps to style 0, so it takes the
        // fixed orange and 0.35 mm.
        var red = CadPlotStyleService.ResolveEntityPlotAppearance(doc.Entities.Single(e => e.SourceAcadHandle == 0x63), table, true);
        Assert.Equal((new SKColor(255, 128, 0), 0.35f), red);
        var green = CadPlotStyleService.ResolveEntityPlotAppearance(doc.Entities.Single(e => e.SourceAcadHandle == 0x65), table, true);
        // Green (0, 255, 0) at 50% screening moves each channel halfway to white: 0 becomes 127.5,
        // rounded to 128, while 255 stays; style 2 sets no lineweight, so the drawing's 0.25 mm is
        // kept.
        Assert.Equal((new SKColor(128, 255, 128), 0.25f), green);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("not-pia")]
    [InlineData("bad-payload")]
    public void LoadExternalPlotStyleFile_UnreadableFile_ReturnsNull(string kind)
    {
        var file = _data.Temp($"{kind}-{Guid.NewGuid():N}.ctb");
        // A DXF copy has no PIA header at all.
        if (kind == "not-pia") File.Copy(TestData.Sample("loose.dxf"), file);
        // Only the 60-byte text header is kept, followed by 40 bytes of 0xFF where the zlib stream
        // should start, so inflating fails.
        if (kind == "bad-payload") File.WriteAllBytes(file, PiaFile("CTBVER1", "x").Take(60).Concat(Enumerable.Repeat((byte)0xFF, 40)).ToArray());

        Assert.Null(CadPlotStyleService.LoadExternalPlotStyleFile(file));
        // A failed load must not register the file as a table.
        Assert.DoesNotContain(CadPlotStyleService.GetAvailablePlotStyles(), t => t.FileName == Path.GetFileName(file));
    }
}
