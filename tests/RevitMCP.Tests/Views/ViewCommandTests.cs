/*
 * Each test builds its own project from the template and checks each reply, then reads the
 * document to see what the command changed. The constructor loads the command set's 2025 entries
 * into a registry that the executor dispatches through. A background loop keeps ticking the host
 * so that queued work runs. Requests carry no token and go to the dispatcher directly, not over a
 * socket as in BridgeFixture. Dispose stops the loop and removes the export folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.StandIn;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;
using Xunit;

namespace RevitMCP.Tests.Views
{
    /// <summary>
    /// The view, sheet, schedule, annotation and export commands, called with JSON-RPC lines
    /// through JsonRpcDispatch and CommandExecutor on a stand-in project while a thread plays Revit's idle loop.
    /// </summary>
    public class ViewCommandTests : IDisposable
    {
        readonly Document doc;
        readonly CommandExecutor executor;
        readonly Thread revit;
        /// <summary>
        /// Each test instance gets its own temporary folder for exports, which Dispose deletes with
        /// everything in it.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("views-").FullName;
        /// <summary>
        /// Volatile, so the loop thread sees the flag that Dispose sets instead of a stale cached
        /// read.
        /// </summary>
        volatile bool stop;

        public ViewCommandTests()
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            doc = app.NewProjectDocument(null);
            var ui = new UIApplication(app);
            Host.ActivateDocument(ui, doc);
            string commands = Path.Combine(AppContext.BaseDirectory, "Commands");
            string set = Path.Combine(commands, "RevitMCPCommandSet");
            // command.json is read from the output's Commands folder, and only entries whose DLL
            // exists in the set's 2025 folder are kept.
            var entries = PayloadRegistry.FromCommandJson("RevitMCPCommandSet", File.ReadAllText(Path.Combine(set, "command.json")), "2025",
                dll => File.Exists(Path.Combine(set, "2025", dll)), null, null);
            var logger = new Logger();
            var registry = new RevitCommandRegistry();
            // The map built from those entries replaces whatever the registry held before.
            registry.ReplaceAll(new CommandManager(registry, logger, new ConfigurationManager(logger), ui).BuildCommandMap(commands, entries));
            executor = new CommandExecutor(registry, logger);
            // Ticks the host, then waits up to 20 ms for a raise, until stop is set; as a
            // background thread it cannot keep the process alive.
            revit = new Thread(() => { while (!stop) { Host.Tick(ui); Host.WaitForRaise(20); } }) { IsBackground = true };
            revit.Start();
        }

        /// <summary>
        /// Setting stop before Join lets the loop end within one wait.
        /// </summary>
        public void Dispose() { stop = true; revit.Join(); Directory.Delete(folder, true); }

        JToken Call(string method, object parameters)
        {
            string line = new JObject { ["jsonrpc"] = "2.0", ["id"] = "1", ["method"] = method, ["params"] = JObject.FromObject(parameters) }.ToString();
            // The out value from Process is discarded; the reply is the returned text.
            var reply = JObject.Parse(JsonRpcDispatch.Process(line, executor, false, out _));
            return reply["result"] ?? reply["error"];
        }

        /// <summary>
        /// Without a filter, the first element of the type is taken; First throws when nothing
        /// matches, which fails the test.
        /// </summary>
        T First<T>(Func<T, bool> where = null) where T : Element => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().First(where ?? (_ => true));

        string Id(Element e) => e.Id.Value.ToString();

        ViewSheet NewSheet()
        {
            using (var t = new Transaction(doc, "sheet"))
            {
                t.Start();
                // The sheet uses the first title block type found in the document.
                var sheet = ViewSheet.Create(doc, First<FamilySymbol>(s => s.Category.BuiltInCategory == BuiltInCategory.OST_TitleBlocks).Id);
                t.Commit();
                return sheet;
            }
        }

        [Fact]
        public void ViewsOpenByNameOrSheetAndMissingOnesAreRefused()
        {
            var plan2 = First<ViewPlan>(v => v.Name == "Level 2" && v.ViewType == ViewType.FloorPlan);
            Assert.True((bool)Call("open_view", new { viewId = Id(plan2) })["ok"]);
            Assert.Equal(plan2.Id, doc.ActiveView.Id);
            // More than one view carries the name Level 2, so a name alone is refused rather than
            // resolved to one of them.
            Assert.Equal("view_ambiguous", (string)Call("open_view", new { viewName = "Level 2" })["refused"]);
            // Lower-case 'level 1' still matches, so set_active_view compares names without regard
            // to case.
            Assert.True((bool)Call("set_active_view", new { viewName = "level 1" })["success"]);
            Assert.Equal("Level 1", doc.ActiveView.Name);
            var sheet = NewSheet();
            Assert.Equal(sheet.Id.Value, (long)Call("open_view", new { sheetNumber = sheet.SheetNumber })["viewId"]);

            Assert.Equal("view_not_found", (string)Call("open_view", new { viewName = "Nowhere" })["refused"]);
            // A level number that no view has offers no view of another level.
            Assert.Empty(Call("open_view", new { viewName = "Level 3" })["candidates"] ?? new JArray());
            Assert.Equal("View 'Nowhere' not found.", (string)Call("set_active_view", new { viewName = "Nowhere" })["message"]);
            // The two commands report the missing sheet under different keys: error for open_view,
            // message for place_viewport.
            Assert.StartsWith("No sheet with number 'Z9'", (string)Call("open_view", new { sheetNumber = "Z9" })["error"]);
            Assert.StartsWith("No sheet with number 'Z9'", (string)Call("place_viewport", new { sheetNumber = "Z9", viewId = Id(First<ViewPlan>()), center = new { x = 1, y = 1 } })["message"]);
        }

        [Fact]
        public void ScheduleIsCreatedWithItsFieldsAndSortAndReturnsItsRows()
        {
            var made = Call("manage_schedule", new { action = "create", categoryName = "OST_Levels", name = "Levels", fields = new[] { "Elevation", "Mark" },
                sortGroupFields = new[] { new { field = "Elevation", descending = true } } });
            Assert.True((bool)made["ok"], made.ToString());
            Assert.Equal(new[] { "Elevation", "Mark" }, made["schedule"]["fieldsAdded"].ToObject<string[]>());
            Assert.Equal("Levels", First<ViewSchedule>().Name);
            var data = Call("manage_schedule", new { action = "get_data", scheduleName = "Levels" });
            // Descending elevation puts the 4000 mm level ahead of the 0 mm one.
            Assert.Equal(new[] { "4000 mm", "0 mm" }, data["rows"].Select(r => (string)r[0]));

            // Lengths sort as numbers, the grand total sums the totalled column; the schedule placed on a sheet has its box.
            using (var t = new Transaction(doc, "walls")) { t.Start(); foreach (var ft in new[] { 20.0, 15, 40 }) Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(ft, 0, 0)), First<Level>().Id, false); t.Commit(); }
            Assert.True((bool)Call("manage_schedule", new { action = "create", categoryName = "OST_Walls", name = "Walls", fields = new[] { "Type", "Length" },
                sortGroupFields = new[] { new { field = "Length", descending = true } }, showGrandTotal = true, totalFields = new[] { "Length" } })["ok"]);
            var walls = Call("manage_schedule", new { action = "get_data", scheduleName = "Walls" })["rows"];
            // In millimetres, 40 ft = 12192, 20 ft = 6096 and 15 ft = 4572, and the total row is
            // 75 ft = 22860; a descending text sort would give 6096, 4572, 12192 instead.
            Assert.Equal(new[] { "12192 mm", "6096 mm", "4572 mm", "22860 mm" }, walls.Select(r => (string)r[1]));
            // The first cell of the grand-total row counts the rows: three walls.
            Assert.Equal("Grand total: 3", (string)walls.Last()[0]);
            var sheet = NewSheet();
            var placed = Call("place_viewport", new { sheetNumber = sheet.SheetNumber, viewId = Id(First<ViewSchedule>(v => v.Name == "Walls")), center = new { x = 300, y = 200 } });
            Assert.Equal("schedule_instance", (string)placed["kind"]);
            var box = First<ScheduleSheetInstance>().get_BoundingBox(sheet);
            // The box centre in sheet feet, times 304.8 and rounded, must give back the 300, 200
            // mm centre asked for.
            Assert.Equal((300.0, 200.0), (Math.Round((box.Min.X + box.Max.X) / 2 * 304.8, 6), Math.Round((box.Min.Y + box.Max.Y) / 2 * 304.8, 6)));
            // airflow_balance: a walled space asking 500 CFM, one 100 L/s diffuser in it.
            var level = First<Level>(l => l.Name == "Level 1");
            Autodesk.Revit.DB.Mechanical.Space space;
            using (var t = new Transaction(doc, "space"))
            {
                t.Start();
                // A 30 by 20 ft rectangle of walls, with the space placed at its centre, (15, 10).
                var p = new[] { new XYZ(0, 0, 0), new XYZ(30, 0, 0), new XYZ(30, 20, 0), new XYZ(0, 20, 0) };
                for (int i = 0; i < 4; i++) Wall.Create(doc, Line.CreateBound(p[i], p[(i + 1) % 4]), level.Id, false);
                space = doc.Create.NewSpace(level, new UV(15, 10));
                space.get_Parameter(BuiltInParameter.ROOM_DESIGN_SUPPLY_AIRFLOW_PARAM).Set(UnitUtils.ConvertToInternalUnits(500, UnitTypeId.CubicFeetPerMinute));
                t.Commit();
            }
            // At (3000, 3000) mm the diffuser lies inside the 9144 by 6096 mm rectangle, and so
            // inside the space.
            Assert.True((bool)Call("create_air_terminal", new { familyTypeName = "Supply Diffuser: 600x600", levelName = "Level 1", xyzPoint = new { x = 3000, y = 3000, z = 2400 }, flowLps = 100, strict = false })["ok"]);
            var balance = Call("manage_schedule", new { action = "airflow_balance", name = "Airflow" });
            // 100 L/s is about 211.888 CFM, so the space reports the 500 CFM asked for against
            // 211.888 delivered.
            Assert.Equal((500.0, 211.888), (System.Math.Round((double)balance["balance"][0]["specifiedCfm"], 6), System.Math.Round((double)balance["balance"][0]["actualCfm"], 3)));
            Assert.Equal(4, (int)Call("manage_schedule", new { action = "get_data", scheduleName = "Airflow" })["columnCount"]);

            // panel_schedule: a circuit of two 180 VA receptacles on slot 1 loads phase A.
            string Place(string type, string category) => (string)Call("place_mep_equipment", new { familyTypeName = type, category, xyzPoint = new { x = 0, y = 0, z = 300 }, levelName = "Level 1", strict = true })["elementIds"][0];
            var panel = Place("Panelboard: 208V MLO", "electrical");
            var loads = new[] { Place("Receptacle: Duplex", "electrical_fixture"), Place("Receptacle: Duplex", "electrical_fixture") };
            using (var t = new Transaction(doc, "circuit"))
            {
                t.Start();
                // The two receptacles become one power circuit fed from the panel.
                Autodesk.Revit.DB.Electrical.ElectricalSystem.Create(doc, loads.Select(i => new ElementId(long.Parse(i))).ToList(), Autodesk.Revit.DB.Electrical.ElectricalSystemType.PowerCircuit)
                    .SelectPanel((FamilyInstance)doc.GetElement(new ElementId(long.Parse(panel))));
                t.Commit();
            }
            var phases = Call("manage_schedule", new { action = "panel_schedule", panelId = panel })["schedule"]["loads"];
            // The first phase entry carries both loads, 2 x 180 = 360 VA, and the other two stay
            // at 0 VA.
            Assert.Equal(new[] { "360 VA", "0 VA", "0 VA" }, phases.Select(l => (string)l["valueFormatted"]));
        }

        [Fact]
        public void CategoryOverrideIsReadBackByASecondCall()
        {
            string view = Id(First<ViewPlan>());
            // Sets red lines, halftone and line weight 5 for the Levels category in the first
            // plan.
            Assert.True((bool)Call("manage_view_graphics", new { action = "override_category", viewId = view, categoryNames = new[] { "OST_Levels" }, lineColor = "#FF0000", halftone = true, lineWeight = 5 })["ok"]);
            var read = Call("manage_view_graphics", new { action = "list_overrides", viewId = view, categoryNames = new[] { "OST_Levels" } })["categories"][0];
            Assert.Equal(("#FF0000", true, 5), ((string)read["projectionLineColor"], (bool)read["halftone"], (int)read["projectionLineWeight"]));

            // A plan takes the model's scope box, and its crop follows the box.
            var scope = new Element { BoxInternal = new BoundingBoxXYZ(new XYZ(0, 0, 0), new XYZ(30, 20, 40)) };
            scope.SetCategory(BuiltInCategory.OST_VolumeOfInterest);
            using (doc.Unchecked()) { doc.AddElement(scope); scope.Name = "Scope Box 1"; }
            var extents = Call("manage_view_graphics", new { action = "set_view_extents", viewId = view, scopeBoxName = "Scope Box 1" });
            Assert.Equal(Id(scope), (string)extents["readback"]["scope_box_id"]);
            // The crop box's maximum X and Y match the scope box's 30 and 20 ft.
            Assert.Equal((30.0, 20.0), (First<ViewPlan>().CropBox.Max.X, First<ViewPlan>().CropBox.Max.Y));
        }

        [Fact]
        public void ViewAndTextTableArePlacedOnASheet()
        {
            var sheet = NewSheet();
            var plan = First<ViewPlan>();
            // The dry run previews the centre in mm, as asked, and places nothing.
            var preview = Call("place_viewport", new { sheetNumber = sheet.SheetNumber, viewId = Id(plan), center = new { x = 400, y = 300 }, dryRun = true })["preview"]["center"];
            // The preview centre stays in millimetres, and the viewport count stays at zero.
            Assert.Equal((400.0, 300.0, 0), ((double)preview["x"], (double)preview["y"], new FilteredElementCollector(doc).OfClass(typeof(Viewport)).GetElementCount()));
            Assert.True((bool)Call("place_viewport", new { sheetNumber = sheet.SheetNumber, viewId = Id(plan), center = new { x = 400, y = 300 } })["success"]);
            var vp = First<Viewport>();
            // The viewport links the sheet and the plan, and its centre X in feet times 304.8
            // gives back 400 mm.
            Assert.Equal((sheet.Id, plan.Id, 400.0), (vp.SheetId, vp.ViewId, Math.Round(vp.GetBoxCenter().X * 304.8, 6)));
            // A view already on a sheet is refused by the dry run as by the real run.
            Assert.False((bool)Call("place_viewport", new { sheetNumber = NewSheet().SheetNumber, viewId = Id(plan), center = new { x = 400, y = 300 }, dryRun = true })["success"]);

            var table = Call("place_text_table", new { sheetNumber = sheet.SheetNumber, title = "Options", columns = new[] { "Option", "Cost" },
                rows = new[] { new[] { "A", "10" }, new[] { "B", "12" } }, currentOption = "A", assumptions = "Prices 2026" });
            Assert.True((bool)table["ok"], table.ToString());
            // The reply's viewId names the drafting view that holds the table.
            var drafting = (View)doc.GetElement(new ElementId((long)table["viewId"]));
            // The table is written as eight separate text notes in that view, and the view must be
            // placed on the sheet.
            Assert.Equal(8, new FilteredElementCollector(doc, drafting.Id).OfClass(typeof(TextNote)).Count());
            Assert.Contains(drafting.Id, sheet.GetAllPlacedViews());
        }

        [Fact]
        public void CapturesAndExportsWriteTheirFiles()
        {
            var shot = Call("capture_view_screenshot", new { });
            string png = (string)shot["message"];
            // The message holds the image path, and the file must begin with the four given bytes;
            // it is deleted after the check.
            Assert.True((bool)shot["success"] && File.ReadAllBytes(png).Take(4).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }), png);
            File.Delete(png);
            // Passing approve true lets the export go ahead; the IFC call below shows the refusal
            // without it.
            Assert.True((bool)Call("export_document", new { format = "pdf", folderPath = folder, fileName = "set", approve = true })["success"]);
            Assert.True(File.Exists(Path.Combine(folder, "set.pdf")));
            // The floor and ceiling plans of one name export to two files.
            var level1 = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Where(v => v.Name == "Level 1").Select(Id).ToArray();
            Assert.True((bool)Call("export_document", new { format = "dwg", folderPath = folder, fileName = "plans", viewIds = level1, approve = true })["success"]);
            // Both files share the fileName prefix followed by " - ".
            Assert.Equal(2, Directory.GetFiles(folder, "plans - *.dwg").Length);
            // An image of a set of views is named after its view, and that file is the one reported.
            Assert.True(File.Exists((string)Call("export_document", new { format = "image", folderPath = folder, fileName = "plan", viewIds = level1.Take(1), approve = true })["targetPath"]));
            Assert.Contains("approve:true", (string)Call("export_document", new { format = "ifc", folderPath = folder, fileName = "m" })["error"]);
            // The image is re-encoded with WPF, which this machine does not have (README).
            Assert.Contains("PresentationCore", Call("export_view_image", new { maxEdgePx = 500 }).ToString());
        }

        [Fact]
        public void AnnotationCommandsAddTheirElements()
        {
            var level = First<Level>();
            // Three points in millimetres form an open triangle with no repeated closing point.
            var loop = new[] { new { x = 0, y = 0, z = 0 }, new { x = 1000, y = 0, z = 0 }, new { x = 1000, y = 1000, z = 0 } };
            Assert.True((bool)Call("create_filled_region", new { boundary = loop })["success"]);
            Assert.True((bool)Call("create_masking_region", new { boundary = loop })["success"]);
            // Filled, then masking, in creation order, told apart by the IsMasking flag.
            Assert.Equal(new[] { false, true }, new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().Select(r => r.IsMasking));
            // A loop closed by repeating its first point is taken as the same loop.
            Assert.True((bool)Call("create_masking_region", new { boundary = loop.Append(loop[0]).ToArray() })["success"]);
            Assert.True((bool)Call("create_reference_plane", new { bubbleEnd = new { x = 0, y = 0, z = 0 }, freeEnd = new { x = 0, y = 5000, z = 0 } })["success"]);
            // FreeEnd Y in feet times 304.8 gives back the 5000 mm asked for.
            Assert.Equal(5000, Math.Round(First<ReferencePlane>().FreeEnd.Y * 304.8, 6));
            // Two points at one elevation give a plane standing vertical through them.
            Assert.True(First<ReferencePlane>().Normal.IsAlmostEqualTo(XYZ.BasisX), First<ReferencePlane>().Normal.ToString());
            // Listed before any scope box exists, so the count starts at zero.
            Assert.Equal(0, (int)Call("create_scope_box", new { action = "list" })["response"]["count"]);
            // A scope box 30 x 20 x 10 ft (made as Revit's UI would) is listed in mm.
            using (doc.Unchecked()) { var sb = doc.AddElement(new Element()); sb.SetCategory(BuiltInCategory.OST_VolumeOfInterest); sb.BoxInternal = new BoundingBoxXYZ { Max = new XYZ(30, 20, 10) }; }
            var listed = Call("create_scope_box", new { action = "list" })["response"]["scopeBoxes"].Single();
            // 30, 20 and 10 ft are 9144, 6096 and 3048 mm.
            Assert.Equal((9144.0, 6096.0, 3048.0), (Math.Round((double)listed["maxX_mm"], 6), Math.Round((double)listed["maxY_mm"], 6), Math.Round((double)listed["maxZ_mm"], 6)));
            Assert.True((bool)Call("create_spot_elevation", new { elementId = level.Id.Value, origin = new { x = 0, y = 0, z = 0 } })["success"]);
            // A keynote on the level comes out as an IndependentTag that tags the level.
            Assert.True((bool)Call("create_keynote", new { elementId = level.Id.Value, location = new { x = 0, y = 0, z = 0 } })["success"]);
            Assert.Contains(level.Id, First<IndependentTag>().GetTaggedLocalElementIds());
            Wall wall;
            using (var t = new Transaction(doc, "wall")) { t.Start(); wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(20, 0, 0)), level.Id, false); t.Commit(); }
            Assert.True((bool)Call("create_keynote", new { elementId = wall.Id.Value, location = new { x = 1000, y = 500, z = 0 } })["success"]);
            // Picks the tag whose tagged ids include the wall, because the level's tag also
            // exists.
            Assert.Contains(wall.Id, First<IndependentTag>(g => g.GetTaggedLocalElementIds().Contains(wall.Id)).GetTaggedLocalElementIds());
            // A note made at 90 degrees, centred: its box runs along Y, centred on its point.
            var note = Call("send_code_to_revit", new { code = "var o = new TextNoteOptions(document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) { Rotation = Math.PI / 2, "
                + "HorizontalAlignment = HorizontalTextAlignment.Center }; return TextNote.Create(document, document.ActiveView.Id, new XYZ(10, 10, 0), \"Room 101\", o).Id.Value;" });
            var noteBox = Call("get_element_details", new { elementIds = new[] { (long)note["result"] } })["elements"][0]["boundingBoxMm"];
            // The point (10, 10) ft is 3048 mm each way; the box's minimum x sits at 3048 and the
            // box spans 1300 mm in Y.
            Assert.Equal((3048.0, 1300.0), ((double)noteBox["min"]["x"], (double)noteBox["max"]["y"] - (double)noteBox["min"]["y"]));
            // The box's Y centre equals the point's Y, 3048 mm.
            Assert.Equal(3048.0, ((double)noteBox["min"]["y"] + (double)noteBox["max"]["y"]) / 2, 6);
            // The default type of the Detail Item family is named Standard.
            Assert.Equal("Standard", (string)Call("create_detail_component", new { familyName = "Detail Item", location = new { x = 0, y = 0, z = 0 } })["response"]["typeName"]);
            // Create returns the new revision's id, which Issue then marks as issued.
            long rev = (long)Call("manage_revisions", new { action = "Create", description = "Tender" })["response"]["revisionId"];
            Call("manage_revisions", new { action = "Issue", revisionId = rev });
            Assert.Equal(("Tender", true), (First<Revision>().Description, First<Revision>().Issued));
            // Id 1 is not a revision in this document, so Issue refuses it.
            Assert.Equal("Revision not found", (string)Call("manage_revisions", new { action = "Issue", revisionId = 1 })["message"]);
            // Delete takes revisions only: a wall's id leaves the wall in place.
            Assert.Equal("Revision not found", (string)Call("manage_revisions", new { action = "Delete", revisionId = wall.Id.Value })["message"]);
            // The wall is still there after the refused delete.
            Assert.NotNull(doc.GetElement(wall.Id));
        }
    }
}
