// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Plumbing, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
    }

    public partial class PipeType : MEPCurveType
    {
    }

    public partial class PipingSystemType : MEPSystemType
    {
    }

    public enum PipeSystemType
    {
        UndefinedSystemType = 0,
        SupplyHydronic,
        ReturnHydronic,
        DomesticHotWater,
        DomesticColdWater,
        Sanitary,
        Vent,
        Storm,
        FireProtectWet,
        FireProtectDry,
        FireProtectPreaction,
        FireProtectOther,
        OtherPipe,
        Fitting,
        Global,
    }

    public partial class FlexPipe : MEPCurve
    {
    }

    public partial class PipingSystem : MEPSystem
    {
    }

    public static partial class PlumbingUtils
    {
    }

    public partial class PipeInsulation : InsulationLiningBase
    {
    }

    public partial class PipeInsulationType : ElementType
    {
    }
}
