/*
 * Exports one view either as a PDF through Document.Export or as a PNG/JPEG image through
 * ExportImage, then reports the path of the written file. SetParameters stores the request, and
 * ExecuteCore validates viewId, filePath and the view before any export. No transaction is opened,
 * and any exception from the export is returned through SetError.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Export view as image or PDF.
    /// </summary>
    public class ExportViewEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Export View";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }
            var viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            if (viewId == 0) { SetError("viewId is required"); return; }

            var filePath = _parameters["filePath"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(filePath)) { SetError("filePath is required"); return; }

            // Only "pdf" (in any case) selects PDF; every other value goes to the image branch.
            var format = _parameters["format"]?.Value<string>() ?? "png";

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            try
            {
                if (format.Equals("pdf", System.StringComparison.OrdinalIgnoreCase))
                {
                    // PDF Export
                    string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath)) ?? "";
                    // The directory comes from the full path, while the file name is taken from
                    // filePath as given. PDFExportOptions.FileName together with Combine = true
                    // asks for one combined PDF with that name in that directory.
                    string fileName = System.IO.Path.GetFileName(filePath) ?? "export.pdf";

                    // A missing target directory is created, including any missing parent
                    // directories.
                    if (!System.IO.Directory.Exists(directory))
                        System.IO.Directory.CreateDirectory(directory);

                    PDFExportOptions pdfOptions = new PDFExportOptions();
                    pdfOptions.Combine = true;
                    pdfOptions.FileName = fileName;

                    List<ElementId> views = new List<ElementId> { view.Id };
                    doc.Export(directory, views, pdfOptions);
                }
                else
                {
                    // Image Export (PNG or JPEG)
                    var imageOptions = new ImageExportOptions();
                    imageOptions.FilePath = filePath;
                    // Defaults to 2048 pixels when pixelSize is absent.
                    imageOptions.PixelSize = _parameters["pixelSize"]?.Value<int>() ?? 2048;
                    imageOptions.ExportRange = ExportRange.SetOfViews;
                    imageOptions.SetViewsAndSheets(new List<ElementId> { view.Id });

                    // Only "png" gives PNG; any other non-PDF format, such as "jpg" or "bmp",
                    // gives medium-quality JPEG.
                    imageOptions.HLRandWFViewsFileType = format.Equals("png", System.StringComparison.OrdinalIgnoreCase) 
                        ? ImageFileType.PNG 
                        : ImageFileType.JPEGMedium;

                    doc.ExportImage(imageOptions);
                    // Revit names the file of each view of a set "<name> - <view type> - <view name>.<ext>":
                    // the newest such file is the one reported.
                    string ext = imageOptions.HLRandWFViewsFileType == ImageFileType.PNG ? ".png" : ".jpg";
                    // Example: filePath C:\out\plan.png with view "Level 1" searches C:\out for
                    // "plan - * - Level 1.png". If nothing matches, the requested path is reported
                    // unchanged.
                    filePath = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(filePath)), System.IO.Path.GetFileNameWithoutExtension(filePath) + " - * - " + view.Name + ext)
                        .OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault() ?? filePath;
                }

                // For PDF, the reported path is filePath exactly as passed.
                SetSuccess("View exported", new { path = filePath });
            }
            catch (System.Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
