// Stand-in for Revit's API: the active view of a UIDocument, set at once or requested for later, written from this project's callers.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>The document's active view; setting it opens the view (not a template, not during a transaction).</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view of this document that can be opened.");
                if (Document.IsModifiable)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Document.ActiveViewIdInternal = value.Id;
            }
        }

        /// <summary>Asks for the view to become active once the current command ends; the stand-in applies it at once.</summary>
        public void RequestViewChange(View view)
        {
            if (view == null || view.Document != Document || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view of this document that can be opened.");
            Document.ActiveViewIdInternal = view.Id;
        }
    }
}
