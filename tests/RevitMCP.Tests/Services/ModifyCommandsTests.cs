/*
 * Drives the model-editing commands over the add-in's socket against one wall, checking the
 * document after each. Ok asserts that the reply reports success, and Call is used where a refusal
 * is expected. Every step works on the same wall in order, so each expected coordinate depends on
 * the moves made before it.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMCP.Tests.Services
{
    public class ModifyCommandsTests : ServicesBridge
    {
        /// <summary>
        /// Reads a reply point's x, y and z in millimetres into an array; a missing key makes the
        /// cast throw.
        /// </summary>
        static double[] Mm3(JToken p) => new[] { (double)p["x"], (double)p["y"], (double)p["z"] };

        [Fact]
        public void MoveCopyRotateMirrorOffsetPinAndEditChangeTheModel()
        {
            var wall = Wall(0, 0, 4000, 0);
            // Moving by (1000, 500) makes the 0 to 4000 mm wall run from (1000, 500) to (5000,
            // 500).
            Ok("move_element", new { elementIds = new[] { Id(wall) }, translation = new { x = 1000, y = 500, z = 0 } });
            var details = Call("get_element_details", new { elementIds = new[] { Id(wall).ToString() } });
            var loc = details["elements"][0]["location"];
            // Rounding to three places absorbs the error left by converting feet back to
            // millimetres.
            Assert.Equal(new[] { 1000.0, 500, 0 }, Mm3(loc["start"]).Select(v => System.Math.Round(v, 3)));
            Assert.Equal(new[] { 5000.0, 500, 0 }, Mm3(loc["end"]).Select(v => System.Math.Round(v, 3)));

            int walls() => new FilteredElementCollector(Doc).OfClass(typeof(Wall)).GetElementCount();
            Ok("copy_element", new { elementIds = new[] { Id(wall) }, translation = new { x = 0, y = 3000, z = 0 } });
            Ok("mirror_element", new { elementIds = new[] { Id(wall) }, axis = new { p0 = new { x = 0, y = -1000, z = 0 }, p1 = new { x = 10, y = -1000, z = 0 } }, copy = true });
            Ok("array_element", new { elementIds = new[] { Id(wall) }, count = 3, translation = new { x = 0, y = 1000, z = 0 } });
            // The original, one copy, one mirrored copy, and two more from the three-item array,
            // which counts the original: five walls.
            Assert.Equal(1 + 1 + 1 + 2, walls());

            // A quarter-turn about a vertical axis through the wall's start leaves the start in
            // place and swings the end from (5000, 500) to (1000, 4500).
            Ok("rotate_element", new { elementIds = new[] { Id(wall) }, axis = new { p0 = new { x = 1000, y = 500, z = 0 }, p1 = new { x = 1000, y = 500, z = 1000 } }, angle = 90 });
            var c = ((LocationCurve)wall.Location).Curve;
            Assert.True(c.GetEndPoint(1).IsAlmostEqualTo(new XYZ(1000 * Mm, 4500 * Mm, 0)));

            // A window in the wall follows it when it is offset, and when it turns about an unbound axis.
            var window = (FamilyInstance)Doc.GetElement(new ElementId((long)Ok("create_window", new { data = new[] { new { locationPoint = new { x = 1000, y = 3000, z = 0 } } } })["response"][0]));
            Ok("offset_element", new { elementIds = new[] { Id(wall) }, distance = 500, copy = false });
            // The window at (1000, 3000) lies on the turned wall, so after the offset it must
            // still sit at zero distance from the curve, to six places.
            Assert.Equal(0, ((LocationCurve)wall.Location).Curve.Distance(((LocationPoint)window.Location).Point), 6);
            var before = ((LocationCurve)wall.Location).Curve;
            Ok("modify_element", new { action = "rotate", elementIds = new[] { Id(wall).ToString() }, rotationDegrees = 180 });
            Assert.True(((LocationCurve)wall.Location).Curve.GetEndPoint(0).IsAlmostEqualTo(before.GetEndPoint(1)));
            Assert.Equal(0, ((LocationCurve)wall.Location).Curve.Distance(((LocationPoint)window.Location).Point), 6);
            Ok("pin_unpin_element", new { elementIds = new[] { Id(wall) }, pinned = true });
            Assert.True(wall.Pinned);
            var edit = Call("edit_element_parameters", new { elementIds = new[] { Id(wall) }, parameters = new JObject { ["Comments"] = "checked" } });
            // When the parameter or its value is missing, the reply text is compared instead, so a
            // failure shows what the handler said.
            Assert.Equal("checked", wall.LookupParameter("Comments")?.AsString() ?? edit.ToString());

            // The handlers' own refusals: nothing to move, and an element that is not there.
            Assert.Equal("Error: No element IDs provided.", (string)Call("move_element", new { elementIds = new int[0], translation = new { x = 1, y = 0, z = 0 } })["message"]);
            // Uses Call rather than Ok, because an id that is not in the document must come back
            // with success false.
            Assert.False((bool)Call("move_element", new { elementIds = new[] { 999999 }, translation = new { x = 1, y = 0, z = 0 } })["success"]);
        }
    }
}
