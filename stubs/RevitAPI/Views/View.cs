// Stand-in for Revit's API: views (plans, sections, 3D, drafting, sheets), view family types, view ranges, crop, templates, filters and graphic overrides, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private ViewType _viewType = ViewType.Undefined;
        private bool _isTemplate;
        private ElementId _templateId = ElementId.InvalidElementId;
        private ViewDiscipline _discipline = ViewDiscipline.Coordination;
        private ViewDetailLevel _detailLevel = ViewDetailLevel.Medium;
        private BoundingBoxXYZ _cropBox = new BoundingBoxXYZ(new XYZ(-50, -50, -50), new XYZ(50, 50, 50));
        private bool _cropActive;
        private bool _cropVisible;
        private ElementId _primaryViewId = ElementId.InvalidElementId;
        internal Dictionary<long, OverrideGraphicSettings> CategoryOverridesInternal = new Dictionary<long, OverrideGraphicSettings>();
        internal Dictionary<long, OverrideGraphicSettings> ElementOverridesInternal = new Dictionary<long, OverrideGraphicSettings>();
        internal HashSet<long> HiddenCategoriesInternal = new HashSet<long>();
        internal List<ElementId> FilterIdsInternal = new List<ElementId>();
        internal Dictionary<long, OverrideGraphicSettings> FilterOverridesInternal = new Dictionary<long, OverrideGraphicSettings>();
        internal Dictionary<long, bool> FilterVisibilityInternal = new Dictionary<long, bool>();
        internal Dictionary<long, bool> FilterEnabledInternal = new Dictionary<long, bool>();
        internal HashSet<long> NonControlledInternal = new HashSet<long>();
        internal Dictionary<long, ElementId> ColorSchemesInternal = new Dictionary<long, ElementId>();

        /// <summary>The template parameters a view template lists (by BuiltInParameter value).</summary>
        internal static readonly BuiltInParameter[] TemplateParameterList =
        {
            BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC, BuiltInParameter.VIEW_DISCIPLINE, BuiltInParameter.VIEW_DETAIL_LEVEL,
            BuiltInParameter.VIS_GRAPHICS_FILTERS, BuiltInParameter.VIEWER_CROP_REGION, BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP,
            BuiltInParameter.PLAN_VIEW_RANGE, BuiltInParameter.VIEW_PHASE,
        };

        public View() { SetCategory(BuiltInCategory.OST_Views); }

        public ViewType ViewType { get => _viewType; internal set => _viewType = value; }

        public bool IsTemplate { get => _isTemplate; internal set => _isTemplate = value; }

        public ElementId ViewTemplateId
        {
            get => _templateId;
            set
            {
                Document?.CheckModifiable();
                var id = value ?? ElementId.InvalidElementId;
                if (id != ElementId.InvalidElementId && !IsValidViewTemplate(id))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a valid view template for this view.");
                Change(() => _templateId, v => _templateId = v, id);
            }
        }

        public bool IsValidViewTemplate(ElementId templateId) =>
            Document?.GetElement(templateId) is View t && t.IsTemplate && t.ViewType == ViewType;

        public int Scale
        {
            get => get_Parameter(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC)?.AsInteger() ?? 100;
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The scale must be positive.");
                Document?.CheckModifiable();
                SetParam(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC, value);
                SetParam(BuiltInParameter.VIEW_SCALE, value);
            }
        }

        public bool HasViewDiscipline() => !(this is ViewSheet || this is TableView || this is ViewDrafting);

        public ViewDiscipline Discipline
        {
            get => _discipline;
            set { Document?.CheckModifiable(); Change(() => _discipline, v => _discipline = v, value); SetParam(BuiltInParameter.VIEW_DISCIPLINE, (int)value); }
        }

        public ViewDetailLevel DetailLevel
        {
            get => _detailLevel;
            set { Document?.CheckModifiable(); Change(() => _detailLevel, v => _detailLevel = v, value); }
        }

        public Level GenLevel => Document?.GetElement(LevelId) as Level;

        public bool CanBePrinted => !IsTemplate && !(this is TableView) && ViewType != ViewType.ProjectBrowser
            && ViewType != ViewType.SystemBrowser && ViewType != ViewType.Internal && ViewType != ViewType.Undefined;

        // ---- crop ----

        /// <summary>The view's own crop box, or the one its scope box gives (a plan keeps its own depth).</summary>
        public BoundingBoxXYZ CropBox
        {
            get
            {
                var scopeId = ParamList.FirstOrDefault(p => p.BuiltIn == BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId();
                var scope = scopeId == null || scopeId == ElementId.InvalidElementId ? null : Document?.GetElement(scopeId)?.get_BoundingBox(null);
                if (scope == null) return new BoundingBoxXYZ(_cropBox.Min, _cropBox.Max) { Transform = _cropBox.Transform };
                var toView = _cropBox.Transform.Inverse;
                var b = BoundingBoxXYZ.Of(new[] { scope.Min.X, scope.Max.X }.SelectMany(x => new[] { scope.Min.Y, scope.Max.Y }
                    .SelectMany(y => new[] { scope.Min.Z, scope.Max.Z }.Select(z => toView.OfPoint(new XYZ(x, y, z))))));
                if (this is ViewPlan) b = new BoundingBoxXYZ(new XYZ(b.Min.X, b.Min.Y, _cropBox.Min.Z), new XYZ(b.Max.X, b.Max.Y, _cropBox.Max.Z));
                return new BoundingBoxXYZ(b.Min, b.Max) { Transform = _cropBox.Transform };
            }
            set
            {
                Document?.CheckModifiable();
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                var copy = new BoundingBoxXYZ(value.Min, value.Max) { Transform = value.Transform ?? Transform.Identity };
                Change(() => _cropBox, v => _cropBox = v, copy);
            }
        }

        public bool CropBoxActive
        {
            get => _cropActive;
            set { Document?.CheckModifiable(); Change(() => _cropActive, v => _cropActive = v, value); SetParam(BuiltInParameter.VIEWER_CROP_REGION, value ? 1 : 0); }
        }

        public bool CropBoxVisible
        {
            get => _cropVisible;
            set { Document?.CheckModifiable(); Change(() => _cropVisible, v => _cropVisible = v, value); }
        }

        public ViewCropRegionShapeManager GetCropRegionShapeManager() => new ViewCropRegionShapeManager(this);

        /// <summary>Plans, sections and 3D views carry the Scope Box parameter, none assigned until it is set.</summary>
        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            if (!(this is ViewPlan || this is View3D || ViewType == ViewType.Section) || ParamList.Any(p => p.BuiltIn == BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)) return;
            var scope = new Parameter(this, new InternalDefinition("Scope Box", BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, SpecOf(StorageType.ElementId), StorageType.ElementId), StorageType.ElementId, false);
            scope.SetDerived(ElementId.InvalidElementId);
            ParamList.Add(scope);
        }

        public XYZ ViewDirection => this is ViewPlan ? -XYZ.BasisZ : _cropBox.Transform.BasisZ;
        public XYZ UpDirection => this is ViewPlan ? XYZ.BasisY : _cropBox.Transform.BasisY;
        public XYZ RightDirection => this is ViewPlan ? XYZ.BasisX : _cropBox.Transform.BasisX;
        public XYZ Origin => _cropBox.Transform.Origin;

        // ---- dependents ----

        public ElementId GetPrimaryViewId() => _primaryViewId;

        public ICollection<ElementId> GetDependentViewIds() =>
            Document == null ? new List<ElementId>() : Document.AllElements.OfType<View>().Where(v => v._primaryViewId == Id).Select(v => v.Id).ToList();

        public bool CanViewBeDuplicated(ViewDuplicateOption option) =>
            !IsTemplate && !(this is ViewSheet && option == ViewDuplicateOption.AsDependent)
            && (option != ViewDuplicateOption.AsDependent || _primaryViewId == ElementId.InvalidElementId);

        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            var copy = (View)Document.CloneElement(this);
            copy.Name = UniqueName(Document, Name + (option == ViewDuplicateOption.AsDependent ? " - Dependent" : " Copy"));
            if (option == ViewDuplicateOption.AsDependent) copy._primaryViewId = Id;
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.AllElements.Where(e => e.OwnerViewId == Id && !(e is View)).ToList())
                {
                    var d = Document.CloneElement(e);
                    d.OwnerViewId = copy.Id;
                }
            return copy.Id;
        }

        internal override void OnClonedInternal(Element source)
        {
            base.OnClonedInternal(source);
            if (!(source is View v)) return;
            _viewType = v._viewType; _isTemplate = v._isTemplate; _templateId = v._templateId; _discipline = v._discipline;
            _detailLevel = v._detailLevel; _cropBox = v.CropBox; _cropActive = v._cropActive; _cropVisible = v._cropVisible;
            CategoryOverridesInternal = v.CategoryOverridesInternal.ToDictionary(k => k.Key, k => new OverrideGraphicSettings(k.Value));
            HiddenCategoriesInternal = new HashSet<long>(v.HiddenCategoriesInternal);
            FilterIdsInternal = v.FilterIdsInternal.ToList();
            FilterOverridesInternal = v.FilterOverridesInternal.ToDictionary(k => k.Key, k => new OverrideGraphicSettings(k.Value));
            FilterVisibilityInternal = new Dictionary<long, bool>(v.FilterVisibilityInternal);
            FilterEnabledInternal = new Dictionary<long, bool>(v.FilterEnabledInternal);
            NonControlledInternal = new HashSet<long>(v.NonControlledInternal);
            CloneKindInternal(v);
        }

        internal virtual void CloneKindInternal(View source) { }

        internal static string UniqueName(Document doc, string name)
        {
            var names = new HashSet<string>(doc.AllElements.OfType<View>().Select(v => v.Name));
            if (!names.Contains(name)) return name;
            for (int i = 1; ; i++) if (!names.Contains(name + " " + i)) return name + " " + i;
        }

        // ---- templates ----

        public View CreateViewTemplate()
        {
            Document.CheckModifiable();
            var t = (View)Document.CloneElement(this);
            t._isTemplate = true;
            t._templateId = ElementId.InvalidElementId;
            t.Name = UniqueName(Document, "View Template - " + Name);
            return t;
        }

        /// <summary>
        /// Every template in this stub lists the same fixed set of parameters, whatever kind of
        /// view it was made from. In Revit, the parameters a template controls depend on the kind
        /// of view behind it, so a plan template and a 3D template list different ids.
        /// </summary>
        public ICollection<ElementId> GetTemplateParameterIds() =>
            IsTemplate ? TemplateParameterList.Select(b => new ElementId(b)).ToList() : new List<ElementId>();

        public ICollection<ElementId> GetNonControlledTemplateParameterIds() =>
            IsTemplate ? NonControlledInternal.Select(v => new ElementId(v)).ToList() : new List<ElementId>();

        public bool AreGraphicsOverridesAllowed() => !(this is ViewSheet) && !(this is TableView);

        // ---- visibility / graphics ----

        public bool CanCategoryBeHidden(ElementId categoryId) => categoryId != null && categoryId != ElementId.InvalidElementId;

        public bool GetCategoryHidden(ElementId categoryId) => categoryId != null && HiddenCategoriesInternal.Contains(categoryId.Value);

        /// <summary>
        /// The stub hides or shows any category without checking whether that category can be
        /// hidden in this view. Revit throws an ArgumentException for a category that cannot be
        /// hidden there. In this stub, a null id fails on .Value instead of giving Revit's
        /// ArgumentNullException.
        /// </summary>
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document?.CheckModifiable();
            var old = new HashSet<long>(HiddenCategoriesInternal);
            Document?.RecordUndo(() => HiddenCategoriesInternal = old);
            if (hide) HiddenCategoriesInternal.Add(categoryId.Value); else HiddenCategoriesInternal.Remove(categoryId.Value);
        }

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            CategoryOverridesInternal.TryGetValue(categoryId.Value, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!AreGraphicsOverridesAllowed()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view does not allow graphic overrides.");
            SetIn(CategoryOverridesInternal, categoryId, overrideGraphicSettings);
        }

        /// <summary>
        /// Element overrides go straight into the map, with no AreGraphicsOverridesAllowed check.
        /// Category overrides do get that check. Revit rejects element overrides in views that do
        /// not allow graphic overrides, such as sheets and schedules; here, such calls succeed.
        /// </summary>
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings) =>
            SetIn(ElementOverridesInternal, elementId, overrideGraphicSettings);

        private void SetIn(Dictionary<long, OverrideGraphicSettings> map, ElementId id, OverrideGraphicSettings o)
        {
            Document?.CheckModifiable();
            var key = id.Value;
            bool had = map.TryGetValue(key, out var old);
            Document?.RecordUndo(() => { if (had) map[key] = old; else map.Remove(key); });
            map[key] = new OverrideGraphicSettings(o ?? new OverrideGraphicSettings());
        }

        // ---- filters ----

        public ICollection<ElementId> GetFilters() => FilterIdsInternal.ToList();

        public bool IsFilterApplied(ElementId filterElementId) => FilterIdsInternal.Contains(filterElementId);

        public void AddFilter(ElementId filterElementId)
        {
            Document?.CheckModifiable();
            if (!(Document?.GetElement(filterElementId) is FilterElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a filter.");
            if (IsFilterApplied(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to the view.");
            FilterIdsInternal.Add(filterElementId);
            Document?.RecordUndo(() => FilterIdsInternal.Remove(filterElementId));
        }

        public void RemoveFilter(ElementId filterElementId)
        {
            Document?.CheckModifiable();
            int i = FilterIdsInternal.IndexOf(filterElementId);
            if (i < 0) return;
            FilterIdsInternal.RemoveAt(i);
            Document?.RecordUndo(() => FilterIdsInternal.Insert(i, filterElementId));
        }

        private void CheckFilter(ElementId filterElementId)
        {
            if (!IsFilterApplied(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
        }

        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId)
        {
            CheckFilter(filterElementId);
            return FilterOverridesInternal.TryGetValue(filterElementId.Value, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        }

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            CheckFilter(filterElementId);
            SetIn(FilterOverridesInternal, filterElementId, overrideGraphicSettings);
        }

        public bool GetFilterVisibility(ElementId filterElementId) { CheckFilter(filterElementId); return !FilterVisibilityInternal.TryGetValue(filterElementId.Value, out var v) || v; }

        public void SetFilterVisibility(ElementId filterElementId, bool visibility) { CheckFilter(filterElementId); SetFlag(FilterVisibilityInternal, filterElementId, visibility); }

        public bool GetIsFilterEnabled(ElementId filterElementId) { CheckFilter(filterElementId); return !FilterEnabledInternal.TryGetValue(filterElementId.Value, out var v) || v; }

        public void SetIsFilterEnabled(ElementId filterElementId, bool enable) { CheckFilter(filterElementId); SetFlag(FilterEnabledInternal, filterElementId, enable); }

        private void SetFlag(Dictionary<long, bool> map, ElementId id, bool value)
        {
            Document?.CheckModifiable();
            bool had = map.TryGetValue(id.Value, out var old);
            Document?.RecordUndo(() => { if (had) map[id.Value] = old; else map.Remove(id.Value); });
            map[id.Value] = value;
        }

        // ---- colour schemes ----

        public bool CanApplyColorFillScheme(ElementId categoryId, ElementId schemeId) =>
            Document?.GetElement(schemeId) is ColorFillScheme s && s.CategoryId == categoryId && (this is ViewPlan || this is ViewSection);

        public void SetColorFillSchemeId(ElementId categoryId, ElementId schemeId)
        {
            Document?.CheckModifiable();
            bool had = ColorSchemesInternal.TryGetValue(categoryId.Value, out var old);
            Document?.RecordUndo(() => { if (had) ColorSchemesInternal[categoryId.Value] = old; else ColorSchemesInternal.Remove(categoryId.Value); });
            ColorSchemesInternal[categoryId.Value] = schemeId;
        }

        // ---- temporary modes ----

        public bool IsTemporaryHideIsolateActive() => false;

        /// <summary>
        /// Always false in this stub, for every mode. In Revit, this reports whether the view is
        /// currently in the given temporary mode, such as temporary hide/isolate, so it can be
        /// true.
        /// </summary>
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => false;

        // ---- JSON ----

        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["viewType"] = _viewType.ToString();
            if (_isTemplate) extra["isTemplate"] = true;
            if (_templateId != ElementId.InvalidElementId) extra["templateId"] = _templateId.Value;
            if (_primaryViewId != ElementId.InvalidElementId) extra["primaryViewId"] = _primaryViewId.Value;
            extra["discipline"] = _discipline.ToString();
            extra["cropActive"] = _cropActive;
            extra["cropBox"] = new JArray(_cropBox.Min.X, _cropBox.Min.Y, _cropBox.Min.Z, _cropBox.Max.X, _cropBox.Max.Y, _cropBox.Max.Z);
            if (HiddenCategoriesInternal.Count > 0) extra["hiddenCategories"] = new JArray(HiddenCategoriesInternal);
            if (FilterIdsInternal.Count > 0) extra["filters"] = new JArray(FilterIdsInternal.Select(f => f.Value));
            WriteKindExtra(extra);
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse<ViewType>((string)extra["viewType"], out var vt)) _viewType = vt;
            _isTemplate = (bool?)extra["isTemplate"] ?? false;
            _templateId = new ElementId((long?)extra["templateId"] ?? -1);
            _primaryViewId = new ElementId((long?)extra["primaryViewId"] ?? -1);
            if (Enum.TryParse<ViewDiscipline>((string)extra["discipline"], out var d)) _discipline = d;
            _cropActive = (bool?)extra["cropActive"] ?? false;
            if (extra["cropBox"] is JArray cb && cb.Count == 6)
                _cropBox = new BoundingBoxXYZ(new XYZ((double)cb[0], (double)cb[1], (double)cb[2]), new XYZ((double)cb[3], (double)cb[4], (double)cb[5]));
            if (extra["hiddenCategories"] is JArray hc) HiddenCategoriesInternal = new HashSet<long>(hc.Select(x => (long)x));
            if (extra["filters"] is JArray fs) FilterIdsInternal = fs.Select(x => new ElementId((long)x)).ToList();
            ReadKindExtra(extra);
        }

        internal virtual void WriteKindExtra(JObject extra) { }
        internal virtual void ReadKindExtra(JObject extra) { }

        /// <summary>Adds a view of the given kind, named uniquely, with the type's scale.</summary>
        internal static T AddView<T>(Document doc, T view, ViewType type, ElementId typeId, string baseName) where T : View
        {
            doc.CheckModifiable();
            view._viewType = type;
            view.TypeIdInternal = typeId ?? ElementId.InvalidElementId;
            view.Name = UniqueName(doc, baseName);
            doc.AddElement(view);
            if (!(view is ViewSheet) && !(view is TableView)) view.SetParam(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC, 100);
            view.SetParam(BuiltInParameter.VIEW_DETAIL_LEVEL, (int)ViewDetailLevel.Medium);
            if (doc.GetElement(typeId) is ViewFamilyType vft && vft.DefaultTemplateId != ElementId.InvalidElementId)
                view._templateId = vft.DefaultTemplateId;
            return view;
        }

    }

    public partial class ViewFamilyType
    {
        private ViewFamily _family = ViewFamily.Invalid;
        private ElementId _defaultTemplateId = ElementId.InvalidElementId;

        public ViewFamily ViewFamily { get => _family; internal set => _family = value; }

        public ElementId DefaultTemplateId
        {
            get => _defaultTemplateId;
            set { Document?.CheckModifiable(); Change(() => _defaultTemplateId, v => _defaultTemplateId = v, value ?? ElementId.InvalidElementId); }
        }

        internal override void OnClonedInternal(Element source)
        {
            base.OnClonedInternal(source);
            if (source is ViewFamilyType t) { _family = t._family; _defaultTemplateId = t._defaultTemplateId; }
        }

        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["viewFamily"] = _family.ToString(); }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (Enum.TryParse<ViewFamily>((string)extra["viewFamily"], out var f)) _family = f;
        }

        internal static ViewFamilyType Require(Document doc, ElementId typeId, params ViewFamily[] families)
        {
            if (!(doc.GetElement(typeId) is ViewFamilyType t) || (families.Length > 0 && !families.Contains(t.ViewFamily)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a view family type of the required view family.");
            return t;
        }
    }

    public partial class ViewPlan
    {
        internal PlanViewRange RangeInternal;

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var t = ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan, ViewFamily.AreaPlan);
            if (!(document.GetElement(levelId) is Level level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var type = t.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : t.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
                : t.ViewFamily == ViewFamily.AreaPlan ? ViewType.AreaPlan : ViewType.FloorPlan;
            var v = new ViewPlan();
            v.LevelId = levelId;
            v.RangeInternal = PlanViewRange.Default(levelId, type == ViewType.CeilingPlan);
            return AddView(document, v, type, viewFamilyTypeId, level.Name + (type == ViewType.CeilingPlan ? " Ceiling" : ""));
        }

        public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId)
        {
            if (!(document.GetElement(levelId) is Level level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var t = document.AllElements.OfType<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.AreaPlan);
            var v = new ViewPlan { LevelId = levelId, RangeInternal = PlanViewRange.Default(levelId, false) };
            v.AreaSchemeIdInternal = areaSchemeId;
            return AddView(document, v, ViewType.AreaPlan, t?.Id, level.Name + " Area Plan");
        }

        /// <summary>For an area plan: the area scheme it shows.</summary>
        internal ElementId AreaSchemeIdInternal { get; set; } = ElementId.InvalidElementId;

        public PlanViewRange GetViewRange() => new PlanViewRange(RangeInternal ?? PlanViewRange.Default(LevelId, ViewType == ViewType.CeilingPlan));

        public void SetViewRange(PlanViewRange newViewRange)
        {
            Document?.CheckModifiable();
            var old = RangeInternal;
            Document?.RecordUndo(() => RangeInternal = old);
            RangeInternal = new PlanViewRange(newViewRange);
        }

        internal override void CloneKindInternal(View source)
        {
            if (source is ViewPlan p) { RangeInternal = p.RangeInternal == null ? null : new PlanViewRange(p.RangeInternal); AreaSchemeIdInternal = p.AreaSchemeIdInternal; }
        }

        internal override void WriteKindExtra(JObject extra)
        {
            var r = GetViewRange();
            extra["range"] = new JArray(((PlanViewPlane[])Enum.GetValues(typeof(PlanViewPlane)))
                .Select(pl => new JObject { ["plane"] = pl.ToString(), ["level"] = r.GetLevelId(pl).Value, ["offset"] = r.GetOffset(pl) }));
        }

        internal override void ReadKindExtra(JObject extra)
        {
            if (!(extra["range"] is JArray a)) return;
            var r = PlanViewRange.Default(LevelId, ViewType == ViewType.CeilingPlan);
            foreach (var o in a)
                if (Enum.TryParse<PlanViewPlane>((string)o["plane"], out var pl))
                { r.SetLevelId(pl, new ElementId((long)o["level"])); r.SetOffset(pl, (double)o["offset"]); }
            RangeInternal = r;
        }
    }

    public partial class PlanViewRange
    {
        public static ElementId Current => new ElementId(-1L);

        private readonly Dictionary<PlanViewPlane, ElementId> _levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>();

        internal PlanViewRange() { }

        internal PlanViewRange(PlanViewRange source)
        {
            foreach (var kv in source._levels) _levels[kv.Key] = kv.Value;
            foreach (var kv in source._offsets) _offsets[kv.Key] = kv.Value;
        }

        internal static PlanViewRange Default(ElementId levelId, bool ceiling)
        {
            var r = new PlanViewRange();
            foreach (PlanViewPlane p in Enum.GetValues(typeof(PlanViewPlane))) r._levels[p] = levelId;
            double ft = 1 / 0.3048;
            r._offsets[PlanViewPlane.TopClipPlane] = 2.3 * ft;
            r._offsets[PlanViewPlane.CutPlane] = ceiling ? 2.3 * ft : 1.2 * ft;
            r._offsets[PlanViewPlane.BottomClipPlane] = ceiling ? 2.3 * ft : 0;
            r._offsets[PlanViewPlane.UnderlayBottom] = 0;
            r._offsets[PlanViewPlane.ViewDepthPlane] = ceiling ? 2.3 * ft : 0;
            return r;
        }

        public ElementId GetLevelId(PlanViewPlane planViewPlane) => _levels.TryGetValue(planViewPlane, out var id) ? id : ElementId.InvalidElementId;

        public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _levels[planViewPlane] = levelId ?? ElementId.InvalidElementId;

        public double GetOffset(PlanViewPlane planViewPlane) => _offsets.TryGetValue(planViewPlane, out var o) ? o : 0;

        public void SetOffset(PlanViewPlane planViewPlane, double offset) => _offsets[planViewPlane] = offset;

        /// <summary>
        /// Always true in this stub. Revit's IsValidObject turns false once the underlying object
        /// has been disposed or is no longer valid.
        /// </summary>
        public bool IsValidObject => true;
    }

    public partial class ViewSection
    {
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Section);
            if (sectionBox == null || sectionBox.Max.X <= sectionBox.Min.X || sectionBox.Max.Y <= sectionBox.Min.Y || sectionBox.Max.Z <= sectionBox.Min.Z)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The section box is empty.");
            var v = new ViewSection();
            v.CropBox = sectionBox;
            v.CropBoxActive = false;
            AddView(document, v, ViewType.Section, viewFamilyTypeId, "Section");
            using (document.Unchecked()) { v.CropBox = sectionBox; v.CropBoxActive = true; }
            return v;
        }

        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
        {
            if (!(document.GetElement(parentViewId) is View parent)) throw new Autodesk.Revit.Exceptions.ArgumentException("parentViewId is not a view.");
            ViewFamilyType.Require(document, viewFamilyTypeId);
            var box = new BoundingBoxXYZ(new XYZ(Math.Min(point1.X, point2.X), Math.Min(point1.Y, point2.Y), -50), new XYZ(Math.Max(point1.X, point2.X), Math.Max(point1.Y, point2.Y), 50));
            View v = parent is ViewPlan ? (View)new ViewPlan { LevelId = parent.LevelId, RangeInternal = ((ViewPlan)parent).GetViewRange() } : new ViewSection();
            AddView(document, v, parent.ViewType == ViewType.FloorPlan || parent.ViewType == ViewType.CeilingPlan ? parent.ViewType : ViewType.Detail, viewFamilyTypeId, "Callout of " + parent.Name);
            using (document.Unchecked()) { v.CropBox = box; v.CropBoxActive = true; }
            return v;
        }

    }

    public partial class View3D
    {
        private bool _perspective;
        private BoundingBoxXYZ _sectionBox;
        private bool _sectionBoxActive;

        public bool IsPerspective => _perspective;

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.ThreeDimensional);
            return AddView(document, new View3D(), ViewType.ThreeD, viewFamilyTypeId, "{3D}");
        }

        public bool IsSectionBoxActive
        {
            get => _sectionBoxActive;
            set { Document?.CheckModifiable(); Change(() => _sectionBoxActive, x => _sectionBoxActive = x, value); }
        }

        internal override void CloneKindInternal(View source)
        {
            if (source is View3D v) { _perspective = v._perspective; _sectionBox = v._sectionBox; _sectionBoxActive = v._sectionBoxActive; }
        }
    }

    public partial class ViewDrafting
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            var t = ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Drafting, ViewFamily.Legend);
            return AddView(document, new ViewDrafting(), t.ViewFamily == ViewFamily.Legend ? ViewType.Legend : ViewType.DraftingView, viewFamilyTypeId,
                t.ViewFamily == ViewFamily.Legend ? "Legend" : "Drafting View");
        }
    }

    public partial class ViewSheet
    {
        public string SheetNumber
        {
            get => get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString() ?? "";
            set
            {
                Document?.CheckModifiable();
                var v = (value ?? "").Trim();
                if (v.Length == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number cannot be empty.");
                if (Document != null && Document.AllElements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == v))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number '" + v + "' is already in use.");
                SetParam(BuiltInParameter.SHEET_NUMBER, v);
            }
        }

        public override string Name
        {
            get => base.Name;
            set { base.Name = value; if (Document != null) SetParam(BuiltInParameter.SHEET_NAME, value ?? ""); }
        }

        public bool IsPlaceholder { get; internal set; }

        /// <summary>
        /// Every sheet returns the same fixed outline in this stub, whatever title block it
        /// carries. In Revit, the outline is each sheet's own extent in sheet coordinates.
        /// </summary>
        public BoundingBoxUV Outline => new BoundingBoxUV(0, 0, 841 / 304.8, 594 / 304.8);

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.CheckModifiable();
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId
                && !(document.GetElement(titleBlockTypeId) is FamilySymbol fs && fs.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks))
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            var sheet = AddView(document, new ViewSheet(), ViewType.DrawingSheet, null, "Unnamed");
            sheet.SetCategory(BuiltInCategory.OST_Sheets);
            int n = 101;
            var used = new HashSet<string>(document.AllElements.OfType<ViewSheet>().Select(s => s.SheetNumber));
            while (used.Contains("A" + n)) n++;
            sheet.SetParam(BuiltInParameter.SHEET_NUMBER, "A" + n);
            sheet.SetParam(BuiltInParameter.SHEET_NAME, sheet.Name);
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                var tb = new FamilyInstance();
                tb.SetCategory(BuiltInCategory.OST_TitleBlocks);
                tb.TypeIdInternal = titleBlockTypeId;
                tb.OwnerViewId = sheet.Id;
                tb.Name = document.GetElement(titleBlockTypeId).Name;
                document.AddElement(tb);
            }
            return sheet;
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));

        /// <summary>
        /// Only the ids set through SetAdditionalRevisionIds are returned here. Revit's
        /// GetAllRevisionIds also includes revisions shown by revision clouds on the sheet and on
        /// the views placed on it.
        /// </summary>
        public ISet<ElementId> GetAllRevisionIds() => new HashSet<ElementId>(AdditionalRevisionIdsInternal);

        public void SetAdditionalRevisionIds(ICollection<ElementId> revisionIds)
        {
            Document?.CheckModifiable();
            var old = AdditionalRevisionIdsInternal;
            Document?.RecordUndo(() => AdditionalRevisionIdsInternal = old);
            AdditionalRevisionIdsInternal = revisionIds.ToList();
        }

        internal List<ElementId> AdditionalRevisionIdsInternal = new List<ElementId>();

        internal override void WriteKindExtra(JObject extra) { if (IsPlaceholder) extra["placeholder"] = true; }
        internal override void ReadKindExtra(JObject extra) { IsPlaceholder = (bool?)extra["placeholder"] ?? false; }
    }

    public partial class ViewCropRegionShapeManager
    {
        private readonly View _view;
        internal ViewCropRegionShapeManager(View view) { _view = view; }
        internal List<CurveLoop> ShapeInternal;

        public bool ShapeSet => _view.CropShapeInternal != null;

        public IList<CurveLoop> GetCropShape()
        {
            if (_view.CropShapeInternal != null) return _view.CropShapeInternal.ToList();
            var b = _view.CropBox;
            var t = b.Transform;
            var pts = new[] { new XYZ(b.Min.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Min.Y, 0), new XYZ(b.Max.X, b.Max.Y, 0), new XYZ(b.Min.X, b.Max.Y, 0) }
                .Select(p => t.OfPoint(p)).ToArray();
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % 4]));
            return new List<CurveLoop> { loop };
        }

    }

    public partial class View
    {
        internal List<CurveLoop> CropShapeInternal;
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            if (other == null) return;
            ProjectionLineColor = other.ProjectionLineColor; CutLineColor = other.CutLineColor;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor; SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            CutForegroundPatternColor = other.CutForegroundPatternColor; CutForegroundPatternId = other.CutForegroundPatternId;
            SurfaceBackgroundPatternColor = other.SurfaceBackgroundPatternColor; SurfaceBackgroundPatternId = other.SurfaceBackgroundPatternId;
            ProjectionLineWeight = other.ProjectionLineWeight; CutLineWeight = other.CutLineWeight; ProjectionLinePatternId = other.ProjectionLinePatternId;
            Halftone = other.Halftone; Transparency = other.Transparency; DetailLevel = other.DetailLevel;
            IsSurfaceForegroundPatternVisible = other.IsSurfaceForegroundPatternVisible; IsCutForegroundPatternVisible = other.IsCutForegroundPatternVisible;
        }

        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceBackgroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public int ProjectionLineWeight { get; private set; } = -1;
        public int CutLineWeight { get; private set; } = -1;
        public bool Halftone { get; private set; }
        public int Transparency { get; private set; }
        public ViewDetailLevel DetailLevel { get; private set; } = ViewDetailLevel.Undefined;
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public bool IsCutForegroundPatternVisible { get; private set; } = true;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color ?? Color.InvalidColorValue; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color ?? Color.InvalidColorValue; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color ?? Color.InvalidColorValue; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId ?? ElementId.InvalidElementId; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color ?? Color.InvalidColorValue; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { CutForegroundPatternId = fillPatternId ?? ElementId.InvalidElementId; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int lineWeight) { ProjectionLineWeight = CheckWeight(lineWeight); return this; }
        public OverrideGraphicSettings SetCutLineWeight(int lineWeight) { CutLineWeight = CheckWeight(lineWeight); return this; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Transparency must be 0-100.");
            Transparency = transparency;
            return this;
        }

        private static int CheckWeight(int w)
        {
            if (w != -1 && (w < 1 || w > 16)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Line weight must be 1-16.");
            return w;
        }
    }

    public partial class FilterElement
    {
        internal FilterElement() { SetCategory(BuiltInCategory.OST_Views); }
    }

    public partial class ParameterFilterElement
    {
        private ElementFilter _filter;
        private List<ElementId> _categories = new List<ElementId>();

        internal ParameterFilterElement() { }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
            => Create(document, name, categories, null);

        /// <summary>
        /// The elementFilter is stored without being checked by
        /// ElementFilterIsAcceptableForParameterFilterElement or AllRuleParametersApplicable. Revit
        /// throws an ArgumentException when the filter is not acceptable for a parameter filter
        /// element or its rules do not apply to the categories.
        /// </summary>
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            document.CheckModifiable();
            if (!IsNameUnique(document, name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A filter named '" + name + "' already exists.");
            if (categories == null || categories.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("categories is empty.");
            var f = new ParameterFilterElement { _filter = elementFilter, _categories = categories.ToList() };
            f.Name = name;
            return document.AddElement(f);
        }

        public static bool IsNameUnique(Document document, string name) =>
            !document.AllElements.OfType<FilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.Ordinal));

        /// <summary>
        /// Always true in this stub, whatever the categories and rules. Revit checks each rule's
        /// parameter against the given categories and returns false when one does not apply.
        /// </summary>
        public static bool AllRuleParametersApplicable(Document document, ICollection<ElementId> categories, ElementFilter elementFilter) => true;

        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter elementFilter) =>
            elementFilter == null || elementFilter is ElementParameterFilter || elementFilter is LogicalOrFilter || elementFilter is LogicalAndFilter;

        public ICollection<ElementId> GetCategories() => _categories.ToList();

        public bool SetElementFilter(ElementFilter elementFilter)
        {
            Document?.CheckModifiable();
            Change(() => _filter, v => _filter = v, elementFilter);
            return true;
        }

        internal override void OnClonedInternal(Element source)
        {
            base.OnClonedInternal(source);
            if (source is ParameterFilterElement p) { _filter = p._filter; _categories = p._categories.ToList(); }
        }
    }

    public partial class ColorFillScheme
    {
        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;
        public string Title { get; set; } = "";

        public ElementId Duplicate(string name)
        {
            var c = (ColorFillScheme)Document.CloneElement(this);
            c.Name = name;
            c.CategoryId = CategoryId;
            return c.Id;
        }
    }

    public partial class ElevationMarker
    {
        private readonly ElementId[] _views = { ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId };

        internal ElevationMarker() { SetCategory(BuiltInCategory.OST_Elev); }

        public int MaximumViewCount => 4;
        public bool IsAvailableIndex(int index) => index >= 0 && index < 4 && (_views[index] == ElementId.InvalidElementId || Document?.GetElement(_views[index]) == null);
        public ElementId GetViewId(int index) => index >= 0 && index < 4 ? _views[index] : ElementId.InvalidElementId;

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            ViewFamilyType.Require(document, viewFamilyTypeId, ViewFamily.Elevation);
            var m = new ElevationMarker { Location = new LocationPoint(origin) };
            m.TypeIdInternal = viewFamilyTypeId;
            m.ScaleInternal = initialViewScale;
            return document.AddElement(m);
        }

        internal int ScaleInternal { get; set; } = 100;

        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (!(document.GetElement(viewPlanId) is ViewPlan)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewPlanId is not a plan view.");
            if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("The index is not available on this marker.");
            var origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            double a = Math.PI / 2 * index;
            var dir = new XYZ(-Math.Sin(a + Math.PI / 2) * -1, Math.Cos(a + Math.PI / 2), 0);
            var look = new XYZ(Math.Cos(a + Math.PI), Math.Sin(a + Math.PI), 0);
            var t = Transform.Identity;
            t.Origin = origin;
            t.BasisZ = -look;
            t.BasisX = XYZ.BasisZ.CrossProduct(t.BasisZ).Normalize();
            t.BasisY = XYZ.BasisZ;
            var v = new ViewSection();
            View.AddView(document, v, ViewType.Elevation, GetTypeId(), "Elevation " + (index + 1));
            using (document.Unchecked())
            {
                v.CropBox = new BoundingBoxXYZ(new XYZ(-30, -10, 0), new XYZ(30, 30, 30)) { Transform = t };
                v.Scale = ScaleInternal;
                v.SetParam(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, 30.0);
            }
            _views[index] = v.Id;
            return v;
        }
    }
}
