// Stand-in for Revit's API: MEP connectors (Connector, ConnectorManager, ConnectorSet), written from this project's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// One connection point of an MEP element: where it sits, which way it faces, its size, domain
    /// and shape, and the connectors it is joined to. A curve's end connectors follow the curve's
    /// location; a family's connectors follow the instance's transform.
    /// </summary>
    public partial class Connector
    {
        private readonly HashSet<Connector> _refs = new HashSet<Connector>();
        private XYZ _origin = XYZ.Zero;
        private XYZ _facing = XYZ.BasisZ;
        private double _radius, _width, _height;

        internal Connector(Element owner, int id, Domain domain, ConnectorProfileType shape, ConnectorType type = ConnectorType.End)
        {
            Owner = owner;
            Id = id;
            Domain = domain;
            ShapeInternal = shape;
            ConnectorType = type;
        }

        /// <summary>Where the origin comes from when it follows its owner (curve end, family transform).</summary>
        internal Func<XYZ> OriginSource;
        /// <summary>Where the facing comes from when it follows its owner.</summary>
        internal Func<XYZ> FacingSource;
        /// <summary>Reads and writes of the size when the owner holds it (a curve's size parameters).</summary>
        internal Func<string, double?> SizeGet;
        internal Action<string, double> SizeSet;

        public Element Owner { get; }
        public int Id { get; }
        public Domain Domain { get; internal set; }
        public ConnectorType ConnectorType { get; internal set; }
        internal ConnectorProfileType ShapeInternal;
        public ConnectorProfileType Shape => ShapeInternal;
        internal MEPSystemClassification SystemClassificationInternal { get; set; }
        public FlowDirectionType Direction { get; internal set; } = FlowDirectionType.Bidirectional;
        public FlowDirectionType AssignedFlowDirection { get; set; } = FlowDirectionType.Bidirectional;
        public double AssignedFlow { get; set; }
        /// <summary>
        /// The air through the connector (HVAC): a terminal's or duct's flow, else that of the duct
        /// joined to it, else what it serves.
        /// </summary>
        public double Flow
        {
            get
            {
                if (Domain != Domain.DomainHvac || Owner == null) return 0;
                var carrier = Owner is MEPCurve || Owner.Category?.BuiltInCategory == BuiltInCategory.OST_DuctTerminal ? Owner
                    : LiveRefs.Select(r => r.Owner).FirstOrDefault(o => o is MEPCurve);
                return carrier != null ? carrier.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0
                    : MEPCurve.ServedFlow(Owner, new[] { this });
            }
        }
        public double AssignedFixtureUnits { get; set; }
        public string Description { get; set; } = "";

        public XYZ Origin
        {
            get => OriginSource?.Invoke() ?? _origin;
            set => _origin = value ?? XYZ.Zero;
        }

        internal XYZ Facing
        {
            get => (FacingSource?.Invoke() ?? _facing).Normalize();
            set => _facing = value ?? XYZ.BasisZ;
        }

        /// <summary>The connector's frame: Z is the direction it faces, X and Y complete it.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Facing;
                // The X and Y axes here are built only from the facing: world X when the facing is
                // near vertical, else Z × facing. For example, facing (1,0,0) gives X (0,1,0) and
                // Y (0,0,1). In Revit these axes follow the connector's orientation in its family,
                // so they can differ from this stub.
                XYZ x = Math.Abs(z.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                XYZ y = z.CrossProduct(x).Normalize();
                var t = Transform.Identity;
                t.Origin = Origin;
                t.BasisX = x;
                t.BasisY = y;
                t.BasisZ = z;
                return t;
            }
        }

        public double Radius
        {
            get => Size("radius", _radius, ConnectorProfileType.Round);
            set => SetSize("radius", ref _radius, value, ConnectorProfileType.Round);
        }

        public double Width
        {
            get => Size("width", _width, ConnectorProfileType.Rectangular);
            set => SetSize("width", ref _width, value, ConnectorProfileType.Rectangular);
        }

        public double Height
        {
            get => Size("height", _height, ConnectorProfileType.Rectangular);
            set => SetSize("height", ref _height, value, ConnectorProfileType.Rectangular);
        }

        private double Size(string which, double own, ConnectorProfileType needs)
        {
            if (Shape != needs && !(needs == ConnectorProfileType.Rectangular && Shape == ConnectorProfileType.Oval))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector's shape is " + Shape + "; it has no " + which + ".");
            return SizeGet?.Invoke(which) ?? own;
        }

        private void SetSize(string which, ref double own, double value, ConnectorProfileType needs)
        {
            if (Shape != needs && !(needs == ConnectorProfileType.Rectangular && Shape == ConnectorProfileType.Oval))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector's shape is " + Shape + "; its " + which + " cannot be set.");
            if (!(value > 0)) throw new Autodesk.Revit.Exceptions.ArgumentException("A connector size must be greater than 0.");
            if (SizeSet != null) { SizeSet(which, value); return; }
            double old = own;
            own = value;
            if (Owner?.Document != null)
            {
                var self = this;
                Owner.Document.RecordUndo(() => self.RestoreSize(which, old));
            }
        }

        private void RestoreSize(string which, double old)
        {
            if (which == "radius") _radius = old; else if (which == "width") _width = old; else _height = old;
        }

        /// <summary>Sets a size without the owner's checks (used when the stand-in builds a connector).</summary>
        internal void InitSize(double radius, double width, double height)
        {
            _radius = radius; _width = width; _height = height;
        }

        private IEnumerable<Connector> LiveRefs => _refs.Where(r => r.Owner != null && r.Owner.IsValidObject);

        public bool IsConnected => LiveRefs.Any();

        public bool IsConnectedTo(Connector other) => other != null && LiveRefs.Contains(other);

        /// <summary>The connectors joined to this one.</summary>
        public ConnectorSet AllRefs
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var r in LiveRefs) set.Insert(r);
                return set;
            }
        }

        public void ConnectTo(Connector other)
        {
            if (other == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (ReferenceEquals(other, this) || ReferenceEquals(other.Owner, Owner))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A connector cannot be connected to its own element.");
            if (other.Domain != Domain && other.Domain != Domain.DomainUndefined && Domain != Domain.DomainUndefined)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are of different domains (" + Domain + ", " + other.Domain + ").");
            if (_refs.Contains(other)) return;
            Link(this, other);
        }

        public void DisconnectFrom(Connector other)
        {
            if (other == null || !_refs.Contains(other))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
            Unlink(this, other);
        }

        internal static void Link(Connector a, Connector b)
        {
            a._refs.Add(b);
            b._refs.Add(a);
            a.Owner?.Document?.RecordUndo(() => { a._refs.Remove(b); b._refs.Remove(a); });
            MEPSystem.FormOnJoin(a, b);
        }

        internal static void Unlink(Connector a, Connector b)
        {
            a._refs.Remove(b);
            b._refs.Remove(a);
            a.Owner?.Document?.RecordUndo(() => { a._refs.Add(b); b._refs.Add(a); });
        }

        /// <summary>The system this connector's element belongs to in its domain, or null.</summary>
        public MEPSystem MEPSystem => Owner?.Document == null ? null : MEPSystem.SystemOf(Owner, Domain);

        public DuctSystemType DuctSystemType
        {
            get
            {
                if (Domain != Domain.DomainHvac) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not an HVAC connector.");
                var type = (MEPSystem as MechanicalSystem)?.SystemTypeElement as MechanicalSystemType;
                return type?.SystemType ?? DuctSystemTypeOfClassification(SystemClassificationInternal);
            }
        }

        public PipeSystemType PipeSystemType
        {
            get
            {
                if (Domain != Domain.DomainPiping) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not a piping connector.");
                var type = (MEPSystem as PipingSystem)?.SystemTypeElement as PipingSystemType;
                return type?.SystemType ?? PipeSystemType.UndefinedSystemType;
            }
        }

        public ElectricalSystemType ElectricalSystemType
        {
            get
            {
                if (Domain != Domain.DomainElectrical) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Not an electrical connector.");
                return ElectricalSystemTypeInternal;
            }
        }

        internal ElectricalSystemType ElectricalSystemTypeInternal { get; set; } = ElectricalSystemType.PowerCircuit;

        public ConnectorManager ConnectorManager => (Owner as MEPCurve)?.ConnectorManager
            ?? (Owner as FamilyInstance)?.MEPModel?.ConnectorManager;

        public MEPConnectorInfo GetMEPConnectorInfo() =>
            Owner is FamilyInstance ? new MEPFamilyConnectorInfo(this) : new MEPConnectorInfo(this);

        /// <summary>The connector's own parameter values (voltage, poles...), from the family.</summary>
        internal Dictionary<BuiltInParameter, object> ParamsInternal = new Dictionary<BuiltInParameter, object>();

        internal static DuctSystemType DuctSystemTypeOfClassification(MEPSystemClassification c) =>
            c == MEPSystemClassification.SupplyAir ? DuctSystemType.SupplyAir
            : c == MEPSystemClassification.ReturnAir ? DuctSystemType.ReturnAir
            : c == MEPSystemClassification.ExhaustAir ? DuctSystemType.ExhaustAir
            : DuctSystemType.UndefinedSystemType;
    }

    /// <summary>What the family says about one connector.</summary>
    public partial class MEPConnectorInfo
    {
        internal readonly Connector Connector;
        internal MEPConnectorInfo(Connector connector) { Connector = connector; }
        /// <summary>
        /// Here only the connector with id 0 counts as primary; in Revit the family's own
        /// primary-connector setting decides.
        /// </summary>
        public bool IsPrimary => Connector.Id == 0;
    }

    /// <summary>The connectors of one element.</summary>
    public partial class ConnectorManager
    {
        internal readonly List<Connector> List = new List<Connector>();

        internal ConnectorManager(Element owner) { Owner = owner; }

        public Element Owner { get; }

        public ConnectorSet Connectors
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var c in List) set.Insert(c);
                return set;
            }
        }

        public Connector Lookup(int index) => List.FirstOrDefault(c => c.Id == index);
    }

    /// <summary>A set of connectors, in insertion order.</summary>
    public partial class ConnectorSet : IEnumerable
    {
        internal readonly List<Connector> Items = new List<Connector>();

        public ConnectorSet() { }

        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;

        public bool Insert(Connector connector)
        {
            if (connector == null || Items.Contains(connector)) return false;
            Items.Add(connector);
            return true;
        }

        public bool Contains(Connector connector) => Items.Contains(connector);

        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(Items);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A forward iterator over a connector set.</summary>
    public partial class ConnectorSetIterator : IEnumerator
    {
        private readonly List<Connector> _items;
        private int _index = -1;

        internal ConnectorSetIterator(List<Connector> items) { _items = items.ToList(); }

        public object Current => _index >= 0 && _index < _items.Count ? _items[_index] : null;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }
}
