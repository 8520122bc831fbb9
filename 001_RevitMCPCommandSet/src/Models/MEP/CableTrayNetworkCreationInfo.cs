/*
 * Describes a batch of cable tray segments and fittings that share one level, one tray type and
 * one vertical offset. The top-level payload owns a network that holds two lists. Fittings refer
 * to segments through the caller-chosen Id strings in segmentIds. Unlike the single-segment
 * payload, points here are plain lists of doubles rather than JZPoint objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Batch payload for the cable tray network creation. Mirrors
    /// <see cref="DuctNetworkCreationInfo"/> but is intentionally
    /// independent: segments and fittings sharing a
    /// single level, a vertical z offset and a tray type, with optional
    /// per-segment start/end z.
    /// </summary>
    public class CableTrayNetworkCreationInfo
    {
        /// <summary>
        /// Strict is set in the constructor instead of by an initializer, so it stays true unless
        /// the JSON sends strict; Network is null only if the JSON sends network: null.
        /// </summary>
        public CableTrayNetworkCreationInfo() { Network = new CableTrayNetworkInfo(); Strict = true; }

        [JsonProperty("network")] public CableTrayNetworkInfo Network { get; set; }
        [JsonProperty("levelId")] public string LevelId { get; set; }
        [JsonProperty("levelName")] public string LevelName { get; set; }
        /// <summary>
        /// ZOffsetMm is not nullable, so an omitted key reads as 0 and cannot be told apart from an
        /// explicit 0.
        /// </summary>
        [JsonProperty("zOffsetMm")] public double ZOffsetMm { get; set; }
        [JsonProperty("trayTypeId")] public string TrayTypeId { get; set; }
        [JsonProperty("trayTypeName")] public string TrayTypeName { get; set; }
        [JsonProperty("strict")] public bool Strict { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }

    public class CableTrayNetworkInfo
    {
        /// <summary>
        /// Both lists start empty, so a network that sends only segments still has a non-null
        /// Fittings list.
        /// </summary>
        public CableTrayNetworkInfo() { Segments = new List<CableTrayNetworkSegmentInfo>(); Fittings = new List<CableTrayNetworkFittingInfo>(); }
        [JsonProperty("segments")] public List<CableTrayNetworkSegmentInfo> Segments { get; set; }
        [JsonProperty("fittings")] public List<CableTrayNetworkFittingInfo> Fittings { get; set; }
    }

    public class CableTrayNetworkSegmentInfo
    {
        [JsonProperty("id")] public string Id { get; set; }
        /// <summary>
        /// Points arrive as bare JSON arrays, so each list holds however many numbers the request
        /// sent.
        /// </summary>
        [JsonProperty("fromXyMm")] public System.Collections.Generic.List<double> FromXyMm { get; set; }
        [JsonProperty("toXyMm")] public System.Collections.Generic.List<double> ToXyMm { get; set; }
        [JsonProperty("widthMm")] public double? WidthMm { get; set; }
        [JsonProperty("heightMm")] public double? HeightMm { get; set; }
        [JsonProperty("mark")] public string Mark { get; set; }
        [JsonProperty("provenance")] public ProvenanceInfo Provenance { get; set; }
        /// <summary>
        /// The start and end heights are nullable per segment, so a segment can leave either or
        /// both unset.
        /// </summary>
        [JsonProperty("zStartMm")] public double? ZStartMm { get; set; }
        [JsonProperty("zEndMm")] public double? ZEndMm { get; set; }
    }

    public class CableTrayNetworkFittingInfo
    {
        [JsonProperty("atXyMm")] public System.Collections.Generic.List<double> AtXyMm { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        /// <summary>
        /// Each entry names segments by their Id, so a fitting can only refer to segments listed in
        /// the same request.
        /// </summary>
        [JsonProperty("segmentIds")] public System.Collections.Generic.List<string> SegmentIds { get; set; }
    }
}
