/*
 * Carries the JSON request for placing one cable tray run between two points, read through
 * Newtonsoft.Json with the camelCase keys set by each JsonProperty attribute. The tray type and
 * the level can each be named by id string or by name, and DryRun travels with the request.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class CableTrayCreationInfo
    {
        /// <summary>
        /// Both endpoints start at the origin, so a request that omits startPoint or endPoint gets
        /// a point at (0, 0, 0) rather than null.
        /// </summary>
        public CableTrayCreationInfo()
        {
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// Nullable, so an omitted width stays null and is kept apart from an explicit 0.
        /// </summary>
        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        [JsonProperty("trayTypeId")]
        public string TrayTypeId { get; set; }

        [JsonProperty("trayTypeName")]
        public string TrayTypeName { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
