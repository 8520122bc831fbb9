// Stand-in for Revit's API: moving, copying, rotating and mirroring elements (with what they host), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation) =>
            MoveElements(document, new List<ElementId> { elementToMove }, translation);

        public static void MoveElements(Document document, ICollection<ElementId> elementsToMove, XYZ translation)
        {
            if (translation == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("translation");
            Apply(document, elementsToMove, Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle) =>
            RotateElements(document, new List<ElementId> { elementToRotate }, axis, angle);

        public static void RotateElements(Document document, ICollection<ElementId> elementsToRotate, Line axis, double angle)
        {
            if (axis == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("axis");
            Apply(document, elementsToRotate, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            CopyElements(document, new List<ElementId> { elementToCopy }, translation);

        /// <summary>Copies the elements (and what they host) and moves the copies by the translation; returns the copies of the given elements.</summary>
        public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
        {
            var map = Copy(document, elementsToCopy);
            if (translation != null && !translation.IsZeroLength())
                Apply(document, map.Values.ToList(), Transform.CreateTranslation(translation), false);
            return elementsToCopy.Select(id => map[id]).ToList();
        }

        public static bool CanMirrorElement(Document document, ElementId elementId)
        {
            var e = document?.GetElement(elementId);
            return e != null && !(e is ElementType) && (e.Location is LocationPoint || e.Location is LocationCurve || e.get_BoundingBox(null) != null);
        }

        public static void MirrorElement(Document document, ElementId elementToMirror, Plane plane) =>
            MirrorElements(document, new List<ElementId> { elementToMirror }, plane, false);

        /// <summary>Mirrors the elements about the plane, or mirrored copies of them; returns the copies' ids (empty when not copying).</summary>
        public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
        {
            if (plane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("plane");
            foreach (var id in elementsToMirror)
                if (!CanMirrorElement(document, id)) throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " cannot be mirrored.");
            var t = Transform.CreateReflection(plane);
            if (!mirrorCopies)
            {
                Apply(document, elementsToMirror, t);
                foreach (var id in WithHosted(document, elementsToMirror)) if (document.GetElement(id) is FamilyInstance fi) fi.SetMirroredInternal(!fi.Mirrored);
                return new List<ElementId>();
            }
            var map = Copy(document, elementsToMirror);
            Apply(document, map.Values.ToList(), t, false);
            foreach (var id in map.Values) if (document.GetElement(id) is FamilyInstance fi) fi.SetMirroredInternal(!fi.Mirrored);
            return elementsToMirror.Select(id => map[id]).ToList();
        }

        /// <summary>The elements and, transitively, the elements hosted in them.</summary>
        private static List<ElementId> WithHosted(Document document, IEnumerable<ElementId> ids)
        {
            var set = new List<ElementId>(ids.Distinct());
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var e in document.AllElements)
                    if (e.HostIdInternal != ElementId.InvalidElementId && set.Contains(e.HostIdInternal) && !set.Contains(e.Id))
                    { set.Add(e.Id); grew = true; }
            }
            return set;
        }

        private static void Apply(Document document, ICollection<ElementId> ids, Transform t, bool withHosted = true)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            document.CheckModifiable();
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements given.");
            foreach (var id in ids)
            {
                var e = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " is not in the document.");
                if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " is pinned.");
            }
            foreach (var id in withHosted ? WithHosted(document, ids) : ids.ToList())
                TransformElement(document.GetElement(id), t);
        }

        /// <summary>Moves one element by the transform: its location, its explicit box and its own geometry.</summary>
        internal static void TransformElement(Element e, Transform t)
        {
            if (e.Location is LocationPoint || e.Location is LocationCurve) e.Location.Apply(t);
            else e.OnLocationChangedInternal(t);
            if (e.BoxInternal != null)
            {
                var old = e.BoxInternal;
                var pts = new[] { old.Min, old.Max, new XYZ(old.Min.X, old.Max.Y, old.Min.Z), new XYZ(old.Max.X, old.Min.Y, old.Max.Z) }.Select(t.OfPoint).ToList();
                e.Document?.RecordUndo(() => e.BoxInternal = old);
                e.BoxInternal = new BoundingBoxXYZ(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), Math.Min(pts.Min(p => p.Z), pts.Max(p => p.Z))),
                                                   new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }

        /// <summary>Copies the elements and what they host; hosted copies are hosted by the host's copy. Returns original id to copy id.</summary>
        private static Dictionary<ElementId, ElementId> Copy(Document document, ICollection<ElementId> ids)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            document.CheckModifiable();
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements given.");
            var map = new Dictionary<ElementId, ElementId>();
            foreach (var id in WithHosted(document, ids))
            {
                var source = document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " is not in the document.");
                if (source is ElementType) throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " is a type; types are duplicated, not copied.");
                var copy = document.CloneElement(source);
                copy.GroupId = ElementId.InvalidElementId;
                copy.AssemblyInstanceId = ElementId.InvalidElementId;
                copy.Pinned = false;
                map[id] = copy.Id;
            }
            foreach (var copyId in map.Values)
            {
                var c = document.GetElement(copyId);
                if (c.HostIdInternal != ElementId.InvalidElementId && map.TryGetValue(c.HostIdInternal, out var newHost)) c.HostIdInternal = newHost;
            }
            return map;
        }
    }

    public partial class HostObject
    {
        internal override void OnLocationChangedInternal(Transform t)
        {
            base.OnLocationChangedInternal(t);
            if (ProfileInternal.Count == 0) return;
            var old = ProfileInternal;
            Document?.RecordUndo(() => ProfileInternal = old);
            ProfileInternal = old.Select(l => l.Select(t.OfPoint).ToList()).ToList();
        }
    }

    public partial class Wall
    {
        /// <summary>Its hosted instances keep their distance along the wall from its start and their place across it.</summary>
        internal override void OnCurveChangedInternal(Curve old)
        {
            base.OnCurveChangedInternal(old);
            var now = ((LocationCurve)Location).Curve;
            if (old == null || !old.IsBound || !now.IsBound) return;
            Transform Frame(Curve c, double u)
            {
                var d = c.ComputeDerivatives(u, true);
                var x = new XYZ(d.BasisX.X, d.BasisX.Y, 0).Normalize();
                return new Transform(d.Origin, x, XYZ.BasisZ.CrossProduct(x), XYZ.BasisZ);
            }
            foreach (var e in Document.AllElements.Where(e => e.HostIdInternal == Id && e.Location is LocationPoint).ToList())
            {
                var p = ((LocationPoint)e.Location).Point;
                double u = (old.Project(p).Parameter - old.GetEndParameter(0)) / (old.GetEndParameter(1) - old.GetEndParameter(0));
                double u2 = Math.Max(0, Math.Min(1, u * old.Length / now.Length));
                ElementTransformUtils.TransformElement(e, Frame(now, u2).Multiply(Frame(old, u).Inverse));
            }
        }
    }

    public partial class Opening
    {
        internal override void OnLocationChangedInternal(Transform t)
        {
            base.OnLocationChangedInternal(t);
            var old = BoundaryInternal;
            Document?.RecordUndo(() => BoundaryInternal = old);
            BoundaryInternal = old.Select(t.OfPoint).ToList();
        }
    }

    public partial class SpatialElement
    {
        internal override void OnLocationChangedInternal(Transform t)
        {
            base.OnLocationChangedInternal(t);
            if (BoundaryInternal.Count == 0) return;
            var old = BoundaryInternal;
            Document?.RecordUndo(() => BoundaryInternal = old);
            BoundaryInternal = old.Select(t.OfPoint).ToList();
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Railing
    {
        internal override void OnLocationChangedInternal(Transform t)
        {
            base.OnLocationChangedInternal(t);
            var old = PathInternal;
            Document?.RecordUndo(() => PathInternal = old);
            PathInternal = old.Select(c => c.CreateTransformed(t)).ToList();
        }
    }
}
