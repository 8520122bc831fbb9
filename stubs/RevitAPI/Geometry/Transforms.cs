// Stand-in for Revit's API: moving, rotating, copying and mirroring elements; joins; solid utilities; ray casting.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>
        /// Moves the element by a transform (location and explicit box, with undo). Other areas override it
        /// for state of their own (sketches, connectors) and call the base.
        /// </summary>
        internal virtual void TransformInternal(Transform t)
        {
            if (Location != null && (Location is LocationPoint || Location is LocationCurve)) Location.Apply(t);
            if (BoxInternal != null)
            {
                var b = BoxInternal;
                var corners = new[] { b.Min, b.Max, new XYZ(b.Min.X, b.Max.Y, b.Min.Z), new XYZ(b.Max.X, b.Min.Y, b.Min.Z),
                    new XYZ(b.Min.X, b.Min.Y, b.Max.Z), new XYZ(b.Max.X, b.Max.Y, b.Min.Z), new XYZ(b.Min.X, b.Max.Y, b.Max.Z), new XYZ(b.Max.X, b.Min.Y, b.Max.Z) };
                var nb = BoundingBoxXYZ.Of(corners.Select(t.OfPoint));
                Document?.RecordUndo(() => BoxInternal = b);
                BoxInternal = nb;
                Document?.MarkModified(this);
            }
        }

        /// <summary>Whether the element has something to move (a point or curve location, or a box).</summary>
        internal virtual bool IsMovableInternal => !(this is ElementType) && (Location is LocationPoint || Location is LocationCurve || BoxInternal != null);

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null || reference.ElementId != Id) return null;
            if (reference.GeometryObjectInternal != null) return reference.GeometryObjectInternal;
            var g = get_Geometry(new Options());
            return g?.Items.FirstOrDefault();
        }

        public bool IsValidType(ElementId typeId) => Document?.GetElement(typeId) is ElementType t && GetTypeId() != ElementId.InvalidElementId
            && Document.GetElement(GetTypeId()) is ElementType mine && t.GetType() == mine.GetType() && t.Category?.Id == mine.Category?.Id;

        public ICollection<ElementId> GetValidTypes() =>
            Document?.GetElement(GetTypeId()) is ElementType mine ? mine.GetSimilarTypes() : new List<ElementId>();

        /// <summary>Volume of the element's material: its box volume when the element carries that material.</summary>
        public double GetMaterialVolume(ElementId materialId)
        {
            if (!GetMaterialIds(false).Contains(materialId)) return 0;
            var b = get_BoundingBox(null);
            return b == null ? 0 : (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y) * (b.Max.Z - b.Min.Z);
        }

        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial)
        {
            if (!GetMaterialIds(usePaintMaterial).Contains(materialId)) return 0;
            var g = get_Geometry(new Options());
            return g?.Items.OfType<Solid>().Sum(s => s.SurfaceArea) ?? 0;
        }
    }

    public static partial class ElementTransformUtils
    {
        private static Element Get(Document doc, ElementId id) =>
            doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " is not in the document.");

        private static void Apply(Document doc, ICollection<ElementId> ids, Transform t)
        {
            doc.CheckModifiable();
            var els = ids.Select(i => Get(doc, i)).ToList();
            foreach (var e in els)
            {
                if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + e.Id + " is pinned and can not be moved.");
                if (!e.IsMovableInternal) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + e.Id + " can not be moved.");
            }
            foreach (var e in els) e.TransformInternal(t);
        }

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            Apply(document, new[] { elementToMove }, Transform.CreateTranslation(translation));

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation) =>
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            Apply(document, new[] { elementToRotate }, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle) =>
            Apply(document, elementsToRotate, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation) =>
            Copy(document, elementsToCopy, Transform.CreateTranslation(translation));

        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (ReferenceEquals(sourceDocument, destinationDocument)) return Copy(sourceDocument, elementsToCopy, transform ?? Transform.Identity);
            destinationDocument.CheckModifiable();
            var result = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var src = Get(sourceDocument, id);
                var copy = src.CloneRaw();
                copy.Id = ElementId.InvalidElementId; copy.UniqueId = ""; copy.Document = null;
                foreach (var p in src.ParamList) { var np = new Parameter(copy, p.Definition, p.StorageType, p.IsReadOnly) { GuidInternal = p.GuidInternal }; np.SetRaw(p.Value); copy.ParamList.Add(np); }
                if (src.Location != null) copy.Location = src.Location.CopyInternal();
                destinationDocument.AddElement(copy);
                if (transform != null && copy.IsMovableInternal) copy.TransformInternal(transform);
                result.Add(copy.Id);
            }
            return result;
        }

        /// <summary>Copies elements (a new id each, references among the copied ones remapped), then moves the copies.</summary>
        private static ICollection<ElementId> Copy(Document doc, ICollection<ElementId> ids, Transform t)
        {
            doc.CheckModifiable();
            var sources = ids.Distinct().Select(i => Get(doc, i)).ToList();
            var map = new Dictionary<ElementId, ElementId>();
            var copies = new List<Element>();
            foreach (var s in sources)
            {
                var c = doc.CloneElement(s);
                map[s.Id] = c.Id;
                copies.Add(c);
            }
            foreach (var c in copies)
            {
                if (map.TryGetValue(c.HostIdInternal, out var h)) c.HostIdInternal = h;
                if (map.TryGetValue(c.OwnerViewId, out var v)) c.OwnerViewId = v;
                c.OnCopiedInternal(map);
            }
            foreach (var c in copies) if (c.IsMovableInternal) c.TransformInternal(t);
            return copies.Select(c => c.Id).ToList();
        }

        public static bool CanMirrorElement(Document document, ElementId elementId) =>
            document.GetElement(elementId) is Element e && e.IsMovableInternal && !e.Pinned;

        public static bool CanMirrorElements(Document document, ICollection<ElementId> elementIds) => elementIds.All(i => CanMirrorElement(document, i));

        /// <summary>A mirrored copy of the element.</summary>
        public static void MirrorElement(Document document, ElementId elementToMirror, Plane plane) =>
            MirrorElements(document, new List<ElementId> { elementToMirror }, plane, true);

        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            var t = Transform.CreateReflection(plane);
            foreach (var id in elementsToMirror)
                if (!CanMirrorElement(document, id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " can not be mirrored.");
            if (mirrorCopies) return Copy(document, elementsToMirror, t).ToList();
            Apply(document, elementsToMirror, t);
            return new List<ElementId>();
        }
    }

    public class CopyPasteOptions
    {
        public CopyPasteOptions() { }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { }
    }

    public interface IDuplicateTypeNamesHandler { }

    public partial class Element
    {
        /// <summary>Hook for the other areas: remap ids held by a copy (old id -> new id of the copied set).</summary>
        internal virtual void OnCopiedInternal(IDictionary<ElementId, ElementId> map) { }
    }

    public static partial class JoinGeometryUtils
    {
        private static bool Touch(Element a, Element b)
        {
            var x = a.get_BoundingBox(null); var y = b.get_BoundingBox(null);
            return x != null && y != null && new Outline(x.Min, x.Max).Intersects(new Outline(y.Min, y.Max), 1e-6);
        }

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            document.JoinsInternal.Any(j => (j.Item1 == firstElement.Id && j.Item2 == secondElement.Id) || (j.Item1 == secondElement.Id && j.Item2 == firstElement.Id));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            if (firstElement.Id == secondElement.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("An element can not be joined to itself.");
            if (AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            if (!Touch(firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements can not be joined: they do not intersect.");
            var j = Tuple.Create(firstElement.Id, secondElement.Id);
            document.JoinsInternal.Add(j);
            document.RecordUndo(() => document.JoinsInternal.Remove(j));
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            var j = document.JoinsInternal.FirstOrDefault(x => (x.Item1 == firstElement.Id && x.Item2 == secondElement.Id) || (x.Item1 == secondElement.Id && x.Item2 == firstElement.Id))
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.JoinsInternal.Remove(j);
            document.RecordUndo(() => document.JoinsInternal.Add(j));
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.JoinsInternal.Where(j => j.Item1 == element.Id || j.Item2 == element.Id).Select(j => j.Item1 == element.Id ? j.Item2 : j.Item1).ToList();

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) =>
            document.JoinsInternal.Any(j => j.Item1 == firstElement.Id && j.Item2 == secondElement.Id);

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            UnjoinGeometry(document, firstElement, secondElement);
            var j = Tuple.Create(secondElement.Id, firstElement.Id);
            document.JoinsInternal.Add(j);
            document.RecordUndo(() => document.JoinsInternal.Remove(j));
        }
    }

    public partial class Document
    {
        /// <summary>Joined pairs (cutting element first).</summary>
        internal readonly List<Tuple<ElementId, ElementId>> JoinsInternal = new List<Tuple<ElementId, ElementId>>();
    }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.TransformedInternal(transform);
        public static Solid Clone(Solid solid) => solid.TransformedInternal(Transform.Identity);
        public static IList<Solid> SplitVolumes(Solid solid) => new List<Solid> { solid };
        public static bool IsValidForTessellation(Solid solid) => solid.Volume > 0;
    }

    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var a = solid0; var b = solid1;
            if (a.MinInternal == null) return booleanType == BooleanOperationsType.Union ? b : booleanType == BooleanOperationsType.Difference ? a : new Solid();
            if (b.MinInternal == null) return booleanType == BooleanOperationsType.Intersect ? new Solid() : a;
            var min = new XYZ(Math.Max(a.MinInternal.X, b.MinInternal.X), Math.Max(a.MinInternal.Y, b.MinInternal.Y), Math.Max(a.MinInternal.Z, b.MinInternal.Z));
            var max = new XYZ(Math.Min(a.MaxInternal.X, b.MaxInternal.X), Math.Min(a.MaxInternal.Y, b.MaxInternal.Y), Math.Min(a.MaxInternal.Z, b.MaxInternal.Z));
            bool overlap = min.X < max.X && min.Y < max.Y && min.Z < max.Z;
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    return overlap ? Solid.Box(min, max) : new Solid();
                case BooleanOperationsType.Union:
                    var u = Solid.Box(new XYZ(Math.Min(a.MinInternal.X, b.MinInternal.X), Math.Min(a.MinInternal.Y, b.MinInternal.Y), Math.Min(a.MinInternal.Z, b.MinInternal.Z)),
                        new XYZ(Math.Max(a.MaxInternal.X, b.MaxInternal.X), Math.Max(a.MaxInternal.Y, b.MaxInternal.Y), Math.Max(a.MaxInternal.Z, b.MaxInternal.Z)));
                    u.VolumeOverride = a.Volume + b.Volume - (overlap ? Solid.Box(min, max).Volume : 0);
                    return u;
                default:
                    var d = Solid.Box(a.MinInternal, a.MaxInternal);
                    d.VolumeOverride = a.Volume - (overlap ? Solid.Box(min, max).Volume : 0);
                    return d;
            }
        }

        public static void ExecuteBooleanOperationModifyingOriginalSolid(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var r = ExecuteBooleanOperation(solid0, solid1, booleanType);
            solid0.MinInternal = r.MinInternal; solid0.MaxInternal = r.MaxInternal; solid0.VolumeOverride = r.VolumeOverride;
        }
    }

    public partial class Solid
    {
        internal double? VolumeOverride;
    }

    public partial class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly FindReferenceTarget _target;
        private readonly View3D _view;

        public ReferenceIntersector(View3D view) : this((ElementFilter)null, FindReferenceTarget.Element, view) { }
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view) { _filter = filter; _target = targetType; _view = view; }
        public ReferenceIntersector(ElementId targetElementId, FindReferenceTarget targetType, View3D view)
            : this(new ElementIdSetFilter(new List<ElementId> { targetElementId }), targetType, view) { }

        public bool FindReferencesInRevitLinks { get; set; }
        public FindReferenceTarget TargetType => _target;

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var d = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            foreach (var e in _view.Document.AllElements)
            {
                if (e is ElementType || e is View || (_filter != null && !_filter.PassesFilter(e))) continue;
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                var t = Ray(origin, d, b.Min, b.Max);
                if (t == null) continue;
                var p = origin + d * t.Value;
                hits.Add(new ReferenceWithContext(new Reference(e.Id, _target == FindReferenceTarget.Face ? ElementReferenceType.REFERENCE_TYPE_SURFACE : ElementReferenceType.REFERENCE_TYPE_NONE, p), t.Value));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction) => Find(origin, direction).FirstOrDefault();

        /// <summary>Slab test: the distance along the ray to the box, or null.</summary>
        private static double? Ray(XYZ o, XYZ d, XYZ min, XYZ max)
        {
            double t0 = 0, t1 = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                double oi = o[i], di = d[i], lo = min[i], hi = max[i];
                if (Math.Abs(di) < 1e-12) { if (oi < lo || oi > hi) return null; continue; }
                double a = (lo - oi) / di, b = (hi - oi) / di;
                if (a > b) { var x = a; a = b; b = x; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return null;
            }
            return t0;
        }
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference _reference;
        internal ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => _reference;
        public Transform GetInstanceTransform() => Transform.Identity;
    }
}
