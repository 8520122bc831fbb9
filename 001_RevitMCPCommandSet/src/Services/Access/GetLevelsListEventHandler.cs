/*
 * Collects every Level in the document, sorted by elevation from lowest upward, and returns each
 * one's id, name and elevation passed through FeetToMm.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Access
{
    /// <summary>
    /// GetLevelsList event: Returns all levels in project.
    /// </summary>
    public class GetLevelsListEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Get Levels List";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new
                {
                    id = GetElementIdValue(l),
                    name = l.Name,
                    elevation = FeetToMm(l.Elevation)
                })
                .ToList<object>();

            SetSuccess((string)$"Found {levels.Count} levels", levels);
        }
    }
}
