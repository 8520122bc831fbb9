// Stands in for the ACadSharp package (CSMath): the 3D point/vector the DXF entities carry.
namespace CSMath
{
    /// <summary>A point or direction in drawing units.</summary>
    public struct XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public static readonly XYZ AxisZ = new XYZ(0, 0, 1);

        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }
}
