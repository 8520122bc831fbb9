// Stand-in for Revit's API: files and worksharing (ModelPath, BasicFileInfo, worksets), phases, options, materials, colours, patterns, styles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ModelPath
    {
        internal ModelPath(string path) { PathInternal = path ?? ""; }
        internal string PathInternal { get; }
        public bool Empty => PathInternal.Length == 0;
        public override string ToString() => PathInternal;
    }

    public partial class FilePath : ModelPath
    {
        public FilePath(string path) : base(path) { }
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.PathInternal ?? "";
    }

    public partial class BasicFileInfo
    {
        private BasicFileInfo() { }
        public string Format { get; private set; } = "2025";
        public bool IsWorkshared { get; private set; }
        public bool IsCentral { get; private set; }
        public bool IsLocal { get; private set; }
        public string CentralPath { get; private set; } = "";
        public string Username { get; private set; } = "";
        public bool IsSavedInCurrentVersion => Format == "2025";
        public bool IsSavedInLaterVersion => string.CompareOrdinal(Format, "2025") > 0;

        /// <summary>Reads the header of a document file saved by this stand-in.</summary>
        public static BasicFileInfo Extract(string file)
        {
            if (!File.Exists(file)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + file);
            var info = new BasicFileInfo();
            try
            {
                var head = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
                info.Format = (string)head["version"] ?? "2025";
                info.IsWorkshared = (bool?)head["workshared"] ?? false;
                info.CentralPath = (string)head["centralPath"] ?? "";
                info.IsCentral = info.IsWorkshared && string.Equals(Path.GetFullPath(file), info.CentralPath, StringComparison.OrdinalIgnoreCase);
                info.IsLocal = info.IsWorkshared && !info.IsCentral;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file is not a Revit document: " + file);
            }
            return info;
        }

        public static bool IsValidObject => true;
    }

    public partial class OpenOptions
    {
        public OpenOptions() { }
        public DetachFromCentralOption DetachFromCentralOption { get; set; } = DetachFromCentralOption.DoNotDetach;
        public bool IsValidObject => true;
    }

    public class WorksetConfiguration
    {
        public WorksetConfiguration() { }
        /// <summary>
        /// The option is ignored in this stub, so every configuration is the same, whereas in Revit
        /// it decides which worksets are opened with the document.
        /// </summary>
        public WorksetConfiguration(WorksetConfigurationOption option) { }
    }

    public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }

    public partial class SaveAsOptions
    {
        public SaveAsOptions() { }
        public bool OverwriteExistingFile { get; set; }
        public bool Compact { get; set; }
        public int MaximumBackups { get; set; } = 3;
        internal WorksharingSaveAsOptions Worksharing;
    }

    public class WorksharingSaveAsOptions
    {
        public bool SaveAsCentral { get; set; }
    }

    public partial class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public bool Equals(WorksetId other) => other is object && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public partial class Workset
    {
        internal Workset(int id, string name, WorksetKind kind) { Id = new WorksetId(id); Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; internal set; }
        public WorksetKind Kind { get; }
        /// <summary>
        /// Every workset reports open and editable here. Revit reports each workset's actual open
        /// state and whether the current user may edit it.
        /// </summary>
        public bool IsOpen => true;
        public bool IsEditable => true;
        public string Owner { get; internal set; } = "";
        public Guid UniqueId { get; } = Guid.NewGuid();
        public bool IsValidObject => true;

        public static Workset Create(Document document, string name)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            document.CheckModifiable();
            if (document.WorksetsInternal.Any(w => w.Kind == WorksetKind.UserWorkset && w.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The workset name is not unique: " + name);
            var ws = new Workset(document.WorksetsInternal.Max(w => w.Id.IntegerValue) + 1, name, WorksetKind.UserWorkset);
            document.WorksetsInternal.Add(ws);
            document.RecordUndo(() => document.WorksetsInternal.Remove(ws));
            return ws;
        }

        public static bool IsWorksetNameUnique(Document document, string name) => !document.WorksetsInternal.Any(w => w.Name == name);
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private readonly Document _doc;
        private WorksetKind? _kind;
        public FilteredWorksetCollector(Document document) { _doc = document; }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _kind = kind; return this; }
        public IList<Workset> ToWorksets() => _doc.WorksetsInternal.Where(w => _kind == null || w.Kind == _kind).ToList();
        public IEnumerator<Workset> GetEnumerator() => ToWorksets().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo(string creator, string owner, string lastChangedBy) { Creator = creator; Owner = owner; LastChangedBy = lastChangedBy; }
        public string Creator { get; }
        public string Owner { get; }
        public string LastChangedBy { get; }
    }

    public static partial class WorksharingUtils
    {
        /// <summary>
        /// Both overloads give OwnedByCurrentUser for any element, and the second names the current
        /// user as owner. Revit reports the element's real checkout state, which can also be not
        /// owned or owned by another user.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.OwnedByCurrentUser;
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = document.Application.Username;
            return CheckoutStatus.OwnedByCurrentUser;
        }
        /// <summary>
        /// Creator, owner and last changer are all the current user in this stub, unlike Revit,
        /// which reports who actually created, owns and last changed the element.
        /// </summary>
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document document, ElementId elementId) =>
            new WorksharingTooltipInfo(document.Application.Username, document.Application.Username, document.Application.Username);
    }

    public partial class Document
    {
        internal readonly List<Workset> WorksetsInternal = new List<Workset> { new Workset(0, "Workset1", WorksetKind.UserWorkset) };
        internal WorksetId ActiveWorksetIdInternal { get; set; }

        public WorksetTable GetWorksetTable() => new WorksetTable(this);

    }

    public partial class WorksetTable
    {
        private readonly Document _doc;
        internal WorksetTable(Document doc) { _doc = doc; }
        public Workset GetWorkset(WorksetId id) => _doc.WorksetsInternal.FirstOrDefault(w => w.Id == id);
        public WorksetId GetActiveWorksetId() => _doc.ActiveWorksetIdInternal ?? _doc.WorksetsInternal.First().Id;

        public void SetActiveWorksetId(WorksetId worksetId)
        {
            if (GetWorkset(worksetId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The workset is not in the document.");
            _doc.ActiveWorksetIdInternal = worksetId;
        }

        public static bool IsWorksetNameUnique(Document document, string name) => Workset.IsWorksetNameUnique(document, name);
    }

    public partial class Phase : Element
    {
    }

    public partial class DesignOption : Element
    {
        public bool IsPrimary { get; internal set; }
    }

    public partial class ProjectInfo : Element
    {
        private string P(BuiltInParameter b) => get_Parameter(b)?.AsString() ?? "";
        /// <summary>The Project Name (the element itself is named "Project Information").</summary>
        public new string Name { get => P(BuiltInParameter.PROJECT_NAME); set => SetParam(BuiltInParameter.PROJECT_NAME, value); }
        public string Number { get => P(BuiltInParameter.PROJECT_NUMBER); set => SetParam(BuiltInParameter.PROJECT_NUMBER, value); }
        public string ClientName { get => P(BuiltInParameter.CLIENT_NAME); set => SetParam(BuiltInParameter.CLIENT_NAME, value); }
        public string Address { get => P(BuiltInParameter.PROJECT_ADDRESS); set => SetParam(BuiltInParameter.PROJECT_ADDRESS, value); }
        public string Status { get => P(BuiltInParameter.PROJECT_STATUS); set => SetParam(BuiltInParameter.PROJECT_STATUS, value); }
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        private Color() { }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid { get; }
        public static Color InvalidColorValue => new Color();
        public override bool Equals(object obj) => obj is Color c && c.IsValid == IsValid && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => (Red << 16) | (Green << 8) | Blue;
        public override string ToString() => IsValid ? $"RGB {Red}-{Green}-{Blue}" : "invalid";
    }

    public partial class Material : Element
    {
        public Color Color { get => ColorInternal; set => Change(() => ColorInternal, v => ColorInternal = v, value); }
        internal Color ColorInternal = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public string MaterialClass { get; set; } = "";
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public ElementId CutForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; set; } = new Color(0, 0, 0);

        public static ElementId Create(Document document, string name)
        {
            if (document.AllElements.OfType<Material>().Any(m => m.Name == name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The material name is already in use: " + name);
            var m = new Material();
            m.SetCategory(BuiltInCategory.OST_Materials);
            m.Name = name;
            return document.AddElement(m).Id;
        }

        public Material Duplicate(string name) => (Material)Document.CloneElement(this).Also(e => e.Name = name);

        public static bool IsNameUnique(Document document, string name) => !document.AllElements.OfType<Material>().Any(m => m.Name == name);
    }

    internal static class ElementExtensionsCore
    {
        internal static Element Also(this Element e, Action<Element> a) { a(e); return e; }
    }

    public partial class FillPattern
    {
        public FillPattern() { }
        /// <summary>
        /// The orientation argument is dropped in both constructors that take it, unlike Revit's
        /// FillPattern, which keeps the host orientation it is given.
        /// </summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation) { Name = name; Target = target; }
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation, double angle, double spacing)
        { Name = name; Target = target; Angle = angle; Spacing = spacing; }
        public string Name { get; set; } = "";
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill { get; internal set; }
        public double Angle { get; internal set; }
        public double Spacing { get; internal set; }
    }

    public enum FillPatternHostOrientation { ToView, ToHost, AsText }

    public partial class FillPatternElement : Element
    {
        internal FillPattern PatternInternal { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => PatternInternal;

        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            var e = new FillPatternElement { PatternInternal = fillPattern };
            e.Name = fillPattern.Name;
            return document.AddElement(e);
        }

    }

    public partial class LinePatternElement : Element
    {
    }

    public partial class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory => Category;
        public GraphicsStyleType GraphicsStyleType { get; internal set; } = GraphicsStyleType.Projection;
    }
}

