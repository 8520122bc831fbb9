using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.StandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Chat;
using revit_mcp_plugin.Core;
using Xunit;

namespace RevitMCP.Tests.Chat
{
    /// <summary>Runs alone: the stand-in's raised ExternalEvents go to whichever idle loop ticks first.</summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class RevitHostCollection { public const string Name = "Revit host (chat)"; }

    /// <summary>The MCP server stand-in (stubs/McpServer), started as the assistant's clients start it, on a running local MCP service.</summary>
    [Collection(RevitHostCollection.Name)]
    public class McpServerTests : IClassFixture<McpServerTests.RevitSession>
    {
        /// <summary>Revit's part: an application with a new document, its idle loop, and the local MCP service started.</summary>
        public sealed class RevitSession : IDisposable
        {
            readonly Thread idle;
            volatile bool stop;
            public readonly Document Document;

            public RevitSession()
            {
                var app = new Autodesk.Revit.ApplicationServices.Application();
                var ui = new UIApplication(app);
                Document = app.NewProjectDocument(UnitSystem.Metric);
                Host.ActivateDocument(ui, Document);
                SocketService.Instance.Initialize(ui);
                SocketService.Instance.Start();
                idle = new Thread(() => { while (!stop) { Host.Tick(ui); Host.WaitForRaise(20); } }) { IsBackground = true };
                idle.Start();
            }

            public void Dispose() { stop = true; idle.Join(); }
        }

        sealed class McpServer : IDisposable
        {
            readonly Process process;
            int nextId;

            public McpServer(string token)
            {
                var session = new RuntimeSession(RuntimeSession.FindRoot(typeof(RuntimeSession).Assembly.Location), SocketService.Instance.Port, token);
                var info = new ProcessStartInfo(session.Node) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(session.Root, "server", "build", "index.js"));
                foreach (var item in session.EnvironmentFor(true)) info.Environment[item.Key] = item.Value;
                process = Process.Start(info);
            }

            public JToken Call(string method, object parameters)
            {
                int id = ++nextId;
                process.StandardInput.WriteLine(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id, method, @params = parameters }));
                process.StandardInput.Flush();
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    var reply = JObject.Parse(line);
                    if ((int?)reply["id"] == id) return reply["result"] ?? throw new InvalidOperationException(line);
                }
                throw new EndOfStreamException();
            }

            public JToken Tool(string name, object arguments) => Call("tools/call", new { name, arguments });

            public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
        }

        static JObject Text(JToken toolResult) => JObject.Parse((string)toolResult["content"][0]["text"]);

        readonly RevitSession revit;
        public McpServerTests(RevitSession revit) => this.revit = revit;

        [Fact]
        public void ListsTheCommandsAndRunsACodeToolThatMovesTheRevision()
        {
            using var mcp = new McpServer(SocketService.Instance.SessionToken);
            Assert.Equal("revit", (string)mcp.Call("initialize", new { protocolVersion = "2024-11-05" })["serverInfo"]["name"]);
            var tools = ((JArray)mcp.Call("tools/list", new { })["tools"]).Select(t => (string)t["name"]).ToList();
            Assert.Contains("create_duct_fitting", tools);
            Assert.Contains("execute_revit_code", tools);
            Assert.DoesNotContain("send_code_to_revit", tools);

            JObject before = Text(mcp.Tool("meta/state", new { }));
            CommandExecutor.AutomaticApproval = true; // the pane's switch, as OpenChatCommand wires it
            JObject run;
            try { run = Text(mcp.Tool("execute_revit_code", new { code = "var l = new FilteredElementCollector(document).OfClass(typeof(Level)).FirstElement(); l.Name = \"Chat level\"; return l.Id.Value;" })); }
            finally { CommandExecutor.AutomaticApproval = false; }
            Assert.True((bool)run["success"], (string)run["errorMessage"]);
            Assert.Equal("Chat level", revit.Document.GetElement(new ElementId((long)run["result"])).Name);
            JObject after = Text(mcp.Tool("meta/state", new { }));
            Assert.Equal(revit.Document.Title, (string)after["doc"]);
            Assert.True((long)after["rev"] > (long)before["rev"]);
        }

        [Fact]
        public void AWrongTokenIsRefused()
        {
            using var mcp = new McpServer(new string('x', 43));
            JToken result = mcp.Tool("meta/state", new { });
            Assert.True((bool)result["isError"]);
            Assert.Contains("Unauthorized", (string)result["content"][0]["text"]);
        }
    }
}
