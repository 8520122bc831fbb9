/*
 * Request of array_element: a linear array of the elements.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of array_element: a linear array of the elements.
    /// </summary>
    public class ArrayElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Total number of members, the originals included.</summary>
        public int Count { get; set; }

        /// <summary>Spacing (or, with MoveToLast, the whole extent) in millimetres.</summary>
        public JZPoint Translation { get; set; }

        /// <summary>True when Translation places the last member, false when it places the second.</summary>
        public bool MoveToLast { get; set; }
    }
}
