// Stand-in for Revit's API: the UI selection of a document (read, set, pick) and showing elements.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        public Selection.Selection Selection => new Selection.Selection(Document);

        /// <summary>No view is drawn here: the elements must exist in the document, and nothing else happens.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0 || elementIds.Any(id => Document.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be shown.");
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Document _document;

        internal Selection(Document document)
        {
            _document = document;
        }

        private UiSession Session => UiSession.For(_document.Application);

        public ICollection<ElementId> GetElementIds()
        {
            var s = Session;
            lock (s.Gate) return s.Selections.TryGetValue(_document, out var ids) ? new List<ElementId>(ids) : new List<ElementId>();
        }

        /// <summary>Replaces the selection and raises SelectionChanged, as Revit does.</summary>
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            var s = Session;
            EventHandler<SelectionChangedEventArgs> handlers;
            lock (s.Gate)
            {
                s.Selections[_document] = elementIds.Where(id => _document.GetElement(id) != null).ToList();
                handlers = s.SelectionChanged;
            }
            StandIn.Host.Raise(new UIApplication(_document.Application), handlers, new SelectionChangedEventArgs(_document));
        }

        /// <summary>Nobody clicks here: picking ends as if the user pressed Esc.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The pick was cancelled.");
    }
}
