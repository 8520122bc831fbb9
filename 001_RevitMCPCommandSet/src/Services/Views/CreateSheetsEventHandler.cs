/*
 * Creates a batch of drawing sheets from one JSON request, all with the same title block, and
 * places views on each sheet either in a fixed two-by-two grid or at given coordinates. The caller
 * sets InputJson, raises the event and waits. Execute builds every sheet inside a single
 * transaction and collects one result entry per requested sheet. A failure on one sheet or one
 * viewport is recorded or skipped without stopping the rest, and the event is set on every path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// 创建图纸事件处理器
    /// </summary>
    public class CreateSheetsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public bool IsSuccess { get; private set; }
        public string ResultMessage { get; private set; }
        public object ResponseData { get; private set; }
        public bool TaskCompleted { get; private set; } = false;
        public string InputJson { get; set; }

        /// <summary>
        /// Clears the signal once it has been seen, so a signal set by Execute before the wait
        /// begins is still observed.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            bool signaled = _resetEvent.WaitOne(timeoutMilliseconds);
            if (signaled)
                _resetEvent.Reset();
            return signaled;
        }

        public void Execute(UIApplication app)
        {
            try
            {
                var doc = app.ActiveUIDocument.Document;
                var info = JsonConvert.DeserializeObject<SheetBatchCreationInfo>(InputJson);

                if (info == null || info.Sheets == null)
                {
                    IsSuccess = false;
                    ResultMessage = "Invalid input data.";
                    return;
                }

                // One title block type is shared by every sheet in the batch; if creation fails
                // with it, each sheet yields its own error entry.
                ElementId titleBlockId = new ElementId(info.TitleBlockTypeId);
                var results = new List<object>();

                using (Transaction t = new Transaction(doc, "Create Sheets"))
                {
                    t.Start();
                    foreach (var sheetInfo in info.Sheets)
                    {
                        // The per-sheet try keeps one bad entry from aborting the batch. A sheet
                        // created before a later step throws, such as assigning a taken number, is
                        // deleted and appears only as an error entry.
                        ViewSheet sheet = null;
                        try
                        {
                            sheet = ViewSheet.Create(doc, titleBlockId);
                            // An empty number or name keeps the value the application gives a new
                            // sheet.
                            if (!string.IsNullOrEmpty(sheetInfo.SheetNumber))
                                sheet.SheetNumber = sheetInfo.SheetNumber;
                            if (!string.IsNullOrEmpty(sheetInfo.SheetName))
                                sheet.Name = sheetInfo.SheetName;

                            var placedViewports = new List<int>();

                            // Handle 2x2 layout if requested
                            if (sheetInfo.Layout == "2x2" && sheetInfo.Viewports != null)
                            {
                                // Sheet positions in feet, ordered upper-left, upper-right,
                                // lower-left, lower-right; viewport i goes to slot i.
                                XYZ[] gridPositions = new XYZ[]
                                {
                                    new XYZ(0.15, 0.42, 0), new XYZ(0.64, 0.42, 0),
                                    new XYZ(0.15, 0.17, 0), new XYZ(0.64, 0.17, 0)
                                };

                                // Only the first four viewports are placed, and any further
                                // entries are neither placed nor counted.
                                for (int i = 0; i < sheetInfo.Viewports.Count && i < 4; i++)
                                {
                                    var vp = sheetInfo.Viewports[i];
                                    try
                                    {
                                        // A view that cannot be placed is skipped silently, so
                                        // placedViewports counts only successful placements.
                                        var viewport = Viewport.Create(doc, sheet.Id, new ElementId(vp.ViewId), gridPositions[i]);
                                        placedViewports.Add(viewport.Id.GetIntValue());
                                    }
                                    catch { } // Skip failed views
                                }
                            }
                            else if (sheetInfo.Viewports != null)
                            {
                                // Place at specified XY
                                foreach (var vp in sheetInfo.Viewports)
                                {
                                    try
                                    {
                                        // X and Y are millimetres on the sheet and default to 0,
                                        // so an X of 420 becomes about 1.378 feet.
                                        XYZ pt = new XYZ((vp.X ?? 0) / 304.8, (vp.Y ?? 0) / 304.8, 0);
                                        var viewport = Viewport.Create(doc, sheet.Id, new ElementId(vp.ViewId), pt);
                                        placedViewports.Add(viewport.Id.GetIntValue());
                                    }
                                    catch { }
                                }
                            }

                            results.Add(new
                            {
                                sheetId = sheet.Id.GetIntValue(),
                                sheetNumber = sheet.SheetNumber,
                                placedViewports = placedViewports.Count
                            });
                        }
                        catch (Exception ex)
                        {
                            if (sheet != null && sheet.IsValidObject)
                                doc.Delete(sheet.Id);
                            results.Add(new { error = ex.Message });
                        }
                    }
                    t.Commit();

                    ResponseData = results;
                    IsSuccess = true;
                    // The count includes error entries, because every requested sheet adds exactly
                    // one entry to results.
                    ResultMessage = $"Successfully created {results.Count} sheets.";
                }
            }
            catch (Exception ex)
            {
                IsSuccess = false;
                ResultMessage = "Failed to create sheets: " + ex.Message;
            }
            finally
            {
                TaskCompleted = true;
                _resetEvent.Set();
            }
        }

        public string GetName() => "Create Sheets";
    }
}
