/*
 * Lists design options, optionally only those in one option set, and reports the ids and count of
 * the non-type elements in each one. ExecuteCore queries the handler's doc using parameters
 * supplied earlier through SetParameters, then returns one entry per option through SetSuccess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.ModelManagement
{
    public class CompareDesignOptionsEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Compare Design Options";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // A missing or null designOptionSetId leaves setId null, and the filter below then
            // keeps every design option.
            var setId = _parameters["designOptionSetId"]?.Value<long?>();

            var designOptions = new FilteredElementCollector(doc)
                .OfClass(typeof(DesignOption))
                .Cast<DesignOption>()
                .Where(d => setId == null
                    || (doc.GetElement(d.get_Parameter(BuiltInParameter.OPTION_SET_ID).AsElementId()) is Element optionSet
                        && GetElementIdValue(optionSet) == setId));

            var data = new List<object>();
            foreach (var dop in designOptions)
            {
                // Collects only the elements assigned to this option; element types are excluded,
                // so the count covers placed elements only.
                var filter = new ElementDesignOptionFilter(dop.Id);
                var elements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filter);

                var elementIds = elements.Select(e => GetElementIdValue(e)).ToList();
                data.Add(new
                {
                    designOptionId = GetElementIdValue(dop),
                    designOptionName = dop.Name,
                    elementCount = elementIds.Count,
                    elementIds = elementIds
                });
            }

            SetSuccess($"Compared {data.Count} design option(s)",
                new { success = true, method = "compare_design_options", data = data });
        }
    }
}
