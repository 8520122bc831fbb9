// Stand-in for Revit's API: extensible storage (schemas, fields, entities on elements, DataStorage), stored for real.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        internal readonly List<Field> FieldList = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; } = "";
        public string VendorId { get; internal set; } = "";
        public string Documentation { get; internal set; } = "";
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        public bool IsValidObject => true;
        /// <summary>
        /// Both access checks here return true whatever ReadAccessLevel and WriteAccessLevel hold,
        /// unlike Revit, where a Vendor or Application level can deny access to other add-ins.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        public static Schema Lookup(Guid guid) { lock (All) return All.TryGetValue(guid, out var s) ? s : null; }
        internal static void Add(Schema s) { lock (All) All[s.GUID] = s; }

        public Field GetField(string name) => FieldList.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => FieldList.ToList();

        internal JObject ToJson() => new JObject
        {
            ["guid"] = GUID.ToString("D"), ["name"] = SchemaName, ["vendor"] = VendorId,
            ["fields"] = new JArray(FieldList.Select(f => new JObject { ["name"] = f.FieldName, ["type"] = f.ValueType.FullName, ["container"] = f.ContainerType.ToString() })),
        };

        internal static Schema FromJson(JObject o)
        {
            var guid = Guid.Parse((string)o["guid"]);
            var existing = Lookup(guid);
            if (existing != null) return existing;
            var s = new Schema(guid) { SchemaName = (string)o["name"] ?? "", VendorId = (string)o["vendor"] ?? "" };
            foreach (var f in (JArray)o["fields"] ?? new JArray())
                s.FieldList.Add(new Field(s, (string)f["name"], Type.GetType((string)f["type"]) ?? typeof(string),
                    Enum.TryParse<ContainerType>((string)f["container"], out var c) ? c : ContainerType.Simple));
            Add(s);
            return s;
        }
    }

    public enum ContainerType { Simple, Array, Map }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type valueType, ContainerType container) { Schema = schema; FieldName = name; ValueType = valueType; ContainerType = container; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ContainerType ContainerType { get; }
        public Type KeyType { get; internal set; }
        public string Documentation { get; internal set; } = "";
        public bool IsValidObject => true;
    }

    public class FieldBuilder
    {
        internal readonly Field Field;
        internal FieldBuilder(Field f) { Field = f; }
        public FieldBuilder SetDocumentation(string doc) { Field.Documentation = doc; return this; }
    }

    public partial class SchemaBuilder
    {
        private readonly Schema _schema;
        private bool _done;

        public SchemaBuilder(Guid guid)
        {
            if (Schema.Lookup(guid) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
            _schema = new Schema(guid);
        }

        public SchemaBuilder SetSchemaName(string name)
        {
            if (!AcceptableName(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The schema name is not acceptable: " + name);
            _schema.SchemaName = name; return this;
        }
        public SchemaBuilder SetVendorId(string vendorId) { _schema.VendorId = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string doc) { _schema.Documentation = doc; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _schema.WriteAccessLevel = level; return this; }

        public static bool AcceptableName(string name) =>
            !string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');

        private FieldBuilder Add(string name, Type type, ContainerType c, Type key = null)
        {
            if (!AcceptableName(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is not acceptable: " + name);
            if (_schema.GetField(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The field already exists: " + name);
            var f = new Field(_schema, name, type, c) { KeyType = key };
            _schema.FieldList.Add(f);
            return new FieldBuilder(f);
        }

        /// <summary>
        /// Any Type is accepted here, unlike Revit, which throws when the field type is not one of
        /// the value types extensible storage supports.
        /// </summary>
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, fieldType, ContainerType.Simple);

        public Schema Finish()
        {
            if (_done) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Finish was already called.");
            if (string.IsNullOrEmpty(_schema.SchemaName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            _done = true;
            Schema.Add(_schema);
            return _schema;
        }
    }

    public partial class Entity
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid schemaGuid) { Schema = Schema.Lookup(schemaGuid); }
        internal Entity(Entity other) { Schema = other.Schema; foreach (var kv in other.Values) Values[kv.Key] = kv.Value; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public bool IsValidObject => true;
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        private Field F(string name) =>
            Schema?.GetField(name) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not in the schema: " + name);

        public T Get<T>(string fieldName) => Get<T>(F(fieldName));
        public T Get<T>(string fieldName, ForgeTypeId unitTypeId) => Get<T>(F(fieldName), unitTypeId);
        public T Get<T>(Field field, ForgeTypeId unitTypeId)
        {
            var v = Get<T>(field);
            if (v is double d && unitTypeId != null && UnitUtils.IsUnit(unitTypeId)) return (T)(object)UnitUtils.ConvertFromInternalUnits(d, unitTypeId);
            return v;
        }

        public T Get<T>(Field field)
        {
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            // A stored value that is not a T falls through to the default values below, unlike
            // Revit, which throws when T does not match the field's type.
            if (Values.TryGetValue(field.FieldName, out var v) && v is T t) return t;
            if (typeof(T) == typeof(string)) return (T)(object)"";
            if (typeof(T) == typeof(ElementId)) return (T)(object)ElementId.InvalidElementId;
            if (typeof(T).IsGenericType && !typeof(T).IsAbstract) return Activator.CreateInstance<T>();
            if (typeof(T).IsInterface && typeof(T).IsGenericType)
            {
                var args = typeof(T).GetGenericArguments();
                var concrete = args.Length == 1 ? typeof(List<>).MakeGenericType(args) : typeof(Dictionary<,>).MakeGenericType(args);
                return (T)Activator.CreateInstance(concrete);
            }
            return default;
        }

        public void Set<T>(string fieldName, T value) => Set(F(fieldName), value);
        public void Set<T>(string fieldName, T value, ForgeTypeId unitTypeId) => Set(F(fieldName), value, unitTypeId);
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId)
        {
            if (value is double d && unitTypeId != null && UnitUtils.IsUnit(unitTypeId)) { Set(field, (T)(object)UnitUtils.ConvertToInternalUnits(d, unitTypeId)); return; }
            Set(field, value);
        }

        public void Set<T>(Field field, T value)
        {
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field.ContainerType == ContainerType.Simple && !field.ValueType.IsAssignableFrom(typeof(T)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The value type does not match the field " + field.FieldName + ".");
            Values[field.FieldName] = value;
        }

        public void Clear(string fieldName) => Values.Remove(fieldName);
        public void Clear(Field field) => Values.Remove(field.FieldName);

        internal JObject ToJson()
        {
            var vals = new JObject();
            foreach (var kv in Values)
                vals[kv.Key] = kv.Value is ElementId id ? new JObject { ["elementId"] = id.Value }
                    : kv.Value is XYZ p ? new JObject { ["xyz"] = Document.P(p) }
                    : kv.Value is Guid g ? new JObject { ["guid"] = g.ToString("D") }
                    : JToken.FromObject(kv.Value);
            return new JObject { ["schema"] = Schema.ToJson(), ["values"] = vals };
        }

        internal static Entity FromJson(JObject o)
        {
            var schema = Schema.FromJson((JObject)o["schema"]);
            var e = new Entity(schema);
            foreach (var prop in ((JObject)o["values"] ?? new JObject()).Properties())
            {
                var f = schema.GetField(prop.Name);
                if (f == null) continue;
                var t = prop.Value;
                object v = t is JObject jo && jo["elementId"] != null ? new ElementId((long)jo["elementId"])
                    : t is JObject jx && jx["xyz"] != null ? Document.P(jx["xyz"])
                    : t is JObject jg && jg["guid"] != null ? Guid.Parse((string)jg["guid"])
                    : f.ContainerType == ContainerType.Array ? t.ToObject(typeof(List<>).MakeGenericType(f.ValueType))
                    : f.ContainerType == ContainerType.Map ? t.ToObject(typeof(Dictionary<,>).MakeGenericType(f.KeyType ?? typeof(string), f.ValueType))
                    : t.ToObject(f.ValueType);
                e.Values[prop.Name] = v;
            }
            return e;
        }
    }

    public partial class DataStorage : Element
    {
        public static DataStorage Create(Document document)
        {
            var ds = new DataStorage();
            ds.SetCategory(BuiltInCategory.OST_DataStorage);
            return document.AddElement(ds);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();

        public Entity GetEntity(Schema schema) =>
            schema != null && Entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Document?.CheckModifiable();
            var guid = entity.Schema.GUID;
            var had = Entities.TryGetValue(guid, out var old);
            Document?.RecordUndo(() => { if (had) Entities[guid] = old; else Entities.Remove(guid); });
            Entities[guid] = new Entity(entity);
            Document?.MarkModified(this);
        }

        public IList<Guid> GetEntitySchemaGuids() => Entities.Keys.ToList();
    }

    public partial class Document
    {
        private static void EntitiesToJson(Element e, JObject extra)
        {
            if (e.Entities.Count > 0) extra["entities"] = new JArray(e.Entities.Values.Select(x => x.ToJson()));
        }

        private static void EntitiesFromJson(Element e, JObject extra)
        {
            if (extra["entities"] is JArray a) foreach (JObject o in a) { var en = Entity.FromJson(o); e.Entities[en.Schema.GUID] = en; }
        }
    }
}
