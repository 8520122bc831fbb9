/*
 * Request of the text note handler: the view, the text, the position [x, y, z] in millimetres, an optional width (mm), the text type name and the dry-run switch.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Annotation
{
    /// <summary>
    /// Request of the text note handler.
    /// </summary>
    public class TextNoteRequestInfo
    {
        [JsonProperty("viewId")] public string ViewId { get; set; }
        [JsonProperty("text")] public string Text { get; set; }
        [JsonProperty("positionMm")] public List<double> PositionMm { get; set; }
        [JsonProperty("widthMm")] public double? WidthMm { get; set; }
        [JsonProperty("typeName")] public string TypeName { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
