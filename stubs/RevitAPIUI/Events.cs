// Stand-in for Revit's API: the UI event arguments (Idling, ViewActivated, SelectionChanged, ThemeChanged).
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
    }

    public partial class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    /// <summary>
    /// Carries only the document; Revit's args also give the selected element ids.
    /// </summary>
    public class SelectionChangedEventArgs : EventArgs
    {
        internal SelectionChangedEventArgs(Document document)
        {
            _document = document;
        }

        private readonly Document _document;

        public Document GetDocument() => _document;
    }

    public class ThemeChangedEventArgs : EventArgs
    {
    }
}
