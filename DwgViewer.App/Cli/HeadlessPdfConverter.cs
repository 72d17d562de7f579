using System.IO;
using DwgViewer.Engine.Common;
using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.App.Cli;

/// <summary>
/// --convert-pdf: converts one drawing to PDF without a window, as the main view's PDF export does.
/// </summary>
public static class HeadlessPdfConverter
{
    /// <summary>Returns the process exit code: 0 on success, 1 on any failure.</summary>
    public static async Task<int> RunAsync(CliOptions options)
    {
        var inputPath = options.InputPath;
        var outputPath = options.OutputPath;
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath) || string.IsNullOrWhiteSpace(outputPath))
        {
            return Fail($"입력 도면 파일이 없습니다: {inputPath}", inputPath, null);
        }

        try
        {
            var engine = new Cad2DEngineService();
            var doc = await engine.LoadCadReadOnlyAsync(inputPath);

            // Visible && !Frozen layers, as Cad2DViewModel.GetVisibleLayerSet builds them.
            var visibleLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var layer in doc.Layers)
            {
                if (layer.IsVisible && !layer.IsFrozen) visibleLayers.Add(layer.Name);
            }
            if (visibleLayers.Count == 0 && doc.Layers.Count == 0) visibleLayers.Add("0");

            bool useMonochrome = !options.CtbName.Contains("acad", StringComparison.OrdinalIgnoreCase);
            bool isA3 = string.Equals(options.PaperSize, "A3", StringComparison.OrdinalIgnoreCase);
            const bool showLineWeights = true;

            var outDir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
            if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);

            var sheets = doc.BlockSheetRegions;
            if (options.MultiSheetMode == "auto" && sheets.Count > 1)
            {
                var targetSheets = sheets.Where(s => s.Bounds.IsValid).ToList();
                if (targetSheets.Count > 1)
                {
                    await engine.ExportSheetRegionsToMultiPagePdfAsync(
                        outputPath, inputPath, doc.Entities, visibleLayers, targetSheets,
                        useMonochrome, showLineWeights, isA3, options.CtbName);
                    ElectronIpcNotifier.EmitPdfExported(inputPath, outputPath, targetSheets.Count);
                    return 0;
                }
            }

            var plotBox = sheets.Count == 1 && sheets[0].Bounds.IsValid
                ? sheets[0].Bounds
                : GetEffectiveExtents(doc, visibleLayers);

            bool isLandscape = options.LandscapeMode switch
            {
                "landscape" or "가로" or "true" or "yes" => true,
                "portrait" or "세로" or "false" or "no" => false,
                _ => plotBox.Width >= plotBox.Height
            };

            await engine.ExportPlotToLocalPdfAsync(
                outputPath, inputPath, doc.Entities, visibleLayers, plotBox,
                useMonochrome, showLineWeights, isA3, isLandscape, 100.0, true, options.CtbName);
            ElectronIpcNotifier.EmitPdfExported(inputPath, outputPath, 1);
            return 0;
        }
        catch (Exception ex)
        {
            return Fail($"PDF 변환 실패: {ex.Message}", inputPath, ex);
        }
    }

    // Extents of the visible entities, as Cad2DViewModel.GetEffectiveExtents computes them.
    private static CadBoundingBox2D GetEffectiveExtents(CadDocumentData doc, HashSet<string> visibleLayers)
    {
        var points = new List<CadPoint2D>(doc.Entities.Count * 2);
        foreach (var ent in doc.Entities)
        {
            if (!visibleLayers.Contains(ent.LayerName)) continue;
            ent.RecomputeBounds();
            if (!ent.Bounds.IsValid) continue;
            points.Add(new CadPoint2D(ent.Bounds.MinX, ent.Bounds.MinY));
            points.Add(new CadPoint2D(ent.Bounds.MaxX, ent.Bounds.MaxY));
        }
        return points.Count >= 2 ? CadBoundingBox2D.FromPoints(points) : doc.Extents;
    }

    private static int Fail(string message, string? path, Exception? ex)
    {
        try { Console.Error.WriteLine(message); } catch { }
        AppLogger.LogError("Headless PDF 변환 실패", ex, "Cad2D", path);
        ElectronIpcNotifier.EmitError(message, path);
        return 1;
    }
}
