/*
 * Carries one straight conduit segment between two points, with an optional diameter, a conduit
 * type and a level given by id or name, plus dry run, mark and provenance. Strict starts true, and
 * both points start as JZPoint(0, 0, 0) until the JSON supplies them.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Creates a single Conduit straight segment between two JZPoints (plan mm).
    /// Optional conduit type and level.
    /// </summary>
    public class ConduitCreationInfo
    {
        // Strict is the default: durable MEP objects require proper provenance.
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;

        public ConduitCreationInfo()
        {
            // If both point keys are missing, start and end are identical and the segment has zero
            // length.
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// The diameter is nullable, so a request without it leaves null instead of zero.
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

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }
    }
}
