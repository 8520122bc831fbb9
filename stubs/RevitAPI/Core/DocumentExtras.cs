// Stand-in for Revit's API: a document's phases, default types, warnings, unused elements and painted faces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public PhaseArray Phases => new PhaseArray(AllElements.OfType<Phase>().OrderBy(p => p.SequenceInternal).ThenBy(p => p.Id.Value));

        internal readonly Dictionary<ElementTypeGroup, ElementId> DefaultTypesInternal = new Dictionary<ElementTypeGroup, ElementId>();

        private static readonly Dictionary<ElementTypeGroup, string> GroupClass = new Dictionary<ElementTypeGroup, string>
        {
            [ElementTypeGroup.TextNoteType] = "TextNoteType", [ElementTypeGroup.LinearDimensionType] = "DimensionType",
        };

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            if (DefaultTypesInternal.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null) return id;
            var cls = GroupClass.TryGetValue(defaultTypeId, out var c) ? c : defaultTypeId.ToString();
            return AllElements.OfType<ElementType>().FirstOrDefault(e => e.GetType().Name == cls || e.ClassNameInternal == cls)?.Id ?? ElementId.InvalidElementId;
        }

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            CheckModifiable();
            var had = DefaultTypesInternal.TryGetValue(defaultTypeId, out var old);
            RecordUndo(() => { if (had) DefaultTypesInternal[defaultTypeId] = old; else DefaultTypesInternal.Remove(defaultTypeId); });
            DefaultTypesInternal[defaultTypeId] = typeId;
        }

        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId) =>
            AllElements.OfType<ElementType>().FirstOrDefault(t => t.Category?.Id == familyCategoryId)?.Id ?? ElementId.InvalidElementId;

        /// <summary>Warnings left in the model after commits (failing elements still present).</summary>
        internal readonly List<FailureMessage> WarningsInternal = new List<FailureMessage>();

        public IList<FailureMessage> GetWarnings() =>
            WarningsInternal.Where(w => w.GetFailingElements().All(id => GetElement(id) != null)).ToList();

        /// <summary>Element types (of the given categories, or all) that no element uses.</summary>
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>(AllElements.Where(e => !(e is ElementType)).Select(e => e.GetTypeId()));
            foreach (var e in AllElements) foreach (var p in e.ParamList) if (p.StorageType == StorageType.ElementId) used.Add(p.AsElementId());
            var result = AllElements.OfType<ElementType>()
                .Where(t => !used.Contains(t.Id) && (categories == null || categories.Count == 0 || (t.Category != null && categories.Contains(t.Category.Id))))
                .Where(t => t.CanBeDeleted && !DefaultTypesInternal.ContainsValue(t.Id))
                .Select(t => t.Id);
            return new HashSet<ElementId>(result);
        }

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            CheckModifiable();
            var e = GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (!(GetElement(materialId) is Material)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a material.");
            var key = FaceKey(e, face);
            var had = e.PaintInternal.TryGetValue(key, out var old);
            RecordUndo(() => { if (had) e.PaintInternal[key] = old; else e.PaintInternal.Remove(key); });
            e.PaintInternal[key] = materialId;
            MarkModified(e);
        }

        public bool IsPainted(ElementId elementId, Face face) => GetElement(elementId)?.PaintInternal.ContainsKey(FaceKey(GetElement(elementId), face)) ?? false;

        public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
            GetElement(elementId) is Element e && e.PaintInternal.TryGetValue(FaceKey(e, face), out var m) ? m : ElementId.InvalidElementId;

        public void RemovePaint(ElementId elementId, Face face)
        {
            CheckModifiable();
            var e = GetElement(elementId);
            var key = FaceKey(e, face);
            if (e == null || !e.PaintInternal.TryGetValue(key, out var old)) return;
            e.PaintInternal.Remove(key);
            RecordUndo(() => e.PaintInternal[key] = old);
        }

        /// <summary>A face's key: its index among the element's solid faces (by normal and centre).</summary>
        private static string FaceKey(Element e, Face face)
        {
            var n = face.ComputeNormal(null);
            var c = face.Corners.Count == 0 ? XYZ.Zero : face.Corners.Aggregate(XYZ.Zero, (a, b) => a + b) / face.Corners.Count;
            return $"{Math.Round(n.X, 6)},{Math.Round(n.Y, 6)},{Math.Round(n.Z, 6)}@{Math.Round(c.X, 4)},{Math.Round(c.Y, 4)},{Math.Round(c.Z, 4)}";
        }
    }

    public partial class Element
    {
        internal Dictionary<string, ElementId> PaintInternal = new Dictionary<string, ElementId>();
    }

    public partial class Phase
    {
        internal int SequenceInternal { get; set; }
        internal override void ReadExtra(JObject extra) { base.ReadExtra(extra); SequenceInternal = (int?)extra["sequence"] ?? 0; }
        internal override void WriteExtra(JObject extra) { base.WriteExtra(extra); extra["sequence"] = SequenceInternal; }
    }

    public class PhaseArray : IEnumerable<Phase>
    {
        private readonly List<Phase> _items;
        internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Phase this[int index] => _items[index];
        public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ElementId
    {
        /// <summary>The id as an int (older callers).</summary>
        public int IntegerValue => (int)Value;
    }

    public partial class Face
    {
        public bool IsInside(UV point)
        {
            var o = Corners[0]; var n = ComputeNormal(null); var u = (Corners[1] - o).Normalize(); var v = n.CrossProduct(u);
            var poly = Corners.Select(c => new UV((c - o).DotProduct(u), (c - o).DotProduct(v))).ToList();
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > point.V) != (poly[j].V > point.V)
                    && point.U < (poly[j].U - poly[i].U) * (point.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U) inside = !inside;
            return inside;
        }

        public bool IsInside(UV point, out IntersectionResult result)
        {
            result = new IntersectionResult { UVPoint = point, XYZPoint = Evaluate(point) };
            return IsInside(point);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>The default templates: the stand-in's template.json.</summary>
        public string DefaultProjectTemplate => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Application).Assembly.Location) ?? ".", "template.json");
        public string DefaultIFCProjectTemplate => DefaultProjectTemplate;
    }
}
