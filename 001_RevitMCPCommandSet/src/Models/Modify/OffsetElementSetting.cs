/*
 * Request of offset_element: curve-based elements offset sideways in the plan.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of offset_element: curve-based elements offset sideways in the plan.
    /// </summary>
    public class OffsetElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Offset in millimetres; the sign picks the side.</summary>
        public double Distance { get; set; }

        /// <summary>True to offset copies and keep the originals.</summary>
        public bool Copy { get; set; }
    }
}
