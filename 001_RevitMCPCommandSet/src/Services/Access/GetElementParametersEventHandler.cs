/*
 * Collects, for each requested element id, the parameters that have a value on the element itself
 * and, unless turned off, on its type, and reports them as name/value/group records. SetParameters
 * stores the JSON request and resets the event. ExecuteCore then reads that stored request, walks
 * the ids in order and hands the assembled list to SetSuccess. Ids that resolve to no element get
 * no entry, so the result can be shorter than the request.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Access
{
    /// <summary>
    /// GetElementParameters event: Returns parameters for specified elements.
    /// </summary>
    public class GetElementParametersEventHandler : BaseEventHandler<List<object>>
    {
        /// <summary>
        /// Request JSON stored by SetParameters; ExecuteCore reads it directly, so SetParameters
        /// has to run before the handler executes.
        /// </summary>
        private JObject _parameters;
        public override string HandlerName => "Get Element Parameters";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var parametersList = new List<object>();
            var elementIds = _parameters["elementIds"]?.ToObject<List<long>>() ?? new List<long>();
            // includeTypeParameters defaults to true when the key is absent.
            var includeType = _parameters["includeTypeParameters"]?.Value<bool>() ?? true;

            foreach (var id in elementIds)
            {
                var el = doc.GetElement(CreateElementId(id));
                // Ids with no matching element are dropped silently rather than reported.
                if (el == null) continue;

                var paramDict = new List<object>();

                // Instance parameters
                foreach (Parameter p in el.Parameters)
                {
                    if (!p.HasValue) continue;
                    // The value falls back from the formatted display string to the raw string,
                    // then to the double's ToString.
                    paramDict.Add(new {
                        name  = p.Definition.Name,
                        value = (p.AsValueString() ?? p.AsString() ?? p.AsDouble().ToString()),
                        group = p.Definition.GetGroupTypeId().ToString()
                    });
                }

                // Type parameters
                if (includeType)
                {
                    var typeId = el.GetTypeId();
                    if (typeId != ElementId.InvalidElementId)
                    {
                        var typeEl = doc.GetElement(typeId);
                        if (typeEl != null)
                        {
                            foreach (Parameter p in typeEl.Parameters)
                            {
                                if (!p.HasValue) continue;
                                // The "[Type] " prefix keeps type parameters distinguishable from
                                // instance parameters of the same name in this one flat list.
                                // Their value falls back to an empty string instead of the double.
                                paramDict.Add(new {
                                    name  = "[Type] " + p.Definition.Name,
                                    value = (p.AsValueString() ?? p.AsString() ?? ""),
                                    group = p.Definition.GetGroupTypeId().ToString()
                                });
                            }
                        }
                    }
                }

                parametersList.Add(new { elementId = id, parameters = paramDict });
            }

            // The count is of elements found, not of ids requested.
            SetSuccess((string)$"Retrieved parameters for {parametersList.Count} elements", parametersList);
        }
    }
}
