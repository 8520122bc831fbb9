/*
 * Request of copy_element: elements and the copy offset in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of copy_element: elements and the copy offset in millimetres.
    /// </summary>
    public class CopyElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Offset of the copies in millimetres.</summary>
        public JZPoint Translation { get; set; }
    }
}
