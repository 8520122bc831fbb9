/*
 * Request of a reference plane in the active view, in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Creation
{
    /// <summary>
    /// Request of a reference plane in the active view, in millimetres.
    /// </summary>
    public class CreateReferencePlaneSetting
    {
        /// <summary>Bubble end.</summary>
        public JZPoint P0 { get; set; }

        /// <summary>Free end.</summary>
        public JZPoint P1 { get; set; }

        /// <summary>Optional name.</summary>
        public string Name { get; set; }
    }
}
