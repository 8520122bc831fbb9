/*
 * Describes a batch of conduit segments and fittings that share one level, one conduit type and
 * one vertical offset. The outer payload owns a network with two lists that start empty. Fittings
 * link segments through the caller-chosen segment Id, and points are plain lists of doubles. The
 * optional zStartMm and zEndMm give a segment its own heights.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Batch payload for the conduit network creation. Mirrors
    /// <see cref="DuctNetworkCreationInfo"/> but is intentionally
    /// independent: segments and fittings sharing a
    /// single level, a vertical z offset and a conduit type, with optional
    /// per-segment start/end z.
    /// </summary>
    public class ConduitNetworkCreationInfo
    {
        /// <summary>
        /// Strict gets true here, so only an explicit strict key turns it off; Network exists
        /// unless the JSON sends network: null.
        /// </summary>
        public ConduitNetworkCreationInfo() { Network = new ConduitNetworkInfo(); Strict = true; }

        [JsonProperty("network")] public ConduitNetworkInfo Network { get; set; }
        [JsonProperty("levelId")] public string LevelId { get; set; }
        [JsonProperty("levelName")] public string LevelName { get; set; }
        /// <summary>
        /// A plain double, so an absent zOffsetMm and an explicit 0 look the same.
        /// </summary>
        [JsonProperty("zOffsetMm")] public double ZOffsetMm { get; set; }
        [JsonProperty("conduitTypeId")] public string ConduitTypeId { get; set; }
        [JsonProperty("conduitTypeName")] public string ConduitTypeName { get; set; }
        [JsonProperty("strict")] public bool Strict { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }

    public class ConduitNetworkInfo
    {
        /// <summary>
        /// Empty lists mean a request with no fittings key still yields a usable, empty Fittings
        /// list.
        /// </summary>
        public ConduitNetworkInfo() { Segments = new List<ConduitNetworkSegmentInfo>(); Fittings = new List<ConduitNetworkFittingInfo>(); }
        [JsonProperty("segments")] public List<ConduitNetworkSegmentInfo> Segments { get; set; }
        [JsonProperty("fittings")] public List<ConduitNetworkFittingInfo> Fittings { get; set; }
    }

    public class ConduitNetworkSegmentInfo
    {
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>
        /// Plan points are bare arrays of doubles, so their length is whatever the request sent.
        /// </summary>
        [JsonProperty("fromXyMm")] public System.Collections.Generic.List<double> FromXyMm { get; set; }
        [JsonProperty("toXyMm")] public System.Collections.Generic.List<double> ToXyMm { get; set; }
        [JsonProperty("diameterMm")] public double? DiameterMm { get; set; }
        [JsonProperty("mark")] public string Mark { get; set; }
        [JsonProperty("provenance")] public ProvenanceInfo Provenance { get; set; }
        [JsonProperty("zStartMm")] public double? ZStartMm { get; set; }
        [JsonProperty("zEndMm")] public double? ZEndMm { get; set; }
    }

    public class ConduitNetworkFittingInfo
    {
        /// <summary>
        /// The fitting is located by its own point and tied to segments by their Id strings, not by
        /// position in the list.
        /// </summary>
        [JsonProperty("atXyMm")] public System.Collections.Generic.List<double> AtXyMm { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("segmentIds")] public System.Collections.Generic.List<string> SegmentIds { get; set; }
    }
}
