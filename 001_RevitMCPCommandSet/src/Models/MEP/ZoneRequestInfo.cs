/*
 * Carries one manage_zone request: Action picks create, add_spaces or list; Name, LevelId and
 * PhaseName describe a new zone; ZoneId names the zone spaces are added to; SpaceIds lists the
 * spaces. SpaceIds starts empty, so an absent key yields no spaces rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>Typed zone request (create / add_spaces / list).</summary>
    public class ZoneRequestInfo
    {
        public ZoneRequestInfo() { SpaceIds = new List<string>(); }

        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("levelId")] public string LevelId { get; set; }
        [JsonProperty("phaseName")] public string PhaseName { get; set; }
        [JsonProperty("spaceIds")] public List<string> SpaceIds { get; set; }
        [JsonProperty("zoneId")] public string ZoneId { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