namespace Autodesk.Revit.DB
{
    using Newtonsoft.Json.Linq;

    public partial class Material
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["color"] = new JArray(ColorInternal.Red, ColorInternal.Green, ColorInternal.Blue);
            if (!string.IsNullOrEmpty(MaterialClass)) extra["materialClass"] = MaterialClass;
            if (Transparency != 0) extra["transparency"] = Transparency;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            if (extra["color"] is JArray c && c.Count == 3) ColorInternal = new Color((byte)(int)c[0], (byte)(int)c[1], (byte)(int)c[2]);
            MaterialClass = (string)extra["materialClass"] ?? "";
            Transparency = (int?)extra["transparency"] ?? 0;
        }
    }

    public partial class FillPatternElement
    {
        internal override void WriteExtra(JObject extra)
        {
            base.WriteExtra(extra);
            extra["target"] = PatternInternal.Target.ToString();
            if (PatternInternal.IsSolidFill) extra["solid"] = true;
            extra["angle"] = PatternInternal.Angle;
            extra["spacing"] = PatternInternal.Spacing;
        }

        internal override void ReadExtra(JObject extra)
        {
            base.ReadExtra(extra);
            PatternInternal = new FillPattern
            {
                Name = Name,
                Target = System.Enum.TryParse<FillPatternTarget>((string)extra["target"], out var t) ? t : FillPatternTarget.Drafting,
                IsSolidFill = (bool?)extra["solid"] ?? false, Angle = (double?)extra["angle"] ?? 0, Spacing = (double?)extra["spacing"] ?? 0,
            };
        }
    }
}
