/*
 * Wraps a pipe network of segments and fittings with settings shared across the request: level, z
 * offset, pipe and system types by id or name, system classification, and dry-run and strict
 * flags. The constructors build Network and both of its lists, so a request can omit any of them
 * without leaving null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeNetworkCreationInfo
    {
        public PipeNetworkCreationInfo()
        {
            this.Network = new PipeNetworkInfo();
        }

        [JsonProperty("network")]
        public PipeNetworkInfo Network { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// A plain double, so a missing key gives 0 rather than null, unlike the nullable heights
        /// on each segment.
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

        /// <summary>
        /// Defaults to true when the key is missing.
        /// </summary>
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;
    }

    /// <summary>
    /// Fittings refer to entries in Segments by their string Id.
    /// </summary>
    public class PipeNetworkInfo
    {
        public PipeNetworkInfo()
        {
            this.Segments = new List<PipeNetworkSegmentInfo>();
            this.Fittings = new List<PipeNetworkFittingInfo>();
        }

        [JsonProperty("segments")]
        public List<PipeNetworkSegmentInfo> Segments { get; set; }

        [JsonProperty("fittings")]
        public List<PipeNetworkFittingInfo> Fittings { get; set; }
    }
}
