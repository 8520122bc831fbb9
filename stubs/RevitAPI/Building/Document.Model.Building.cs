// Stand-in for Revit's API: model-wide reads the building tools need (phases, warnings, unused types, material quantities, joins, family documents), written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The project's phases in order (by id); a project made with none gets "Existing" and "New Construction".</summary>
        public PhaseArray Phases
        {
            get
            {
                var phases = AllElements.OfType<Phase>().OrderBy(p => p.Id.Value).ToList();
                if (phases.Count == 0 && !IsFamilyDocument)
                    using (Unchecked())
                        foreach (var name in new[] { "Existing", "New Construction" })
                        {
                            var p = new Phase();
                            p.SetCategory(BuiltInCategory.OST_Phases);
                            p.Name = name;
                            phases.Add(AddElement(p));
                        }
                return new PhaseArray(phases);
            }
        }

        /// <summary>
        /// The model's standing warnings, found from the model: instances of one type at the same
        /// place, and elements of one category sharing a Mark.
        /// </summary>
        public IList<FailureMessage> GetWarnings()
        {
            var list = new List<FailureMessage>();
            foreach (var g in AllElements.OfType<FamilyInstance>().Where(i => i.Location is LocationPoint)
                         .GroupBy(i => (i.GetTypeId().Value, Key((i.Location as LocationPoint).Point))).Where(g => g.Count() > 1))
                list.Add(new FailureMessage(BuiltInFailures.OverlapFailures.DuplicateInstances).SetFailingElements(g.Select(i => i.Id).ToList()));
            foreach (var g in AllElements.Where(e => !(e is ElementType) && e.Category != null)
                         .Select(e => (e, mark: e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()))
                         .Where(x => !string.IsNullOrEmpty(x.mark))
                         .GroupBy(x => (x.e.Category.Id.Value, x.mark)).Where(g => g.Count() > 1))
                list.Add(new FailureMessage(BuiltInFailures.GeneralFailures.DuplicateValue).SetFailingElements(g.Select(x => x.e.Id).ToList()));
            return list;
        }

        private static string Key(XYZ p) => Math.Round(p.X, 4) + "," + Math.Round(p.Y, 4) + "," + Math.Round(p.Z, 4);

        /// <summary>Types no element uses, of the given categories (all when the set is empty).</summary>
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>(AllElements.Where(e => !(e is ElementType)).Select(e => e.GetTypeId()));
            var unused = AllElements.OfType<ElementType>()
                .Where(t => !used.Contains(t.Id) && t.Category != null && t.CanBeDeleted)
                .Where(t => categories == null || categories.Count == 0 || categories.Contains(t.Category.Id))
                .Select(t => t.Id);
            return new HashSet<ElementId>(unused);
        }
    }

    public partial class PhaseArray : IEnumerable
    {
        private readonly List<Phase> _items;
        internal PhaseArray(IEnumerable<Phase> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public Phase this[int index] => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ElementId
    {
        /// <summary>The id as an int (older API; the value is a long).</summary>
        [Obsolete("Use Value.")]
        public int IntegerValue => (int)Value;
    }

    public partial class Element
    {
        /// <summary>True when the type is of the element's class and category (a type it can take).</summary>
        public bool IsValidType(ElementId typeId)
        {
            var type = Document?.GetElement(typeId) as ElementType;
            var own = Document?.GetElement(GetTypeId()) as ElementType;
            if (type == null || own == null) return false;
            return type.GetType() == own.GetType() && type.Category?.Id == own.Category?.Id;
        }

        /// <summary>The volume of the element given to the material, when the material is its material (or its type's).</summary>
        public double GetMaterialVolume(ElementId materialId) => UsesMaterial(materialId) ? MaterialVolumeInternal(materialId) : 0;

        /// <summary>The area given to the material, when the material is its material (or its type's).</summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) => UsesMaterial(materialId) ? MaterialAreaInternal(materialId) : 0;

        /// <summary>The volume of a material the element uses: here its box; hosts and family instances compute their own.</summary>
        internal virtual double MaterialVolumeInternal(ElementId materialId)
        {
            var b = get_BoundingBox(null);
            return b == null ? 0 : Math.Max(0, b.Max.X - b.Min.X) * Math.Max(0, b.Max.Y - b.Min.Y) * Math.Max(0, b.Max.Z - b.Min.Z);
        }

        /// <summary>The area of a material the element uses: here its box's largest face.</summary>
        internal virtual double MaterialAreaInternal(ElementId materialId)
        {
            var b = get_BoundingBox(null);
            if (b == null) return 0;
            double dx = Math.Max(0, b.Max.X - b.Min.X), dy = Math.Max(0, b.Max.Y - b.Min.Y), dz = Math.Max(0, b.Max.Z - b.Min.Z);
            return Math.Max(dx * dy, Math.Max(dx * dz, dy * dz));
        }

        private bool UsesMaterial(ElementId materialId)
        {
            if (materialId == null) return false;
            if (GetMaterialIds(false).Contains(materialId)) return true;
            var type = Document?.GetElement(GetTypeId());
            return type != null && type != this && type.GetMaterialIds(false).Contains(materialId);
        }
    }

    public static partial class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            firstElement != null && secondElement != null && firstElement.JoinedIdsInternal.Contains(secondElement.Id);

        /// <summary>Joins two elements whose boxes touch.</summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            if (firstElement == null || secondElement == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(firstElement == null ? "firstElement" : "secondElement");
            if (firstElement.Id == secondElement.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            if (AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            var a = firstElement.get_BoundingBox(null);
            var b = secondElement.get_BoundingBox(null);
            if (a == null || b == null || a.Min.X > b.Max.X + 1e-6 || b.Min.X > a.Max.X + 1e-6 || a.Min.Y > b.Max.Y + 1e-6 || b.Min.Y > a.Max.Y + 1e-6
                || a.Min.Z > b.Max.Z + 1e-6 || b.Min.Z > a.Max.Z + 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not touching and cannot be joined.");
            Link(document, firstElement, secondElement.Id, true);
            Link(document, secondElement, firstElement.Id, true);
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            if (!AreElementsJoined(document, firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            Link(document, firstElement, secondElement.Id, false);
            Link(document, secondElement, firstElement.Id, false);
        }

        private static void Link(Document document, Element e, ElementId other, bool add)
        {
            var old = e.JoinedIdsInternal;
            document.RecordUndo(() => e.JoinedIdsInternal = old);
            e.JoinedIdsInternal = add ? old.Concat(new[] { other }).ToList() : old.Where(i => i != other).ToList();
        }
    }

    public partial class Element
    {
        /// <summary>The elements whose geometry is joined to this one's.</summary>
        internal List<ElementId> JoinedIdsInternal = new List<ElementId>();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>The project template new projects start from (the stand-in's template beside RevitAPI).</summary>
        public string DefaultProjectTemplate =>
            Path.Combine(Path.GetDirectoryName(typeof(Autodesk.Revit.DB.Document).Assembly.Location) ?? ".", "template.json");

        public string DefaultIFCProjectTemplate => DefaultProjectTemplate;

        /// <summary>A new family document (from a family template file, or empty when the file is missing).</summary>
        public Autodesk.Revit.DB.Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("templateFileName");
            if (!File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The family template does not exist: " + templateFileName);
            var doc = new Autodesk.Revit.DB.Document(this) { IsFamilyDocument = true, TitleInternal = "Family1" };
            doc.FamilyManager = new Autodesk.Revit.DB.FamilyManager(doc);
            doc.FamilyManager.AddTypeInternal("Family1");
            return doc;
        }
    }
}
