// Stand-in for Revit's API: spaces and zones, insulation and lining, and the mechanical/plumbing utilities (BreakCurve, ConnectAirTerminalOnDuct), written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>Insulation or lining on a duct or pipe: its host and thickness.</summary>
    public partial class InsulationLiningBase
    {
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;

        public double Thickness
        {
            get => get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS)?.AsDouble() ?? 0;
            set
            {
                if (!(value > 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The thickness must be greater than 0.");
                SetParam(BuiltInParameter.RBS_REFERENCE_INSULATION_THICKNESS, value);
            }
        }

        /// <summary>The insulation elements on the host.</summary>
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) =>
            document.AllElements.OfType<InsulationLiningBase>()
                .Where(i => i.HostElementId == hostElementId && !(i is Mechanical.DuctLining)).Select(i => i.Id).ToList();

        internal static T Make<T>(Document document, ElementId hostId, ElementId typeId, double thickness, BuiltInCategory cat)
            where T : InsulationLiningBase, new()
        {
            var host = document.GetElement(hostId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The host id is not an element.");
            if (!(host is MEPCurve) && !(host is FamilyInstance))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot take insulation.");
            if (!(document.GetElement(typeId) is ElementType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not an insulation type.");
            var e = new T { HostElementId = hostId, TypeIdInternal = typeId };
            document.AddElement(e);
            e.SetCategory(cat);
            e.HostIdInternal = hostId;
            e.Thickness = thickness;
            return e;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctInsulation
    {
        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness) =>
            Make<DuctInsulation>(document, ductOrContentElementId, ductInsulationTypeId, thickness, BuiltInCategory.OST_DuctInsulations);
    }

    public partial class DuctLining
    {
        public static DuctLining Create(Document document, ElementId ductOrContentElementId, ElementId ductLiningTypeId, double thickness) =>
            Make<DuctLining>(document, ductOrContentElementId, ductLiningTypeId, thickness, BuiltInCategory.OST_DuctLinings);
    }

    public static partial class MechanicalUtils
    {
        /// <summary>Splits the duct at the point; the original keeps the start, the new duct (returned) the rest.</summary>
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) =>
            CurveBreak.Break(document, ductId, ptBreak);

        /// <summary>
        /// Joins the terminal's free duct connector to the side of the duct with no fitting: the duct
        /// gains a connector of its own where the terminal's projects onto its centreline, and its
        /// ends stay where they are.
        /// </summary>
        public static bool ConnectAirTerminalOnDuct(Document document, ElementId airTerminalId, ElementId ductId)
        {
            var terminal = document.GetElement(airTerminalId) as FamilyInstance;
            var duct = document.GetElement(ductId) as Duct;
            if (terminal == null || duct == null) throw new Autodesk.Revit.Exceptions.ArgumentException("An air terminal and a duct are needed.");
            var c = terminal.MEPModel?.ConnectorManager?.List.FirstOrDefault(x => x.Domain == Domain.DomainHvac && !x.IsConnected);
            if (c == null) return false;
            var line = duct.CurveInternal as Line;
            var proj = line?.Project(c.Origin);
            if (proj == null || proj.Parameter < 0 || proj.Parameter > line.Length) return false;
            // Only the connectors are joined here, and the terminal stays where it is; Revit's
            // documented call also places the air terminal on the most suitable face of the duct
            // once its location projects onto the duct centreline.
            c.ConnectTo(duct.AddSideConnector(line, c));
            return true;
        }
    }

    /// <summary>A set of spaces.</summary>
    public partial class SpaceSet : IEnumerable
    {
        internal readonly List<Space> Items = new List<Space>();
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Insert(Space space) { if (space == null || Items.Contains(space)) return false; Items.Add(space); return true; }
        public bool Contains(Space space) => Items.Contains(space);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class Space
    {
        public double CalculatedHeatingLoad => LookupParameter("Calculated Heating Load")?.AsDouble() ?? 0;
        public double CalculatedCoolingLoad => LookupParameter("Calculated Cooling Load")?.AsDouble() ?? 0;
        public double CalculatedSupplyAirflow => LookupParameter("Calculated Supply Airflow")?.AsDouble() ?? 0;
        public double ActualLightingLoad => LookupParameter("Actual Lighting Load")?.AsDouble() ?? 0;
        public double ActualPowerLoad => LookupParameter("Actual Power Load")?.AsDouble() ?? 0;
        public Zone Zone => Document?.AllElements.OfType<Zone>().FirstOrDefault(z => z.SpaceIds.Contains(Id));

        /// <summary>
        /// A space carries its specified supply airflow (entered, 0 until set) and its actual one:
        /// the flow of the supply air terminals of its level inside its boundary.
        /// </summary>
        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            if (DerivingInternal || Document == null) return;
            DerivingInternal = true;
            try
            {
                if (!ParamList.Any(p => p.BuiltIn == BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM))
                    SetParam(BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM, 0.0);
                var b = Boundary()?.Select(x => x.Start).ToList();
                Derived(BuiltInParameter.ROOM_ACTUAL_SUPPLY_AIRFLOW_PARAM, b == null ? 0.0 : Document.AllElements.OfType<FamilyInstance>()
                    .Where(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_DuctTerminal && t.LevelId == LevelId
                        && t.Location is LocationPoint lp && Polygon.Contains(b, lp.Point.X, lp.Point.Y)
                        && t.MEPModel?.ConnectorManager?.List.Any(c => c.Domain == Domain.DomainHvac && c.DuctSystemType == DuctSystemType.SupplyAir) == true)
                    .Sum(t => t.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0));
            }
            finally { DerivingInternal = false; }
        }
    }

    /// <summary>An HVAC zone: its spaces, on one level and phase.</summary>
    public partial class Zone
    {
        internal readonly List<ElementId> SpaceIds = new List<ElementId>();
        internal ElementId PhaseIdInternal = ElementId.InvalidElementId;

        public Phase Phase => Document?.GetElement(PhaseIdInternal) as Phase;

        public SpaceSet Spaces
        {
            get
            {
                var set = new SpaceSet();
                foreach (var id in SpaceIds) if (Document?.GetElement(id) is Space s) set.Insert(s);
                return set;
            }
        }

        public double Area => Spaces.Items.Sum(s => s.Area);


        public bool AddSpaces(SpaceSet spaces)
        {
            bool any = false;
            foreach (Space s in spaces ?? new SpaceSet())
            {
                // A space belongs to one zone: it leaves the one it was in.
                foreach (var other in Document.AllElements.OfType<Zone>().Where(z => z != this && z.SpaceIds.Contains(s.Id)).ToList())
                    other.RemoveSpaceId(s.Id);
                if (SpaceIds.Contains(s.Id)) continue;
                var id = s.Id;
                SpaceIds.Add(id);
                Document?.RecordUndo(() => SpaceIds.Remove(id));
                any = true;
            }
            return any;
        }

        private bool RemoveSpaceId(ElementId id)
        {
            if (!SpaceIds.Remove(id)) return false;
            Document?.RecordUndo(() => SpaceIds.Add(id));
            return true;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipeInsulation
    {
        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness) =>
            Make<PipeInsulation>(document, pipeOrContentElementId, pipeInsulationTypeId, thickness, BuiltInCategory.OST_PipeInsulations);
    }

    public static partial class PlumbingUtils
    {
        /// <summary>Splits the pipe at the point; the original keeps the start, the new pipe (returned) the rest.</summary>
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) =>
            CurveBreak.Break(document, pipeId, ptBreak);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Splitting an MEP curve in two at a point on it.</summary>
    internal static class CurveBreak
    {
        internal static ElementId Break(Document document, ElementId id, XYZ at)
        {
            var curve = document.GetElement(id) as MEPCurve
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not an MEP curve.");
            var line = curve.CurveInternal as Line
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not straight.");
            XYZ s = line.GetEndPoint(0), e = line.GetEndPoint(1);
            var proj = line.Project(at);
            if (proj == null || proj.Distance > 1e-3)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The break point is not on the curve.");
            XYZ p = proj.XYZPoint;
            if (p.DistanceTo(s) < 1.0 / 304.8 || p.DistanceTo(e) < 1.0 / 304.8)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The break point is at an end of the curve.");
            // The end connector's joins move to the new piece, which takes the far end.
            var oldEnd = curve.ConnectorManager.List[1];
            var joined = oldEnd.AllRefs.Items.ToList();
            foreach (var j in joined) Connector.Unlink(oldEnd, j);
            ((LocationCurve)curve.Location).Curve = Line.CreateBound(s, p);
            var piece = curve.CloneForBreak();
            ((LocationCurve)piece.Location).Curve = Line.CreateBound(p, e);
            foreach (var j in joined) Connector.Link(piece.ConnectorManager.List[1], j);
            // Side connectors (taps) beyond the break go to the new piece with their joins.
            var list = curve.ConnectorManager.List;
            foreach (var side in list.Skip(2).Where(c => (c.Origin - s).DotProduct(line.Direction) > p.DistanceTo(s)).ToList())
            {
                var moved = new Connector(piece, piece.ConnectorManager.List.Count, side.Domain, side.Shape, side.ConnectorType) { Origin = side.Origin, Facing = side.Facing };
                var refs = side.AllRefs.Items.ToList();
                foreach (var j in refs) Connector.Unlink(side, j);
                int index = list.IndexOf(side);
                list.RemoveAt(index);
                document.RecordUndo(() => list.Insert(index, side));
                piece.ConnectorManager.List.Add(moved);
                foreach (var j in refs) Connector.Link(moved, j);
            }
            return piece.Id;
        }
    }
}
