/*
 * Carries one straight duct segment: two end points, a shape with diameter or width and height, a
 * system type, a duct type and a level, each given by id or name, plus dry run, mark, provenance
 * and labels. Strict starts true and both points start as JZPoint(0, 0, 0). Newtonsoft overwrites
 * these defaults only for keys present in the request.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class DuctCreationInfo
    {
        // Strict is the default: durable MEP objects require proper provenance.
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;

        public DuctCreationInfo()
        {
            // If both point keys are omitted, start and end coincide, giving a zero-length
            // segment.
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// The shape and the three sizes are separate fields; nothing in this type ties diameterMm
        /// to one shape or width and height to another, and sizes that are not sent stay null.
        /// </summary>
        [JsonProperty("shape")]
        public string Shape { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        /// <summary>
        /// Each type can be sent both by id and by name; this type keeps both as sent.
        /// </summary>
        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        [JsonProperty("ductTypeId")]
        public string DuctTypeId { get; set; }

        [JsonProperty("ductTypeName")]
        public string DuctTypeName { get; set; }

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

        [JsonProperty("labels")]
        public LabelsInfo Labels { get; set; }
    }
}
