/*
 * Request of an opening cut in a host by a closed profile in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Creation
{
    /// <summary>
    /// Request of an opening cut in a host by a closed profile in millimetres.
    /// </summary>
    public class CreateOpeningSetting
    {
        /// <summary>Host wall, floor or roof.</summary>
        public int HostElementId { get; set; }

        /// <summary>Profile corners in millimetres, at least three.</summary>
        public List<JZPoint> Points { get; set; } = new List<JZPoint>();
    }
}
