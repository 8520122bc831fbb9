/*
 * Request of export_view_image: the view (the active one when null), the image format and the longest edge in pixels.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Export
{
    /// <summary>
    /// Request of export_view_image.
    /// </summary>
    public class ExportViewImageInfo
    {
        [JsonProperty("viewId")] public long? ViewId { get; set; }
        [JsonProperty("format")] public string Format { get; set; }
        [JsonProperty("maxEdgePx")] public int MaxEdgePx { get; set; }
    }
}
