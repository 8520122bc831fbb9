/*
 * Asks for a pipe fitting of a given Kind joining the pipes listed by id string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeFittingCreationInfo
    {
        public PipeFittingCreationInfo()
        {
            // Starts empty, so an omitted pipeIds gives an empty list, not null.
            PipeIds = new List<string>();
        }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("pipeIds")]
        public List<string> PipeIds { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
