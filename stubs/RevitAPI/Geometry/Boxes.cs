// Stand-in for Revit's API: bounding boxes, outlines, locations and references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        internal BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// IsValidObject is fixed at true in this stub, whereas Revit reports false once the object
        /// is no longer valid.
        /// </summary>
        public bool IsValidObject => true;


        internal BoundingBoxXYZ Copy() => new BoundingBoxXYZ(Min, Max) { Transform = new Transform(Transform), Enabled = Enabled };

        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> points, double pad = 0)
        {
            var pts = points.ToList();
            if (pts.Count == 0) return null;
            return new BoundingBoxXYZ(
                new XYZ(pts.Min(p => p.X) - pad, pts.Min(p => p.Y) - pad, pts.Min(p => p.Z) - pad),
                new XYZ(pts.Max(p => p.X) + pad, pts.Max(p => p.Y) + pad, pts.Max(p => p.Z) + pad));
        }
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = new XYZ(Math.Min(minimumPoint.X, maximumPoint.X), Math.Min(minimumPoint.Y, maximumPoint.Y), Math.Min(minimumPoint.Z, maximumPoint.Z));
            MaximumPoint = new XYZ(Math.Max(minimumPoint.X, maximumPoint.X), Math.Max(minimumPoint.Y, maximumPoint.Y), Math.Max(minimumPoint.Z, maximumPoint.Z));
        }

        public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsValidObject => true;
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.X <= MaximumPoint.X + tolerance
            && p.Y >= MinimumPoint.Y - tolerance && p.Y <= MaximumPoint.Y + tolerance
            && p.Z >= MinimumPoint.Z - tolerance && p.Z <= MaximumPoint.Z + tolerance;

        public bool Intersects(Outline o, double tolerance) =>
            MinimumPoint.X <= o.MaximumPoint.X + tolerance && o.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= o.MaximumPoint.Y + tolerance && o.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= o.MaximumPoint.Z + tolerance && o.MinimumPoint.Z <= MaximumPoint.Z + tolerance;

        /// <summary>Overlap with positive volume (touching boxes do not intersect).</summary>
        internal bool IntersectsStrictly(Outline o)
        {
            const double e = 1e-9;
            return MinimumPoint.X < o.MaximumPoint.X - e && o.MinimumPoint.X < MaximumPoint.X - e
                && MinimumPoint.Y < o.MaximumPoint.Y - e && o.MinimumPoint.Y < MaximumPoint.Y - e
                && MinimumPoint.Z < o.MaximumPoint.Z - e && o.MinimumPoint.Z < MaximumPoint.Z - e;
        }

        public void Scale(double factor)
        {
            var c = (MinimumPoint + MaximumPoint) / 2; var h = (MaximumPoint - MinimumPoint) / 2 * factor;
            MinimumPoint = c - h; MaximumPoint = c + h;
        }
    }

    public partial class Location
    {
        internal Location() { }

        /// <summary>The element this location belongs to (set by Document.AddElement / Element.Location).</summary>
        internal Element Owner { get; set; }
        public bool IsValidObject => true;

        internal virtual BoundingBoxXYZ BoxInternal() => null;
        internal virtual Location CopyInternal() => new Location();
        internal virtual void ApplyInternal(Transform t) { }

        /// <summary>
        /// Move always returns true in this stub, while Revit returns false when the element could
        /// not be moved; a bare Location here has an empty ApplyInternal, so moving it changes
        /// nothing and still returns true.
        /// </summary>
        public virtual bool Move(XYZ translation)
        {
            Owner?.Document?.CheckModifiable();
            Apply(Transform.CreateTranslation(translation));
            return true;
        }

        /// <summary>
        /// Rotate likewise always returns true here, while Revit reports a failed rotation with
        /// false.
        /// </summary>
        public virtual bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.CheckModifiable();
            Apply(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }

        /// <summary>Moves the location by a transform, with undo, and tells the owner.</summary>
        internal void Apply(Transform t)
        {
            var before = CopyInternal();
            Owner?.Document?.RecordUndo(() => RestoreFrom(before));
            ApplyInternal(t);
            Owner?.Document?.MarkModified(Owner);
            Owner?.OnLocationChangedInternal(t);
        }

        internal virtual void RestoreFrom(Location other) { }
    }

    public partial class Element
    {
        /// <summary>Hook for the other areas: called after the location moved by a transform (connectors, hosted...).</summary>
        internal virtual void OnLocationChangedInternal(Transform t) { }
    }

    public partial class LocationPoint : Location
    {
        private XYZ _point;
        private double _rotation;

        public LocationPoint(XYZ point) : this(point, 0) { }
        public LocationPoint(XYZ point, double rotation) { _point = point; _rotation = rotation; }

        public XYZ Point
        {
            get => _point;
            set
            {
                Owner?.Document?.CheckModifiable();
                Apply(Transform.CreateTranslation(value - _point));
            }
        }

        /// <summary>Rotation around Z in radians.</summary>
        public double Rotation => _rotation;

        internal void SetRaw(XYZ point, double rotation) { _point = point; _rotation = rotation; }

        internal override BoundingBoxXYZ BoxInternal() => _point == null ? null : BoundingBoxXYZ.Of(new[] { _point }, 0.5);
        internal override Location CopyInternal() => new LocationPoint(_point, _rotation);
        internal override void RestoreFrom(Location other) { var o = (LocationPoint)other; _point = o._point; _rotation = o._rotation; }

        internal override void ApplyInternal(Transform t)
        {
            _point = t.OfPoint(_point);
            var x = t.OfVector(new XYZ(Math.Cos(_rotation), Math.Sin(_rotation), 0));
            if (Math.Abs(x.Z) < 1 - 1e-9) { _rotation = Math.Atan2(x.Y, x.X); if (_rotation < 0) _rotation += 2 * Math.PI; }
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;

        public LocationCurve(Curve curve) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("Curve");
                Owner?.Document?.CheckModifiable();
                var before = CopyInternal();
                Owner?.Document?.RecordUndo(() => RestoreFrom(before));
                _curve = value;
                Owner?.Document?.MarkModified(Owner);
                Owner?.OnCurveChangedInternal(((LocationCurve)before)._curve);
            }
        }

        internal void SetRaw(Curve curve) => _curve = curve;

        internal override BoundingBoxXYZ BoxInternal() => _curve == null ? null : BoundingBoxXYZ.Of(_curve.Tessellate(), 0.05);
        internal override Location CopyInternal() => new LocationCurve(_curve?.Clone());
        internal override void RestoreFrom(Location other) => _curve = ((LocationCurve)other)._curve;
        internal override void ApplyInternal(Transform t) => _curve = _curve.CreateTransformed(t);

    }

    public partial class Element
    {
        /// <summary>Hook for the other areas: called after LocationCurve.Curve was set, with the curve it replaced.</summary>
        internal virtual void OnCurveChangedInternal(Curve old) { }

    }

    public class ElementArray : IEnumerable<Element>
    {
        private readonly List<Element> _items;
        public ElementArray() { _items = new List<Element>(); }
        internal ElementArray(IEnumerable<Element> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Element e) => _items.Add(e);
        public Element get_Item(int i) => _items[i];
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Reference
    {
        /// <summary>
        /// A null element gives a reference to InvalidElementId in this stub, whereas Revit throws
        /// ArgumentNullException for a null argument.
        /// </summary>
        public Reference(Element element)
        {
            ElementId = element?.Id ?? ElementId.InvalidElementId;
            ElementReferenceType = ElementReferenceType.REFERENCE_TYPE_NONE;
        }

        internal Reference(ElementId id, ElementReferenceType type, XYZ globalPoint = null, GeometryObject geometry = null)
        {
            ElementId = id; ElementReferenceType = type; GlobalPoint = globalPoint; GeometryObjectInternal = geometry;
        }

        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;
        public ElementReferenceType ElementReferenceType { get; }
        public XYZ GlobalPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        internal GeometryObject GeometryObjectInternal { get; set; }
        internal string StableInternal { get; set; }

        public Reference CreateLinkReference(RevitLinkInstance instance) =>
            new Reference(instance.Id, ElementReferenceType, GlobalPoint, GeometryObjectInternal) { LinkedElementId = ElementId };

        public string ConvertToStableRepresentation(Document document) =>
            StableInternal ?? (document?.GetElement(ElementId)?.UniqueId ?? ElementId.ToString()) + ":" + (int)ElementReferenceType;

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            var parts = (representation ?? "").Split(':');
            var e = document.GetElement(parts[0]) ?? (long.TryParse(parts[0], out var id) ? document.GetElement(new ElementId(id)) : null);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The representation is not a reference of this document.");
            var type = parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out var t) ? (ElementReferenceType)t : ElementReferenceType.REFERENCE_TYPE_NONE;
            return new Reference(e.Id, type) { StableInternal = representation };
        }

    }

    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE = 0,
        REFERENCE_TYPE_LINEAR = 1,
        REFERENCE_TYPE_SURFACE = 2,
        REFERENCE_TYPE_FOREIGN = 3,
        REFERENCE_TYPE_INSTANCE = 4,
        REFERENCE_TYPE_CUT_EDGE = 5,
        REFERENCE_TYPE_MESH = 6,
    }

    public partial class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();
        public ReferenceArray() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Reference r) => _items.Add(r);
        public void Insert(Reference r, int index) => _items.Insert(index, r);
        public void Clear() => _items.Clear();
        public Reference this[int index] => _items[index];
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class IntersectionResult
    {
        public IntersectionResult() { }
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public partial class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        internal readonly List<IntersectionResult> Items = new List<IntersectionResult>();
        public IntersectionResultArray() { }
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public void Append(IntersectionResult r) => Items.Add(r);
        public IntersectionResult this[int index] => Items[index];
        public IEnumerator<IntersectionResult> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
}
