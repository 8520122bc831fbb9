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
            Assert.StartsWith("send_code_to_revit requires code", (string)Call("send_code_to_revit", new { mode = "auto" })["errorMessage"]);
            Assert.StartsWith("mode must be", (string)Call("send_code_to_revit", new { code = "return 1;", mode = "later" })["errorMessage"]);

            // A nudging command whose handler refuses missing parameters answers with that refusal;
            // a command on the SDK base refuses empty data with its own error.
            Assert.Contains("sortBy is required", Call("renumber_elements", new { }).ToString());
            Assert.Contains("Pin/Unpin element failed: AI parameters are empty", (string)Call("pin_unpin_element", new { data = (string)null })["message"]);

            // Revit not getting to the request in time gives the timeout answer, and the queued call
            // keeps new code out until it has run.
            paused = true;
            var late = Call("send_code_to_revit", new { code = "return 1;", timeout_seconds = 1 });
            Assert.True((bool)late["timed_out"]);
            Assert.Contains("still queued", (string)Call("send_code_to_revit", new { code = "return 2;" })["errorMessage"]);
            paused = false;
        }
    }
}
