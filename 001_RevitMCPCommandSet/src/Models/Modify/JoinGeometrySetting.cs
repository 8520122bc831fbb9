/*
 * Request of join_geometry and unjoin_geometry: the two elements.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of join_geometry and unjoin_geometry: the two elements.
    /// </summary>
    public class JoinGeometrySetting
    {
        /// <summary>First element.</summary>
        public int ElementId1 { get; set; }

        /// <summary>Second element.</summary>
        public int ElementId2 { get; set; }
    }
}
