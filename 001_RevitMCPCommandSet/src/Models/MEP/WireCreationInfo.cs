/*
 * Describes one wire drawn in a view between two endpoints. Each endpoint is either an element
 * connector or a millimetre point, and the wire has optional intermediate vertices plus a wire
 * type and wiring style. VertexPointsMm and both endpoints are null when omitted.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Architecture-view hand-drawn electrical wire. Distinct from the existing ConduitInfo path,
    /// which creates electrical-system conduit. Useful for low-voltage, signal, comms, and
    /// control-room wiring in floor plans.
    /// </summary>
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

        /// <summary>"Arc" or "Chamfer". Null lets Revit choose the wire-type default.</summary>
        [JsonProperty("wiringType")]
        public string WiringType { get; set; }

        [JsonProperty("start")]
        public WireEndpointInfo Start { get; set; }

        [JsonProperty("end")]
        public WireEndpointInfo End { get; set; }

        /// <summary>
        /// Each array is one vertex in millimetres; array lengths are not checked here.
        /// </summary>
        [JsonProperty("vertexPointsMm")]
        public List<double[]> VertexPointsMm { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }

    /// <summary>
    /// ConnectorIndex is nullable here, unlike in PipeConnectToInfo, so an omitted index is null
    /// rather than 0.
    /// </summary>
    public class WireEndpointInfo
    {
        [JsonProperty("elementId")]
        public string ElementId { get; set; }

        [JsonProperty("connectorIndex")]
        public int? ConnectorIndex { get; set; }

        /// <summary>[X,Y,Z] in mm. Required only when ElementId is null.</summary>
        [JsonProperty("pointMm")]
        public double[] PointMm { get; set; }
    }
}
