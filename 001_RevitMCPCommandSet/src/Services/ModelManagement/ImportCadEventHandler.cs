/*
 * Imports a DWG or DXF file into a view of the document inside a single transaction and returns
 * the id of the new import element. The view comes from viewId or, when that is missing or zero,
 * from the active view. A failed import or any exception rolls the transaction back before the
 * error is reported.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.ModelManagement
{
    public class ImportCadEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Import CAD";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var filePath = _parameters["filePath"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(filePath)) { SetError("filePath is required (full path to .dwg or .dxf)"); return; }
            // The existence check runs before any transaction starts, so a wrong path leaves the
            // document unchanged.
            if (!System.IO.File.Exists(filePath)) { SetError("File not found: " + filePath); return; }

            var viewId = _parameters["viewId"]?.Value<long?>();
            if (!viewId.HasValue || viewId.Value == 0)
            {
                var view = uiDoc.ActiveView;
                if (view == null) { SetError("viewId is required, or activate a view first"); return; }
                viewId = GetElementIdValue(view);
            }

            var targetView = doc.GetElement(CreateElementId(viewId.Value)) as View;
            if (targetView == null) { SetError("View not found"); return; }

            using (Transaction tr = new Transaction(doc, "Import CAD"))
            {
                tr.Start();
                try
                {
                    // thisViewOnly defaults to false, so the import is not limited to the target
                    // view unless the request asks for it.
                    var options = new DWGImportOptions
                    {
                        ThisViewOnly = _parameters["thisViewOnly"]?.Value<bool>() ?? false
                    };

                    bool ok = doc.Import(filePath, options, targetView, out ElementId elementId);
                    // A false result, a null id or InvalidElementId each count as failure and undo
                    // the transaction instead of committing it.
                    if (!ok || elementId == null || elementId == ElementId.InvalidElementId)
                    {
                        tr.RollBack();
                        SetError("CAD import failed - file may be invalid or unsupported");
                        return;
                    }

                    tr.Commit();
                    // The id is read back after the commit, from the element that the import
                    // created.
                    SetSuccess("CAD file imported successfully",
                        new { success = true, method = "import_cad", elementId = GetElementIdValue(doc.GetElement(elementId)), filePath = filePath });
                }
                catch (Exception ex)
                {
                    tr.RollBack();
                    SetError("Import CAD failed: " + ex.Message);
                }
            }
        }
    }
}
