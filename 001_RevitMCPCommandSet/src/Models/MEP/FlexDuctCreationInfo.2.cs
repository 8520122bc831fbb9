/*
 * Carries the JSON request for one flex duct drawn through a list of points, with a Shape string,
 * optional sizes, flex duct type, system type and level by id string or by name, and optional
 * element ids to connect from and to.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class FlexDuctCreationInfo
    {
        public FlexDuctCreationInfo()
        {
            // Starts as an empty list, so an omitted points key gives an empty list rather than
            // null.
            Points = new List<JZPoint>();
        }

        /// <summary>
        /// How many points are needed is not checked in this class.
        /// </summary>
        [JsonProperty("points")]
        public List<JZPoint> Points { get; set; }

        [JsonProperty("shape")]
        public string Shape { get; set; }

        /// <summary>
        /// Each size field is nullable on its own, so a request may leave any of them unset.
        /// </summary>
        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        [JsonProperty("flexDuctTypeId")]
        public string FlexDuctTypeId { get; set; }

        [JsonProperty("flexDuctTypeName")]
        public string FlexDuctTypeName { get; set; }

        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Both connection ids are plain strings and stay null when omitted.
        /// </summary>
        [JsonProperty("connectFromElementId")]
        public string ConnectFromElementId { get; set; }

        [JsonProperty("connectToElementId")]
        public string ConnectToElementId { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
