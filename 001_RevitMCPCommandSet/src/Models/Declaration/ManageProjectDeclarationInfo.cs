/*
 * Request of the project declaration handler: action, the declaration JSON and dry run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Models.Declaration
{
    /// <summary>
    /// Request of the project declaration handler.
    /// </summary>
    public class ManageProjectDeclarationInfo
    {
        [JsonProperty("action")] public string Action { get; set; }

        /// <summary>The declaration object to store.</summary>
        [JsonProperty("declaration")] public JToken Declaration { get; set; }

        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
