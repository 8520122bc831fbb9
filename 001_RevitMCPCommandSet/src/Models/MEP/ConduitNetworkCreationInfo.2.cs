/*
 * Describes a whole conduit network in one request: a list of segments, each with its own string
 * Id and XY endpoints, and a list of fittings that point back to segments by those Id strings.
 * Request-wide settings (level, Z offset, conduit type, DryRun) sit on ConduitNetworkCreationInfo,
 * while each segment may carry its own diameter and start and end heights.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class ConduitNetworkCreationInfo
    {
        /// <summary>
        /// Network is never null after construction, even when the JSON has no network key.
        /// </summary>
        public ConduitNetworkCreationInfo()
        {
            Network = new ConduitNetworkInfo();
        }

        [JsonProperty("network")]
        public ConduitNetworkInfo Network { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Not nullable: an omitted zOffsetMm reads as 0.
        /// </summary>
        [JsonProperty("zOffsetMm")]
        public double ZOffsetMm { get; set; }

        [JsonProperty("conduitTypeId")]
        public string ConduitTypeId { get; set; }

        [JsonProperty("conduitTypeName")]
        public string ConduitTypeName { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }

    public class ConduitNetworkInfo
    {
        /// <summary>
        /// Both lists start empty, so a network without segments or fittings keys gives empty
        /// lists, not null.
        /// </summary>
        public ConduitNetworkInfo()
        {
            Segments = new List<ConduitNetworkSegmentInfo>();
            Fittings = new List<ConduitNetworkFittingInfo>();
        }

        [JsonProperty("segments")]
        public List<ConduitNetworkSegmentInfo> Segments { get; set; }

        [JsonProperty("fittings")]
        public List<ConduitNetworkFittingInfo> Fittings { get; set; }
    }

    public class ConduitNetworkSegmentInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Positions are plain double lists; nothing here checks how many values they hold.
        /// </summary>
        [JsonProperty("fromXyMm")]
        public List<double> FromXyMm { get; set; }

        [JsonProperty("toXyMm")]
        public List<double> ToXyMm { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        /// <summary>
        /// Per-segment heights stay null when omitted, unlike the request-wide ZOffsetMm.
        /// </summary>
        [JsonProperty("zStartMm")]
        public double? ZStartMm { get; set; }

        [JsonProperty("zEndMm")]
        public double? ZEndMm { get; set; }
    }

    public class ConduitNetworkFittingInfo
    {
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        /// <summary>
        /// Links a fitting to segments by matching these strings against
        /// ConduitNetworkSegmentInfo.Id values.
        /// </summary>
        [JsonProperty("segmentIds")]
        public List<string> SegmentIds { get; set; }
    }
}
