// Stand-in for Revit's API: the document's current selection in the session, and picking (no one is here to
// pick, so a pick ends as the user's Esc would).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public Selection.Selection Selection => new Selection.Selection(Document);
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Document document;

        internal Selection(Document document) { this.document = document; }

        private UiSession Session => UiSession.For(document.Application);

        public ICollection<ElementId> GetElementIds()
        {
            lock (Session.Gate)
                return Session.Selections.TryGetValue(document, out var ids) ? ids.Where(id => document.GetElement(id) != null).ToList() : new List<ElementId>();
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            lock (Session.Gate) Session.Selections[document] = elementIds.Distinct().ToList();
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("No one is here to pick: the pick was cancelled.");
    }
}
