/*
 * Carries the JSON request for placing one piece of equipment from a family type given by id
 * string or by name, at a point, on a level, with an optional Category string and rotation.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class EquipmentCreationInfo
    {
        public EquipmentCreationInfo()
        {
            // The insertion point defaults to (0, 0, 0) when xyzPoint is omitted.
            XyzPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("familyTypeId")]
        public string FamilyTypeId { get; set; }

        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("xyzPoint")]
        public JZPoint XyzPoint { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Nullable: null means no rotation was sent, distinct from 0 degrees.
        /// </summary>
        [JsonProperty("rotationDeg")]
        public double? RotationDeg { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
