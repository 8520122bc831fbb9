// Stand-in for Revit's API: the views content a project needs beyond template.json (a keynote tag family and a viewport type), added where a document lacks it.
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Adds to a document what the views and annotation jobs need and the plain template does not
    /// hold yet: a keynote tag type and a viewport type with a Show Title parameter.
    /// </summary>
    internal static class ViewsTemplate
    {
        internal static void Seed(Document doc)
        {
            using (doc.Unchecked())
            {
                if (!doc.AllElements.OfType<FamilySymbol>().Any(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_KeynoteTags))
                {
                    var f = new Family { PlacementInternal = FamilyPlacementType.ViewBased };
                    f.SetCategory(BuiltInCategory.OST_KeynoteTags);
                    f.Name = "M_Keynote Tag";
                    doc.AddElement(f);
                    var s = new FamilySymbol { FamilyIdInternal = f.Id };
                    s.SetCategory(BuiltInCategory.OST_KeynoteTags);
                    s.Name = "Keynote Number";
                    s.FamilyNameInternal = f.Name;
                    doc.AddElement(s);
                }
                if (!doc.AllElements.OfType<ElementType>().Any(t => t.FamilyName == "Viewport"))
                {
                    var vp = new ElementType { FamilyNameInternal = "Viewport" };
                    vp.SetCategory(BuiltInCategory.OST_Viewports);
                    vp.Name = "Title w Line";
                    doc.AddElement(vp);
                    vp.SetParam(BuiltInParameter.VIEWPORT_ATTR_SHOW_TITLE, 1);
                }
            }
        }
    }
}
