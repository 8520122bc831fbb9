/*
 * The shared "system label" parameter an MEP system carries when the caller names it, and the
 * flow unit spellings a printed flow value may carry. SystemLabels gives the parameter's name and
 * GUID, whether a label was asked for, and why the parameter's binding cannot hold one. FlowUnits
 * lists the exact unit spellings and checks a printed value and its unit as a pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>The shared text parameter that carries a system's label.</summary>
    public static class SystemLabels
    {
        /// <summary>The shared parameter's name, as the reports name it.</summary>
        public const string ParameterName = "Gardetec_SystemLabel";

        /// <summary>The shared parameter's GUID, by which it is looked up.</summary>
        public static readonly Guid ParameterGuid = new Guid("6f3c1a52-8d4e-4b7a-9c21-5e0d7b3a1f64");

        /// <summary>True when a label is given and not blank.</summary>
        public static bool Wanted(string label) => !string.IsNullOrWhiteSpace(label);

        /// <summary>
        /// Null when the shared parameter exists as an instance binding on the duct-system
        /// category; otherwise why a label cannot be written.
        /// </summary>
        public static string BindingProblem(bool exists, bool isInstanceBinding, List<long> categoryIds,
            long ductSystemCategoryId)
        {
            if (!exists)
                return "the shared parameter " + ParameterName + " (" + ParameterGuid
                    + ") is not in this project; bind it as an instance parameter to Duct Systems to carry system labels.";
            if (!isInstanceBinding)
                return ParameterName + " is bound as a type parameter; a system label needs an instance binding.";
            if (categoryIds == null || !categoryIds.Contains(ductSystemCategoryId))
                return ParameterName + " is not bound to the Duct Systems category.";
            return null;
        }
    }

    /// <summary>The flow units a printed flow value may be given in.</summary>
    public static class FlowUnits
    {
        /// <summary>The exact spellings, case-sensitive.</summary>
        public static readonly IReadOnlyList<string> All = new[] { "L/s", "CFM", "m3/s", "m3/h" };

        /// <summary>
        /// Null when a printed value and its unit are both given (and the unit is one of
        /// <see cref="All"/>) or both absent; otherwise the refusal, naming <paramref name="at"/>.
        /// </summary>
        public static string PairProblem(double? valueAsPrinted, string unit, string at)
        {
            bool hasUnit = !string.IsNullOrEmpty(unit);
            if (!valueAsPrinted.HasValue && !hasUnit) return null;
            if (valueAsPrinted.HasValue && !hasUnit)
                return $"{at}: flowValueAsPrinted ({valueAsPrinted.Value.ToString(CultureInfo.InvariantCulture)}) needs its flowUnit (one of {string.Join(", ", All)}).";
            if (!valueAsPrinted.HasValue)
                return $"{at}: flowUnit '{unit}' was given without flowValueAsPrinted.";
            foreach (var u in All)
                if (u == unit)
                {
                    double v = valueAsPrinted.Value;
                    if (double.IsNaN(v) || double.IsInfinity(v) || v <= 0)
                        return $"{at}: flowValueAsPrinted must be a finite number greater than 0.";
                    return null;
                }
            return $"{at}: flowUnit '{unit}' is not one of {string.Join(", ", All)} (exact spellings).";
        }
    }
}
