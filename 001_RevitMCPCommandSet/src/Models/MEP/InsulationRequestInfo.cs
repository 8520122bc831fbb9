/*
 * Carries one insulation request: Action picks the operation, ElementIds lists targets, and Kind,
 * ThicknessMm and TypeName describe the insulation. ElementIds starts empty, so an absent key
 * yields no targets rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>Typed insulation request (read-only reader / fitting typer / guarded writer).</summary>
    public class InsulationRequestInfo
    {
        public InsulationRequestInfo() { ElementIds = new List<string>(); }

        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("thicknessMm")] public double? ThicknessMm { get; set; }
        [JsonProperty("typeName")] public string TypeName { get; set; }
        /// <summary>
        /// Replace and DryRun are plain bools, so missing keys read as false.
        /// </summary>
        [JsonProperty("replace")] public bool Replace { get; set; }
        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
