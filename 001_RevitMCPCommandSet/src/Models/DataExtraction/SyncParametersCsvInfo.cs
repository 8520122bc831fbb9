/*
 * Request of the CSV parameter sync handler: export or import, file, elements, columns, units,
 * dry run, approval and strict mode.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.DataExtraction
{
    /// <summary>
    /// Request of the CSV parameter sync handler.
    /// </summary>
    public class SyncParametersCsvInfo
    {
        [JsonProperty("op")] public string Op { get; set; }

        [JsonProperty("filePath")] public string FilePath { get; set; }

        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; } = new List<string>();

        [JsonProperty("parameterNames")] public List<string> ParameterNames { get; set; } = new List<string>();

        [JsonProperty("dryRun")] public bool DryRun { get; set; }

        [JsonProperty("approve")] public bool Approve { get; set; }

        [JsonProperty("strict")] public bool Strict { get; set; } = true;

        /// <summary>Column name to the unit its values are written in.</summary>
        [JsonProperty("units")] public Dictionary<string, string> Units { get; set; } = new Dictionary<string, string>();
    }
}
