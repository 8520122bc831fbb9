// Stand-in for Revit's API: loading and editing families, and the site of a document, written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Loads a family file. A family file (.rfa) here is the stand-in's JSON form of one family:
        /// { "family": { name, category, placement, types: [{ name, parameters }], ... } } or that
        /// object alone (see <see cref="Family.FromData"/>). The family's name is the file's name.
        /// </summary>
        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        public bool LoadFamily(string filename)
        {
            return LoadFamily(filename, null, out _);
        }

        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            CheckModifiable();
            if (IsFamilyDocument && OwnerFamily == null) return false;
            if (string.IsNullOrEmpty(filename)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filename");
            if (!File.Exists(filename)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The family file does not exist: " + filename);
            JObject data;
            try
            {
                var root = JObject.Parse(File.ReadAllText(filename));
                data = root["family"] as JObject ?? root;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;   // not a family file of this stand-in (a project, a template, another format)
            }
            string name = Path.GetFileNameWithoutExtension(filename);
            var existing = AllElements.OfType<Family>().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                bool inUse = AllElements.OfType<FamilyInstance>().Any(i => i.Symbol?.FamilyIdInternal == existing.Id);
                bool overwriteValues = false;
                if (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(inUse, out overwriteValues))
                {
                    family = existing;
                    return false;
                }
                existing.UpdateFromData(data, overwriteValues);
                family = existing;
                return true;
            }
            data["name"] = name;
            family = Family.FromData(this, data);
            family.SourcePathInternal = filename;
            return true;
        }

        /// <summary>Opens a family document for the family: its types and parameters in a FamilyManager.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("loadedFamily");
            if (OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("EditFamily cannot be called while a transaction is open.");
            if (!loadedFamily.IsEditable)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            var famDoc = new Document(Application)
            {
                IsFamilyDocument = true,
                OwnerFamily = loadedFamily,
                TitleInternal = loadedFamily.Name,
                PathName = loadedFamily.SourcePathInternal ?? ""
            };
            var fm = new FamilyManager(famDoc);
            famDoc.FamilyManager = fm;
            var byName = new Dictionary<string, FamilyParameter>();
            foreach (var symbol in loadedFamily.GetFamilySymbolIds().Select(GetElement).OfType<FamilySymbol>().OrderBy(s => s.Id.Value))
            {
                var type = fm.AddTypeInternal(symbol.Name);
                foreach (Parameter p in symbol.Parameters)
                {
                    if (p.Definition == null || p.IsReadOnly) continue;
                    string pname = p.Definition.Name;
                    if (!byName.TryGetValue(pname, out var fp))
                        byName[pname] = fp = fm.AddParameterInternal(pname, p.StorageType, p.Definition.GetDataType(), false);
                    type.Values[fp] = p.StorageType == StorageType.Double ? (object)p.AsDouble()
                        : p.StorageType == StorageType.Integer ? p.AsInteger()
                        : p.StorageType == StorageType.String ? p.AsString()
                        : (object)p.AsElementId();
                }
            }
            foreach (var inst in loadedFamily.InstanceParameterNamesInternal)
                if (!byName.ContainsKey(inst.Key))
                    byName[inst.Key] = fm.AddParameterInternal(inst.Key, inst.Value, null, true);
            loadedFamily.FillFamilyDocumentInternal(famDoc);
            return famDoc;
        }

        private SiteLocation _siteLocation;

        /// <summary>The site: the document's SiteLocation element, made on first use.</summary>
        public SiteLocation SiteLocation
        {
            get
            {
                var site = AllElements.OfType<SiteLocation>().FirstOrDefault();
                if (site != null) return site;
                if (_siteLocation == null || !Contains(_siteLocation))
                    using (Unchecked()) _siteLocation = AddElement(new SiteLocation());
                return _siteLocation;
            }
        }

        /// <summary>The active project location (survey position), made on first use.</summary>
        public ProjectLocation ActiveProjectLocation
        {
            get
            {
                var loc = AllElements.OfType<ProjectLocation>().FirstOrDefault();
                if (loc != null) return loc;
                using (Unchecked()) return AddElement(new ProjectLocation { Name = "Internal" });
            }
        }

    }

    public class ProjectLocationSet : System.Collections.Generic.IEnumerable<ProjectLocation>
    {
        private readonly List<ProjectLocation> _items;
        internal ProjectLocationSet(IEnumerable<ProjectLocation> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator<ProjectLocation> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Family
    {
        /// <summary>Instance parameters the family declares (name to storage), for the family editor.</summary>
        internal readonly Dictionary<string, StorageType> InstanceParameterNamesInternal = new Dictionary<string, StorageType>();

        /// <summary>Hook for the other areas to put the family's own elements (connectors...) into its family document.</summary>
        partial void OnFillFamilyDocument(Document familyDocument);

        /// <summary>Hook for the other areas to read their part of the family's data.</summary>
        partial void OnReadData(JObject data);

        /// <summary>Hook for the other areas to write their part of the family's data.</summary>
        partial void OnWriteData(JObject data);

        internal void FillFamilyDocumentInternal(Document familyDocument) => OnFillFamilyDocument(familyDocument);

        /// <summary>
        /// Adds a family and its types from the stand-in's family data:
        /// { name, category ("OST_Windows"), placement ("OneLevelBased"), inPlace, adaptivePoints,
        ///   instanceParameters: { name: "Double"|"Integer"|"String" },
        ///   types: [{ name, parameters: { BUILT_IN_NAME or name: value } }] } plus the other areas' keys.
        /// </summary>
        internal static Family FromData(Document doc, JObject data)
        {
            var family = new Family();
            family.Name = (string)data["name"] ?? "Family";
            if (Enum.TryParse((string)data["category"] ?? "OST_GenericModel", out BuiltInCategory cat)) family.SetCategory(cat);
            else family.SetCategory(BuiltInCategory.OST_GenericModel);
            if (Enum.TryParse((string)data["placement"] ?? "", out FamilyPlacementType pt)) family.PlacementInternal = pt;
            family.IsInPlace = (bool?)data["inPlace"] ?? false;
            family.AdaptivePointCountInternal = (int?)data["adaptivePoints"] ?? 0;
            if (data["instanceParameters"] is JObject ip)
                foreach (var kv in ip)
                    if (Enum.TryParse((string)kv.Value, out StorageType st)) family.InstanceParameterNamesInternal[kv.Key] = st;
            family.OnReadData(data);
            doc.AddElement(family);
            var types = data["types"] as JArray;
            if (types == null || types.Count == 0) types = new JArray(new JObject { ["name"] = family.Name });
            foreach (var t in types.OfType<JObject>()) family.AddSymbolFromData(doc, t);
            return family;
        }

        /// <summary>Reloads the family's types from data: new types are added; values are overwritten when asked.</summary>
        internal void UpdateFromData(JObject data, bool overwriteParameterValues)
        {
            var symbols = GetFamilySymbolIds().Select(Document.GetElement).OfType<FamilySymbol>().ToList();
            foreach (var t in (data["types"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var existing = symbols.FirstOrDefault(s => s.Name == (string)t["name"]);
                if (existing == null) AddSymbolFromData(Document, t);
                else if (overwriteParameterValues) ApplyParameters(existing, t["parameters"] as JObject);
            }
        }

        private FamilySymbol AddSymbolFromData(Document doc, JObject t)
        {
            var symbol = new FamilySymbol { FamilyIdInternal = Id };
            symbol.Name = (string)t["name"] ?? Name;
            symbol.SetCategory(FamilyCategory);
            doc.AddElement(symbol);
            ApplyParameters(symbol, t["parameters"] as JObject);
            return symbol;
        }

        private static void ApplyParameters(Element e, JObject parameters)
        {
            if (parameters == null) return;
            foreach (var kv in parameters)
            {
                object value = kv.Value.Type == JTokenType.Integer ? (object)(int)kv.Value
                    : kv.Value.Type == JTokenType.Float ? (double)kv.Value
                    : kv.Value.Type == JTokenType.Boolean ? ((bool)kv.Value ? 1 : 0)
                    : (object)(string)kv.Value;
                if (Enum.TryParse(kv.Key, out BuiltInParameter bip) && bip != BuiltInParameter.INVALID) e.SetParam(bip, value);
                else e.AddParam(kv.Key, Parameter.StorageOf(value), value);
            }
        }
    }
}
