// Stand-in for Revit's API: curves (Line, Arc), curve loops and arrays, with real geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class GeometryObject
    {
        internal GeometryObject() { }
        /// <summary>
        /// IsValidObject is fixed at true here, while Revit reports false once the geometry object
        /// is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Visibility is always Visible in this stub, whereas Revit reports the object's own
        /// visibility.
        /// </summary>
        public Visibility Visibility => Visibility.Visible;
        public virtual void Dispose() { }
    }

    public enum Visibility { Invisible = 0, Visible = 1 }

    public partial class Curve : GeometryObject
    {
        internal double P0, P1;
        internal bool Bound = true;

        internal Curve() { }

        public bool IsBound => Bound;
        public virtual bool IsCyclic => false;
        public virtual double Period => 0;
        public Reference Reference { get; internal set; }

        /// <summary>Point at a raw parameter.</summary>
        internal virtual XYZ At(double t) => throw new NotSupportedException();
        /// <summary>First derivative at a raw parameter.</summary>
        internal virtual XYZ D1(double t) => throw new NotSupportedException();
        internal virtual XYZ D2(double t) => XYZ.Zero;
        internal virtual Curve Make(double p0, double p1, bool bound) => throw new NotSupportedException();
        internal virtual Curve TransformedInternal(Transform t) => throw new NotSupportedException();
        internal virtual double ClosestParam(XYZ p) => throw new NotSupportedException();

        public XYZ GetEndPoint(int index)
        {
            if (!Bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return index == 0 ? At(P0) : index == 1 ? At(P1) : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index");
        }

        /// <summary>
        /// Any index other than 0 returns the second end parameter in this stub, whereas Revit
        /// throws for an index that is not 0 or 1.
        /// </summary>
        public double GetEndParameter(int index) => index == 0 ? P0 : P1;

        public virtual double Length => Bound ? Math.Abs(P1 - P0) * D1(P0).GetLength() : double.PositiveInfinity;
        public double ApproximateLength => Length;

        public double ComputeRawParameter(double normalized) => P0 + normalized * (P1 - P0);

        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? ComputeRawParameter(parameter) : parameter);

        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = normalized ? ComputeRawParameter(parameter) : parameter;
            var scale = normalized ? (P1 - P0) : 1.0;
            var d1 = D1(t).Multiply(scale);
            var d2 = D2(t).Multiply(scale * scale);
            var bz = d1.CrossProduct(d2);
            return new Transform(At(t), d1, d2, bz.IsZeroLength() ? XYZ.Zero : bz);
        }

        public IntersectionResult Project(XYZ point)
        {
            var t = ClosestParam(point);
            if (Bound) t = Math.Max(Math.Min(P0, P1), Math.Min(Math.Max(P0, P1), t));
            var q = At(t);
            return new IntersectionResult { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public bool IsInside(double parameter) => !Bound || (parameter >= Math.Min(P0, P1) - 1e-9 && parameter <= Math.Max(P0, P1) + 1e-9);

        public Curve Clone() => Make(P0, P1, Bound);

        /// <summary>Bounds the curve in place to the given raw parameters.</summary>
        public void MakeBound(double startParameter, double endParameter)
        {
            if (!(endParameter > startParameter) || (IsCyclic && endParameter - startParameter > Period + 1e-9))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The end parameter must be greater than the start parameter.");
            P0 = startParameter; P1 = endParameter; Bound = true;
        }

        /// <summary>Unbounds the curve in place: a line becomes infinite, an arc its full circle.</summary>
        public void MakeUnbound()
        {
            if (IsCyclic) P1 = P0 + Period;
            Bound = false;
        }

        public Curve CreateTransformed(Transform transform) => TransformedInternal(transform);

        public virtual Curve CreateReversed() => throw new NotSupportedException();

        public Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            if (this is Line l)
            {
                var off = l.Direction.CrossProduct(referenceVector).Normalize().Multiply(offsetDist);
                return Line.CreateBound(GetEndPoint(0).Add(off), GetEndPoint(1).Add(off));
            }
            if (this is Arc a)
            {
                var r = a.Radius + (a.Normal.DotProduct(referenceVector) >= 0 ? offsetDist : -offsetDist);
                return Arc.Create(a.Center, r, P0, P1, a.XDirection, a.YDirection);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Lines give their two endpoints; every other curve is cut into equal parameter steps of
        /// at most pi/36 (5 degrees) with at least 2 segments, so a half circle gives 36 segments
        /// and 37 points, whereas Revit picks the points by its own tolerance.
        /// </summary>
        public IList<XYZ> Tessellate()
        {
            if (this is Line) return new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(P1 - P0) / (Math.PI / 36)));
            return Enumerable.Range(0, n + 1).Select(i => At(P0 + (P1 - P0) * i / n)).ToList();
        }

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        /// <summary>
        /// This stub only ever returns Disjoint, Overlap or Equal, whereas Revit can also report
        /// Subset and Superset for overlapping curves.
        /// </summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = new IntersectionResultArray();
            var a = Points(this, curve); var b = Points(curve, this);
            // Overlap of collinear lines.
            if (this is Line la && curve is Line lb && la.Direction.CrossProduct(lb.Direction).IsZeroLength()
                && la.DistanceToLine(lb.Origin) < 1e-9)
            {
                var pts = new[] { lb.GetEndPoint(0), lb.GetEndPoint(1) }.Where(p => la.Distance(p) < 1e-9)
                    .Concat(la.IsBound ? new[] { la.GetEndPoint(0), la.GetEndPoint(1) }.Where(p => lb.Distance(p) < 1e-9) : Enumerable.Empty<XYZ>()).ToList();
                if (pts.Count == 0) return SetComparisonResult.Disjoint;
                foreach (var p in pts.Distinct(new PointEq())) resultArray.Append(new IntersectionResult { XYZPoint = p, Parameter = la.ClosestParam(p) });
                return resultArray.Size == 1 ? SetComparisonResult.Overlap : SetComparisonResult.Equal;
            }
            for (int i = 0; i + 1 < a.Count; i++)
                for (int j = 0; j + 1 < b.Count; j++)
                    if (SegSeg(a[i], a[i + 1], b[j], b[j + 1], out var p) && !resultArray.Items.Any(r => r.XYZPoint.IsAlmostEqualTo(p, 1e-7)))
                        resultArray.Append(new IntersectionResult { XYZPoint = p, Parameter = ClosestParam(p), UVPoint = new UV(ClosestParam(p), curve.ClosestParam(p)) });
            return resultArray.Size > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        /// <summary>Polyline of a curve; an unbound line spans the other curve's reach along it.</summary>
        private static IList<XYZ> Points(Curve c, Curve other)
        {
            if (c.Bound || !(c is Line l)) return c.Tessellate();
            var ts = other.Tessellate().Select(l.ClosestParam).ToList();
            return new List<XYZ> { l.At(ts.Min() - 1), l.At(ts.Max() + 1) };
        }

        private sealed class PointEq : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.IsAlmostEqualTo(b, 1e-7);
            public int GetHashCode(XYZ p) => 0;
        }

        private static bool SegSeg(XYZ p1, XYZ p2, XYZ q1, XYZ q2, out XYZ point)
        {
            point = null;
            var d1 = p2 - p1; var d2 = q2 - q1; var r = p1 - q1;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r), c = d1.DotProduct(r), b = d1.DotProduct(d2);
            double denom = a * e - b * b;
            if (Math.Abs(denom) < 1e-14) return false;
            double s = Math.Max(0, Math.Min(1, (b * f - c * e) / denom));
            double t = Math.Max(0, Math.Min(1, (b * s + f) / e));
            var cp1 = p1 + d1 * s; var cp2 = q1 + d2 * t;
            if (cp1.DistanceTo(cp2) > 1e-7) return false;
            point = cp1;
            return true;
        }
    }

    public partial class Line : Curve
    {
        private Line(XYZ origin, XYZ unitDir, double p0, double p1, bool bound)
        {
            Origin = origin; Direction = unitDir; P0 = p0; P1 = p1; Bound = bound;
        }

        public XYZ Origin { get; }
        public XYZ Direction { get; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("endpoint");
            var d = endpoint2 - endpoint1;
            if (d.GetLength() < ShortCurveTolerance) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, d.Normalize(), 0, d.GetLength(), true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, direction.Normalize(), 0, 1, false);

        /// <summary>Shortest curve Revit accepts (1/256 ft).</summary>
        internal const double ShortCurveTolerance = 1.0 / 256;

        internal override XYZ At(double t) => Origin + Direction * t;
        internal override XYZ D1(double t) => Direction;
        internal override Curve Make(double p0, double p1, bool bound) => new Line(Origin, Direction, p0, p1, bound) { Reference = Reference };
        internal override double ClosestParam(XYZ p) => (p - Origin).DotProduct(Direction);
        internal double DistanceToLine(XYZ p) => (p - Origin - Direction * ClosestParam(p)).GetLength();
        internal override Curve TransformedInternal(Transform t)
        {
            if (!Bound) return CreateUnbound(t.OfPoint(Origin), t.OfVector(Direction));
            return CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)));
        }
        public override Curve CreateReversed() => Bound ? CreateBound(GetEndPoint(1), GetEndPoint(0)) : CreateUnbound(Origin, Direction.Negate());
        public override double Length => Bound ? Math.Abs(P1 - P0) : double.PositiveInfinity;
    }

    public partial class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ x, XYZ y, double p0, double p1, bool bound)
        {
            Center = center; Radius = radius; XDirection = x; YDirection = y; P0 = p0; P1 = p1; Bound = bound;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection).Normalize();
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The radius must be positive.");
            if (endAngle <= startAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("The end angle must be greater than the start angle.");
            return new Arc(center, radius, xAxis.Normalize(), yAxis.Normalize(), startAngle, endAngle, true);
        }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        /// <summary>The arc from end0 to end1 passing through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0; var b = pointOnArc; var c = end1;
            var ab = b - a; var ac = c - a;
            var n = ab.CrossProduct(ac);
            if (n.GetLength() < 1e-12) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            // Circumcentre.
            var center = a + (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n.DotProduct(n));
            var radius = center.DistanceTo(a);
            var normal = (b - a).CrossProduct(c - b).Normalize();
            var x = (a - center).Normalize();
            var y = normal.CrossProduct(x);
            double Ang(XYZ p) { var v = p - center; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t <= 1e-12 ? t + 2 * Math.PI : t; }
            var end = Ang(c);
            return new Arc(center, radius, x, y, 0, end, true);
        }

        internal override XYZ At(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));
        internal override XYZ D1(double t) => XDirection * (-Radius * Math.Sin(t)) + YDirection * (Radius * Math.Cos(t));
        internal override XYZ D2(double t) => XDirection * (-Radius * Math.Cos(t)) + YDirection * (-Radius * Math.Sin(t));
        internal override Curve Make(double p0, double p1, bool bound) => new Arc(Center, Radius, XDirection, YDirection, p0, p1, bound) { Reference = Reference };
        internal override double ClosestParam(XYZ p)
        {
            var v = p - Center;
            var t = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            while (t < P0 - 1e-12) t += 2 * Math.PI;
            while (t > P0 + 2 * Math.PI) t -= 2 * Math.PI;
            if (Bound && t > P1)
            {
                // Outside the sweep: the nearer end.
                return At(P0).DistanceTo(p) <= At(P1).DistanceTo(p) ? P0 : P1;
            }
            return t;
        }
        internal override Curve TransformedInternal(Transform t)
        {
            var s = t.Scale;
            var x = t.OfVector(XDirection).Normalize(); var y = t.OfVector(YDirection).Normalize();
            return new Arc(t.OfPoint(Center), Radius * s, x, y, P0, P1, Bound);
        }
        public override Curve CreateReversed() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));
        public override double Length => Bound ? Radius * Math.Abs(P1 - P0) : 2 * Math.PI * Radius;
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var c in curves) loop.Append(c);
            return loop;
        }

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the previous curve of the loop.");
            _curves.Add(curve);
        }

        public bool IsOpen() => _curves.Count == 0 || !_curves[0].GetEndPoint(0).IsAlmostEqualTo(_curves[_curves.Count - 1].GetEndPoint(1), 1e-6);
        /// <summary>
        /// IsValidObject is fixed at true here, unlike Revit, which reports whether the loop is
        /// still valid.
        /// </summary>
        public bool IsValidObject => true;

        /// <summary>
        /// This stub throws only when the Newell normal of the tessellated points is zero, so a
        /// loop that is not planar can still get a plane, whereas Revit throws for any non-planar
        /// loop.
        /// </summary>
        public Plane GetPlane()
        {
            var pts = _curves.SelectMany(c => c.Tessellate()).ToList();
            var n = NewellNormal(pts);
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop is not planar.");
            return Plane.CreateByNormalAndOrigin(n.Normalize(), pts[0]);
        }

        public void Flip()
        {
            var rev = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear(); _curves.AddRange(rev);
        }

        public void Transform(Transform transform)
        {
            var t = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear(); _curves.AddRange(t);
        }

        internal static XYZ NewellNormal(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _curves.GetEnumerator();
    }

    public class CurveLoopIterator : IEnumerator<Curve>
    {
        private readonly List<Curve> _items; private int _i = -1;
        internal CurveLoopIterator(List<Curve> items) { _items = items; }
        public Curve Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new List<Curve>();
        public CurveArray() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Curve curve) => _items.Add(curve);
        public void Insert(Curve curve, int index) => _items.Insert(index, curve);
        public void Clear() => _items.Clear();
        public Curve this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public CurveArrayIterator ForwardIterator() => new CurveArrayIterator(_items);
    }

    public class CurveArrayIterator
    {
        private readonly List<Curve> _items; private int _i = -1;
        internal CurveArrayIterator(List<Curve> items) { _items = items; }
        public bool MoveNext() => ++_i < _items.Count;
        public object Current => _items[_i];
        public void Reset() => _i = -1;
    }

    public partial class Plane : GeometryObject
    {
        private Plane(XYZ origin, XYZ x, XYZ y) { Origin = origin; XVec = x; YVec = y; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal => XVec.CrossProduct(YVec).Normalize();

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            var x = Math.Abs(n.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(n).Normalize();
            if (Math.Abs(n.Z) > 0.9) x = (x - n * x.DotProduct(n)).Normalize();
            return new Plane(origin, x, n.CrossProduct(x).Normalize());
        }

        public void Project(XYZ point, out UV uv, out double distance)
        {
            var v = point - Origin;
            uv = new UV(v.DotProduct(XVec), v.DotProduct(YVec));
            distance = Math.Abs(v.DotProduct(Normal));
        }

    }
}
