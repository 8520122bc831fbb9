/*
 * Carries the JSON request for one straight pipe between two points, with an optional diameter and
 * slope, system type, pipe type and level by id string or by name, a SystemClassification string,
 * and an optional connector to join to.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeCreationInfo
    {
        /// <summary>
        /// Omitted endpoints default to points at (0, 0, 0) rather than null.
        /// </summary>
        public PipeCreationInfo()
        {
            StartPoint = new JZPoint(0, 0, 0);
            EndPoint = new JZPoint(0, 0, 0);
        }

        [JsonProperty("startPoint")]
        public JZPoint StartPoint { get; set; }

        [JsonProperty("endPoint")]
        public JZPoint EndPoint { get; set; }

        [JsonProperty("diameterMm")]
        public double? DiameterMm { get; set; }

        [JsonProperty("systemTypeId")]
        public string SystemTypeId { get; set; }

        [JsonProperty("systemTypeName")]
        public string SystemTypeName { get; set; }

        [JsonProperty("pipeTypeId")]
        public string PipeTypeId { get; set; }

        [JsonProperty("pipeTypeName")]
        public string PipeTypeName { get; set; }

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("levelName")]
        public string LevelName { get; set; }

        /// <summary>
        /// Nullable: null means no slope was given, distinct from an explicit 0.
        /// </summary>
        [JsonProperty("slopeMmPerM")]
        public double? SlopeMmPerM { get; set; }

        [JsonProperty("systemClassification")]
        public string SystemClassification { get; set; }

        /// <summary>
        /// Stays null unless connectTo is present, since no constructor creates it.
        /// </summary>
        [JsonProperty("connectTo")]
        public PipeConnectToInfo ConnectTo { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }

    /// <summary>
    /// Points at one connector on an existing element by element id string and connector index.
    /// </summary>
    public class PipeConnectToInfo
    {
        [JsonProperty("elementId")]
        public string ElementId { get; set; }

        /// <summary>
        /// Not nullable: an omitted connectorIndex reads as 0, the same as an explicit 0.
        /// </summary>
        [JsonProperty("connectorIndex")]
        public int ConnectorIndex { get; set; }
    }
}
