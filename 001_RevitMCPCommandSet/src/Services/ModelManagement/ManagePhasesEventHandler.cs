/*
 * Lists the document's phases or assigns one phase to a set of elements. The action parameter
 * chooses between them; it defaults to list and is compared case-insensitively. Listing reads
 * doc.Phases without a transaction. Assigning first resolves the target phase, then sets either
 * the created or the demolished phase parameter on each element inside one transaction. Any other
 * action value is rejected with an error.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ModelManagement {
    /// <summary>
    /// Handles phase management (list, assign phases)
    /// </summary>
    public class ManagePhasesEventHandler : BaseEventHandler<object> {
        private JObject _parameters;

        public override string HandlerName => "Manage Phases";

        public void SetParameters(JObject p) {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore() {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            string action = _parameters["action"]?.Value<string>() ?? "list";
            var phases = doc.Phases;
            if (phases == null) { SetError("No phases in document"); return; }

            if (action.Equals("list", StringComparison.OrdinalIgnoreCase)) {
                var items = new List<object>();
                foreach (Phase phase in phases) {
                    // Null entries are skipped, so they are neither listed nor counted.
                    if (phase == null) continue;
                    items.Add(new { phaseId = GetElementIdValue(phase), name = phase.Name });
                }
                SetSuccess($"Retrieved {items.Count} phase(s)", new {
                    success = true,
                    operation = "manage_phases",
                    action = "list",
                    phases = items
                });
            }
            else if (action.Equals("assign", StringComparison.OrdinalIgnoreCase)) {
                var elementIdsToken = _parameters["elementIds"];
                // A missing phaseId reads as 0, and 0 is treated the same as absent, so it can
                // never select a phase.
                var phaseId = _parameters["phaseId"]?.Value<long>() ?? 0;
                // Any value other than demolished, in any letter case, selects the created phase.
                var phaseProperty = _parameters["phaseProperty"]?.Value<string>() ?? "created";
                
                if (elementIdsToken == null || phaseId == 0) { 
                    SetError("elementIds and phaseId required for assign"); return; 
                }
                // elementIds may be an array or a single number: [101, 102] gives two ids and 101
                // gives one. A non-numeric entry makes Value<long> throw before the transaction
                // starts.
                var elementIds = elementIdsToken is JArray arr ? 
                    new List<long>(System.Linq.Enumerable.Select(arr, t => t.Value<long>())) : 
                    new List<long>(new[] { elementIdsToken.Value<long>() });

                // The phase is checked before the transaction opens, so an unknown id leaves the
                // document untouched.
                Phase phase = doc.GetElement(CreateElementId(phaseId)) as Phase;
                if (phase == null) { SetError($"Phase not found"); return; }

                // Parameter to set: "phase_created" or "phase_demolished"
                string paramName = phaseProperty.Equals("demolished", StringComparison.OrdinalIgnoreCase) ? 
                    "phase_demolished" : "phase_created";

                var modifiedCount = 0;
                using (var transaction = new Transaction(doc, "Assign Phase")) {
                    transaction.Start();
                    try {
                        foreach (long id in elementIds) {
                            var element = doc.GetElement(CreateElementId(id));
                            // Ids that match no element are skipped silently and do not affect the
                            // count.
                            if (element != null) {
                                var param = paramName == "phase_demolished" ?
                                    element.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED) :
                                    element.get_Parameter(BuiltInParameter.PHASE_CREATED);
                                
                                // Elements that lack the parameter, or where it is read-only, are
                                // skipped. modifiedCount counts only successful sets, so it can be
                                // lower than the number of ids sent.
                                if (param != null && !param.IsReadOnly) {
                                    param.Set(phase.Id);
                                    modifiedCount++;
                                }
                            }
                        }
                        transaction.Commit();
                        
                        SetSuccess($"Assigned phase to {modifiedCount} element(s)", new {
                            success = true,
                            operation = "manage_phases",
                            action = "assign",
                            modifiedCount = modifiedCount
                        });
                    }
                    catch (Exception ex) {
                        // Any exception from Set undoes every assignment already made in this
                        // call.
                        transaction.RollBack();
                        SetError($"Assign phase failed: {ex.Message}");
                    }
                }
            }
            else {
                SetError("Invalid action - use 'list' or 'assign'");
            }
        }
    }
}
