/*
 * Reports, for each element, the id of the analytical element associated with it. The elements are
 * the requested ones, or every structural framing, structural column and wall instance when none
 * are given. Ids come from an "elementIds" array or a single number. Each id is looked up, missing
 * elements are skipped, and the association manager supplies the analytical id. No transaction is
 * opened and nothing in the document is changed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Structure
{
    public class CreateAnalyticalModelEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Analytical Model";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null)
            {
                SetError("No parameters specified");
                return;
            }

            List<ElementId> elementIds;
            var idsToken = _parameters["elementIds"];
            if (idsToken == null)
            {
                // An absent key yields an empty list, which falls through to the category search
                // below.
                elementIds = new List<ElementId>();
            }
            else if (idsToken is JArray arr)
            {
                elementIds = arr.Select(t => CreateElementId(t.Value<long>())).ToList();
            }
            else
            {
                elementIds = new List<ElementId> { CreateElementId(idsToken.Value<long>()) };
            }

            if (elementIds.Count == 0)
            {
                var framingIds = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .ToElementIds();

                var columnIds = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .ToElementIds();

                var wallIds = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
                    .ToElementIds();

                // Union drops ids that appear in more than one collector, so each element is
                // reported once.
                elementIds = framingIds.Union(columnIds).Union(wallIds).ToList();
            }

            var mgr = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(doc);

            var results = new List<object>();
            foreach (var id in elementIds)
            {
                Element elem = doc.GetElement(id);
                // Ids that resolve to no element, such as deleted or mistyped ones, are left out
                // of the results, so the count can be lower than the number of ids given.
                if (elem == null) continue;

                ElementId analyticalId = mgr.GetAssociatedElementId(id);

                // Each entry pairs the physical element with its category name; the category can
                // be null, and then the name is null too.
                results.Add(new
                {
                    physicalElementId = GetElementIdValue(elem),
                    physicalCategory = elem.Category?.Name,
                    analyticalElementId = analyticalId != null && analyticalId != ElementId.InvalidElementId ? (long?)GetElementIdLong(analyticalId) : null
                });
            }

            SetSuccess($"Retrieved analytical model info for {results.Count} element(s)", new
            {
                success = true,
                action = "create_analytical_model",
                analyticalElements = results
            });
        }

        /// <summary>
        /// Returns the raw 64-bit value of the id, used here only for the analytical id field.
        /// </summary>
        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
