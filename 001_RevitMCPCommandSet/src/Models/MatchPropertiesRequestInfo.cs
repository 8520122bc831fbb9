/*
 * Holds the fields a match-properties request carries: a source id, target ids, parameter names
 * and three flags, mapped from camelCase JSON keys by Newtonsoft.Json. Omitted list keys keep the
 * constructor's empty lists rather than null, and an omitted strict key stays true.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models
{
    public class MatchPropertiesRequestInfo
    {
        public MatchPropertiesRequestInfo()
        {
            TargetIds = new List<string>();
            ParameterNames = new List<string>();
        }

        [JsonProperty("sourceId")]       public string SourceId { get; set; }
        [JsonProperty("targetIds")]      public List<string> TargetIds { get; set; }

        /// <summary>
        /// Which parameters to transfer.
        /// </summary>
        [JsonProperty("parameterNames")] public List<string> ParameterNames { get; set; }

        [JsonProperty("allowCrossCategory")]
        public bool AllowCrossCategory { get; set; }

        [JsonProperty("dryRun")] public bool DryRun { get; set; }

        [JsonProperty("strict")] public bool Strict { get; set; } = true;
    }
}
