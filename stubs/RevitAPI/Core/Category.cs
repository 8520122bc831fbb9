// Stand-in for Revit's API: Category, Categories and CategorySet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> Cache = new Dictionary<BuiltInCategory, Category>();
        private readonly List<Category> _subs = new List<Category>();

        internal Category(string name, ElementId id, BuiltInCategory bic, CategoryType type, Category parent = null)
        {
            Name = name; Id = id; BuiltInCategory = bic; CategoryType = type; Parent = parent;
            parent?._subs.Add(this);
        }

        public string Name { get; internal set; }
        public ElementId Id { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; }
        /// <summary>
        /// Derived here from the category type plus three listed categories, whereas Revit reports
        /// this for each category from its own category data.
        /// </summary>
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model || BuiltInCategory == BuiltInCategory.OST_Sheets
            || BuiltInCategory == BuiltInCategory.OST_ProjectInformation || BuiltInCategory == BuiltInCategory.OST_Views;
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public Material Material { get; set; }
        public CategoryNameMap SubCategories => new CategoryNameMap(_subs);

        internal Category AddSub(string name, ElementId id)
        {
            var existing = _subs.FirstOrDefault(s => s.Name == name);
            return existing ?? new Category(name, id, BuiltInCategory.INVALID, CategoryType, this);
        }

        /// <summary>
        /// The document argument is ignored in this stub, so every document gets the same shared
        /// Category object for a built-in value. Revit looks the category up in the given document.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => Get(categoryId);

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            if (categoryId == null || categoryId == ElementId.InvalidElementId) return null;
            if (categoryId.Value < 0 && categoryId.Value >= int.MinValue && Enum.IsDefined(typeof(BuiltInCategory), (int)categoryId.Value))
                return Get((BuiltInCategory)(int)categoryId.Value);
            return document?.Settings.Categories.Find(categoryId);
        }

        /// <summary>The one shared Category object of a built-in category (also for unnamed negative values).</summary>
        internal static Category Get(BuiltInCategory c)
        {
            if (c == BuiltInCategory.INVALID) return null;
            lock (Cache)
            {
                if (!Cache.TryGetValue(c, out var cat))
                    Cache[c] = cat = new Category(NameOf(c), new ElementId((long)c), c, TypeOf(c));
                return cat;
            }
        }

        internal static IEnumerable<Category> AllBuiltIn() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID).Distinct().Select(Get);

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["OST_DuctCurves"] = "Ducts", ["OST_PipeCurves"] = "Pipes", ["OST_FlexDuctCurves"] = "Flex Ducts",
            ["OST_FlexPipeCurves"] = "Flex Pipes", ["OST_DuctFitting"] = "Duct Fittings", ["OST_PipeFitting"] = "Pipe Fittings",
            ["OST_DuctAccessory"] = "Duct Accessories", ["OST_PipeAccessory"] = "Pipe Accessories", ["OST_DuctTerminal"] = "Air Terminals",
            ["OST_CableTray"] = "Cable Trays", ["OST_Conduit"] = "Conduits", ["OST_ConduitFitting"] = "Conduit Fittings",
            ["OST_CableTrayFitting"] = "Cable Tray Fittings", ["OST_GenericModel"] = "Generic Models", ["OST_DuctSystem"] = "Duct Systems",
            ["OST_PipingSystem"] = "Piping Systems", ["OST_MEPSpaces"] = "Spaces", ["OST_DetailComponents"] = "Detail Items",
            ["OST_ProjectInformation"] = "Project Information", ["OST_DuctInsulations"] = "Duct Insulations",
            ["OST_PipeInsulations"] = "Pipe Insulations", ["OST_DuctLinings"] = "Duct Linings", ["OST_StairsRailing"] = "Railings",
            ["OST_RvtLinks"] = "RVT Links", ["OST_MechanicalEquipmentSet"] = "Mechanical Equipment Sets",
            ["OST_ElectricalCircuit"] = "Electrical Circuits", ["OST_Wire"] = "Wires", ["OST_Elev"] = "Elevations",
            ["OST_CLines"] = "Reference Planes", ["OST_Viewers"] = "Viewers", ["OST_ElevationMarks"] = "Elevation Marks",
            ["OST_HVAC_Zones"] = "HVAC Zones", ["OST_Site"] = "Site", ["OST_Topography"] = "Topography", ["OST_Mass"] = "Mass",
            ["OST_Casework"] = "Casework", ["OST_Parking"] = "Parking", ["OST_Planting"] = "Planting", ["OST_Entourage"] = "Entourage",
            ["OST_Furniture"] = "Furniture", ["OST_Materials"] = "Materials", ["OST_Lines"] = "Lines", ["OST_Stairs"] = "Stairs",
            ["OST_MaskingRegion"] = "Masking Region", ["OST_Toposolid"] = "Toposolid", ["OST_SpecialityEquipment"] = "Specialty Equipment",
        };

        /// <summary>
        /// Names come from the table above or, failing that, from the enum text split where a
        /// lower-case letter meets an upper-case one, so OST_StructuralColumns gives Structural
        /// Columns. Revit reads category names from its own data in the user interface language,
        /// which this spelling need not match.
        /// </summary>
        internal static string NameOf(BuiltInCategory c)
        {
            var key = c.ToString();
            if (Names.TryGetValue(key, out var n)) return n;
            if (!key.StartsWith("OST_")) return key;
            var words = Regex.Replace(key.Substring(4), "(?<=[a-z])(?=[A-Z])", " ");
            return words;
        }

        /// <summary>
        /// The type here comes from the fixed lists below and the Tags and Annotations name
        /// endings, with everything else counted as Model. Revit takes each category's type from
        /// the category's own data.
        /// </summary>
        internal static CategoryType TypeOf(BuiltInCategory c)
        {
            var k = c.ToString();
            if (k.EndsWith("Tags") || k.EndsWith("Annotations") || c == BuiltInCategory.OST_TextNotes || c == BuiltInCategory.OST_Dimensions
                || c == BuiltInCategory.OST_GenericAnnotation || c == BuiltInCategory.OST_Grids || c == BuiltInCategory.OST_Levels
                || c == BuiltInCategory.OST_ElevationMarks || c == BuiltInCategory.OST_Viewers || c == BuiltInCategory.OST_Revisions
                || c == BuiltInCategory.OST_RevisionClouds || c == BuiltInCategory.OST_SpotElevations || c == BuiltInCategory.OST_CLines
                || c == BuiltInCategory.OST_TitleBlocks || c == BuiltInCategory.OST_MaskingRegion || c == BuiltInCategory.OST_Viewports)
                return CategoryType.Annotation;
            if (c == BuiltInCategory.OST_Views || c == BuiltInCategory.OST_Sheets || c == BuiltInCategory.OST_ProjectInformation
                || c == BuiltInCategory.OST_Materials || c == BuiltInCategory.OST_Phases || c == BuiltInCategory.OST_DuctSystem
                || c == BuiltInCategory.OST_PipingSystem || c == BuiltInCategory.OST_LinePatterns || c == BuiltInCategory.OST_Schedules
                || c == BuiltInCategory.OST_DataStorage || c == BuiltInCategory.OST_DesignOptions || c == BuiltInCategory.OST_DesignOptionSets
                || c == BuiltInCategory.OST_AreaSchemes || c == BuiltInCategory.OST_ColorFillSchema)
                return CategoryType.Internal;
            return CategoryType.Model;
        }

        public override string ToString() => Name;
    }

    public enum GraphicsStyleType { Projection, Cut }

    /// <summary>Subcategories of a category, by name.</summary>
    public class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items;
        internal CategoryNameMap(IEnumerable<Category> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A document's settings: its categories.</summary>
    public class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

    public partial class Categories : IEnumerable<Category>
    {
        private readonly Document _doc;
        internal readonly List<Category> Custom = new List<Category>();
        internal Categories(Document doc) { _doc = doc; }

        private IEnumerable<Category> All => Category.AllBuiltIn().Concat(Custom);

        public int Size => All.Count();
        public bool IsEmpty => false;
        public Category get_Item(BuiltInCategory c) => Category.Get(c);
        public Category get_Item(string name) => All.FirstOrDefault(c => c.Name == name);
        public bool Contains(string name) => All.Any(c => c.Name == name);

        internal Category Find(ElementId id) =>
            All.FirstOrDefault(c => c.Id == id) ?? All.SelectMany(c => c.SubCategories).FirstOrDefault(c => c.Id == id);

        public IEnumerator<Category> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public CategorySet() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category)
        {
            if (category == null || _items.Any(c => c.Id == category.Id)) return false;
            _items.Add(category);
            return true;
        }
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public int Erase(Category category) => _items.RemoveAll(c => c.Id == category?.Id);
        public void Clear() => _items.Clear();
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
