// Stand-in for Revit's API: ray casting against the boxes of the elements a filter passes (the nearest hit wins).
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ReferenceIntersector
    {
        private readonly ElementFilter filter;
        private readonly View3D view;

        /// <summary>
        /// The target type is ignored: every hit is a surface reference, unlike Revit, which
        /// returns the kind of reference the FindReferenceTarget asks for.
        /// </summary>
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            this.filter = filter ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(filter));
            view = view3d ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(view3d));
        }

        /// <summary>The nearest element box the ray enters (or starts in), or null when it hits none.</summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            XYZ d = direction.Normalize();
            ReferenceWithContext best = null;
            // Each element the filter passes is hit-tested by its bounding box, not by its real
            // geometry as in Revit, and the view's visibility is not checked.
            foreach (Element element in view.Document.AllElements.Where(filter.Passes))
            {
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box == null || !Enter(origin, d, box.Transform.OfPoint(box.Min), box.Transform.OfPoint(box.Max), out double at)) continue;
                if (best == null || at < best.Proximity)
                    best = new ReferenceWithContext(new Reference(element.Id, ElementReferenceType.REFERENCE_TYPE_SURFACE, origin + d * at), at);
            }
            return best;
        }

        private static bool Enter(XYZ o, XYZ d, XYZ a, XYZ b, out double at)
        {
            double near = 0, far = double.MaxValue;
            double[] os = { o.X, o.Y, o.Z }, ds = { d.X, d.Y, d.Z }, lo = { Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z) }, hi = { Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z) };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-12) { if (os[i] < lo[i] || os[i] > hi[i]) { at = 0; return false; } continue; }
                double t1 = (lo[i] - os[i]) / ds[i], t2 = (hi[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            at = near;
            return near <= far;
        }
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference reference;

        internal ReferenceWithContext(Reference reference, double proximity) { this.reference = reference; Proximity = proximity; }

        /// <summary>Distance from the ray's origin to the hit, in feet.</summary>
        public double Proximity { get; }

        public Reference GetReference() => reference;
    }
}
