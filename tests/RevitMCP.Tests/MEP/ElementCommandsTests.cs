/*
 * Exercises the MEP commands that place, join, inspect or manage single elements by calling them
 * through the MepBridge base and then reading the resulting elements back from Doc. TwoDucts and
 * Place build shared starting geometry through build_duct_network and place_mep_equipment. Each
 * test then checks positions, lengths, sizes, connections or parameter values against numbers
 * derived from the millimetre inputs it sent. Several tests chain commands together, for example
 * placing equipment and then moving it, or cutting a duct that already has a tap.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMCP.Tests.MEP
{
    /// <summary>The MEP commands that place, join, inspect or manage single elements, on a stand-in project.</summary>
    [Collection(MepBridge.Collection)]
    public class ElementCommandsTests : MepBridge
    {
        /// <summary>
        /// Builds an anonymous object that serializes as a JSON point with x, y and z members, in
        /// millimetres.
        /// </summary>
        static object Pt(double x, double y, double z) => new { x, y, z };

        /// <summary>Two rectangular ducts meeting at (3000, y) mm, not joined.</summary>
        Duct[] TwoDucts(double y = 0) => Ok("build_duct_network", new
        {
            levelName = "Level 1", zOffsetMm = 2700, ductTypeName = "Rectangular Duct: Default", systemTypeName = "Supply Air", strict = true,
            network = new { segments = LSegments(y, new { shape = "rect", widthMm = 400, heightMm = 300 }) }
        })["byStage"]["ducts"].Select(Get<Duct>).ToArray();

        /// <summary>
        /// Sends strict = true with the point (x, 0, z); a null category is sent as a null member,
        /// and only the first returned element id is used.
        /// </summary>
        FamilyInstance Place(string type, string category, double x, double z, string level = "Level 1") =>
            Get<FamilyInstance>(Ok("place_mep_equipment", new { familyTypeName = type, category, xyzPoint = Pt(x, 0, z), levelName = level, strict = true })["elementIds"][0]);

        /// <summary>
        /// First throws if no level has the name; the elevation is converted back to millimetres
        /// for comparison.
        /// </summary>
        double LevelMm(string name) => new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == name).Elevation / Mm;

        [Fact]
        public void CreateAirTerminalPlacesTheTerminalWithItsFlow()
        {
            var r = Ok("create_air_terminal", new { familyTypeName = "Supply Diffuser: 600x600", levelName = "Level 1", xyzPoint = Pt(1000, 2000, 2400), flowLps = 120, strict = false });
            var t = Get<FamilyInstance>(r["elementIds"][0]);
            // On Level 1 the terminal stands at the requested point itself.
            Assert.True(((LocationPoint)t.Location).Point.IsAlmostEqualTo(new XYZ(1000, 2000, 2400) * Mm));
            // The flow parameter is stored in internal units and converted to litres per second
            // before comparing with the 120 sent.
            Assert.Equal(120, UnitUtils.ConvertFromInternalUnits(t.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).AsDouble(), UnitTypeId.LitersPerSecond), 6);
            // On a raised level the terminal stands its offset above that level.
            var up = Get<FamilyInstance>(Ok("create_air_terminal", new { familyTypeName = "Supply Diffuser: 600x600", levelName = "Level 2", xyzPoint = Pt(1000, 2000, 2400), flowLps = 120, strict = true })["elementIds"][0]);
            // The requested z is an offset above the chosen level: the terminal's Z equals Level
            // 2's elevation plus 2400 mm.
            Assert.Equal(LevelMm("Level 2") + 2400, ((LocationPoint)up.Location).Point.Z / Mm, 6);
        }

        [Fact]
        public void CreateCableTrayDrawsATrayOfTheSize()
        {
            var r = Ok("create_cable_tray", new { startPoint = Pt(0, 0, 3000), endPoint = Pt(4000, 0, 3000), widthMm = 300, heightMm = 100, trayTypeName = "Cable Tray with Fittings: Default", levelName = "Level 1", strict = true });
            var tray = Get<CableTray>(r["elementIds"][0]);
            // Width, height and the 4000 mm run from (0, 0) to (4000, 0) are rounded to 6 places
            // and compared as one tuple.
            Assert.Equal((300.0, 100.0, 4000.0), (System.Math.Round(tray.Width / Mm, 6), System.Math.Round(tray.Height / Mm, 6), System.Math.Round(((LocationCurve)tray.Location).Curve.Length / Mm, 6)));
        }

        [Fact]
        public void CreateDuctFittingJoinsTwoDucts()
        {
            var ducts = TwoDucts();
            // Duct ids are sent as strings.
            var r = Ok("create_duct_fitting", new { kind = "elbow", ductIds = ducts.Select(d => d.Id.Value.ToString()) });
            var elbow = Get<FamilyInstance>(r["fittingId"][0]);
            // Joined must list the first duct's id before the second's.
            Assert.Equal(new[] { ducts[0].Id.Value, ducts[1].Id.Value }, Joined(elbow));
            Assert.Equal(PartType.Elbow, ((MechanicalFitting)elbow.MEPModel).PartType);

            // A tap: its opening on the trunk is the branch's size.
            var tb = Ok("build_duct_network", new
            {
                levelName = "Level 1", zOffsetMm = 2700, ductTypeName = "Rectangular Duct: Default", systemTypeName = "Supply Air", strict = false,
                network = new { segments = new[] {
                    new { id = "T", fromXyMm = new[] { 0.0, 9000 }, toXyMm = new[] { 6000.0, 9000 }, shape = "rect", widthMm = 400, heightMm = 300 },
                    new { id = "Br", fromXyMm = new[] { 3000.0, 9000 }, toXyMm = new[] { 3000.0, 11000 }, shape = "rect", widthMm = 300, heightMm = 200 } } }
            })["byStage"]["ducts"].Select(Get<Duct>).ToArray();
            // The ids are sent as tb[1] then tb[0]; every connector of the tap must be 300 × 200,
            // the size of segment Br rather than the 400 × 300 trunk.
            var tap = Get<FamilyInstance>(Ok("create_duct_fitting", new { kind = "tap", ductIds = new[] { tb[1].Id.Value.ToString(), tb[0].Id.Value.ToString() } })["fittingId"][0]);
            Assert.All(tap.MEPModel.ConnectorManager.Connectors.Cast<Connector>(), c => Assert.Equal((300.0, 200.0), (System.Math.Round(c.Width / Mm, 6), System.Math.Round(c.Height / Mm, 6))));
        }

        [Fact]
        public void CreatePipeFittingJoinsTwoPipes()
        {
            var pipes = Ok("build_pipe_network", new
            {
                levelName = "Level 1", zOffsetMm = 2500, pipeTypeName = "Pipe Types: Default", systemTypeName = "Domestic Cold Water", strict = true,
                network = new { segments = LSegments(0, new { diameterMm = 50 }, true) }
            })["elementIds"].Select(Get<Pipe>).ToArray();
            // Pipe ids are sent as strings, in the order the network returned them.
            var r = Ok("create_pipe_fitting", new { kind = "elbow", pipeIds = pipes.Select(p => p.Id.Value.ToString()) });
            var elbow = Get<FamilyInstance>(r["elementIds"][0]);
            Assert.Equal(new[] { pipes[0].Id.Value, pipes[1].Id.Value }, Joined(elbow));
        }

        [Fact]
        public void CreateFlexDuctFollowsItsPoints()
        {
            // The flex duct runs from (0, 0) through (1000, 500) to (2000, 0), all at z = 2700 mm,
            // with a round 200 mm section.
            var r = Ok("create_flex_duct", new { points = new[] { Pt(0, 0, 2700), Pt(1000, 500, 2700), Pt(2000, 0, 2700) }, shape = "round", diameterMm = 200, flexDuctTypeName = "Flex - Round", systemTypeName = "Supply Air", levelName = "Level 1", strict = true });
            var flex = Get<FlexDuct>(r["elementIds"][0]);
            Assert.Equal(3, flex.Points.Count);
            Assert.Equal(200, flex.Diameter / Mm, 6);
            // Each leg is √(1000² + 500²) ≈ 1118.03 mm, so the expected length is about 2236.07
            // mm.
            Assert.Equal(2 * System.Math.Sqrt(1000 * 1000 + 500 * 500), flex.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble() / Mm, 6);
        }

        [Fact]
        public void PlaceMepEquipmentPlacesAUnitWithItsConnectors()
        {
            // A null category is sent, leaving the command to find the type by name alone.
            var unit = Place("Air Handling Unit: Standard", null, 10000, 0);
            var ends = unit.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Select(c => c.Origin).ToArray();
            // The connectors lie 1000 mm either side of x = 10000 and 500 mm above the placement
            // height of 0.
            Assert.True(ends[0].IsAlmostEqualTo(new XYZ(11000, 0, 500) * Mm));
            Assert.True(ends[1].IsAlmostEqualTo(new XYZ(9000, 0, 500) * Mm));
            // On Level 2 the unit and its connectors rise with the level; moving it updates its offset.
            var high = Place("Air Handling Unit: Standard", null, 10000, 500, "Level 2");
            double level2 = LevelMm("Level 2");
            // Placed at z = 500 on Level 2, connector 0 sits at Level 2's elevation plus 1000 mm:
            // 500 for the placement plus the connector's own 500 mm height.
            Assert.Equal(level2 + 1000, high.MEPModel.ConnectorManager.Lookup(0).Origin.Z / Mm, 6);
            // move_element takes its arguments wrapped in data; the move is 300 mm up.
            Ok("move_element", new { data = new { elementIds = new[] { high.Id.Value }, translation = Pt(0, 0, 300) } });
            // The free host offset follows the move: 500 + 300 = 800 mm.
            Assert.Equal(800, high.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM).AsDouble() / Mm, 6);
        }

        [Fact]
        public void InsertMepAccessoryCutsTheDuctAndJoinsTheDamper()
        {
            var ducts = TwoDucts();
            // The damper goes 1500 mm along the first duct.
            var r = Ok("insert_mep_accessory", new { domain = "duct", hostDuctId = ducts[0].Id.Value.ToString(), stationMm = 1500, familyTypeName = "Volume Damper: Standard", strict = true });
            var damper = Get<FamilyInstance>(r["accessoryId"]);
            Assert.Equal(2, Joined(damper).Length);
            // The cut splits ducts[0] into two pieces, which together with ducts[1] makes three
            // ducts.
            Assert.Equal(3, new FilteredElementCollector(Doc).OfClass(typeof(Duct)).GetElementCount());

            // A tap beyond the cut stays on the piece it sits on.
            var trunk = TwoDucts(5000)[0];
            // The branch leaves the trunk at x = 2500 mm, past the 1500 mm cut station.
            var branch = Build(() => Duct.Create(Doc, trunk.MEPSystem.GetTypeId(), trunk.GetTypeId(), trunk.LevelId, new XYZ(2500, 5000, 2700) * Mm, new XYZ(2500, 6500, 2700) * Mm));
            var tap = Get<FamilyInstance>(Ok("create_duct_fitting", new { kind = "tap", ductIds = new[] { branch.Id.Value.ToString(), trunk.Id.Value.ToString() } })["fittingId"][0]);
            var cut = Ok("insert_mep_accessory", new { domain = "duct", hostDuctId = trunk.Id.Value.ToString(), stationMm = 1500, familyTypeName = "Volume Damper: Standard", strict = true });
            // The tap at x = 2500 mm must end up on the second piece, hostPieces[1], whose id is
            // returned as a string.
            Assert.Contains(long.Parse((string)cut["hostPieces"][1]["id"]), Joined(tap));

            // A valve goes into a lone pipe: the pipe is in its system from the start, the valve's part type reads.
            var pipe = Get<Pipe>(Ok("build_pipe_network", new
            {
                levelName = "Level 1", zOffsetMm = 2500, pipeTypeName = "Pipe Types: Default", systemTypeName = "Domestic Cold Water", strict = true,
                network = new { segments = new[] { new { id = "P", fromXyMm = new[] { 0.0, 9000 }, toXyMm = new[] { 3000.0, 9000 }, diameterMm = 50, zStartMm = 0, zEndMm = 0 } } }
            })["elementIds"][0]);
            // The pipe runs 3000 mm from (0, 9000), so station 1500 mm is its midpoint.
            var valve = Get<FamilyInstance>(Ok("insert_mep_accessory", new { domain = "pipe", hostPipeId = pipe.Id.Value.ToString(), stationMm = 1500, familyTypeName = "Ball Valve: Standard", strict = true })["accessoryId"]);
            Assert.Equal(2, Joined(valve).Length);
            // A valve keeps PartType.Normal rather than being read as a fitting shape.
            Assert.Equal(PartType.Normal, ((MechanicalFitting)valve.MEPModel).PartType);
        }

        [Fact]
        public void InspectFamilyAndInspectMepSystemReadConnectorsAndTheNetwork()
        {
            var family = Ok("inspect_family", new { familyTypeName = "Air Handling Unit: Standard" });
            // The unit's connectors are listed Out then In.
            Assert.Equal(new[] { "Out", "In" }, family["connectors"].Select(c => (string)c["flowDirection"]));
            var ducts = TwoDucts();
            Ok("create_duct_fitting", new { kind = "elbow", ductIds = ducts.Select(d => d.Id.Value.ToString()) });
            var walk = Ok("inspect_mep_system", new { rootElementId = ducts[0].Id.Value.ToString() });
            // The walk from ducts[0] must reach ducts[1] through the elbow; the id is looked for
            // anywhere in the serialized result.
            Assert.Contains(ducts[1].Id.Value.ToString(), walk.ToString());
        }

        [Fact]
        public void ManageMepInsulationAddsInsulationOfTheThickness()
        {
            var duct = TwoDucts()[0];
            Ok("manage_mep_insulation", new { action = "add", elementIds = new[] { duct.Id.Value.ToString() }, kind = "insulation", thicknessMm = 25, typeName = "Fiberglass" });
            // Single throws unless the duct has exactly one insulation.
            var ins = Doc.GetElement(InsulationLiningBase.GetInsulationIds(Doc, duct.Id).Single()) as InsulationLiningBase;
            Assert.Equal(25, ins.Thickness / Mm, 6);
            // Added again without replace: the host is skipped, not an error, and keeps its insulation.
            var again = Ok("manage_mep_insulation", new { action = "add", elementIds = new[] { duct.Id.Value.ToString() }, kind = "insulation", thicknessMm = 40, typeName = "Fiberglass" });
            // The second add, at 40 mm, creates nothing and counts the duct as skipped.
            Assert.Equal((0, 1), ((int)again["created"], (int)again["skippedExisting"]));
            // The original 25 mm insulation is the same element, not replaced.
            Assert.Equal(ins.Id, InsulationLiningBase.GetInsulationIds(Doc, duct.Id).Single());
        }

        [Fact]
        public void ManageCircuitAddsALoadAndAssignsThePanel()
        {
            // The panel is placed at a height of 1200 mm and the receptacles at 300 mm, 2000 mm
            // apart along x.
            var panel = Place("Panelboard: 208V MLO", "electrical", 12000, 1200);
            var a = Place("Receptacle: Duplex", "electrical_fixture", 14000, 300);
            var b = Place("Receptacle: Duplex", "electrical_fixture", 16000, 300);
            var other = Place("Receptacle: Duplex", "electrical_fixture", 18000, 300);
            // The circuit starts with receptacle a only.
            var circuit = Build(() => ElectricalSystem.Create(Doc, new[] { a.Id }, ElectricalSystemType.PowerCircuit));
            // Wires from the panel to a load of this circuit and to one on no circuit.
            var view = new FilteredElementCollector(Doc).OfClass(typeof(ViewPlan)).First().Id;
            var wireType = new FilteredElementCollector(Doc).OfClass(typeof(WireType)).First().Id;
            // ToList forces the deferred Select to create both wires inside Build; without it no
            // wire would be made there.
            Build(() => new[] { a, other }.Select(f => Wire.Create(Doc, wireType, view, WiringType.Chamfer, null,
                f.MEPModel.ConnectorManager.Lookup(0), panel.MEPModel.ConnectorManager.Lookup(0))).ToList());
            Ok("manage_circuit", new { action = "add", circuitId = circuit.Id.Value.ToString(), elementIds = new[] { b.Id.Value.ToString() } });
            var assigned = Ok("manage_circuit", new { action = "assign_panel", circuitId = circuit.Id.Value.ToString(), panelId = panel.Id.Value.ToString() });
            // element_count counts a and b; other, though wired to the panel, is not on the
            // circuit.
            Assert.Equal(2, (int)assigned["details"]["element_count"]);
            // Members are ordered by id value before comparing, so their stored order does not
            // matter.
            Assert.Equal(new[] { a.Id, b.Id }, circuit.Elements.Cast<Element>().Select(e => e.Id).OrderBy(i => i.Value));
            Assert.Equal(panel.Id, circuit.BaseEquipment.Id);
            // Its load is its receptacles' (180 VA each at their 120 V, not the panel's 208 V); without wire data no voltage drop or wire size is given.
            var read = Ok("inspect_mep_system", new { rootElementId = circuit.Id.Value.ToString() })["electrical"];
            // Two receptacles at 180 VA give 360 VA, and 360 VA / 120 V = 3 A.
            Assert.Equal((360.0, 120.0, 3.0), (System.Math.Round((double)read["apparentLoadVA"], 6), System.Math.Round((double)read["voltageV"], 6), System.Math.Round((double)read["apparentCurrentA"], 6)));
            // Both values must be JSON null rather than missing or zero.
            Assert.Equal((JTokenType.Null, JTokenType.Null), (read["voltageDropV"].Type, read["wireSize"].Type));
        }

        [Fact]
        public void CreateWireJoinsAFixtureToThePanelInAPlanView()
        {
            var panel = Place("Panelboard: 208V MLO", "electrical", 12000, 1200);
            var fixture = Place("Receptacle: Duplex", "electrical_fixture", 14000, 300);
            var level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "Level 1");
            // An existing floor-plan view type is reused if there is one; otherwise one named
            // "Floor Plan" is built.
            var vft = new FilteredElementCollector(Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan)
                ?? Build(() => { var t = new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan }; t.Name = "Floor Plan"; return Doc.AddElement(t); });
            var plan = Build(() => ViewPlan.Create(Doc, vft.Id, level.Id));
            // One vertex at (14000, 3000) mm lies between the fixture and the panel.
            var r = Ok("create_wire", new { viewId = plan.Id.Value.ToString(), wireTypeName = "THWN", wiringType = "Chamfer", vertexPointsMm = new[] { new[] { 14000.0, 3000 } },
                start = new { elementId = fixture.Id.Value.ToString(), connectorIndex = 0 }, end = new { elementId = panel.Id.Value.ToString(), connectorIndex = 0 } });
            // This command's answer uses the key ElementIds, with a capital E.
            var wire = Get<Wire>(r["ElementIds"][0]);
            // Joined lists the panel's id before the fixture's.
            Assert.Equal(new[] { panel.Id.Value, fixture.Id.Value }, Joined(wire));
            // Its length runs through the vertex (on the level): (14000, 0, 300) - (14000, 3000, 0) - (12000, 0, 1200).
            Assert.Equal(System.Math.Sqrt(3000 * 3000 + 300 * 300) + 3800, wire.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble() / Mm, 6);
        }

        [Fact]
        public void ManageZoneGroupsSpacesIntoAZone()
        {
            var level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "Level 1");
            // The UV points are passed without millimetre scaling.
            var spaces = Build(() => new[] { Doc.Create.NewSpace(level, new UV(0, 0)), Doc.Create.NewSpace(level, new UV(20, 0)) });
            var r = Ok("manage_zone", new { action = "create", name = "Zone A", levelId = level.Id.Value.ToString(), spaceIds = spaces.Select(s => s.Id.Value.ToString()) });
            var zone = Get<Zone>(r["id"]);
            Assert.Equal("Zone A", zone.Name);
            // The zone's spaces must come back in the order their ids were sent.
            Assert.Equal(spaces.Select(s => s.Id), zone.Spaces.Cast<Space>().Select(s => s.Id));
            // add_spaces without spaceIds is refused, and the refusal is read from the answer's
            // error field.
            Assert.Contains("spaceIds is required", (string)Call("manage_zone", new { action = "add_spaces", zoneId = zone.Id.Value.ToString() })["error"]);
        }

        [Fact]
        public void GetElectricalSettingsListsVoltagesAndDistributionSystems()
        {
            var r = Ok("get_electrical_settings", new { });
            // The serialized settings must name the 120/208 Wye distribution system and a 208
            // voltage.
            Assert.Contains("120/208 Wye", r.ToString());
            Assert.Contains("208", r.ToString());
        }
    }
}
