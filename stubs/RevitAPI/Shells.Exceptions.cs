// Stand-in for Revit's API: type shells of Autodesk.Revit.Exceptions, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.Exception
    {
    }

    public partial class InvalidOperationException : ApplicationException
    {
    }

    public partial class ArgumentException : ApplicationException
    {
    }

    public partial class OperationCanceledException : ApplicationException
    {
    }

    public partial class ArgumentNullException : ArgumentException
    {
    }

    public partial class ArgumentOutOfRangeException : ArgumentException
    {
    }
}
