/*
 * Lists or creates worksets in a workshared document. ExecuteCore rejects non-workshared documents
 * before it looks at the action. The create action needs a name and runs Workset.Create in its own
 * transaction. Every other action value, including the default, falls through to a read-only
 * listing built with FilteredWorksetCollector.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ModelManagement {
    /// <summary>
    /// Handles workset management (list, create worksets)
    /// </summary>
    public class ManageWorksetsEventHandler : BaseEventHandler<object> {
        private JObject _parameters;

        public override string HandlerName => "Manage Worksets";

        public void SetParameters(JObject p) {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore() {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            string action = _parameters["action"]?.Value<string>() ?? "list";

            // This check runs before the action branch, so even listing fails on a non-workshared
            // document.
            if (!doc.IsWorkshared) {
                SetError("Document is not workshared - workset management requires worksharing"); return;
            }

            if (action.Equals("create", StringComparison.OrdinalIgnoreCase)) {
                string name = _parameters["name"]?.Value<string>();

                if (string.IsNullOrWhiteSpace(name)) {
                    SetError("name is required to create workset"); return;
                }

                using (var transaction = new Transaction(doc, "Create Workset")) {
                    transaction.Start();
                    try {
                        Workset workset = Workset.Create(doc, name);
                        // A null workset rolls back the otherwise empty transaction and is
                        // reported as a failure.
                        if (workset == null) {
                            SetError("Failed to create workset");
                            transaction.RollBack();
                            return;
                        }
                        transaction.Commit();
                        // The id is read after Commit and reported as a 32-bit IntegerValue,
                        // unlike the 64-bit element ids used by the other handlers.
                        int worksetId = workset.Id.IntegerValue;
                        SetSuccess($"Created workset '{name}'", new {
                            success = true,
                            operation = "manage_worksets",
                            action = "create",
                            worksetId = worksetId,
                            name = name
                        });
                    }
                    catch (Exception ex) {
                        transaction.RollBack();
                        SetError($"Manage worksets failed: {ex.Message}");
                    }
                }
            }
            else { // list
                var items = new List<object>();
                var collector = new FilteredWorksetCollector(doc);
                foreach (Workset workset in collector) {
                    if (workset == null) continue;
                    // Entries carrying the invalid workset id are left out; Kind is reported by
                    // its enum name, such as UserWorkset.
                    if (workset.Id != WorksetId.InvalidWorksetId)
                        items.Add(new { worksetId = workset.Id.IntegerValue, name = workset.Name, type = workset.Kind.ToString() });
                }
                SetSuccess($"Retrieved {items.Count} workset(s)", new {
                    success = true,
                    operation = "manage_worksets",
                    action = "list",
                    worksets = items
                });
            }
        }
    }
}
