// Stand-in for Revit's API: UIDocument, a document as the UI shows it (active view, selection).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document ?? throw new System.ArgumentNullException(nameof(document));
        }

        public Document Document { get; }
    }
}
