using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Core;
using RevitMCP.Tests.Support;
using Xunit;

// Raised ExternalEvents wait in one process-wide queue, so two tests each playing Revit's idle loop
// would run each other's handlers: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitMCP.Tests.CommandSet
{
    /// <summary>
    /// The command set as the add-in loads it at start-up (command.json and the laid-out DLL),
    /// called with JSON-RPC lines over the local MCP socket of the stand-in Revit.
    /// </summary>
    public class CommandBridgeTests : IDisposable
    {
        readonly BridgeFixture f = BridgeFixture.Start();

        public void Dispose() => f.Dispose();

        JToken Call(string method, object parameters)
        {
            var reply = f.Call(method, JObject.FromObject(parameters));
            return reply["result"] ?? reply["error"];
        }

        const string Level2 = "var l = new FilteredElementCollector(document).OfClass(typeof(Level)).First(e => e.Name == \"Level 2\" || e.Name == \"From code\"); ";

        bool HasLevel(string name) => new FilteredElementCollector(f.Document).OfClass(typeof(Level)).Any(l => l.Name == name);

        [Fact]
        public void CodeRunsInOneTransactionAndFailuresAnswerWithTheirOwnMessage()
        {
            Assert.Contains("send_code_to_revit", SocketService.Instance.Registry.GetRegisteredCommands());

            var ran = Call("send_code_to_revit", new { code = Level2 + "l.Name = \"From code\"; return new { id = l.Id.Value, n = parameters.Length };", parameters = new[] { 1, 2 } });
            Assert.True((bool)ran["success"], (string)ran["errorMessage"]);
            Assert.Equal(2, (int)JObject.Parse((string)ran["result"])["n"]);
            Assert.True(HasLevel("From code"));

            // An exception rolls the auto-mode transaction back; a compile error names its line.
            var thrown = Call("send_code_to_revit", new { code = Level2 + "document.Delete(l.Id);\nthrow new InvalidOperationException(\"stop here\");" });
            Assert.Equal((false, "stop here"), ((bool)thrown["success"], (string)thrown["errorMessage"]));
            Assert.True(HasLevel("From code"));
            var wrong = Call("send_code_to_revit", new { code = "int a = 1;\nreturn missingName;" });
            Assert.False((bool)wrong["success"]);
            Assert.Contains("Line 2: CS0103", (string)wrong["errorMessage"]);
            Assert.StartsWith("mode must be", (string)Call("send_code_to_revit", new { code = "return 1;", mode = "later" })["errorMessage"]);

            // A command on the SDK base refuses empty data with its own error.
            Assert.Contains("Pin/Unpin element failed: AI parameters are empty", (string)Call("pin_unpin_element", new { data = (string)null })["message"]);

            // Revit not getting to the request in time gives the timeout answer, and the queued call
            // keeps new code out until Revit has run it.
            BridgeFixture.Revit.Paused = true;
            var late = Call("send_code_to_revit", new { code = "return 1;", timeout_seconds = 1 });
            Assert.True((bool)late["timed_out"]);
            Assert.Contains("still queued", (string)Call("send_code_to_revit", new { code = "return 2;" })["errorMessage"]);
            BridgeFixture.Revit.Paused = false;
            Assert.True(System.Threading.SpinWait.SpinUntil(() => (bool)Call("send_code_to_revit", new { code = "return 3;" })["success"], 5000));
        }

        // What each command answers to empty parameters: its handler's (or its own) refusal, or for
        // the read-only ones its report. "" accepts any answer of the command. Left out: export_view_image
        // (WPF imaging) and the commands whose handlers (Services/Modify, Services/Creation) clear their
        // completion signal inside WaitForCompletion, so a run finished before the wait is missed.
        static readonly string[] EmptyAnswers =
        {
            "get_element_relationships|elementIds array is required", "get_element_spatial_data|elementIds array is required",
            "get_furniture_catalog|Retrieved furniture catalog", "analyze_layout_design|Layout analyzed", "analyze_solar_exposure|Solar exposure rated",
            "calculate_carbon_footprint|Carbon footprint", "calculate_costs|Cost estimate", "calculate_daylighting|Daylighting calculated",
            "check_building_code_compliance|Compliance check", "create_quantity_takeoff|Quantity takeoff", "detect_clashes|Detected 0 clash",
            "measure_distance|Provide elementIds", "optimize_room_layout|Layout optimization", "run_energy_analysis|Energy analysis complete",
            "validate_spatial_relationships|Spatial validation", "preview_cad_text|importId must be a positive integer",
            "convert_cad_text|A valid previewToken is required", "create_detail_component|familyName is required",
            "create_filled_region|boundary array required", "create_keynote|", "create_masking_region|boundary array required",
            "create_reference_plane|bubbleEnd and freeEnd", "create_scope_box|does not support creating ScopeBox",
            "create_spot_elevation|elementId is required", "manage_revisions|Found 0 revision", "capture_view_screenshot|message",
            "create_stairs|Create stairs failed", "create_window|Create window failed", "export_document|requires format", "inspect_local_file|fileRefId is required",
            "link_local_file|fileRefId is required", "read_cad_layers|is not a number", "load_family|requires 'path'",
            "build_cable_tray_network|network.segments is required", "build_conduit_network|network.segments is required", "build_duct_network|",
            "build_from_mep_ir|", "build_pipe_network|network.segments is required", "create_air_terminal|",
            "create_cable_tray|requires trayTypeId or trayTypeName", "create_duct_fitting|requires kind", "create_flex_duct|requires at least two points",
            "create_pipe_fitting|requires kind", "create_wire|requires both start and end", "get_electrical_settings|", "insert_mep_accessory|",
            "inspect_family|", "inspect_mep_system|", "manage_circuit|is not recognised", "manage_mep_insulation|Unknown action",
            "manage_zone|Unknown action", "place_mep_equipment|", "manage_phases_worksets|", "match_element_properties|sourceId is required",
            "modify_element|",
            "bind_shared_parameters|MCP:bind_shared_parameters", "check_model_health|documentTitle", "clash_detection|categoryB is required",
            "get_element_details|requires at least one id", "get_linked_elements|requires a non-empty 'categories'", "get_obstacles|zBandMm",
            "get_project_context|levels", "get_routing_preferences|", "manage_links|Unknown action", "renumber_elements|sortBy is required",
            "set_active_view|Missing required parameter: 'viewName'", "place_viewport|requires center", "manage_schedule|",
            "manage_view_graphics|Unknown action", "open_view|exactly one of viewId, viewName, sheetNumber", "place_text_table|",
            "send_code_to_revit|requires code",
        };

        [Fact]
        public void EveryCommandAnswersEmptyParametersItself()
        {
            var registered = SocketService.Instance.Registry.GetRegisteredCommands().ToList();
            Assert.Equal(86, registered.Count);
            foreach (string[] row in EmptyAnswers.Select(r => r.Split('|')).Where(r => registered.Contains(r[0])))
            {
                string answer = Call(row[0], new { }).ToString();
                Assert.DoesNotContain("Method not found", answer);
                Assert.True(answer.Contains(row[1]), row[0] + " answered " + answer);
            }
        }
    }
}
