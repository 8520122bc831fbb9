/*
 * Finds a sheet by its number for open_view, place_viewport and place_text_table, and refuses a
 * number that matches no sheet, naming the sheets there are.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Sheet lookups shared by the view handlers.
    /// </summary>
    public static class SheetLookup
    {
        private const int MaxCandidates = 20;

        /// <summary>
        /// The sheet whose number equals the given one (trimmed, case-insensitive); throws when
        /// none does.
        /// </summary>
        public static ViewSheet ByNumber(Document doc, string sheetNumber)
        {
            string want = (sheetNumber ?? string.Empty).Trim();
            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !s.IsTemplate).ToList();
            ViewSheet hit = sheets.FirstOrDefault(s => string.Equals(s.SheetNumber, want, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
            var names = sheets.OrderBy(s => s.SheetNumber).Take(MaxCandidates).Select(s => s.SheetNumber + " '" + s.Name + "'").ToList();
            throw new ArgumentException($"No sheet with number '{want}'. "
                + (names.Count > 0 ? "Sheets (first " + names.Count + "): " + string.Join(", ", names) : "The document has no sheets."));
        }
    }
}
