/*
 * Describes an obstacle search by category list, level name and a vertical band in millimetres,
 * optionally across links and capped by a limit. Every filter is either a reference or nullable,
 * so any key the request leaves out stays null.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using RevitMCPCommandSet.Models.Common;

    public class ObstaclesRequestInfo
    {
        public ObstaclesRequestInfo() { }
        [JsonProperty("categories")] public List<string> Categories { get; set; }
        [JsonProperty("levelName")] public string LevelName { get; set; }
        [JsonProperty("zMinMm")] public double? ZMinMm { get; set; }
        [JsonProperty("zMaxMm")] public double? ZMaxMm { get; set; }
        [JsonProperty("includeLinks")] public bool? IncludeLinks { get; set; }
        [JsonProperty("limit")] public int? Limit { get; set; }
    }
}
