/*
 * Starts the MCP server script under node with the plugin root, port and token taken from a
 * RuntimeSession. It then talks JSON-RPC to the script one line at a time over its redirected
 * standard input and output. The nested McpServer owns the child process, and its Call method
 * numbers each request and reads output lines until the reply carrying that number arrives. Each
 * test first starts a BridgeFixture so the server has a local service to reach. It then drives the
 * initialize, tools/list and tools/call requests and reads each tool's JSON payload through Text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Chat;
using revit_mcp_plugin.Core;
using RevitMCP.Tests.Support;
using Xunit;

namespace RevitMCP.Tests.Chat
{
    /// <summary>The MCP server stand-in (stubs/McpServer), started as the assistant's clients start it, on a running local MCP service.</summary>
    public class McpServerTests
    {
        sealed class McpServer : IDisposable
        {
            /// <summary>
            /// The child node process; its redirected standard input and output are the only
            /// channel used for requests and replies.
            /// </summary>
            readonly Process process;
            /// <summary>
            /// Request counter per server instance, so ids start at 1 and never repeat within one
            /// server.
            /// </summary>
            int nextId;

            public McpServer(int port, string token)
            {
                // The plugin root is found from the location of the assembly that holds
                // RuntimeSession.
                var session = new RuntimeSession(RuntimeSession.FindRoot(typeof(RuntimeSession).Assembly.Location), port, token);
                // Standard streams can only be redirected with UseShellExecute off.
                var info = new ProcessStartInfo(session.Node) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(session.Root, "server", "build", "index.js"));
                // Entries from EnvironmentFor(true) overwrite any inherited variable of the same
                // name.
                foreach (var item in session.EnvironmentFor(true)) info.Environment[item.Key] = item.Value;
                process = Process.Start(info);
            }

            public JToken Call(string method, object parameters)
            {
                int id = ++nextId;
                // The anonymous object serializes to one line with jsonrpc, id, method and params;
                // params needs the @ because it is a C# keyword.
                process.StandardInput.WriteLine(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id, method, @params = parameters }));
                // Without the flush the request could sit in the buffer while ReadLine below waits
                // for an answer that never comes.
                process.StandardInput.Flush();
                // Lines whose id differs, and notifications without an id, are read and dropped
                // until the matching reply arrives.
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    var reply = JObject.Parse(line);
                    // The nullable cast turns a missing id into null, which never equals the
                    // request id; a matching reply with no result throws with the raw line as its
                    // message.
                    if ((int?)reply["id"] == id) return reply["result"] ?? throw new InvalidOperationException(line);
                }
                // ReadLine returning null means the server closed its output before answering.
                throw new EndOfStreamException();
            }

            public JToken Tool(string name, object arguments) => Call("tools/call", new { name, arguments });

            /// <summary>
            /// Kill throws InvalidOperationException if the process has already exited, and that is
            /// swallowed so the Process object is still disposed.
            /// </summary>
            public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
        }

        /// <summary>
        /// A tool result carries its answer as JSON text in the first content item; replies whose
        /// text is not JSON, such as refusals, are read directly instead.
        /// </summary>
        static JObject Text(JToken toolResult) => JObject.Parse((string)toolResult["content"][0]["text"]);

        [Fact]
        public void ListsTheCommandsAndRunsACodeToolThatMovesTheRevision()
        {
            using var revit = BridgeFixture.Start();
            using var mcp = new McpServer(revit.Port, revit.Token);
            // The initialize reply must name the server "revit".
            Assert.Equal("revit", (string)mcp.Call("initialize", new { protocolVersion = "2024-11-05" })["serverInfo"]["name"]);
            var tools = ((JArray)mcp.Call("tools/list", new { })["tools"]).Select(t => (string)t["name"]).ToList();
            Assert.Contains("create_duct_fitting", tools);
            Assert.Contains("execute_revit_code", tools);
            // The server exposes the code tool only as execute_revit_code, so send_code_to_revit
            // must not appear in the list.
            Assert.DoesNotContain("send_code_to_revit", tools);

            // Baseline document identity and revision, compared after the run.
            JObject before = Text(mcp.Tool("meta/state", new { }));
            CommandExecutor.AutomaticApproval = true; // the pane's switch, as OpenChatCommand wires it
            JObject run;
            // AutomaticApproval is static, so the finally resets it even if the call throws and
            // later tests start with it off.
            try { run = Text(mcp.Tool("execute_revit_code", new { code = "var l = new FilteredElementCollector(document).OfClass(typeof(Level)).FirstElement(); l.Name = \"Chat level\"; return l.Id.Value;" })); }
            finally { CommandExecutor.AutomaticApproval = false; }
            Assert.True((bool)run["success"], (string)run["errorMessage"]);
            // The rename is checked on the fixture's document itself, using the id the code
            // returned.
            Assert.Equal("Chat level", revit.Document.GetElement(new ElementId((long)run["result"])).Name);
            JObject after = Text(mcp.Tool("meta/state", new { }));
            Assert.False(string.IsNullOrEmpty((string)after["doc"]));
            Assert.Equal((string)before["doc"], (string)after["doc"]);
            // The document stays the same while its revision counter rises after the change.
            Assert.True((long)after["rev"] > (long)before["rev"]);
        }

        [Fact]
        public void AWrongTokenIsRefused()
        {
            using var revit = BridgeFixture.Start();
            // A token that differs from the fixture's token.
            using var mcp = new McpServer(revit.Port, new string('x', 43));
            JToken result = mcp.Tool("meta/state", new { });
            // The refusal comes back as a tool result flagged isError rather than a JSON-RPC
            // error, so Call returns it instead of throwing.
            Assert.True((bool)result["isError"]);
            Assert.Contains("Unauthorized", (string)result["content"][0]["text"]);
        }
    }
}
