// Stand-in for Revit's API: Element, the base of everything a document holds, with its parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        private string _name = "";
        private Category _category;
        private ElementId _levelId = ElementId.InvalidElementId;
        private Location _location;
        private ElementId _typeId = ElementId.InvalidElementId;
        private bool _pinned;
        private ElementId _ownerViewId = ElementId.InvalidElementId;
        internal List<Parameter> ParamList = new List<Parameter>();

        public Element() { }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";

        /// <summary>An instance with no name of its own (wall, family instance...) is named by its type.</summary>
        public virtual string Name
        {
            get => NameFromTypeInternal ? Document.GetElement(_typeId).Name : _name;
            set { Change(() => _name, v => _name = v, value ?? ""); }
        }

        internal bool NameFromTypeInternal => _name.Length == 0 && !(this is ElementType) && Document?.GetElement(_typeId) is ElementType;

        /// <summary>A family's category is its FamilyCategory; the Family element itself has none.</summary>
        public Category Category => this is Family ? null : _category;
        internal Category CategoryInternal => _category;
        internal void SetCategory(BuiltInCategory c) => _category = Category.Get(c);
        internal void SetCategory(Category c) => _category = c;

        public virtual ElementId LevelId { get => _levelId; internal set => Change(() => _levelId, v => _levelId = v, value ?? ElementId.InvalidElementId); }

        public virtual Location Location { get => _location; internal set { if (value != null) value.Owner = this; Change(() => _location, v => _location = v, value); } }

        /// <summary>Type id, for the other areas (GetTypeId reads it).</summary>
        internal ElementId TypeIdInternal { get => _typeId; set => Change(() => _typeId, v => _typeId = v, value ?? ElementId.InvalidElementId); }

        /// <summary>The host (wall of a door, face owner...), for the other areas; deleting the host deletes this.</summary>
        internal ElementId HostIdInternal { get; set; } = ElementId.InvalidElementId;

        /// <summary>Explicit box set by a creator; otherwise the box comes from the location.</summary>
        internal BoundingBoxXYZ BoxInternal { get; set; }

        public ElementId GetTypeId() => _typeId;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Document?.CheckModifiable();
            // The type id is not checked against this element, so any id, even one of an unrelated
            // or missing element, is stored. Revit throws ArgumentException for a type id that is
            // not valid for the element.
            TypeIdInternal = typeId;
            return Id;
        }

        public bool IsValidObject => Document != null && Document.Contains(this);

        public bool Pinned { get => _pinned; set => Change(() => _pinned, v => _pinned = v, value); }

        public ElementId OwnerViewId { get => _ownerViewId; internal set => _ownerViewId = value ?? ElementId.InvalidElementId; }

        public bool ViewSpecific => _ownerViewId != ElementId.InvalidElementId;

        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId AssemblyInstanceId { get; internal set; } = ElementId.InvalidElementId;

        public WorksetId WorksetId { get; internal set; } = new WorksetId(0);

        public ElementId CreatedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => SetParam(BuiltInParameter.PHASE_CREATED, value);
        }

        public ElementId DemolishedPhaseId
        {
            get => get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId() ?? ElementId.InvalidElementId;
            set => SetParam(BuiltInParameter.PHASE_DEMOLISHED, value);
        }

        public ElementId DesignOptionId => get_Parameter(BuiltInParameter.DESIGN_OPTION_ID)?.AsElementId() ?? ElementId.InvalidElementId;

        public DesignOption DesignOption => Document?.GetElement(DesignOptionId) as DesignOption;

        /// <summary>
        /// The view is ignored, so every view gets the same box. The box is either the one set by a
        /// creator or one made from the location, and null when neither gives one. Revit returns
        /// the box as seen in the given view.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (BoxInternal != null) return BoxInternal.Copy();
            return Location?.BoxInternal();
        }

        public ParameterSet Parameters { get { EnsureDerivedParameters(); return new ParameterSet(ParamList); } }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            if (parameter == BuiltInParameter.INVALID) return null;
            EnsureDerivedParameters();
            return ParamList.FirstOrDefault(p => p.BuiltIn == parameter);
        }

        public Parameter get_Parameter(Guid guid) => ParamList.FirstOrDefault(p => p.GuidInternal == guid && guid != Guid.Empty);

        public Parameter get_Parameter(Definition definition)
        {
            if (definition == null) return null;
            if (definition is InternalDefinition idf && idf.BuiltInParameter != BuiltInParameter.INVALID) return get_Parameter(idf.BuiltInParameter);
            if (definition is ExternalDefinition ed) return get_Parameter(ed.GUID);
            return ParamList.FirstOrDefault(p => ReferenceEquals(p.Definition, definition)) ?? LookupParameter(definition.Name);
        }

        public Parameter get_Parameter(ForgeTypeId parameterTypeId)
        {
            if (parameterTypeId == null) return null;
            return ParamList.FirstOrDefault(p => p.Definition.ParameterTypeIdInternal == parameterTypeId);
        }

        public Parameter LookupParameter(string name)
        {
            EnsureDerivedParameters();
            return ParamList.FirstOrDefault(p => p.Definition.Name == name);
        }

        public IList<Parameter> GetParameters(string name) => ParamList.Where(p => p.Definition.Name == name).ToList();

        /// <summary>Creates or sets a built-in parameter (double, int, bool, string or ElementId value).</summary>
        internal Parameter SetParam(BuiltInParameter bip, object value)
        {
            var p = ParamList.FirstOrDefault(x => x.BuiltIn == bip);
            if (p == null)
            {
                var st = Parameter.StorageOf(value);
                var info = ParameterCatalog.Info(bip);
                p = new Parameter(this, new InternalDefinition(info.Name ?? ParameterCatalog.NameOf(bip), bip, info.Spec ?? SpecOf(st), st), st, info.ReadOnly);
                ParamList.Add(p);
                Document?.RecordUndo(() => ParamList.Remove(p));
            }
            p.SetRaw(value);
            return p;
        }

        /// <summary>Adds (or replaces the value of) a named parameter.</summary>
        internal Parameter AddParam(string name, StorageType st, object value, ForgeTypeId spec = null, bool readOnly = false)
        {
            var p = ParamList.FirstOrDefault(x => x.BuiltIn == BuiltInParameter.INVALID && x.Definition.Name == name);
            if (p == null)
            {
                p = new Parameter(this, new InternalDefinition(name, BuiltInParameter.INVALID, spec ?? SpecOf(st), st), st, readOnly);
                ParamList.Add(p);
                Document?.RecordUndo(() => ParamList.Remove(p));
            }
            p.SetRaw(value);
            return p;
        }

        internal void RemoveParam(Parameter p)
        {
            if (ParamList.Remove(p)) Document?.RecordUndo(() => ParamList.Add(p));
        }

        internal static ForgeTypeId SpecOf(StorageType st) =>
            st == StorageType.Double ? SpecTypeId.Number : st == StorageType.Integer ? SpecTypeId.Int.Integer
            : st == StorageType.String ? SpecTypeId.String.Text : st == StorageType.ElementId ? SpecTypeId.Reference.Material : new ForgeTypeId("");

        /// <summary>
        /// Derived parameters (type name, family name, type; workset when workshared), refreshed before a lookup; other areas
        /// override it for their own and call the base.
        /// </summary>
        internal virtual void EnsureDerivedParameters()
        {
            if (this is ElementType et)
            {
                Derived(BuiltInParameter.SYMBOL_NAME_PARAM, Name);
                Derived(BuiltInParameter.ALL_MODEL_TYPE_NAME, Name);
                Derived(BuiltInParameter.ALL_MODEL_FAMILY_NAME, et.FamilyName);
            }
            else if (_typeId != ElementId.InvalidElementId && Document?.GetElement(_typeId) is ElementType)
            {
                Derived(BuiltInParameter.ELEM_TYPE_PARAM, _typeId, false);
                Derived(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, _typeId, false);
            }
            if (!(this is ElementType) && Document?.IsWorkshared == true) Derived(BuiltInParameter.ELEM_PARTITION_PARAM, WorksetId.IntegerValue, false);
        }

        /// <summary>Creates or refreshes a derived built-in parameter without recording a change.</summary>
        internal void Derived(BuiltInParameter bip, object value, bool readOnly = true)
        {
            var p = ParamList.FirstOrDefault(x => x.BuiltIn == bip);
            if (p == null)
            {
                var st = Parameter.StorageOf(value);
                var info = ParameterCatalog.Info(bip);
                p = new Parameter(this, new InternalDefinition(info.Name ?? ParameterCatalog.NameOf(bip), bip, info.Spec ?? SpecOf(st), st), st, readOnly) { DerivedInternal = true };
                ParamList.Add(p);
            }
            if (p.DerivedInternal) p.SetDerived(value);
        }

        /// <summary>Ids of elements this one depends on: deleting any of them deletes this.</summary>
        internal virtual IEnumerable<ElementId> DependsOnInternal()
        {
            if (_ownerViewId != ElementId.InvalidElementId) yield return _ownerViewId;
            if (HostIdInternal != ElementId.InvalidElementId) yield return HostIdInternal;
            if (_typeId != ElementId.InvalidElementId) yield return _typeId;
            if (_levelId != ElementId.InvalidElementId) yield return _levelId;
        }

        /// <summary>A member-wise copy with its own parameter and dependency lists (Document.CloneElement).</summary>
        internal Element CloneRaw()
        {
            var c = (Element)MemberwiseClone();
            c.ParamList = new List<Parameter>();
            c.DependsOnExtra = new List<ElementId>(DependsOnExtra);
            c.HiddenInViewIdsInternal = new HashSet<ElementId>(HiddenInViewIdsInternal);
            c.Entities = Entities.ToDictionary(kv => kv.Key, kv => new Autodesk.Revit.DB.ExtensibleStorage.Entity(kv.Value));
            c._location = null;
            c.OnClonedInternal(this);
            return c;
        }

        /// <summary>Hook for the other areas: give a copy its own lists (connectors...).</summary>
        internal virtual void OnClonedInternal(Element source) { }

        /// <summary>Extra ids this element depends on (added by other areas).</summary>
        internal List<ElementId> DependsOnExtra = new List<ElementId>();

        public virtual IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            if (Document == null) return new List<ElementId>();
            var ids = Document.DependentsOf(new[] { Id }).ToList();
            ids.Insert(0, Id);
            return ids.Where(i => filter == null || filter.PassesFilter(Document, i)).ToList();
        }

        /// <summary>
        /// The geometry is only one box solid spanning the bounding box, with face and edge
        /// references when asked for. Revit returns the element's actual geometry. Null comes back
        /// whenever get_BoundingBox gives no box.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options)
        {
            var box = get_BoundingBox(null);
            if (box == null) return null;
            var g = new GeometryElement();
            var solid = Solid.Box(box.Min, box.Max);
            if (options?.ComputeReferences == true)
            {
                foreach (var f in solid.FaceList) f.Reference = new Reference(Id, ElementReferenceType.REFERENCE_TYPE_SURFACE, null, f);
                foreach (var e in solid.EdgeList) e.Reference = new Reference(Id, ElementReferenceType.REFERENCE_TYPE_LINEAR, null, e);
            }
            g.Items.Add(solid);
            return g;
        }

        /// <summary>
        /// returnPaintMaterials is ignored. The ids come only from ElementId parameters that point
        /// at a Material in the document, with duplicates removed. In Revit, true returns the
        /// painted materials and false returns the materials of the geometry and structure.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            var ids = new List<ElementId>();
            foreach (var p in ParamList)
                if (p.StorageType == StorageType.ElementId && p.AsElementId() is ElementId id && Document?.GetElement(id) is Material) ids.Add(id);
            return ids.Distinct().ToList();
        }

        /// <summary>
        /// This is always true here. Revit answers false for elements that cannot be hidden in the
        /// given view.
        /// </summary>
        public virtual bool CanBeHidden(View view) => true;

        /// <summary>Ids of the views that hide this element (the views stand-in fills it).</summary>
        internal HashSet<ElementId> HiddenInViewIdsInternal = new HashSet<ElementId>();

        public bool IsHidden(View view) => view != null && HiddenInViewIdsInternal.Contains(view.Id);

        public void Dispose() { }

        /// <summary>Records an undo of a field write when a transaction is open, then writes.</summary>
        internal void Change<T>(Func<T> get, Action<T> set, T value)
        {
            var old = get();
            Document?.RecordUndo(() => set(old));
            Document?.MarkModified(this);
            set(value);
        }

        public override string ToString() => GetType().FullName;
    }

    public partial class ElementType : Element
    {
        /// <summary>A type's name is unique among the types of its class, category and family.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && FamilyNameInternal != null && (value ?? "") != base.Name && Document.AllElements.OfType<ElementType>().Any(t => !ReferenceEquals(t, this)
                        && t.GetType() == GetType() && t.Category?.Id == Category?.Id && t.FamilyNameInternal == FamilyNameInternal && t.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use by another type of this family.");
                base.Name = value;
            }
        }

        public virtual string FamilyName
        {
            get => FamilyNameInternal ?? Category?.Name ?? "";
        }

        internal string FamilyNameInternal { get; set; }

        public virtual bool CanBeDeleted => true;

        public virtual ElementType Duplicate(string name)
        {
            if (Document == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The type is not in a document.");
            if (Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Category?.Id == Category?.Id && t.FamilyName == FamilyName && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use: " + name);
            var copy = (ElementType)Document.CloneElement(this);
            copy.Name = name;
            return copy;
        }

        public virtual ICollection<ElementId> GetSimilarTypes() =>
            Document?.AllElements.Where(e => e.GetType() == GetType() && e.Category?.Id == Category?.Id).Select(e => e.Id).ToList() ?? new List<ElementId>();

    }

    /// <summary>The parameters of an element.</summary>
    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Parameter p) => _items.Contains(p);
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public ParameterSetIterator ForwardIterator() => new ParameterSetIterator(_items);
    }

    public class ParameterSetIterator
    {
        private readonly List<Parameter> _items; private int _i = -1;
        internal ParameterSetIterator(List<Parameter> items) { _items = items; }
        public bool MoveNext() => ++_i < _items.Count;
        public object Current => _items[_i];
        public void Reset() => _i = -1;
    }
}
