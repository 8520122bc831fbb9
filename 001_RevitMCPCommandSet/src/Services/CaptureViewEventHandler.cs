/*
 * Captures the active view as a PNG. Reset clears the last result and the completion signal;
 * Execute runs on the host thread, has Revit export the active view into the temporary folder and
 * records the outcome as an OperationResult (true and the image path, or false and the reason);
 * WaitForCompletion blocks the caller until Execute sets the event in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services
{
    public class CaptureViewEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// The outcome of the last capture: success and the PNG path, or failure and the reason.
        /// </summary>
        public OperationResult<bool, string> Result { get; private set; }

        public void Reset()
        {
            Result = null;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication app)
        {
            try
            {
                UIDocument uidoc = app.ActiveUIDocument;
                if (uidoc == null)
                {
                    Result = new OperationResult<bool, string>(false, "No Revit document is open.");
                    return;
                }
                View view = uidoc.ActiveView;
                if (view == null || view.IsTemplate || view is ViewSchedule)
                {
                    Result = new OperationResult<bool, string>(false, "The active view cannot be captured.");
                    return;
                }

                string folder = Path.Combine(Path.GetTempPath(), "revit-mcp-capture");
                Directory.CreateDirectory(folder);
                string stem = Path.Combine(folder, "view-" + view.Id + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.SetOfViews,
                    FilePath = stem, // Revit appends the extension
                    FitDirection = FitDirectionType.Horizontal,
                    PixelSize = 1024,
                    ZoomType = ZoomFitType.FitToPage,
                    ImageResolution = ImageResolution.DPI_150,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG
                };
                options.SetViewsAndSheets(new List<ElementId> { view.Id });
                uidoc.Document.ExportImage(options);

                string written = Directory.GetFiles(folder, Path.GetFileName(stem) + "*.png").FirstOrDefault();
                Result = written != null
                    ? new OperationResult<bool, string>(true, written)
                    : new OperationResult<bool, string>(false, $"Revit exported no image for view '{view.Name}'.");
            }
            catch (Exception ex)
            {
                Result = new OperationResult<bool, string>(false, $"Failed to capture view: {ex.Message}");
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 15000)
            => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Capture View";
    }
}
