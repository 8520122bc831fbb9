/*
 * Request of scale_element: elements, factor and optional origin in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// Request of scale_element: elements, factor and optional origin in millimetres.
    /// </summary>
    public class ScaleElementSetting
    {
        /// <summary>Ids of the elements to act on.</summary>
        public List<int> ElementIds { get; set; } = new List<int>();

        /// <summary>Scale factor, greater than 0.</summary>
        public double Scale { get; set; }

        /// <summary>Origin of the scaling in millimetres; null for the elements' centre.</summary>
        public JZPoint Origin { get; set; }
    }
}
