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

        public ICollection<ElementId> GetValidTypes() =>
            Document?.GetElement(GetTypeId()) is ElementType mine ? mine.GetSimilarTypes() : new List<ElementId>();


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


    public partial class Document
    {
        /// <summary>Joined pairs (cutting element first).</summary>
        internal readonly List<Tuple<ElementId, ElementId>> JoinsInternal = new List<Tuple<ElementId, ElementId>>();
    }



    public partial class Solid
    {
        internal double? VolumeOverride;
    }


}
