/*
 * Describes a duct network in one request: segments with string Ids, XY endpoints and optional
 * shape, size and type, fittings that name the segments they join, and air terminals that may name
 * one segment to attach to. DuctNetworkCreationInfo holds settings for the whole request: level, Z
 * offset, duct type, system type, system name and DryRun. Fittings and terminals refer to segments
 * only through the Id strings, so those strings are the sole link between the three lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class DuctNetworkCreationInfo
    {
        public DuctNetworkCreationInfo()
        {
            // Network is never null after construction, even when the JSON has no network key.
            Network = new DuctNetworkInfo();
        }

        [JsonProperty("network")]
        public DuctNetworkInfo Network { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Not nullable: an omitted zOffsetMm reads as 0.
        /// </summary>
        [JsonProperty("zOffsetMm")]
        public double ZOffsetMm { get; set; }

        [JsonProperty("ductTypeId")]
        public string DuctTypeId { get; set; }

        [JsonProperty("ductTypeName")]
        public string DuctTypeName { get; set; }

        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        /// <summary>
        /// SystemName is a plain string separate from SystemTypeId and SystemTypeName.
        /// </summary>
        [JsonProperty("systemName")]
        public string SystemName { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }

    public class DuctNetworkInfo
    {
        public DuctNetworkInfo()
        {
            // All three lists start empty, so any omitted list key gives an empty list instead of
            // null.
            Segments = new List<DuctNetworkSegmentInfo>();
            Fittings = new List<DuctNetworkFittingInfo>();
            Terminals = new List<DuctNetworkTerminalInfo>();
        }

        [JsonProperty("segments")]
        public List<DuctNetworkSegmentInfo> Segments { get; set; }

        [JsonProperty("fittings")]
        public List<DuctNetworkFittingInfo> Fittings { get; set; }

        [JsonProperty("terminals")]
        public List<DuctNetworkTerminalInfo> Terminals { get; set; }
    }

    public class DuctNetworkSegmentInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Positions are plain double lists; their length is not checked here.
        /// </summary>
        [JsonProperty("fromXyMm")]
        public List<double> FromXyMm { get; set; }

        [JsonProperty("toXyMm")]
        public List<double> ToXyMm { get; set; }

        [JsonProperty("shape")]
        public string Shape { get; set; }

        /// <summary>
        /// The three size fields are each nullable, so any of them can be left unset whatever Shape
        /// says.
        /// </summary>
        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        /// <summary>
        /// Segment-level duct type fields sit beside the request-level DuctTypeId and DuctTypeName
        /// and stay null when a segment omits them.
        /// </summary>
        [JsonProperty("ductTypeId")]
        public string DuctTypeId { get; set; }

        [JsonProperty("ductTypeName")]
        public string DuctTypeName { get; set; }
    }

    public class DuctNetworkFittingInfo
    {
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        /// <summary>
        /// Names the joined segments by matching DuctNetworkSegmentInfo.Id strings.
        /// </summary>
        [JsonProperty("segmentIds")]
        public List<string> SegmentIds { get; set; }
    }

    public class DuctNetworkTerminalInfo
    {
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        /// <summary>
        /// Refers to one segment by its Id string; null when the terminal names none.
        /// </summary>
        [JsonProperty("connectToSegmentId")]
        public string ConnectToSegmentId { get; set; }

        /// <summary>
        /// Nullable: an omitted flowCfm stays null, distinct from 0.
        /// </summary>
        [JsonProperty("flowCfm")]
        public double? FlowCfm { get; set; }

        /// <summary>
        /// Nullable per-terminal offset, separate from the request-wide non-nullable ZOffsetMm.
        /// </summary>
        [JsonProperty("zOffsetMm")]
        public double? ZOffsetMm { get; set; }
    }
}
