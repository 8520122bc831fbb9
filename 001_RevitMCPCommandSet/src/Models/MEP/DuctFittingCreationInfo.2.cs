/*
 * Asks for a duct fitting of a given Kind joining the ducts listed by id string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class DuctFittingCreationInfo
    {
        public DuctFittingCreationInfo()
        {
            // Starts as an empty list, so an omitted ductIds gives an empty list, not null.
            DuctIds = new List<string>();
        }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("ductIds")]
        public List<string> DuctIds { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
