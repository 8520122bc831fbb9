/*
 * Describes one family instance placement: the type by id or name plus a category, a JZPoint
 * location and a level by id or name, rotation and mirroring, and metadata. The constructor sets
 * XyzPoint to the origin, so a request without xyzPoint places at (0, 0, 0) instead of holding
 * null. NestedMarkInfo children carry their own type name, point, mark and provenance. Strict
 * defaults to true whenever its key is missing.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Single-family MEP equipment placement request.
    /// </summary>
    public class EquipmentCreationInfo
    {
        /// <summary>
        /// XyzPoint becomes null only if the JSON sends an explicit null.
        /// </summary>
        public EquipmentCreationInfo()
        {
            this.XyzPoint = new JZPoint(0, 0, 0);
        }

        /// <summary>
        /// Id and name are both optional strings, and neither is required by this model.
        /// </summary>
        [JsonProperty("familyTypeId")]
        public string FamilyTypeId { get; set; }

        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("xyzPoint")]
        public JZPoint XyzPoint { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Nullable, so an absent rotation is distinguishable from 0 degrees.
        /// </summary>
        [JsonProperty("rotationDeg")]
        public double? RotationDeg { get; set; }

        [JsonProperty("mirrored")]
        public bool? Mirrored { get; set; }

        /// <summary>
        /// Plain bool: a missing dryRun key reads as false, so placement is real unless requested
        /// otherwise.
        /// </summary>
        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        /// <summary>Generic human labels (e.g. system name / service), distinct from Revit parameters.</summary>
        [JsonProperty("labels")]
        public LabelsInfo Labels { get; set; }

        /// <summary>
        /// Nested component marks placed in the same Revit transaction after the parent placement.
        /// Used for IR components that should be real child instances instead of independent board tags.
        /// </summary>
        [JsonProperty("nestedMarks")]
        public List<NestedMarkInfo> NestedMarks { get; set; }

        /// <summary>
        /// When true a place that lands off the requested level/location leaves a reported warning rather
        /// than failing the run. Legacy direct-export runs keep this false so they behave as before; the
        /// visual-proof rebuild profile sets it so a relocated symbol is a diff fact, not a hidden success.
        /// </summary>
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;
    }

    /// <summary>
    /// Nested annotation or detail component mark placed with its parent IR component.
    /// </summary>
    public class NestedMarkInfo
    {
        /// <summary>
        /// The child mark's family type is chosen by name only; this shape has no id field.
        /// </summary>
        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        /// <summary>
        /// Position as a list of millimetre coordinates whose length is not checked here.
        /// </summary>
        [JsonProperty("atMm")]
        public List<double> AtMm { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }
    }
}
