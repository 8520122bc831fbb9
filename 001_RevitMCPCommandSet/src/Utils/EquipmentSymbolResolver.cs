/*
 * Finds one loaded family type in the mechanical or electrical equipment category from a caller's
 * id or name, or throws an ArgumentException that lists what is available. ResolveCategory maps
 * the category word to a built-in category and a label. Resolve collects that category's
 * FamilySymbol elements once, then tries the id, then the qualified Family: Type form, then the
 * type name, then the family name, refusing ambiguous matches. CandidateSymbolNames builds the
 * catalogue text that ends most error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Resolve a caller <c>object</c> id (or name) to an EQUIPMENT-category FamilySymbol for the
    /// mechanical/electrical <i>equipment</i> placement tools - the same pick-by-id pattern
    /// as <c>SheetFloorPlanBuilder.ResolveTextTypeId</c> and
    /// <c>PlaceFamilyInstanceCommand.ResolveFamilyType</c>.
    ///
    /// Deliberately does NOT fall back to "the first one available": there is no category
    /// default the way the equipment tools have one for <i>level</i>, so silently materialising
    /// some random family type would be a wrong answer, not a lesser one (a fail-loud
    /// error is fine; a fabricated equipment type is not).
    /// </summary>
    public static class EquipmentSymbolResolver
    {
        /// <summary>
        /// Caps how many names any error message lists.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// The equipment category for a caller category word, and the label the error
        /// messages and the materialisation metadata carry. Mechanical is the default,
        /// matching <c>place_mech_equipment</c>.
        /// </summary>
        public static BuiltInCategory ResolveCategory(string categoryWord, out string label)
        {
            // Null means mechanical, and matching ignores case and surrounding spaces, so "
            // Electrical " works while "mech" or an empty string throws.
            var word = (categoryWord ?? "mechanical").Trim().ToLowerInvariant();
            if (word == "mechanical")
            {
                label = "OST_MechanicalEquipment";
                return BuiltInCategory.OST_MechanicalEquipment;
            }
            if (word == "electrical")
            {
                label = "OST_ElectricalEquipment";
                return BuiltInCategory.OST_ElectricalEquipment;
            }
            throw new ArgumentException("category '" + categoryWord + "' is not recognised. Supported: mechanical (default), electrical.");
        }

        /// <summary>
        /// The loaded <see cref="FamilySymbol"/> for <paramref name="categoryWord"/> (a
        /// <see cref="ResolveCategory"/> result), or throws a descriptive error. Matching,
        /// in order:
        /// 1. <paramref name="idStr"/> (object.typeId) - an integer element id.
        /// 2. <paramref name="nameStr"/> - the caller's `object.type` string. The
        ///    FAMILY-QUALIFIED <c>"Family: Type"</c> form is tried FIRST, against the
        ///    combined <c>FamilyName: Name</c>. Unqualified: first the TYPE name exactly as
        ///    loaded (not a substring match - that would silently hit a wrong family type),
        ///    then - only when unambiguous - the FAMILY name with its sole type. A family
        ///    with several types and a type name shared by several families are both
        ///    AMBIGUOUS and are refused with the candidates to choose from.
        /// </summary>
        public static FamilySymbol Resolve(Document doc, string idStr, string nameStr, string categoryWord)
        {
            // The category is resolved first, so an unknown category word throws before any
            // collection runs.
            var category = ResolveCategory(categoryWord, out var categoryLabel);
            // Collected once and reused by every branch and error message; types from other
            // categories are never candidates, even when their id or name matches.
            var candidates = new FilteredElementCollector(doc)
                .OfCategory(category)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            // An id, when given, decides alone: nameStr is never consulted, even when the id
            // fails.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Only values within int range parse, so a non-numeric id or one too large for an
                // int is refused here, with the catalogue named.
                if (!int.TryParse(idStr.Trim(), out var idInt))
                {
                    throw new ArgumentException(
                        $"familyTypeId '{idStr}' is not a valid integer element id. {CandidateSymbolNames(candidates, categoryLabel)}");
                }
                // Matches by ElementId equality within the candidates, so an id that belongs to an
                // element outside this category reports not found.
                var byId = candidates.FirstOrDefault(s => s.Id == new ElementId(idInt));
                if (byId == null)
                {
                    throw new ArgumentException(
                        $"No equipment FamilySymbol (category {categoryLabel}) found with id '{idStr}'. " +
                        CandidateSymbolNames(candidates, categoryLabel));
                }
                return byId;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                var wanted = nameStr.Trim();
                // 1a. The caller's own idiom - "Family: Type" - matched against each type's
                // combined "FamilyName: Name".
                var qualified = candidates.FirstOrDefault(s =>
                    string.Equals(s.FamilyName + ": " + s.Name, wanted, StringComparison.OrdinalIgnoreCase));
                if (qualified != null) return qualified;

                // 1b. UNQUALIFIED: the TYPE name wins, so a string that is both a family and a
                // type name resolves as the type; the family reading stays reachable by
                // spelling the whole "Family: Type".
                var byTypeName = candidates.Where(s =>
                    string.Equals(s.Name, wanted, System.StringComparison.OrdinalIgnoreCase)).ToList();
                // Exactly one type with that name resolves, whatever its family; two or more throw
                // and list their Family: Type forms, capped at MaxCandidates, for the caller to
                // retry with.
                if (byTypeName.Count == 1) return byTypeName[0];
                if (byTypeName.Count > 1)
                {
                    throw new ArgumentException(
                        $"familyTypeName '{wanted}' is a type name in {byTypeName.Count} equipment families, so it is " +
                        "ambiguous and this tool will not pick one. Pass \"Family: Type\": " +
                        string.Join(", ", byTypeName.Select(s => s.FamilyName + ": " + s.Name).Take(MaxCandidates)));
                }

                // 2. The unambiguous FAMILY reading (the string is NOT also a type name).
                var byFamilyName = candidates.Where(s =>
                    string.Equals(s.FamilyName, wanted, System.StringComparison.OrdinalIgnoreCase)).ToList();
                // Reached only when no type has this name. A family with exactly one loaded type
                // resolves to that type, for example family Pump with the sole type Standard; a
                // family with several types throws with their type names.
                if (byFamilyName.Count == 1) return byFamilyName[0];
                if (byFamilyName.Count > 1)
                {
                    throw new ArgumentException(
                        $"familyTypeName '{wanted}' is a FAMILY name with {byFamilyName.Count} loaded types, so it is " +
                        $"ambiguous and this tool will not pick one. Pass \"{wanted}: <type>\" with one of: " +
                        string.Join(", ", byFamilyName.Select(s => s.Name).Take(MaxCandidates)));
                }

                // Neither the qualified form, the type name nor the family name matched.
                throw new ArgumentException(
                    $"No equipment FamilySymbol matches '{wanted}' by \"Family: Type\", by type name, or by family name " +
                    $"(category {categoryLabel}). {CandidateSymbolNames(candidates, categoryLabel)}");
            }

            // Deliberately NO category default: with neither an id nor a name the call fails,
            // listing the catalogue.
            throw new ArgumentException(
                $"place_mep_equipment requires familyTypeId or familyTypeName - there is no " +
                $"default equipment family type. {CandidateSymbolNames(candidates, categoryLabel)}");
        }

        private static string CandidateSymbolNames(List<FamilySymbol> candidates, string categoryLabel)
        {
            // Lists type names only, dropping empty ones and duplicates, so same-named types from
            // different families appear once; at most MaxCandidates are shown.
            var names = candidates.Select(s => s.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(MaxCandidates).ToList();
            // An empty category gets its own message instead of an empty list.
            return names.Count > 0
                ? $"Available equipment ({categoryLabel}) FamilySymbol names (first {names.Count}): {string.Join(", ", names)}"
                : $"No FamilySymbol elements exist under category {categoryLabel} in the document.";
        }
    }
}
