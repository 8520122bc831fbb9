/*
 * Request of manage_schedule: the action, the schedule to act on (id or name), the category and fields of a new one, its sort/group fields and totals, row cap, export path and the dry-run/approve switches.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Views
{
    /// <summary>
    /// Request of manage_schedule.
    /// </summary>
    public class ScheduleRequestInfo
    {
        /// <summary>list, list_fields, create, get_data, delete, export, duplicate, panel...</summary>
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("scheduleId")] public string ScheduleId { get; set; }
        [JsonProperty("scheduleName")] public string ScheduleName { get; set; }
        [JsonProperty("categoryName")] public string CategoryName { get; set; }
        [JsonProperty("fields")] public List<string> Fields { get; set; }
        [JsonProperty("totalFields")] public List<string> TotalFields { get; set; }
        [JsonProperty("sortGroupFields")] public List<ScheduleSortGroupFieldInfo> SortGroupFields { get; set; }
        [JsonProperty("itemize")] public bool? Itemize { get; set; }
        [JsonProperty("showGrandTotal")] public bool? ShowGrandTotal { get; set; }
        [JsonProperty("maxRows")] public int? MaxRows { get; set; }
        [JsonProperty("filePath")] public string FilePath { get; set; }
        [JsonProperty("panelId")] public string PanelId { get; set; }
        [JsonProperty("toleranceCfm")] public double? ToleranceCfm { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
        [JsonProperty("approve")] public bool Approve { get; set; }
    }

    /// <summary>
    /// One sort/group entry of a new schedule: a field named in fields, its order and the header/footer switches.
    /// </summary>
    public class ScheduleSortGroupFieldInfo
    {
        [JsonProperty("field")] public string Field { get; set; }
        [JsonProperty("descending")] public bool? Descending { get; set; }
        [JsonProperty("showHeader")] public bool? ShowHeader { get; set; }
        [JsonProperty("showFooter")] public bool? ShowFooter { get; set; }
        [JsonProperty("showFooterCount")] public bool? ShowFooterCount { get; set; }
        [JsonProperty("showBlankLine")] public bool? ShowBlankLine { get; set; }
    }
}
