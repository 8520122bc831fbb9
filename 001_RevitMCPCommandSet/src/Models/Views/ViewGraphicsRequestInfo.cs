/*
 * Request of manage_view_graphics: the action, the view or template, the categories or system types, the override (colours "#RRGGBB", weight, transparency, halftone), crop and view-range values in millimetres, and the dry-run/approve switches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of manage_view_graphics.
    /// </summary>
    public class ViewGraphicsRequestInfo
    {
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("viewId")] public string ViewId { get; set; }
        [JsonProperty("templateId")] public string TemplateId { get; set; }
        [JsonProperty("templateName")] public string TemplateName { get; set; }
        [JsonProperty("categoryNames")] public List<string> CategoryNames { get; set; }
        [JsonProperty("systemTypeNames")] public List<string> SystemTypeNames { get; set; }
        [JsonProperty("visible")] public bool? Visible { get; set; }
        [JsonProperty("lineColor")] public string LineColor { get; set; }
        [JsonProperty("surfaceColor")] public string SurfaceColor { get; set; }
        [JsonProperty("lineWeight")] public int? LineWeight { get; set; }
        [JsonProperty("transparency")] public int? Transparency { get; set; }
        [JsonProperty("halftone")] public bool? Halftone { get; set; }
        [JsonProperty("target")] public string Target { get; set; }
        [JsonProperty("crop")] public string Crop { get; set; }
        [JsonProperty("cropBoxMm")] public CropBoxMm CropBoxMm { get; set; }
        [JsonProperty("scopeBoxId")] public string ScopeBoxId { get; set; }
        [JsonProperty("scopeBoxName")] public string ScopeBoxName { get; set; }
        [JsonProperty("viewRangeMm")] public ViewRangeMm ViewRangeMm { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
        [JsonProperty("approve")] public bool Approve { get; set; }
    }

    /// <summary>
    /// A crop box in millimetres: min and max corners as [x, y, z].
    /// </summary>
    public class CropBoxMm
    {
        [JsonProperty("min")] public double[] Min { get; set; }
        [JsonProperty("max")] public double[] Max { get; set; }
    }

    /// <summary>
    /// A plan view range in millimetres from the view's level; a plane left null is not changed.
    /// </summary>
    public class ViewRangeMm
    {
        [JsonProperty("top")] public double? Top { get; set; }
        [JsonProperty("cutPlane")] public double? CutPlane { get; set; }
        [JsonProperty("bottom")] public double? Bottom { get; set; }
        [JsonProperty("viewDepth")] public double? ViewDepth { get; set; }
    }
}
