// Stand-in for Revit's API: type shells of Autodesk.Revit.Attributes, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.Attributes
{
    public partial class TransactionAttribute : System.Attribute
    {
    }

    public enum TransactionMode
    {
        Automatic,
        Manual,
        ReadOnly,
    }

    public partial class RegenerationAttribute : System.Attribute
    {
    }
}
