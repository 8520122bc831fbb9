/*
 * Holds the single include filter for the project context query; nothing sets Include in the
 * constructor, so a request without the key leaves it null.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Optional include list for the project context query.
    /// Omit or pass an empty list/null to include every section.
    /// Valid values: "project", "levels", "grids", "scope".
    /// </summary>
    public class ProjectContextRequestInfo
    {
        public ProjectContextRequestInfo() { }
        [JsonProperty("include")]
        public List<string> Include { get; set; }
    }
}
