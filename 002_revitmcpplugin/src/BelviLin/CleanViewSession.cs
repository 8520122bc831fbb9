/*
 * Runs a Print Preview for Revit views. Toggle copies the view into a temporary view template and
 * hides unplaced viewer markers with a selection filter on it. It applies the template as
 * temporary view properties, records an Entry and turns thin lines off. Entries hold UniqueIds, so
 * Active re-reads the model to tell whether a preview is still applied. Toggle and the
 * Idling-shaped Cleanup both end previews through Remove, which deletes the template and filter
 * once nothing uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace revit_mcp_plugin.BelviLin;

internal static class CleanViewSession
{
    /// <summary>
    /// One preview: its document and the UniqueIds of the view, the created template and the
    /// optional filter. Filter stays null when nothing needed hiding; SharedAfterCreation turns
    /// true once the document synchronizes with central.
    /// </summary>
    private sealed class Entry
    {
        internal Document Doc = null!;
        internal string View = null!;
        internal string Template = null!;
        internal string? Filter;
        internal bool SharedAfterCreation;
    }

    private static readonly List<Entry> entries = new();
    private static bool? originalThinLines;
    private static DateTime lastCleanup;

    /// <summary>
    /// Collects visible markers that lead to views on no sheet. A viewer element qualifies when its
    /// trimmed sheet number is empty, "-" or "---", and a missing parameter counts as empty.
    /// Elevation markers are judged instead by whether any hosted view has a viewport.
    /// </summary>
    private static List<ElementId> UnreferencedTags(Document doc, View view)
    {
        var unplaced = new FilteredElementCollector(doc, view.Id)
            .OfCategory(BuiltInCategory.OST_Viewers)
            .WhereElementIsNotElementType()
            .Where(e => e.CanBeHidden(view) && !e.IsHidden(view) &&
                        new[] { "", "-", "---" }.Contains((e.get_Parameter(BuiltInParameter.VIEWER_SHEET_NUMBER)?.AsString() ?? "").Trim()))
            .Select(e => e.Id)
            .ToList();

        var placed = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId));

        foreach (var marker in new FilteredElementCollector(doc, view.Id).OfClass(typeof(ElevationMarker)).Cast<ElevationMarker>())
        {
            // Empty slots give InvalidElementId and are dropped. A marker using two of four slots
            // is hidden only when neither view is placed, and a marker with no views stays
            // visible.
            var ids = Enumerable.Range(0, marker.MaximumViewCount).Select(marker.GetViewId)
                .Where(id => id != ElementId.InvalidElementId).ToList();
            if (ids.Count > 0 && ids.All(id => !placed.Contains(id)) && marker.CanBeHidden(view) && !marker.IsHidden(view))
                unplaced.Add(marker.Id);
        }
        return unplaced;
    }

    /// <summary>
    /// A preview is active only while the document is open, the view and template still resolve,
    /// and the view's temporary properties point at that template. Turning the mode off by hand
    /// makes it inactive.
    /// </summary>
    private static bool Active(Entry entry)
    {
        if (!entry.Doc.IsValidObject) return false;
        if (entry.Doc.GetElement(entry.View) is not View view) return false;
        var template = entry.Doc.GetElement(entry.Template);
        return template != null && view.GetTemporaryViewPropertiesId() == template.Id;
    }

    private static void Remove(Entry entry, bool disable)
    {
        if (!entry.Doc.IsValidObject) { entries.Remove(entry); return; }
        var doc = entry.Doc;
        // No transaction can start while the document is read-only or already inside one. On a
        // toggle this is an error; from Cleanup the entry is kept for a later pass.
        if (doc.IsReadOnly || doc.IsModifiable)
        {
            if (disable) throw new InvalidOperationException("Finish the current edit or restore document access before ending Print Preview.");
            return;
        }
        using (var t = new Transaction(doc, "BelviLin · Print Preview off"))
        {
            t.Start();
            if (doc.GetElement(entry.View) is View view && disable && Active(entry))
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryViewProperties);
            // The template is deleted only when no view uses it as template or temporary
            // properties. In a workshared file it must also be owned by the current user and not
            // synchronized since creation.
            if (doc.GetElement(entry.Template) is View template && (!doc.IsWorkshared ||
                (!entry.SharedAfterCreation && WorksharingUtils.GetCheckoutStatus(doc, template.Id) == CheckoutStatus.OwnedByCurrentUser)) &&
                !new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Any(v =>
                    v.ViewTemplateId == template.Id || v.GetTemporaryViewPropertiesId() == template.Id))
                doc.Delete(template.Id);
            var filter = entry.Filter == null ? null : doc.GetElement(entry.Filter);
            // The filter follows the same ownership rule and is kept while any view allowing
            // graphic overrides lists it.
            if (filter != null && (!doc.IsWorkshared ||
                (!entry.SharedAfterCreation && WorksharingUtils.GetCheckoutStatus(doc, filter.Id) == CheckoutStatus.OwnedByCurrentUser)) &&
                !new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Any(v => v.AreGraphicsOverridesAllowed() && v.GetFilters().Contains(filter.Id)))
                doc.Delete(filter.Id);
            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Print Preview cleanup was rolled back.");
        }
        entries.Remove(entry);
    }

    /// <summary>
    /// Starts Print Preview in the view, or ends it when this view's preview is active. The
    /// preview is a temporary view template made from the view, with a filter hiding viewer
    /// markers that are on no sheet, applied as temporary view properties; thin lines are
    /// switched off while any preview is active. Returns true when a preview was started.
    /// </summary>
    internal static bool Toggle(Document doc, View view)
    {
        // A second Toggle in the same view of the same document ends that preview instead of
        // starting another.
        var running = entries.FirstOrDefault(e => e.Doc.Equals(doc) && e.View == view.UniqueId && Active(e));
        if (running != null)
        {
            Remove(running, true);
            RestoreThinLines();
            return false;
        }
        if (view.IsTemplate || !view.CanEnableTemporaryViewPropertiesMode())
            throw new InvalidOperationException("Print Preview cannot run in this view. Open a plan, section, elevation, 3D view or drafting view.");
        if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryViewProperties) || view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
            throw new InvalidOperationException("Finish the existing temporary view mode in this view first.");
        if (doc.IsReadOnly || doc.IsModifiable)
            throw new InvalidOperationException("Finish the current edit or restore document access before starting Print Preview.");
        var entry = new Entry { Doc = doc, View = view.UniqueId };
        using (var t = new Transaction(doc, "BelviLin · Print Preview"))
        {
            t.Start();
            View template = view.CreateViewTemplate();
            // The name gets the first 8 hex digits of a new GUID, and the filter reuses it.
            template.Name = "BelviLin Print Preview " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var hidden = UnreferencedTags(doc, view);
            if (hidden.Count > 0)
            {
                var filter = SelectionFilterElement.Create(doc, template.Name);
                filter.SetElementIds(hidden);
                template.AddFilter(filter.Id);
                template.SetFilterVisibility(filter.Id, false);
                entry.Filter = filter.UniqueId;
            }
            view.EnableTemporaryViewPropertiesMode(template.Id);
            entry.Template = template.UniqueId;
            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Print Preview was rolled back.");
        }
        entries.Add(entry);
        // The user's setting is kept once, from before the first preview, and restored after the last.
        if (!originalThinLines.HasValue) originalThinLines = ThinLinesOptions.AreThinLinesEnabled;
        ThinLinesOptions.AreThinLinesEnabled = false;
        return true;
    }

    internal static void Cleanup(object sender, IdlingEventArgs args)
    {
        // Runs at most once every two seconds; a call with a null sender skips this throttle.
        if (sender != null && lastCleanup > DateTime.UtcNow.AddSeconds(-2)) return;
        lastCleanup = DateTime.UtcNow;
        // Iterates a copy because Remove edits the list. Only entries no longer applied are
        // removed, without disabling any mode, and a failure on one entry does not stop the rest.
        foreach (var entry in entries.ToList())
            try { if (!Active(entry)) Remove(entry, false); } catch { }
        RestoreThinLines();
    }

    internal static void Synchronizing(object sender, DocumentSynchronizingWithCentralEventArgs args)
    {
        foreach (var entry in entries.Where(e => e.Doc.Equals(args.Document)))
            entry.SharedAfterCreation = true;
    }

    private static void RestoreThinLines()
    {
        // Restores only when a value is saved and no preview is active, then clears it so the next
        // preview captures the setting afresh.
        if (originalThinLines.HasValue && !entries.Any(Active))
        {
            ThinLinesOptions.AreThinLinesEnabled = originalThinLines.Value;
            originalThinLines = null;
        }
    }

    /// <summary>
    /// Drops all entries without deleting their templates or filters.
    /// </summary>
    internal static void Shutdown()
    {
        if (originalThinLines.HasValue) ThinLinesOptions.AreThinLinesEnabled = originalThinLines.Value;
        entries.Clear();
        originalThinLines = null;
    }
}
