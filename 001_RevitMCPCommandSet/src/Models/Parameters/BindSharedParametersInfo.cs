/*
 * Two switches for binding shared parameters: an omitted dryRun stays false, and an omitted strict
 * keeps its initial true.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Parameters
{
    public class BindSharedParametersInfo
    {
        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        /// <summary>When true (default), abort unless all 6 shared parameters are already bound for Pipes and Air Terminals.</summary>
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;
    }
}
