/*
 * Request of edit_element_parameters: parameter values by name for each element.
 */
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of edit_element_parameters: parameter values by name for each element.
    /// </summary>
    public class EditElementParametersSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Parameter name to the value to write.</summary>
        public Dictionary<string, JToken> Parameters { get; set; } = new Dictionary<string, JToken>();

        /// <summary>True to write the parameters of each element's type.</summary>
        public bool IsTypeParameter { get; set; }
    }
}
