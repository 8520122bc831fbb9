/*
 * Request of move_element: elements and the offset in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of move_element: elements and the offset in millimetres.
    /// </summary>
    public class MoveElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Offset in millimetres.</summary>
        public JZPoint Translation { get; set; }
    }
}
