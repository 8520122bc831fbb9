// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Architecture, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
    }

    public partial class StairsEditScope
    {
    }

    public partial class StairsType : ElementType
    {
    }

    public partial class StairsRun : Element
    {
    }

    public partial class Stairs : Element
    {
    }

    public partial class Railing : Element
    {
    }

    public partial class RailingType : ElementType
    {
    }

    public partial class TopographySurface : Element
    {
    }
}
