using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.BelviLin
{
    /// <summary>
    /// Copies chosen view filters, with their overrides, visibility and enabled state, from a
    /// source view or template to target views and templates. Copied filters keep the source
    /// order after the target's other filters, which stay as they were.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CopyFiltersCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            List<View> views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.AreGraphicsOverridesAllowed()).OrderBy(v => v.IsTemplate ? 0 : 1).ThenBy(v => v.Name).ToList();
            List<View> sources = views.Where(v => v.GetFilters().Count > 0).ToList();
            if (sources.Count == 0) throw new InvalidOperationException("No view or view template in this project has filters to copy.");
            List<View> source = ToolUi.Pick(app, "Copy Filters", "1. Choose a source view or view template.", sources, Label);
            if (source == null) return;
            List<FilterElement> filters = ToolUi.Pick(app, "Copy Filters", "2. Select the filters to copy. They keep the source order.",
                source[0].GetOrderedFilters().Select(doc.GetElement).OfType<FilterElement>(), f => f.Name, true);
            if (filters == null) return;
            List<View> targets = ToolUi.Pick(app, "Copy Filters", "3. Choose the target views or view templates. Their other filters are kept.",
                views.Where(v => v.Id != source[0].Id), Label, true);
            if (targets == null) return;
            ToolUi.Info(app, "Copy Filters", Copy(doc, source[0], filters.Select(f => f.Id).ToList(), targets));
        }

        private static string Label(View view) => (view.IsTemplate ? "Template · " : view.ViewType + " · ") + view.Name;

        /// <summary>
        /// Copies the filters in one transaction. A target whose filters are controlled by its
        /// view template is skipped and named; the template itself can be chosen instead.
        /// </summary>
        internal static string Copy(Document doc, View source, IList<ElementId> filterIds, IList<View> targets)
        {
            List<ElementId> ordered = source.GetOrderedFilters().Where(filterIds.Contains).ToList();
            if (ordered.Count == 0) throw new InvalidOperationException("Choose at least one filter of " + source.Name + ".");
            var lines = new List<string>();
            using (var t = new Transaction(doc, "BelviLin · Copy filters"))
            {
                t.Start();
                foreach (View target in targets)
                {
                    if (target.Id == source.Id) continue;
                    if (target.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        lines.Add(target.Name + " — skipped: its filters come from view template " + doc.GetElement(target.ViewTemplateId)?.Name + ".");
                        continue;
                    }
                    foreach (ElementId id in ordered)
                    {
                        // Removing a filter the target already has puts it back in source order.
                        if (target.GetFilters().Contains(id)) target.RemoveFilter(id);
                        target.AddFilter(id);
                        target.SetFilterOverrides(id, source.GetFilterOverrides(id));
                        target.SetFilterVisibility(id, source.GetFilterVisibility(id));
                        target.SetIsFilterEnabled(id, source.GetIsFilterEnabled(id));
                    }
                    lines.Add(target.Name + " — " + ordered.Count + " filter(s) copied");
                }
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the filter copy.");
            }
            return "From " + source.Name + ":\n" + string.Join("\n", lines);
        }
    }
}
