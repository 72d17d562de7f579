/*
 * Loads real and hand-written DXF content through Cad2DEngineService and checks the document it
 * builds: layer tables, entities with ByLayer colour and weight resolved, drawing extents and the
 * title-block sheets found in the drawing. Sample files are copied or written into a TestData
 * workspace, which the test class disposes. Other tests cover refusal of unreadable input,
 * re-detection of sheets from live entities, cleanup of font-coded text, hatch boundary geometry
 * and block insertion at a base point. Each test builds its own engine service, so no engine state
 * is shared between them.
 */
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;
using Xunit;

namespace DwgViewer.Tests;

public sealed class EngineDocumentTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    // Job 1: a DXF, and the same drawing through the DWG reader (the stand-in reads DXF text).
    [Theory]
    [InlineData(".dxf")]
    [InlineData(".dwg")]
    public async Task Load_TwoSheetDrawing_LayersEntitiesAndTitleBlockSheets(string ext)
    {
        // The same DXF content is copied under both extensions, so the chosen extension alone
        // decides which reader the engine uses.
        var path = _data.CopySample("two-sheets.dxf", "two-sheets" + ext);

        var doc = await TestData.LoadAsync(new Cad2DEngineService(), path);

        var layers = doc.Layers.ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        // The expected order is alphabetical without regard to case, which is why "defpoints" sits
        // between CENTER and DIM.
        Assert.Equal(new[] { "0", "BORDER", "CENTER", "defpoints", "DIM", "HATCH", "HIDDEN", "OUTLINE", "TEXT" }, doc.Layers.Select(l => l.Name));
        // ACI colour index 1 maps to pure red, #FF0000.
        Assert.Equal((short)1, layers["CENTER"].AciColorIndex);
        Assert.Equal("#FF0000", layers["CENTER"].ColorHex);
        Assert.True(layers["CENTER"].IsCenterLine);
        Assert.Equal("DASHED", layers["HIDDEN"].LineTypeName);
        Assert.True(layers["HIDDEN"].IsDashed);
        Assert.Equal(0.50f, layers["OUTLINE"].LineWeightMm, 3);
        Assert.Equal(0.70f, layers["BORDER"].LineWeightMm, 3);

        // Entities take their layer's colour and weight (ByLayer).
        var circle = Assert.Single(doc.Entities, e => e.Kind == CadEntityKind.Circle && e.Center.X == 120);
        // The circle sets no weight of its own, so its 0.50 mm comes from the OUTLINE layer.
        Assert.Equal(25, circle.RadiusX, 6);
        Assert.Equal("OUTLINE", circle.LayerName);
        Assert.Equal(0.50f, circle.LineWeightMm, 3);
        var hidden = Assert.Single(doc.Entities, e => e.Kind == CadEntityKind.Line && e.LayerName == "HIDDEN" && e.StartPoint.X < 400);
        Assert.True(hidden.IsDashed);
        // The entity is picked by its source handle, and its colour must resolve to red.
        Assert.Equal((255, 0, 0), Assert.Single(doc.Entities, e => e.SourceAcadHandle == 0x63).ColorTuple());
        Assert.Equal(2, doc.Entities.Count(e => e.Kind == CadEntityKind.BlockInsert && e.BlockName == "A3_TITLE"));
        Assert.Equal(2, doc.Entities.Count(e => e.Kind == CadEntityKind.Arc));
        Assert.Contains(doc.Entities, e => e.Kind == CadEntityKind.Text && e.TextValue == "SECTION A-A");
        var dim = Assert.Single(doc.Entities, e => e.Kind == CadEntityKind.Dimension && e.Bounds.MinX < 400);
        Assert.Equal("160", dim.TextValue);
        Assert.NotEmpty(dim.SubEntities);
        Assert.Contains(doc.Entities, e => e.LayerName == "HATCH" && e.SubEntities.Count > 0);
        // The extents cover two A3 frames of 420 by 297 placed 30 apart: 0 to 420 and 450 to 870
        // in X, 0 to 297 in Y.
        Assert.Equal(new CadBoundingBox2D(0, 0, 870, 297), doc.Extents);

        Assert.Equal(2, doc.BlockSheetRegions.Count);
        Assert.Equal(new[] { "AB-12-001", "AB-12-002" }, doc.BlockSheetRegions.Select(s => s.PartNo));
        Assert.Equal(new[] { "BRACKET", "SHAFT COVER" }, doc.BlockSheetRegions.Select(s => s.DrawingTitle));
        // Each sheet's bounds is one title-block frame, in left-to-right order matching the part
        // numbers above.
        Assert.Equal(new CadBoundingBox2D(0, 0, 420, 297), doc.BlockSheetRegions[0].Bounds);
        Assert.Equal(new CadBoundingBox2D(450, 0, 870, 297), doc.BlockSheetRegions[1].Bounds);
    }

    [Fact]
    public async Task Load_DrawingWithoutTitleBlock_GivesOneWholeExtentsSheet()
    {
        var doc = await TestData.LoadAsync(new Cad2DEngineService(), TestData.Sample("loose.dxf"));

        Assert.Equal(4, doc.Entities.Count);
        Assert.Equal((0, 0, 255), Assert.Single(doc.Entities, e => e.SourceAcadHandle == 0x49).ColorTuple());
        var sheet = Assert.Single(doc.BlockSheetRegions);
        // Without a title block, the single sheet spans the whole extents and has an empty part
        // number.
        Assert.Equal(doc.Extents, sheet.Bounds);
        Assert.Equal(string.Empty, sheet.PartNo);
    }

    // Binary DWG goes to the DWG reader and is refused; an unknown extension is refused by the engine.
    [Theory]
    [InlineData("two-sheets-binary.dwg", "two-sheets-binary.dwg", "ACadSharp")]
    [InlineData("loose.dxf", "loose.txt", ".txt")]
    public async Task Load_UnreadableFile_IsRefusedWithMessage(string sample, string name, string messagePart)
    {
        var path = _data.CopySample(sample, name);

        // A binary DWG is refused with a message naming the reader library, and an unknown
        // extension with a message naming that extension.
        var ex = await Assert.ThrowsAsync<NotSupportedException>(() => TestData.LoadAsync(new Cad2DEngineService(), path));
        Assert.Contains(messagePart, ex.Message);
    }

    // The multi-sheet manager re-detects sheets from the live entities when its list is empty.
    [Fact]
    public async Task RefreshSheetRegions_EmptyList_DetectsSheetsFromLiveEntities()
    {
        var path = TestData.Sample("two-sheets.dxf");
        var doc = await TestData.LoadAsync(new Cad2DEngineService(), path);
        var regions = new List<CadBlockSheetRegion>();

        // The method fills the caller's empty list in place, and the regions it finds must match
        // those found during loading.
        Cad2DEngineService.RefreshSheetRegionsFromLiveEntities(regions, doc.Entities, path);

        Assert.Equal(new[] { "AB-12-001", "AB-12-002" }, regions.Select(s => s.PartNo));
        Assert.Equal(new[] { "BRACKET", "SHAFT COVER" }, regions.Select(s => s.DrawingTitle));
        Assert.Equal(doc.BlockSheetRegions.Select(s => s.Bounds), regions.Select(s => s.Bounds));

        // A part-name attribute read before the part number is the title, not the part number.
        foreach (var insert in doc.Entities.Where(e => e.BlockName == "A3_TITLE"))
        {
            // Renaming TITLE to PART_NAME and moving it to the front means the part-name attribute
            // is read before the part number. The sheets must still report the same title and part
            // number.
            var title = insert.SubEntities.Single(s => s.AttributeTag == "TITLE");
            title.AttributeTag = "PART_NAME";
            insert.SubEntities.Remove(title);
            insert.SubEntities.Insert(0, title);
        }
        regions.Clear();
        Cad2DEngineService.RefreshSheetRegionsFromLiveEntities(regions, doc.Entities, path);
        Assert.Equal(new[] { "AB-12-001", "AB-12-002" }, regions.Select(s => s.PartNo));
        Assert.Equal(new[] { "BRACKET", "SHAFT COVER" }, regions.Select(s => s.DrawingTitle));
    }

    // GD&T font codes become their symbols.
    [Fact]
    public void CleanText_GdtFontCodes_BecomeSymbols()
    {
        // Both the shape-font code given with the font name and the inline \f font switch in
        // braces are mapped to Unicode symbols. The braces and font code are removed, and the
        // following text and space are kept.
        Assert.Equal("\u23E40.02", Cad2DEngineService.CleanAutoCadText("u0.02", "aigdt.shx"));
        Assert.Equal("\u22A5 0.1", Cad2DEngineService.CleanAutoCadText("{\\fAMGDT;b} 0.1"));
    }

    // Hatch boundaries: a bulged polyline segment is its arc, and an arc edge across 0° runs its own way.
    [Theory]
    [InlineData("92|2|72|1|73|1|93|4|10|0.0|20|0.0|42|0.0|10|20.0|20|0.0|42|1.0|10|20.0|20|40.0|42|0.0|10|0.0|20|40.0|42|0.0", 40)]
    [InlineData("92|1|93|2|72|1|10|0.0|20|40.0|11|0.0|21|0.0|72|2|10|0.0|20|20.0|40|20.0|50|270.0|51|90.0|73|1", 20)]
    public async Task Load_HatchBoundary_BulgedSegmentAndArcAcrossZero(string path, double maxX)
    {
        var file = _data.Temp("hatch.dxf");
        // Each '|' in the case data becomes a newline, so the path becomes alternating DXF group
        // codes and values inside a minimal solid HATCH entity with one boundary path.
        File.WriteAllText(file, string.Join("\n",
            "0", "SECTION", "2", "ENTITIES",
            "0", "HATCH", "8", "0", "10", "0.0", "20", "0.0", "30", "0.0", "2", "SOLID", "70", "1", "71", "0", "91", "1",
            path.Replace('|', '\n'), "97", "0", "75", "0", "76", "1", "98", "0",
            "0", "ENDSEC", "0", "EOF", ""));

        var doc = await TestData.LoadAsync(new Cad2DEngineService(), file);

        // Case one: a polyline edge with bulge 1 from (20,0) to (20,40) is a half circle centred
        // at (20,20) with radius 20, bulging out to X = 40. Case two: a counter-clockwise arc edge
        // centred at (0,20) with radius 20 runs from 270° through 0° to 90°, reaching X = 20. If
        // either edge were drawn as a chord or swept the wrong way, MaxX would be 20 or 0 instead.
        var fill = Assert.Single(doc.Entities, e => e.Kind == CadEntityKind.SolidFill);
        Assert.Equal(0, fill.Bounds.MinX, 3);
        Assert.Equal(maxX, fill.Bounds.MaxX, 3);
    }

    // An INSERT places the block's base point at the insertion point.
    [Fact]
    public async Task Load_InsertOfBlockWithBasePoint_PlacesBasePointAtInsertPoint()
    {
        var path = _data.Temp("base-point.dxf");
        // The block's base point and its circle are both at (10,10), and the INSERT is at
        // (100,50).
        File.WriteAllText(path, string.Join("\n",
            "0", "SECTION", "2", "BLOCKS",
            "0", "BLOCK", "8", "0", "2", "PIN", "70", "0", "10", "10.0", "20", "10.0", "30", "0.0",
            "0", "CIRCLE", "8", "0", "10", "10.0", "20", "10.0", "30", "0.0", "40", "5.0",
            "0", "ENDBLK", "8", "0",
            "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES",
            "0", "INSERT", "8", "0", "2", "PIN", "10", "100.0", "20", "50.0", "30", "0.0",
            "0", "ENDSEC", "0", "EOF", ""));

        var doc = await TestData.LoadAsync(new Cad2DEngineService(), path);

        var insert = Assert.Single(doc.Entities, e => e.Kind == CadEntityKind.BlockInsert);
        var circle = Assert.Single(insert.SubEntities, e => e.Kind == CadEntityKind.Circle);
        // The insert subtracts the base point before placing the block, so the circle lands at
        // (100,50) and not at (110,60).
        Assert.Equal(100, circle.Center.X, 6);
        Assert.Equal(50, circle.Center.Y, 6);
    }
}
