/*
 * Request of rotate_element: elements, rotation axis in millimetres and angle in degrees.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of rotate_element: elements, rotation axis in millimetres and angle in degrees.
    /// </summary>
    public class RotateElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Two points of the rotation axis in millimetres.</summary>
        public AxisSetting Axis { get; set; }

        /// <summary>Angle in degrees.</summary>
        public double Angle { get; set; }
    }
}
