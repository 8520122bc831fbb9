/*
 * Builds a few walls, then exercises the model-editing and model-reading commands on them,
 * checking each result on the elements themselves. The walls are reused throughout, and Build is
 * used only where a parameter must be set outside the commands. The steps cover renumbering,
 * property matching, phases, moves, joins and their persistence after saving, then health,
 * context, carbon and routing reads. Worksharing is switched on last, so a workset can be created
 * and assigned.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMCP.Tests.Services
{
    public class ModelCommandsTests : ServicesBridge
    {
        [Fact]
        public void PhasesNumbersPropertiesAndModelReadsWork()
        {
            var a = Wall(2000, 0, 2000, 3000);
            var b = Wall(0, 0, 0, 3000);
            // The walls stand at x = 2000, 0 and 1000, so sorting by x puts them in the order b,
            // c, a.
            var c = Wall(1000, 0, 1000, 3000);
            // The lambda returns the wall only to fit Build's Func<T>. Its point is setting
            // Comments inside a transaction.
            Build(() => { a.LookupParameter("Comments").Set("fire rated"); return a; });

            var renumbered = Ok("renumber_elements", new { elementIds = new[] { Id(a), Id(b), Id(c) }.Select(i => i.ToString()), sortBy = "x", prefix = "W-" });
            // Marks take the prefix and a two-digit counter in x order: b is W-01, c is W-02, a is
            // W-03.
            Assert.Equal(new[] { "W-01", "W-02", "W-03" }, new[] { b, c, a }.Select(w => w.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()));
            // Without sortBy the call is refused.
            Assert.Contains("sortBy is required", Call("renumber_elements", new { elementIds = new[] { Id(a).ToString() } }).ToString());

            Ok("match_element_properties", new { sourceId = Id(a).ToString(), targetIds = new[] { Id(b).ToString() }, parameterNames = new[] { "Comments" } });
            Assert.Equal("fire rated", b.LookupParameter("Comments").AsString());

            var phases = Ok("manage_phases_worksets", new { action = "list" });
            Assert.Contains("New Construction", phases.ToString());
            Ok("manage_phases_worksets", new { action = "set_element_phase", elementIds = new[] { Id(c).ToString() }, phaseName = "Existing" });
            Assert.Equal("Existing", Doc.GetElement(c.CreatedPhaseId).Name);
            // A phase change for an element id that does not exist reports ok false.
            Assert.False((bool)Call("manage_phases_worksets", new { action = "set_element_phase", elementIds = new[] { "999999" }, phaseName = "Existing" })["ok"]);

            Ok("modify_element", new { action = "move", elementIds = new[] { Id(c).ToString() }, translationMm = new[] { 0.0, 500, 0 } });
            // Moving by 500 mm along y shifts the wall's start point from y = 0 to 500 mm,
            // compared in feet.
            Assert.Equal(500 * Mm, ((LocationCurve)c.Location).Curve.GetEndPoint(0).Y, 6);
            // Wall d starts at (2000, 3000), the top end of wall a, so the two touch and can be
            // joined.
            var d = Wall(2000, 3000, 4000, 3000);
            Ok("join_geometry", new { elementId1 = Id(a), elementId2 = Id(d) });
            Assert.True(JoinGeometryUtils.AreElementsJoined(Doc, a, d));
            // The join is saved with the model and read back.
            string saved = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "joins-" + System.Guid.NewGuid().ToString("N") + ".json");
            Doc.SaveAs(saved);
            var back = Document.Open(saved);
            // Once reopened, the joined pair is looked up again by the same ids in the new
            // document.
            Assert.True(JoinGeometryUtils.AreElementsJoined(back, back.GetElement(a.Id), back.GetElement(d.Id)));
            System.IO.File.Delete(saved);
            Ok("unjoin_geometry", new { elementId1 = Id(a), elementId2 = Id(d) });
            // A second unjoin of the same pair is refused with this message.
            Assert.Equal("Elements are not joined.", (string)Call("unjoin_geometry", new { elementId1 = Id(a), elementId2 = Id(d) })["message"]);
            // Walls are refused for scaling, with a message saying so.
            Assert.Contains("does not support direct scaling", (string)Call("scale_element", new { elementIds = new[] { Id(b) }, scale = 2 })["message"]);

            // writeSafety lists the document's two phases.
            Assert.Equal(2, Ok("check_model_health", new { })["writeSafety"]["phases"].Count());
            var context = Ok("get_project_context", new { });
            Assert.Contains("Level 1", context.ToString());
            Assert.Equal(Doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_NAME).AsString(), (string)context["projectInfo"]["name"]);
            Assert.True((bool)Ok("get_element_relationships", new { elementIds = new[] { Id(a) } })["success"]);
            Assert.Contains("Desk", Ok("get_furniture_catalog", new { includeInactive = true }).ToString());
            // The wall type's 200 mm concrete layer over 3 m by 3 m: 1.8 m³ at 159 kg CO2e per m³.
            var carbon = Ok("calculate_carbon_footprint", new { elementIds = new[] { Id(a) } })["response"];
            // 3 × 3 × 0.2 = 1.8 m³, times 159 kg CO2e per m³, gives 286.2, checked to 1 decimal.
            Assert.Equal(3 * 3 * 0.2 * 159, (double)carbon["totalCarbonKgCo2e"], 1);
            Assert.Contains("Concrete", carbon["breakdownByMaterial"].ToString());
            Ok("bind_shared_parameters", new { });
            Assert.Contains("Default", Ok("get_routing_preferences", new { }).ToString());

            // Workshared, an element moves to another workset through its Workset parameter.
            Doc.IsWorkshared = true;
            Ok("manage_phases_worksets", new { action = "create_workset", worksetName = "Structure" });
            Ok("manage_phases_worksets", new { action = "set_element_workset", elementIds = new[] { Id(b).ToString() }, worksetName = "Structure" });
            // The workset parameter's value string shows the new workset's name.
            Assert.Equal("Structure", b.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM).AsValueString());
        }
    }
}
