// Stand-in for Revit's API: electrical circuits, settings, voltage and distribution types (DB.Electrical), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A circuit: its members, its panel, and the figures read from them.</summary>
    public partial class ElectricalSystem
    {
        public ElectricalSystem() { DomainInternal = Domain.DomainElectrical; }

        internal ElectricalSystemType SystemTypeInternal = ElectricalSystemType.PowerCircuit;

        public ElectricalSystemType SystemType => SystemTypeInternal;

        /// <summary>Creates a circuit of the given elements (each with an unused electrical connector).</summary>
        public static ElectricalSystem Create(Document document, IList<ElementId> elementIds, ElectricalSystemType systemType)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A circuit needs at least one element.");
            var members = new List<Element>();
            foreach (var id in elementIds)
            {
                var fi = document.GetElement(id) as FamilyInstance;
                var c = fi?.MEPModel?.ConnectorManager?.List.FirstOrDefault(x => x.Domain == Domain.DomainElectrical);
                if (c == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " has no electrical connector.");
                if (SystemOf(fi, Domain.DomainElectrical) != null)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("Element " + id + " is already on a circuit.");
                members.Add(fi);
            }
            var circuit = Make<ElectricalSystem>(document, null, Domain.DomainElectrical, null, members,
                (document.AllElements.OfType<ElectricalSystem>().Count() + 1).ToString());
            circuit.SystemTypeInternal = systemType;
            circuit.AddParam("Rating", StorageType.Double, 20.0, SpecTypeId.Current);
            return circuit;
        }

        public static ElectricalSystem Create(Connector connector, ElectricalSystemType systemType) =>
            Create(connector.Owner.Document, new List<ElementId> { connector.Owner.Id }, systemType);

        public double Rating
        {
            get => LookupParameter("Rating")?.AsDouble() ?? 20.0;
            set
            {
                if (!(value > 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("The rating must be greater than 0.");
                AddParam("Rating", StorageType.Double, value, SpecTypeId.Current);
            }
        }

        private IEnumerable<FamilyInstance> MemberInstances =>
            MemberIds.Select(id => Document?.GetElement(id)).OfType<FamilyInstance>();

        /// <summary>The members' apparent load (VA), from their connectors' apparent load parameter.</summary>
        public double ApparentLoad => MemberInstances.Sum(m => m.get_Parameter(BuiltInParameter.ELEC_APPARENT_LOAD)?.AsDouble() ?? 0);
        /// <summary>The loads' voltage; the panel's only when no load has one.</summary>
        public double Voltage => MemberInstances.Select(m => m.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE)?.AsDouble()).FirstOrDefault(v => v.HasValue)
            ?? BaseEquipment?.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE)?.AsDouble() ?? 0;
        public double ApparentCurrent => Voltage > 0 ? ApparentLoad / Voltage : 0;
        public int PolesNumber => MemberInstances.Select(m => m.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES)?.AsInteger()).FirstOrDefault(v => v.HasValue) ?? 1;
        /// <summary>The panel's name: its own name, else its type's.</summary>
        public string PanelName => BaseEquipment == null ? ""
            : !string.IsNullOrEmpty(BaseEquipment.Name) ? BaseEquipment.Name : Document.GetElement(BaseEquipment.GetTypeId())?.Name ?? "";
        public string CircuitNumber => BaseEquipment == null ? "<unnamed>" : SlotIndex.Replace(";", ",");
        public string LoadName
        {
            get => LookupParameter("Load Name")?.AsString() ?? string.Join(", ", MemberInstances.Select(m => m.Name));
            set => AddParam("Load Name", StorageType.String, value);
        }
        /// <summary>
        /// In this stub the start slot is the circuit's rank by element id among the circuits on
        /// the same panel, plus one, so removing or adding a circuit shifts the others, unlike
        /// Revit, where each circuit keeps the slot it was given on its panel.
        /// </summary>
        public int StartSlot => BaseEquipment == null ? 0
            : Document.AllElements.OfType<ElectricalSystem>().Where(s => s.BaseEquipmentIdInternal == BaseEquipmentIdInternal)
                .OrderBy(s => s.Id.Value).ToList().IndexOf(this) + 1;
        /// <summary>The slots the circuit takes on its panel, ';'-joined.</summary>
        public string SlotIndex => BaseEquipment == null ? "" : string.Join(";", Enumerable.Range(StartSlot, PolesNumber));
        public int Ways => PolesNumber;
        /// <summary>
        /// The sum of straight distances from each load's location point to the panel's, whereas
        /// Revit gives the length of the circuit's wiring path.
        /// </summary>
        public double Length => MemberInstances.Select(m => (m.Location as LocationPoint)?.Point).Where(p => p != null && BaseEquipment?.Location is LocationPoint)
            .Sum(p => p.DistanceTo(((LocationPoint)BaseEquipment.Location).Point));
        /// <summary>Voltage drop and wire size come from the wire type's conductor data, which no wire type here holds: they are unset.</summary>
        public double VoltageDrop => throw NoWireData("voltage drop");
        /// <summary>
        /// Revit returns the circuit's wire size text here, but this stub always throws, as it does
        /// for VoltageDrop.
        /// </summary>
        public string WireSizeString => throw NoWireData("wire size");

        private Autodesk.Revit.Exceptions.InvalidOperationException NoWireData(string what) =>
            new Autodesk.Revit.Exceptions.InvalidOperationException("The circuit's " + what + " is not computed: its wire type holds no conductor sizes or material.");

        /// <summary>
        /// A panel's apparent load on phases A, B and C: each circuit's load shared over the slots it
        /// takes, slot n on phase (n - 1) mod the panel's number of phases.
        /// </summary>
        internal static double[] PhaseLoads(FamilyInstance panel, int phases)
        {
            var loads = new double[3];
            phases = Math.Max(1, Math.Min(3, phases));
            foreach (var c in panel.Document.AllElements.OfType<ElectricalSystem>().Where(s => s.BaseEquipmentIdInternal == panel.Id))
                for (int k = 0; k < c.PolesNumber; k++) loads[(c.StartSlot + k - 1) % phases] += c.ApparentLoad / c.PolesNumber;
            return loads;
        }

        /// <summary>Attaches the circuit to a panel.</summary>
        public void SelectPanel(FamilyInstance panel)
        {
            if (panel == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("panel");
            if (panel.MEPModel?.ConnectorManager?.List.Any(c => c.Domain == Domain.DomainElectrical) != true)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel has no electrical connector.");
            var old = BaseEquipmentIdInternal;
            BaseEquipmentIdInternal = panel.Id;
            Document?.RecordUndo(() => BaseEquipmentIdInternal = old);
        }

        public void DisconnectPanel()
        {
            var old = BaseEquipmentIdInternal;
            BaseEquipmentIdInternal = ElementId.InvalidElementId;
            Document?.RecordUndo(() => BaseEquipmentIdInternal = old);
        }

        /// <summary>
        /// Returns true in every case here, whereas Revit's return value reports whether the
        /// elements were added.
        /// </summary>
        public bool AddToCircuit(ElementSet components)
        {
            foreach (Element e in components) AddMember(e);
            return true;
        }

        public void RemoveFromCircuit(ElementSet components)
        {
            foreach (Element e in components) RemoveMember(e);
        }
    }

    /// <summary>The project's electrical settings: its voltage and distribution system types.</summary>
    public partial class ElectricalSetting
    {
        public static ElectricalSetting GetElectricalSettings(Document document)
        {
            var s = document.AllElements.OfType<ElectricalSetting>().FirstOrDefault();
            if (s != null) return s;
            s = new ElectricalSetting();
            using (document.Unchecked()) document.AddElement(s);
            return s;
        }

        public IEnumerable<VoltageType> VoltageTypes => Document.AllElements.OfType<VoltageType>().ToList();
        public IEnumerable<DistributionSysType> DistributionSysTypes => Document.AllElements.OfType<DistributionSysType>().ToList();
    }

    /// <summary>A voltage (internal units) with its range.</summary>
    public partial class VoltageType
    {
        public double ActualValue => LookupParameter("Actual Voltage")?.AsDouble() ?? 0;
        public double MinValue => LookupParameter("Minimum Voltage")?.AsDouble() ?? ActualValue;
        public double MaxValue => LookupParameter("Maximum Voltage")?.AsDouble() ?? ActualValue;
    }

    /// <summary>A distribution system: phases, wires and voltages.</summary>
    public partial class DistributionSysType
    {
        public ElectricalPhase ElectricalPhase =>
            (LookupParameter("Phase")?.AsInteger() ?? 1) == 3 ? ElectricalPhase.ThreePhase : ElectricalPhase.SinglePhase;
        /// <summary>
        /// This stub always gives Wye for a three-phase type, whereas Revit returns the Wye or
        /// Delta configuration the type is set to.
        /// </summary>
        public ElectricalPhaseConfiguration ElectricalPhaseConfiguration =>
            ElectricalPhase == ElectricalPhase.ThreePhase ? ElectricalPhaseConfiguration.Wye : ElectricalPhaseConfiguration.Undefined;
        public int NumWires => LookupParameter("Number of Wires")?.AsInteger() ?? 2;
        public VoltageType VoltageLineToGround => Document?.GetElement(LookupParameter("Line to Ground Voltage")?.AsElementId() ?? ElementId.InvalidElementId) as VoltageType;
        public VoltageType VoltageLineToLine => Document?.GetElement(LookupParameter("Line to Line Voltage")?.AsElementId() ?? ElementId.InvalidElementId) as VoltageType;
    }
}
