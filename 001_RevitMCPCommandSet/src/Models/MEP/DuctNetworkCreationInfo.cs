/*
 * Describes a whole duct network in one request: segments, fittings, air terminals and equipment
 * under one level, one vertical offset, one system type and one duct type, with each type given by
 * id or name. The outer payload owns a DuctNetworkInfo whose lists start empty, and only keys
 * present in the JSON fill them. Fittings and equipment connections point at segments through the
 * caller-chosen segment Id. Points are plain lists of doubles. Two JsonIgnore flags never come
 * from the request and start false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Batch payload for the duct network creation. Mirrors the per-element
    /// <see cref="DuctCreationInfo"/> shape but adds segments, fittings,
    /// terminals and equipment sharing a
    /// single level, a vertical z offset, and a system and duct type,
    /// governed by <see cref="Strict"/>.
    /// </summary>
    public class DuctNetworkCreationInfo
    {
        /// <summary>
        /// Strict is set here, not by an initializer, so a request without strict keeps true;
        /// Network is null only if the JSON sends network: null.
        /// </summary>
        public DuctNetworkCreationInfo() { Network = new DuctNetworkInfo(); Strict = true; }

        /// <summary>The network payload: list of segments + fittings tree.</summary>
        [JsonProperty("network")] public DuctNetworkInfo Network { get; set; }
        /// <summary>Optional explicit level id (overrides LevelName).</summary>
        [JsonProperty("levelId")] public string LevelId { get; set; }
        /// <summary>Reference level for the network, matched by name.</summary>
        [JsonProperty("levelName")] public string LevelName { get; set; }
        /// <summary>Vertical offset applied to every segment + fitting point,
        /// in mm.</summary>
        [JsonProperty("zOffsetMm")] public double ZOffsetMm { get; set; }
        /// <summary>Explicit duct type id (overrides DuctTypeName).</summary>
        [JsonProperty("ductTypeId")] public string DuctTypeId { get; set; }
        /// <summary>Duct type by family+type name (e.g. "Round Duct: Round").</summary>
        [JsonProperty("ductTypeName")] public string DuctTypeName { get; set; }
        /// <summary>Explicit system type id (overrides SystemTypeName).</summary>
        [JsonProperty("systemTypeId")] public string SystemTypeId { get; set; }
        /// <summary>System type by name.</summary>
        [JsonProperty("systemTypeName")] public string SystemTypeName { get; set; }
        /// <summary>
        /// SystemName and SystemLabel are optional strings that stay null when omitted; this type
        /// does not link them to the system type fields above.
        /// </summary>
        [JsonProperty("systemName")] public string SystemName { get; set; }
        [JsonProperty("systemLabel")] public string SystemLabel { get; set; }
        /// <summary>
        /// JsonIgnore means no request can set this flag and serialization never writes it; it
        /// stays false until code assigns it.
        /// </summary>
        [JsonIgnore] public bool RequireFittingProvenance { get; set; }
        /// <summary>Strict mode (default true).</summary>
        [JsonProperty("strict")] public bool Strict { get; set; }
        /// <summary>
        /// Like RequireFittingProvenance, this flag is never bound from JSON and starts false.
        /// </summary>
        [JsonIgnore] public bool JoinFailuresAreFixes { get; set; }
        /// <summary>If true, validates payload only without modifying the model.</summary>
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }

    public class DuctNetworkInfo
    {
        /// <summary>
        /// All four lists start empty, so a network that sends only segments still has non-null
        /// fittings, terminals and equipment; an explicit JSON null for a key does replace that
        /// list with null.
        /// </summary>
        public DuctNetworkInfo() { Segments = new List<DuctNetworkSegmentInfo>(); Fittings = new List<DuctNetworkFittingInfo>(); Terminals = new List<DuctNetworkTerminalInfo>(); Equipment = new List<DuctNetworkEquipmentInfo>(); }
        [JsonProperty("segments")] public List<DuctNetworkSegmentInfo> Segments { get; set; }
        [JsonProperty("fittings")] public List<DuctNetworkFittingInfo> Fittings { get; set; }
        /// <summary>Duct Air Terminals attached to duct-network branch ends.</summary>
        [JsonProperty("terminals")] public List<DuctNetworkTerminalInfo> Terminals { get; set; }
        /// <summary>Family-backed host equipment connected to duct segment connectors.</summary>
        [JsonProperty("equipment")] public List<DuctNetworkEquipmentInfo> Equipment { get; set; }
    }

    /// <summary>
    /// Places one equipment family instance at a plan point, with its own nullable z offset, a
    /// family type by id or name, rotation, mirroring and connector links. Unlike DuctNetworkInfo,
    /// this class creates no list, so an omitted connections key stays null.
    /// </summary>
    public class DuctNetworkEquipmentInfo
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("atXyMm")] public List<double> AtXyMm { get; set; }
        /// <summary>
        /// Nullable here, unlike the network-wide ZOffsetMm, so a value that is not sent stays
        /// null.
        /// </summary>
        [JsonProperty("zOffsetMm")] public double? ZOffsetMm { get; set; }
        [JsonProperty("familyTypeId")] public string FamilyTypeId { get; set; }
        [JsonProperty("familyTypeName")] public string FamilyTypeName { get; set; }
        [JsonProperty("rotationDeg")] public double? RotationDeg { get; set; }
        [JsonProperty("mirrored")] public bool? Mirrored { get; set; }
        [JsonProperty("connections")] public List<DuctNetworkEquipmentConnectionInfo> Connections { get; set; }
        [JsonProperty("mark")] public string Mark { get; set; }
        [JsonProperty("provenance")] public ProvenanceInfo Provenance { get; set; }
        [JsonProperty("labels")] public LabelsInfo Labels { get; set; }
    }

    /// <summary>
    /// Ties equipment to one connector of a segment through that segment's caller-side Id; for
    /// example, segmentId "S1" with connectorIndex 0 names the first connector of segment S1.
    /// </summary>
    public class DuctNetworkEquipmentConnectionInfo
    {
        /// <summary>
        /// This must match the Id of a segment in the same request's segments list for the link to
        /// name anything.
        /// </summary>
        [JsonProperty("segmentId")] public string SegmentId { get; set; }
        /// <summary>Zero-based connector index on that segment.</summary>
        [JsonProperty("connectorIndex")] public int? ConnectorIndex { get; set; }
    }

    /// <summary>
    /// A segment carries its own shape, sizes, duct type reference, mark, provenance and labels
    /// next to the network-wide settings; every optional field stays null when it is not sent.
    /// </summary>
    public class DuctNetworkSegmentInfo
    {
        /// <summary>Caller-side identifier referenced by fitting <c>segmentIds</c>.</summary>
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>
        /// Plan endpoints are plain lists of doubles, unlike the JZPoint used by DuctCreationInfo,
        /// and this type checks neither their length nor their values.
        /// </summary>
        [JsonProperty("fromXyMm")] public System.Collections.Generic.List<double> FromXyMm { get; set; }
        [JsonProperty("toXyMm")] public System.Collections.Generic.List<double> ToXyMm { get; set; }
        [JsonProperty("shape")] public string Shape { get; set; }
        /// <summary>
        /// The three sizes are nullable and independent, so a segment may send any combination of
        /// them, or none.
        /// </summary>
        [JsonProperty("diameterMm")] public double? DiameterMm { get; set; }
        [JsonProperty("widthMm")] public double? WidthMm { get; set; }
        [JsonProperty("heightMm")] public double? HeightMm { get; set; }
        [JsonProperty("ductTypeId")] public string DuctTypeId { get; set; }
        [JsonProperty("ductTypeName")] public string DuctTypeName { get; set; }
        [JsonProperty("mark")] public string Mark { get; set; }
        [JsonProperty("provenance")] public ProvenanceInfo Provenance { get; set; }
        [JsonProperty("labels")] public LabelsInfo Labels { get; set; }
        /// <summary>Optional per-segment start z.</summary>
        [JsonProperty("zStartMm")] public double? ZStartMm { get; set; }
        /// <summary>Optional per-segment end z. Same as
        /// <see cref="ZStartMm"/>.</summary>
        [JsonProperty("zEndMm")] public double? ZEndMm { get; set; }
    }
}
