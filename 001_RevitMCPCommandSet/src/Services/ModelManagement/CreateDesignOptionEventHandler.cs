using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.ModelManagement
{
    public class CreateDesignOptionEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Design Option";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // Lists the existing design options
            var designOptions = new FilteredElementCollector(doc)
                .OfClass(typeof(DesignOption))
                .Cast<DesignOption>()
                .ToList();

            var data = designOptions.Select(o => new
            {
                designOptionId = GetElementIdValue(o),
                designOptionName = o.Name
            }).ToList();

            SetSuccess($"Retrieved {data.Count} design option(s)",
                new { success = true, method = "create_design_option", data = data });
        }

        private long GetElementIdLong(ElementId id)
        {
#if REVIT2024_OR_GREATER
            return id.Value;
#else
            return id.IntegerValue;
#endif
        }
    }
}
