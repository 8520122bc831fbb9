// Stand-in for Revit's API: exports (images, PDF, DWG, IFC) that write a plain placeholder file at the requested path, written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class ImageExportOptions
    {
        private List<ElementId> _views = new List<ElementId>();

        public ImageExportOptions() { }

        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = "";
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int Zoom { get; set; } = 50;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ElementId ViewName { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { _views = viewsAndSheets?.ToList() ?? new List<ElementId>(); }
        public IList<ElementId> GetViewsAndSheets() => _views.ToList();

        public static string GetFileName(Document document, ElementId viewId)
        {
            var v = document.GetElement(viewId) as View;
            return v == null ? "" : v.ViewType + " - " + v.Name;
        }

    }

    public partial class PDFExportOptions
    {
        public PDFExportOptions() { }
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
    }


    public partial class DWGExportOptions
    {
        public DWGExportOptions() { }
        public bool MergedViews { get; set; }
    }

    public partial class IFCExportOptions
    {
        public IFCExportOptions() { }
        public IFCVersion FileVersion { get; set; } = IFCVersion.Default;
        public bool ExportBaseQuantities { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();
    }

    public partial class Document
    {
        /// <summary>Paths of the files the stand-in's exporters wrote, in order.</summary>
        internal readonly List<string> ExportedFilesInternal = new List<string>();

        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("options.FilePath is empty.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(options.FilePath));
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist: " + folder);
            var views = options.ExportRange == ExportRange.SetOfViews
                ? options.GetViewsAndSheets().Select(id => GetElement(id) as View).ToList()
                : new List<View> { ActiveView };
            if (views.Count == 0 || views.Any(v => v == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("No view to export, or an id that is not a view.");
            foreach (var v in views)
                if (v.IsTemplate || v is TableView) throw new Autodesk.Revit.Exceptions.ArgumentException("The view '" + v.Name + "' cannot be exported as an image.");
            string ext = options.HLRandWFViewsFileType == ImageFileType.PNG ? ".png"
                : options.HLRandWFViewsFileType == ImageFileType.BMP ? ".bmp"
                : options.HLRandWFViewsFileType == ImageFileType.TARGA ? ".tga"
                : options.HLRandWFViewsFileType == ImageFileType.TIFF ? ".tif" : ".jpg";
            string stem = options.FilePath;
            if (string.Equals(Path.GetExtension(stem), ext, StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(0, stem.Length - ext.Length);
            // Only PixelSize and FitDirection set the output size in this stub; Zoom, ZoomType,
            // ImageResolution and ShadowViewsFileType are ignored, while Revit uses them when it
            // renders the image.
            int edge = Math.Max(16, Math.Min(options.PixelSize, 15000));
            foreach (var v in views)
            {
                string path = options.ExportRange != ExportRange.SetOfViews ? stem + ext : stem + " - " + ExportNameOf(v) + ext;
                int w = options.FitDirection == FitDirectionType.Horizontal ? edge : edge * 4 / 3;
                int h = options.FitDirection == FitDirectionType.Horizontal ? edge * 3 / 4 : edge;
                // Only PNG yields a real image, a blank white one; every other type gets a text
                // file under the image extension, whereas Revit writes the rendered view in the
                // chosen format.
                if (ext == ".png") File.WriteAllBytes(path, PlaceholderPng(w, h));
                else File.WriteAllText(path, "Revit stand-in image export placeholder: " + v.Name + " " + w + "x" + h);
                ExportedFilesInternal.Add(path);
            }
        }

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var views = ExportViews(folder, viewIds);
            string name = string.IsNullOrWhiteSpace(options?.FileName) ? Title : options.FileName;
            if (options == null || options.Combine || views.Count == 1)
                WritePlaceholder(Path.Combine(folder, name + ".pdf"), "PDF", views);
            else
                foreach (var v in views) WritePlaceholder(Path.Combine(folder, name + " - " + ExportNameOf(v) + ".pdf"), "PDF", new List<View> { v });
            return true;
        }

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            var vs = ExportViews(folder, views?.ToList());
            if (vs.Count == 1 || (options?.MergedViews ?? false)) WritePlaceholder(Path.Combine(folder, name + ".dwg"), "DWG", vs);
            else foreach (var v in vs) WritePlaceholder(Path.Combine(folder, name + " - " + ExportNameOf(v) + ".dwg"), "DWG", new List<View> { v });
            return true;
        }

        /// <summary>One exported file of a view set is named by the view's type and name (a sheet's by its number and name), so no two views share a file.</summary>
        private static string ExportNameOf(View v) =>
            v is ViewSheet s ? "Sheet - " + s.SheetNumber + " - " + s.Name : v.ViewType + " - " + v.Name;

        public bool Export(string folder, string name, IFCExportOptions options)
        {
            // IFC options are ignored beyond FileVersion, which appears only in a comment line;
            // the file is a bare header with an element count, not the model data Revit writes.
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist: " + folder);
            var path = Path.Combine(folder, name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) ? name : name + ".ifc");
            var sb = new StringBuilder();
            sb.AppendLine("ISO-10303-21;");
            sb.AppendLine("/* Revit stand-in IFC export placeholder: " + Title + ", " + (options?.FileVersion ?? IFCVersion.Default) + ", "
                + AllElements.Count(e => !(e is ElementType) && e.Category?.CategoryType == CategoryType.Model) + " model elements */");
            sb.AppendLine("END-ISO-10303-21;");
            File.WriteAllText(path, sb.ToString());
            ExportedFilesInternal.Add(path);
            return true;
        }

        private List<View> ExportViews(string folder, IList<ElementId> viewIds)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist: " + folder);
            if (viewIds == null || viewIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
            var views = viewIds.Select(id => GetElement(id) as View).ToList();
            if (views.Any(v => v == null || v.IsTemplate)) throw new Autodesk.Revit.Exceptions.ArgumentException("An id is not a printable view.");
            return views;
        }

        private void WritePlaceholder(string path, string format, List<View> views)
        {
            // PDF and DWG exports write plain text listing each view's id, type and name, not a
            // real PDF or DWG drawing as Revit produces.
            File.WriteAllText(path, "Revit stand-in " + format + " export placeholder\n" + string.Join("\n", views.Select(v => v.Id + " " + v.ViewType + " " + v.Name)) + "\n");
            ExportedFilesInternal.Add(path);
        }

        /// <summary>A white PNG of the given size (8-bit RGB, one zlib stream).</summary>
        internal static byte[] PlaceholderPng(int width, int height)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                Be(ihdr, 0, width); Be(ihdr, 4, height);
                ihdr[8] = 8; ihdr[9] = 2; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
                Chunk(ms, "IHDR", ihdr);
                byte[] raw;
                using (var z = new MemoryStream())
                {
                    using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
                    {
                        var row = new byte[1 + width * 3];
                        for (int i = 1; i < row.Length; i++) row[i] = 0xFF;
                        for (int y = 0; y < height; y++) zs.Write(row, 0, row.Length);
                    }
                    raw = z.ToArray();
                }
                Chunk(ms, "IDAT", raw);
                Chunk(ms, "IEND", new byte[0]);
                return ms.ToArray();
            }
        }

        private static void Be(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; Be(len, 0, data.Length); s.Write(len, 0, 4);
            var t = Encoding.ASCII.GetBytes(type);
            s.Write(t, 0, 4); s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFF, t), data) ^ 0xFFFFFFFF;
            var c = new byte[4]; Be(c, 0, (int)crc); s.Write(c, 0, 4);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
