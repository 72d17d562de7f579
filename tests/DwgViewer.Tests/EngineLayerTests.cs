/*
 * Checks two static helpers of the engine service: the company layer standard, which moves
 * entities onto numbered layers and applies layer colour, weight and line type, and dimension
 * styling, which scales sizes and colours a dimension together with its line and text parts. Both
 * tests build entities in memory and read the changed fields back from the same objects, so the
 * helpers are expected to edit the entities in place.
 */
using DwgViewer.Engine.Models;
using Xunit;
using static DwgViewer.Tests.GeomBuild;
using E = DwgViewer.Engine.Services.Cad2DEngineService;

namespace DwgViewer.Tests;

public sealed class EngineLayerTests
{
    [Fact]
    public void CompanyLayerStandard_MapsEntitiesByLayerAndLineType()
    {
        Assert.Equal(new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "Defpoints" },
            E.CreateCompanyStandardLayers().Select(l => l.Name));

        var onZero = Line(0, 0, 1, 0, "0");
        var onHiddenLayer = Line(0, 0, 1, 0, "hidden-l");
        var phantom = Line(0, 0, 1, 0, "XYZ");
        phantom.IsPhantomLine = true;
        var ownColour = Line(0, 0, 1, 0, "XYZ");
        ownColour.IsColorByLayer = false;
        ownColour.ColorR = 10; ownColour.ColorG = 20; ownColour.ColorB = 30;
        var sub = Line(0, 0, 1, 0, "3");
        var block = Done(new() { Kind = CadEntityKind.BlockInsert, LayerName = "XYZ", SubEntities = [sub] });
        // The current list has a locked layer 0 and a dashed layer named in upper case, while the
        // entity uses lower case; the asserts expect the lock to be kept and the dashed state to
        // reach that entity, which moves to layer 2.
        var current = new[] { new CadLayerItem { Name = "0", IsLocked = true }, new CadLayerItem { Name = "HIDDEN-L", IsDashed = true } };

        var layers = E.ApplyCompanyLayerStandard(current, [onZero, onHiddenLayer, phantom, ownColour, block]);
        var byName = layers.ToDictionary(l => l.Name);

        Assert.Equal(("0", (byte)0, (byte)255, (byte)0, 0.5f), (onZero.LayerName, onZero.ColorR, onZero.ColorG, onZero.ColorB, onZero.LineWeightMm));
        Assert.True(byName["0"].IsLocked);
        Assert.Equal(("2", true, (byte)255, (byte)255, (byte)0), (onHiddenLayer.LayerName, onHiddenLayer.IsDashed, onHiddenLayer.ColorR, onHiddenLayer.ColorG, onHiddenLayer.ColorB));
        Assert.Equal(("4", true), (phantom.LayerName, phantom.IsPhantomLine));
        Assert.Equal(("1", (byte)10, (byte)20, (byte)30), (ownColour.LayerName, ownColour.ColorR, ownColour.ColorG, ownColour.ColorB));
        // The block insert moves to layer 0, but its sub-entity stays on layer 3 and becomes a
        // centre line, so nested entities are mapped by their own layer.
        Assert.Equal(("0", "3", true), (block.LayerName, sub.LayerName, sub.IsCenterLine));
        // Layer 0 counts two entities, the plain line and the block insert, while the sub-entity
        // is counted on layer 3.
        Assert.Equal(new[] { 2, 1, 1, 1, 1 }, new[] { "0", "1", "2", "3", "4" }.Select(n => byName[n].EntityCount));
    }

    [Fact]
    public void DimensionStyle_AppliesScaledSizesColoursAndFontToDimensionAndParts()
    {
        var dim = new CadRenderEntity();
        E.ConfigureLinearDimension(dim, new(0, 0), new(10, 0), new(5, 5));
        var dimLine = Line(0, 5, 10, 5);
        var text = Done(new() { Kind = CadEntityKind.Text, TextValue = "10", TextPosition = new(5, 6) });
        dim.SubEntities = [dimLine, text];
        var style = new CadDimensionStyleInfo
        {
            Name = "MECH", TextHeight = 2.5, ArrowSize = 1.5, ScaleFactor = 2,
            DimLineColorR = 0, DimLineColorG = 0, DimLineColorB = 255, DimLineAci = 5,
            TextColorR = 255, TextColorG = 255, TextColorB = 0, TextAci = 2, TextFontFile = "simplex.shx",
        };

        E.ApplyDimensionStyleToEntity(dim, style);

        // Scale factor 2 doubles the style sizes: text height 2.5 becomes 5.0 and arrow size 1.5
        // becomes 3.0, and the dimension itself takes the blue line colour and the text ACI.
        Assert.Equal(("MECH", 5.0, 3.0, (byte)255, (short)2), (dim.DimensionStyleName, dim.TextHeight, dim.DimArrowSize, dim.ColorB, dim.DimTextAci));
        Assert.Equal(((byte)0, (byte)255, (short)5), (dimLine.ColorR, dimLine.ColorB, dimLine.AciColorIndex));
        Assert.Equal(((byte)255, (byte)0, (short)2, 5.0, "simplex.shx"), (text.ColorR, text.ColorB, text.AciColorIndex, text.TextHeight, text.TextFontFile));
        // The bounds must follow the new text height of 5, so the style step has to recompute them
        // after changing the size.
        Assert.True(text.Bounds.Height > 5);

        // A null style is ignored, and the name set by the earlier call stays.
        E.ApplyDimensionStyleToEntity(dim, null);
        Assert.Equal("MECH", dim.DimensionStyleName);
    }
}
