// Stand-in for Revit's API: the annotation and view New* methods of Autodesk.Revit.Creation.Document (dimensions, detail and model curves, spot elevations, reference planes), written from this project's callers.
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            Doc.CheckModifiable();
            if (view == null || view.IsTemplate || view is TableView) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold dimensions.");
            if (line == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("line");
            if (references == null || references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            var d = new Dimension { LineInternal = line };
            foreach (Reference r in references) d.RefsInternal.Add(r);
            d.OwnerViewId = view.Id;
            d.Location = new LocationCurve(line);
            d.TypeIdInternal = dimensionType?.Id ?? Doc.AllElements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear)?.Id ?? ElementId.InvalidElementId;
            return Doc.AddElement(d);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            Doc.CheckModifiable();
            if (view == null || view is View3D || view.IsTemplate || view is TableView) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold detail curves.");
            if (geometryCurve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("geometryCurve");
            var c = new DetailCurve { OwnerViewId = view.Id, Location = new LocationCurve(geometryCurve) };
            c.SetCategory(BuiltInCategory.OST_Lines);
            return Doc.AddElement(c);
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            Doc.CheckModifiable();
            if (geometryCurve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("geometryCurve");
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sketchPlane");
            var pl = sketchPlane.GetPlane();
            foreach (var p in new[] { geometryCurve.GetEndPoint(0), geometryCurve.GetEndPoint(1) })
                if (System.Math.Abs((p - pl.Origin).DotProduct(pl.Normal)) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not lie in the sketch plane.");
            var c = new ModelCurve { Location = new LocationCurve(geometryCurve), SketchPlaneIdInternal = sketchPlane.Id, LevelId = sketchPlane.LevelId };
            c.SetCategory(BuiltInCategory.OST_Lines);
            return Doc.AddElement(c);
        }

        /// <summary>
        /// bend, end and hasLeader are ignored in this stub and no leader is drawn, unlike Revit,
        /// which draws the spot elevation's leader through those points when hasLeader is true.
        /// </summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            Doc.CheckModifiable();
            if (view == null || view.IsTemplate || view is TableView || view is ViewDrafting) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold spot elevations.");
            if (reference == null || Doc.GetElement(reference) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not point at an element.");
            var s = new SpotDimension { Origin = refPt ?? origin };
            s.RefsInternal.Add(reference);
            s.OwnerViewId = view.Id;
            s.Location = new LocationPoint(origin);
            s.TypeIdInternal = Doc.AllElements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.SpotElevation)?.Id ?? ElementId.InvalidElementId;
            Doc.AddElement(s);
            s.SetParam(BuiltInParameter.INSTANCE_ELEVATION_PARAM, (refPt ?? origin).Z);
            return s;
        }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            Doc.CheckModifiable();
            if (bubbleEnd == null || freeEnd == null || cutVec == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("bubbleEnd");
            if (bubbleEnd.IsAlmostEqualTo(freeEnd)) throw new Autodesk.Revit.Exceptions.ArgumentException("bubbleEnd and freeEnd are the same point.");
            if ((freeEnd - bubbleEnd).CrossProduct(cutVec).GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("cutVec is parallel to the plane's line.");
            var rp = new ReferencePlane { BubbleEnd = bubbleEnd, FreeEnd = freeEnd, CutVectorInternal = cutVec.Normalize() };
            rp.Name = "Reference Plane";
            if (pView != null) rp.LevelId = pView.LevelId;
            return Doc.AddElement(rp);
        }

    }
}
