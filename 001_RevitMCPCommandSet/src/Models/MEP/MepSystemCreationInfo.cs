/*
 * Gathers already-created element ids into one named MEP system. Domain and SystemType are free
 * strings, and the request adds an optional base equipment id and networks to merge. Electrical
 * fields carry a panel id, a breaker rating and a circuit number from the schedule. ElementIds
 * starts as an empty list, while Strict defaults to true and DryRun to false when their keys are
 * absent. PanelId has no JsonProperty attribute, so it binds by property name, which Newtonsoft
 * matches case-insensitively.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Create a Revit native assigned MEP system from already-created elements.
    /// HVAC uses MechanicalSystem.Create. Electrical panel creation is intentionally
    /// rejected until the ElectricalSystemType/panel binding path is probed.
    /// </summary>
    public class MepSystemCreationInfo
    {
        public MepSystemCreationInfo()
        {
            // When ids are present, Newtonsoft adds them to this existing list.
            this.ElementIds = new List<string>();
        }

        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("systemType")]
        public string SystemType { get; set; }

        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;

        /// <summary>
        /// Name, SystemLabel and SystemNamePreferred are separate strings, and none falls back to
        /// another in this model.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("systemLabel")]
        public string SystemLabel { get; set; }

        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; }

        /// <summary>
        /// A single id string, kept apart from ElementIds.
        /// </summary>
        [JsonProperty("baseEquipmentId")]
        public string BaseEquipmentId { get; set; }

        /// <summary>
        /// Not initialized, so it is null when omitted, unlike ElementIds.
        /// </summary>
        [JsonProperty("mergeNetworks")]
        public List<string> MergeNetworks { get; set; }

        /// <summary>
        /// Preferred Revit Systems Browser name from the IR system topology. Applied after
        /// creation/assignment so downstream chilled-water consumers do not depend on the
        /// generic Boiler -> Boiler # - ... serviced-panel fallback.
        /// </summary>
        [JsonProperty("systemNamePreferred")]
        public string SystemNamePreferred { get; set; }

        /// <summary>
        /// Explicit panel ElementId. Required for electrical save-status writes once the
        /// Electrical API binding is proven; ignored by the current safe failure path.
        /// </summary>
        public string PanelId { get; set; }

        /// <summary>
        /// Electrical breaker/circuit rating in Amps, taken from the schedule recap "Rating (A)"
        /// column when it has a drawn value for this row (e.g. '30A'). Null/0 = do not write.
        /// </summary>
        [JsonProperty("circuitRatingA")]
        public double? CircuitRatingA { get; set; }

        /// <summary>
        /// Panelboard circuit-table breaker number for this electrical branch. Promoted panels have
        /// no real ElectricalSystem until native connectors are proven, so the visual-proof board
        /// marker must retain this number to preserve panel schedule semantics.
        /// </summary>
        [JsonProperty("circuitNumber")]
        public string CircuitNumber { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }
    }
}
