/*
 * Holds the two optional settings of a model health query; both are nullable, so a key the request
 * leaves out stays null instead of becoming zero or false.
 */
namespace RevitMCPCommandSet.Models.Query
{
    using Newtonsoft.Json;

    public class ModelHealthRequestInfo
    {
        public ModelHealthRequestInfo() { }
        // Cap on returned warnings. Null/unset => no cap.
        [JsonProperty("maxWarnings")] public int? MaxWarnings { get; set; }
        // When true, populate arrays of failing element ids alongside the
        // per-element failure counts.
        [JsonProperty("includeFailingElementIds")] public bool? IncludeFailingElementIds { get; set; }
    }
}
