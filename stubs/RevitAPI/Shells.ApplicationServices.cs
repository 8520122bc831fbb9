// Stand-in for Revit's API: type shells of Autodesk.Revit.ApplicationServices, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
    }

    public partial class ControlledApplication
    {
    }
}
