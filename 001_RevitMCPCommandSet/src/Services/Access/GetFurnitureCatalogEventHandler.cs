/*
 * Lists furniture family types, meaning FamilySymbol elements in the furniture category, grouped
 * by family name. By default only active symbols are kept; includeInactive adds the others.
 * familyFilter keeps only families whose name contains the given text, ignoring case. Each group
 * lists its types' id, name, family name and active flag, and the result carries family and type
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Access
{
    /// <summary>
    /// GetFurnitureCatalog event: Returns all furniture family types in project.
    /// </summary>
    public class GetFurnitureCatalogEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Get Furniture Catalog";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var familyFilter = _parameters["familyFilter"]?.Value<string>();
            // includeInactive defaults to false, so unactivated symbols are hidden unless asked
            // for.
            var includeInactive = _parameters["includeInactive"]?.Value<bool>() ?? false;

            var symbols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Furniture)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(fs => includeInactive || fs.IsActive)
                .ToList();

            // This is a substring match: the filter "chair" keeps a family named "Office Chair".
            // An empty or absent filter keeps everything, while a set filter also drops symbols
            // whose FamilyName is null.
            if (!string.IsNullOrEmpty(familyFilter))
                symbols = symbols.Where(s => s.FamilyName != null &&
                    s.FamilyName.IndexOf(familyFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

            var grouped = new Dictionary<string, List<object>>();
            foreach (var sym in symbols)
            {
                // Symbols without a family name are grouped under "Unknown" so they still appear.
                var famName = sym.FamilyName ?? "Unknown";
                if (!grouped.ContainsKey(famName))
                    grouped[famName] = new List<object>();
                grouped[famName].Add(new
                {
                    typeId = GetElementIdValue(sym),
                    typeName = sym.Name,
                    familyName = sym.FamilyName,
                    isActive = sym.IsActive
                });
            }

            var families = grouped.Select(kv => new { familyName = kv.Key, types = kv.Value }).ToList();
            // totalTypes counts the symbols left after both filters, and totalFamilies counts the
            // groups.
            var result = new { families, totalFamilies = families.Count, totalTypes = symbols.Count };
            SetSuccess($"Retrieved furniture catalog: {families.Count} familie(s), {symbols.Count} type(s)", result);
        }
    }
}
