using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Request body for MEP system inspection commands.
    /// </summary>
    public class InspectSystemRequestInfo
    {
        /// <summary>
        /// Revit ElementId (as decimal string) of an element in the target system.
        /// </summary>
        [JsonProperty("rootElementId")]
        public string RootElementId { get; set; }

        /// <summary>
        /// Name used to locate the target system.
        /// </summary>
        [JsonProperty("systemName")]
        public string SystemName { get; set; }

        /// <summary>Maximum element count to return in the <c>elements</c> list.</summary>
        [JsonProperty("maxElements")]
        public int? MaxElements { get; set; }

        [JsonProperty("includeReadouts")]
        public bool? IncludeReadouts { get; set; }
    }
}
