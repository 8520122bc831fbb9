// Stand-in for Revit's API: a view's temporary view properties, its orientation (right, up, toward
// the viewer) and 3D camera, and selection filters (a fixed set of elements used as a view filter).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private ElementId temporaryProperties = ElementId.InvalidElementId;

        /// <summary>The template applied as temporary view properties, or the invalid id.</summary>
        public ElementId GetTemporaryViewPropertiesId() => temporaryProperties;

        /// <summary>The view's filters in the order they apply (the order they were added).</summary>
        public IList<ElementId> GetOrderedFilters() => FilterIdsInternal.ToList();

        public bool CanEnableTemporaryViewPropertiesMode() => !(this is ViewSheet);

        public void EnableTemporaryViewPropertiesMode(ElementId templateId)
        {
            if (!(Document.GetElement(templateId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view template.");
            SetTemporaryProperties(templateId);
        }

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryViewProperties) SetTemporaryProperties(ElementId.InvalidElementId);
        }

        private void SetTemporaryProperties(ElementId id)
        {
            Document.CheckModifiable();
            ElementId before = temporaryProperties;
            temporaryProperties = id;
            Document.RecordUndo(() => temporaryProperties = before);
            Document.MarkModified(this);
        }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D
    {
        /// <summary>Points the camera: the crop box's frame takes right, up and toward-the-viewer from it.</summary>
        public void SetOrientation(ViewOrientation3D orientation)
        {
            XYZ forward = orientation.ForwardDirection.Normalize(), up = orientation.UpDirection.Normalize();
            if (System.Math.Abs(forward.DotProduct(up)) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The up direction must be perpendicular to the forward direction.");
            BoundingBoxXYZ box = CropBox;
            box.Transform = new Transform(Transform.Identity) { Origin = orientation.EyePosition, BasisX = forward.CrossProduct(up), BasisY = up, BasisZ = forward.Negate() };
            CropBox = box;
        }
    }

    /// <summary>A view filter that names its elements instead of testing their parameters.</summary>
    public class SelectionFilterElement : FilterElement
    {
        private List<ElementId> ids = new List<ElementId>();

        public static SelectionFilterElement Create(Document document, string name)
        {
            document.CheckModifiable();
            if (string.IsNullOrWhiteSpace(name) || document.AllElements.OfType<FilterElement>().Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter name is empty or already used.");
            var filter = document.AddElement(new SelectionFilterElement());
            filter.Name = name;
            return filter;
        }

        public ICollection<ElementId> GetElementIds() => ids.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            Document.CheckModifiable();
            var before = ids;
            ids = elementIds.Distinct().ToList();
            Document.RecordUndo(() => ids = before);
            Document.MarkModified(this);
        }
    }
}
