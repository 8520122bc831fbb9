// Stand-in for Revit's API: moving, rotating, copying and mirroring elements; solid utilities; ray casting.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null || reference.ElementId != Id) return null;
            if (reference.GeometryObjectInternal != null) return reference.GeometryObjectInternal;
            var g = get_Geometry(new Options());
            return g?.Items.FirstOrDefault();
        }

        public ICollection<ElementId> GetValidTypes() =>
            Document?.GetElement(GetTypeId()) is ElementType mine ? mine.GetSimilarTypes() : new List<ElementId>();


    }


    public class CopyPasteOptions
    {
        public CopyPasteOptions() { }
    }

    public partial class Element
    {
    }


    public partial class Solid
    {
        internal double? VolumeOverride;
    }


}
