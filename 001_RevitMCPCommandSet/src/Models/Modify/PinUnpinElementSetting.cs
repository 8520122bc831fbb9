/*
 * Request of pin_unpin_element.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of pin_unpin_element.
    /// </summary>
    public class PinUnpinElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>True to pin, false to unpin.</summary>
        public bool Pinned { get; set; }
    }
}
