/*
 * Request of a railing along a polyline in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Creation
{
    /// <summary>
    /// Request of a railing along a polyline in millimetres.
    /// </summary>
    public class CreateRailingSetting
    {
        /// <summary>Path points in millimetres, at least two.</summary>
        public List<JZPoint> Points { get; set; } = new List<JZPoint>();

        /// <summary>Level of the railing.</summary>
        public int LevelId { get; set; }
    }
}
