/*
 * Creates a legend view inside a transaction, either as a new keynote legend or by duplicating the
 * first ordinary legend view in the document, then tries to rename it to the requested name. When
 * there is no legend to copy, the transaction rolls back and an error is reported.
 */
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

            // viewName defaults to "Legend" and keynoteLegend to false, so the duplicate path is
            // the default.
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
                        // Create legend view (duplicate of an existing legend view)
                        var legendType = new FilteredElementCollector(doc)
                            .OfClass(typeof(View)).Cast<View>()
                            .FirstOrDefault(x => x.ViewType == ViewType.Legend && !x.IsTemplate && !(x is ViewSchedule));
                        
                        // The candidate excludes templates and ViewSchedule instances. Duplicate
                        // returns only the new view's ID, so the View is fetched again through
                        // GetElement.
                        if (legendType != null)
                        {
                            view = doc.GetElement(legendType.Duplicate(ViewDuplicateOption.Duplicate)) as View;
                        }
                    }

                    if (view != null)
                    {
                        // A name clash or invalid name is swallowed, so the reported name may be
                        // the one Revit assigned rather than viewName, and the view is still
                        // committed.
                        try { view.Name = viewName; } catch { }
                        trans.Commit();
                        SetSuccess("Legend view created",
                            new { viewId = GetElementIdValue(view), name = view.Name, isKeynoteLegend = isKeynote });
                    }
                    else { trans.RollBack(); SetError("Failed to create legend view. Ensure a Legend view exists."); }
                }
                catch (Exception ex) { trans.RollBack(); SetError($"{HandlerName} failed: {ex.Message}"); }
            }
        }
    }
}
