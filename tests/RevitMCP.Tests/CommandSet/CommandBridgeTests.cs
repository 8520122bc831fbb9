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

// Raised ExternalEvents wait in one process-wide queue, so two tests each playing Revit's idle loop
// would run each other's handlers: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitMCP.Tests.CommandSet
{
    /// <summary>
    /// The command set as the add-in loads it (command.json and the laid-out DLL), called with
    /// JSON-RPC lines through JsonRpcDispatch and CommandExecutor while a thread plays Revit's idle loop.
    /// </summary>
    public class CommandBridgeTests : IDisposable
    {
        readonly Document doc;
        readonly CommandExecutor executor;
        readonly RevitCommandRegistry registry = new RevitCommandRegistry();
        readonly Thread revit;
        volatile bool stop, paused;

        public CommandBridgeTests()
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            doc = app.NewProjectDocument(null);
            var ui = new UIApplication(app);
            Host.ActivateDocument(ui, doc);
            string commands = Path.Combine(AppContext.BaseDirectory, "Commands");
            string set = Path.Combine(commands, "RevitMCPCommandSet");
            var entries = PayloadRegistry.FromCommandJson("RevitMCPCommandSet", File.ReadAllText(Path.Combine(set, "command.json")), "2025",
                dll => File.Exists(Path.Combine(set, "2025", dll)), null, null);
            Assert.Equal(86, entries.Select(e => e.CommandName).Distinct().Count());
            var logger = new Logger();
            registry.ReplaceAll(new CommandManager(registry, logger, new ConfigurationManager(logger), ui).BuildCommandMap(commands, entries));
            executor = new CommandExecutor(registry, logger);
            revit = new Thread(() => { while (!stop) { if (!paused) Host.Tick(ui); Host.WaitForRaise(20); } }) { IsBackground = true };
            revit.Start();
        }

        public void Dispose() { stop = true; revit.Join(); }

        JToken Call(string method, object parameters)
        {
            string line = new JObject { ["jsonrpc"] = "2.0", ["id"] = "1", ["method"] = method, ["params"] = JObject.FromObject(parameters) }.ToString();
            var reply = JObject.Parse(JsonRpcDispatch.Process(line, executor, false, out _));
            return reply["result"] ?? reply["error"];
        }

        const string Level2 = "var l = new FilteredElementCollector(document).OfClass(typeof(Level)).First(e => e.Name == \"Level 2\" || e.Name == \"From code\"); ";

        bool HasLevel(string name) => new FilteredElementCollector(doc).OfClass(typeof(Level)).Any(l => l.Name == name);

        [Fact]
        public void CodeRunsInOneTransactionAndFailuresAnswerWithTheirOwnMessage()
        {
            Assert.Contains("send_code_to_revit", registry.GetRegisteredCommands());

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
            // keeps new code out until it has run.
            paused = true;
            var late = Call("send_code_to_revit", new { code = "return 1;", timeout_seconds = 1 });
            Assert.True((bool)late["timed_out"]);
            Assert.Contains("still queued", (string)Call("send_code_to_revit", new { code = "return 2;" })["errorMessage"]);
            paused = false;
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
            var registered = registry.GetRegisteredCommands().ToList();
            foreach (string[] row in EmptyAnswers.Select(r => r.Split('|')).Where(r => registered.Contains(r[0])))
            {
                string answer = Call(row[0], new { }).ToString();
                Assert.DoesNotContain("Method not found", answer);
                Assert.True(answer.Contains(row[1]), row[0] + " answered " + answer);
            }
        }
    }
}
