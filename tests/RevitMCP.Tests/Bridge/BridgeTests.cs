// The local MCP bridge over the real socket: start-up, a command round trip against the document,
// meta/state, and the protocol's refusals.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Core;
using RevitMCP.Tests.Support;
using Xunit;

namespace RevitMCP.Tests.Bridge
{
    public class BridgeTests
    {
        [Fact]
        public void HostLoadsEveryCommandOfTheShippedCommandJson()
        {
            using var f = BridgeFixture.Start();
            // The shipped command.json sits in Commands/RevitMCPCommandSet beside the add-in
            // assembly; its names must equal the registry's, order aside.
            string commandJson = Path.Combine(Path.GetDirectoryName(typeof(SocketService).Assembly.Location), "Commands", "RevitMCPCommandSet", "command.json");
            var names = JObject.Parse(File.ReadAllText(commandJson))["commands"].Select(c => (string)c["commandName"]).ToList();
            Assert.Equal(names.OrderBy(n => n), SocketService.Instance.Registry.GetRegisteredCommands().OrderBy(n => n));
            Assert.True(f.Port > 0);
            Assert.True(f.Token.Length >= 32);
        }

        [Fact]
        public void CommandChangesTheModelAndTheChangeReadsBack()
        {
            // A temporary path for saving the model, so a second bridge can open it.
            string model = Path.Combine(Path.GetTempPath(), "bridge-" + System.Guid.NewGuid().ToString("N") + ".json");
            long id;
            string docId;
            using (var f = BridgeFixture.Start())
            using (var client = f.Connect())
            {
                Assert.Null(client.Call("get_project_context")["error"]);
                // The revision before the change; it must grow once create_reference_plane runs.
                long rev = (long)client.Call("meta/state")["result"]["rev"];

                JObject created = client.Call("create_reference_plane", JObject.Parse(
                    "{'name':'Bridge RP','bubbleEnd':{'x':0,'y':0,'z':0},'freeEnd':{'x':10,'y':0,'z':0}}"));
                // "$..referencePlaneId" finds the id at any depth, whatever nesting the reply
                // uses.
                id = (long)created.SelectToken("$..referencePlaneId");
                Assert.Equal("Bridge RP", f.Document.GetElement(new Autodesk.Revit.DB.ElementId(id)).Name);
                JObject state = client.Call("meta/state");
                Assert.True((long)state["result"]["rev"] > rev);
                docId = (string)state["result"]["doc"];
                // meta/state reports the active document's CreationGUID; it is kept to check the
                // reopened file reports the same.
                Assert.Equal(f.Document.CreationGUID.ToString(), docId);
                f.Document.SaveAs(model);
            }
            // The saved model, opened again, answers the read-back over the socket.
            using (var f = BridgeFixture.Start(model))
            {
                JObject details = f.Call("get_element_details", new JObject { ["elementIds"] = new JArray(id) });
                Assert.Contains("Bridge RP", details["result"].ToString());
                Assert.Equal(docId, (string)f.Call("meta/state")["result"]["doc"]);
                // A new project is the next ProjectN, told apart from the others by meta/state.
                int n = int.Parse(BridgeFixture.Revit.OpenDocument().Title.Substring("Project".Length));
                var next = BridgeFixture.Revit.OpenDocument();
                Assert.Equal("Project" + (n + 1), next.Title);
                Assert.Equal(next.CreationGUID.ToString(), (string)f.Call("meta/state")["result"]["doc"]);
            }
            File.Delete(model);
        }

        [Fact]
        public void WrongTokenBadJsonAndUnknownMethodAreRefused()
        {
            using var f = BridgeFixture.Start();
            using (var client = f.Connect())
            {
                // The standard JSON-RPC codes: -32700 for unparsable text, -32601 for an unknown
                // method and -32600 for a refused request.
                Assert.Equal(-32700, (int)JObject.Parse(client.Send("{not json"))["error"]["code"]);
                Assert.Equal(-32601, (int)client.Call("no_such_command")["error"]["code"]);
                JObject refused = client.Call("get_project_context", token: "wrong");
                Assert.Equal(-32600, (int)refused["error"]["code"]);
                Assert.Contains("Unauthorized", (string)refused["error"]["message"]);
                // After the unauthorized request the connection ends, so ReadLine gets null.
                Assert.Null(client.ReadLine());
            }
            // A request with no token member, and one whose token is an object, are both refused
            // with -32600 and their connections end.
            foreach (string noToken in new[] { "", ",\"token\":{\"a\":1}" })
                using (var client = f.Connect())
                {
                    Assert.Equal(-32600, (int)JObject.Parse(client.Send("{\"jsonrpc\":\"2.0\",\"id\":\"1\",\"method\":\"meta/state\"" + noToken + "}"))["error"]["code"]);
                    Assert.Null(client.ReadLine());
                }
        }

        [Fact]
        public void GuardedCommandRunsOnlyWithItsHooksAndALicence()
        {
            using var f = BridgeFixture.Start();
            // The hooks are set per request, so the command reaches Revit's thread; there the
            // licence check refuses it (the licence server stand-in always refuses).
            JObject reply = f.Call("preview_cad_text", new JObject { ["importId"] = 999999 });
            // Lower-cased and matched on "licen" so either spelling of licence passes.
            Assert.Contains("licen", ((string)reply["error"]["message"]).ToLowerInvariant());
        }
    }
}
