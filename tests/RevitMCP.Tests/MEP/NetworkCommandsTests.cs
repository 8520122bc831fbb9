/*
 * Runs the build_*_network commands and build_from_mep_ir through the JSON-RPC path that MepBridge
 * sets up, then checks the model they leave behind. Each check reads the element ids from the
 * reply and loads them from Doc. It then compares sizes, fitting kinds and connector joins, and
 * the flows converted back to litres per second. Every test gets its own new project from the
 * MepBridge constructor, so document-wide collectors see only what that test built. Some tests
 * save the document to a temporary path, reopen it with Document.Open and check that the joins are
 * still there.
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
    /// <summary>The build_*_network commands and build_from_mep_ir, through the command set on a stand-in project.</summary>
    [Collection(MepBridge.Collection)]
    public class NetworkCommandsTests : MepBridge
    {
        /// <summary>
        /// Request for an L-shaped run: segment A from (0, 0) to (3000, 0), then segment B up to
        /// (3000, 2000). An elbow sits at the corner, and a grille at B's far end takes 150 L/s.
        /// The size object is merged into both segments, so a test can drop a key. The system type
        /// and level can be swapped to test refusals and Level 2.
        /// </summary>
        static object DuctNet(object size, string systemType = "Supply Air", string level = "Level 1") => new
        {
            levelName = level, zOffsetMm = 2700, ductTypeName = "Rectangular Duct: Default", systemTypeName = systemType, strict = true,
            network = new
            {
                segments = LSegments(0, size), fittings = new[] { Elbow(3000, 0) },
                terminals = new[] { new { atXyMm = new[] { 3000.0, 2000 }, familyTypeName = "Sidewall Grille: 400x200", connectToSegmentId = "B", flowLps = 150 } }
            }
        };

        [Fact]
        public void BuildDuctNetworkJoinsTwoDuctsByAnElbowAndEndsInATerminal()
        {
            // Ok fails the test unless the reply's ok or success flag is true. byStage holds the
            // created ids under one list per kind of element.
            var r = Ok("build_duct_network", DuctNet(new { shape = "rect", widthMm = 400, heightMm = 300 }));
            var ducts = r["byStage"]["ducts"].Select(Get<Duct>).ToArray();
            var elbow = Get<FamilyInstance>(r["byStage"]["fittings"][0]);
            var grille = Get<FamilyInstance>(r["byStage"]["terminals"][0]);
            // Width and Height are in feet. Dividing by Mm (1/304.8 ft) gives millimetres, and
            // rounding to 6 places absorbs float error, e.g. 1.312335... ft becomes 400.0.
            Assert.All(ducts, d => Assert.Equal((400.0, 300.0), (System.Math.Round(d.Width / Mm, 6), System.Math.Round(d.Height / Mm, 6))));
            Assert.Equal(PartType.Elbow, ((MechanicalFitting)elbow.MEPModel).PartType);
            // Duct A touches only the elbow, so its start end is left unconnected.
            Assert.Equal(new[] { elbow.Id.Value }, Joined(ducts[0]));
            // Joined returns ids in ascending order, so this expects the elbow to be created
            // before the grille.
            Assert.Equal(new[] { elbow.Id.Value, grille.Id.Value }, Joined(ducts[1]));
            // The flow parameter is stored in internal units and converted to L/s here, so the 150
            // from the request should come back to within 6 decimals.
            Assert.Equal(150, UnitUtils.ConvertFromInternalUnits(grille.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).AsDouble(), UnitTypeId.LitersPerSecond), 6);
            // Both ducts carry the grille's air, and so do their connectors.
            Assert.All(ducts, d => Assert.Equal(150, UnitUtils.ConvertFromInternalUnits(d.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).AsDouble(), UnitTypeId.LitersPerSecond), 6));
            // Lookup(1) is one of duct A's own connectors. It carries the same 150 L/s as the duct
            // parameter, even though no terminal is attached to A.
            Assert.Equal(150, UnitUtils.ConvertFromInternalUnits(ducts[0].ConnectorManager.Lookup(1).Flow, UnitTypeId.LitersPerSecond), 6);
            // The system is named after its system type with a counter, so the first Supply Air
            // system is "Supply Air 1".
            Assert.Equal("Supply Air 1", ducts[1].MEPSystem.Name);
            // Each fidelity row reports whether a requested item matched what was built. The row
            // itself is printed when one fails.
            Assert.All(r["fidelity"], row => Assert.True((bool)row["ok"], row.ToString()));
            // Saved and opened again, the joins hold.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mep-" + System.Guid.NewGuid() + ".json");
            // The document is saved under a fresh GUID name, so runs never collide, and the file
            // is deleted after the check.
            Doc.SaveAs(path);
            // Joined on the reopened copy of duct B must list the same elbow and grille ids, so
            // element ids and connector links survive the round trip.
            Assert.Equal(Joined(ducts[1]), Joined(Document.Open(path).GetElement(ducts[1].Id)));
            System.IO.File.Delete(path);

            // Refused with the handler's own words, and nothing is added.
            var noWidth = Call("build_duct_network", DuctNet(new { shape = "rect", heightMm = 300 }));
            // widthMm is left out while shape is "rect". The error names both the handler's field
            // and its wire key.
            Assert.Contains("width_mm (wire: widthMm) is required when shape is \"rect\"", (string)noWidth["error"]);
            var badSystem = Call("build_duct_network", DuctNet(new { shape = "rect", widthMm = 400, heightMm = 300 }, "Chilled Beam Air"));
            // An unknown system type name is refused, and the message starts by naming the missing
            // MechanicalSystemType.
            Assert.StartsWith("No MechanicalSystemType named 'Chilled Beam Air'.", (string)badSystem["error"]);
            // Still two ducts, the ones from the first call, so neither refused call left a
            // partial network behind.
            Assert.Equal(2, new FilteredElementCollector(Doc).OfClass(typeof(Duct)).GetElementCount());

            // On Level 2 the grille stands at the network's height above that level.
            var up = Get<FamilyInstance>(Ok("build_duct_network", DuctNet(new { shape = "rect", widthMm = 400, heightMm = 300 }, level: "Level 2"))["byStage"]["terminals"][0]);
            var level2 = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == "Level 2");
            Assert.Equal(level2.Elevation / Mm + 2700, ((LocationPoint)up.Location).Point.Z / Mm, 6);
        }

        [Fact]
        public void BuildDuctNetworkJoinsATerminalOnTheDuctsSideWithNoFitting()
        {
            // One straight 6 m duct with a diffuser at its midpoint, (3000, 0). onDuct asks for
            // the terminal to join the duct's side at (3000, 0, 2700) mm instead of through a
            // takeoff fitting. The terminal's own zOffsetMm of 2400 differs from the join height.
            var r = Ok("build_duct_network", new
            {
                levelName = "Level 1", zOffsetMm = 2700, ductTypeName = "Rectangular Duct: Default", systemTypeName = "Supply Air", strict = true,
                network = new
                {
                    segments = new[] { new { id = "A", fromXyMm = new[] { 0.0, 0 }, toXyMm = new[] { 6000.0, 0 }, shape = "rect", widthMm = 400, heightMm = 300 } },
                    terminals = new[] { new { atXyMm = new[] { 3000.0, 0 }, familyTypeName = "Supply Diffuser: 600x600", connectToSegmentId = "A", flowLps = 100,
                        zOffsetMm = 2400, onDuct = true, onDuctAtMm = new[] { 3000.0, 0, 2700 } } }
                }
            });
            var duct = Get<Duct>(r["byStage"]["ducts"][0]);
            var terminal = Get<FamilyInstance>(r["byStage"]["terminals"][0]);
            // The warning list must include the R193 note that the terminal was joined on segment
            // A's duct.
            Assert.Contains(r["warnings"], w => ((string)w).Contains("R193: joined on segment 'A''s duct"));
            // No takeoff fitting was made for the side join.
            Assert.Empty(r["byStage"]["takeoffs"]);
            // The duct's own connector at the join point holds the terminal; its ends stay free and it carries the terminal's air.
            var side = duct.ConnectorManager.Connectors.Cast<Connector>().Single(c => c.IsConnected);
            // The join point in mm is multiplied by Mm to compare it in feet with the connector
            // origin.
            Assert.True(side.Origin.IsAlmostEqualTo(new XYZ(3000, 0, 2700) * Mm));
            Assert.Equal(new[] { terminal.Id.Value }, Joined(duct));
            Assert.Equal(100, UnitUtils.ConvertFromInternalUnits(duct.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM).AsDouble(), UnitTypeId.LitersPerSecond), 6);
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mep-" + System.Guid.NewGuid() + ".json");
            Doc.SaveAs(path);
            // The check runs from the terminal's side after reopening: its only neighbour is the
            // duct.
            Assert.Equal(new[] { duct.Id.Value }, Joined(Document.Open(path).GetElement(terminal.Id)));
            System.IO.File.Delete(path);
        }

        [Fact]
        public void BuildPipeNetworkJoinsPipesByAnElbow()
        {
            // perEndZ adds zStartMm and zEndMm of 0 to both pipe segments. The pair is joined by
            // an elbow at the corner.
            var r = Ok("build_pipe_network", new
            {
                levelName = "Level 1", zOffsetMm = 2500, pipeTypeName = "Pipe Types: Default", systemTypeName = "Domestic Cold Water", strict = true,
                network = new { segments = LSegments(0, new { diameterMm = 50 }, true), fittings = new[] { Elbow(3000, 0) } }
            });
            // This collector sees the whole document. Because each test starts a new project, it
            // finds just the two pipes built here.
            var pipes = new FilteredElementCollector(Doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToArray();
            Assert.Equal(2, pipes.Length);
            Assert.All(pipes, p => Assert.Equal(50, p.Diameter / Mm, 6));
            // The inner diameter follows the 50 mm size (a 1 mm + 4 % wall), not the type's default.
            Assert.All(pipes, p => Assert.Equal(44, p.get_Parameter(BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM).AsDouble() / Mm, 6));
            // get_element_details gives each end's radius: half the 50 mm size.
            Assert.All(Call("get_element_details", new { elementIds = new[] { pipes[0].Id.Value.ToString() } })["elements"][0]["connectors"], c => Assert.Equal(25, (double)c["radiusMm"], 3));
            // The two pipes share exactly one neighbour, the elbow between them.
            Assert.Single(Joined(pipes[0]).Intersect(Joined(pipes[1])));
        }

        [Fact]
        public void BuildConduitAndCableTrayNetworksJoinByTheirTypesBends()
        {
            // The conduit run sits at y = 0 and the tray run at y = 5000, with the tray's elbow
            // moved to (3000, 5000), so the two networks do not meet.
            Ok("build_conduit_network", new
            {
                levelName = "Level 1", zOffsetMm = 3000, conduitTypeName = "Conduit with Fittings: Default", strict = true,
                network = new { segments = LSegments(0, new { diameterMm = 25 }, true), fittings = new[] { Elbow(3000, 0) } }
            });
            Ok("build_cable_tray_network", new
            {
                levelName = "Level 1", zOffsetMm = 3200, trayTypeName = "Cable Tray with Fittings: Default", strict = true,
                network = new { segments = LSegments(5000, new { widthMm = 300, heightMm = 100 }, true), fittings = new[] { Elbow(3000, 5000) } }
            });
            var conduits = new FilteredElementCollector(Doc).OfClass(typeof(Conduit)).ToElements();
            var trays = new FilteredElementCollector(Doc).OfClass(typeof(CableTray)).Cast<CableTray>().ToArray();
            // Each pair of runs shares exactly one element, the bend that its type supplied.
            Assert.Single(Joined(conduits[0]).Intersect(Joined(conduits[1])));
            Assert.Single(Joined(trays[0]).Intersect(Joined(trays[1])));
            // The tray width comes from the widthMm of 300 in the size keys.
            Assert.Equal(300, trays[0].Width / Mm, 6);
        }

        [Fact]
        public void BuildCableTrayNetworkJoinsARiserAtItsTop()
        {
            // R is a vertical riser at the origin, with the same start and end XY, climbing from z
            // 0 to 3000 mm. C runs flat at 3000 mm. The elbow at (0, 0) joins them.
            Ok("build_cable_tray_network", new
            {
                levelName = "Level 1", zOffsetMm = 0, trayTypeName = "Cable Tray with Fittings: Default", strict = true,
                network = new
                {
                    segments = new[]
                    {
                        new { id = "R", fromXyMm = new[] { 0.0, 0 }, toXyMm = new[] { 0.0, 0 }, zStartMm = 0.0, zEndMm = 3000.0, widthMm = 300, heightMm = 100 },
                        new { id = "C", fromXyMm = new[] { 0.0, 0 }, toXyMm = new[] { 4000.0, 0 }, zStartMm = 3000.0, zEndMm = 3000.0, widthMm = 300, heightMm = 100 }
                    },
                    fittings = new[] { new { atXyMm = new[] { 0.0, 0 }, kind = "elbow", segmentIds = new[] { "R", "C" } } }
                }
            });
            var trays = new FilteredElementCollector(Doc).OfClass(typeof(CableTray)).Cast<CableTray>().ToArray();
            Assert.Single(Joined(trays[0]).Intersect(Joined(trays[1])));
            // The elbow takes the riser's top end, where the run starts.
            var joined = trays[0].ConnectorManager.Connectors.Cast<Connector>().Single(c => c.IsConnected);
            // The joined connector sits at z 3000 mm, the riser's top, not at its base at 0.
            Assert.Equal(3000, joined.Origin.Z / Mm, 6);
        }

        [Fact]
        public void BuildFromMepIrRunsItsStepsAsOneRun()
        {
            // The steps run in order. Step 1 creates Level 3, which lets steps 2 and 3 find it by
            // name in the same run.
            var r = Ok("build_from_mep_ir", new
            {
                steps = new object[]
                {
                    new { step = 1, tool = "create_level", irRefs = new[] { "L3" }, @params = new { data = new[] { new { name = "Level 3", elevation = 8000 } } } },
                    new { step = 2, tool = "place_mep_equipment", irRefs = new[] { "E1" }, @params = new { familyTypeName = "Air Handling Unit: Standard", xyzPoint = new { x = 0, y = 3000, z = 0 }, levelName = "Level 3", strict = true } },
                    new { step = 3, tool = "build_duct_network", irRefs = new[] { "N1" }, @params = new
                    {
                        levelName = "Level 3", zOffsetMm = 2700, ductTypeName = "Round Duct: Default", systemTypeName = "Supply Air", strict = true,
                        network = new { segments = new[] { new { id = "S1", fromXyMm = new[] { 0.0, 0 }, toXyMm = new[] { 4000.0, 0 }, shape = "round", diameterMm = 250 } } }
                    } }
                }
            });
            var level = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == "Level 3");
            // Level 3 is placed at the requested elevation of 8000 mm.
            Assert.Equal(8000, level.Elevation / Mm, 6);
            var duct = new FilteredElementCollector(Doc).OfClass(typeof(Duct)).Cast<Duct>().Single();
            // The duct is built on the level created by step 1.
            Assert.Equal(level.Id, duct.LevelId);
            Assert.Equal(250, duct.Diameter / Mm, 6);
            // committedIds lists the created ids as strings, so the duct's id is converted before
            // the search.
            Assert.Contains(duct.Id.Value.ToString(), r["committedIds"].Values<string>());
            // The unit stands on Level 3, not below it.
            var unit = new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
            // Its Z equals Level 3's elevation of 8000 mm, so xyzPoint z = 0 is read relative to
            // that level.
            Assert.Equal(8000, ((LocationPoint)unit.Location).Point.Z / Mm, 6);
        }
    }
}
