/*
 * Rules for a view's extents and template control: duplicate-option and discipline names, the
 * refusals for dependent views, template-controlled properties and crop boxes driven by something
 * else, and the checks of crop boxes, view ranges and the crop switch read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Pure rules for create_view and manage_view_graphics' set_view_extents.
    /// </summary>
    public static class ViewExtentRules
    {
        /// <summary>
        /// The names of the plan view range planes, in the order top, cut, bottom, depth.
        /// </summary>
        public static readonly string[] RangePlanes = { "TopClipPlane", "CutPlane", "BottomClipPlane", "ViewDepthPlane" };

        /// <summary>
        /// The built-in parameters (by enum name) a view template controls for each aspect a
        /// request can write.
        /// </summary>
        public static readonly Dictionary<string, IEnumerable<string>> TemplateParameters = new Dictionary<string, IEnumerable<string>>
        {
            ["scale"] = new[] { "VIEW_SCALE_PULLDOWN_METRIC", "VIEW_SCALE_PULLDOWN_IMPERIAL", "VIEW_SCALE" },
            ["discipline"] = new[] { "VIEW_DISCIPLINE" },
            ["scope_box"] = new[] { "VIEWER_VOLUME_OF_INTEREST_CROP" },
            ["crop"] = new[] { "VIEWER_CROP_REGION" },
            ["crop_box"] = new[] { "VIEWER_CROP_REGION", "VIEWER_VOLUME_OF_INTEREST_CROP" },
            ["view_range"] = new[] { "PLAN_VIEW_RANGE" },
        };

        /// <summary>
        /// The ViewDuplicateOption name for a request value: none or "duplicate" gives
        /// Duplicate, "with_detailing" WithDetailing, "as_dependent" AsDependent; any other text
        /// is returned as given, for Enum.Parse to refuse.
        /// </summary>
        public static string DuplicateOptionName(string option)
        {
            string key = Squash(option);
            if (key.Length == 0 || key == "duplicate") return "Duplicate";
            if (key == "withdetailing" || key == "duplicatewithdetailing") return "WithDetailing";
            if (key == "asdependent" || key == "dependent" || key == "duplicateasdependent") return "AsDependent";
            return option.Trim();
        }

        /// <summary>
        /// The ViewDiscipline name for a request value, matched without case, spaces or
        /// underscores; any other text is returned as given.
        /// </summary>
        public static string DisciplineName(string discipline)
        {
            string key = Squash(discipline);
            foreach (string name in new[] { "Architectural", "Structural", "Mechanical", "Electrical", "Plumbing", "Coordination" })
                if (name.ToLowerInvariant() == key) return name;
            return discipline?.Trim();
        }

        /// <summary>
        /// The refusal for writing the template, scale, discipline or view range of a dependent
        /// view, whose values belong to its primary view.
        /// </summary>
        public static string DependentRefusal(string what, string source, bool hasTemplate, bool hasScale, bool hasDiscipline, bool hasRange)
        {
            var asked = new List<string>();
            if (hasTemplate) asked.Add("view template");
            if (hasScale) asked.Add("scale");
            if (hasDiscipline) asked.Add("discipline");
            if (hasRange) asked.Add("view range");
            return $"dependent_view: {what} is a dependent of {source}; its {string.Join(", ", asked)} "
                + "follow that primary view and cannot be set on the dependent. Set them on the primary view. Nothing was changed.";
        }

        /// <summary>
        /// Null when the view's template (if any) leaves the aspect free; otherwise the refusal
        /// naming the template and the controlling parameters.
        /// </summary>
        public static string TemplateRefusal(string field, string scopeThe, string templateName, string templateId, ICollection<string> names)
        {
            if (templateName == null && templateId == null) return null;
            if (names == null || !TemplateParameters.TryGetValue(field, out IEnumerable<string> own)) return null;
            var hits = own.Where(names.Contains).ToList();
            if (hits.Count == 0) return null;
            return $"template_controls_{field}: the {field.Replace('_', ' ')} of {scopeThe} is controlled by its view template "
                + $"'{templateName}' ({templateId}) through {string.Join(", ", hits)}; change the template, or remove it "
                + "from the view, then call again. Nothing was changed.";
        }

        /// <summary>
        /// What is wrong with a crop box given as [x, y, z] millimetre corners; empty when the
        /// box is usable.
        /// </summary>
        public static List<string> CropBoxProblems(double[] min, double[] max)
        {
            var problems = new List<string>();
            if (min == null || max == null || min.Length != 3 || max.Length != 3)
            {
                problems.Add("cropBoxMm needs min and max, each [x, y, z] in mm.");
                return problems;
            }
            if (min.Concat(max).Any(v => double.IsNaN(v) || double.IsInfinity(v)))
            {
                problems.Add("cropBoxMm holds a value that is not a finite number.");
                return problems;
            }
            string[] axes = { "x", "y", "z" };
            for (int i = 0; i < 3; i++)
            {
                if (i < 2 ? min[i] >= max[i] : min[i] > max[i])
                    problems.Add($"cropBoxMm min.{axes[i]} ({min[i]}) must be below max.{axes[i]} ({max[i]}).");
            }
            return problems;
        }

        /// <summary>
        /// What is wrong with a plan view range in millimetres above the level; Revit needs
        /// top ≥ cut ≥ bottom ≥ view depth.
        /// </summary>
        public static List<string> ViewRangeProblems(double top, double cut, double bottom, double depth)
        {
            var problems = new List<string>();
            if (new[] { top, cut, bottom, depth }.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
            {
                problems.Add("viewRangeMm holds a value that is not a finite number.");
                return problems;
            }
            if (cut > top) problems.Add($"viewRangeMm cutPlane ({cut}) is above top ({top}).");
            if (bottom > cut) problems.Add($"viewRangeMm bottom ({bottom}) is above cutPlane ({cut}).");
            if (depth > bottom) problems.Add($"viewRangeMm viewDepth ({depth}) is above bottom ({bottom}).");
            return problems;
        }

        /// <summary>
        /// Null when a crop box may be written on the view; otherwise why not: a template, a
        /// scope box driving the crop, or a non-rectangular crop shape.
        /// </summary>
        public static string CropBoxOwnerRefusal(string prefix, bool isTemplate, string scopeName, string scopeId, bool? shapeSet)
        {
            if (isTemplate)
                return $"crop_box_on_template: {prefix} is a view template, which has no crop box of its own.";
            if (scopeId != null)
                return $"crop_box_scope_box: {prefix}'s crop is driven by scope box '{scopeName}' ({scopeId}); "
                    + "clear the scope box, or move the scope box instead. Nothing was changed.";
            if (shapeSet == true)
                return $"crop_box_shaped: {prefix} has a non-rectangular crop shape; a box would replace it, so it is refused. Nothing was changed.";
            return null;
        }

        /// <summary>
        /// The failures of the crop switch read back against the wanted state, from the View
        /// property and the 'Crop View' parameter; a parameter that did not read is an advisory.
        /// </summary>
        public static List<string> CropActiveFailures(bool wantOn, bool? cropOn, int? cropParameter, List<string> advisories)
        {
            var failures = new List<string>();
            if (cropOn == null) failures.Add("CropBoxActive did not read");
            else if (cropOn.Value != wantOn) failures.Add("CropBoxActive is " + (cropOn.Value ? "on" : "off"));
            if (cropParameter == null) advisories?.Add("the 'Crop View' parameter did not read");
            else if ((cropParameter.Value != 0) != wantOn) failures.Add("'Crop View' parameter is " + cropParameter.Value);
            return failures;
        }

        private static string Squash(string s)
        {
            return new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }
    }
}
