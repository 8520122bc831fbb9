// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Mechanical, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct : MEPCurve
    {
    }

    public partial class DuctType : MEPCurveType
    {
    }

    public partial class MechanicalSystem : MEPSystem
    {
    }

    public partial class MechanicalSystemType : MEPSystemType
    {
    }

    public enum DuctSystemType
    {
        UndefinedSystemType = 0,
        SupplyAir,
        ReturnAir,
        ExhaustAir,
        OtherAir,
        Fitting,
        Global,
    }

    public partial class Space : SpatialElement
    {
    }

    public partial class SpaceSet
    {
    }

    public partial class FlexDuct : MEPCurve
    {
    }

    public partial class FlexDuctType : MEPCurveType
    {
    }

    public partial class Zone : Element
    {
    }

    public enum DuctShape
    {
        Round = 0,
        Rectangular = 1,
        Oval = 2,
    }

    public static partial class MechanicalUtils
    {
    }

    public partial class DuctLining : InsulationLiningBase
    {
    }

    public partial class DuctInsulation : InsulationLiningBase
    {
    }

    public partial class DuctInsulationType : ElementType
    {
    }

    public partial class DuctLiningType : ElementType
    {
    }

    public partial class DuctSizeSettings
    {
    }
}
