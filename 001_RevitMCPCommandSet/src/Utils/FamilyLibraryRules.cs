/*
 * Which families the steps of an MEP IR run place, and where in the configured family library a
 * missing one is found. A step needs the family of every "Family: Type" it names in a
 * familyTypeName. A family resolves when exactly one .rfa file of the library bears its name;
 * none or several is refused with the matching fidelity code, since this tool picks no file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>One family type a step places, with the step and the IR items it serves.</summary>
    public sealed class NeededFamily
    {
        public string Family { get; set; }
        public string Type { get; set; }
        public int Step { get; set; }
        public List<string> IrRefs { get; set; } = new List<string>();
    }

    /// <summary>A family loaded from the library for the run, reported as familiesLoaded.</summary>
    public sealed class FamilyLoadEntry
    {
        public string Family { get; set; }
        public string Path { get; set; }
        public List<string> IrRefs { get; set; } = new List<string>();
    }

    /// <summary>How a family name resolved against the library's files.</summary>
    public sealed class FamilyResolution
    {
        public string Family { get; set; }
        /// <summary>"unique", "none" or "ambiguous".</summary>
        public string Status { get; set; }
        /// <summary>The one matching file when Status is "unique".</summary>
        public string Path { get; set; }
        public List<string> Matches { get; set; } = new List<string>();
    }

    /// <summary>The rules of finding a step's missing family in the family library.</summary>
    public static class FamilyLibraryRules
    {
        /// <summary>
        /// The family types a step names: every "Family: Type" given as a familyTypeName anywhere
        /// in its parameters.
        /// </summary>
        public static IEnumerable<NeededFamily> NeededBy(int step, string tool, JObject parameters,
            List<KeyValuePair<string, string>> items, List<string> irRefs)
        {
            var refs = (irRefs ?? new List<string>())
                .Concat((items ?? new List<KeyValuePair<string, string>>()).Select(i => i.Value))
                .Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.Ordinal).ToList();
            if (parameters == null) yield break;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prop in parameters.Descendants().OfType<JProperty>())
            {
                if (!string.Equals(prop.Name, "familyTypeName", StringComparison.OrdinalIgnoreCase)) continue;
                if (prop.Value.Type != JTokenType.String) continue;
                string text = (string)prop.Value;
                int colon = text?.IndexOf(": ", StringComparison.Ordinal) ?? -1;
                if (colon <= 0) continue;
                string family = text.Substring(0, colon).Trim();
                string type = text.Substring(colon + 2).Trim();
                if (family.Length == 0 || type.Length == 0 || !seen.Add(family + "\n" + type)) continue;
                yield return new NeededFamily { Family = family, Type = type, Step = step, IrRefs = refs };
            }
        }

        /// <summary>The library files named exactly like the family (case-insensitive), judged.</summary>
        public static FamilyResolution Resolve(string family, List<string> rfaFiles)
        {
            var matches = (rfaFiles ?? new List<string>())
                .Where(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), family, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return new FamilyResolution
            {
                Family = family,
                Matches = matches,
                Status = matches.Count == 1 ? "unique" : matches.Count == 0 ? "none" : "ambiguous",
                Path = matches.Count == 1 ? matches[0] : null
            };
        }

        /// <summary>The fidelity code of a resolution that is not unique.</summary>
        public static string CodeOf(FamilyResolution r) =>
            r != null && r.Status == "ambiguous" ? FidelityCodes.FamilyAmbiguous : FidelityCodes.FamilyNotFound;

        /// <summary>Why the family cannot be loaded from the library, in English.</summary>
        public static string Problem(FamilyResolution r, int libraryPathCount)
        {
            if (r == null) return "R104: no family was named.";
            if (r.Status == "ambiguous")
                return "R104: family '" + r.Family + "' is not in the project and " + r.Matches.Count
                    + " library files bear its name (" + string.Join(", ", r.Matches.Take(5))
                    + "); this tool does not pick one.";
            return "R104: family '" + r.Family + "' is not in the project and no file '" + r.Family
                + ".rfa' was found in the " + libraryPathCount + " configured library path(s).";
        }

        /// <summary>The needed types the loaded family does not hold (exact names).</summary>
        public static List<NeededFamily> TypesMissing(List<string> typeNames, IGrouping<string, NeededFamily> needed)
        {
            var have = new HashSet<string>(typeNames ?? new List<string>(), StringComparer.Ordinal);
            return (needed ?? Enumerable.Empty<NeededFamily>()).Where(n => !have.Contains(n.Type)).ToList();
        }
    }
}
