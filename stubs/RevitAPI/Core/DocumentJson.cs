// Stand-in for Revit's API: a document's file form (plain JSON), the template a new project starts from, and the class registry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Makes elements from their class name: a registered constructor, else the Element subclass of that
    /// name in this assembly (it needs a parameterless constructor, public or not).
    /// </summary>
    internal static class ElementFactory
    {
        private static readonly Dictionary<string, Func<Element>> Registry = new Dictionary<string, Func<Element>>();
        private static Dictionary<string, Type> _types;

        internal static void Register(string className, Func<Element> ctor) { lock (Registry) Registry[className] = ctor; }

        internal static Element Create(string className)
        {
            lock (Registry) if (Registry.TryGetValue(className ?? "", out var f)) return f();
            if (_types == null)
                _types = typeof(Element).Assembly.GetTypes().Where(t => typeof(Element).IsAssignableFrom(t) && !t.IsAbstract)
                    .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
            if (className != null && _types.TryGetValue(className, out var type))
            {
                try { return (Element)Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { }
            }
            return null;
        }
    }

    public partial class Element
    {
        /// <summary>The class name this element was read as, kept when no class of that name exists.</summary>
        internal string ClassNameInternal { get; set; }

        /// <summary>Hook for the other areas: read the class's own state from the record's "extra" (all elements exist by then).</summary>
        internal virtual void ReadExtra(JObject extra) { }

        /// <summary>Hook for the other areas: write the class's own state into "extra".</summary>
        internal virtual void WriteExtra(JObject extra) { }
    }

    public partial class ParameterElement
    {
        internal override void WriteExtra(JObject extra)
        {
            var d = DefinitionInternal;
            if (d == null) return;
            extra["definition"] = new JObject
            {
                ["name"] = d.Name, ["spec"] = d.GetDataType()?.TypeId, ["storage"] = d.StorageTypeInternal.ToString(),
                ["group"] = d.GetGroupTypeId()?.TypeId, ["guid"] = d.GuidInternal == Guid.Empty ? null : d.GuidInternal.ToString("D"),
                ["readOnly"] = d.ReadOnlyInternal, ["visible"] = d.Visible,
            };
        }

        internal override void ReadExtra(JObject extra)
        {
            if (!(extra?["definition"] is JObject d)) return;
            var st = Enum.TryParse<StorageType>((string)d["storage"], out var s) ? s : StorageType.String;
            DefinitionInternal = new InternalDefinition((string)d["name"] ?? Name, BuiltInParameter.INVALID, new ForgeTypeId((string)d["spec"] ?? ""), st)
            {
                IdInternal = Id, GuidInternal = Guid.TryParse((string)d["guid"], out var g) ? g : Guid.Empty,
                ReadOnlyInternal = (bool?)d["readOnly"] ?? false, Visible = (bool?)d["visible"] ?? true,
                GroupInternal = new ForgeTypeId((string)d["group"] ?? GroupTypeId.General.TypeId),
            };
        }
    }

    public partial class Document
    {
        private const string TemplateFile = "template.json";

        /// <summary>A new project made from template.json beside this assembly (or the given template file).</summary>
        public static Document NewFromTemplate() => NewFromTemplate(null, null);

        internal static Document NewFromTemplate(Autodesk.Revit.ApplicationServices.Application app, string templatePath = null)
        {
            var path = templatePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                path = Path.Combine(Path.GetDirectoryName(typeof(Document).Assembly.Location) ?? ".", TemplateFile);
            var doc = new Document(app);
            doc.Load(JObject.Parse(File.ReadAllText(path)));
            doc.PathName = "";
            doc.TitleInternal = "Project" + ++doc.Application.NewProjectCountInternal;
            doc.CreationGUID = Guid.NewGuid();
            doc.IsModified = false;
            return doc;
        }

        /// <summary>Opens a document saved by this stand-in.</summary>
        public static Document Open(string path) => Open(path, null);

        internal static Document Open(string path, Autodesk.Revit.ApplicationServices.Application app)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + path);
            var existing = app?.DocumentsInternal.FirstOrDefault(d => string.Equals(d.PathName, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            JObject root;
            try { root = JObject.Parse(File.ReadAllText(path)); }
            catch (JsonException) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file is not a Revit document: " + path); }
            var doc = new Document(app);
            doc.Load(root);
            doc.PathName = Path.GetFullPath(path);
            doc.IsModified = false;
            doc.Application.RaiseDocumentOpened(doc);
            return doc;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved: use SaveAs.");
            if (OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document can not be saved while a transaction is open.");
            File.WriteAllText(PathName, ToJson().ToString(Formatting.Indented));
            IsModified = false;
        }

        /// <summary>
        /// The options, Compact included, are ignored here and a plain Save is done; Revit applies
        /// them to the save.
        /// </summary>
        public void Save(SaveOptions options) => Save();

        public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());

        /// <summary>
        /// Of the options, only OverwriteExistingFile and Worksharing.SaveAsCentral are read. Revit
        /// also applies others, such as Compact and MaximumBackups. A save onto the document's own
        /// current path needs no overwrite flag here.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (string.IsNullOrEmpty(filepath)) throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty.");
            if (OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document can not be saved while a transaction is open.");
            var full = Path.GetFullPath(filepath);
            if (File.Exists(full) && !(options?.OverwriteExistingFile ?? false) && !string.Equals(full, PathName, StringComparison.OrdinalIgnoreCase))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists: " + full);
            var dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            PathName = full;
            TitleInternal = null;
            if (options?.Worksharing?.SaveAsCentral == true) CentralPathInternal = full;
            File.WriteAllText(full, ToJson().ToString(Formatting.Indented));
            IsModified = false;
        }

        public void SaveAs(ModelPath path, SaveAsOptions options) => SaveAs(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), options);

        internal string CentralPathInternal { get; set; } = "";

        // ---- JSON ----

        internal static JArray P(XYZ p) => p == null ? null : new JArray(p.X, p.Y, p.Z);
        internal static XYZ P(JToken t) => t is JArray a && a.Count >= 3 ? new XYZ((double)a[0], (double)a[1], (double)a[2]) : null;

        internal static JObject CurveToJson(Curve c)
        {
            if (c is Line l) return l.IsBound ? new JObject { ["line"] = new JArray(P(l.GetEndPoint(0)), P(l.GetEndPoint(1))) }
                : new JObject { ["unboundLine"] = new JArray(P(l.Origin), P(l.Direction)) };
            if (c is Arc a) return new JObject { ["arc"] = new JObject { ["center"] = P(a.Center), ["radius"] = a.Radius, ["x"] = P(a.XDirection), ["y"] = P(a.YDirection), ["start"] = a.P0, ["end"] = a.P1 } };
            return null;
        }

        internal static Curve CurveFromJson(JToken t)
        {
            if (!(t is JObject o)) return null;
            if (o["line"] is JArray l) return Line.CreateBound(P(l[0]), P(l[1]));
            if (o["unboundLine"] is JArray u) return Line.CreateUnbound(P(u[0]), P(u[1]));
            if (o["arc"] is JObject a) return Arc.Create(P(a["center"]), (double)a["radius"], (double)a["start"], (double)a["end"], P(a["x"]), P(a["y"]));
            return null;
        }

        internal static JObject LocationToJson(Location loc)
        {
            if (loc is LocationPoint lp) return new JObject { ["point"] = P(lp.Point), ["rotation"] = lp.Rotation };
            if (loc is LocationCurve lc && lc.Curve != null) return CurveToJson(lc.Curve);
            return null;
        }

        internal static Location LocationFromJson(JToken t)
        {
            if (!(t is JObject o)) return null;
            if (o["point"] != null) return new LocationPoint(P(o["point"]), (double?)o["rotation"] ?? 0);
            var c = CurveFromJson(o);
            return c == null ? null : new LocationCurve(c);
        }

        private static object ParamValueFromJson(JToken v, StorageType st, string unit)
        {
            if (v == null || v.Type == JTokenType.Null) return null;
            switch (st)
            {
                case StorageType.Double:
                    var d = (double)v;
                    return string.IsNullOrEmpty(unit) ? d : UnitUtils.ConvertToInternalUnits(d, UnitByName(unit));
                case StorageType.Integer: return v.Type == JTokenType.Boolean ? ((bool)v ? 1 : 0) : (int)v;
                case StorageType.ElementId: return new ElementId((long)v);
                default: return (string)v;
            }
        }

        /// <summary>A unit by its short name (millimeters, meters, feet, degrees, litersPerSecond...) or full type id.</summary>
        internal static ForgeTypeId UnitByName(string unit) =>
            unit.StartsWith("autodesk.") ? new ForgeTypeId(unit) : UnitTypeId.U(unit == "mm" ? "millimeters" : unit == "m" ? "meters" : unit == "ft" ? "feet" : unit == "deg" ? "degrees" : unit);

        internal JObject ToJson()
        {
            var root = new JObject
            {
                ["format"] = "RevitStandIn", ["version"] = Application.VersionNumber, ["title"] = TitleInternal, ["creationGuid"] = CreationGUID.ToString("D"),
                ["unitSystem"] = DisplayUnitSystem.ToString(), ["activeViewId"] = ActiveViewIdInternal.Value, ["nextId"] = _nextId,
                ["familyDocument"] = IsFamilyDocument, ["workshared"] = IsWorkshared, ["centralPath"] = CentralPathInternal,
            };
            root["worksets"] = new JArray(WorksetsInternal.Select(w => new JObject { ["id"] = w.Id.IntegerValue, ["name"] = w.Name, ["kind"] = w.Kind.ToString() }));
            root["elements"] = new JArray(AllElements.Select(ElementToJson));
            if (DefaultTypesInternal.Count > 0) root["defaultTypes"] = new JObject(DefaultTypesInternal.Select(kv => new JProperty(kv.Key.ToString(), kv.Value.Value)));
            var joins = AllElements.SelectMany(e => e.JoinedIdsInternal.Where(o => o.Value > e.Id.Value && GetElement(o) is Element x && x.JoinedIdsInternal.Contains(e.Id)).Select(o => new JArray(e.Id.Value, o.Value))).ToList();
            if (joins.Count > 0) root["joins"] = new JArray(joins);
            if (_bindings != null)
                root["bindings"] = new JArray(_bindings.Items.Select(kv => new JObject
                {
                    ["parameterElementId"] = ((kv.Key as InternalDefinition)?.IdInternal ?? ElementId.InvalidElementId).Value,
                    ["kind"] = kv.Value is TypeBinding ? "type" : "instance",
                    ["categories"] = new JArray(((kv.Value as ElementBinding)?.Categories ?? new CategorySet()).Select(c => c.Id.Value)),
                }));
            var extra = new JObject();
            WriteDocumentExtra(extra);
            if (extra.Count > 0) root["extra"] = extra;
            return root;
        }

        /// <summary>Hook for the other areas' document-level state (settings...).</summary>
        internal virtual void WriteDocumentExtra(JObject extra) { DocumentExtraWriters?.Invoke(this, extra); }
        internal static Action<Document, JObject> DocumentExtraWriters;
        internal static Action<Document, JObject> DocumentExtraReaders;

        private static JObject ElementToJson(Element e)
        {
            var o = new JObject
            {
                ["class"] = e.ClassNameInternal ?? e.GetType().Name,
                ["id"] = e.Id.Value,
                ["uniqueId"] = e.UniqueId,
                ["name"] = e.NameFromTypeInternal ? "" : e.Name,
            };
            var cat = e.CategoryInternal;
            if (cat != null) o["category"] = cat.BuiltInCategory != BuiltInCategory.INVALID ? (JToken)cat.BuiltInCategory.ToString() : cat.Id.Value;
            if (e.GetTypeId() != ElementId.InvalidElementId) o["typeId"] = e.GetTypeId().Value;
            if (e.LevelId != ElementId.InvalidElementId) o["levelId"] = e.LevelId.Value;
            if (e.OwnerViewId != ElementId.InvalidElementId) o["ownerViewId"] = e.OwnerViewId.Value;
            if (e.HostIdInternal != ElementId.InvalidElementId) o["hostId"] = e.HostIdInternal.Value;
            if (e.Pinned) o["pinned"] = true;
            if (e.WorksetId.IntegerValue != 0) o["worksetId"] = e.WorksetId.IntegerValue;
            if (e is ElementType et && et.FamilyNameInternal != null) o["familyName"] = et.FamilyNameInternal;
            var loc = LocationToJson(e.Location);
            if (loc != null) o["location"] = loc;
            if (e.BoxInternal != null) o["box"] = new JObject { ["min"] = P(e.BoxInternal.Min), ["max"] = P(e.BoxInternal.Max) };
            if (e.DependsOnExtra.Count > 0) o["dependsOn"] = new JArray(e.DependsOnExtra.Select(i => i.Value));
            var ps = new JObject();
            foreach (var p in e.ParamList)
            {
                if (p.DerivedInternal) continue;
                var key = p.Definition.Name;
                while (ps.ContainsKey(key)) key += "'";
                var po = new JObject { ["storage"] = p.StorageType.ToString() };
                if (p.BuiltIn != BuiltInParameter.INVALID) po["bip"] = p.BuiltIn.ToString();
                if (p.Definition.Name != key) po["name"] = p.Definition.Name;
                if (p.GuidInternal != Guid.Empty) po["guid"] = p.GuidInternal.ToString("D");
                var spec = p.Definition.GetDataType();
                if (spec != null && spec.TypeId.Length > 0 && spec != Element.SpecOf(p.StorageType)) po["spec"] = spec.TypeId;
                if (p.IsReadOnly) po["readOnly"] = true;
                po["value"] = !p.HasValue ? JValue.CreateNull()
                    : p.StorageType == StorageType.Double ? new JValue(p.AsDouble())
                    : p.StorageType == StorageType.Integer ? new JValue(p.AsInteger())
                    : p.StorageType == StorageType.ElementId ? new JValue(p.AsElementId().Value)
                    : new JValue(p.AsString());
                ps[key] = po;
            }
            if (ps.Count > 0) o["parameters"] = ps;
            var extra = new JObject();
            e.WriteExtra(extra);
            EntitiesToJson(e, extra);
            if (extra.Count > 0) o["extra"] = extra;
            return o;
        }

        internal void Load(JObject root)
        {
            using (Unchecked())
            {
                TitleInternal = (string)root["title"];
                if (Guid.TryParse((string)root["creationGuid"], out var cg)) CreationGUID = cg;
                if (Enum.TryParse<UnitSystem>((string)root["unitSystem"], out var us)) _units = new Units(us);
                IsFamilyDocument = (bool?)root["familyDocument"] ?? false;
                IsWorkshared = (bool?)root["workshared"] ?? false;
                CentralPathInternal = (string)root["centralPath"] ?? "";
                if (root["worksets"] is JArray ws && ws.Count > 0)
                {
                    WorksetsInternal.Clear();
                    foreach (var w in ws) WorksetsInternal.Add(new Workset((int)w["id"], (string)w["name"], Enum.TryParse<WorksetKind>((string)w["kind"], out var k) ? k : WorksetKind.UserWorkset));
                }
                var made = new List<Tuple<Element, JObject>>();
                foreach (JObject o in (JArray)root["elements"] ?? new JArray())
                {
                    var e = ElementFromJson(o);
                    AddElement(e);
                    made.Add(Tuple.Create(e, o));
                }
                // Shared parameters share their definition with the SharedParameterElement.
                foreach (var (e, o) in made) if (e is ParameterElement pe) pe.ReadExtra(o["extra"] as JObject ?? new JObject());
                var defs = AllElements.OfType<ParameterElement>().Where(p => p.DefinitionInternal != null).ToList();
                foreach (var e in AllElements)
                    foreach (var p in e.ParamList.ToList())
                    {
                        var def = p.GuidInternal != Guid.Empty ? defs.FirstOrDefault(d => d.DefinitionInternal.GuidInternal == p.GuidInternal)?.DefinitionInternal : null;
                        if (def == null || ReferenceEquals(def, p.Definition)) continue;
                        var np = new Parameter(e, def, p.StorageType, p.IsReadOnly) { GuidInternal = p.GuidInternal };
                        np.SetRaw(p.Value);
                        e.ParamList[e.ParamList.IndexOf(p)] = np;
                    }
                foreach (var (e, o) in made)
                {
                    var extra = o["extra"] as JObject ?? new JObject();
                    if (!(e is ParameterElement)) e.ReadExtra(extra);
                    EntitiesFromJson(e, extra);
                }
                if (root["bindings"] is JArray bs)
                    foreach (var b in bs)
                    {
                        var pe = GetElement(new ElementId((long)b["parameterElementId"])) as ParameterElement;
                        if (pe?.DefinitionInternal == null) continue;
                        var cats = new CategorySet();
                        foreach (var c in (JArray)b["categories"] ?? new JArray()) cats.Insert(Category.GetCategory(this, new ElementId((long)c)));
                        Binding binding = (string)b["kind"] == "type" ? new TypeBinding(cats) : (Binding)new InstanceBinding(cats);
                        ParameterBindings.Items.Add(new KeyValuePair<Definition, Binding>(pe.DefinitionInternal, binding));
                        ApplyBinding(pe.DefinitionInternal, binding);
                    }
                if (root["defaultTypes"] is JObject dt)
                    foreach (var prop in dt.Properties())
                        if (Enum.TryParse<ElementTypeGroup>(prop.Name, out var grp)) DefaultTypesInternal[grp] = new ElementId((long)prop.Value);
                if (root["joins"] is JArray js)
                    foreach (JArray j in js)
                        if (GetElement(new ElementId((long)j[0])) is Element a && GetElement(new ElementId((long)j[1])) is Element b)
                        { a.JoinedIdsInternal.Add(b.Id); b.JoinedIdsInternal.Add(a.Id); }
                // Saved MEP joins are made once every element is read, so both sides of a join see it.
                foreach (var c in AllElements.OfType<MEPCurve>().ToList()) _ = c.ConnectorManager;
                if (root["extra"] is JObject dx) DocumentExtraReaders?.Invoke(this, dx);
                ActiveViewIdInternal = new ElementId((long?)root["activeViewId"] ?? -1);
                var next = (long?)root["nextId"] ?? 0;
                if (next > _nextId) _nextId = next;
            }
            UndoLog.Clear();
        }

        private Element ElementFromJson(JObject o)
        {
            var cls = (string)o["class"] ?? "Element";
            var e = ElementFactory.Create(cls);
            if (e == null)
            {
                e = (bool?)o["isType"] == true || cls.EndsWith("Type") || cls == "FamilySymbol" ? new ElementType() : new Element();
                e.ClassNameInternal = cls;
            }
            e.Id = new ElementId((long?)o["id"] ?? -1);
            e.UniqueId = (string)o["uniqueId"] ?? "";
            var cat = o["category"];
            if (cat != null)
            {
                if (cat.Type == JTokenType.String && Enum.TryParse<BuiltInCategory>((string)cat, out var bic)) e.SetCategory(bic);
                else if (cat.Type == JTokenType.Integer)
                {
                    var v = (long)cat;
                    if (v < 0) e.SetCategory((BuiltInCategory)(int)v);
                    else e.SetCategory(Settings.Categories.Find(new ElementId(v)));
                }
            }
            e.TypeIdInternal = new ElementId((long?)o["typeId"] ?? -1);
            e.LevelId = new ElementId((long?)o["levelId"] ?? -1);
            e.OwnerViewId = new ElementId((long?)o["ownerViewId"] ?? -1);
            e.HostIdInternal = new ElementId((long?)o["hostId"] ?? -1);
            e.Pinned = (bool?)o["pinned"] ?? false;
            e.WorksetId = new WorksetId((int?)o["worksetId"] ?? 0);
            if (e is ElementType et && o["familyName"] != null) et.FamilyNameInternal = (string)o["familyName"];
            var loc = LocationFromJson(o["location"]);
            if (loc != null) e.Location = loc;
            if (o["box"] is JObject box) e.BoxInternal = new BoundingBoxXYZ(P(box["min"]), P(box["max"]));
            if (o["dependsOn"] is JArray deps) e.DependsOnExtra.AddRange(deps.Select(d => new ElementId((long)d)));
            if (o["parameters"] is JObject ps)
                foreach (var prop in ps.Properties())
                {
                    var po = prop.Value as JObject ?? new JObject { ["value"] = prop.Value };
                    var name = (string)po["name"] ?? prop.Name;
                    var st = Enum.TryParse<StorageType>((string)po["storage"], out var s) ? s : Parameter.StorageOf(((JValue)po["value"])?.Value);
                    var value = ParamValueFromJson(po["value"], st, (string)po["unit"]);
                    Parameter p;
                    if (po["bip"] != null && Enum.TryParse<BuiltInParameter>((string)po["bip"], out var bip))
                    {
                        var info = ParameterCatalog.Info(bip);
                        p = new Parameter(e, new InternalDefinition(name, bip, po["spec"] != null ? new ForgeTypeId((string)po["spec"]) : info.Spec ?? Element.SpecOf(st), st),
                            st, (bool?)po["readOnly"] ?? info.ReadOnly);
                    }
                    else
                        p = new Parameter(e, new InternalDefinition(name, BuiltInParameter.INVALID, po["spec"] != null ? new ForgeTypeId((string)po["spec"]) : Element.SpecOf(st), st),
                            st, (bool?)po["readOnly"] ?? false);
                    if (Guid.TryParse((string)po["guid"], out var g)) p.GuidInternal = g;
                    p.SetRaw(value);
                    e.ParamList.Add(p);
                }
            var nameTok = o["name"];
            if (nameTok != null) e.Name = (string)nameTok;
            return e;
        }
    }

    public class SaveOptions
    {
        public SaveOptions() { }
        public bool Compact { get; set; }
    }
}
