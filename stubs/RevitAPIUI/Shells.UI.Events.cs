// Stand-in for Revit's API: type shells of Autodesk.Revit.UI.Events, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.UI.Events
{
    public partial class ViewActivatedEventArgs
    {
    }

    public partial class IdlingEventArgs
    {
    }
}
