// Stand-in for Revit's API: MEP curves (MEPCurve, Duct, Pipe, Conduit, CableTray, FlexDuct, FlexPipe, Wire) and their types, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A duct, pipe, conduit, cable tray, flex or wire: a curve between two end connectors whose
    /// origins are the curve's ends and whose sizes are the curve's size parameters.
    /// </summary>
    public partial class MEPCurve
    {
        private ConnectorManager _manager;

        /// <summary>The built-in parameters that hold this curve's diameter, width and height.</summary>
        internal virtual BuiltInParameter DiameterParam => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        internal virtual BuiltInParameter WidthParam => BuiltInParameter.RBS_CURVE_WIDTH_PARAM;
        internal virtual BuiltInParameter HeightParam => BuiltInParameter.RBS_CURVE_HEIGHT_PARAM;
        internal virtual Domain CurveDomain => Domain.DomainHvac;
        internal virtual ConnectorProfileType CurveShape => (Document?.GetElement(GetTypeId()) as MEPCurveType)?.Shape ?? ConnectorProfileType.Round;

        public ConnectorManager ConnectorManager
        {
            get
            {
                // A copied element (memberwise clone) gets connectors of its own.
                if (_manager != null && ReferenceEquals(_manager.Owner, this)) return _manager;
                _manager = new ConnectorManager(this);
                for (int i = 0; i < 2; i++)
                {
                    int end = i;
                    var c = new Connector(this, end, CurveDomain, CurveShape)
                    {
                        OriginSource = () => EndPoint(end),
                        FacingSource = () => EndFacing(end),
                        SizeGet = SizeOf,
                        SizeSet = WriteSize
                    };
                    _manager.List.Add(c);
                }
                ResolvePendingLinks();
                return _manager;
            }
        }

        internal Curve CurveInternal => (Location as LocationCurve)?.Curve;

        /// <summary>
        /// A connector of the curve's own on its side, where the branch connector projects onto
        /// the centreline, facing the branch and of the branch's size (a tap's or a terminal's join).
        /// </summary>
        internal Connector AddSideConnector(Line line, Connector branch)
        {
            XYZ at = line.Project(branch.Origin)?.XYZPoint ?? branch.Origin;
            var side = new Connector(this, ConnectorManager.List.Max(c => c.Id) + 1, branch.Domain, branch.Shape, ConnectorType.Curve)
            {
                Origin = at,
                Facing = (branch.Origin - at).IsZeroLength() ? XYZ.BasisZ : (branch.Origin - at).Normalize(),
                SystemClassificationInternal = branch.SystemClassificationInternal
            };
            side.InitSize(branch.Shape == ConnectorProfileType.Round ? branch.Radius : 0,
                branch.Shape != ConnectorProfileType.Round ? branch.Width : 0, branch.Shape != ConnectorProfileType.Round ? branch.Height : 0);
            var list = ConnectorManager.List;
            list.Add(side);
            Document?.RecordUndo(() => list.Remove(side));
            return side;
        }

        private XYZ EndPoint(int end) => CurveInternal?.GetEndPoint(end) ?? XYZ.Zero;

        /// <summary>An end connector faces away from the curve: the start backwards, the end forwards.</summary>
        private XYZ EndFacing(int end)
        {
            var c = CurveInternal;
            if (c == null) return XYZ.BasisZ;
            XYZ d = (c.GetEndPoint(1) - c.GetEndPoint(0));
            if (d.IsZeroLength()) return XYZ.BasisZ;
            d = d.Normalize();
            return end == 0 ? d.Negate() : d;
        }

        private double? SizeOf(string which)
        {
            var p = get_Parameter(which == "radius" ? DiameterParam : which == "width" ? WidthParam : HeightParam);
            if (p == null) return null;
            return which == "radius" ? p.AsDouble() / 2.0 : p.AsDouble();
        }

        private void WriteSize(string which, double value)
        {
            if (which == "radius") SetParam(DiameterParam, value * 2.0);
            else SetParam(which == "width" ? WidthParam : HeightParam, value);
        }

        public MEPSystem MEPSystem => MEPSystem.SystemOf(this, CurveDomain);

        public Level ReferenceLevel
        {
            get => Document?.GetElement(LevelId) as Level;
            set { if (value != null) { LevelId = value.Id; SetParam(BuiltInParameter.RBS_START_LEVEL_PARAM, value.Id); } }
        }

        public double Diameter => get_Parameter(DiameterParam)?.AsDouble()
            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("This curve is not round.");
        public double Width => get_Parameter(WidthParam)?.AsDouble()
            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("This curve has no width.");
        public double Height => get_Parameter(HeightParam)?.AsDouble()
            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("This curve has no height.");

        /// <summary>
        /// Length (along the path), size text, system name, a pipe's inner diameter and a duct's
        /// flow follow the curve, its size and the network.
        /// </summary>
        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            var c = CurveInternal;
            if (c == null) return;
            SetDerived(BuiltInParameter.CURVE_ELEM_LENGTH, PathLength);
            var d = Raw(DiameterParam);
            var w = Raw(WidthParam);
            var h = Raw(HeightParam);
            // The size text is always whole millimetres plus "ø", or "width x height", with no
            // unit text. For example, a 1 ft diameter gives 304.8 mm, rounded to "305ø". Revit
            // formats this parameter in the document's units instead.
            string size = d != null ? Math.Round(d.AsDouble() * 304.8) + "ø"
                : w != null && h != null ? Math.Round(w.AsDouble() * 304.8) + "x" + Math.Round(h.AsDouble() * 304.8) : null;
            if (size != null) SetDerived(BuiltInParameter.RBS_CALCULATED_SIZE, size);
            SetDerived(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, MEPSystem?.Name ?? "");
            if (this is Pipe pipe && d != null) SetDerived(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM, pipe.InnerDiameterOf(d.AsDouble()));
            if (CurveDomain == Domain.DomainHvac) Derived(BuiltInParameter.RBS_DUCT_FLOW_PARAM, ServedFlow(this, ConnectorManager.List));
        }

        /// <summary>The length along the curve's path (a flex's points, a wire's vertices).</summary>
        internal virtual double PathLength => CurveInternal.Length;

        internal static double Polyline(IList<XYZ> pts) =>
            Enumerable.Range(1, Math.Max(0, pts.Count - 1)).Sum(i => pts[i - 1].DistanceTo(pts[i]));

        /// <summary>
        /// The air an element passes on through the given connectors: the flow of the air terminals
        /// reached through them along ducts, fittings and accessories, on every side that does not
        /// lead to equipment (the side the air comes from).
        /// </summary>
        internal static double ServedFlow(Element from, IEnumerable<Connector> sides)
        {
            double total = 0;
            foreach (var side in sides)
            {
                double flow = 0;
                bool source = false;
                var seen = new HashSet<ElementId> { from.Id };
                var queue = new Queue<Connector>(new[] { side });
                while (queue.Count > 0)
                    foreach (Connector r in queue.Dequeue().AllRefs)
                    {
                        var o = r.Owner;
                        if (!seen.Add(o.Id)) continue;
                        var cat = o.Category?.BuiltInCategory;
                        if (cat == BuiltInCategory.OST_DuctTerminal) flow += o.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0;
                        else if (cat == BuiltInCategory.OST_MechanicalEquipment) source = true;
                        else foreach (var c in MEPSystem.ConnectorsOf(o).Where(x => x != r && x.Domain == Domain.DomainHvac)) queue.Enqueue(c);
                    }
                if (!source) total += flow;
            }
            return total;
        }

        private Parameter Raw(BuiltInParameter bip) => ParamList.FirstOrDefault(x => x.BuiltIn == bip);

        /// <summary>Writes a read-only derived value when it changed.</summary>
        private void SetDerived(BuiltInParameter bip, object value)
        {
            var p = Raw(bip);
            if (p == null || !Equals(p.Value, value)) SetParam(bip, value);
        }

        /// <summary>Creates the curve's element: type, level, line, system type (and its system) and the type's default size.</summary>
        internal static T Make<T>(Document doc, ElementId typeId, ElementId levelId, XYZ start, XYZ end,
            ElementId systemTypeId, BuiltInCategory category) where T : MEPCurve, new()
        {
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (start == null || end == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
            if (start.DistanceTo(end) < 1.0 / 304.8)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The start and end points are too close.");
            var type = doc.GetElement(typeId) as MEPCurveType
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a valid " + typeof(T).Name + " type.");
            if (levelId != null && levelId != ElementId.InvalidElementId && !(doc.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The level id is not a level.");
            var curve = new T();
            curve.TypeIdInternal = typeId;
            doc.AddElement(curve);
            curve.SetCategory(category);
            curve.LevelId = levelId ?? ElementId.InvalidElementId;
            curve.Location = new LocationCurve(Line.CreateBound(start, end));
            curve.SetParam(BuiltInParameter.RBS_START_LEVEL_PARAM, curve.LevelId);
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId)
                curve.SetParam(curve.SystemTypeParam, systemTypeId);
            type.ApplyDefaultSize(curve);
            MEPSystem.Form(curve);
            return curve;
        }

        internal virtual BuiltInParameter SystemTypeParam => BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM;

        /// <summary>A new curve of the same kind, type, level, line and parameters (for a break).</summary>
        internal MEPCurve CloneForBreak()
        {
            var copy = (MEPCurve)Activator.CreateInstance(GetType());
            copy.TypeIdInternal = GetTypeId();
            Document.AddElement(copy);
            if (Category != null) copy.SetCategory(Category);
            copy.LevelId = LevelId;
            copy.Location = new LocationCurve(CurveInternal);
            foreach (var p in ParamList.ToList())
            {
                if (p.BuiltIn != BuiltInParameter.INVALID) copy.SetParam(p.BuiltIn, p.Value);
                else copy.AddParam(p.Definition.Name, p.StorageType, p.Value, null, p.IsReadOnly);
            }
            return copy;
        }
    }

    /// <summary>The type of an MEP curve: its shape, default size and routing preferences.</summary>
    public partial class MEPCurveType
    {
        private RoutingPreferenceManager _routing;

        /// <summary>The connector shape curves of this type have.</summary>
        public ConnectorProfileType Shape
        {
            get => (ConnectorProfileType)(LookupParameter("Shape")?.AsInteger() ?? (int)ConnectorProfileType.Round);
            internal set => AddOrSet("Shape", (int)value);
        }

        /// <summary>Default sizes (feet) the type gives a new curve.</summary>
        internal double DefaultDiameter => LookupParameter("Default Diameter")?.AsDouble() ?? 300 / 304.8;
        internal double DefaultWidth => LookupParameter("Default Width")?.AsDouble() ?? 400 / 304.8;
        internal double DefaultHeight => LookupParameter("Default Height")?.AsDouble() ?? 300 / 304.8;

        /// <summary>Duct and pipe types route by preferences; conduit and cable tray types have none.</summary>
        public RoutingPreferenceManager RoutingPreferenceManager =>
            Fittings.DomainOf(this) == Domain.DomainCableTrayConduit ? null : _routing ??= new RoutingPreferenceManager(this);

        internal void ApplyDefaultSize(MEPCurve curve)
        {
            if (curve.CurveShape == ConnectorProfileType.Round)
                curve.SetParam(curve.DiameterParam, DefaultDiameter);
            else
            {
                curve.SetParam(curve.WidthParam, DefaultWidth);
                curve.SetParam(curve.HeightParam, DefaultHeight);
            }
        }

        private void AddOrSet(string name, int value)
        {
            AddParam(name, StorageType.Integer, value, null, true);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct
    {
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId && !(document.GetElement(systemTypeId) is MechanicalSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The system type id is not a mechanical system type.");
            return Make<Duct>(document, ductTypeId, levelId, startPoint, endPoint, systemTypeId, BuiltInCategory.OST_DuctCurves);
        }

        public DuctType DuctType
        {
            get => Document?.GetElement(GetTypeId()) as DuctType;
            set { if (value != null) ChangeTypeId(value.Id); }
        }
    }

    public partial class FlexDuct
    {
        /// <summary>
        /// Both tangents are ignored in this stub, so the flex duct's shape is only the polyline
        /// through the points. In Revit, the flex is a spline that uses these tangents at its ends.
        /// </summary>
        public static FlexDuct Create(Document document, ElementId systemTypeId, ElementId typeId, ElementId levelId,
            XYZ startTangent, XYZ endTangent, IList<XYZ> points)
        {
            if (points == null || points.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A flex duct needs at least two points.");
            var flex = Make<FlexDuct>(document, typeId, levelId, points[0], points[points.Count - 1], systemTypeId, BuiltInCategory.OST_FlexDuctCurves);
            flex.PointsInternal = points.ToList();
            return flex;
        }

        internal List<XYZ> PointsInternal = new List<XYZ>();
        public IList<XYZ> Points => PointsInternal;
        /// <summary>
        /// The length is the polyline through the points. For example, points (0,0,0), (3,0,0) and
        /// (3,4,0) give 3 + 4 = 7 ft. Revit measures along the flex's spline, which is usually
        /// longer.
        /// </summary>
        internal override double PathLength => PointsInternal.Count > 1 ? Polyline(PointsInternal) : base.PathLength;
        public FlexDuctType FlexDuctType => Document?.GetElement(GetTypeId()) as FlexDuctType;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        internal override Domain CurveDomain => Domain.DomainPiping;
        internal override ConnectorProfileType CurveShape => ConnectorProfileType.Round;
        internal override BuiltInParameter DiameterParam => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        internal override BuiltInParameter SystemTypeParam => BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId && !(document.GetElement(systemTypeId) is PipingSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The system type id is not a piping system type.");
            return Make<Pipe>(document, pipeTypeId, levelId, startPoint, endPoint, systemTypeId, BuiltInCategory.OST_PipeCurves);
        }

        /// <summary>
        /// The inner diameter of a pipe of this nominal diameter: the size's in the segment the
        /// type's routing preferences use, else the diameter less a wall of 1 mm + 4 % of it.
        /// </summary>
        internal double InnerDiameterOf(double diameter)
        {
            var rpm = PipeType?.RoutingPreferenceManager;
            for (int i = 0; i < (rpm?.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments) ?? 0); i++)
            {
                var size = (Document.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i).MEPPartId) as Segment)?
                    .GetSizes().FirstOrDefault(x => Math.Abs(x.NominalDiameter - diameter) < 1e-6);
                if (size != null) return size.InnerDiameter;
            }
            // This fallback is stub-only: with no segment size matching the nominal diameter, the
            // wall is 1 mm plus 4 % of the diameter. For example, a 100 mm pipe gets a 1 + 4 = 5
            // mm wall, so its inner diameter is 100 − 10 = 90 mm. Revit takes the inner diameter
            // from the pipe's segment sizes.
            return diameter - 2 * (1 / 304.8 + 0.04 * diameter);
        }

        public PipeType PipeType
        {
            get => Document?.GetElement(GetTypeId()) as PipeType;
            set { if (value != null) ChangeTypeId(value.Id); }
        }

        /// <summary>
        /// This is always false in this stub. In Revit, a placeholder pipe reports true here.
        /// </summary>
        public bool IsPlaceholder => false;
    }

    public partial class FlexPipe
    {
        internal override Domain CurveDomain => Domain.DomainPiping;
        internal override ConnectorProfileType CurveShape => ConnectorProfileType.Round;
        internal override BuiltInParameter DiameterParam => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        internal override BuiltInParameter SystemTypeParam => BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit
    {
        internal override Domain CurveDomain => Domain.DomainCableTrayConduit;
        internal override ConnectorProfileType CurveShape => ConnectorProfileType.Round;
        internal override BuiltInParameter DiameterParam => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Make<Conduit>(document, conduitTypeId, levelId, startPoint, endPoint, null, BuiltInCategory.OST_Conduit);
    }

    public partial class CableTray
    {
        internal override Domain CurveDomain => Domain.DomainCableTrayConduit;
        internal override ConnectorProfileType CurveShape => ConnectorProfileType.Rectangular;
        internal override BuiltInParameter WidthParam => BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM;
        internal override BuiltInParameter HeightParam => BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM;

        public static CableTray Create(Document document, ElementId cableTrayTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Make<CableTray>(document, cableTrayTypeId, levelId, startPoint, endPoint, null, BuiltInCategory.OST_CableTray);
    }

    public partial class Wire
    {
        internal override Domain CurveDomain => Domain.DomainElectrical;

        internal List<XYZ> VerticesInternal = new List<XYZ>();
        public int NumberOfVertices => VerticesInternal.Count;
        /// <summary>Through its vertices: an arc wire of three vertices is the arc through them.</summary>
        internal override double PathLength => WiringType == WiringType.Arc && VerticesInternal.Count == 3
            && (VerticesInternal[1] - VerticesInternal[0]).CrossProduct(VerticesInternal[2] - VerticesInternal[0]).GetLength() > 1e-9
            ? Arc.Create(VerticesInternal[0], VerticesInternal[2], VerticesInternal[1]).Length
            : VerticesInternal.Count > 1 ? Polyline(VerticesInternal) : base.PathLength;
        public XYZ GetVertex(int index) => VerticesInternal[index];
        public WiringType WiringType { get; internal set; }

        public static Wire Create(Document document, ElementId wireTypeId, ElementId viewId, WiringType wiringType,
            IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            var pts = (vertexPoints ?? new List<XYZ>()).ToList();
            if (startConnectorTo != null) pts.Insert(0, startConnectorTo.Origin);
            if (endConnectorTo != null) pts.Add(endConnectorTo.Origin);
            if (pts.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A wire needs at least two points or connectors.");
            if (!(document.GetElement(wireTypeId) is WireType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The wire type id is not a wire type.");
            if (!(document.GetElement(viewId) is View view))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view id is not a view.");
            var wire = new Wire { TypeIdInternal = wireTypeId };
            document.AddElement(wire);
            wire.SetCategory(BuiltInCategory.OST_Wire);
            wire.OwnerViewId = viewId;
            wire.WiringType = wiringType;
            wire.VerticesInternal = pts;
            wire.Location = new LocationCurve(Line.CreateBound(pts[0], pts[pts.Count - 1]));
            var cm = wire.ConnectorManager;
            if (startConnectorTo != null) cm.List[0].ConnectTo(startConnectorTo);
            if (endConnectorTo != null) cm.List[1].ConnectTo(endConnectorTo);
            return wire;
        }
    }
}
