// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Structure, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Brace,
        Column,
        Footing,
        UnknownFraming,
    }

    public partial class PointLoadType : ElementType
    {
    }

    public partial class LineLoadType : ElementType
    {
    }

    public partial class PointLoad : Element
    {
    }

    public partial class LineLoad : Element
    {
    }

    public partial class AnalyticalToPhysicalAssociationManager
    {
    }
}
