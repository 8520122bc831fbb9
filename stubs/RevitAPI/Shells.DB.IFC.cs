// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.IFC, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.IFC
{
    public partial class IFCImportOptions
    {
    }

    public enum IFCImportAction
    {
        Open,
        Link,
    }

    public enum IFCImportIntent
    {
        Parametric,
        Reference,
    }
}
