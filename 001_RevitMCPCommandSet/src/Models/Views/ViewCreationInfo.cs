/*
 * Request of the view creation handler: kind, name, level, view family type, section box in millimetres, scale, discipline, template, or a source view to duplicate.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of the view creation handler.
    /// </summary>
    public class ViewCreationInfo
    {
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("levelId")] public string LevelId { get; set; }
        [JsonProperty("levelName")] public string LevelName { get; set; }
        [JsonProperty("viewFamilyTypeId")] public string ViewFamilyTypeId { get; set; }
        [JsonProperty("viewFamilyTypeName")] public string ViewFamilyTypeName { get; set; }
        [JsonProperty("sectionBoxMm")] public SectionBoxInfo SectionBoxMm { get; set; }
        [JsonProperty("scale")] public int? Scale { get; set; }
        [JsonProperty("discipline")] public string Discipline { get; set; }
        [JsonProperty("templateId")] public string TemplateId { get; set; }
        [JsonProperty("sourceViewId")] public string SourceViewId { get; set; }
        [JsonProperty("duplicateOption")] public string DuplicateOption { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }

    /// <summary>
    /// A section line from Start to End (mm) and the depth of the section box (mm).
    /// </summary>
    public class SectionBoxInfo
    {
        [JsonProperty("start")] public JZPoint Start { get; set; }
        [JsonProperty("end")] public JZPoint End { get; set; }
        [JsonProperty("depthMm")] public double DepthMm { get; set; }
    }
}
