/*
 * Carries one action on a linked model, which is picked by id or by name; DryRun is a plain bool,
 * so a request without it reads as false.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using Newtonsoft.Json;
    using RevitMCPCommandSet.Models.Common;

    public class ManageLinksRequestInfo
    {
        public ManageLinksRequestInfo() { }
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("linkId")] public string LinkId { get; set; }
        [JsonProperty("linkName")] public string LinkName { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
