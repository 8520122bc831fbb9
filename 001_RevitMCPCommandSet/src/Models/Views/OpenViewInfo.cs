/*
 * Request of open_view: the view by id, name or sheet number (or a list of candidates filtered by type and name), and the dry-run switch.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of open_view.
    /// </summary>
    public class OpenViewInfo
    {
        [JsonProperty("viewId")] public string ViewId { get; set; }
        [JsonProperty("viewName")] public string ViewName { get; set; }
        [JsonProperty("sheetNumber")] public string SheetNumber { get; set; }
        [JsonProperty("viewType")] public string ViewType { get; set; }
        [JsonProperty("nameContains")] public string NameContains { get; set; }
        [JsonProperty("list")] public bool List { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
