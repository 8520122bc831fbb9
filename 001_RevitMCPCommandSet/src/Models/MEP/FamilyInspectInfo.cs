/*
 * Names one family type to inspect by id or name; IncludeTypeValues is nullable, so omitting it
 * differs from sending false.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class FamilyInspectInfo
    {
        [JsonProperty("familyTypeId")]
        public string FamilyTypeId { get; set; }

        [JsonProperty("familyTypeName")]
        public string FamilyTypeName { get; set; }

        [JsonProperty("includeTypeValues")]
        public bool? IncludeTypeValues { get; set; }
    }
}
