using DwgViewer.Engine.Models;
using DwgViewer.Engine.Services;

namespace DwgViewer.Tests;

/// <summary>Sample drawings, a temp folder and the visible-layer set the app builds.</summary>
internal sealed class TestData : IDisposable
{
    public string TempDir { get; } = Path.Combine(Path.GetTempPath(), "dwgviewer-engine-" + Guid.NewGuid().ToString("N"));

    public TestData() => Directory.CreateDirectory(TempDir);

    public void Dispose()
    {
        try { Directory.Delete(TempDir, true); } catch { }
    }

    public static string Sample(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public string Temp(string name) => Path.Combine(TempDir, name);

    /// <summary>A writable copy of a sample in the temp folder, under the given name.</summary>
    public string CopySample(string sample, string name)
    {
        var path = Temp(name);
        File.Copy(Sample(sample), path, true);
        File.SetAttributes(path, FileAttributes.Normal);
        return path;
    }

    /// <summary>As Cad2DViewModel.GetVisibleLayerSet.</summary>
    public static HashSet<string> VisibleLayers(CadDocumentData doc)
        => new(doc.Layers.Where(l => l.IsVisible && !l.IsFrozen).Select(l => l.Name), StringComparer.OrdinalIgnoreCase);

    /// <summary>Loads as the app does (LoadCadFileInternalAsync passes a PartMasterItem of the file).</summary>
    public static Task<CadDocumentData> LoadAsync(Cad2DEngineService engine, string path)
        => engine.LoadCadReadOnlyAsync(path, new PartMasterItem
        {
            PartNo = Path.GetFileNameWithoutExtension(path),
            PartName = Path.GetFileName(path),
            DwgFilePath = path
        });
}

internal static class EntityTestExtensions
{
    public static (int, int, int) ColorTuple(this CadRenderEntity e) => (e.ColorR, e.ColorG, e.ColorB);
}
