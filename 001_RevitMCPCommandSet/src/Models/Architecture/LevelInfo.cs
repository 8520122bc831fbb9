/*
 * One level to create: its name and its elevation in millimetres above the project's base. Read
 * from the data array of a create_level step.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Architecture
{
    public class LevelInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>Elevation in millimetres.</summary>
        [JsonProperty("elevation")]
        public double Elevation { get; set; }
    }
}
