/*
 * Requests one space on a level at XyzPoint, with optional name, number, upper limit level and
 * limit offset. The constructor leaves XyzPoint unset, so a missing point stays null.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Single-space placement request at <see cref="XyzPoint"/> on the given level.
    /// </summary>
    public class SpaceCreationInfo
    {
        public SpaceCreationInfo()
        {
        }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        [JsonProperty("xyzPoint")]
        public JZPoint XyzPoint { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A string, so values like "101A" or "007" pass through unchanged.
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("upperLimitLevelId")]
        public string UpperLimitLevelId { get; set; }

        /// <summary>
        /// Nullable, so no offset differs from an offset of 0.
        /// </summary>
        [JsonProperty("limitOffsetMm")]
        public double? LimitOffsetMm { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
