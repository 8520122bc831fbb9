/*
 * Builds a duct that crosses a beam and checks the clash, cost and distance queries against them
 * over the socket. Later queries reuse elements made earlier, so their expected counts include
 * those elements.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMCP.Tests.Services
{
    public class QueryAnalysisTests : ServicesBridge
    {
        [Fact]
        public void ClashesAreFoundAndQuantitiesTotalled()
        {
            // A duct at 2.8 m crossing under a beam whose underside is at 2.6 m: they overlap.
            var beam = Beam(new XYZ(0, 2000, 3000), new XYZ(6000, 2000, 3000));
            var duct = Build(() => Duct.Create(Doc, new FilteredElementCollector(Doc).OfClass(typeof(MechanicalSystemType)).FirstElementId(),
                new FilteredElementCollector(Doc).OfClass(typeof(DuctType)).FirstElementId(), Level("Level 1").Id, new XYZ(3000 * Mm, 0, 2800 * Mm), new XYZ(3000 * Mm, 4000 * Mm, 2800 * Mm)));
            var clash = Ok("clash_detection", new { categoryA = "OST_DuctCurves", categoryB = "OST_StructuralFraming" });
            // Single fails unless exactly one pair is reported.
            var pair = (JObject)clash["clashes"].Single();
            Assert.Contains(Id(duct).ToString(), pair.ToString());
            Assert.Contains(Id(beam).ToString(), pair.ToString());
            // The pair keeps the order of the categories asked for: a comes from categoryA (the
            // duct), b from categoryB (the beam).
            Assert.Equal((duct.DuctType.Name, beam.Symbol.Name), ((string)pair["a"]["name"], (string)pair["b"]["name"]));
            var detect = Ok("detect_clashes", new { elementIds1 = new[] { Id(duct) }, elementIds2 = new[] { Id(beam) } })["response"];
            Assert.Equal(1, (int)detect["count"]);
            // A built-in category (negative id) filters the whole-model check; none given means all.
            Assert.Equal(0, (int)Ok("detect_clashes", new { categoryId = (long)BuiltInCategory.OST_DuctCurves })["response"]["count"]);
            Assert.Equal(1, (int)Ok("detect_clashes", new { })["response"]["count"]);
            // Uses Call, since the missing category is a refusal; the text is searched anywhere in
            // the reply.
            Assert.Contains("categoryA is required", Call("clash_detection", new { categoryB = "OST_Walls" }).ToString());

            // Costs: 45 per square foot of a wall's area (one side, not every face).
            var wall = Wall(0, 6000, 4000, 6000);
            // The wall in feet: about 13.12 by 9.84, or 129.17 sq ft, which at 45 comes to about
            // 5812.50.
            double a = 4000 * Mm, h = 3000 * Mm;
            var costs = Ok("calculate_costs", new { elementIds = new[] { Id(wall), Id(beam) } })["response"];
            Assert.Equal(2, (int)costs["elementCount"]);
            // Index 0 is taken to be the wall, the first id sent; the comparison is to one decimal
            // place.
            Assert.Equal(System.Math.Round(a * h * 45, 2), (double)costs["elements"][0]["estimatedCost"], 1);
            Assert.Equal(costs["elements"].Sum(e => (double)e["estimatedCost"]), (double)costs["totalEstimatedCost"], 1);
            // An id that is not in the model is left out of the count rather than refused.
            Assert.Equal(0, (int)Ok("calculate_costs", new { elementIds = new[] { 999999 } })["response"]["elementCount"]);
            // The template's door and furniture families are no doors or desks of the model.
            Assert.Equal(0, (int)Ok("calculate_costs", new { categories = new[] { "OST_Doors" } })["response"]["elementCount"]);
            Build(() => { var s = Symbol(BuiltInCategory.OST_Furniture); s.Activate(); return Doc.Create.NewFamilyInstance(XYZ.Zero, s, Level("Level 1"), Autodesk.Revit.DB.Structure.StructuralType.NonStructural); });
            // A setASize of 1 shows that the instance placed just above is the only furniture
            // found.
            Assert.Equal(1, (int)Ok("clash_detection", new { categoryA = "OST_Furniture", categoryB = "OST_Walls" })["setASize"]);

            // A 3-4-5 triangle: from the origin to (3000, 4000) is 5000 mm.
            var distance = Ok("measure_distance", new { fromPoint = new { x = 0, y = 0, z = 0 }, toPoint = new { x = 3000, y = 4000, z = 0 } })["response"];
            Assert.Contains("5000", distance.ToString());
        }
    }
}
