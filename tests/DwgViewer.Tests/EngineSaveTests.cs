/*
 * Round-trips drawings through the engine's local save and sheet export: each test loads a sample,
 * may edit the entity list, writes DXF or DWG, and reloads the result with a new engine so that
 * the comparison reads only what was written. Entities are compared by a sorted text signature of
 * kind, layer, text, rounded bounds and sub-entity count, and layers by an ordered signature of
 * name, colour, line type and weight. Further tests check that protected targets are refused, that
 * a .bak is kept when the original is overwritten, and that exporting one sheet keeps only the
 * entities inside its bounds.
 */
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using Xunit;

namespace DwgViewer.Tests;

public sealed class EngineSaveTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly Cad2DEngineService _engine = new();

    public void Dispose() => _data.Dispose();

    private static List<string> Signature(CadDocumentData doc)
        => doc.Entities.Select(e => $"{e.Kind}|{e.LayerName}|{e.TextValue}|{e.Bounds.MinX:0.##},{e.Bounds.MinY:0.##},{e.Bounds.MaxX:0.##},{e.Bounds.MaxY:0.##}|{e.SubEntities.Count}")
            .OrderBy(s => s, StringComparer.Ordinal).ToList();

    private static List<string> LayerSignature(CadDocumentData doc)
        => doc.Layers.Select(l => $"{l.Name}|{l.AciColorIndex}|{l.LineTypeName}|{l.LineWeightMm:0.00}").ToList();

    private static CadRenderEntity UserLine(double x1, double y1, double x2, double y2)
    {
        var line = new CadRenderEntity
        {
            Kind = CadEntityKind.Line, LayerName = "OUTLINE", IsUserCreated = true,
            StartPoint = new CadPoint2D(x1, y1), EndPoint = new CadPoint2D(x2, y2),
            AciColorIndex = 7, ColorR = 241, ColorG = 245, ColorB = 249, LineWeightMm = 0.5f
        };
        // Bounds are computed here because Signature and the bounds assertions read them.
        line.RecomputeBounds();
        return line;
    }

    // Job 4: save a copy (SaveLocalCadCopyAsync) as DXF and as DWG, then reopen it.
    [Theory]
    [InlineData("copy.dxf")]
    [InlineData("copy.dwg")]
    public async Task SaveCopy_ReopensWithSameEntitiesAndLayers(string name)
    {
        var original = TestData.Sample("two-sheets.dxf");
        var doc = await TestData.LoadAsync(_engine, original);
        var target = _data.Temp(name);

        await _engine.SaveToLocalCadFileAsync(target, original, doc.Layers, doc.Entities);

        // A new engine instance keeps anything held from the first load out of the reopen.
        var reopened = await TestData.LoadAsync(new Cad2DEngineService(), target);
        Assert.Equal(Signature(doc), Signature(reopened));
        Assert.Equal(LayerSignature(doc), LayerSignature(reopened));
        // Sheet part numbers must come back in the same order.
        Assert.Equal(doc.BlockSheetRegions.Select(s => s.PartNo), reopened.BlockSheetRegions.Select(s => s.PartNo));
    }

    // Ctrl+S (ExecuteFullSaveAsync): the local original is overwritten with the edits, the previous file kept as .bak.
    [Fact]
    public async Task SaveOverLocalOriginal_WithPermission_WritesEditsAndKeepsBak()
    {
        var path = _data.CopySample("two-sheets.dxf", "drawing.dxf");
        var originalBytes = File.ReadAllBytes(path);
        var doc = await TestData.LoadAsync(_engine, path);
        // Handle 0x7E is the circle centred at x 570; removing it and adding one line leaves the
        // entity count unchanged, which the reopen checks.
        var entities = doc.Entities.Where(e => e.SourceAcadHandle != 0x7E).ToList(); // erase the circle of sheet 2
        entities.Add(UserLine(10, 10, 60, 10));

        await _engine.SaveToLocalCadFileAsync(path, path, doc.Layers, entities, allowOverwriteLocalOriginal: true);

        // The .bak must hold exactly the bytes read before the save.
        Assert.Equal(originalBytes, File.ReadAllBytes(path + ".bak"));
        var reopened = await TestData.LoadAsync(new Cad2DEngineService(), path);
        Assert.Equal(doc.Entities.Count, reopened.Entities.Count);
        Assert.DoesNotContain(reopened.Entities, e => e.Kind == CadEntityKind.Circle && e.Center.X == 570);
        Assert.Contains(reopened.Entities, e => e.Kind == CadEntityKind.Line && e.Bounds == new CadBoundingBox2D(10, 10, 60, 10));
        // No file whose name starts with ~ may be left in the temp folder after the overwrite.
        Assert.Empty(Directory.GetFiles(_data.TempDir, "~*"));
    }

    // A new drawing (InitializeBlankDrawing) has no original: the document is built from the entities alone.
    [Fact]
    public async Task SaveCopy_WithoutOriginal_WritesEntitiesOnCompanyLayers()
    {
        var loose = await TestData.LoadAsync(_engine, TestData.Sample("loose.dxf"));
        foreach (var e in loose.Entities) { e.LayerName = "1"; e.IsUserCreated = true; }
        var layers = Cad2DEngineService.CreateCompanyStandardLayers();
        var target = _data.Temp("new.dxf");

        // An empty original path means there is no source file to start from.
        await _engine.SaveToLocalCadFileAsync(target, string.Empty, layers, loose.Entities);

        var reopened = await TestData.LoadAsync(new Cad2DEngineService(), target);
        Assert.Equal(Signature(loose), Signature(reopened));
        Assert.Equal(layers.Select(l => l.Name), reopened.Layers.Select(l => l.Name).Where(n => layers.Any(l => l.Name == n)));
        // Layer 2 keeps ACI 2 from the company standard after the round trip.
        Assert.Equal((short)2, reopened.Layers.Single(l => l.Name == "2").AciColorIndex);
        // Every entity is on layer 1 and must read back as pure red.
        Assert.All(reopened.Entities, e => Assert.Equal((255, 0, 0), e.ColorTuple()));
    }

    // ARRAY and OFFSET copies of a loaded circle are new objects: saving writes them beside the original.
    [Fact]
    public async Task SaveCopy_AfterArrayAndOffset_KeepsOriginalAndCopies()
    {
        var original = TestData.Sample("two-sheets.dxf");
        var doc = await TestData.LoadAsync(_engine, original);
        var circle = doc.Entities.Single(e => e.SourceAcadHandle == 0x7E);
        var entities = doc.Entities.ToList();
        entities.AddRange(Cad2DEngineService.CreateArrayEntities([circle],
            new CadArrayParameters { Mode = CadArrayMode.Rectangular, Columns = 1, Rows = 2, RowSpacing = 150 }));
        // The offset goes toward a point 20 beyond the radius at distance 10, so the copy keeps
        // the centre and has radius + 10.
        entities.Add(Cad2DEngineService.CreateOffsetEntity(circle, circle.Center.Offset(circle.RadiusX + 20, 0), 10));
        var target = _data.Temp("copied.dxf");

        await _engine.SaveToLocalCadFileAsync(target, original, doc.Layers, entities);

        var circles = (await TestData.LoadAsync(new Cad2DEngineService(), target)).Entities.Where(e => e.Kind == CadEntityKind.Circle).ToList();
        Assert.Equal(doc.Entities.Count(e => e.Kind == CadEntityKind.Circle) + 2, circles.Count);
        Assert.Contains(circles, e => e.Center == circle.Center && e.RadiusX == circle.RadiusX);
        Assert.Contains(circles, e => e.Center == circle.Center.Offset(0, 150) && e.RadiusX == circle.RadiusX);
        Assert.Contains(circles, e => e.Center == circle.Center && e.RadiusX == circle.RadiusX + 10);
    }

    // A dimension's ACAD extended data survives a DWG save; a second layout survives a DXF save.
    [Fact]
    public async Task SaveCopy_KeepsDimensionExtendedDataAndLayoutBlocks()
    {
        var original = _data.Temp("extra.dxf");
        // Inserts ACAD extended data with a DSTYLE entry after the rotated dimension's subclass
        // marker, and an empty *Paper_Space1 block at the start of the BLOCKS section.
        File.WriteAllText(original, File.ReadAllText(TestData.Sample("two-sheets.dxf"))
            .Replace("AcDbRotatedDimension\n", "AcDbRotatedDimension\n1001\nACAD\n1000\nDSTYLE\n1002\n{\n1070\n271\n1070\n3\n1002\n}\n")
            .Replace("BLOCKS\n", "BLOCKS\n  0\nBLOCK\n  8\n0\n  2\n*Paper_Space1\n 70\n0\n 10\n0.0\n 20\n0.0\n 30\n0.0\n  0\nENDBLK\n  8\n0\n"));
        var doc = await TestData.LoadAsync(_engine, original);

        await _engine.SaveToLocalCadFileAsync(_data.Temp("copy.dwg"), original, doc.Layers, doc.Entities);
        await _engine.SaveToLocalCadFileAsync(_data.Temp("copy.dxf"), original, doc.Layers, doc.Entities);

        // The DWG is read as text only to find the DSTYLE string among its bytes.
        Assert.Contains("DSTYLE", File.ReadAllText(_data.Temp("copy.dwg")));
        Assert.Contains("*Paper_Space1", File.ReadAllText(_data.Temp("copy.dxf")));
    }

    // Refused targets: the opened original without permission, a server (UNC) path.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Save_ProtectedTarget_IsRefusedAndNothingWritten(bool serverPath)
    {
        var path = _data.CopySample("two-sheets.dxf", "drawing.dxf");
        var before = File.ReadAllBytes(path);
        var doc = await TestData.LoadAsync(_engine, path);
        // The target is either the opened file itself, with overwrite permission left off, or a
        // UNC-style server path.
        var target = serverPath ? "//server/share/drawing.dxf" : path;

        await Assert.ThrowsAsync<InvalidOperationException>(() => _engine.SaveToLocalCadFileAsync(target, path, doc.Layers, doc.Entities.Take(3).ToList()));

        // The source must stay byte-identical and no .bak may appear, so the refusal has to come
        // before any write.
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".bak"));
    }

    // Job 5: "CAD split" of the multi-sheet manager writes one sheet with only its entities.
    [Fact]
    public async Task ExportSheetRegion_WritesOnlyThatSheetsEntities()
    {
        var original = TestData.Sample("two-sheets.dxf");
        var doc = await TestData.LoadAsync(_engine, original);
        // The first extra line falls inside sheet 1, whose bounds end at x 420; the second, from
        // 460 to 510, lies outside it.
        var entities = doc.Entities.Concat(new[] { UserLine(10, 10, 60, 10), UserLine(460, 10, 510, 10) }).ToList();
        var sheet = doc.BlockSheetRegions[0];
        var target = _data.Temp("AB-12-001_01.dxf");

        await _engine.ExportSheetRegionToLocalCadFileAsync(target, original, sheet.Bounds, doc.Layers, entities,
            new PartMasterItem { PartNo = "two-sheets", DwgFilePath = original });

        var part = await TestData.LoadAsync(new Cad2DEngineService(), target);
        // The written file holds a single sheet numbered AB-12-001, and the second sheet's number
        // does not appear anywhere in its text.
        Assert.Equal("AB-12-001", Assert.Single(part.BlockSheetRegions).PartNo);
        Assert.All(part.Entities, e => Assert.True(e.Bounds.MaxX <= 420, e.Kind + " " + e.Bounds));
        // The expected count is every loaded entity ending within x 420, plus the one user line
        // inside the sheet.
        Assert.Equal(doc.Entities.Count(e => e.Bounds.MaxX <= 420) + 1, part.Entities.Count);
        Assert.DoesNotContain("AB-12-002", File.ReadAllText(target));
    }

    // The window keeps one engine for all tabs: a second drawing with the same handles must not replace the first's sheet references.
    [Fact]
    public async Task ExportSheetRegion_AfterAnotherDrawingLoaded_WritesThisDrawingsSheet()
    {
        var original = TestData.Sample("two-sheets.dxf");
        var doc = await TestData.LoadAsync(_engine, original);
        var other = _data.CopySample("two-sheets.dxf", "other.dxf");
        var otherDoc = await TestData.LoadAsync(_engine, other);
        // Shifting the copy by 5000 and saving it over itself changes its geometry while its
        // handles stay the same as the first drawing's.
        foreach (var e in otherDoc.Entities) Cad2DEngineService.TransformEntityInPlace(e, p => p.Offset(5000, 0));
        await _engine.SaveToLocalCadFileAsync(other, other, otherDoc.Layers, otherDoc.Entities, allowOverwriteLocalOriginal: true);
        await TestData.LoadAsync(_engine, other);
        var target = _data.Temp("AB-12-001_01.dxf");

        // No PartMasterItem is passed this time.
        await _engine.ExportSheetRegionToLocalCadFileAsync(target, original, doc.BlockSheetRegions[0].Bounds, doc.Layers, doc.Entities);

        var part = await TestData.LoadAsync(new Cad2DEngineService(), target);
        // Entities taken from the shifted copy would lie far beyond x 420, so only the first
        // drawing's sheet 1 entities may make up the count.
        Assert.Equal(doc.Entities.Count(e => e.Bounds.MaxX <= 420), part.Entities.Count);
    }
}
