// Stand-in for Revit's API: MEP systems (MEPSystem, MechanicalSystem, PipingSystem, ElectricalSystem and their types), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A system: its members (the elements added to it, and the base equipment) and the network
    /// connected to them in the system's domain.
    /// </summary>
    public partial class MEPSystem
    {
        internal readonly List<ElementId> MemberIds = new List<ElementId>();
        internal ElementId BaseEquipmentIdInternal = ElementId.InvalidElementId;
        internal Domain DomainInternal = Domain.DomainUndefined;

        /// <summary>The system type element.</summary>
        internal MEPSystemType SystemTypeElement => Document?.GetElement(GetTypeId()) as MEPSystemType;

        /// <summary>
        /// The terminals and equipment of the system (not the base equipment, not the network); a
        /// circuit's are the loads on it, not what its wires reach.
        /// </summary>
        public ElementSet Elements
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in Loads().Where(x => x.Id != BaseEquipmentIdInternal)) set.Insert(e);
                return set;
            }
        }

        public bool IsEmpty => !Loads().Any();

        private IEnumerable<Element> Loads() => this is ElectricalSystem
            ? MemberIds.Select(id => Document?.GetElement(id)).Where(e => e != null)
            : Reachable().Where(IsMemberKind);

        public FamilyInstance BaseEquipment => Document?.GetElement(BaseEquipmentIdInternal) as FamilyInstance;

        internal Connector BaseConnectorInternal;

        /// <summary>The base equipment's connector the system runs from; setting it sets the base equipment.</summary>
        public Connector BaseEquipmentConnector
        {
            get => BaseEquipment == null ? null
                : BaseConnectorInternal != null && ReferenceEquals(BaseConnectorInternal.Owner, BaseEquipment) ? BaseConnectorInternal
                : BaseEquipment.MEPModel?.ConnectorManager?.List.FirstOrDefault(c => c.Domain == DomainInternal);
            set
            {
                var oldId = BaseEquipmentIdInternal;
                var oldC = BaseConnectorInternal;
                Document?.RecordUndo(() => { BaseEquipmentIdInternal = oldId; BaseConnectorInternal = oldC; });
                BaseConnectorInternal = value;
                BaseEquipmentIdInternal = value?.Owner?.Id ?? ElementId.InvalidElementId;
            }
        }

        public ConnectorManager ConnectorManager => BaseEquipment?.MEPModel?.ConnectorManager;

        /// <summary>The curves and fittings connected to the system's members.</summary>
        internal IEnumerable<Element> Network => Reachable().Where(e => !IsMemberKind(e) && e.Id != BaseEquipmentIdInternal);

        public void Add(ConnectorSet connectors)
        {
            foreach (Connector c in connectors ?? new ConnectorSet())
                AddMember(c.Owner);
        }

        public void Remove(ConnectorSet connectors)
        {
            foreach (Connector c in connectors ?? new ConnectorSet()) RemoveMember(c.Owner);
        }

        internal void AddMember(Element e)
        {
            if (e == null || MemberIds.Contains(e.Id)) return;
            var id = e.Id;
            MemberIds.Add(id);
            Document?.RecordUndo(() => MemberIds.Remove(id));
        }

        internal void RemoveMember(Element e)
        {
            if (e == null || !MemberIds.Remove(e.Id)) return;
            var id = e.Id;
            Document?.RecordUndo(() => MemberIds.Add(id));
        }

        private static bool IsMemberKind(Element e) =>
            e is FamilyInstance fi && !(fi.MEPModel is MechanicalFitting);

        /// <summary>Every element connected (in the system's domain) to a member or the base equipment.</summary>
        internal List<Element> Reachable()
        {
            var doc = Document;
            var seen = new HashSet<ElementId>();
            var result = new List<Element>();
            var queue = new Queue<Element>();
            foreach (var id in MemberIds.Concat(new[] { BaseEquipmentIdInternal }))
            {
                var e = doc?.GetElement(id);
                if (e != null && seen.Add(e.Id)) queue.Enqueue(e);
            }
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                result.Add(e);
                bool isEquipment = e.Id == BaseEquipmentIdInternal || (IsMemberKind(e) && MemberIds.Contains(e.Id));
                foreach (var c in ConnectorsOf(e).Where(c => c.Domain == DomainInternal))
                    foreach (Connector other in c.AllRefs)
                    {
                        var o = other.Owner;
                        if (o == null || !seen.Add(o.Id)) continue;
                        // The network runs through curves and fittings; another terminal or
                        // equipment is reached but not walked through.
                        queue.Enqueue(o);
                    }
                _ = isEquipment;
            }
            return result;
        }

        internal static IEnumerable<Connector> ConnectorsOf(Element e)
        {
            if (e is MEPCurve curve) return curve.ConnectorManager.List;
            if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) return fi.MEPModel.ConnectorManager.List;
            return Enumerable.Empty<Connector>();
        }

        /// <summary>The system of the given domain that holds (or reaches) the element, or null.</summary>
        internal static MEPSystem SystemOf(Element e, Domain domain)
        {
            var doc = e?.Document;
            if (doc == null) return null;
            foreach (var s in doc.AllElements.OfType<MEPSystem>())
            {
                if (s.DomainInternal != domain && domain != Domain.DomainUndefined) continue;
                if (s.MemberIds.Contains(e.Id) || s.BaseEquipmentIdInternal == e.Id) return s;
            }
            foreach (var s in doc.AllElements.OfType<MEPSystem>())
            {
                if (s.DomainInternal != domain && domain != Domain.DomainUndefined) continue;
                if (s.Reachable().Any(x => x.Id == e.Id)) return s;
            }
            return null;
        }

        /// <summary>
        /// What Revit does when elements join: a curve that carries a system type and is on no
        /// system forms one of that type over everything connected to it; two systems of one
        /// type that become connected merge into the older one.
        /// </summary>
        internal static void FormOnJoin(Connector a, Connector b)
        {
            var doc = a.Owner?.Document;
            if (doc == null || doc.OpenTransaction == null || a.Domain == Domain.DomainElectrical) return;
            var sa = SystemOf(a.Owner, a.Domain);
            var sb = SystemOf(b.Owner, b.Domain);
            if (sa != null && sb != null && sb.Id.Value < sa.Id.Value) (sa, sb) = (sb, sa);
            if (sa != null && sb != null && sa != sb && sa.GetTypeId() == sb.GetTypeId() && sb.IsValidObject)
            {
                foreach (var id in sb.MemberIds.ToList()) sa.AddMember(doc.GetElement(id));
                if (sa.BaseEquipmentIdInternal == ElementId.InvalidElementId) sa.BaseEquipmentIdInternal = sb.BaseEquipmentIdInternal;
                doc.Delete(sb.Id);
                return;
            }
            if (sa != null || sb != null) return;
            Form((a.Owner as MEPCurve) ?? (b.Owner as MEPCurve));
        }

        /// <summary>A duct or pipe with a system type that is on no system forms one of that type (as when it is drawn).</summary>
        internal static void Form(MEPCurve curve)
        {
            var doc = curve?.Document;
            if (doc == null || SystemOf(curve, curve.CurveDomain) != null) return;
            var typeId = curve.get_Parameter(curve.SystemTypeParam)?.AsElementId();
            if (!(doc.GetElement(typeId ?? ElementId.InvalidElementId) is MEPSystemType type)) return;
            if (type is Mechanical.MechanicalSystemType)
                Make<Mechanical.MechanicalSystem>(doc, type, Domain.DomainHvac, null, new[] { curve });
            else if (type is Plumbing.PipingSystemType)
                Make<Plumbing.PipingSystem>(doc, type, Domain.DomainPiping, null, new[] { curve });
        }

        /// <summary>Creates a system of the given type, naming it after the type with the next free number.</summary>
        internal static T Make<T>(Document doc, MEPSystemType type, Domain domain, Connector baseConnector,
            IEnumerable<Element> members, string name = null) where T : MEPSystem, new()
        {
            var sys = new T();
            sys.DomainInternal = domain;
            sys.TypeIdInternal = type?.Id ?? ElementId.InvalidElementId;
            doc.AddElement(sys);
            sys.SetCategory(domain == Domain.DomainHvac ? BuiltInCategory.OST_DuctSystem
                : domain == Domain.DomainPiping ? BuiltInCategory.OST_PipingSystem : BuiltInCategory.OST_ElectricalCircuit);
            if (baseConnector != null) sys.BaseEquipmentIdInternal = baseConnector.Owner.Id;
            foreach (var m in members ?? Enumerable.Empty<Element>()) sys.AddMember(m);
            sys.Name = name ?? UniqueName(doc, type?.Name ?? "System");
            return sys;
        }

        internal static string UniqueName(Document doc, string stem)
        {
            var names = new HashSet<string>(doc.AllElements.OfType<MEPSystem>().Select(s => s.Name), StringComparer.Ordinal);
            for (int i = 1; ; i++)
            {
                string n = stem + " " + i;
                if (!names.Contains(n)) return n;
            }
        }

        /// <summary>A system's name is unique in the document; a taken name is refused.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.AllElements.OfType<MEPSystem>().Any(s => s != this && s.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name '" + value + "' is already in use by another system.");
                base.Name = value;
                SetParam(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, value);
            }
        }
    }

    /// <summary>A system type: classification and abbreviation.</summary>
    public partial class MEPSystemType
    {
        public MEPSystemClassification SystemClassification { get; internal set; }
        internal string Abbreviation { get; set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class MechanicalSystem
    {
        public MechanicalSystem() { DomainInternal = Domain.DomainHvac; }

        public DuctSystemType SystemType
        {
            get => (SystemTypeElement as MechanicalSystemType)?.SystemType ?? DuctSystemType.UndefinedSystemType;
            set { }
        }

        public ElementSet DuctNetwork
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in Network) set.Insert(e);
                return set;
            }
        }
    }

    public partial class MechanicalSystemType
    {
        public DuctSystemType SystemType =>
            Connector.DuctSystemTypeOfClassification(SystemClassification);
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipingSystem
    {
        public PipingSystem() { DomainInternal = Domain.DomainPiping; }

        public PipeSystemType SystemType
        {
            get => (SystemTypeElement as PipingSystemType)?.SystemType ?? PipeSystemType.UndefinedSystemType;
            set { }
        }

        public ElementSet PipingNetwork
        {
            get
            {
                var set = new ElementSet();
                foreach (var e in Network) set.Insert(e);
                return set;
            }
        }
    }

    public partial class PipingSystemType
    {
        public PipeSystemType SystemType =>
            Enum.TryParse(SystemClassification.ToString(), out PipeSystemType t) ? t : PipeSystemType.UndefinedSystemType;
    }
}
