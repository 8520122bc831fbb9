/*
 * Carries a request to create a system from a domain, a system type string, a name, member element
 * ids and an optional base equipment id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class MepSystemCreationInfo
    {
        public MepSystemCreationInfo()
        {
            // Member ids default to an empty list when elementIds is omitted.
            ElementIds = new List<string>();
        }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("systemType")]
        public string SystemType { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; }

        [JsonProperty("baseEquipmentId")]
        public string BaseEquipmentId { get; set; }

        /// <summary>
        /// Without a JsonProperty attribute, Newtonsoft binds this by its member name, which it
        /// matches case-insensitively on reading, and writes it back as PanelId.
        /// </summary>
        public string PanelId { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
