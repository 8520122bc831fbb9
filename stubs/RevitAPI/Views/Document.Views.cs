// Stand-in for Revit's API: the document's default element types (text note, dimension) and default family types per category, written from this project's callers.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<long, ElementId> _defaultFamilyTypes = new Dictionary<long, ElementId>();

        /// <summary>The default type of a group: the one set, else the first type of that kind.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            if (DefaultTypesInternal.TryGetValue(defaultTypeId, out var id) && GetElement(id) != null) return id;
            Element first = null;
            switch (defaultTypeId)
            {
                case ElementTypeGroup.TextNoteType: first = AllElements.OfType<TextNoteType>().FirstOrDefault(); break;
                case ElementTypeGroup.LinearDimensionType: first = AllElements.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear); break;
            }
            return first?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>The default family type of a category: the one set, else the first family symbol of that category.</summary>
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
        {
            if (familyCategoryId != null && _defaultFamilyTypes.TryGetValue(familyCategoryId.Value, out var id) && GetElement(id) != null) return id;
            return AllElements.OfType<FamilySymbol>().FirstOrDefault(s => s.Category != null && s.Category.Id == familyCategoryId)?.Id ?? ElementId.InvalidElementId;
        }

    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class PanelScheduleView
    {
        public ElementId GetPanel() => PanelIdInternal;
        internal ElementId PanelIdInternal { get; set; } = ElementId.InvalidElementId;

        /// <summary>A panel schedule view of an electrical equipment instance.</summary>
        public static PanelScheduleView CreateInstanceView(Document document, ElementId panelId)
        {
            document.CheckModifiable();
            var panel = document.GetElement(panelId) as FamilyInstance;
            if (panel == null || panel.Category?.BuiltInCategory != BuiltInCategory.OST_ElectricalEquipment)
                throw new Autodesk.Revit.Exceptions.ArgumentException("panelId is not an electrical panel.");
            var v = new PanelScheduleView { PanelIdInternal = panelId };
            return AddView(document, v, ViewType.PanelSchedule, null, panel.Name);
        }
    }
}
