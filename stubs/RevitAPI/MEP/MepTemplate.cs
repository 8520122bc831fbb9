// Stand-in for Revit's API: the MEP content a new stand-in project starts with (curve and system types, fitting families and a few loadable MEP families with connectors).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Adds the MEP part of a fresh project to a document that has none: duct, pipe, conduit,
    /// cable tray, flex and wire types, mechanical and piping system types, insulation and lining
    /// types, fitting families per domain (elbow, tee, cross, transition, union, takeoff), and an
    /// air terminal, a mechanical unit, a plumbing fixture, an electrical fixture, a panel and
    /// inline accessories with their connectors. Sizes are in feet.
    /// </summary>
    internal static class MepTemplate
    {
        private const double Mm = 1 / 304.8;

        internal static void Seed(Document doc)
        {
            if (doc.AllElements.OfType<DuctType>().Any()) return;
            using (doc.Unchecked())
            {
                CurveType<DuctType>(doc, "Rectangular Duct", "Default", ConnectorProfileType.Rectangular, BuiltInCategory.OST_DuctCurves);
                CurveType<DuctType>(doc, "Round Duct", "Default", ConnectorProfileType.Round, BuiltInCategory.OST_DuctCurves);
                CurveType<FlexDuctType>(doc, "Flex Duct Round", "Flex - Round", ConnectorProfileType.Round, BuiltInCategory.OST_FlexDuctCurves);
                CurveType<PipeType>(doc, "Pipe Types", "Default", ConnectorProfileType.Round, BuiltInCategory.OST_PipeCurves, 50 * Mm);
                CurveType<ConduitType>(doc, "Conduit with Fittings", "Default", ConnectorProfileType.Round, BuiltInCategory.OST_Conduit, 25 * Mm);
                var tray = CurveType<CableTrayType>(doc, "Cable Tray with Fittings", "Default", ConnectorProfileType.Rectangular, BuiltInCategory.OST_CableTray, 0, 300 * Mm, 100 * Mm);
                tray.AddParam("With Fitting", StorageType.Integer, 1);

                foreach (var (name, c, abbr) in new[] { ("Supply Air", MEPSystemClassification.SupplyAir, "SA"),
                    ("Return Air", MEPSystemClassification.ReturnAir, "RA"), ("Exhaust Air", MEPSystemClassification.ExhaustAir, "EA") })
                    SystemType<MechanicalSystemType>(doc, name, c, abbr, BuiltInCategory.OST_DuctSystem);
                foreach (var (name, c, abbr) in new[] { ("Domestic Cold Water", MEPSystemClassification.DomesticColdWater, "DCW"),
                    ("Domestic Hot Water", MEPSystemClassification.DomesticHotWater, "DHW"), ("Hydronic Supply", MEPSystemClassification.SupplyHydronic, "HWS"),
                    ("Hydronic Return", MEPSystemClassification.ReturnHydronic, "HWR"), ("Sanitary", MEPSystemClassification.Sanitary, "SAN") })
                    SystemType<PipingSystemType>(doc, name, c, abbr, BuiltInCategory.OST_PipingSystem);

                Named<DuctInsulationType>(doc, "Fiberglass", BuiltInCategory.OST_DuctInsulations);
                Named<DuctLiningType>(doc, "Acoustic Lining", BuiltInCategory.OST_DuctLinings);
                Named<PipeInsulationType>(doc, "Fiberglass", BuiltInCategory.OST_PipeInsulations);
                Named<WireType>(doc, "THWN", BuiltInCategory.OST_Wire);
                ElectricalSetting.GetElectricalSettings(doc);
                var v120 = Named<VoltageType>(doc, "120", BuiltInCategory.OST_ElectricalCircuit);
                v120.AddParam("Actual Voltage", StorageType.Double, UnitUtils.ConvertToInternalUnits(120, UnitTypeId.Volts), SpecTypeId.ElectricalPotential);
                var v208 = Named<VoltageType>(doc, "208", BuiltInCategory.OST_ElectricalCircuit);
                v208.AddParam("Actual Voltage", StorageType.Double, UnitUtils.ConvertToInternalUnits(208, UnitTypeId.Volts), SpecTypeId.ElectricalPotential);
                var dist = Named<DistributionSysType>(doc, "120/208 Wye", BuiltInCategory.OST_ElectricalCircuit);
                dist.AddParam("Phase", StorageType.Integer, 3);
                dist.AddParam("Number of Wires", StorageType.Integer, 4);
                dist.AddParam("Line to Ground Voltage", StorageType.ElementId, v120.Id);
                dist.AddParam("Line to Line Voltage", StorageType.ElementId, v208.Id);

                foreach (var (prefix, cat, domain) in new[] {
                    ("Duct", BuiltInCategory.OST_DuctFitting, Domain.DomainHvac),
                    ("Pipe", BuiltInCategory.OST_PipeFitting, Domain.DomainPiping),
                    ("Conduit", BuiltInCategory.OST_ConduitFitting, Domain.DomainCableTrayConduit),
                    ("Cable Tray", BuiltInCategory.OST_CableTrayFitting, Domain.DomainCableTrayConduit) })
                    foreach (var (kind, pt) in new[] { ("Elbow", PartType.Elbow), ("Tee", PartType.Tee), ("Cross", PartType.Cross),
                        ("Transition", PartType.Transition), ("Union", PartType.Union), ("Takeoff", PartType.TapAdjustable) })
                    {
                        if (pt == PartType.TapAdjustable && domain != Domain.DomainHvac) continue;
                        LoadableFamily(doc, prefix + " " + kind, "Standard", cat, pt);
                    }

                // Conduit and cable tray types name their fittings in type parameters.
                foreach (var (curveType, prefix) in new (MEPCurveType, string)[] {
                    (doc.AllElements.OfType<ConduitType>().First(), "Conduit"), (tray, "Cable Tray") })
                    foreach (var (bip, kind) in new[] {
                        (BuiltInParameter.RBS_CURVETYPE_DEFAULT_ELBOW_PARAM, "Elbow"), (BuiltInParameter.RBS_CURVETYPE_DEFAULT_BEND_PARAM, "Elbow"),
                        (BuiltInParameter.RBS_CURVETYPE_DEFAULT_HORIZONTAL_BEND_PARAM, "Elbow"), (BuiltInParameter.RBS_CURVETYPE_DEFAULT_TEE_PARAM, "Tee"),
                        (BuiltInParameter.RBS_CURVETYPE_DEFAULT_CROSS_PARAM, "Cross"), (BuiltInParameter.RBS_CURVETYPE_DEFAULT_TRANSITION_PARAM, "Transition"),
                        (BuiltInParameter.RBS_CURVETYPE_DEFAULT_UNION_PARAM, "Union") })
                    {
                        var symbol = doc.AllElements.OfType<FamilySymbol>().FirstOrDefault(x => x.FamilyName == prefix + " " + kind);
                        if (symbol != null) curveType.SetParam(bip, symbol.Id);
                    }

                var diffuser = LoadableFamily(doc, "Supply Diffuser", "600x600", BuiltInCategory.OST_DuctTerminal, PartType.Normal);
                diffuser.ConnectorDefs.Add(new FamilyConnectorDef { Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Round,
                    Facing = XYZ.BasisZ, Origin = new XYZ(0, 0, 0), Radius = 125 * Mm, Classification = MEPSystemClassification.SupplyAir, Direction = FlowDirectionType.In });
                var grille = LoadableFamily(doc, "Sidewall Grille", "400x200", BuiltInCategory.OST_DuctTerminal, PartType.Normal);
                grille.ConnectorDefs.Add(new FamilyConnectorDef { Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Rectangular,
                    Facing = XYZ.BasisY.Negate(), Origin = XYZ.Zero, Width = 400 * Mm, Height = 200 * Mm, Classification = MEPSystemClassification.SupplyAir, Direction = FlowDirectionType.In });
                var unit = LoadableFamily(doc, "Air Handling Unit", "Standard", BuiltInCategory.OST_MechanicalEquipment, PartType.Normal);
                unit.ConnectorDefs.Add(new FamilyConnectorDef { Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Rectangular,
                    Origin = new XYZ(1000 * Mm, 0, 500 * Mm), Facing = XYZ.BasisX, Width = 400 * Mm, Height = 300 * Mm, Classification = MEPSystemClassification.SupplyAir, Direction = FlowDirectionType.Out });
                unit.ConnectorDefs.Add(new FamilyConnectorDef { Domain = Domain.DomainHvac, Shape = ConnectorProfileType.Rectangular,
                    Origin = new XYZ(-1000 * Mm, 0, 500 * Mm), Facing = XYZ.BasisX.Negate(), Width = 400 * Mm, Height = 300 * Mm, Classification = MEPSystemClassification.ReturnAir, Direction = FlowDirectionType.In });
                var sink = LoadableFamily(doc, "Sink", "Standard", BuiltInCategory.OST_PlumbingFixtures, PartType.Normal);
                sink.ConnectorDefs.Add(new FamilyConnectorDef { Domain = Domain.DomainPiping, Shape = ConnectorProfileType.Round,
                    Origin = new XYZ(0, 0, 0), Facing = XYZ.BasisZ.Negate(), Radius = 15 * Mm, Classification = MEPSystemClassification.DomesticColdWater, Direction = FlowDirectionType.In });
                var fixture = LoadableFamily(doc, "Receptacle", "Duplex", BuiltInCategory.OST_ElectricalFixtures, PartType.Normal);
                fixture.ConnectorDefs.Add(Electrical(120, 1));
                var panel = LoadableFamily(doc, "Panelboard", "208V MLO", BuiltInCategory.OST_ElectricalEquipment, PartType.PanelBoard);
                panel.ConnectorDefs.Add(Electrical(208, 3));
                var damper = LoadableFamily(doc, "Volume Damper", "Standard", BuiltInCategory.OST_DuctAccessory, PartType.Normal);
                InlinePair(damper, Domain.DomainHvac, ConnectorProfileType.Rectangular, 400 * Mm, 300 * Mm, 0);
                var valve = LoadableFamily(doc, "Ball Valve", "Standard", BuiltInCategory.OST_PipeAccessory, PartType.Normal);
                InlinePair(valve, Domain.DomainPiping, ConnectorProfileType.Round, 0, 0, 25 * Mm);
            }
        }

        private static FamilyConnectorDef Electrical(double volts, int poles)
        {
            var d = new FamilyConnectorDef { Domain = Domain.DomainElectrical, Shape = ConnectorProfileType.Round, Facing = XYZ.BasisZ.Negate(),
                Classification = MEPSystemClassification.PowerCircuit, ElectricalSystemType = ElectricalSystemType.PowerCircuit };
            d.Params[BuiltInParameter.RBS_ELEC_VOLTAGE] = UnitUtils.ConvertToInternalUnits(volts, UnitTypeId.Volts);
            d.Params[BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES] = poles;
            return d;
        }

        private static void InlinePair(Family f, Domain domain, ConnectorProfileType shape, double w, double h, double r)
        {
            foreach (var sign in new[] { -1.0, 1.0 })
                f.ConnectorDefs.Add(new FamilyConnectorDef { Domain = domain, Shape = shape, Origin = new XYZ(sign * 150 * Mm, 0, 0),
                    Facing = new XYZ(sign, 0, 0), Width = w, Height = h, Radius = r });
        }

        private static T CurveType<T>(Document doc, string family, string name, ConnectorProfileType shape, BuiltInCategory cat,
            double diameter = 300 * Mm, double width = 400 * Mm, double height = 300 * Mm) where T : MEPCurveType, new()
        {
            var t = new T();
            doc.AddElement(t);
            t.SetCategory(cat);
            t.FamilyNameInternal = family;
            t.Name = name;
            t.Shape = shape;
            t.AddParam("Default Diameter", StorageType.Double, diameter, SpecTypeId.Length);
            t.AddParam("Default Width", StorageType.Double, width, SpecTypeId.Length);
            t.AddParam("Default Height", StorageType.Double, height, SpecTypeId.Length);
            return t;
        }

        private static void SystemType<T>(Document doc, string name, MEPSystemClassification c, string abbreviation, BuiltInCategory cat)
            where T : MEPSystemType, new()
        {
            var t = new T();
            doc.AddElement(t);
            t.SetCategory(cat);
            t.Name = name;
            t.SystemClassification = c;
            t.Abbreviation = abbreviation;
        }

        private static T Named<T>(Document doc, string name, BuiltInCategory cat) where T : Element, new()
        {
            var t = new T();
            doc.AddElement(t);
            t.SetCategory(cat);
            t.Name = name;
            return t;
        }

        private static Family LoadableFamily(Document doc, string family, string type, BuiltInCategory cat, PartType part)
        {
            var f = Named<Family>(doc, family, cat);
            f.PartTypeInternal = part;
            var s = Named<FamilySymbol>(doc, type, cat);
            s.FamilyIdInternal = f.Id;

            return f;
        }
    }
}
