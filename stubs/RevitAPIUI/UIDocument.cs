// Stand-in for Revit's API: UIDocument, a document as the UI shows it (its active view).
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

        public UIApplication Application => new UIApplication(Document.Application);

        internal UiSession Session => UiSession.For(Document.Application);

        /// <summary>
        /// The view shown for this document. Setting it switches at once, as Revit does when no
        /// transaction is open, and raises ViewActivated.
        /// </summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                CheckOpenable(value);
                if (Document.IsModifiable)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                StandIn.Host.ActivateView(Application, Document, value);
            }
        }

        /// <summary>Asks for the view to become active once the current command ends; the stand-in switches at once.</summary>
        public void RequestViewChange(View view)
        {
            CheckOpenable(view);
            StandIn.Host.ActivateView(Application, Document, view);
        }

        private void CheckOpenable(View view)
        {
            if (view == null || view.Document != Document || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not a view of this document that can be opened.");
        }
    }
}
