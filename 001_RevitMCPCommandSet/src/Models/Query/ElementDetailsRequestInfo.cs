/*
 * Holds the id list for an element details query; with no constructor work, an absent key leaves
 * ElementIds null.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class ElementDetailsRequestInfo
    {
        public ElementDetailsRequestInfo() { }
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; }
    }
}
