// Stand-in for Revit's API: schedules (definition, fields, sort/group, table data computed from the document), viewports and schedules placed on sheets, written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>The id of a field within one schedule.</summary>
    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        internal ScheduleFieldId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId other) => other is object && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public partial class ViewSchedule
    {
        public ScheduleDefinition Definition { get; private set; }

        public bool IsTitleblockRevisionSchedule { get; internal set; }
        public bool IsInternalKeynoteSchedule { get; internal set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            document.CheckModifiable();
            if (categoryId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("categoryId");
            if (categoryId != ElementId.InvalidElementId && Category.GetCategory(document, categoryId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a schedulable category.");
            // Sheets and views are listed only by the list factories below.
            if (categoryId == new ElementId(BuiltInCategory.OST_Sheets) || categoryId == new ElementId(BuiltInCategory.OST_Views))
                throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a valid category for a regular schedule.");
            var vs = new ViewSchedule();
            vs.Definition = new ScheduleDefinition(vs, categoryId);
            string catName = categoryId == ElementId.InvalidElementId ? "Multi-Category" : Category.GetCategory(document, categoryId).Name;
            return AddView(document, vs, ViewType.Schedule, null, catName + " Schedule");
        }

        /// <summary>A schedule listing the document's sheets.</summary>
        public static ViewSchedule CreateSheetList(Document document) => CreateList(document, BuiltInCategory.OST_Sheets, "Sheet List");

        /// <summary>A schedule listing the document's views (not sheets, schedules or templates).</summary>
        public static ViewSchedule CreateViewList(Document document) => CreateList(document, BuiltInCategory.OST_Views, "View List");

        private static ViewSchedule CreateList(Document document, BuiltInCategory category, string name)
        {
            document.CheckModifiable();
            var vs = new ViewSchedule();
            vs.Definition = new ScheduleDefinition(vs, new ElementId(category));
            return AddView(document, vs, ViewType.Schedule, null, name);
        }

        public static ViewSchedule CreateKeynoteLegend(Document document)
        {
            var vs = CreateSchedule(document, new ElementId(BuiltInCategory.OST_KeynoteTags));
            vs.Name = UniqueName(document, "Keynote Legend");
            vs.ViewType = ViewType.Legend;
            return vs;
        }

        public TableData GetTableData() => new TableData(this);

        public string GetCellText(SectionType sectionType, int row, int column)
        {
            var sec = GetTableData().GetSectionData(sectionType);
            return sec.GetCellText(row, column);
        }

        /// <summary>Writes the body (headings and rows) as delimited text.</summary>
        public bool Export(string folder, string name, ViewScheduleExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Autodesk.Revit.Exceptions.ArgumentException("The folder does not exist: " + folder);
            options = options ?? new ViewScheduleExportOptions();
            var body = GetTableData().GetSectionData(SectionType.Body);
            var sb = new StringBuilder();
            if (options.Title) sb.AppendLine(Quote(Name, options));
            for (int r = 0; r < body.NumberOfRows; r++)
            {
                var cells = new List<string>();
                for (int c = 0; c < body.NumberOfColumns; c++) cells.Add(Quote(body.GetCellText(r, c), options));
                sb.AppendLine(string.Join(options.FieldDelimiter, cells));
            }
            File.WriteAllText(Path.Combine(folder, name), sb.ToString());
            return true;
        }

        private static string Quote(string s, ViewScheduleExportOptions o) =>
            o.TextQualifier == ExportTextQualifier.None ? s : (o.TextQualifier == ExportTextQualifier.DoubleQuote ? "\"" + s + "\"" : "'" + s + "'");

        internal override void CloneKindInternal(View source)
        {
            if (source is ViewSchedule s) Definition = s.Definition.CloneFor(this);
        }

        /// <summary>The rows of the body: the headings row, then one row per element (or per group when not itemized).</summary>
        internal List<List<string>> BodyRows()
        {
            var def = Definition;
            var fields = def.Fields.Where(f => !f.IsHidden).ToList();
            var rows = new List<List<string>>();
            if (def.ShowHeaders) rows.Add(fields.Select(f => f.ColumnHeading).ToList());
            var elements = def.ElementsInternal().ToList();
            // Sorting here only orders the rows. The ShowHeader, ShowFooter, ShowFooterCount,
            // ShowFooterTitle and ShowBlankLine flags on each sort/group field never add rows in
            // this stub, unlike Revit, which adds a header, footer or blank row for each group
            // when they are set.
            foreach (var sg in Enumerable.Range(0, def.GetSortGroupFieldCount()).Select(def.GetSortGroupField).Reverse())
            {
                var f = def.Fields.FirstOrDefault(x => x.FieldId == sg.FieldId);
                if (f == null) continue;
                elements = (sg.SortOrder == ScheduleSortOrder.Descending
                    ? elements.OrderByDescending(f.SortKeyOf, ScheduleField.SortOrderOfKeys)
                    : elements.OrderBy(f.SortKeyOf, ScheduleField.SortOrderOfKeys)).ToList();
            }
            var data = elements.Select(e => fields.Select(f => f.TextOf(e)).ToList()).ToList();
            // When not itemized, this stub merges only rows whose visible cells all match, and it
            // keeps the first of them. Revit instead combines the elements that share the values
            // of the sort/group fields.
            if (!def.IsItemized)
                data = data.GroupBy(r => string.Join("\u0001", r)).Select(g => g.First()).ToList();
            rows.AddRange(data);
            if (def.ShowGrandTotal)
                rows.Add(fields.Select((f, i) => f.DisplayType == ScheduleFieldDisplayType.Totals ? f.TotalOf(elements)
                    : i == 0 ? "Grand total: " + elements.Count : "").ToList());
            return rows;
        }

        /// <summary>
        /// The box of the schedule placed at a sheet point (its top left corner): a title row and the body's rows high, its
        /// columns wide, each column as wide as its longest text, in the default text type's size.
        /// </summary>
        internal BoundingBoxXYZ SheetBoxInternal(XYZ point)
        {
            var type = Document?.GetElement(Document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));
            // Column widths and row heights are fixed multiples of the default text size: 0.65 per
            // character and 1.6 per row, with 2.5 mm used when no text type is found. So the box
            // is a character-count estimate, not the extent of the schedule graphics Revit draws.
            double size = type?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 2.5 / 304.8, charW = size * 0.65, rowH = size * 1.6;
            var body = GetTableData().GetSectionData(SectionType.Body);
            double width = Enumerable.Range(0, body.NumberOfColumns)
                .Sum(c => (Enumerable.Range(0, body.NumberOfRows).Max(r => body.GetCellText(r, c).Length) + 2) * charW);
            width = Math.Max(width, (Name.Length + 2) * charW);
            double height = (1 + body.NumberOfRows) * rowH;
            return new BoundingBoxXYZ(new XYZ(point.X, point.Y - height, point.Z), new XYZ(point.X + width, point.Y, point.Z));
        }
    }

    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule _owner;
        internal readonly List<ScheduleField> Fields = new List<ScheduleField>();
        private readonly List<ScheduleSortGroupField> _sortGroup = new List<ScheduleSortGroupField>();
        private readonly List<ScheduleFilter> _filters = new List<ScheduleFilter>();
        private int _nextFieldId;

        internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId) { _owner = owner; CategoryId = categoryId; }

        internal ScheduleDefinition CloneFor(ViewSchedule owner)
        {
            var d = new ScheduleDefinition(owner, CategoryId)
            {
                IsItemized = IsItemized, ShowGrandTotal = ShowGrandTotal, ShowHeaders = ShowHeaders, _nextFieldId = _nextFieldId,
                IsKeySchedule = IsKeySchedule, IsMaterialTakeoff = IsMaterialTakeoff,
            };
            foreach (var f in Fields) d.Fields.Add(f.CloneFor(d));
            d._sortGroup.AddRange(_sortGroup.Select(s => new ScheduleSortGroupField(s)));
            d._filters.AddRange(_filters);
            return d;
        }

        private Document Doc => _owner.Document;

        public ElementId CategoryId { get; }
        public bool IsKeySchedule { get; internal set; }
        public bool IsMaterialTakeoff { get; internal set; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowHeaders { get; set; } = true;

        /// <summary>The parameters the category's elements carry, plus Count.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var list = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count, ElementId.InvalidElementId, "Count") };
            var seen = new HashSet<string>();
            // Schedulable fields here come only from the parameters of elements already in the
            // document. In a document with none of the category's elements, the list holds just
            // Count, Mark and Type, whereas Revit offers the category's fields whether or not any
            // elements exist.
            foreach (var e in ElementsInternal())
            {
                foreach (var p in e.ParamList)
                    if (seen.Add("i:" + p.Definition.Name)) list.Add(new SchedulableField(ScheduleFieldType.Instance, p.Id, p.Definition.Name));
                if (Doc.GetElement(e.GetTypeId()) is ElementType t)
                    foreach (var p in t.ParamList)
                        if (seen.Add("t:" + p.Definition.Name) && !seen.Contains("i:" + p.Definition.Name))
                            list.Add(new SchedulableField(ScheduleFieldType.ElementType, p.Id, p.Definition.Name));
            }
            foreach (var (bip, name) in new[] { (BuiltInParameter.ALL_MODEL_MARK, "Mark"), (BuiltInParameter.ELEM_TYPE_LABEL, "Type") })
                if (seen.Add("i:" + name)) list.Add(new SchedulableField(ScheduleFieldType.Instance, new ElementId(bip), name));
            return list;
        }

        internal IEnumerable<Element> ElementsInternal()
        {
            if (Doc == null) return Enumerable.Empty<Element>();
            if (CategoryId == new ElementId(BuiltInCategory.OST_Sheets))
                return Doc.AllElements.OfType<ViewSheet>().Where(v => !v.IsTemplate);
            if (CategoryId == new ElementId(BuiltInCategory.OST_Views))
                return Doc.AllElements.OfType<View>().Where(v => !v.IsTemplate && !(v is ViewSheet) && !(v is ViewSchedule));
            return Doc.AllElements.Where(e => !(e is ElementType) && !(e is View) && e.Category != null
                && (CategoryId == ElementId.InvalidElementId ? e.Category.CategoryType == CategoryType.Model : e.Category.Id == CategoryId));
        }

        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int index) => Fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => Fields.First(f => f.FieldId == fieldId);
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            Doc?.CheckModifiable();
            var f = new ScheduleField(this, new ScheduleFieldId(_nextFieldId++), schedulableField);
            Fields.Add(f);
            Doc?.RecordUndo(() => Fields.Remove(f));
            return f;
        }

        public ScheduleField AddField(ScheduleFieldType fieldType) => AddField(fieldType, ElementId.InvalidElementId);

        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId)
        {
            var sf = GetSchedulableFields().FirstOrDefault(s => s.FieldType == fieldType && s.ParameterId == parameterId)
                ?? new SchedulableField(fieldType, parameterId, fieldType == ScheduleFieldType.Count ? "Count" : ParameterCatalog.NameOf((BuiltInParameter)(int)parameterId.Value));
            return AddField(sf);
        }

        public bool CanSortByField(ScheduleFieldId fieldId)
        {
            var f = Fields.FirstOrDefault(x => x.FieldId == fieldId);
            return f != null && f.FieldType != ScheduleFieldType.Count;
        }

        public int GetSortGroupFieldCount() => _sortGroup.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => new ScheduleSortGroupField(_sortGroup[index]);
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sortGroup.Select(s => new ScheduleSortGroupField(s)).ToList();

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            Doc?.CheckModifiable();
            if (!CanSortByField(sortGroupField.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field cannot be used to sort or group.");
            var s = new ScheduleSortGroupField(sortGroupField);
            _sortGroup.Add(s);
            Doc?.RecordUndo(() => _sortGroup.Remove(s));
        }

        /// <summary>
        /// Filters are only stored and copied. ElementsInternal and BodyRows never apply them, so
        /// the table data and export still include rows that Revit's schedule filters would remove.
        /// </summary>
        public void AddFilter(ScheduleFilter filter) { Doc?.CheckModifiable(); _filters.Add(filter); Doc?.RecordUndo(() => _filters.Remove(filter)); }
    }

    public partial class SchedulableField
    {
        private readonly string _name;

        public SchedulableField() : this(ScheduleFieldType.Instance, ElementId.InvalidElementId, "") { }
        public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId, fieldType.ToString()) { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) : this(fieldType, parameterId, null) { }

        internal SchedulableField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            FieldType = fieldType; ParameterId = parameterId ?? ElementId.InvalidElementId;
            _name = name ?? (ParameterId.Value < 0 && ParameterId != ElementId.InvalidElementId ? ParameterCatalog.NameOf((BuiltInParameter)(int)ParameterId.Value) : "");
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string GetName(Document document) => _name;
        internal string NameInternal => _name;

        public override bool Equals(object obj) => obj is SchedulableField s && s.FieldType == FieldType && s.ParameterId == ParameterId && s._name == _name;
        public override int GetHashCode() => (_name ?? "").GetHashCode() ^ (int)FieldType;
    }

    public partial class ScheduleField
    {
        private readonly ScheduleDefinition _def;
        private readonly SchedulableField _source;

        internal ScheduleField(ScheduleDefinition def, ScheduleFieldId id, SchedulableField source)
        {
            _def = def; FieldId = id; _source = source; ColumnHeading = source.NameInternal;
        }

        internal ScheduleField CloneFor(ScheduleDefinition def) =>
            new ScheduleField(def, FieldId, _source) { ColumnHeading = ColumnHeading, IsHidden = IsHidden, DisplayType = DisplayType };

        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType => _source.FieldType;
        public ElementId ParameterId => _source.ParameterId;
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public ScheduleFieldDisplayType DisplayType { get; set; } = ScheduleFieldDisplayType.Standard;
        public string GetName() => _source.NameInternal;

        public bool CanTotal()
        {
            if (FieldType == ScheduleFieldType.Count) return true;
            var e = _def.ElementsInternal().FirstOrDefault();
            return e != null && ParamOf(e)?.StorageType == StorageType.Double;
        }

        internal Parameter ParamOf(Element e)
        {
            Element owner = FieldType == ScheduleFieldType.ElementType ? e.Document?.GetElement(e.GetTypeId()) : e;
            if (owner == null) return null;
            if (ParameterId != ElementId.InvalidElementId && ParameterId.Value < 0)
            {
                var p = owner.get_Parameter((BuiltInParameter)(int)ParameterId.Value);
                if (p != null) return p;
            }
            return owner.LookupParameter(_source.NameInternal);
        }

        /// <summary>What a sort compares: the number of a numeric parameter, else the cell text.</summary>
        internal object SortKeyOf(Element e)
        {
            var p = FieldType == ScheduleFieldType.Count ? null : ParamOf(e);
            if (p != null && p.HasValue && p.StorageType == StorageType.Double) return p.AsDouble();
            if (p != null && p.HasValue && p.StorageType == StorageType.Integer) return (double)p.AsInteger();
            return TextOf(e);
        }

        /// <summary>Numbers by value, anything else by its text.</summary>
        internal static readonly IComparer<object> SortOrderOfKeys = Comparer<object>.Create((a, b) =>
            a is double x && b is double y ? x.CompareTo(y) : StringComparer.OrdinalIgnoreCase.Compare(Convert.ToString(a), Convert.ToString(b)));

        /// <summary>The column's total over the elements, shown as its values are.</summary>
        internal string TotalOf(List<Element> elements)
        {
            if (FieldType == ScheduleFieldType.Count) return elements.Count.ToString();
            var values = elements.Select(ParamOf).Where(p => p != null && p.HasValue && p.StorageType == StorageType.Double).ToList();
            if (values.Count == 0) return "";
            var unit = values[0].DisplayUnit();
            double sum = values.Sum(p => p.AsDouble());
            if (unit == null) return sum.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            string sym = UnitUtils.SymbolOf(unit);
            return UnitUtils.ConvertFromInternalUnits(sum, unit).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + (sym.Length > 0 ? " " + sym : "");
        }

        internal string TextOf(Element e)
        {
            if (FieldType == ScheduleFieldType.Count) return "1";
            if (ParameterId.Value == (long)BuiltInParameter.ELEM_TYPE_LABEL && ParamOf(e) == null) return e.Document?.GetElement(e.GetTypeId())?.Name ?? "";
            var p = ParamOf(e);
            if (p == null || !p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.ElementId: var id = p.AsElementId(); return e.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? "" : id.ToString());
                default: return p.AsValueString() ?? "";
            }
        }
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField() { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }

        internal ScheduleSortGroupField(ScheduleSortGroupField o)
        {
            FieldId = o.FieldId; SortOrder = o.SortOrder; ShowHeader = o.ShowHeader; ShowFooter = o.ShowFooter;
            ShowFooterCount = o.ShowFooterCount; ShowFooterTitle = o.ShowFooterTitle; ShowBlankLine = o.ShowBlankLine;
        }

        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowFooterCount { get; set; }
        public bool ShowFooterTitle { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    public class ScheduleFilter
    {
        public ScheduleFilter() { }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) { FieldId = fieldId; FilterType = filterType; Value = value; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public string Value { get; set; }
    }

    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, EndsWith, HasValue, HasNoValue }

    public partial class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        public TableSectionData GetSectionData(SectionType sectionType) => new TableSectionData(_schedule, sectionType);
        public TableSectionData GetSectionData(int section) => GetSectionData((SectionType)section);
    }

    public partial class TableSectionData
    {
        private readonly List<List<string>> _rows;

        internal TableSectionData(ViewSchedule schedule, SectionType section)
        {
            _rows = section == SectionType.Body ? schedule.BodyRows()
                : section == SectionType.Header ? new List<List<string>> { new List<string> { schedule.Name } }
                : new List<List<string>>();
        }

        public int NumberOfRows => _rows.Count;
        public int NumberOfColumns => _rows.Count == 0 ? 0 : _rows.Max(r => r.Count);

        public string GetCellText(int row, int column)
        {
            if (row < 0 || row >= _rows.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("row is out of range.");
            var r = _rows[row];
            return column >= 0 && column < r.Count ? r[column] ?? "" : "";
        }
    }

    public enum ExportTextQualifier { None, Quote, DoubleQuote }

    public partial class ViewScheduleExportOptions
    {
        public ViewScheduleExportOptions() { }
        public string FieldDelimiter { get; set; } = "\t";
        public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
        public bool Title { get; set; } = true;
    }

    public partial class Viewport
    {
        internal Viewport() { SetCategory(BuiltInCategory.OST_Viewports); }

        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        private XYZ _center = XYZ.Zero;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet sheet) || sheet.IsPlaceholder) return false;
            if (!(document.GetElement(viewId) is View view) || view.IsTemplate || view is ViewSheet || view is TableView) return false;
            bool onAnySheet = document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId);
            return !onAnySheet || view.ViewType == ViewType.Legend;
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.CheckModifiable();
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet (already placed, a schedule, a template, or not a sheet).");
            var vp = new Viewport { ViewId = viewId, _center = point ?? XYZ.Zero };
            vp.OwnerViewId = viewSheetId;
            vp.TypeIdInternal = document.AllElements.OfType<ElementType>().FirstOrDefault(t => t.FamilyName == "Viewport")?.Id ?? ElementId.InvalidElementId;
            vp.Name = document.GetElement(viewId).Name;
            document.AddElement(vp);
            vp.SetParam(BuiltInParameter.VIEWPORT_SHEET_NUMBER, (document.GetElement(viewSheetId) as ViewSheet)?.SheetNumber ?? "");
            return vp;
        }

        public XYZ GetBoxCenter() => _center;

        public ICollection<ElementId> GetValidTypes() =>
            Document.AllElements.OfType<ElementType>().Where(t => t.FamilyName == "Viewport").Select(t => t.Id).ToList();

        internal override void WriteExtra(Newtonsoft.Json.Linq.JObject extra)
        {
            base.WriteExtra(extra);
            extra["viewId"] = ViewId.Value;
            extra["center"] = new Newtonsoft.Json.Linq.JArray(_center.X, _center.Y, _center.Z);
        }

        internal override void ReadExtra(Newtonsoft.Json.Linq.JObject extra)
        {
            base.ReadExtra(extra);
            ViewId = new ElementId((long?)extra["viewId"] ?? -1);
            if (extra["center"] is Newtonsoft.Json.Linq.JArray c && c.Count == 3) _center = new XYZ((double)c[0], (double)c[1], (double)c[2]);
        }
    }

    public partial class ScheduleSheetInstance
    {
        internal ScheduleSheetInstance() { SetCategory(BuiltInCategory.OST_ScheduleGraphics); }

        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        private XYZ _point = XYZ.Zero;

        /// <summary>The schedule's top left corner on the sheet.</summary>
        public XYZ Point
        {
            get => _point;
            set { Document?.CheckModifiable(); Change(() => _point, v => _point = v, value ?? XYZ.Zero); }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => (Document?.GetElement(ScheduleId) as ViewSchedule)?.SheetBoxInternal(_point);

        internal override void OnLocationChangedInternal(Transform t)
        {
            base.OnLocationChangedInternal(t);
            Point = t.OfPoint(_point);
        }
        public bool IsTitleblockRevisionSchedule => (Document?.GetElement(ScheduleId) as ViewSchedule)?.IsTitleblockRevisionSchedule ?? false;

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            document.CheckModifiable();
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            if (!(document.GetElement(scheduleId) is ViewSchedule s)) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            var i = new ScheduleSheetInstance { ScheduleId = scheduleId, _point = origin ?? XYZ.Zero };
            i.OwnerViewId = viewSheetId;
            i.Name = s.Name;
            return document.AddElement(i);
        }
    }
}
