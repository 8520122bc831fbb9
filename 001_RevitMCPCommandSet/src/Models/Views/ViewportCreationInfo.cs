/*
 * Request of place_viewport: the sheet (id or number), the view and the centre on the sheet in millimetres.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of place_viewport.
    /// </summary>
    public class ViewportCreationInfo
    {
        [JsonProperty("sheetId")] public string SheetId { get; set; }
        [JsonProperty("sheetNumber")] public string SheetNumber { get; set; }
        [JsonProperty("viewId")] public string ViewId { get; set; }
        [JsonProperty("center")] public JZPoint Center { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
