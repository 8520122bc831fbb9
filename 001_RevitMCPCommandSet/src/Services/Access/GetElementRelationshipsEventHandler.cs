/*
 * Lists, for each requested element id, the elements that depend on it, with each dependent's id,
 * name, category and optionally its type name. Options come from the JSON stored by SetParameters,
 * and both dependents and includeTypes default to true. A problem with one element, such as an id
 * with no element or a failure while asking for dependents, becomes an entry with an error field
 * instead of stopping the run. The result therefore keeps one entry per requested id, in request
 * order, and the list is wrapped under "data" before SetSuccess.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Access
{
    /// <summary>
    /// GetElementRelationships event: Returns dependent/child elements (and optionally type) for each element.
    /// Params: { elementIds: long[], dependents?: bool (default true), includeTypes?: bool (default true) }
    /// </summary>
    public class GetElementRelationshipsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Get Element Relationships";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var elementIds = _parameters["elementIds"]?.ToObject<List<long>>() ?? new List<long>();
            var includeDependents = _parameters["dependents"]?.Value<bool>() ?? true;
            var includeTypes = _parameters["includeTypes"]?.Value<bool>() ?? true;

            // An absent or empty elementIds array fails the whole request instead of returning an
            // empty list.
            if (elementIds == null || elementIds.Count == 0)
            {
                SetError("elementIds array is required");
                return;
            }

            var results = new List<object>();
            foreach (var id in elementIds)
            {
                var el = doc.GetElement(CreateElementId(id));
                if (el == null)
                {
                    results.Add(new { elementId = id, error = "Element not found" });
                    continue;
                }

                ICollection<ElementId> dependentIds = null;
                try
                {
                    // With a null filter, GetDependentElements applies no filtering. When
                    // dependents is false, an empty list lets the rest of the loop run unchanged
                    // and yields a dependentCount of 0.
                    dependentIds = includeDependents ? el.GetDependentElements(null) : new List<ElementId>();
                }
                catch (Exception ex)
                {
                    // The exception message is recorded on this element's entry, and the loop
                    // moves on to the next id.
                    results.Add(new { elementId = id, error = ex.Message });
                    continue;
                }

                var dependentInfos = new List<object>();
                if (dependentIds != null)
                {
                    foreach (var depId in dependentIds)
                    {
                        var dep = doc.GetElement(depId);
                        // Dependent ids that resolve to nothing are left out of both the list and
                        // dependentCount.
                        if (dep == null) continue;
                        // A dictionary is used so that the typeName key can be left out entirely
                        // when it does not apply.
                        var info = new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "elementId", GetElementIdValue(dep) },
                            { "name", dep.Name ?? "" },
                            { "category", dep.Category?.Name ?? "" }
                        };
                        // typeName is added only when types are requested and the dependent has a
                        // type. A type id that does not resolve gives an empty string.
                        if (includeTypes && dep.GetTypeId() != ElementId.InvalidElementId)
                        {
                            var typeEl = doc.GetElement(dep.GetTypeId());
                            info["typeName"] = typeEl?.Name ?? "";
                        }
                        dependentInfos.Add(info);
                    }
                }

                results.Add(new
                {
                    elementId = id,
                    name = el.Name,
                    category = el.Category?.Name ?? "",
                    dependentCount = dependentInfos.Count,
                    dependents = dependentInfos
                });
            }

            // Unlike the other list handlers, the entries are nested under a data property.
            var successResult = new { data = results };
            SetSuccess($"Retrieved relationships for {results.Count} element(s)", successResult);
        }
    }
}
