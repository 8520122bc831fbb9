/*
 * Creates one Revit area plan view for each entry of the areaPlans array, pairing a level with an
 * area scheme. SetParameters stores the request JSON that ExecuteCore reads later, so it must be
 * called first. All views are made in one transaction. A failing entry adds an error object to the
 * result list and the loop carries on. SetSuccess reports the whole list with a count of the
 * entries that have no error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateAreaPlanEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Area Plan";
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var result = new List<object>();
            JArray jAreaPlans = _parameters["areaPlans"]?.ToObject<JArray>();
            
            // An absent or empty array is rejected before any transaction is opened.
            if (jAreaPlans == null || jAreaPlans.Count == 0)
            {
                SetError("No area plans specified");
                return;
            }

            using (Transaction trans = new Transaction(doc, "Create Area Plans"))
            {
                trans.Start();
                foreach (var jItem in jAreaPlans)
                {
                    try
                    {
                        // A missing levelId becomes 0. Whenever the id does not resolve to a
                        // Level, the first Level the collector returns is used instead, so only a
                        // model with no levels reaches the error below.
                        long levelId = jItem["levelId"]?.Value<long>() ?? 0;
                        Level level = doc.GetElement(CreateElementId(levelId)) as Level 
                            ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                        if (level == null)
                        {
                            result.Add(new { error = "No level found" });
                            continue;
                        }

                        AreaScheme areaScheme = null;
                        long? schemeId = jItem["areaSchemeId"]?.Value<long?>();
                        if (schemeId.HasValue)
                        {
                            areaScheme = doc.GetElement(CreateElementId(schemeId.Value)) as AreaScheme;
                        }

                        // Covers both an absent areaSchemeId and an id that names some other kind
                        // of element; the fallback is the first AreaScheme found.
                        if (areaScheme == null)
                        {
                            areaScheme = new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>().FirstOrDefault();
                        }

                        if (areaScheme == null)
                        {
                            result.Add(new { error = "No area scheme found" });
                            continue;
                        }

                        // If this returns null, no entry is added for the item, so the result list
                        // can be shorter than the input.
                        ViewPlan areaPlan = ViewPlan.CreateAreaPlan(doc, areaScheme.Id, level.Id);

                        if (areaPlan != null)
                        {
                            result.Add(new
                            {
                                viewId = GetElementIdValue(areaPlan),
                                viewName = areaPlan.Name,
                                levelName = level.Name
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Add(new { error = ex.Message });
                    }
                }
                trans.Commit();
            }

            // Successes are told apart by reflection: anonymous objects with an error property are
            // skipped. Three inputs with one failure report "Created 2 area plan(s)" while the
            // list still holds three entries.
            SetSuccess($"Created {result.Count(r => r.GetType().GetProperty("error") == null)} area plan(s)", result);
        }
    }
}
