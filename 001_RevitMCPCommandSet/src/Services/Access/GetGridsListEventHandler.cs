/*
 * Collects every Grid element in the document into a list of id/name pairs and passes it to
 * SetSuccess with a count message.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Access
{
    /// <summary>
    /// GetGridsList event: Returns all grids in project.
    /// </summary>
    public class GetGridsListEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Get Grids List";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            // No sort is applied, so the list follows the order in which the collector yields the
            // grids.
            var grids = new FilteredElementCollector(doc)
                .OfClass(typeof(Grid))
                .Cast<Grid>()
                .Select(g => new
                {
                    id = GetElementIdValue(g),
                    name = g.Name
                })
                .ToList<object>();

            SetSuccess((string)$"Found {grids.Count} grids", grids);
        }
    }
}
