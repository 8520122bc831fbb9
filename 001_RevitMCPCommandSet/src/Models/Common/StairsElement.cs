/*
 * Carries one stair request from JSON into the stair-creation code: a straight run from a start to
 * an end point in millimetres between a base and a top level, with its width and an optional
 * stair type. Any key left out keeps the default set on its property here.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Common
{
    public class StairsElement
    {
        /// <summary>Start of the run's centre line in millimetres (its Z is ignored).</summary>
        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        /// <summary>End of the run's centre line in millimetres (its Z is ignored).</summary>
        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>Run width in millimetres.</summary>
        [JsonProperty("width")]
        public double Width { get; set; } = 1000;

        /// <summary>
        /// The value -1 stays in place whenever typeId, baseLevelId or topLevelId is absent from
        /// the request: the first stair type, the lowest level and the next level above it.
        /// </summary>
        [JsonProperty("typeId")]
        public int TypeId { get; set; } = -1;

        [JsonProperty("baseLevelId")]
        public int BaseLevelId { get; set; } = -1;

        [JsonProperty("topLevelId")]
        public int TopLevelId { get; set; } = -1;
    }
}
