/*
 * Request of renumber_elements: elements, sort axis and direction, mark prefix, start and padding.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models
{
    /// <summary>
    /// Request of renumber_elements.
    /// </summary>
    public class RenumberRequestInfo
    {
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; } = new List<string>();

        /// <summary>"x", "y" or "z".</summary>
        [JsonProperty("sortBy")] public string SortBy { get; set; }

        [JsonProperty("descending")] public bool Descending { get; set; }

        [JsonProperty("prefix")] public string Prefix { get; set; }

        [JsonProperty("startNumber")] public int? StartNumber { get; set; }

        [JsonProperty("pad")] public int? Pad { get; set; }

        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
