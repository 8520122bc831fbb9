/*
 * One straight pipe segment: a string Id for fittings to refer to, millimetre endpoint lists, a
 * diameter, and optional per-end heights ZStartMm and ZEndMm. Null heights are distinct from
 * heights of 0.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeNetworkSegmentInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("fromXyMm")]
        public List<double> FromXyMm { get; set; }

        [JsonProperty("toXyMm")]
        public List<double> ToXyMm { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        [JsonProperty("zStartMm")]
        public double? ZStartMm { get; set; }

        [JsonProperty("zEndMm")]
        public double? ZEndMm { get; set; }
    }
}
