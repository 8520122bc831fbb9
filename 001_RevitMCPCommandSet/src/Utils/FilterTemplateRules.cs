/*
 * Rules for manage_view_graphics' filter_override: the target (view or template), the refusals
 * for templated views and templates, which rule set a system type's filter keys on, the filter
 * name, when approval is needed, and the read back of the written overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Pure rules for filter_override.
    /// </summary>
    public static class FilterTemplateRules
    {
        /// <summary>
        /// "view" (also when omitted) or "template"; anything else is refused.
        /// </summary>
        public static string NormalizeTarget(string target)
        {
            string t = (target ?? string.Empty).Trim().ToLowerInvariant();
            if (t.Length == 0 || t == "view") return "view";
            if (t == "template") return "template";
            throw new ArgumentException($"target must be \"view\" or \"template\"; got '{target}'.");
        }

        /// <summary>
        /// Null when a filter may be written on the view itself; "view_has_template" when its
        /// template controls filters, "view_template_filters_unruled" when it has a template
        /// that does not (or whose control is unknown).
        /// </summary>
        public static string ViewTargetRefusal(bool hasTemplate, bool? controlsFilters)
        {
            if (!hasTemplate) return null;
            return controlsFilters == true ? "view_has_template" : "view_template_filters_unruled";
        }

        /// <summary>
        /// Null when a filter may be written into the view's template; otherwise the code of the
        /// first obstacle.
        /// </summary>
        public static string TemplateRefusal(bool hasTemplate, bool isTemplate, bool overridesAllowed, bool controlsFilters, bool ownedByOther)
        {
            if (!hasTemplate) return "template_none";
            if (!isTemplate) return "template_not_resolved";
            if (!overridesAllowed) return "template_no_vg";
            if (!controlsFilters) return "template_does_not_control_filters";
            if (ownedByOther) return "template_not_editable";
            return null;
        }

        /// <summary>
        /// A piping system type with a classification keys its filter on every type of that
        /// classification; otherwise on the one type.
        /// </summary>
        public static bool KeysOnClassification(string classification)
        {
            return !string.IsNullOrWhiteSpace(classification);
        }

        /// <summary>
        /// The ids of the types whose classification is the given one.
        /// </summary>
        public static HashSet<long> ClassificationTypeIds(string classification, IEnumerable<KeyValuePair<long, string>> types)
        {
            return new HashSet<long>(types
                .Where(t => string.Equals(t.Value, classification, StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Key));
        }

        /// <summary>
        /// The name of the filter shared by all system types of a classification.
        /// </summary>
        public static string ClassificationFilterName(string classification)
        {
            return "MCP " + classification + " (all types)";
        }

        /// <summary>
        /// A write into a template changes every view using it, so it needs approve:true unless
        /// it is a dry run.
        /// </summary>
        public static bool ApprovalRequired(string target, bool dryRun, bool approve)
        {
            return target == "template" && !dryRun && !approve;
        }

        /// <summary>
        /// One read-back row per override that was requested, ok when the read value equals it.
        /// </summary>
        public static List<FidelityRow> OverrideReadbackRows(string reqLine, string readLine, string reqSurface, string readSurface,
            bool? reqHalftone, bool readHalftone, int? reqTransp, int readTransp, int? reqWeight, int readWeight)
        {
            var rows = new List<FidelityRow>();
            if (reqLine != null)
                rows.Add(new FidelityRow { Field = "ProjectionLineColor", Requested = reqLine, Actual = readLine, Ok = string.Equals(reqLine, readLine, StringComparison.OrdinalIgnoreCase) });
            if (reqSurface != null)
                rows.Add(new FidelityRow { Field = "SurfaceForegroundPatternColor", Requested = reqSurface, Actual = readSurface, Ok = string.Equals(reqSurface, readSurface, StringComparison.OrdinalIgnoreCase) });
            if (reqHalftone.HasValue)
                rows.Add(new FidelityRow { Field = "Halftone", Requested = reqHalftone.Value, Actual = readHalftone, Ok = reqHalftone.Value == readHalftone });
            if (reqTransp.HasValue)
                rows.Add(new FidelityRow { Field = "Transparency", Requested = reqTransp.Value, Actual = readTransp, Ok = reqTransp.Value == readTransp });
            if (reqWeight.HasValue)
                rows.Add(new FidelityRow { Field = "ProjectionLineWeight", Requested = reqWeight.Value, Actual = readWeight, Ok = reqWeight.Value == readWeight });
            return rows;
        }

        /// <summary>
        /// Whether the template lists the filters parameter and controls it.
        /// </summary>
        public static bool FiltersControlled(IEnumerable<long> templateParamIds, IEnumerable<long> nonControlledIds, long filtersParamId)
        {
            return templateParamIds.Contains(filtersParamId) && !nonControlledIds.Contains(filtersParamId);
        }
    }
}
