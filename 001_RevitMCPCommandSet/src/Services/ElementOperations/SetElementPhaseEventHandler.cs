/*
 * Assigns created and demolished phases to elements from an assignments array inside one
 * transaction and records a result for each assignment. Each entry is handled on its own: any
 * problem is added to results and the loop continues, so the transaction commits with whatever
 * succeeded.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// Set element phase: assign elements to Created/Demolished phases.
    /// </summary>
    public class SetElementPhaseEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Holds the request stored by SetParameters and stays null until the first call.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Set Element Phase";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // Only the assignments array form is accepted. A missing or empty array stops the
            // request before a transaction starts.
            var assignments = _parameters["assignments"]?.ToObject<JArray>();
            if (assignments == null || assignments.Count == 0) { SetError("assignments array is required"); return; }

            var transactionName = _parameters["transactionName"]?.Value<string>() ?? "Set Element Phases";
            var results = new List<object>();
            int count = 0;

            using (var trans = new Transaction(doc, transactionName))
            {
                trans.Start();
                try
                {
                    foreach (var a in assignments)
                    {
                        long elemId = a["elementId"]?.Value<long>() ?? 0;
                        // An entry whose elementId is missing or 0 gets an error result that
                        // carries no id.
                        if (elemId == 0) { results.Add(new { error = "elementId is required" }); continue; }
                        var elem = doc.GetElement(CreateElementId(elemId));
                        if (elem == null) { results.Add(new { elementId = elemId, error = "Element not found" }); continue; }

                        try
                        {
                            // Both phases are optional, so an entry with neither one is counted as
                            // a success without changing anything.
                            long? createdPhaseId = a["phaseCreated"]?.Value<long?>();
                            long? demolishedPhaseId = a["phaseDemolished"]?.Value<long?>();

                            // Set created phase via BuiltInParameter
                            if (createdPhaseId.HasValue)
                            {
                                var createdParam = elem.get_Parameter(BuiltInParameter.PHASE_CREATED);
                                // A null parameter, a read-only one and a false return from Set
                                // all give the same error. The continue also skips the demolished
                                // phase for this element.
                                if (createdParam == null || createdParam.IsReadOnly || !createdParam.Set(CreateElementId(createdPhaseId.Value)))
                                { results.Add(new { elementId = elemId, error = "Created phase parameter could not be set" }); continue; }
                            }

                            // Set demolished phase via BuiltInParameter
                            if (demolishedPhaseId.HasValue)
                            {
                                var demolishedParam = elem.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                                // If the created phase was already set for this entry, that change
                                // stays in place even though the entry is reported as failed,
                                // because the transaction is still committed.
                                if (demolishedParam == null || demolishedParam.IsReadOnly || !demolishedParam.Set(CreateElementId(demolishedPhaseId.Value)))
                                { results.Add(new { elementId = elemId, error = "Demolished phase parameter could not be set" }); continue; }
                            }

                            count++;
                            results.Add(new { elementId = elemId, success = true });
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the phase lookups or Set are recorded per element,
                            // so the remaining assignments still run.
                            results.Add(new { elementId = elemId, error = ex.Message });
                        }
                    }
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Reached only if the transaction itself fails, for example on Commit, and
                    // RollBack then discards all phase changes.
                    trans.RollBack();
                    SetError($"Set Element Phase failed: {ex.Message}");
                    return;
                }
            }

            // The message compares successes with total entries, so 3 entries with one missing
            // element gives "Set phase for 2/3 element(s)". The results list itself is returned as
            // the data.
            SetSuccess($"Set phase for {count}/{assignments.Count} element(s)", results);
        }
    }
}
