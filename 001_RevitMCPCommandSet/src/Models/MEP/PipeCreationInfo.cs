/*
 * Requests one straight pipe from StartPoint to EndPoint, sized by DiameterMm. Pipe type, system
 * type and level are chosen by id or name, with an optional system classification and connector to
 * join. Both points default to the origin, so a missing one is left at (0, 0, 0) rather than null.
 * SlopeMmPerM works as the stated ratio times 1000, so a slope of 0.01 gives 10 mm/m.
 */
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;

namespace RevitMCPCommandSet.Models.MEP
{
    public class PipeCreationInfo
    {
        public PipeCreationInfo()
        {
            this.StartPoint = new JZPoint(0, 0, 0);
            this.EndPoint = new JZPoint(0, 0, 0);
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
        /// Target slope within the pipe-segment run, mm per metre, matching Revit's
        /// Slope parameter convention (ft per ft-of-network-length * 1000 = mm/m). Used
        /// by drainage mains; null/0 = flat run.
        /// </summary>
        [JsonProperty("slopeMmPerM")]
        public double? SlopeMmPerM { get; set; }

        [JsonProperty("systemClassification")]
        public string SystemClassification { get; set; }

        [JsonProperty("connectTo")]
        public PipeConnectToInfo ConnectTo { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }

        [JsonProperty("mark")]
        public string Mark { get; set; }

        [JsonProperty("provenance")]
        public ProvenanceInfo Provenance { get; set; }

        /// <summary>
        /// Defaults to true when the key is missing.
        /// </summary>
        [JsonProperty("strict")]
        public bool Strict { get; set; } = true;
    }

    /// <summary>
    /// A connector on another element; ConnectorIndex is a plain int, so an omitted index reads as
    /// 0.
    /// </summary>
    public class PipeConnectToInfo
    {
        [JsonProperty("elementId")]
        public string ElementId { get; set; }

        [JsonProperty("connectorIndex")]
        public int ConnectorIndex { get; set; }
    }
}
