// Stand-in for Revit's API: size tables, family connector records, system type creation and the fabrication entry points, written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>The connector record of a family connector: its parameter values by parameter id.</summary>
    public partial class MEPFamilyConnectorInfo : MEPConnectorInfo
    {
        internal MEPFamilyConnectorInfo(Connector connector) : base(connector) { }

        /// <summary>The value of one connector parameter (voltage, poles, flow...), or null.</summary>
        public ParameterValue GetConnectorParameterValue(ElementId parameterId)
        {
            if (parameterId == null || !Connector.ParamsInternal.TryGetValue((BuiltInParameter)(int)parameterId.Value, out var v)) return null;
            if (v is int i) return new IntegerParameterValue(i);
            if (v is double d) return new DoubleParameterValue(d);
            return null;
        }
    }

    /// <summary>Standard size tables (feet) for the size settings of a new project.</summary>
    internal static class MepSizeTables
    {
        internal static List<MEPSize> Of(IEnumerable<double> mm) =>
            mm.Select(x => new MEPSize(x / 304.8, x / 304.8, x / 304.8, true, true)).ToList();

        internal static readonly double[] DuctRound = { 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000 };
        internal static readonly double[] DuctRect = { 100, 150, 200, 250, 300, 350, 400, 450, 500, 600, 700, 800, 1000, 1200 };
        internal static readonly double[] Tray = { 50, 100, 150, 200, 300, 400, 450, 600, 750, 900 };
    }

    /// <summary>A fabrication service and its buttons.</summary>
    public partial class FabricationService
    {
        public FabricationServiceButton GetButton(int group, int index) => null;
    }

    /// <summary>The project's fabrication configuration: none is loaded in a stand-in project.</summary>
    public partial class FabricationConfiguration
    {
        public static FabricationConfiguration GetFabricationConfiguration(Document doc) => null;
        public FabricationService GetService(int serviceId) => null;
    }

    public partial class FabricationPart
    {
        public int ServiceId { get; internal set; }

        public static FabricationPart Create(Document document, FabricationServiceButton button, double width, double depth, ElementId levelId) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("No fabrication configuration is loaded in this project.");
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>The project's duct size lists by shape.</summary>
    public partial class DuctSizeSettings
    {
        public static DuctSizeSettings GetDuctSizeSettings(Document document) => new DuctSizeSettings();

        public IEnumerable this[DuctShape shape] =>
            MepSizeTables.Of(shape == DuctShape.Round ? MepSizeTables.DuctRound
                : shape == DuctShape.Rectangular ? MepSizeTables.DuctRect
                : throw new Autodesk.Revit.Exceptions.ArgumentException("No oval size list in this project."));
    }

    public partial class MechanicalSystem
    {
        /// <summary>The flow of the system: the sum of its terminals' flows (internal units).</summary>
        public double GetFlow() => Reachable().OfType<FamilyInstance>()
            .Sum(e => e.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0);
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipingSystemType
    {
        /// <summary>Creates a piping system type of the classification with a unique name.</summary>
        public static PipingSystemType Create(Document document, MEPSystemClassification systemClassification, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A name is needed.");
            if (document.AllElements.OfType<PipingSystemType>().Any(t => t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name '" + name + "' is already in use.");
            var t = new PipingSystemType();
            document.AddElement(t);
            t.SetCategory(BuiltInCategory.OST_PipingSystem);
            t.Name = name;
            t.SystemClassification = systemClassification;
            return t;
        }
    }

    public partial class FlexPipe
    {
        internal List<XYZ> PointsInternal = new List<XYZ>();
        public IList<XYZ> Points => PointsInternal;
        internal override double PathLength => PointsInternal.Count > 1 ? Polyline(PointsInternal) : base.PathLength;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The project's cable tray sizes.</summary>
    public partial class CableTraySizes : IEnumerable<MEPSize>
    {
        public static CableTraySizes GetCableTraySizes(Document document) => new CableTraySizes();
        public IEnumerator<MEPSize> GetEnumerator() => MepSizeTables.Of(MepSizeTables.Tray).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CableTrayType
    {
        /// <summary>True for a tray type drawn with fittings (not a fitting-less channel).</summary>
        public bool IsWithFitting => LookupParameter("With Fitting")?.AsInteger() != 0;
    }
}
