/*
 * Where a requested value came from: PRESERVED (with its source), DERIVED (with the rule) or
 * ASSUMED (with the reason). ProvenanceRules checks the combination and plans the stamped values.
 */
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Common
{
    /// <summary>
    /// The provenance a request declares for the element it creates.
    /// </summary>
    public class ProvenanceInfo
    {
        [JsonProperty("provenance")]
        public string Provenance { get; set; }

        [JsonProperty("sourceRef")]
        public string SourceRef { get; set; }

        [JsonProperty("ruleId")]
        public string RuleId { get; set; }

        [JsonProperty("declarationId")]
        public string DeclarationId { get; set; }

        [JsonProperty("baselineRef")]
        public string BaselineRef { get; set; }

        [JsonProperty("assumptionReason")]
        public string AssumptionReason { get; set; }
    }
}
