// Stand-in for Revit's API: groups, assemblies, arrays, reference points and direct shapes, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Group
    {
        public GroupType GroupType
        {
            get => Document?.GetElement(GetTypeId()) as GroupType;
            set => ChangeTypeId(value?.Id);
        }

        public bool IsAttached => AttachedParentIdInternal != ElementId.InvalidElementId;

        internal ElementId AttachedParentIdInternal { get; set; } = ElementId.InvalidElementId;

        public IList<ElementId> GetMemberIds() =>
            Document?.AllElements.Where(e => e.GroupId == Id).Select(e => e.Id).ToList() ?? new List<ElementId>();

        /// <summary>Frees the members and deletes the group; returns the members' ids.</summary>
        public ICollection<ElementId> UngroupMembers()
        {
            var doc = Document;
            doc.CheckModifiable();
            var ids = GetMemberIds();
            foreach (var id in ids) doc.GetElement(id).SetGroupIdInternal(ElementId.InvalidElementId);
            var typeId = GetTypeId();
            doc.Delete(Id);
            if (!doc.AllElements.OfType<Group>().Any(g => g.GetTypeId() == typeId) && doc.GetElement(typeId) != null) doc.Delete(typeId);
            return ids;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var boxes = GetMemberIds().Select(id => Document.GetElement(id)?.get_BoundingBox(view)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return base.get_BoundingBox(view);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }
    }

    public partial class GroupType
    {
        public GroupSet Groups => new GroupSet(Document?.AllElements.OfType<Group>().Where(g => g.GetTypeId() == Id) ?? Enumerable.Empty<Group>());

        public ICollection<ElementId> GetAvailableAttachedDetailGroupTypeIds() =>
            Document?.AllElements.OfType<Group>().Where(g => g.IsAttached && (Document.GetElement(g.AttachedParentIdInternal) as Group)?.GetTypeId() == Id)
                .Select(g => g.GetTypeId()).Distinct().ToList() ?? new List<ElementId>();
    }

    public class GroupSet : IEnumerable<Group>
    {
        private readonly List<Group> _items;
        internal GroupSet(IEnumerable<Group> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Group> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public partial class AssemblyInstance
    {
        internal ElementId NamingCategoryIdInternal { get; set; } = ElementId.InvalidElementId;

        public ElementId NamingCategoryId => NamingCategoryIdInternal;

        public ICollection<ElementId> GetMemberIds() =>
            Document?.AllElements.Where(e => e.AssemblyInstanceId == Id).Select(e => e.Id).ToList() ?? new List<ElementId>();

        /// <summary>The naming category must be the category of one of the members.</summary>
        public static bool IsValidNamingCategory(Document document, ElementId namingCategory, ICollection<ElementId> assemblyMemberIds) =>
            assemblyMemberIds != null && assemblyMemberIds.Count > 0 &&
            assemblyMemberIds.Select(document.GetElement).Any(e => e?.Category?.Id == namingCategory);

        public static AssemblyInstance Create(Document document, ICollection<ElementId> assemblyMemberIds, ElementId namingCategoryId)
        {
            document.CheckModifiable();
            if (!IsValidNamingCategory(document, namingCategoryId, assemblyMemberIds))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The naming category is not the category of a member.");
            var members = assemblyMemberIds.Select(document.GetElement).ToList();
            if (members.Any(m => m.AssemblyInstanceId != ElementId.InvalidElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An element is already in an assembly.");
            var type = new AssemblyType();
            type.SetCategory(BuiltInCategory.OST_Assemblies);
            type.Name = "Assembly " + (document.AllElements.OfType<AssemblyType>().Count() + 1);
            document.AddElement(type);
            var a = new AssemblyInstance { NamingCategoryIdInternal = namingCategoryId };
            a.SetCategory(BuiltInCategory.OST_Assemblies);
            a.TypeIdInternal = type.Id;
            a.Name = type.Name;
            document.AddElement(a);
            foreach (var m in members) m.SetAssemblyIdInternal(a.Id);
            return a;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var boxes = GetMemberIds().Select(id => Document.GetElement(id)?.get_BoundingBox(view)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return base.get_BoundingBox(view);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }
    }

    /// <summary>The type of an assembly.</summary>
    public class AssemblyType : ElementType
    {
    }

    public partial class Element
    {
        internal void SetAssemblyIdInternal(ElementId id) => Change(() => AssemblyInstanceId, v => AssemblyInstanceId = v, id ?? ElementId.InvalidElementId);
    }

    public partial class ReferencePoint
    {
        public XYZ Position
        {
            get => (Location as LocationPoint)?.Point ?? XYZ.Zero;
            set
            {
                Document?.CheckModifiable();
                if (Location is LocationPoint lp) lp.Point = value;
                else Location = new LocationPoint(value);
            }
        }
    }

    public partial class DirectShape
    {
        internal readonly List<GeometryObject> ShapeInternal = new List<GeometryObject>();

        public string ApplicationId { get; set; } = "";

        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.CheckModifiable();
            var ds = new DirectShape();
            ds.SetCategory((BuiltInCategory)(int)categoryId.Value);
            return document.AddElement(ds);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document?.CheckModifiable();
            ShapeInternal.Clear();
            ShapeInternal.AddRange(shape);
            var solids = shape.OfType<Solid>().Select(s => s.GetBoundingBox()).Where(b => b != null).ToList();
            if (solids.Count > 0)
                BoxInternal = new BoundingBoxXYZ
                {
                    Min = new XYZ(solids.Min(b => b.Min.X), solids.Min(b => b.Min.Y), solids.Min(b => b.Min.Z)),
                    Max = new XYZ(solids.Max(b => b.Max.X), solids.Max(b => b.Max.Y), solids.Max(b => b.Max.Z))
                };
        }
    }

    public partial class LinearArray
    {
        internal List<ElementId> CopiesInternal = new List<ElementId>();

        public int NumMembers { get; internal set; }

        public ICollection<ElementId> GetCopiedMemberIds() => CopiesInternal.ToList();

        public ICollection<ElementId> GetOriginalMemberIds() => OriginalsInternal.ToList();

        internal List<ElementId> OriginalsInternal = new List<ElementId>();

        /// <summary>
        /// Copies the elements count-1 times along the translation: with Second each copy is one
        /// translation further; with Last the translation reaches the last copy.
        /// </summary>
        public static ICollection<ElementId> ArrayElementsWithoutAssociation(Document document, View dBView, ICollection<ElementId> ids, int count, XYZ translationToAnchorMember, ArrayAnchorMember anchorMember)
        {
            document.CheckModifiable();
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to array.");
            if (count < 2) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("count");
            var step = anchorMember == ArrayAnchorMember.Last ? translationToAnchorMember * (1.0 / (count - 1)) : translationToAnchorMember;
            var copies = new List<ElementId>();
            for (int i = 1; i < count; i++)
                copies.AddRange(ElementTransformUtils.CopyElements(document, ids, step * i));
            return copies;
        }

        public static LinearArray Create(Document document, View dBView, ICollection<ElementId> ids, int count, XYZ translationToAnchorMember, ArrayAnchorMember anchorMember)
        {
            var copies = ArrayElementsWithoutAssociation(document, dBView, ids, count, translationToAnchorMember, anchorMember);
            var array = new LinearArray { CopiesInternal = copies.ToList(), OriginalsInternal = ids.ToList(), NumMembers = count };
            array.SetCategory(BuiltInCategory.OST_IOSModelGroups);
            return document.AddElement(array);
        }
    }

    public partial class RadialArray
    {
        /// <summary>Copies the elements count-1 times about the axis: each copy turned by angle/(count-1) (Last) or angle (Second) more.</summary>
        public static ICollection<ElementId> ArrayElementsWithoutAssociation(Document document, View dBView, ICollection<ElementId> ids, int count, Line axis, double angle, ArrayAnchorMember anchorMember)
        {
            document.CheckModifiable();
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to array.");
            if (count < 2) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("count");
            // A full turn with Last would put the last copy on the original, so it is split in count parts.
            double step = anchorMember == ArrayAnchorMember.Last
                ? (Math.Abs(Math.Abs(angle) - 2 * Math.PI) < 1e-9 ? angle / count : angle / (count - 1))
                : angle;
            var copies = new List<ElementId>();
            for (int i = 1; i < count; i++)
            {
                var made = ElementTransformUtils.CopyElements(document, ids, XYZ.Zero);
                ElementTransformUtils.RotateElements(document, made, axis, step * i);
                copies.AddRange(made);
            }
            return copies;
        }
    }
}
