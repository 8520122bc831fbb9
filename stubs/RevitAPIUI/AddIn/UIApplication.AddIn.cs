// Stand-in for Revit's API: opening a saved document in the UI and making it the active one.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            Document doc = Application.OpenDocumentFile(fileName);
            StandIn.Host.ActivateDocument(this, doc);
            return new UIDocument(doc);
        }
    }
}
