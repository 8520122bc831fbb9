/*
 * Request of manage_phases_worksets: action, elements, phase and workset names, dry run.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models
{
    /// <summary>
    /// Request of manage_phases_worksets.
    /// </summary>
    public class PhasesWorksetsRequestInfo
    {
        [JsonProperty("action")] public string Action { get; set; }

        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; } = new List<string>();

        [JsonProperty("phaseName")] public string PhaseName { get; set; }

        [JsonProperty("demolishedPhaseName")] public string DemolishedPhaseName { get; set; }

        [JsonProperty("worksetName")] public string WorksetName { get; set; }

        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
