/*
 * Holds a circuit request: an Action string, circuit and panel id strings, element id strings and
 * a DryRun flag.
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

        /// <summary>
        /// No constructor fills this list, so it stays null when elementIds is absent.
        /// </summary>
        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; }

        [JsonProperty("panelId")]
        public string PanelId { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
