using Newtonsoft.Json;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models
{
    public class DuplicateTypeRequestInfo
    {
        public DuplicateTypeRequestInfo()
        {
            ParameterOverrides = new Dictionary<string, object>();
        }

        /// <summary>The source type's elementId.</summary>
        [JsonProperty("sourceTypeId")] public string SourceTypeId { get; set; }

        /// <summary>Or the source type's name.</summary>
        [JsonProperty("sourceTypeName")] public string SourceTypeName { get; set; }

        /// <summary>The new type's name.</summary>
        [JsonProperty("newName")] public string NewName { get; set; }

        /// <summary>Parameter name -> desired value.</summary>
        [JsonProperty("parameterOverrides")] public Dictionary<string, object> ParameterOverrides { get; set; }

        [JsonProperty("dryRun")] public bool DryRun { get; set; }
    }
}
