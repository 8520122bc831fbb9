/*
 * Builds a small room and its surroundings with helper methods, then runs the creation and
 * room-analysis commands against them. Every reply is checked against the model itself: hosts,
 * parameters, areas, counts and facing directions. Walls come from Wall, and rooms and doors from
 * Build transactions. Later checks reuse the room, the south wall and the window made earlier, so
 * the steps depend on their order.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMCP.Tests.Services
{
    public class CreationTests : ServicesBridge
    {
        [Fact]
        public void WindowsStairsCurtainWallsAndRoomAnalysesUseTheModel()
        {
            // A 6 x 4 m room closed by four walls drawn clockwise (exterior outside); a window in the south wall.
            var south = Wall(6000, 0, 0, 0);
            Wall(0, 0, 0, 4000); Wall(0, 4000, 6000, 4000); Wall(6000, 4000, 6000, 0);
            var room = Build(() => { var r = new Room(); r.SetCategory(BuiltInCategory.OST_Rooms); r.LevelId = Level("Level 1").Id; r.Location = new LocationPoint(new XYZ(3000 * Mm, 2000 * Mm, 0)); r.Name = "Office"; return Doc.AddElement(r); });
            // The room's area is measured inside the walls, 5.8 by 3.8 m, which is 0.1 m in from
            // each centreline. It is compared in square feet by dividing by 0.3048².
            Assert.Equal(5.8 * 3.8 / (0.3048 * 0.3048), room.Area, 3);

            // The point lies 30 mm from the south wall's line at y = 0, so the window should be
            // hosted by that wall.
            var windows = Ok("create_window", new { data = new[] { new { locationPoint = new { x = 3000, y = 30, z = 0 }, sillHeight = 900 } } })["response"];
            var window = (FamilyInstance)Doc.GetElement(new ElementId((long)windows[0]));
            Assert.Equal(south.Id, window.Host.Id);
            Assert.Equal(900 * Mm, window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble(), 6);
            Assert.Equal(room.Id, (window.FromRoom ?? window.ToRoom).Id);
            // The room's centre, (3000, 2000), is far from every wall, so no host is found and the
            // reply says so.
            Assert.Contains("no wall passes", Call("create_window", new { data = new[] { new { locationPoint = new { x = 3000, y = 2000, z = 0 } } } })["message"].ToString());

            var stairs = Ok("create_stairs", new { data = new[] { new { startPoint = new { x = 8000, y = 0, z = 0 }, endPoint = new { x = 8000, y = 5000, z = 0 }, width = 1200 } } })["response"];
            var s = (Stairs)Doc.GetElement(new ElementId((long)stairs[0]));
            // A straight 5 m line gives stairs with a height of 4000 mm and a single run.
            Assert.Equal((4000 * Mm, 1), (s.Height, s.GetStairsRuns().Count));
            // Start and end are the same point, so the call reports success false.
            Assert.False((bool)Call("create_stairs", new { data = new[] { new { startPoint = new { x = 0, y = 0, z = 0 }, endPoint = new { x = 0, y = 0, z = 0 } } } })["success"]);

            var curtain = Ok("create_curtain_wall", new { p0 = new { x = 0, y = 9000, z = 0 }, p1 = new { x = 5000, y = 9000, z = 0 }, levelId = Id(Level("Level 1")), height = 3500 });
            Assert.Equal(WallKind.Curtain, ((Wall)Doc.GetElement(new ElementId((long)curtain["response"]))).WallType.Kind);

            var scheme = new FilteredElementCollector(Doc).OfClass(typeof(AreaScheme)).FirstElementId();
            var plan = Build(() => ViewPlan.CreateAreaPlan(Doc, scheme, Level("Level 1").Id));
            var area = (Area)Doc.GetElement(new ElementId((long)Ok("create_area", new { viewId = Id(plan), point = new { x = 3000, y = 2000 } })["response"]));
            // An area placed at the room's centre, inside the same walls, has the room's area.
            Assert.Equal(room.Area, area.Area, 6);
            Assert.Contains("Walls", Ok("create_quantity_takeoff", new { categoryId = (long)BuiltInCategory.OST_Walls, scheduleName = "Wall takeoff" }).ToString());

            var daylight = Ok("calculate_daylighting", new { roomIds = new[] { Id(room) } })["response"]["rooms"][0];
            Assert.Equal(1, (int)daylight["windowCount"]);
            var layout = Ok("analyze_layout_design", new { roomIds = new[] { Id(room) } })["response"]["rooms"][0];
            // Adding one to doorCount and expecting 1 means the room has no furniture and no doors
            // yet.
            Assert.Equal((0, 1), ((int)layout["furnitureCount"], (int)layout["doorCount"] + 1));
            var solar = Ok("analyze_solar_exposure", new { elementIds = new[] { Id(south), Id(window) } })["response"]["elements"];
            // Both the south wall and its window face "S".
            Assert.All(solar, e => Assert.Equal("S", (string)e["facing"]));
            // 999999 is not a placed room, so the reply says none was found.
            Assert.Contains("No placed room", Call("analyze_layout_design", new { roomIds = new[] { 999999 } })["message"].ToString());
            // Each of these three room commands must mention the room's id in its response.
            foreach (var method in new[] { "check_building_code_compliance", "optimize_room_layout", "validate_spatial_relationships" })
                Assert.Contains(Id(room).ToString(), Ok(method, new { roomIds = new[] { Id(room) } })["response"].ToString());
            // A 700 mm door is below the egress width, the 915 mm one is not.
            var (narrow, wide) = Build(() =>
            {
                var s = Symbol(BuiltInCategory.OST_Doors);
                // A copy of the first door type is made with a width of 700 mm. Both types are
                // activated before they are placed.
                var n = (FamilySymbol)s.Duplicate("0700 x 2134mm");
                n.LookupParameter("Width").Set(700 * Mm);
                n.Activate(); s.Activate();
                // The narrow door goes in at x = 1500 and the original at x = 4500, both hosted by
                // the south wall.
                return (Doc.Create.NewFamilyInstance(new XYZ(1500 * Mm, 0, 0), n, south, Level("Level 1"), Autodesk.Revit.DB.Structure.StructuralType.NonStructural),
                        Doc.Create.NewFamilyInstance(new XYZ(4500 * Mm, 0, 0), s, south, Level("Level 1"), Autodesk.Revit.DB.Structure.StructuralType.NonStructural));
            });
            var violations = Ok("check_building_code_compliance", new { roomIds = new[] { Id(room) } })["response"]["violations"];
            Assert.Contains(violations, v => (long)v["elementId"] == Id(narrow));
            Assert.DoesNotContain(violations, v => (long)v["elementId"] == Id(wide));
            // A 1.5 x 9 m corridor (6:1) is longer for its width than the limit.
            Wall(20000, 20000, 20000, 21700); Wall(20000, 21700, 29200, 21700); Wall(29200, 21700, 29200, 20000); Wall(29200, 20000, 20000, 20000);
            // The room point is the centre of that rectangle: (20000 + 29200) / 2 = 24600 and
            // (20000 + 21700) / 2 = 20850.
            var corridor = Build(() => { var r = new Room(); r.SetCategory(BuiltInCategory.OST_Rooms); r.LevelId = Level("Level 1").Id; r.Location = new LocationPoint(new XYZ(24600 * Mm, 20850 * Mm, 0)); return Doc.AddElement(r); });
            Assert.Contains(Ok("check_building_code_compliance", new { roomIds = new[] { Id(corridor) } })["response"]["violations"], v => ((string)v["violation"]).StartsWith("Aspect ratio 6.0 exceeds"));
            Assert.Contains("Office", Ok("run_energy_analysis", new { })["response"].ToString());
            // A desk's box is its type's width by depth (1525 x 762 mm).
            var desk = Build(() =>
            {
                // The desk type is found by its type name and activated before it is placed.
                var s = new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(t => t.Name == "1525 x 762mm");
                s.Activate();
                return Doc.Create.NewFamilyInstance(new XYZ(3000 * Mm, 12000 * Mm, 0), s, Level("Level 1"), Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            });
            var spatial = Ok("get_element_spatial_data", new { elementIds = new[] { Id(window), Id(desk) } });
            Assert.Equal(window.Symbol.Name, (string)spatial["response"]["data"].Single(e => (long)e["elementId"] == Id(window))["name"]);
            var size = spatial["response"]["data"].Single(e => (long)e["elementId"] == Id(desk))["boundingBox"]["dimensions"];
            // The bounding box is reported in mm and rounded to whole millimetres before it is
            // compared with the type's size.
            Assert.Equal((1525.0, 762.0), (System.Math.Round((double)size["width"]), System.Math.Round((double)size["depth"])));
            // The south wall appears among the Level 1 wall obstacles under its wall type's name.
            var obstacle = Ok("get_obstacles", new { categories = new[] { "OST_Walls" }, levelName = "Level 1" })["sources"][0]["elements"].Single(e => (long)e["id"] == Id(south));
            Assert.Equal(south.WallType.Name, (string)obstacle["name"]);
        }
    }
}
