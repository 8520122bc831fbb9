// Stand-in for Revit's API: XYZ, UV and Transform, real vector and matrix math (internal units: feet, radians).
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double this[int index] => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(index));

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public bool IsValidObject => true;

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double s) => new XYZ(X * s, Y * s, Z * s);
        public XYZ Divide(double s)
        {
            if (Math.Abs(s) < 1e-300) throw new Autodesk.Revit.Exceptions.ArgumentException("Division by zero.");
            return new XYZ(X / s, Y / s, Z / s);
        }
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public XYZ Normalize()
        {
            var l = GetLength();
            return l < 1e-12 ? new XYZ(0, 0, 0) : new XYZ(X / l, Y / l, Z / l);
        }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => o != null && Math.Abs(X - o.X) <= tolerance && Math.Abs(Y - o.Y) <= tolerance && Math.Abs(Z - o.Z) <= tolerance;

        /// <summary>The angle to another vector, 0..pi.</summary>
        public double AngleTo(XYZ o)
        {
            var l = GetLength() * o.GetLength();
            if (l < 1e-18) return 0;
            return Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / l)));
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double s) => a.Multiply(s);
        public static XYZ operator *(double s, XYZ a) => a.Multiply(s);
        public static XYZ operator /(XYZ a, double s) => a.Divide(s);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero { get; } = new UV(0, 0);
        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double s) => new UV(U * s, V * s);
        public UV Divide(double s) => new UV(U / s, V / s);
        public UV Negate() => new UV(-U, -V);
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV o) => Subtract(o).GetLength();
        public double DotProduct(UV o) => U * o.U + V * o.V;
        public double CrossProduct(UV o) => U * o.V - V * o.U;
        public UV Normalize() { var l = GetLength(); return l < 1e-12 ? new UV(0, 0) : new UV(U / l, V / l); }
        public bool IsAlmostEqualTo(UV o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(UV o, double tol) => Math.Abs(U - o.U) <= tol && Math.Abs(V - o.V) <= tol;
        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator *(UV a, double s) => a.Multiply(s);
        public static UV operator *(double s, UV a) => a.Multiply(s);
        public static UV operator /(UV a, double s) => a.Divide(s);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000})", U, V);
    }

    public partial class Transform : IDisposable
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        /// <summary>
        /// Always true in this stub, even after Dispose; in Revit a Transform reports false once it
        /// has been disposed.
        /// </summary>
        public bool IsValidObject => true;


        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            // A zero-length axis normalizes to the zero vector here, so each basis comes out as
            // the input scaled by cos(angle) and no exception is raised; Revit's rotation factory
            // methods reject a zero-length axis with an ArgumentException.
            var k = axis.Normalize();
            XYZ Rot(XYZ v) // Rodrigues
                => v.Multiply(Math.Cos(angle)).Add(k.CrossProduct(v).Multiply(Math.Sin(angle))).Add(k.Multiply(k.DotProduct(v) * (1 - Math.Cos(angle))));
            var t = new Transform(XYZ.Zero, Rot(XYZ.BasisX), Rot(XYZ.BasisY), Rot(XYZ.BasisZ));
            t.Origin = origin.Subtract(t.OfVector(origin));
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ Ref(XYZ v) => v.Subtract(n.Multiply(2 * v.DotProduct(n)));
            var t = new Transform(XYZ.Zero, Ref(XYZ.BasisX), Ref(XYZ.BasisY), Ref(XYZ.BasisZ));
            t.Origin = plane.Origin.Subtract(t.OfVector(plane.Origin));
            return t;
        }

        public XYZ OfPoint(XYZ p) => Origin.Add(OfVector(p));
        public XYZ OfVector(XYZ v) => BasisX.Multiply(v.X).Add(BasisY.Multiply(v.Y)).Add(BasisZ.Multiply(v.Z));

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public double Determinant => BasisX.TripleProduct(BasisY, BasisZ);
        public double Scale => BasisX.GetLength();
        public bool HasReflection => Determinant < 0;
        /// <summary>
        /// Only checks that the three bases are pairwise perpendicular, so bases (2,0,0), (0,1,0),
        /// (0,0,1) count as conformal here; in Revit a conformal transform must also scale every
        /// axis by the same amount.
        /// </summary>
        public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;

        public Transform Inverse
        {
            get
            {
                var det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse matrix = cross products of the columns / det.
                var r0 = BasisY.CrossProduct(BasisZ).Divide(det);
                var r1 = BasisZ.CrossProduct(BasisX).Divide(det);
                var r2 = BasisX.CrossProduct(BasisY).Divide(det);
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, bx, by, bz);
                inv.Origin = inv.OfVector(Origin).Negate();
                return inv;
            }
        }


        /// <summary>
        /// Does nothing in this stub; in Revit, Dispose frees the Transform's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
