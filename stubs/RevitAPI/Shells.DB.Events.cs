// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Events, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs
    {
    }

    public partial class DocumentSynchronizingWithCentralEventArgs
    {
    }

    public partial class DocumentOpenedEventArgs
    {
    }

    public partial class DocumentClosedEventArgs
    {
    }
}
