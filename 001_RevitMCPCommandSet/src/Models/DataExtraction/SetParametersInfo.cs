/*
 * Request of the set-parameters handler: elements, the parameter writes, dry run, approval and
 * strict mode.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.DataExtraction
{
    /// <summary>
    /// Request of the set-parameters handler.
    /// </summary>
    public class SetParametersInfo
    {
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; } = new List<string>();

        [JsonProperty("parameters")] public List<ParameterSetRequest> Parameters { get; set; } = new List<ParameterSetRequest>();

        [JsonProperty("dryRun")] public bool DryRun { get; set; }

        [JsonProperty("approve")] public bool Approve { get; set; }

        [JsonProperty("strict")] public bool Strict { get; set; } = true;
    }

    /// <summary>
    /// One parameter write: the parameter's name and the value to store.
    /// </summary>
    public class ParameterSetRequest
    {
        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("value")] public JToken Value { get; set; }

        /// <summary>The unit the value is given in (e.g. "Millimeters"); null when it needs none.</summary>
        [JsonProperty("unit")] public string Unit { get; set; }
    }
}
