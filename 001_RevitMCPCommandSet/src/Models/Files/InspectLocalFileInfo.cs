/*
 * Request of inspect_local_file: the attached file's opaque id.
 */
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Models.Files
{
    /// <summary>
    /// Request of inspect_local_file.
    /// </summary>
    public class InspectLocalFileInfo
    {
        /// <summary>The f_… id the pane gave the attached file.</summary>
        public string FileRefId { get; set; }

        /// <summary>Reads the request; missing fields stay null.</summary>
        public static InspectLocalFileInfo From(JObject parameters)
        {
            return new InspectLocalFileInfo { FileRefId = parameters?.Value<string>("fileRefId") };
        }
    }
}
