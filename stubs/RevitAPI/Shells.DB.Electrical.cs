// Stand-in for Revit's API: type shells of Autodesk.Revit.DB.Electrical, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ElectricalSystem : MEPSystem
    {
    }

    public enum ElectricalSystemType
    {
        UndefinedSystemType = 0,
        Data,
        PowerCircuit,
        PowerUnBalanced,
        PowerBalanced,
        Telephone,
        Security,
        FireAlarm,
        NurseCall,
        Controls,
        Communication,
    }

    public partial class Conduit : MEPCurve
    {
    }

    public partial class CableTray : MEPCurve
    {
    }

    public partial class DistributionSysType : ElementType
    {
    }

    public partial class Wire : MEPCurve
    {
    }

    public partial class VoltageType : ElementType
    {
    }

    public enum WiringType
    {
        Arc = 0,
        Chamfer = 1,
    }

    public partial class ConduitType : MEPCurveType
    {
    }

    public partial class CableTrayType : MEPCurveType
    {
    }

    public partial class PanelScheduleView : TableView
    {
    }

    public partial class ElectricalSetting : Element
    {
    }

    public partial class WireType : ElementType
    {
    }

    public enum ElectricalPhase
    {
        SinglePhase = 0,
        ThreePhase = 1,
    }

    public enum ElectricalPhaseConfiguration
    {
        Undefined = 0,
        Wye,
        Delta,
    }

    public partial class CableTraySizes
    {
    }
}
