/*
 * Request of read_cad_layers: the id of the linked or imported CAD instance.
 */
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Models.Files
{
    /// <summary>
    /// Request of read_cad_layers.
    /// </summary>
    public class ReadCadLayersInfo
    {
        /// <summary>Id of the CAD link or import instance, as text.</summary>
        public string ElementId { get; set; }

        /// <summary>Reads the request; the id may come as a number or a string.</summary>
        public static ReadCadLayersInfo From(JObject parameters)
        {
            return new ReadCadLayersInfo { ElementId = parameters?["elementId"]?.ToString() };
        }
    }
}
