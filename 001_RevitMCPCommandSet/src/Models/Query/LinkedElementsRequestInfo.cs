/*
 * Describes a query for elements in one linked model, filtered by category names; Limit and
 * IncludeParameters are nullable, so an omitted key stays null rather than becoming zero or false.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using RevitMCPCommandSet.Models.Common;

    public class LinkedElementsRequestInfo
    {
        public LinkedElementsRequestInfo() { }
        [JsonProperty("linkId")] public string LinkId { get; set; }
        [JsonProperty("categories")] public List<string> Categories { get; set; }
        [JsonProperty("limit")] public int? Limit { get; set; }
        [JsonProperty("includeParameters")] public bool? IncludeParameters { get; set; }
    }
}
