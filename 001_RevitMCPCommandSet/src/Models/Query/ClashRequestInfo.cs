/*
 * Holds a clash query between two categories, optionally limited to given ids on side A; the
 * nullable options stay null when the JSON omits them.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using RevitMCPCommandSet.Models.Common;

    public class ClashRequestInfo
    {
        /// <summary>
        /// A request without elementIdsA keeps this empty list, but an explicit JSON null still
        /// sets the property to null.
        /// </summary>
        public ClashRequestInfo() { ElementIdsA = new List<string>(); }
        [JsonProperty("categoryA")] public string CategoryA { get; set; }
        [JsonProperty("categoryB")] public string CategoryB { get; set; }
        [JsonProperty("elementIdsA")] public List<string> ElementIdsA { get; set; }
        [JsonProperty("includeLinks")] public bool? IncludeLinks { get; set; }
        [JsonProperty("maxResults")] public int? MaxResults { get; set; }
    }
}
