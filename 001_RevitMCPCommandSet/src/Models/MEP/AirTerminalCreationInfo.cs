/*
 * Carries one air terminal placement: a family type and a level, each by id or name, an insertion
 * point, rotation and mirroring, an optional duct connection, and mark, provenance, labels, flow
 * and size data. Defaults come from the Strict initializer and the constructor, and Newtonsoft
 * replaces them only for keys present in the JSON. FlowFailuresAreFixes is never bound from JSON
 * and stays false until code sets it.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class AirTerminalCreationInfo
    {
        // Strict is the default: durable MEP objects require proper provenance.
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;

        public AirTerminalCreationInfo()
        {
            // A request without xyzPoint keeps this point built from three zeros instead of a
            // null.
            XyzPoint = new JZPoint(0, 0, 0);
            // Connect starts as the string "none", so a request has to send connect to get any
            // other value.
            Connect = "none";
        }

        [JsonProperty("familyTypeId")]
        public string FamilyTypeId { get; set; }

        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        [JsonProperty("xyzPoint")]
        public JZPoint XyzPoint { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        [JsonProperty("rotationDeg")]
        public double? RotationDeg { get; set; }

        [JsonProperty("mirrored")]
        public bool? Mirrored { get; set; }

        [JsonProperty("connect")]
        public string Connect { get; set; }

        [JsonProperty("connectToDuctId")]
        public string ConnectToDuctId { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        /// <summary>Not read from the request; set internally from the
        /// validated request when provenance is carried in the create request
        /// itself.</summary>
        [JsonIgnore]
        public bool FlowFailuresAreFixes { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        /// <summary>Structured provenance for logs/model.</summary>
        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        [JsonProperty("labels")]
        public LabelsInfo Labels { get; set; }

        /// <summary>
        /// The four flow fields are independent and optional; any that are not sent stay null, so a
        /// missing value never turns into a zero flow.
        /// </summary>
        [JsonProperty("flowLps")]
        public double? FlowLps { get; set; }

        [JsonProperty("flowCfm")]
        public double? FlowCfm { get; set; }

        [JsonProperty("flowValueAsPrinted")]
        public double? FlowValueAsPrinted { get; set; }

        [JsonProperty("flowUnit")]
        public string FlowUnit { get; set; }

        [JsonProperty("neckSize")]
        public TerminalSizeInfo NeckSize { get; set; }

        [JsonProperty("faceSize")]
        public TerminalSizeInfo FaceSize { get; set; }
    }
}
