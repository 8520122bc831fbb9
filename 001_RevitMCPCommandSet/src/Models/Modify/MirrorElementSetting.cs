/*
 * Request of mirror_element: elements, mirror axis in millimetres and whether to keep the originals.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of mirror_element: elements, mirror axis in millimetres and whether to keep the originals.
    /// </summary>
    public class MirrorElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Two points of the mirror axis in millimetres.</summary>
        public AxisSetting Axis { get; set; }

        /// <summary>True to mirror copies and keep the originals.</summary>
        public bool Copy { get; set; }
    }
}
