// Stand-in for Revit's API: the MEP side of family instances and families (MEPModel, MechanicalFitting, family connector definitions), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        private MEPModel _mepModel;

        /// <summary>
        /// The instance's MEP side: a fitting's model, or one whose connectors come from the
        /// family's connector definitions placed by the instance's transform. Null for a family
        /// without connectors.
        /// </summary>
        public MEPModel MEPModel
        {
            get
            {
                // A copied instance (memberwise clone) gets connectors of its own.
                if (_mepModel != null && ReferenceEquals(_mepModel.Owner, this)) return _mepModel;
                var family = Symbol?.Family;
                if (family == null) return null;
                var defs = family.ConnectorDefs;
                bool fitting = family.IsFittingPartType;
                if (defs.Count == 0 && !fitting) return null;
                var cat = Category?.BuiltInCategory;
                // Fittings and duct or pipe accessories carry their part type.
                _mepModel = fitting || cat == BuiltInCategory.OST_DuctAccessory || cat == BuiltInCategory.OST_PipeAccessory
                    ? new MechanicalFitting(this) : new MEPModel(this);
                for (int i = 0; i < defs.Count; i++)
                {
                    var def = defs[i];
                    var c = new Connector(this, i, def.Domain, def.Shape)
                    {
                        OriginSource = () => GetTransform().OfPoint(def.Origin),
                        FacingSource = () => GetTransform().OfVector(def.Facing),
                        SystemClassificationInternal = def.Classification,
                        Direction = def.Direction,
                        AssignedFlowDirection = def.Direction,
                        ElectricalSystemTypeInternal = def.ElectricalSystemType,
                        ParamsInternal = new Dictionary<BuiltInParameter, object>(def.Params)
                    };
                    c.InitSize(def.Radius, def.Width, def.Height);
                    _mepModel.ConnectorManager.List.Add(c);
                }
                // A fitting read from a saved document gets its connectors back from the curves joined to it.
                if (fitting && defs.Count == 0 && Document != null)
                    foreach (var curve in Document.AllElements.OfType<MEPCurve>()) _ = curve.ConnectorManager;
                return _mepModel;

            }
        }

        /// <summary>
        /// An instance of a family with connectors carries the MEP instance parameters its
        /// category has: an air terminal its flow, an electrical device its voltage, poles and
        /// apparent load (from its family's connector), a panel its circuits' load per phase.
        /// </summary>
        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            if (Document == null || Category == null) return;
            var cat = Category.BuiltInCategory;
            void Ensure(BuiltInParameter bip, object value)
            {
                if (!ParamList.Any(p => p.BuiltIn == bip)) SetParam(bip, value);
            }
            if (cat == BuiltInCategory.OST_DuctTerminal) Ensure(BuiltInParameter.RBS_DUCT_FLOW_PARAM, 0.0);
            if (cat == BuiltInCategory.OST_ElectricalFixtures || cat == BuiltInCategory.OST_ElectricalEquipment
                || cat == BuiltInCategory.OST_LightingFixtures)
            {
                var power = Symbol?.Family?.ConnectorDefs.FirstOrDefault(d => d.Domain == Domain.DomainElectrical);
                if (power == null) return;
                Ensure(BuiltInParameter.RBS_ELEC_VOLTAGE, power.Params.TryGetValue(BuiltInParameter.RBS_ELEC_VOLTAGE, out var v) ? Convert.ToDouble(v) : 0.0);
                Ensure(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, power.Params.TryGetValue(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, out var n) ? Convert.ToInt32(n) : 1);
                Ensure(BuiltInParameter.ELEC_APPARENT_LOAD, power.Params.TryGetValue(BuiltInParameter.ELEC_APPARENT_LOAD, out var va) ? Convert.ToDouble(va) : 0.0);
                if (cat != BuiltInCategory.OST_ElectricalEquipment) return;
                var phases = ElectricalSystem.PhaseLoads(this, power.Params.TryGetValue(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, out var np) ? Convert.ToInt32(np) : 1);
                Derived(BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEA, phases[0]);
                Derived(BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEB, phases[1]);
                Derived(BuiltInParameter.RBS_ELEC_PANEL_BRANCH_CIRCUIT_APPARENT_LOAD_PHASEC, phases[2]);
            }
        }

        /// <summary>Gives a fitting the model its creation built.</summary>
        internal void SetMepModel(MEPModel model) => _mepModel = model;
    }

    /// <summary>The MEP side of a family instance: its connectors.</summary>
    public partial class MEPModel
    {
        internal MEPModel(FamilyInstance owner)
        {
            Owner = owner;
            ConnectorManager = new ConnectorManager(owner);
        }

        internal FamilyInstance Owner { get; }
        public ConnectorManager ConnectorManager { get; }

        /// <summary>The circuits the instance is on (as a load).</summary>
        public ISet<ElectricalSystem> GetElectricalSystems() =>
            new HashSet<ElectricalSystem>(Owner.Document.AllElements.OfType<ElectricalSystem>().Where(s => s.MemberIds.Contains(Owner.Id)));

        /// <summary>The circuits the instance feeds (as their panel).</summary>
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            new HashSet<ElectricalSystem>(Owner.Document.AllElements.OfType<ElectricalSystem>().Where(s => s.BaseEquipmentIdInternal == Owner.Id));
    }

    /// <summary>A duct or pipe fitting: its part type says what it joins.</summary>
    public partial class MechanicalFitting
    {
        internal MechanicalFitting(FamilyInstance owner) : base(owner) { }

        internal PartType? PartTypeOverride;

        public PartType PartType => PartTypeOverride ?? Owner?.Symbol?.Family?.PartTypeInternal ?? PartType.Undefined;

    }

    public partial class Family
    {
        /// <summary>The connectors the family defines, in family coordinates (feet).</summary>
        internal readonly List<FamilyConnectorDef> ConnectorDefs = new List<FamilyConnectorDef>();

        /// <summary>The family's part type (elbow, tee, ...), for fittings and accessories.</summary>
        internal PartType PartTypeInternal = PartType.Undefined;

        /// <summary>The family's part type reads as its Part Type parameter.</summary>
        internal override void EnsureDerivedParameters()
        {
            base.EnsureDerivedParameters();
            if (PartTypeInternal != PartType.Undefined) Derived(BuiltInParameter.FAMILY_CONTENT_PART_TYPE, (int)PartTypeInternal);
        }

        internal bool IsFittingPartType =>
            PartTypeInternal == PartType.Elbow || PartTypeInternal == PartType.Tee || PartTypeInternal == PartType.Cross
            || PartTypeInternal == PartType.Transition || PartTypeInternal == PartType.Union || PartTypeInternal == PartType.Cap
            || PartTypeInternal == PartType.TapPerpendicular || PartTypeInternal == PartType.TapAdjustable
            || PartTypeInternal == PartType.SpudAdjustable || PartTypeInternal == PartType.SpudPerpendicular
            || PartTypeInternal == PartType.Wye || PartTypeInternal == PartType.LateralTee;

        /// <summary>
        /// Reads the MEP part of a family's data: "partType" and a "connectors" list of
        /// {domain, shape, origin [x,y,z] ft, facing [x,y,z], diameter|width|height ft,
        /// classification, direction, electricalSystemType}.
        /// </summary>
        internal void ReadMepData(JObject data)
        {
            if (data == null) return;
            ConnectorDefs.Clear();
            if (Enum.TryParse((string)data["partType"] ?? "", out PartType pt)) PartTypeInternal = pt;
            if (!(data["connectors"] is JArray list)) return;
            foreach (var item in list.OfType<JObject>())
            {
                var def = new FamilyConnectorDef();
                if (Enum.TryParse((string)item["domain"] ?? "", out Domain d)) def.Domain = d;
                if (Enum.TryParse((string)item["shape"] ?? "", out ConnectorProfileType s)) def.Shape = s;
                if (Enum.TryParse((string)item["classification"] ?? "", out MEPSystemClassification cl)) def.Classification = cl;
                if (Enum.TryParse((string)item["direction"] ?? "", out FlowDirectionType fd)) def.Direction = fd;
                if (Enum.TryParse((string)item["electricalSystemType"] ?? "", out ElectricalSystemType et)) def.ElectricalSystemType = et;
                def.Origin = Vec(item["origin"]) ?? XYZ.Zero;
                def.Facing = Vec(item["facing"]) ?? XYZ.BasisZ;
                def.Radius = ((double?)item["diameter"] ?? 0) / 2.0;
                def.Width = (double?)item["width"] ?? 0;
                def.Height = (double?)item["height"] ?? 0;
                if (item["parameters"] is JObject ps)
                    foreach (var kv in ps.Properties())
                        if (Enum.TryParse(kv.Name, out BuiltInParameter bip))
                            def.Params[bip] = kv.Value.Type == JTokenType.Integer ? (object)(int)kv.Value : (double)kv.Value;
                ConnectorDefs.Add(def);
            }
        }

        partial void OnReadData(JObject data) => ReadMepData(data);

        partial void OnWriteData(JObject data)
        {
            var mep = WriteMepData();
            if (mep == null) return;
            foreach (var p in mep.Properties()) data[p.Name] = p.Value;
        }

        partial void OnFillFamilyDocument(Document familyDocument) => ConnectorElement.AddTo(familyDocument, this);

        /// <summary>Writes the MEP part back in the form <see cref="ReadMepData"/> reads.</summary>
        internal JObject WriteMepData()
        {
            if (ConnectorDefs.Count == 0 && PartTypeInternal == PartType.Undefined) return null;
            return new JObject
            {
                ["partType"] = PartTypeInternal.ToString(),
                ["connectors"] = new JArray(ConnectorDefs.Select(d => new JObject
                {
                    ["domain"] = d.Domain.ToString(),
                    ["shape"] = d.Shape.ToString(),
                    ["classification"] = d.Classification.ToString(),
                    ["direction"] = d.Direction.ToString(),
                    ["electricalSystemType"] = d.ElectricalSystemType.ToString(),
                    ["origin"] = new JArray(d.Origin.X, d.Origin.Y, d.Origin.Z),
                    ["facing"] = new JArray(d.Facing.X, d.Facing.Y, d.Facing.Z),
                    ["diameter"] = d.Radius * 2.0,
                    ["width"] = d.Width,
                    ["height"] = d.Height,
                    ["parameters"] = new JObject(d.Params.Select(kv => new JProperty(kv.Key.ToString(), kv.Value)))
                }))
            };
        }

        private static XYZ Vec(JToken t) =>
            t is JArray a && a.Count == 3 ? new XYZ((double)a[0], (double)a[1], (double)a[2]) : null;
    }

    /// <summary>One connector a family defines.</summary>
    internal sealed class FamilyConnectorDef
    {
        public Domain Domain = Domain.DomainHvac;
        public ConnectorProfileType Shape = ConnectorProfileType.Round;
        public XYZ Origin = XYZ.Zero;
        public XYZ Facing = XYZ.BasisZ;
        public double Radius, Width, Height;
        public MEPSystemClassification Classification = MEPSystemClassification.UndefinedSystemClassification;
        public FlowDirectionType Direction = FlowDirectionType.Bidirectional;
        public ElectricalSystemType ElectricalSystemType = ElectricalSystemType.PowerCircuit;
        public Dictionary<BuiltInParameter, object> Params = new Dictionary<BuiltInParameter, object>();
    }
}
