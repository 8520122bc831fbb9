/*
 * An axis given by two points in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Modify
{
    /// <summary>
    /// An axis given by two points in millimetres.
    /// </summary>
    public class AxisSetting
    {
        /// <summary>First point.</summary>
        public JZPoint P0 { get; set; }

        /// <summary>Second point.</summary>
        public JZPoint P1 { get; set; }
    }
}
