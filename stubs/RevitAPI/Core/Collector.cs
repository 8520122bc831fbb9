// Stand-in for Revit's API: FilteredElementCollector and the element filters; they filter the document for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _doc;
        private readonly List<Func<Element, bool>> _tests = new List<Func<Element, bool>>();
        private readonly ICollection<ElementId> _among;
        private readonly ElementId _viewId;

        /// <summary>Set by the views stand-in: whether an element shows in a view (category hidden, crop...).</summary>
        internal static Func<View, Element, bool> VisibleInView;

        public FilteredElementCollector(Document document)
        {
            _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
        }

        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            if (!(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _viewId = viewId;
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) : this(document)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            if (elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The input element set is empty.");
            _among = new HashSet<ElementId>(elementIds);
        }

        private IEnumerable<Element> Source()
        {
            IEnumerable<Element> all = _among != null ? _among.Select(_doc.GetElement).Where(e => e != null).OrderBy(e => e.Id.Value) : _doc.AllElements;
            if (_viewId != null)
            {
                var view = _doc.GetElement(_viewId) as View;
                all = all.Where(e => !(e is ElementType) && !(e is View) && e.Category != null
                    && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == _viewId)
                    && (VisibleInView == null || VisibleInView(view, e)));
            }
            return all;
        }

        private IEnumerable<Element> Run() => Source().Where(e => _tests.All(t => t(e))).ToList();

        private FilteredElementCollector Add(Func<Element, bool> test) { _tests.Add(test); return this; }

        /// <summary>
        /// Any type is accepted here. Revit's OfClass throws an ArgumentException for API classes
        /// that have no matching native class, such as Room, which must be collected through a
        /// category or a base class like SpatialElement.
        /// </summary>
        public FilteredElementCollector OfClass(Type type)
        {
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("type");
            return Add(e => type.IsInstanceOfType(e));
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => OfCategoryId(new ElementId(category));

        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Add(e => e.Category != null && e.Category.Id == categoryId);

        public FilteredElementCollector WhereElementIsElementType() => Add(e => e is ElementType);

        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filter");
            return Add(e => filter.Passes(e));
        }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var mine = Run().Select(e => e.Id).ToList();
            var theirs = other.Run().Select(e => e.Id);
            var set = new HashSet<ElementId>(mine.Concat(theirs));
            _tests.Clear();
            return Add(e => set.Contains(e.Id));
        }

        public IList<Element> ToElements() => Run().ToList();
        public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public ElementId FirstElementId() => Run().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => Run().Count();
        /// <summary>
        /// Always true in this stub, even after Dispose, which does nothing here. In Revit a
        /// disposed object reports false.
        /// </summary>
        public bool IsValidObject => true;

        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class FilteredElementIterator : IEnumerator<Element>
    {
        private readonly List<Element> _items; private int _i = -1;
        internal FilteredElementIterator(List<Element> items) { _items = items; }
        public Element Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        private readonly List<ElementId> _items; private int _i = -1;
        internal FilteredElementIdIterator(List<ElementId> items) { _items = items; }
        public ElementId Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    // ---- filters ----

    public partial class ElementFilter : IDisposable
    {
        internal ElementFilter() { }
        public bool Inverted { get; internal set; }
        /// <summary>
        /// As with the collector, this stays true after Dispose, unlike in Revit.
        /// </summary>
        public bool IsValidObject => true;

        /// <summary>The test without inversion.</summary>
        internal virtual bool Test(Element e) => true;

        internal bool Passes(Element e) => e != null && Test(e) != Inverted;

        public bool PassesFilter(Element element) => Passes(element);
        public bool PassesFilter(Document document, ElementId id) => Passes(document?.GetElement(id));
        public void Dispose() { }
    }

    public partial class ElementQuickFilter : ElementFilter { internal ElementQuickFilter() { } }
    public partial class ElementSlowFilter : ElementFilter { internal ElementSlowFilter() { } }

    public partial class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; Inverted = inverted; }
        internal override bool Test(Element e) => _type.IsInstanceOfType(e);
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) { CategoryId = categoryId; Inverted = inverted; }
        public ElementId CategoryId { get; }
        internal override bool Test(Element e) => e.Category != null && e.Category.Id == CategoryId;
    }

    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { _ids = new HashSet<ElementId>(categories.Select(c => new ElementId(c))); Inverted = inverted; }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) { _ids = new HashSet<ElementId>(categoryIds); Inverted = inverted; }
        public ICollection<BuiltInCategory> GetCategories() => _ids.Select(i => (BuiltInCategory)(int)i.Value).ToList();
        internal override bool Test(Element e) => e.Category != null && _ids.Contains(e.Category.Id);
    }

    public partial class ElementIdSetFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
        internal override bool Test(Element e) => _ids.Contains(e.Id);
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _filters = new List<ElementFilter> { a, b }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => _filters.ToList();
        internal override bool Test(Element e) => _filters.Any(f => f.Passes(e));
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { _filters = new List<ElementFilter> { a, b }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public IList<ElementFilter> GetFilters() => _filters.ToList();
        internal override bool Test(Element e) => _filters.All(f => f.Passes(e));
    }

    public partial class ElementParameterFilter : ElementSlowFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : this(rule, false) { }
        public ElementParameterFilter(FilterRule rule, bool inverted) { _rules = new List<FilterRule> { rule }; Inverted = inverted; }
        public ElementParameterFilter(IList<FilterRule> rules) : this(rules, false) { }
        public ElementParameterFilter(IList<FilterRule> rules, bool inverted) { _rules = rules.ToList(); Inverted = inverted; }
        internal override bool Test(Element e) => _rules.All(r => r.ElementPasses(e));
    }

    public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline _outline; private readonly double _tol;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline, 0, inverted) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) : this(outline, tolerance, false) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance, bool inverted) { _outline = outline; _tol = tolerance; Inverted = inverted; }
        internal override bool Test(Element e)
        {
            var b = e.get_BoundingBox(null);
            return b != null && _outline.Intersects(new Outline(b.Min, b.Max), _tol);
        }
    }

    public partial class BoundingBoxIsInsideFilter : ElementQuickFilter
    {
        private readonly Outline _outline; private readonly double _tol;
        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, 0) { }
        public BoundingBoxIsInsideFilter(Outline outline, double tolerance) { _outline = outline; _tol = tolerance; }
        internal override bool Test(Element e)
        {
            var b = e.get_BoundingBox(null);
            return b != null && _outline.Contains(b.Min, _tol) && _outline.Contains(b.Max, _tol);
        }
    }

    public partial class ElementIntersectsElementFilter : ElementSlowFilter
    {
        private readonly Element _element;
        public ElementIntersectsElementFilter(Element element) : this(element, false) { }
        public ElementIntersectsElementFilter(Element element, bool inverted) { _element = element; Inverted = inverted; }
        /// <summary>
        /// This stub only tests whether the two axis-aligned bounding boxes overlap strictly, so
        /// elements whose boxes overlap but whose solids do not still pass. Revit tests the
        /// elements' actual solid geometry. An element never matches itself in the same document,
        /// and element types fail the test before inversion is applied.
        /// </summary>
        internal override bool Test(Element e)
        {
            if (e.Id == _element.Id && ReferenceEquals(e.Document, _element.Document)) return false;
            var a = _element.get_BoundingBox(null); var b = e.get_BoundingBox(null);
            return a != null && b != null && !(e is ElementType) && new Outline(a.Min, a.Max).IntersectsStrictly(new Outline(b.Min, b.Max));
        }
    }

    public partial class ElementIntersectsSolidFilter : ElementSlowFilter
    {
        private readonly Solid _solid;
        public ElementIntersectsSolidFilter(Solid solid) : this(solid, false) { }
        public ElementIntersectsSolidFilter(Solid solid, bool inverted) { _solid = solid; Inverted = inverted; }
        /// <summary>
        /// Only the box spanned by the transformed Min and Max corners of the solid's bounding box
        /// is compared with the element's box here, not the solid itself. Revit tests intersection
        /// against the solid's geometry.
        /// </summary>
        internal override bool Test(Element e)
        {
            var a = _solid?.GetBoundingBox(); var b = e.get_BoundingBox(null);
            if (a == null || b == null || e is ElementType) return false;
            var sa = new Outline(a.Transform.OfPoint(a.Min), a.Transform.OfPoint(a.Max));
            return sa.IntersectsStrictly(new Outline(b.Min, b.Max));
        }
    }

    public partial class ElementDesignOptionFilter : ElementQuickFilter
    {
        private readonly ElementId _id;
        public ElementDesignOptionFilter(ElementId designOptionId) : this(designOptionId, false) { }
        public ElementDesignOptionFilter(ElementId designOptionId, bool inverted) { _id = designOptionId; Inverted = inverted; }
        internal override bool Test(Element e) => e.DesignOptionId == _id;
    }

    public partial class FamilyInstanceFilter : ElementSlowFilter
    {
        private readonly ElementId _symbolId;
        /// <summary>
        /// The document is not used, and any non-type element whose type id equals the given id
        /// passes, not only family instances. Revit's filter passes family instances of that family
        /// symbol.
        /// </summary>
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbolId = familySymbolId; }
        internal override bool Test(Element e) => !(e is ElementType) && e.GetTypeId() == _symbolId;
    }

    // ---- rules ----

    public partial class FilterRule : IDisposable
    {
        private readonly Func<Element, bool> _test;
        internal FilterRule(ElementId parameterId, Func<Parameter, bool> test)
        {
            ParameterIdInternal = parameterId;
            _test = e => { var p = FindParameter(e, parameterId); return p != null && test(p); };
        }
        internal ElementId ParameterIdInternal { get; }
        public bool IsValidObject => true;
        public bool ElementPasses(Element element) => element != null && _test(element);
        public void Dispose() { }

        internal static Parameter FindParameter(Element e, ElementId parameterId)
        {
            if (parameterId.Value < 0) return e.get_Parameter((BuiltInParameter)(int)parameterId.Value);
            var pe = e.Document?.GetElement(parameterId) as ParameterElement;
            if (pe is SharedParameterElement sp) return e.get_Parameter(sp.GuidValue);
            return pe == null ? null : e.ParamList.Find(p => p.Id == parameterId || p.Definition.Name == pe.Name);
        }
    }

    public static partial class ParameterFilterRuleFactory
    {
        private static int Cmp(Parameter p, object v, bool caseSensitive = true)
        {
            switch (v)
            {
                case ElementId id: return p.StorageType == StorageType.ElementId ? p.AsElementId().Value.CompareTo(id.Value) : int.MinValue;
                case int i: return p.StorageType == StorageType.Integer ? p.AsInteger().CompareTo(i) : p.StorageType == StorageType.Double ? p.AsDouble().CompareTo(i) : int.MinValue;
                case string s: return p.StorageType == StorageType.String ? string.Compare(p.AsString() ?? "", s, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) : int.MinValue;
                default: return int.MinValue;
            }
        }

        private static bool Near(Parameter p, double v, double eps) => p.StorageType == StorageType.Double && Math.Abs(p.AsDouble() - v) <= eps;

        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterRule(parameter, p => Cmp(p, value) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterRule(parameter, p => Cmp(p, value) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterRule(parameter, p => Cmp(p, value, false) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => new FilterRule(parameter, p => Cmp(p, value, caseSensitive) == 0);
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => Near(p, value, epsilon));
        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) => new FilterRule(parameter, p => Cmp(p, value) != 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) => new FilterRule(parameter, p => Cmp(p, value) != 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) => new FilterRule(parameter, p => Cmp(p, value, false) != 0);
        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => !Near(p, value, epsilon));
        public static FilterRule CreateGreaterRule(ElementId parameter, int value) => new FilterRule(parameter, p => Cmp(p, value) > 0 && Cmp(p, value) != int.MinValue);
        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => p.StorageType == StorageType.Double && p.AsDouble() > value + epsilon);
        public static FilterRule CreateLessRule(ElementId parameter, int value) => new FilterRule(parameter, p => Cmp(p, value) < 0 && Cmp(p, value) != int.MinValue);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new FilterRule(parameter, p => p.StorageType == StorageType.Double && p.AsDouble() < value - epsilon);
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterRule(parameter, p => (p.AsString() ?? "").IndexOf(value ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        public static FilterRule CreateContainsRule(ElementId parameter, string value, bool caseSensitive) => new FilterRule(parameter, p => (p.AsString() ?? "").IndexOf(value ?? "", caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static partial class ParameterFilterUtilities
    {
        public static ICollection<ElementId> GetAllFilterableCategories() =>
            Category.AllBuiltIn().Where(c => c.CategoryType == CategoryType.Model).Select(c => c.Id).ToList();

    }

    public partial class ParameterValue
    {
        internal ParameterValue() { }
    }

    public partial class DoubleParameterValue : ParameterValue
    {
        public DoubleParameterValue() { }
        public DoubleParameterValue(double value) { Value = value; }
        public double Value { get; set; }
    }

    public partial class IntegerParameterValue : ParameterValue
    {
        public IntegerParameterValue() { }
        public IntegerParameterValue(int value) { Value = value; }
        public int Value { get; set; }
    }

    public partial class StringParameterValue : ParameterValue
    {
        public StringParameterValue() { }
        public StringParameterValue(string value) { Value = value; }
        public string Value { get; set; }
    }

    public partial class ElementIdParameterValue : ParameterValue
    {
        public ElementIdParameterValue() { }
        public ElementIdParameterValue(ElementId value) { Value = value; }
        public ElementId Value { get; set; }
    }
}
