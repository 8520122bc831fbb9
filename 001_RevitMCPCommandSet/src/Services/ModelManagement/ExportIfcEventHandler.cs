/*
 * Exports the current document to an IFC file, taking the target folder, file name and IFC schema
 * version from the request parameters. The folder comes from folder or is split off exportPath,
 * and it is created when absent; the name falls back to the document title. Options are set on an
 * IFCExportOptions object, doc.Export writes the file, and the reported path is rebuilt from the
 * folder and the name.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.ModelManagement
{
    public class ExportIfcEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Export IFC";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var folder = _parameters["folder"]?.Value<string>();
            var exportPath = _parameters["exportPath"]?.Value<string>();

            // exportPath is used only when folder is blank. Its file part is written back into
            // _parameters as fileName, unless one was given, so the name lookup below picks it up:
            // exportPath out\site.ifc gives folder out and fileName site.ifc.
            if (string.IsNullOrWhiteSpace(folder) && !string.IsNullOrWhiteSpace(exportPath))
            {
                // 从 exportPath 拆分 folder 和 fileName
                folder = System.IO.Path.GetDirectoryName(exportPath);
                if (_parameters["fileName"] == null)
                    _parameters["fileName"] = new JValue(System.IO.Path.GetFileName(exportPath));
            }

            if (string.IsNullOrWhiteSpace(folder))
            {
                SetError("folder or exportPath is required");
                return;
            }

            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            // A missing fileName falls back to the document title, and a blank result to "export".
            // The .ifc suffix is checked case-insensitively, so plan becomes plan.ifc while
            // PLAN.IFC is left as it is.
            var fileName = _parameters["fileName"]?.Value<string>() ?? doc.Title;
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "export";
            if (!fileName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
                fileName += ".ifc";

            long? filterViewId = _parameters["filterViewId"]?.Value<long?>();
            var ifcVersion = _parameters["ifcVersion"]?.Value<string>()
                ?? _parameters["fileVersion"]?.Value<string>()
                ?? "IFC2x3";
            bool exportBaseQuantities = _parameters["exportBaseQuantities"]?.Value<bool>() ?? false;
            bool wallAndColumnSplitting = _parameters["wallAndColumnSplitting"]?.Value<bool>() ?? false;

            try
            {
                using (IFCExportOptions options = new IFCExportOptions())
                {
                    options.ExportBaseQuantities = exportBaseQuantities;
                    options.WallAndColumnSplitting = wallAndColumnSplitting;
                    // Zero or negative view ids are ignored, leaving the options object's own
                    // filter view setting untouched.
                    if (filterViewId.HasValue && filterViewId.Value > 0)
                        options.FilterViewId = CreateElementId(filterViewId.Value);

                    // Matching is exact and case-sensitive, so ifc4 or any unknown text maps to
                    // IFC2x3, the same value as the default.
                    options.FileVersion = ifcVersion switch
                    {
                        "IFC2x2" => IFCVersion.IFC2x2,
                        "IFC2x3" => IFCVersion.IFC2x3,
                        "IFC2x3FM" => IFCVersion.IFC2x3FM,
                        "IFC4" => IFCVersion.IFC4,
                        "IFC4DTV" => IFCVersion.IFC4DTV,
                        "IFC4.3" => IFCVersion.IFC4x3,
                        _ => IFCVersion.IFC2x3
                    };

                    // Export takes the name without its extension; a false result ends the handler
                    // with an error and reports no path.
                    bool ok = doc.Export(folder, System.IO.Path.GetFileNameWithoutExtension(fileName), options);
                    if (!ok)
                    {
                        SetError("IFC export failed - check that IFC add-in is available");
                        return;
                    }

                    var outputFile = System.IO.Path.Combine(folder, fileName);
                    if (!System.IO.File.Exists(outputFile))
                    {
                        outputFile = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(fileName) + ".ifc");
                    }

                    SetSuccess("IFC export completed",
                        new { success = true, method = "export_ifc", outputFile = outputFile, folder = folder, fileName = fileName });
                }
            }
            catch (Exception ex)
            {
                SetError("Export IFC failed: " + ex.Message);
            }
        }
    }
}
