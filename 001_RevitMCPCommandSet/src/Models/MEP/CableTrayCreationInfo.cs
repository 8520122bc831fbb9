/*
 * Carries one straight cable tray segment between two points, with an optional size, a tray type
 * and a level given by id or name, plus dry run, mark and provenance. Strict starts true and both
 * endpoints start as JZPoint(0, 0, 0). Newtonsoft replaces each default only when its key is
 * present.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Creates a single CableTray straight segment between two JZPoints at mm plan coordinates.
    /// </summary>
    public class CableTrayCreationInfo
    {
        // Strict is the default: durable MEP objects require proper provenance.
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;

        public CableTrayCreationInfo()
        {
            // When both point keys are missing, the start and end points are equal, so the segment
            // has zero length.
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// The sizes are nullable, so omitted ones stay null rather than reading as zero.
        /// </summary>
        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        [JsonProperty("trayTypeId")]
        public string TrayTypeId { get; set; }

        [JsonProperty("trayTypeName")]
        public string TrayTypeName { get; set; }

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
