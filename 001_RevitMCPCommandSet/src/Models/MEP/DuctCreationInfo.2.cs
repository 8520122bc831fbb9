/*
 * Carries the JSON request for one straight duct between two points, with a Shape string, optional
 * size values, and the system type, duct type and level each given by id string or by name.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class DuctCreationInfo
    {
        /// <summary>
        /// Omitted endpoints default to points at (0, 0, 0) rather than null.
        /// </summary>
        public DuctCreationInfo()
        {
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        /// <summary>
        /// Shape is a free string, and DiameterMm, WidthMm and HeightMm are each nullable on their
        /// own; nothing in this class checks that the sizes given fit the shape.
        /// </summary>
        [JsonProperty("shape")]
        public string Shape { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("widthMm")]
        public double? WidthMm { get; set; }

        [JsonProperty("heightMm")]
        public double? HeightMm { get; set; }

        /// <summary>
        /// System type and duct type are separate pairs of id and name fields, each left null when
        /// omitted.
        /// </summary>
        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        [JsonProperty("ductTypeId")]
        public string DuctTypeId { get; set; }

        [JsonProperty("ductTypeName")]
        public string DuctTypeName { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
