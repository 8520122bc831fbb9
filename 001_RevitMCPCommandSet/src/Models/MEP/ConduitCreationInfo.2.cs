/*
 * Carries the JSON request for one straight conduit between two points, with an optional diameter
 * and a conduit type and level given by id string or by name.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class ConduitCreationInfo
    {
        /// <summary>
        /// Omitted endpoints default to points at (0, 0, 0) instead of null.
        /// </summary>
        public ConduitCreationInfo()
        {
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// Nullable: null means no diameter was sent, which differs from 0.
        /// </summary>
        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("conduitTypeId")]
        public string ConduitTypeId { get; set; }

        [JsonProperty("conduitTypeName")]
        public string ConduitTypeName { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
