// Stand-in for Revit's API: the views and annotation content a new stand-in project starts with (view family types, a plan per level, a 3D view, text, dimension, filled region and viewport types, a solid fill, tag, detail item and title block families).
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Adds the views part of a fresh project to a document that has none. Sizes are in feet.
    /// </summary>
    internal static class ViewsTemplate
    {
        private const double Mm = 1 / 304.8;

        internal static void Seed(Document doc)
        {
            if (doc.AllElements.OfType<ViewFamilyType>().Any()) return;
            using (doc.Unchecked())
            {
                var plan = Vft(doc, "Floor Plan", ViewFamily.FloorPlan);
                var ceiling = Vft(doc, "Ceiling Plan", ViewFamily.CeilingPlan);
                Vft(doc, "Structural Plan", ViewFamily.StructuralPlan);
                Vft(doc, "Area Plan", ViewFamily.AreaPlan);
                Vft(doc, "Building Section", ViewFamily.Section);
                Vft(doc, "Detail View", ViewFamily.Detail);
                Vft(doc, "Elevation", ViewFamily.Elevation);
                var threeD = Vft(doc, "3D View", ViewFamily.ThreeDimensional);
                Vft(doc, "Drafting View", ViewFamily.Drafting);
                Vft(doc, "Legend", ViewFamily.Legend);
                Vft(doc, "Schedule", ViewFamily.Schedule);
                Vft(doc, "Sheet", ViewFamily.Sheet);

                ViewPlan first = null;
                foreach (var level in doc.AllElements.OfType<Level>().OrderBy(l => l.get_Parameter(BuiltInParameter.LEVEL_ELEV)?.AsDouble() ?? 0).ToList())
                {
                    var p = ViewPlan.Create(doc, plan.Id, level.Id);
                    first = first ?? p;
                    ViewPlan.Create(doc, ceiling.Id, level.Id);
                }
                View3D.CreateIsometric(doc, threeD.Id);
                if (first != null && doc.ActiveView == null) doc.ActiveView = first;

                foreach (var (name, size) in new[] { ("2.5mm Arial", 2.5), ("3.5mm Arial", 3.5) })
                {
                    var t = Add(doc, new TextNoteType(), "Text", name);
                    t.SetParam(BuiltInParameter.TEXT_SIZE, size * Mm);
                }
                Add(doc, new DimensionType(), "Linear Dimension Style", "Linear - 2.5mm Arial");
                Add(doc, new DimensionType { StyleType = DimensionStyleType.SpotElevation }, "Spot Elevations", "Target (Project)").SetCategory(BuiltInCategory.OST_SpotElevations);

                var solid = FillPatternElement.Create(doc, new FillPattern("<Solid fill>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView) { IsSolidFill = true });
                var black = Add(doc, new FilledRegionType(), "Filled region", "Solid Black");
                black.ForegroundPatternId = solid.Id;
                var mask = Add(doc, new FilledRegionType { IsMaskingInternal = true }, "Filled region", "Masking");
                mask.SetCategory(BuiltInCategory.OST_MaskingRegion);

                var vp = Add(doc, new ElementType(), "Viewport", "Title w Line");
                vp.SetCategory(BuiltInCategory.OST_Viewports);
                vp.SetParam(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE, 1);

                Symbol(doc, "A1 metric", "A1", BuiltInCategory.OST_TitleBlocks);
                Symbol(doc, "Detail Item", "Standard", BuiltInCategory.OST_DetailComponents);
                Symbol(doc, "Generic Annotation", "Standard", BuiltInCategory.OST_GenericAnnotation);
                Symbol(doc, "Keynote Tag", "Keynote Number", BuiltInCategory.OST_KeynoteTags);
                Symbol(doc, "Multi-Category Tag", "Standard", BuiltInCategory.OST_MultiCategoryTags);
                foreach (var (family, cat) in new[] { ("Door Tag", BuiltInCategory.OST_DoorTags), ("Window Tag", BuiltInCategory.OST_WindowTags),
                    ("Wall Tag", BuiltInCategory.OST_WallTags), ("Room Tag", BuiltInCategory.OST_RoomTags), ("Duct Tag", BuiltInCategory.OST_DuctTags),
                    ("Pipe Tag", BuiltInCategory.OST_PipeTags), ("Mechanical Equipment Tag", BuiltInCategory.OST_MechanicalEquipmentTags) })
                    Symbol(doc, family, "Standard", cat);
            }
        }

        private static ViewFamilyType Vft(Document doc, string name, ViewFamily family)
        {
            var t = Add(doc, new ViewFamilyType { ViewFamily = family }, family.ToString(), name);
            t.SetCategory(BuiltInCategory.OST_Views);
            return t;
        }

        private static T Add<T>(Document doc, T type, string family, string name) where T : ElementType
        {
            type.FamilyNameInternal = family;
            type.Name = name;
            return doc.AddElement(type);
        }

        private static FamilySymbol Symbol(Document doc, string family, string type, BuiltInCategory category)
        {
            var f = new Family { PlacementInternal = FamilyPlacementType.ViewBased };
            f.SetCategory(category);
            f.Name = family;
            doc.AddElement(f);
            var s = new FamilySymbol { FamilyIdInternal = f.Id };
            s.SetCategory(category);
            s.Name = type;
            s.FamilyNameInternal = family;
            return doc.AddElement(s);
        }
    }
}
