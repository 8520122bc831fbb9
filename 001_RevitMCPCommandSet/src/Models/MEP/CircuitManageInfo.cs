/*
 * Carries one circuit action, with an optional circuit, element list and panel, all given as id
 * strings; there is no constructor, so an omitted elementIds stays null and dryRun reads as false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class CircuitManageInfo
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("circuitId")]
        public string CircuitId { get; set; }

        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; }

        [JsonProperty("panelId")]
        public string PanelId { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
