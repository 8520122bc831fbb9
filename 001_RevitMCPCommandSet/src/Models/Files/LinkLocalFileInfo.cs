/*
 * Request of link_local_file: the attached file's id, link or import, placement, and the optional
 * view or level for a CAD file.
 */
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Models.Files
{
    /// <summary>
    /// Request of link_local_file.
    /// </summary>
    public class LinkLocalFileInfo
    {
        /// <summary>The f_… id the pane gave the attached file.</summary>
        public string FileRefId { get; set; }

        /// <summary>"link" (default) or "import".</summary>
        public string Mode { get; set; }

        /// <summary>"origin" (default), "center" or "shared".</summary>
        public string Placement { get; set; }

        /// <summary>Optional view id for a CAD file (current view only).</summary>
        public string ViewId { get; set; }

        /// <summary>Optional level id for a CAD file.</summary>
        public string LevelId { get; set; }

        /// <summary>True to report the plan without changing the model.</summary>
        public bool DryRun { get; set; }

        /// <summary>Reads the request; ids may come as numbers or strings.</summary>
        public static LinkLocalFileInfo From(JObject parameters)
        {
            return new LinkLocalFileInfo
            {
                FileRefId = parameters?.Value<string>("fileRefId"),
                Mode = parameters?.Value<string>("mode"),
                Placement = parameters?.Value<string>("placement"),
                ViewId = parameters?["viewId"]?.ToString(),
                LevelId = parameters?["levelId"]?.ToString(),
                DryRun = parameters?.Value<bool?>("dryRun") ?? false
            };
        }
    }
}
