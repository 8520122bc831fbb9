// Stand-in for Revit's API: shared parameter files, definitions, bindings and parameter elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class DefinitionFile
    {
        internal readonly List<DefinitionGroup> GroupList = new List<DefinitionGroup>();
        internal DefinitionFile(string path) { Filename = path; }

        public string Filename { get; }
        public DefinitionGroups Groups => new DefinitionGroups(this);
        public bool IsValidObject => true;

        private static readonly Dictionary<string, ForgeTypeId> LegacyTypes = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase)
        {
            ["TEXT"] = SpecTypeId.String.Text, ["INTEGER"] = SpecTypeId.Int.Integer, ["NUMBER"] = SpecTypeId.Number,
            ["LENGTH"] = SpecTypeId.Length, ["AREA"] = SpecTypeId.Area, ["VOLUME"] = SpecTypeId.Volume, ["ANGLE"] = SpecTypeId.Angle,
            ["YESNO"] = SpecTypeId.Boolean.YesNo, ["URL"] = SpecTypeId.String.Url, ["MATERIAL"] = SpecTypeId.Reference.Material,
            ["HVAC_AIR_FLOW"] = SpecTypeId.AirFlow, ["PIPING_FLOW"] = SpecTypeId.Flow,
        };

        internal static ForgeTypeId SpecFromFile(string s) =>
            LegacyTypes.TryGetValue(s ?? "", out var f) ? f : s != null && s.StartsWith("autodesk.") ? new ForgeTypeId(s) : SpecTypeId.String.Text;

        internal static string SpecToFile(ForgeTypeId spec)
        {
            foreach (var kv in LegacyTypes) if (kv.Value == spec) return kv.Key;
            return spec?.TypeId ?? "TEXT";
        }

        /// <summary>Reads a shared parameter file (tab-separated META/GROUP/PARAM lines).</summary>
        internal static DefinitionFile Load(string path)
        {
            var file = new DefinitionFile(path);
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("*")) continue;
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                {
                    var g = new DefinitionGroup(file, f[2]) { IdInternal = f[1] };
                    groups[f[1]] = g; file.GroupList.Add(g);
                }
                else if (f[0] == "PARAM" && f.Length >= 6)
                {
                    if (!Guid.TryParse(f[1], out var guid)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The shared parameter file is not valid: " + line);
                    if (!groups.TryGetValue(f[5], out var g)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The shared parameter file names an unknown group: " + f[5]);
                    var d = new ExternalDefinition(f[2], SpecFromFile(f[3]), guid, g)
                    {
                        Visible = f.Length <= 6 || f[6] != "0",
                        Description = f.Length > 7 ? f[7] : "",
                        UserModifiable = f.Length <= 8 || f[8] != "0",
                    };
                    g.DefinitionList.Add(d);
                }
            }
            return file;
        }

        internal void SaveInternal()
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n");
            for (int i = 0; i < GroupList.Count; i++) { GroupList[i].IdInternal = (i + 1).ToString(CultureInfo.InvariantCulture); sb.Append("GROUP\t" + (i + 1) + "\t" + GroupList[i].Name + "\r\n"); }
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            foreach (var g in GroupList)
                foreach (var d in g.DefinitionList)
                    sb.Append("PARAM\t" + d.GUID.ToString("D") + "\t" + d.Name + "\t" + SpecToFile(d.GetDataType()) + "\t\t" + g.IdInternal + "\t"
                        + (d.Visible ? 1 : 0) + "\t" + d.Description + "\t" + (d.UserModifiable ? 1 : 0) + "\t0\r\n");
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public int Size => _file.GroupList.Count;
        public bool IsEmpty => Size == 0;
        public DefinitionGroup this[string name] => _file.GroupList.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group of that name already exists: " + name);
            var g = new DefinitionGroup(_file, name);
            _file.GroupList.Add(g);
            _file.SaveInternal();
            return g;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _file.GroupList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal readonly List<ExternalDefinition> DefinitionList = new List<ExternalDefinition>();
        internal DefinitionFile File { get; }
        internal string IdInternal { get; set; }
        internal DefinitionGroup(DefinitionFile file, string name) { File = file; Name = name; }
        public string Name { get; }
        public Definitions Definitions => new Definitions(this);
        public bool IsValidObject => true;
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup _g;
        internal Definitions(DefinitionGroup g) { _g = g; }
        public int Size => _g.DefinitionList.Count;
        public bool IsEmpty => Size == 0;
        public Definition this[string name] => _g.DefinitionList.FirstOrDefault(d => d.Name == name);
        public bool Contains(Definition d) => _g.DefinitionList.Contains(d as ExternalDefinition);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            if (this[options.Name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition of that name already exists in the group: " + options.Name);
            var guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (_g.File.GroupList.SelectMany(x => x.DefinitionList).Any(d => d.GUID == guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with that GUID already exists in the file.");
            var def = new ExternalDefinition(options.Name, options.Type, guid, _g)
            {
                Description = options.Description ?? "", Visible = options.Visible, UserModifiable = options.UserModifiable,
            };
            _g.DefinitionList.Add(def);
            _g.File.SaveInternal();
            return def;
        }

        public IEnumerator<Definition> GetEnumerator() => _g.DefinitionList.Cast<Definition>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid, DefinitionGroup group)
            : base(name, spec, StorageOfSpec(spec)) { GUID = guid; OwnerGroup = group; }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public string Description { get; internal set; } = "";
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
        public bool HideWhenNoValue { get; internal set; }

        internal static StorageType StorageOfSpec(ForgeTypeId spec) =>
            spec == SpecTypeId.String.Text || spec == SpecTypeId.String.Url || spec == SpecTypeId.String.MultilineText ? StorageType.String
            : spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : spec == SpecTypeId.Reference.Material ? StorageType.ElementId : StorageType.Double;
    }

    public partial class Binding
    {
        internal Binding() { }
        public bool IsValidObject => true;
    }

    public partial class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding() : base(new CategorySet()) { }
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding() : base(new CategorySet()) { }
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>The document's parameter bindings: definition -> binding; bound parameters appear on the elements.</summary>
    public class BindingMap : IEnumerable<Binding>
    {
        private readonly Document _doc;
        internal readonly List<KeyValuePair<Definition, Binding>> Items = new List<KeyValuePair<Definition, Binding>>();
        internal BindingMap(Document doc) { _doc = doc; }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;

        private int IndexOf(Definition d) => Items.FindIndex(kv => Same(kv.Key, d));

        private static bool Same(Definition a, Definition b) =>
            ReferenceEquals(a, b) || (a is ExternalDefinition ea && b is ExternalDefinition eb && ea.GUID == eb.GUID)
            || (a is InternalDefinition ia && b is InternalDefinition ib && ia.IdInternal != null && ia.IdInternal == ib.IdInternal)
            || (a is InternalDefinition ia2 && b is ExternalDefinition eb2 && ia2.GuidInternal == eb2.GUID)
            || (a is ExternalDefinition ea3 && b is InternalDefinition ib3 && ib3.GuidInternal == ea3.GUID);

        public bool Contains(Definition key) => key != null && IndexOf(key) >= 0;
        public Binding this[Definition key] => key == null ? null : IndexOf(key) is int i && i >= 0 ? Items[i].Value : null;

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.General);

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || item == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("key");
            if (Contains(key)) return false;
            _doc.CheckModifiable();
            var internalDef = _doc.EnsureParameterElement(key, groupTypeId);
            var kv = new KeyValuePair<Definition, Binding>(internalDef, item);
            Items.Add(kv);
            _doc.RecordUndo(() => Items.Remove(kv));
            _doc.ApplyBinding(internalDef, item);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, GroupTypeId.General);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (key == null || item == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("key");
            var i = IndexOf(key);
            if (i < 0) return Insert(key, item, groupTypeId);
            _doc.CheckModifiable();
            var old = Items[i];
            var kv = new KeyValuePair<Definition, Binding>(old.Key, item);
            Items[i] = kv;
            _doc.RecordUndo(() => { var j = Items.IndexOf(kv); if (j >= 0) Items[j] = old; });
            _doc.ApplyBinding(old.Key, item);
            return true;
        }

        public bool Remove(Definition key)
        {
            var i = IndexOf(key);
            if (i < 0) return false;
            _doc.CheckModifiable();
            var old = Items[i];
            Items.RemoveAt(i);
            _doc.RecordUndo(() => Items.Insert(Math.Min(i, Items.Count), old));
            foreach (var e in _doc.AllElements)
                foreach (var p in e.ParamList.Where(p => ReferenceEquals(p.Definition, old.Key)).ToList()) e.RemoveParam(p);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items);
        public IEnumerator<Binding> GetEnumerator() => Items.Select(kv => kv.Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items; private int _i = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items.ToList(); }
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public Definition Key => _items[_i].Key;
        public object Current => _items[_i].Value;
    }

    public partial class InternalDefinition
    {
        internal Guid GuidInternal { get; set; } = Guid.Empty;
    }

    public partial class ParameterElement : Element
    {
        internal InternalDefinition DefinitionInternal { get; set; }
        public InternalDefinition GetDefinition() => DefinitionInternal;
        public override string Name { get => DefinitionInternal?.Name ?? base.Name; set { base.Name = value; if (DefinitionInternal != null) DefinitionInternal.Name = value; } }
    }

    public partial class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue => DefinitionInternal?.GuidInternal ?? Guid.Empty;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document?.AllElements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);

        public static SharedParameterElement Create(Document document, ExternalDefinition definition)
        {
            document.CheckModifiable();
            return (SharedParameterElement)document.ParameterElementFor(definition, GroupTypeId.General).Item2;
        }
    }

    public partial class Document
    {
        private BindingMap _bindings;
        public BindingMap ParameterBindings => _bindings ?? (_bindings = new BindingMap(this));

        /// <summary>The internal definition for a definition being bound (creating its ParameterElement).</summary>
        internal InternalDefinition EnsureParameterElement(Definition key, ForgeTypeId group) => ParameterElementFor(key, group).Item1;

        internal Tuple<InternalDefinition, ParameterElement> ParameterElementFor(Definition key, ForgeTypeId group)
        {
            if (key is InternalDefinition id0)
            {
                var pe0 = AllElements.OfType<ParameterElement>().FirstOrDefault(p => ReferenceEquals(p.DefinitionInternal, id0));
                return Tuple.Create(id0, pe0);
            }
            if (key is ExternalDefinition ed)
            {
                var existing = SharedParameterElement.Lookup(this, ed.GUID);
                if (existing != null) return Tuple.Create(existing.DefinitionInternal, (ParameterElement)existing);
                var def = new InternalDefinition(ed.Name, BuiltInParameter.INVALID, ed.GetDataType(), ed.StorageTypeInternal)
                { GuidInternal = ed.GUID, Visible = ed.Visible, GroupInternal = group ?? GroupTypeId.General };
                var spe = new SharedParameterElement { DefinitionInternal = def };
                spe.Name = ed.Name;
                AddElement(spe);
                def.IdInternal = spe.Id;
                def.ReadOnlyInternal = !ed.UserModifiable;
                return Tuple.Create(def, (ParameterElement)spe);
            }
            throw new Autodesk.Revit.Exceptions.ArgumentException("The definition can not be bound.");
        }

        /// <summary>Adds the bound parameter to every element the binding covers.</summary>
        internal void ApplyBinding(Definition def, Binding binding)
        {
            foreach (var e in AllElements) ApplyBindingTo(e, def, binding);
            foreach (var e in AllElements)
                foreach (var p in e.ParamList.Where(p => ReferenceEquals(p.Definition, def)).ToList())
                    if (!Covers(binding, e)) e.RemoveParam(p);
        }

        private static bool Covers(Binding binding, Element e)
        {
            if (!(binding is ElementBinding eb) || e.Category == null) return false;
            if (!eb.Categories.Contains(e.Category)) return false;
            return binding is TypeBinding ? e is ElementType : !(e is ElementType);
        }

        private void ApplyBindingTo(Element e, Definition def, Binding binding)
        {
            if (!Covers(binding, e) || e.ParamList.Any(p => ReferenceEquals(p.Definition, def))) return;
            var p = new Parameter(e, def, def.StorageTypeInternal, (def as InternalDefinition)?.ReadOnlyInternal == true)
            { GuidInternal = (def as InternalDefinition)?.GuidInternal ?? Guid.Empty };
            e.ParamList.Add(p);
            RecordUndo(() => e.ParamList.Remove(p));
        }

        /// <summary>Bound parameters for an element just added.</summary>
        internal void ApplyBindings(Element e)
        {
            if (_bindings == null) return;
            foreach (var kv in _bindings.Items) ApplyBindingTo(e, kv.Key, kv.Value);
        }
    }

    public partial class InternalDefinition
    {
        internal bool ReadOnlyInternal { get; set; }
    }

    public partial class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public ElementSet() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element e) { if (e == null || Contains(e)) return false; _items.Add(e); return true; }
        public bool Contains(Element e) => e != null && _items.Any(x => x.Id == e.Id && ReferenceEquals(x.Document, e.Document));
        public int Erase(Element e) => _items.RemoveAll(x => x.Id == e?.Id);
        public void Clear() => _items.Clear();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public ElementSetIterator ForwardIterator() => new ElementSetIterator(_items);
    }

    public class ElementSetIterator
    {
        private readonly List<Element> _items; private int _i = -1;
        internal ElementSetIterator(List<Element> items) { _items = items.ToList(); }
        public bool MoveNext() => ++_i < _items.Count;
        public object Current => _items[_i];
        public void Reset() => _i = -1;
    }
}
