/*
 * Lists the document's view templates or creates a new template from an existing view, chosen by
 * the action field. Listing only reads the model, while creation runs in its own transaction and
 * is rolled back on any failure. SetParameters stores the request before ExecuteCore runs.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// List and manage view templates.
    /// </summary>
    public class ManageViewTemplatesEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Manage View Templates";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // Actions are compared case-sensitively. A missing action means "list", and any other
            // unmatched value ends with the "Unknown action" error.
            var action = _parameters["action"]?.Value<string>() ?? "list";

            if (action == "list")
            {
                // Collects every View element whose IsTemplate is true, whatever its view type,
                // and returns the id, name and ViewType text of each.
                var templates = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .Select(v => new
                    {
                        viewId = GetElementIdValue(v),
                        name = v.Name,
                        viewType = v.ViewType.ToString()
                    })
                    .ToList<object>();

                SetSuccess($"Found {templates.Count} view template(s)", new { templates, count = templates.Count });
                return;
            }

            if (action == "create")
            {
                var sourceViewId = _parameters["sourceViewId"]?.Value<long>() ?? 0;
                // "New Template" is used only when templateName is absent, and by the filter below
                // a failed rename to this default is ignored.
                var templateName = _parameters["templateName"]?.Value<string>() ?? "New Template";

                if (sourceViewId == 0)
                {
                    SetError("sourceViewId is required to create template from view");
                    return;
                }

                var sourceView = doc.GetElement(CreateElementId(sourceViewId)) as View;
                if (sourceView == null) { SetError("Source view not found"); return; }

                using (var t = new Transaction(doc, "Create View Template"))
                {
                    t.Start();
                    try
                    {
                        // Creates a new view template that captures the source view's settings
                        View tempTemplate = sourceView.CreateViewTemplate();
                        
                        // A null template rolls back the transaction and reports failure instead
                        // of committing.
                        if (tempTemplate != null)
                        {
                            // Only a name the caller asked for must take; the default one may be taken.
                            try { tempTemplate.Name = templateName; } catch when (_parameters["templateName"] == null) { }
                            t.Commit();
                            SetSuccess("View template created", new { viewId = GetElementIdValue(tempTemplate), templateName = tempTemplate.Name });
                        }
                        else
                        {
                            t.RollBack();
                            SetError("Failed to create view template");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        t.RollBack();
                        SetError(HandlerName + " failed: " + ex.Message);
                    }
                }
                return;
            }

            SetError("Unknown action: " + action + ". Use 'list' or 'create'.");
        }
    }
}
