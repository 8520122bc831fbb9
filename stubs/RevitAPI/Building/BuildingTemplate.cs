// Stand-in for Revit's API: the building content a new stand-in project starts with (levels, wall/floor/ceiling/roof/foundation/stair/railing types, window, door, furniture and structural families, area scheme, site).
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Adds the building part of a fresh project to a document that has none. Sizes are in feet.
    /// </summary>
    internal static class BuildingTemplate
    {
        private const double Mm = 1 / 304.8;

        internal static void Seed(Document doc)
        {
            if (doc.AllElements.OfType<WallType>().Any()) return;
            using (doc.Unchecked())
            {
                if (!doc.AllElements.OfType<Level>().Any())
                {
                    Level.Create(doc, 0).Name = "Level 1";
                    Level.Create(doc, 4000 * Mm).Name = "Level 2";
                }
                var generic = Type<WallType>(doc, "Basic Wall", "Generic - 200mm", BuiltInCategory.OST_Walls);
                generic.SetParam(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, 200 * Mm);
                var exterior = Type<WallType>(doc, "Basic Wall", "Exterior - 300mm", BuiltInCategory.OST_Walls);
                exterior.SetParam(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, 300 * Mm);
                var curtain = Type<WallType>(doc, "Curtain Wall", "Curtain Wall", BuiltInCategory.OST_Walls);
                curtain.KindInternal = WallKind.Curtain;
                curtain.SetParam(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, 70 * Mm);
                Type<FloorType>(doc, "Floor", "Generic 300mm", BuiltInCategory.OST_Floors).SetParam(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, 300 * Mm);
                Type<CeilingType>(doc, "Compound Ceiling", "600 x 600mm Grid", BuiltInCategory.OST_Ceilings).SetParam(BuiltInParameter.CEILING_THICKNESS, 20 * Mm);
                Type<RoofType>(doc, "Basic Roof", "Generic - 400mm", BuiltInCategory.OST_Roofs).SetParam(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, 400 * Mm);
                Type<WallFoundationType>(doc, "Wall Foundation", "Bearing Footing - 900 x 300", BuiltInCategory.OST_StructuralFoundation);
                Type<StairsType>(doc, "Assembled Stair", "Residential - 190mm max riser", BuiltInCategory.OST_Stairs).MaxRiserHeight = 190 * Mm;
                Type<RailingType>(doc, "Railing", "1100mm", BuiltInCategory.OST_StairsRailing).TopRailHeight = 1100 * Mm;

                Family(doc, "Fixed", "0915 x 1220mm", BuiltInCategory.OST_Windows, FamilyPlacementType.OneLevelBasedHosted, 915, 1220)
                    .AddParam("Default Sill Height", StorageType.Double, 900 * Mm, SpecTypeId.Length);
                Family(doc, "Single-Flush", "0915 x 2134mm", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, 915, 2134);
                Family(doc, "Desk", "1525 x 762mm", BuiltInCategory.OST_Furniture, FamilyPlacementType.OneLevelBased, 1525, 730);
                Family(doc, "Chair-Task", "Chair-Task", BuiltInCategory.OST_Furniture, FamilyPlacementType.OneLevelBased, 600, 900);
                Family(doc, "Concrete-Rectangular Beam", "300 x 600mm", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveDrivenStructural, 300, 600);
                Family(doc, "Concrete-Rectangular-Column", "450 x 600mm", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.TwoLevelsBased, 450, 3000);
                Family(doc, "Parking Space", "4800 x 2400mm", BuiltInCategory.OST_Parking, FamilyPlacementType.OneLevelBased, 2400, 100);

                var scheme = new AreaScheme { IsGrossBuildingArea = true };
                scheme.SetCategory(BuiltInCategory.OST_AreaSchemes);
                scheme.Name = "Gross Building";
                doc.AddElement(scheme);
                _ = doc.SiteLocation;
            }
        }

        private static T Type<T>(Document doc, string family, string name, BuiltInCategory category) where T : ElementType, new()
        {
            var t = new T();
            t.SetCategory(category);
            t.FamilyNameInternal = family;
            t.Name = name;
            return doc.AddElement(t);
        }

        private static FamilySymbol Family(Document doc, string family, string type, BuiltInCategory category, FamilyPlacementType placement, double widthMm, double heightMm)
        {
            var f = new Family { PlacementInternal = placement };
            f.SetCategory(category);
            f.Name = family;
            doc.AddElement(f);
            var s = new FamilySymbol { FamilyIdInternal = f.Id };
            s.SetCategory(category);
            s.Name = type;
            doc.AddElement(s);
            s.SetParam(BuiltInParameter.FAMILY_WIDTH_PARAM, widthMm * Mm);
            s.SetParam(BuiltInParameter.FAMILY_HEIGHT_PARAM, heightMm * Mm);
            return s;
        }
    }
}
