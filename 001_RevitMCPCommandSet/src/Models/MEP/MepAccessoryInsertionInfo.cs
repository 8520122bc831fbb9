/*
 * Requests one accessory on an existing duct. The host duct is given by element id, and the spot
 * by StationMm along that duct's curve or by an [X,Y,Z] point. Placement names how the accessory
 * attaches, and OtherDuctId pairs only with the branch-point placement. The family type comes by
 * id or name, with Mark, Provenance and Labels as metadata. Strict defaults to true and DryRun to
 * false when their keys are missing.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Single MEP accessory placement request. Phase 1 supports duct accessories hosted on a duct.
    /// </summary>
    public class MepAccessoryInsertionInfo
    {
        /// <summary>HVAC or Electrical.</summary>
        [JsonProperty("domain")]
        public string Domain { get; set; }

        /// <summary>Host duct ElementId. Required for duct accessories.</summary>
        [JsonProperty("hostDuctId")]
        public string HostDuctId { get; set; }

        /// <summary>Host-local station along the hostDuct curve in mm.</summary>
        [JsonProperty("stationMm")]
        public double? StationMm { get; set; }

        /// <summary>on_duct, tap_on_duct, collar_at_branch_point, or at_end.</summary>
        [JsonProperty("placement")]
        public string Placement { get; set; }

        /// <summary>Other duct for collar_at_branch_point validation.</summary>
        [JsonProperty("otherDuctId")]
        public string OtherDuctId { get; set; }

        /// <summary>[X,Y,Z] in host-local mm, used to auto-select the nearest OneSide tap insertion point and preserve the projected spec position.</summary>
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        /// <summary>
        /// Id and name are alternatives, and this model requires neither.
        /// </summary>
        [JsonProperty("familyTypeId")]
        public string FamilyTypeId { get; set; }

        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        /// <summary>Generic human labels (e.g. system name / service), distinct from Revit parameters.</summary>
        [JsonProperty("labels")]
        public LabelsInfo Labels { get; set; }

        /// <summary>
        /// A missing dryRun key reads as false.
        /// </summary>
        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        /// <summary>Legacy direct runs stay lenient; the rebuild profile sets strict so a relocated accessory is a hard failure.</summary>
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;
    }
}
