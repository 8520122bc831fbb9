/*
 * Names the duct type and the pipe type whose routing preferences are wanted, each by id or by
 * name, plus two nullable switches for rules and sizes. All of these stay null when the request
 * leaves them out.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using Newtonsoft.Json;
    using RevitMCPCommandSet.Models.Common;

    public class RoutingPreferencesRequestInfo
    {
        public RoutingPreferencesRequestInfo() { }
        [JsonProperty("ductTypeId")] public string DuctTypeId { get; set; }
        [JsonProperty("ductTypeName")] public string DuctTypeName { get; set; }
        [JsonProperty("pipeTypeId")] public string PipeTypeId { get; set; }
        [JsonProperty("pipeTypeName")] public string PipeTypeName { get; set; }
        [JsonProperty("includeRules")] public bool? IncludeRules { get; set; }
        [JsonProperty("includeSizes")] public bool? IncludeSizes { get; set; }
    }
}
