// Stand-in for Revit's API: boolean operations and transforms of the stand-in's box solids, and painting faces, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class BooleanOperationsUtils
    {
        /// <summary>Union, difference or intersection of two box solids; union and difference give the box around the result.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null || solid1 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(solid0 == null ? "solid0" : "solid1");
            XYZ a0 = solid0.MinInternal, a1 = solid0.MaxInternal, b0 = solid1.MinInternal, b1 = solid1.MaxInternal;
            if (a0 == null) return booleanType == BooleanOperationsType.Union ? solid1 : new Solid();
            if (b0 == null) return booleanType == BooleanOperationsType.Intersect ? new Solid() : solid0;
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    var min = new XYZ(Math.Max(a0.X, b0.X), Math.Max(a0.Y, b0.Y), Math.Max(a0.Z, b0.Z));
                    var max = new XYZ(Math.Min(a1.X, b1.X), Math.Min(a1.Y, b1.Y), Math.Min(a1.Z, b1.Z));
                    return max.X <= min.X || max.Y <= min.Y || max.Z <= min.Z ? new Solid() : Solid.Box(min, max);
                case BooleanOperationsType.Union:
                    return Solid.Box(new XYZ(Math.Min(a0.X, b0.X), Math.Min(a0.Y, b0.Y), Math.Min(a0.Z, b0.Z)), new XYZ(Math.Max(a1.X, b1.X), Math.Max(a1.Y, b1.Y), Math.Max(a1.Z, b1.Z)));
                default:
                    return Solid.Box(a0, a1);
            }
        }
    }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) =>
            (solid ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("solid")).TransformedInternal(transform);

        /// <summary>A box solid is one volume.</summary>
        public static IList<Solid> SplitVolumes(Solid solid) =>
            new List<Solid> { solid ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("solid") };
    }

    public partial class Document
    {
        /// <summary>Paints a face of the element with the material (recorded on the element, for its material list).</summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            CheckModifiable();
            var e = GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (!(GetElement(materialId) is Material)) throw new Autodesk.Revit.Exceptions.ArgumentException("materialId is not a material.");
            var old = e.PaintMaterialIdsInternal;
            RecordUndo(() => e.PaintMaterialIdsInternal = old);
            e.PaintMaterialIdsInternal = old.Concat(new[] { materialId }).Distinct().ToList();
        }

    }

    public partial class Element
    {
        internal List<ElementId> PaintMaterialIdsInternal = new List<ElementId>();
    }
}
