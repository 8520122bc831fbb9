// Stand-in for Revit's API: Selection, the user's selection in a document's UI.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly UIDocument _uiDoc;

        internal Selection(UIDocument uiDoc)
        {
            _uiDoc = uiDoc;
        }

        /// <summary>The selected ids that still name an element of the document.</summary>
        public ICollection<ElementId> GetElementIds()
        {
            var s = _uiDoc.Session;
            lock (s.Gate)
                return s.Selections.TryGetValue(_uiDoc.Document, out var ids)
                    ? ids.Where(id => _uiDoc.Document.GetElement(id) != null).ToList()
                    : new List<ElementId>();
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException();
            var s = _uiDoc.Session;
            lock (s.Gate) s.Selections[_uiDoc.Document] = elementIds.Where(id => _uiDoc.Document.GetElement(id) != null).ToList();
            StandIn.Host.Raise(_uiDoc.Application, s.SelectionChanged, new Events.SelectionChangedEventArgs(_uiDoc.Document));
        }

        /// <summary>No user is here to pick: the pick is cancelled, as when the user presses Esc.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("No one is here to pick: the pick was cancelled.");
    }
}
