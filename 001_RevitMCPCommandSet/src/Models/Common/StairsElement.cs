/*
 * Carries one stair request from JSON into the stairs-creation code, like WindowElement: a straight
 * run from start to end point (mm) between two levels; a key left out of the JSON keeps the default
 * set on its property here.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Common
{
    public class StairsElement
    {
        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// Run width in millimetres; -1 keeps the stair type's width.
        /// </summary>
        [JsonProperty("width")]
        public double Width { get; set; } = -1;

        [JsonProperty("typeId")]
        public int TypeId { get; set; } = -1;

        [JsonProperty("baseLevelId")]
        public int BaseLevelId { get; set; } = -1;

        [JsonProperty("topLevelId")]
        public int TopLevelId { get; set; } = -1;
    }
}
