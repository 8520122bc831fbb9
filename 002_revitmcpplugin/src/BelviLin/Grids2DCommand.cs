using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.BelviLin
{
    /// <summary>
    /// Grids 2D: both ends of the selected grids, or of every grid visible in the active view,
    /// switch to view-specific extents so they can be adjusted in this view alone.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class Grids2DCommand : BelviLinCommand
    {
        protected override void Run(UIApplication app) =>
            ToolUi.Info(app, "Grids 2D", Switch(app.ActiveUIDocument, DatumExtentType.ViewSpecific));

        /// <summary>
        /// Sets both ends of each grid to the extent type in the active view, in one transaction,
        /// and returns the summary. With no grid to work on it throws with its own message.
        /// </summary>
        internal static string Switch(UIDocument uidoc, DatumExtentType extent)
        {
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;
            var selected = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<Grid>().ToList();
            var grids = selected.Count > 0 ? selected
                : new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).Cast<Grid>().ToList();
            string mode = extent == DatumExtentType.ViewSpecific ? "2D (view-specific)" : "3D (model)";
            if (grids.Count == 0) throw new InvalidOperationException("No grids are selected or visible in " + view.Name + ". Open a view that shows grids.");
            int changed = 0, already = 0, skipped = 0;
            using (var t = new Transaction(doc, "BelviLin · Grids " + (extent == DatumExtentType.ViewSpecific ? "2D" : "3D")))
            {
                t.Start();
                foreach (Grid grid in grids)
                {
                    try
                    {
                        bool any = false;
                        foreach (DatumEnds end in new[] { DatumEnds.End0, DatumEnds.End1 })
                        {
                            if (grid.GetDatumExtentTypeInView(end, view) == extent) continue;
                            grid.SetDatumExtentType(end, view, extent);
                            any = true;
                        }
                        if (any) changed++; else already++;
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { skipped++; }
                }
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit rolled back the grid change.");
            }
            return changed + " grid(s) switched to " + mode + " extents in " + view.Name + "."
                + (already > 0 ? "\n" + already + " grid(s) already used " + mode + " extents." : "")
                + (skipped > 0 ? "\n" + skipped + " grid(s) cannot use these extents in this view and were skipped." : "");
        }
    }
}
