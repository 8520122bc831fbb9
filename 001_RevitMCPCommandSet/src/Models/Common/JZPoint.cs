/*
 * A point in millimetres as requests carry it ({"x":…,"y":…,"z":…}); ToXYZ turns it into a Revit
 * XYZ in internal feet.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Models.Common
{
    /// <summary>
    /// A point whose coordinates are millimetres.
    /// </summary>
    public class JZPoint
    {
        private const double MmPerFoot = 304.8;

        public JZPoint()
        {
        }

        public JZPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }

        /// <summary>
        /// The point in Revit's internal feet.
        /// </summary>
        public static XYZ ToXYZ(JZPoint mm)
        {
            return new XYZ(mm.X / MmPerFoot, mm.Y / MmPerFoot, mm.Z / MmPerFoot);
        }

        /// <summary>
        /// This point in Revit's internal feet.
        /// </summary>
        public XYZ ToXYZ()
        {
            return ToXYZ(this);
        }
    }
}
