/*
 * Names the fitting kind and the ordered pipe ids it joins. PipeIds starts empty, so an absent key
 * gives no pipes rather than null, and DryRun reads false when omitted.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Auto-connect + insert a fitting between two already-created HYDRONIC pipes
    /// (the valve/branch transitions in the IR: chilled-water offsets and valves,
    /// boiler-room features).
    /// </summary>
    public class PipeFittingCreationInfo
    {
        public PipeFittingCreationInfo()
        {
            this.PipeIds = new List<string>();
        }

        /// <summary>Elbow (two-pipe offset path) or Valve (insert into first pipe).</summary>
        [JsonProperty("kind")]
        public string Kind { get; set; }

        /// <summary>Two pipes for elbow/valve; the first pipe is the valve host.</summary>
        [JsonProperty("pipeIds")]
        public List<string> PipeIds { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
