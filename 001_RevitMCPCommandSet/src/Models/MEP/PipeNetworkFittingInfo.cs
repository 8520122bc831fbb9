/*
 * A pipe network fitting: its point, its kind as a string, and the ids of the segments it joins.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeNetworkFittingInfo
    {
        [JsonProperty("atXyMm")]
        public List<double> AtXyMm { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("segmentIds")]
        public List<string> SegmentIds { get; set; }
    }
}
