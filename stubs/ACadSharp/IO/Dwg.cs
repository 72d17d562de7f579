// Stand-in for the ACadSharp package: DWG reader/writer that use the same ASCII DXF text; binary DWG is refused.
using System.Text;

namespace ACadSharp.IO
{
    public class DwgReader
    {
        public static CadDocument Read(Stream stream, NotificationEventHandler? notification = null)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            byte[] bytes = ms.ToArray();
            if (bytes.Length >= 4 && Encoding.ASCII.GetString(bytes, 0, 4) == "AC10")
            {
                throw new NotSupportedException(
                    "This is a binary DWG file. Reading binary DWG needs the real ACadSharp package; the stand-in built into this program reads DXF text only. Save the drawing as DXF and open that.");
            }
            ms.Position = 0;
            return DxfReader.Read(ms, notification);
        }
    }

    public class DwgWriter : IDisposable
    {
        private readonly DxfWriter _writer;

        public DwgWriter(Stream stream, CadDocument document) { _writer = new DxfWriter(stream, document); }

        public void Write() => _writer.Write();

        public void Dispose() => _writer.Dispose();
    }
}
