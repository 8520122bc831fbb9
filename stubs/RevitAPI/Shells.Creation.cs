// Stand-in for Revit's API: type shells of Autodesk.Revit.Creation, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
    }

    public partial class Application
    {
    }
}
