/*
 * Links an existing .rvt file into the active document. ExecuteCore checks the path stored by
 * SetParameters, then in one transaction creates a link type and a single placed instance. It
 * rolls back if either comes back null or any step throws. On success it returns both ids and the
 * linked path through SetSuccess.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ModelManagement {
    /// <summary>
    /// Handles Revit link model creation
    /// </summary>
    public class LinkModelEventHandler : BaseEventHandler<object> {
        private JObject _parameters;

        public override string HandlerName => "Link Model";

        public void SetParameters(JObject p) {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore() {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            string path = _parameters["path"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(path)) {
                SetError("path is required (full path to .rvt file)"); return;
            }
            if (!File.Exists(path)) {
                SetError($"File not found: {path}"); return;
            }

            // A missing or null storeRelativePath defaults to false; it goes into
            // RevitLinkOptions, which decides whether the link records a relative path.
            bool storeRelativePath = (_parameters["storeRelativePath"]?.Value<bool?>()) ?? false;

            using (var transaction = new Transaction(doc, "Link Model")) {
                transaction.Start();
                try {
                    // Convert file path to ModelPath
                    ModelPath modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
                    
                    var linkOptions = new RevitLinkOptions(storeRelativePath);
                    var linkResult = RevitLinkType.Create(doc, modelPath, linkOptions);
                    
                    if (linkResult == null) {
                        transaction.RollBack();
                        SetError("Failed to create Revit link type"); return;
                    }

                    ElementId linkTypeId = linkResult.ElementId;
                    RevitLinkInstance instance = RevitLinkInstance.Create(doc, linkTypeId);
                    
                    // Unlike the IFC handler, a null instance aborts the whole link, so no
                    // unplaced link type is left behind.
                    if (instance == null) {
                        transaction.RollBack();
                        SetError("Failed to create Revit link instance"); return;
                    }

                    transaction.Commit();

                    SetSuccess("Revit model linked successfully", new {
                        success = true,
                        operation = "link_model",
                        linkTypeId = GetElementIdLong(instance.GetTypeId()),
                        instanceId = GetElementIdValue(instance),
                        linkedFilePath = path
                    });
                }
                catch (Exception ex) {
                    transaction.RollBack();
                    SetError($"Link model failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns the 64-bit ElementId.Value for the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id) {
            return id.Value;
        }
    }
}
