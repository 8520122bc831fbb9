/*
 * Carries a request to create one space on a level at a point, with optional name, number, upper
 * limit level id and limit offset.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class SpaceCreationInfo
    {
        /// <summary>
        /// Unlike EquipmentCreationInfo, this constructor sets no default point, so XyzPoint is
        /// null when xyzPoint is absent.
        /// </summary>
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

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("upperLimitLevelId")]
        public string UpperLimitLevelId { get; set; }

        /// <summary>
        /// Nullable: null means no offset was sent, distinct from 0.
        /// </summary>
        [JsonProperty("limitOffsetMm")]
        public double? LimitOffsetMm { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
