/*
 * Carries an insulation request: an Action string, the element ids it applies to, a Kind string,
 * an optional thickness, a type name, and Replace and DryRun flags.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    public class InsulationRequestInfo
    {
        public InsulationRequestInfo()
        {
            // Starts as an empty list, so an omitted elementIds gives an empty list, not null.
            ElementIds = new List<string>();
        }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; }

        [JsonProperty("kind")]
        public string Kind { get; set; }

        /// <summary>
        /// Nullable: null means no thickness was sent, distinct from 0.
        /// </summary>
        [JsonProperty("thicknessMm")]
        public double? ThicknessMm { get; set; }

        [JsonProperty("typeName")]
        public string TypeName { get; set; }

        /// <summary>
        /// Replace and DryRun both read as false when omitted.
        /// </summary>
        [JsonProperty("replace")]
        public bool Replace { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
