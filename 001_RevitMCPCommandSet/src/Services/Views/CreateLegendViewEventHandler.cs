using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    public class CreateLegendViewEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Legend View";
        
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }
        
        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var viewName = _parameters["viewName"]?.Value<string>() ?? "Legend";
            var isKeynote = _parameters["keynoteLegend"]?.Value<bool>() ?? false;

            using (var trans = new Transaction(doc, "Create Legend View"))
            {
                trans.Start();
                try
                {
                    View view = null;

                    if (isKeynote)
                    {
                        // Create keynote legend
                        var legend = ViewSchedule.CreateKeynoteLegend(doc);
                        if (legend != null)
                        {
                            view = legend;
                        }
                    }
                    else
                    {
                        // Create legend view (drafting view with legend type)
                        var legendType = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(x => x.ViewFamily == ViewFamily.Legend);
                        
                        if (legendType != null)
                        {
                            view = ViewDrafting.Create(doc, legendType.Id);
                        }
                    }

                    if (view != null)
                    {
                        try { view.Name = viewName; } catch { }
                        trans.Commit();
                        SetSuccess("Legend view created",
                            new { viewId = GetElementIdValue(view), name = view.Name, isKeynoteLegend = isKeynote });
                    }
                    else { trans.RollBack(); SetError("Failed to create legend view. Ensure Legend view family type exists."); }
                }
                catch (Exception ex) { trans.RollBack(); SetError($"{HandlerName} failed: {ex.Message}"); }
            }
        }
    }
}
