/*
 * Describes a pipe network in one request: segments with string Ids, XY endpoints, optional
 * diameter and start and end heights, and fittings that name the segments they join by those Ids.
 * PipeNetworkCreationInfo holds settings for the whole request: level, Z offset, pipe type, system
 * type, SystemClassification and DryRun. The Id strings are the only link between fittings and
 * segments.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeNetworkCreationInfo
    {
        public PipeNetworkCreationInfo()
        {
            // Network is never null after construction, even when the network key is absent.
            Network = new PipeNetworkInfo();
        }

        [JsonProperty("network")]
        public PipeNetworkInfo Network { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Not nullable: an omitted zOffsetMm reads as 0.
        /// </summary>
        [JsonProperty("zOffsetMm")]
        public double ZOffsetMm { get; set; }

        [JsonProperty("pipeTypeId")]
        public string PipeTypeId { get; set; }

        [JsonProperty("pipeTypeName")]
        public string PipeTypeName { get; set; }

        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        [JsonProperty("systemClassification")]
        public string SystemClassification { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }

    public class PipeNetworkInfo
    {
        public PipeNetworkInfo()
        {
            // Both lists start empty, so omitted keys give empty lists rather than null.
            Segments = new List<PipeNetworkSegmentInfo>();
            Fittings = new List<PipeNetworkFittingInfo>();
        }

        [JsonProperty("segments")]
        public List<PipeNetworkSegmentInfo> Segments { get; set; }

        [JsonProperty("fittings")]
        public List<PipeNetworkFittingInfo> Fittings { get; set; }
    }

    public class PipeNetworkSegmentInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Positions are plain double lists whose length is not checked here.
        /// </summary>
        [JsonProperty("fromXyMm")]
        public List<double> FromXyMm { get; set; }

        [JsonProperty("toXyMm")]
        public List<double> ToXyMm { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        /// <summary>
        /// Start and end heights are nullable per segment, unlike the request-wide ZOffsetMm.
        /// </summary>
        [JsonProperty("zStartMm")]
        public double? ZStartMm { get; set; }

        [JsonProperty("zEndMm")]
        public double? ZEndMm { get; set; }
    }

    public class PipeNetworkFittingInfo
    {
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        /// <summary>
        /// Names joined segments by matching PipeNetworkSegmentInfo.Id strings.
        /// </summary>
        [JsonProperty("segmentIds")]
        public List<string> SegmentIds { get; set; }
    }
}
