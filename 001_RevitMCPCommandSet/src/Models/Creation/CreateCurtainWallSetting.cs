/*
 * Request of create_curtain_wall: baseline, level and height in millimetres.
 */
using RevitMCPCommandSet.Models.Common;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Models.Creation
{
    /// <summary>
    /// Request of create_curtain_wall: baseline, level and height in millimetres.
    /// </summary>
    public class CreateCurtainWallSetting
    {
        /// <summary>Start of the baseline.</summary>
        public JZPoint P0 { get; set; }

        /// <summary>End of the baseline.</summary>
        public JZPoint P1 { get; set; }

        /// <summary>Base level.</summary>
        public int LevelId { get; set; }

        /// <summary>Height in millimetres.</summary>
        public double Height { get; set; }
    }
}
