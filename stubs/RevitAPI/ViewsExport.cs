// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Image export: the active view is written as a blank (white) PNG of the asked pixel size.
using System.IO.Compression;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { CurrentView }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_150 }
    public enum ZoomFitType { FitToPage }
    public enum FitDirectionType { Horizontal }

    public class ImageExportOptions
    {
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
    }

    public partial class Document
    {
        public void ExportImage(ImageExportOptions options)
        {
            if (ActiveView == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("There is no active view to export.");
            if (string.IsNullOrWhiteSpace(options.FilePath) || options.PixelSize < 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The file path or pixel size is not valid.");
            string path = options.FilePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? options.FilePath : options.FilePath + ".png";
            // ImageResolution, ZoomType, FitDirection and the file-type settings are ignored, and
            // the image is always square, while in Revit they shape the picture and its height
            // follows the view's proportions.
            File.WriteAllBytes(path, BlankPng(options.PixelSize, options.PixelSize));
        }

        private static byte[] BlankPng(int width, int height)
        {
            var rows = new byte[(width + 1) * height];
            for (int i = 0; i < rows.Length; i++) rows[i] = (byte)(i % (width + 1) == 0 ? 0 : 255);   // filter byte 0, then white 8-bit grey pixels
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest)) z.Write(rows);
            var png = new MemoryStream();
            png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            void Chunk(string type, byte[] data)
            {
                byte[] body = [.. type.Select(c => (byte)c), .. data];
                png.Write(BigEndian((uint)data.Length)); png.Write(body); png.Write(BigEndian(Crc32(body)));
            }
            Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 0, 0, 0, 0]);
            Chunk("IDAT", packed.ToArray());
            Chunk("IEND", []);
            return png.ToArray();
        }
        private static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        private static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in data) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (0u - (c & 1))); }
            return ~c;
        }
    }
}
