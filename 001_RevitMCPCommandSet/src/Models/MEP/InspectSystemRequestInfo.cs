/*
 * Selects a system to inspect, starting from a root element id or a system name, with optional
 * limits and switches. Every number and flag is nullable, so an omitted key stays null and can be
 * told apart from 0 or false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>Selector for the directed-system inspector ('MEP.Directed.InspectSystem').</summary>
    public class InspectSystemRequestInfo
    {
        [JsonProperty("rootElementId")] public string RootElementId { get; set; }
        [JsonProperty("systemName")] public string SystemName { get; set; }
        /// <summary>
        /// Element cap; null means none was sent.
        /// </summary>
        [JsonProperty("maxElements")] public int? MaxElements { get; set; }
        [JsonProperty("includeReadouts")] public bool? IncludeReadouts { get; set; }

        /// <summary>Append the /inspect-system-facts/v1 envelope (breakout/pressure readouts + per-element segments).</summary>
        [JsonProperty("facts")] public bool? Facts { get; set; }
        /// <summary>Selector for the facts-only commands (also accepted on inspect-system-facts directly).</summary>
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; }
        /// <summary>
        /// Mode and Hops are free-form; no allowed values are fixed by this model.
        /// </summary>
        [JsonProperty("mode")] public string Mode { get; set; }
        [JsonProperty("hops")] public int? Hops { get; set; }
    }
}
