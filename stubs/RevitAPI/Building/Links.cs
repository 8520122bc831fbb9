// Stand-in for Revit's API: Revit and IFC model links, and CAD files linked or imported (with their layers), written from this project's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum LinkLoadResultType
    {
        LinkLoaded,
        LinkNotFound,
        LinkNotOpenable,
        LinkOutOfDate,
        LinkUnloaded,
        SameModelAsHost,
    }

    public partial class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result, ElementId id) { LoadResult = result; ElementId = id ?? ElementId.InvalidElementId; }

        public LinkLoadResultType LoadResult { get; }

        public ElementId ElementId { get; }

        public static bool IsCodeSuccess(LinkLoadResultType resultType) => resultType == LinkLoadResultType.LinkLoaded;
    }

    public partial class RevitLinkOptions
    {
        /// <summary>
        /// In this stub both constructors ignore their arguments, so the relative-path choice and
        /// the workset configuration never reach the link; Revit keeps them and applies them when
        /// the link is created.
        /// </summary>
        public RevitLinkOptions(bool relative) { }

        public RevitLinkOptions(bool relative, WorksetConfiguration config) : this(relative) { }

    }

    /// <summary>
    /// Revit's interface declares GetSaveModifiedLinksOption, which Unload asks whether changed
    /// shared coordinates are saved to the link; this stub's interface is empty, and Unload never
    /// calls the callback it is given.
    /// </summary>
    public interface ISaveSharedCoordinatesCallback
    {
    }

    public partial class ExternalFileReference
    {
        private readonly string _path;
        private readonly Func<LinkedFileStatus> _status;

        internal ExternalFileReference(string path, Func<LinkedFileStatus> status) { _path = path; _status = status; }

        public ModelPath GetAbsolutePath() => ModelPathUtils.ConvertUserVisiblePathToModelPath(_path);

        public LinkedFileStatus GetLinkedFileStatus() => _status();

    }

    public partial class Element
    {
        /// <summary>The file a link type points to (Revit links and CAD links).</summary>
        internal string ExternalPathInternal { get; set; }

        public bool IsExternalFileReference() => !string.IsNullOrEmpty(ExternalPathInternal);

        public ExternalFileReference GetExternalFileReference()
        {
            if (!IsExternalFileReference()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element is not an external file reference.");
            var self = this;
            return new ExternalFileReference(ExternalPathInternal, () =>
                self is RevitLinkType rt ? rt.GetLinkedFileStatus() : File.Exists(self.ExternalPathInternal) ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound);
        }
    }

    public static partial class ExternalFileUtils
    {
        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            document.GetElement(elementId)?.GetExternalFileReference();

    }

    public partial class RevitLinkType
    {
        private bool _loaded = true;

        /// <summary>For a link made from an IFC file: the IFC it was converted from.</summary>
        internal string IfcSourceInternal { get; set; }

        public LinkedFileStatus GetLinkedFileStatus() =>
            !File.Exists(ExternalPathInternal ?? "") ? LinkedFileStatus.NotFound : _loaded ? LinkedFileStatus.Loaded : LinkedFileStatus.Unloaded;

        public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            // The options argument is never read here, so a link is stored with its full path
            // whatever the options ask for, unlike Revit, which honours the relative-path choice.
            document.CheckModifiable();
            string file = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
            return CreateInternal(document, file, null);
        }

        /// <summary>Links the Revit model saved from an IFC file, remembering the IFC it came from.</summary>
        public static LinkLoadResult CreateFromIFC(Document document, string ifcFilePath, string revitLinkedFilePath, bool recreateLink, RevitLinkOptions options)
        {
            document.CheckModifiable();
            if (!File.Exists(ifcFilePath ?? "")) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The IFC file does not exist: " + ifcFilePath);
            return CreateInternal(document, revitLinkedFilePath, ifcFilePath);
        }

        private static LinkLoadResult CreateInternal(Document document, string file, string ifc)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new LinkLoadResult(LinkLoadResultType.LinkNotFound, null);
            if (string.Equals(Path.GetFullPath(file), document.PathName, StringComparison.OrdinalIgnoreCase))
                return new LinkLoadResult(LinkLoadResultType.SameModelAsHost, null);
            // Revit opens the linked file as a Revit model; this stub reads it as JSON text
            // instead, so any file that does not parse as JSON gives LinkNotOpenable.
            try { Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file)); }
            catch (Newtonsoft.Json.JsonException) { return new LinkLoadResult(LinkLoadResultType.LinkNotOpenable, null); }
            var type = new RevitLinkType { ExternalPathInternal = Path.GetFullPath(file), IfcSourceInternal = ifc };
            type.SetCategory(BuiltInCategory.OST_RvtLinks);
            type.Name = Path.GetFileName(file);
            document.AddElement(type);
            return new LinkLoadResult(LinkLoadResultType.LinkLoaded, type.Id);
        }

        public LinkLoadResult Load()
        {
            Change(() => _loaded, v => _loaded = v, true);
            return new LinkLoadResult(File.Exists(ExternalPathInternal ?? "") ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound, Id);
        }

        public LinkLoadResult Reload() => Load();

        public void Unload(ISaveSharedCoordinatesCallback callback) => Change(() => _loaded, v => _loaded = v, false);

        /// <summary>The linked model, opened once per application; null when unloaded or missing.</summary>
        internal Document LinkDocumentInternal()
        {
            if (GetLinkedFileStatus() != LinkedFileStatus.Loaded) return null;
            var app = Document?.Application;
            var doc = Document.Open(ExternalPathInternal, app);
            doc.IsLinked = true;
            return doc;
        }

        internal override void WriteExtra(Newtonsoft.Json.Linq.JObject extra)
        {
            base.WriteExtra(extra);
            extra["path"] = ExternalPathInternal;
            if (!_loaded) extra["unloaded"] = true;
            if (IfcSourceInternal != null) extra["ifc"] = IfcSourceInternal;
        }

        internal override void ReadExtra(Newtonsoft.Json.Linq.JObject extra)
        {
            base.ReadExtra(extra);
            ExternalPathInternal = (string)extra["path"];
            _loaded = (bool?)extra["unloaded"] != true;
            IfcSourceInternal = (string)extra["ifc"];
        }
    }

    public partial class RevitLinkInstance
    {
        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId) => Create(document, revitLinkTypeId, ImportPlacement.Origin);

        /// <summary>Places the link origin-to-origin (shared coordinates are the same here).</summary>
        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement)
        {
            document.CheckModifiable();
            if (!(document.GetElement(revitLinkTypeId) is RevitLinkType type)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a Revit link type.");
            var inst = new RevitLinkInstance();
            inst.SetCategory(BuiltInCategory.OST_RvtLinks);
            inst.TypeIdInternal = revitLinkTypeId;
            int n = document.AllElements.OfType<RevitLinkInstance>().Count(i => i.GetTypeId() == revitLinkTypeId) + 1;
            inst.Name = type.Name + " : " + n;
            // The placement argument is never read, so every new link instance sits at the host
            // origin with no rotation; Revit places the link by the ImportPlacement it is given,
            // for example by shared coordinates.
            inst.Location = new LocationPoint(XYZ.Zero);
            return document.AddElement(inst);
        }

        public Document GetLinkDocument() => (Document?.GetElement(GetTypeId()) as RevitLinkType)?.LinkDocumentInternal();

        /// <summary>The link's placement: its location point as a translation, turned by its rotation.</summary>
        public Transform GetTotalTransform()
        {
            var lp = Location as LocationPoint;
            var t = Transform.CreateRotation(XYZ.BasisZ, lp?.Rotation ?? 0);
            t.Origin = lp?.Point ?? XYZ.Zero;
            return t;
        }

        public Transform GetTransform() => GetTotalTransform();

        /// <summary>The linked model's extents, placed in the host.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var linked = GetLinkDocument();
            if (linked == null) return base.get_BoundingBox(view);
            var boxes = linked.AllElements.Where(e => !(e is ElementType)).Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return base.get_BoundingBox(view);
            var t = GetTotalTransform();
            var pts = boxes.SelectMany(b => new[] { b.Min, b.Max }).Select(t.OfPoint).ToList();
            return new BoundingBoxXYZ(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
    }

    /// <summary>Options shared by the CAD import formats.</summary>
    public abstract class BaseImportOptions
    {
        public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;

        public bool ThisViewOnly { get; set; }

        public ImportUnit Unit { get; set; } = ImportUnit.Default;

        public ElementId ReferencePoint { get; set; }
    }

    public partial class DWGImportOptions : BaseImportOptions { }
    public partial class DGNImportOptions : BaseImportOptions { }
    public partial class SATImportOptions : BaseImportOptions { }
    public partial class SKPImportOptions : BaseImportOptions { }
    public partial class OBJImportOptions : BaseImportOptions { }
    public partial class ImportOptions3DM : BaseImportOptions { }

    public partial class CADLinkType
    {
        /// <summary>
        /// Reload here only checks that the file still exists and never re-reads the drawing, so
        /// the lines an ImportInstance holds stay as they were; Revit reloads the linked file's
        /// contents.
        /// </summary>
        public LinkLoadResult Reload() => new LinkLoadResult(File.Exists(ExternalPathInternal ?? "") ? LinkLoadResultType.LinkLoaded : LinkLoadResultType.LinkNotFound, Id);

        internal override void WriteExtra(Newtonsoft.Json.Linq.JObject extra) { base.WriteExtra(extra); extra["path"] = ExternalPathInternal; }

        internal override void ReadExtra(Newtonsoft.Json.Linq.JObject extra) { base.ReadExtra(extra); ExternalPathInternal = (string)extra["path"]; }
    }

    public partial class ImportInstance
    {
        public bool IsLinked { get; internal set; }

        public Transform GetTotalTransform()
        {
            var t = Transform.Identity;
            // Only the location point's position is used; any rotation of that point is left out
            // of the transform, whereas Revit's total transform for an import also carries the
            // instance's rotation.
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return t;
        }

        public Transform GetTransform() => GetTotalTransform();

        public bool IsHidden(View view) => view != null && HiddenInViewsInternal.Contains(view.Id);

        internal HashSet<ElementId> HiddenInViewsInternal = new HashSet<ElementId>();

        /// <summary>The drawing's lines (one style per layer), in an instance placed by the import's transform.</summary>
        internal List<Tuple<XYZ, XYZ, ElementId>> LinesInternal = new List<Tuple<XYZ, XYZ, ElementId>>();

        public override GeometryElement get_Geometry(Options options)
        {
            if (LinesInternal.Count == 0) return base.get_Geometry(options);
            var symbol = new GeometryElement();
            foreach (var l in LinesInternal)
            {
                if (l.Item1.DistanceTo(l.Item2) < 1e-9) continue;
                var line = Line.CreateBound(l.Item1, l.Item2);
                line.GraphicsStyleId = l.Item3;
                symbol.Items.Add(line);
            }
            var g = new GeometryElement();
            g.Items.Add(new GeometryInstance(symbol, GetTotalTransform(), Document?.GetElement(GetTypeId())));
            return g;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (LinesInternal.Count == 0) return base.get_BoundingBox(view);
            var t = GetTotalTransform();
            var pts = LinesInternal.SelectMany(l => new[] { l.Item1, l.Item2 }).Select(t.OfPoint).ToList();
            return new BoundingBoxXYZ(new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z) + 1e-3));
        }

        /// <summary>Saves the import category with its layers (subcategory and line style ids) and the lines.</summary>
        internal override void WriteExtra(Newtonsoft.Json.Linq.JObject extra)
        {
            base.WriteExtra(extra);
            if (IsLinked) extra["linked"] = true;
            if (Category == null || Category.BuiltInCategory != BuiltInCategory.INVALID) return;
            var styles = Document?.AllElements.OfType<GraphicsStyle>().ToList() ?? new List<GraphicsStyle>();
            extra["importCategory"] = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = Category.Id.Value, ["name"] = Category.Name,
                ["layers"] = new Newtonsoft.Json.Linq.JArray(Category.SubCategories.Select(c => new Newtonsoft.Json.Linq.JArray(c.Id.Value, c.Name,
                    styles.FirstOrDefault(g => g.Category == c)?.Id.Value ?? -1))),
            };
            extra["lines"] = new Newtonsoft.Json.Linq.JArray(LinesInternal.Select(l => new Newtonsoft.Json.Linq.JArray(BuildingJson.P(l.Item1), BuildingJson.P(l.Item2), l.Item3.Value)));
        }

        /// <summary>Rebuilds the import category (for this instance, its type and the layers' line styles) and the lines.</summary>
        internal override void ReadExtra(Newtonsoft.Json.Linq.JObject extra)
        {
            base.ReadExtra(extra);
            IsLinked = (bool?)extra["linked"] ?? false;
            if (!(extra["importCategory"] is Newtonsoft.Json.Linq.JObject c)) return;
            var category = Document.Settings.Categories.Find(new ElementId((long)c["id"]));
            if (category == null)
            {
                category = new Category((string)c["name"], new ElementId((long)c["id"]), BuiltInCategory.INVALID, CategoryType.Model);
                Document.Settings.Categories.Custom.Add(category);
            }
            foreach (var l in c["layers"].OfType<Newtonsoft.Json.Linq.JArray>())
                Document.GetElement(BuildingJson.Id(l[2]))?.SetCategory(category.AddSub((string)l[1], new ElementId((long)l[0])));
            SetCategory(category);
            Document.GetElement(GetTypeId())?.SetCategory(category);
            if (extra["lines"] is Newtonsoft.Json.Linq.JArray lines)
                LinesInternal = lines.OfType<Newtonsoft.Json.Linq.JArray>().Select(l => Tuple.Create(BuildingJson.P(l[0]), BuildingJson.P(l[1]), BuildingJson.Id(l[2]))).ToList();
        }
    }

    public partial class Document
    {
        public bool Link(string file, DWGImportOptions options, View pDBView, out ElementId elementId) => Cad(file, options, pDBView, true, out elementId);
        public bool Link(string file, DGNImportOptions options, View pDBView, out ElementId elementId) => Cad(file, options, pDBView, true, out elementId);
        public ElementId Link(string file, SATImportOptions options, View pDBView) => Cad(file, options, pDBView, true, out var id) ? id : ElementId.InvalidElementId;
        public ElementId Link(string file, SKPImportOptions options, View pDBView) => Cad(file, options, pDBView, true, out var id) ? id : ElementId.InvalidElementId;
        public ElementId Link(string file, ImportOptions3DM options, View pDBView) => Cad(file, options, pDBView, true, out var id) ? id : ElementId.InvalidElementId;
        public ElementId Link(string file, OBJImportOptions options, View pDBView) => Cad(file, options, pDBView, true, out var id) ? id : ElementId.InvalidElementId;

        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId) => Cad(file, options, pDBView, false, out elementId);
        public bool Import(string file, DGNImportOptions options, View pDBView, out ElementId elementId) => Cad(file, options, pDBView, false, out elementId);
        public ElementId Import(string file, SATImportOptions options, View pDBView) => Cad(file, options, pDBView, false, out var id) ? id : ElementId.InvalidElementId;
        public ElementId Import(string file, SKPImportOptions options, View pDBView) => Cad(file, options, pDBView, false, out var id) ? id : ElementId.InvalidElementId;
        public ElementId Import(string file, ImportOptions3DM options, View pDBView) => Cad(file, options, pDBView, false, out var id) ? id : ElementId.InvalidElementId;
        public ElementId Import(string file, OBJImportOptions options, View pDBView) => Cad(file, options, pDBView, false, out var id) ? id : ElementId.InvalidElementId;

        /// <summary>
        /// Links or imports a CAD file: a CAD link type (linked) or an import symbol, and an
        /// ImportInstance whose category is named after the file with one subcategory per layer. An
        /// ASCII DXF is read for its layers and lines; other formats come in as one empty layer.
        /// </summary>
        private bool Cad(string file, BaseImportOptions options, View view, bool link, out ElementId elementId)
        {
            elementId = ElementId.InvalidElementId;
            CheckModifiable();
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + file);
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            if (options.ThisViewOnly && view == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A view is needed for a current-view-only import.");
            string name = Path.GetFileName(file);
            var type = link ? (ElementType)new CADLinkType { ExternalPathInternal = Path.GetFullPath(file) } : new ElementType();
            type.Name = name;
            var category = new Category(name, NewIdInternal(), BuiltInCategory.INVALID, CategoryType.Model);
            Settings.Categories.Custom.Add(category);
            RecordUndo(() => Settings.Categories.Custom.Remove(category));
            type.SetCategory(category);
            // In this stub ImportUnit.Default maps to millimetres through UnitOf; Revit's default
            // instead takes the units the imported file declares.
            double unit = UnitUtils.ConvertToInternalUnits(1, UnitOf(options.Unit));
            type.SetParam(BuiltInParameter.LINEAR_UNIT, LabelUtils.GetLabelForUnit(UnitOf(options.Unit)));
            type.SetParam(BuiltInParameter.IMPORT_BASE_FACTOR, 1.0);
            AddElement(type);

            var inst = new ImportInstance { IsLinked = link };
            inst.SetCategory(category);
            inst.TypeIdInternal = type.Id;
            inst.Name = name;
            if (options.ThisViewOnly) inst.OwnerViewId = view.Id;
            var level = Autodesk.Revit.Creation.Document.LevelOf(view as ViewPlan);
            if (level != null) inst.LevelId = level.Id;
            var styles = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            ElementId StyleOf(string layer)
            {
                if (styles.TryGetValue(layer, out var id)) return id;
                var sub = category.AddSub(layer, NewIdInternal());
                var style = new GraphicsStyle();
                style.SetCategory(sub);
                style.Name = layer;
                AddElement(style);
                return styles[layer] = style.Id;
            }
            List<string> layers = null;
            // Only ASCII DXF files yield geometry here, and only their LINE and LWPOLYLINE
            // entities; every other format, and any other DXF entity, comes in with no lines,
            // whereas Revit imports the file's real geometry.
            var lines = Path.GetExtension(file).Equals(".dxf", StringComparison.OrdinalIgnoreCase) ? DxfLines(file, unit, out layers) : null;
            if (lines != null)
            {
                foreach (var l in layers) StyleOf(l);
                foreach (var l in lines) inst.LinesInternal.Add(Tuple.Create(l.Item1, l.Item2, StyleOf(l.Item3)));
            }
            else StyleOf("0");
            XYZ origin = XYZ.Zero;
            // Only Centered moves the instance; every other placement leaves it at the origin, and
            // ReferencePoint is never read, whereas Revit honours each placement mode.
            if (options.Placement == ImportPlacement.Centered && inst.LinesInternal.Count > 0)
            {
                var pts = inst.LinesInternal.SelectMany(l => new[] { l.Item1, l.Item2 }).ToList();
                origin = new XYZ(-(pts.Min(p => p.X) + pts.Max(p => p.X)) / 2, -(pts.Min(p => p.Y) + pts.Max(p => p.Y)) / 2, 0);
            }
            inst.Location = new LocationPoint(new XYZ(origin.X, origin.Y, level?.Elevation ?? 0));
            AddElement(inst);
            elementId = inst.Id;
            return true;
        }

        /// <summary>The unit an import option names; by default the drawing is read in millimetres.</summary>
        private static ForgeTypeId UnitOf(ImportUnit unit) =>
            unit == ImportUnit.Foot ? UnitTypeId.Feet : unit == ImportUnit.Inch ? UnitTypeId.Inches : unit == ImportUnit.Meter ? UnitTypeId.Meters
            : unit == ImportUnit.Decimeter ? UnitTypeId.Decimeters : unit == ImportUnit.Centimeter ? UnitTypeId.Centimeters : UnitTypeId.Millimeters;

        /// <summary>The layer table and the LINE / LWPOLYLINE segments (a closed polyline back to its start) of an ASCII DXF, in feet (toFeet: feet per drawing unit).</summary>
        private static List<Tuple<XYZ, XYZ, string>> DxfLines(string file, double toFeet, out List<string> layers)
        {
            layers = new List<string>();
            var result = new List<Tuple<XYZ, XYZ, string>>();
            string[] rows;
            try { rows = File.ReadAllLines(file); } catch (IOException) { return null; }
            string section = null, entity = null, layer = "0";
            var codes = new Dictionary<int, double>();
            var poly = new List<XYZ>();
            void Flush()
            {
                if (section != "ENTITIES") return;
                if (entity == "LINE" && codes.ContainsKey(10) && codes.ContainsKey(11))
                    result.Add(Tuple.Create(new XYZ(codes[10] * toFeet, codes.GetValueOrDefault(20) * toFeet, codes.GetValueOrDefault(30) * toFeet),
                                            new XYZ(codes[11] * toFeet, codes.GetValueOrDefault(21) * toFeet, codes.GetValueOrDefault(31) * toFeet), layer));
                if (entity == "LWPOLYLINE")
                {
                    for (int i = 0; i + 1 < poly.Count; i++) result.Add(Tuple.Create(poly[i], poly[i + 1], layer));
                    if (((int)codes.GetValueOrDefault(70) & 1) != 0 && poly.Count > 2) result.Add(Tuple.Create(poly[poly.Count - 1], poly[0], layer));
                }
            }
            for (int i = 0; i + 1 < rows.Length; i += 2)
            {
                if (!int.TryParse(rows[i].Trim(), out int code)) return null;
                string value = rows[i + 1].Trim();
                if (code == 0)
                {
                    Flush();
                    entity = value; layer = "0"; codes.Clear(); poly.Clear();
                    if (value == "ENDSEC") section = null;
                    continue;
                }
                if (code == 2 && entity == "SECTION") { section = value; continue; }
                if (code == 2 && entity == "LAYER" && section == "TABLES") { if (!layers.Contains(value)) layers.Add(value); continue; }
                if (code == 8) { layer = value; if (!layers.Contains(value)) layers.Add(value); continue; }
                if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d))
                {
                    if (entity == "LWPOLYLINE" && code == 10) poly.Add(new XYZ(d * toFeet, 0, 0));
                    else if (entity == "LWPOLYLINE" && code == 20 && poly.Count > 0) poly[poly.Count - 1] = new XYZ(poly[poly.Count - 1].X, d * toFeet, 0);
                    else codes[code] = d;
                }
            }
            return result;
        }
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public partial class IFCImportOptions
    {
        public IFCImportAction Action { get; set; } = IFCImportAction.Open;

        public IFCImportIntent Intent { get; set; } = IFCImportIntent.Parametric;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Opens an IFC file as a new document: one generic element per building element the file names.</summary>
        public Autodesk.Revit.DB.Document OpenIFCDocument(string fileName, Autodesk.Revit.DB.IFC.IFCImportOptions importOptions)
        {
            if (!System.IO.File.Exists(fileName ?? "")) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The IFC file does not exist: " + fileName);
            var doc = new Autodesk.Revit.DB.Document(this) { TitleInternal = System.IO.Path.GetFileNameWithoutExtension(fileName) };
            // The importOptions argument, with its Action and Intent, is never read; each line
            // naming one of these entity kinds becomes a plain generic element with a name but no
            // geometry or parameters, whereas Revit builds full elements from the IFC data.
            var entity = new System.Text.RegularExpressions.Regex(@"^#\d+\s*=\s*(IFC(WALL|WALLSTANDARDCASE|SLAB|DOOR|WINDOW|COLUMN|BEAM|ROOF|STAIR|SPACE)\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            using (doc.Unchecked())
                foreach (var line in System.IO.File.ReadLines(fileName))
                {
                    var m = entity.Match(line.Trim());
                    if (!m.Success) continue;
                    var e = new Autodesk.Revit.DB.Element();
                    e.SetCategory(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
                    e.Name = m.Groups[1].Value.ToUpperInvariant();
                    doc.AddElement(e);
                }
            return doc;
        }
    }
}
