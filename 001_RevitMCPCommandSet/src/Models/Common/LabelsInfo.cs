/*
 * The label texts a request may stamp on a created element; each key is optional, and a key left
 * out means no label of that kind (LabelRules checks and writes them).
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Common
{
    /// <summary>
    /// Size, flow, level, material and capacity label texts.
    /// </summary>
    public class LabelsInfo
    {
        [JsonProperty("size")]
        public string Size { get; set; }

        [JsonProperty("flow")]
        public string Flow { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("material")]
        public string Material { get; set; }

        [JsonProperty("capacity")]
        public string Capacity { get; set; }
    }
}
