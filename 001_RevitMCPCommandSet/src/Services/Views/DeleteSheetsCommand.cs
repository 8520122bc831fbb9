/*
 * Deletes drawing sheets chosen by sheet-number prefix or by a list of element ids, read from a
 * JSON request. The caller sets InputJson, raises the event and waits. Execute selects the sheets,
 * deletes them one by one in a single transaction and reports how many deletions succeeded,
 * setting TaskCompleted and the event on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// Request shape read from InputJson; when both fields are present the prefix is used and the
    /// id list is ignored.
    /// </summary>
    public class DeleteSheetsInfo
    {
        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("sheetIds")]
        public List<int> SheetIds { get; set; }
    }

    /// <summary>
    /// 删除图纸事件处理器
    /// </summary>
    public class DeleteSheetsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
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
                var info = JsonConvert.DeserializeObject<DeleteSheetsInfo>(InputJson);

                if (info == null)
                {
                    IsSuccess = false;
                    ResultMessage = "Invalid input data.";
                    return;
                }

                var allSheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>();

                List<ViewSheet> toDelete;
                if (!string.IsNullOrEmpty(info.Prefix))
                {
                    // Prefix matching ignores case and accepts any number that starts with it, so
                    // A1 selects A1, a101 and A10.
                    toDelete = allSheets.Where(s => s.SheetNumber.StartsWith(info.Prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                else if (info.SheetIds != null && info.SheetIds.Count > 0)
                {
                    var ids = info.SheetIds.Select(id => new ElementId(id)).ToList();
                    // Ids that are not sheets in this document are simply not selected, so they
                    // neither fail the request nor count as deletions.
                    toDelete = allSheets.Where(s => ids.Contains(s.Id)).ToList();
                }
                else
                {
                    // An empty prefix together with a missing or empty id list is a failure, so
                    // omitting both never deletes every sheet.
                    IsSuccess = false;
                    ResultMessage = "No prefix or IDs provided.";
                    return;
                }

                int count = 0;
                using (Transaction t = new Transaction(doc, "Delete Sheets"))
                {
                    t.Start();
                    foreach (var sheet in toDelete)
                    {
                        // A sheet that fails to delete is skipped and not counted, while the rest
                        // are still deleted and committed together.
                        try
                        {
                            doc.Delete(sheet.Id);
                            count++;
                        }
                        catch { }
                    }
                    t.Commit();
                }

                // deletedCount can be lower than the number of sheets selected. It is 0 when
                // nothing matched, which is still reported as success.
                ResponseData = new { deletedCount = count };
                IsSuccess = true;
                ResultMessage = $"Successfully deleted {count} sheets.";
            }
            catch (Exception ex)
            {
                IsSuccess = false;
                ResultMessage = "Failed to delete sheets: " + ex.Message;
            }
            finally
            {
                TaskCompleted = true;
                _resetEvent.Set();
            }
        }

        public string GetName() => "Delete Sheets";
    }
}
