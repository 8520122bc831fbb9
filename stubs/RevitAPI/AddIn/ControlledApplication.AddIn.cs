// Stand-in for Revit's API: the synchronize-with-central event as the add-in's start sees it.
using System;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class ControlledApplication
    {
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
        {
            add => ApplicationInternal.DocumentSynchronizingWithCentral += value;
            remove => ApplicationInternal.DocumentSynchronizingWithCentral -= value;
        }
    }
}
