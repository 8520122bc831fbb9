/*
 * Requests one duct fitting of a given kind joining the listed ducts, with a dry run switch that
 * reads false when omitted.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.MEP
{
    /// <summary>
    /// Payload for creating a duct fitting from the ducts in <see cref="DuctIds"/>
    /// and the requested <see cref="Kind"/>.
    /// </summary>
    public class DuctFittingCreationInfo
    {
        /// <summary>
        /// DuctIds starts empty, so a request without ductIds still has a list; an explicit null
        /// replaces it.
        /// </summary>
        public DuctFittingCreationInfo() { DuctIds = new List<string>(); }

        /// <summary>"auto_connect" | "tee" | "cross" | "wye".</summary>
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("ductIds")]
        public List<string> DuctIds { get; set; }

        [JsonProperty("dryRun")]
        public bool DryRun { get; set; }
    }
}
