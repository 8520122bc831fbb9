// Stand-in for Revit's API: the MEP New* methods of Autodesk.Revit.Creation.Document (fittings, systems, spaces, zones), written from this project's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) =>
            Fittings.Join(Doc, RoutingPreferenceRuleGroupType.Elbows, PartType.Elbow, "elbow", connector1, connector2);

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) =>
            Fittings.Join(Doc, RoutingPreferenceRuleGroupType.Junctions, PartType.Tee, "tee", connector1, connector2, connector3);

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) =>
            Fittings.Join(Doc, RoutingPreferenceRuleGroupType.Crosses, PartType.Cross, "cross", connector1, connector2, connector3, connector4);

        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) =>
            Fittings.Join(Doc, RoutingPreferenceRuleGroupType.Transitions, PartType.Transition, "transition", connector1, connector2);

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) =>
            Fittings.Join(Doc, RoutingPreferenceRuleGroupType.Unions, PartType.Union, "union", connector1, connector2);

        /// <summary>A tap on the trunk's side joining the branch connector.</summary>
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            if (connector == null || curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            var line = curve.CurveInternal as Line
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The trunk has no straight location.");
            var trunkSide = curve.AddSideConnector(line, connector);
            return Fittings.Join(Doc, RoutingPreferenceRuleGroupType.Junctions, PartType.TapAdjustable, "takeoff", connector, trunkSide);
        }

        public MechanicalSystem NewMechanicalSystem(Connector baseConnector, ConnectorSet connectors, DuctSystemType ductSystemType)
        {
            var type = Doc.AllElements.OfType<MechanicalSystemType>().FirstOrDefault(t => t.SystemType == ductSystemType)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No mechanical system type of " + ductSystemType + " is in the project.");
            return MEPSystem.Make<MechanicalSystem>(Doc, type, Domain.DomainHvac, baseConnector, Owners(connectors));
        }

        public PipingSystem NewPipingSystem(Connector baseConnector, ConnectorSet connectors, PipeSystemType pipingSystemType)
        {
            var type = Doc.AllElements.OfType<PipingSystemType>().FirstOrDefault(t => t.SystemType == pipingSystemType)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No piping system type of " + pipingSystemType + " is in the project.");
            return MEPSystem.Make<PipingSystem>(Doc, type, Domain.DomainPiping, baseConnector, Owners(connectors));
        }

        private static IEnumerable<Element> Owners(ConnectorSet connectors) =>
            (connectors ?? new ConnectorSet()).Items.Select(c => c.Owner).Where(o => o != null).Distinct();

        public Space NewSpace(Level level, UV point) => NewSpace(level, null, point);

        public Space NewSpace(Level level, Phase phase, UV point)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            var space = new Space();
            Doc.AddElement(space);
            space.SetCategory(BuiltInCategory.OST_MEPSpaces);
            space.LevelId = level.Id;
            space.Location = new LocationPoint(new XYZ(point?.U ?? 0, point?.V ?? 0, level.Elevation));

            int n = Doc.AllElements.OfType<Space>().Count();
            space.SetParam(BuiltInParameter.ROOM_NUMBER, n.ToString());
            space.SetParam(BuiltInParameter.ROOM_NAME, "Space");
            if (phase != null) space.SetParam(BuiltInParameter.ROOM_PHASE, phase.Id);
            return space;
        }

        public Zone NewZone(Level level, Phase phase)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            var zone = new Zone();
            Doc.AddElement(zone);
            zone.SetCategory(BuiltInCategory.OST_HVAC_Zones);
            zone.LevelId = level.Id;
            zone.PhaseIdInternal = phase?.Id ?? ElementId.InvalidElementId;
            zone.Name = "Zone " + Doc.AllElements.OfType<Zone>().Count();
            return zone;
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>How the stand-in picks and places fittings.</summary>
    internal static class Fittings
    {
        internal static Domain DomainOf(MEPCurveType type) =>
            type is PipeType ? Domain.DomainPiping
            : type is ConduitType || type is CableTrayType ? Domain.DomainCableTrayConduit : Domain.DomainHvac;

        private static BuiltInCategory FittingCategory(Domain d, MEPCurveType type) =>
            d == Domain.DomainPiping ? BuiltInCategory.OST_PipeFitting
            : type is CableTrayType ? BuiltInCategory.OST_CableTrayFitting
            : d == Domain.DomainCableTrayConduit ? BuiltInCategory.OST_ConduitFitting : BuiltInCategory.OST_DuctFitting;

        private static bool GroupTakes(RoutingPreferenceRuleGroupType group, PartType pt) =>
            group == RoutingPreferenceRuleGroupType.Elbows ? pt == PartType.Elbow
            : group == RoutingPreferenceRuleGroupType.Junctions ? pt == PartType.Tee || pt == PartType.TapAdjustable || pt == PartType.TapPerpendicular || pt == PartType.SpudAdjustable || pt == PartType.SpudPerpendicular
            : group == RoutingPreferenceRuleGroupType.Crosses ? pt == PartType.Cross
            : group == RoutingPreferenceRuleGroupType.Transitions ? pt == PartType.Transition
            : group == RoutingPreferenceRuleGroupType.Unions ? pt == PartType.Union
            : group == RoutingPreferenceRuleGroupType.Caps ? pt == PartType.Cap
            : group == RoutingPreferenceRuleGroupType.MechanicalJoints ? pt == PartType.PipeMechanicalCoupling || pt == PartType.Union
            : false;

        /// <summary>The loaded fitting types a group of the curve type can use.</summary>
        internal static IEnumerable<FamilySymbol> Candidates(Document doc, MEPCurveType type, RoutingPreferenceRuleGroupType group)
        {
            var d = DomainOf(type);
            var cat = FittingCategory(d, type);
            return doc.AllElements.OfType<FamilySymbol>()
                .Where(s => s.Family != null && GroupTakes(group, s.Family.PartTypeInternal)
                    && (s.Category == null || s.Category.BuiltInCategory == cat));

        }

        /// <summary>
        /// Places a fitting of the group at the first connector and joins every given connector to
        /// a connector of the fitting sized and shaped like it.
        /// </summary>
        internal static FamilyInstance Join(Document doc, RoutingPreferenceRuleGroupType group, PartType part,
            string what, params Connector[] connectors)
        {
            if (connectors.Any(c => c == null)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (connectors.Any(c => c.IsConnected))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert " + what + ": a connector is already connected.");
            var curve = connectors.Select(c => c.Owner).OfType<MEPCurve>().FirstOrDefault()
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert " + what + ": no MEP curve among the connectors.");
            var type = doc.GetElement(curve.GetTypeId()) as MEPCurveType;
            var rpm = type?.RoutingPreferenceManager;
            FamilySymbol symbol = null;
            // A conduit or cable tray type names its fittings in type parameters.
            var slot = part == PartType.Elbow ? BuiltInParameter.RBS_CURVETYPE_DEFAULT_HORIZONTAL_BEND_PARAM
                : part == PartType.Tee ? BuiltInParameter.RBS_CURVETYPE_DEFAULT_TEE_PARAM
                : part == PartType.Cross ? BuiltInParameter.RBS_CURVETYPE_DEFAULT_CROSS_PARAM
                : part == PartType.Transition ? BuiltInParameter.RBS_CURVETYPE_DEFAULT_TRANSITION_PARAM
                : part == PartType.Union ? BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM : BuiltInParameter.INVALID;
            if (DomainOf(type) == Domain.DomainCableTrayConduit && slot != BuiltInParameter.INVALID)
                symbol = doc.GetElement(type.get_Parameter(slot)?.AsElementId() ?? ElementId.InvalidElementId) as FamilySymbol;
            int n = rpm?.GetNumberOfRules(group) ?? 0;
            // The first rule whose part fits is taken without looking at the rule's size criteria,
            // which Revit applies when it picks a fitting for the connectors' sizes.
            for (int i = 0; i < n && symbol == null; i++)
            {
                var s = doc.GetElement(rpm.GetRule(group, i).MEPPartId) as FamilySymbol;
                if (s?.Family != null && (s.Family.PartTypeInternal == part || group != RoutingPreferenceRuleGroupType.Junctions
                    || (part == PartType.TapAdjustable && s.Family.PartTypeInternal == PartType.TapPerpendicular))) symbol = s;
            }
            if (symbol == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("failed to insert " + what
                    + ": the type '" + type?.Name + "' has no " + group + " fitting in its routing preferences.");
            if (!symbol.IsActive) symbol.Activate();
            // The fitting stands at the first connector's origin, and the joined curves keep their
            // ends, whereas Revit places the fitting between the curves and trims or extends them
            // to meet it.
            var at = connectors[0].Origin;
            var fi = doc.Create.NewFamilyInstance(at, symbol, StructuralType.NonStructural);
            var model = new MechanicalFitting(fi) { PartTypeOverride = part };
            fi.SetMepModel(model);
            int id = 0;
            foreach (var c in connectors)
            {
                var mine = new Connector(fi, id++, c.Domain, c.Shape)
                {
                    Origin = c.Origin,
                    Facing = c.CoordinateSystem.BasisZ.Negate(),
                    SystemClassificationInternal = c.SystemClassificationInternal
                };
                double r = c.Shape == ConnectorProfileType.Round ? c.Radius : 0;
                double w = c.Shape != ConnectorProfileType.Round ? c.Width : 0;
                double h = c.Shape != ConnectorProfileType.Round ? c.Height : 0;
                mine.InitSize(r, w, h);
                model.ConnectorManager.List.Add(mine);
                Connector.Link(mine, c);
            }
            return fi;

        }
    }
}
