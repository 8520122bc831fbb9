/*
 * Request of the tagging handler: the view, the elements or a category, the tag type (id or name), leader, untagged-only, a limit and the dry-run switch.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Annotation
{
    /// <summary>
    /// Request of the tagging handler.
    /// </summary>
    public class TagElementsRequestInfo
    {
        [JsonProperty("viewId")] public string ViewId { get; set; }
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; }
        [JsonProperty("categoryName")] public string CategoryName { get; set; }
        [JsonProperty("tagTypeId")] public string TagTypeId { get; set; }
        [JsonProperty("tagTypeName")] public string TagTypeName { get; set; }
        [JsonProperty("useLeader")] public bool? UseLeader { get; set; }
        [JsonProperty("onlyUntagged")] public bool? OnlyUntagged { get; set; }
        [JsonProperty("limit")] public int? Limit { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
