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
    }

    public enum ElectricalPhaseConfiguration
    {
    }

    public partial class CableTraySizes
    {
    }
}
