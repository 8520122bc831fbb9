/*
 * Links an IFC file into the active Revit document. ExecuteCore validates the parameters stored by
 * SetParameters, then creates an IFC link type and one link instance inside a single transaction.
 * It reports the new ids through SetSuccess, or a message through SetError. SetParameters must run
 * before execution, because ExecuteCore fails at once when no parameters are stored. The link type
 * is built from an intermediate .rvt file whose path is either supplied or derived from the IFC
 * path.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ModelManagement {
    /// <summary>
    /// Handles IFC file import into Revit (via link if possible)
    /// </summary>
    public class ImportIfcEventHandler : BaseEventHandler<object> {
        /// <summary>
        /// JSON arguments for the next run; each SetParameters call replaces them.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Import IFC";

        public void SetParameters(JObject p) {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore() {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            string filePath = _parameters["filePath"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(filePath)) {
                SetError("filePath is required (full path to .ifc file)"); return;
            }
            if (!File.Exists(filePath)) {
                SetError($"File not found: {filePath}"); return;
            }

            string revitLinkedFilePath = _parameters["revitLinkedFilePath"]?.Value<string>();
            // When no intermediate path is given, it is placed beside the IFC file:
            // models/site.ifc gives models/site_linked.rvt.
            if (string.IsNullOrWhiteSpace(revitLinkedFilePath)) {
                // GetDirectoryName yields null for a root path, so an empty directory is used and
                // Path.Combine returns just the file name, resolved relative to the working
                // directory.
                string dir = Path.GetDirectoryName(filePath) ?? "";
                string baseName = Path.GetFileNameWithoutExtension(filePath);
                revitLinkedFilePath = Path.Combine(dir, baseName + "_linked.rvt");
            }

            // Both flags accept JSON true, false or null, and a missing or null value defaults to
            // false.
            bool recreateLink = (_parameters["recreateLink"]?.Value<bool?>()) ?? false;
            bool storeRelativePath = (_parameters["storeRelativePath"]?.Value<bool?>()) ?? false;

            // The outer catch handles failures outside the inner block, such as creating or
            // starting the transaction, where there is nothing to roll back.
            try {
                // Import IFC as link (RevitLinkType.CreateFromIFC returns LinkLoadResult)
                using (var transaction = new Transaction(doc, "Import IFC")) {
                    transaction.Start();
                    try {
                        var linkOptions = new RevitLinkOptions(storeRelativePath);
                        var linkResult = RevitLinkType.CreateFromIFC(
                            doc,
                            filePath,
                            revitLinkedFilePath,
                            recreateLink,
                            linkOptions);

                        // A null result rolls back, so no partial link type stays in the document.
                        if (linkResult == null) {
                            transaction.RollBack();
                            SetError("IFC import failed - could not create link type"); return;
                        }

                        ElementId linkTypeId = linkResult.ElementId;
                        // The instance is not checked; if it comes back null, the transaction
                        // still commits and instanceId is reported as null.
                        RevitLinkInstance instance = RevitLinkInstance.Create(doc, linkTypeId);
                        
                        transaction.Commit();
                        
                        SetSuccess("IFC file imported successfully (created as IFC link)", new {
                            success = true,
                            operation = "import_ifc",
                            linkTypeId = GetElementIdLong(linkTypeId),
                            instanceId = (instance != null) ? (long?)GetElementIdValue(instance) : null,
                            importedFrom = filePath,
                            revitLinkedFilePath = revitLinkedFilePath
                        });
                    }
                    catch (Exception ex) {
                        transaction.RollBack();
                        SetError($"Import IFC failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex) {
                SetError($"Import IFC failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the 64-bit ElementId.Value, so ids above the int range keep their full value in
        /// the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id) {
            return id.Value;
        }
    }
}
