/*
 * Request of create_area: an area plan and a point inside the boundary, in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Creation
{
    /// <summary>
    /// Request of create_area: an area plan and a point inside the boundary, in millimetres.
    /// </summary>
    public class CreateAreaSetting
    {
        /// <summary>Id of the area plan.</summary>
        public int ViewId { get; set; }

        /// <summary>Point inside the area, in millimetres.</summary>
        public JZPoint Point { get; set; }
    }
}
