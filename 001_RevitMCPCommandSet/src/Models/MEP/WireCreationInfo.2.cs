using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class WireCreationInfo
    {
        [JsonProperty("viewId")]
        public string ViewId { get; set; }

        [JsonProperty("viewName")]
        public string ViewName { get; set; }

        [JsonProperty("wireTypeId")]
        public string WireTypeId { get; set; }

        [JsonProperty("wireTypeName")]
        public string WireTypeName { get; set; }

        /// <summary>
        /// Revit WiringType enum name.
        /// </summary>
        [JsonProperty("wiringType")]
        public string WiringType { get; set; }

        /// <summary>Start endpoint.</summary>
        [JsonProperty("start")]
        public WireEndpointInfo Start { get; set; }

        /// <summary>End endpoint.</summary>
        [JsonProperty("end")]
        public WireEndpointInfo End { get; set; }

        /// <summary>Optional intermediate vertices in mm.</summary>
        [JsonProperty("vertexPointsMm")]
        public List<double[]> VertexPointsMm { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }

    /// <summary>
    /// Describes one end of a wire — either a connector on an existing element
    /// or an open point in mm.
    /// </summary>
    public class WireEndpointInfo
    {
        /// <summary>Revit ElementId of the element owning the connector.</summary>
        [JsonProperty("elementId")]
        public string ElementId { get; set; }

        /// <summary>Index of the connector on the element.</summary>
        [JsonProperty("connectorIndex")]
        public int? ConnectorIndex { get; set; }

        /// <summary>Open endpoint [x,y,z] in mm.</summary>
        [JsonProperty("pointMm")]
        public double[] PointMm { get; set; }
    }
}
