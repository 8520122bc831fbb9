/*
 * Drives CodexChat on a RuntimeSession prepared in a temporary folder, queuing every Update and
 * polling the queue as replies stream in. The tests cover start-up with a streamed reply, and tool
 * calls that reach Revit over the bridge on the session's port and token. They also cover
 * ClaudeTerminal passing keystrokes and interrupting a turn. CommandExecutor.AutomaticApproval is
 * static, so the tool test restores it in finally.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Chat;
using revit_mcp_plugin.Core;
using RevitMCP.Tests.Support;
using Xunit;

namespace RevitMCP.Tests.Chat
{
    /// <summary>CodexChat on the Codex stand-in (stubs/Codex) laid out beside the add-in, as RuntimeSession finds it.</summary>
    public class CodexChatTests
    {
        /// <summary>
        /// A concurrent queue lets Update fire while the test reads it.
        /// </summary>
        readonly ConcurrentQueue<JObject> updates = new ConcurrentQueue<JObject>();

        /// <summary>
        /// Defaults to port 40123 and a 43-character token, with a new data folder each call;
        /// Prepare runs before the chat is created.
        /// </summary>
        CodexChat Start(int port = 40123, string token = null)
        {
            string root = RuntimeSession.FindRoot(typeof(CodexChat).Assembly.Location);
            var session = new RuntimeSession(root, port, token ?? new string('t', 43), Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N")));
            session.Prepare();
            var chat = new CodexChat(session);
            // ChatView posts each of these to the page as {type, data}.
            chat.Update += u => updates.Enqueue(JObject.FromObject(u));
            return chat;
        }

        /// <summary>
        /// The data of all updates of one type, in arrival order.
        /// </summary>
        JToken[] Of(string type) => updates.Where(u => (string)u["type"] == type).Select(u => u["data"]).ToArray();

        /// <summary>
        /// Polls up to 200 times 50 ms apart, about ten seconds, then asserts so a timeout fails
        /// the test.
        /// </summary>
        async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
            Assert.True(done());
        }

        [Fact]
        public async Task StartsReadsAccountAndModelsAndStreamsAReply()
        {
            using CodexChat chat = Start();
            await chat.StartAsync();
            Assert.True((bool)Of("account").Last()["connected"]);
            Assert.Equal("stand-in", (string)Of("models").Last()[0]["id"]);

            await chat.SendAsync("draw two walls", "stand-in");
            await Until(() => Of("status").Any(s => (string)s == "Ready."));
            // The joined deltas must equal the final message, so no piece is lost or repeated.
            Assert.Equal("You said: draw two walls", string.Concat(Of("delta").Select(d => (string)d["text"])));
            Assert.Equal("You said: draw two walls", (string)Of("message").Last()["text"]);
            Assert.False(chat.IsBusy);
            // A model id the account did not list is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => chat.SendAsync("hi", "no-such-model"));
        }

        [Fact]
        public async Task AToolMessageCallsRevitThroughTheConfiguredMcpServer()
        {
            using var revit = BridgeFixture.Start();
            using CodexChat chat = Start(revit.Port, revit.Token); // Prepare writes config.toml's [mcp_servers.revit]
            long rev = (long)revit.Call("meta/state")["result"]["rev"];
            CommandExecutor.AutomaticApproval = true; // the pane's switch, as OpenChatCommand wires it
            try
            {
                // Each line is a tool name then its JSON arguments; the code renames the first
                // level, and the next turn's code throws so that tool call fails.
                await chat.SendAsync("get_project_context {}\nexecute_revit_code {\"code\": \"var l = new FilteredElementCollector(document).OfClass(typeof(Level)).FirstElement(); l.Name = \\\"Chat level\\\"; return l.Name;\"}", null);
                await Until(() => Of("status").Any(s => (string)s == "Ready."));
                await chat.SendAsync("execute_revit_code {\"code\": \"throw new System.Exception(\\\"No wall here\\\");\"}", null);
                await Until(() => !chat.IsBusy);
            }
            finally { CommandExecutor.AutomaticApproval = false; }
            Assert.Equal(new[] { "get_project_context running", "get_project_context completed", "execute_revit_code running", "execute_revit_code completed", "execute_revit_code running", "execute_revit_code failed" },
                Of("tool").Select(t => (string)t["name"] + " " + (string)t["status"]));
            Assert.Equal("No wall here", (string)Of("tool").Last()["message"]);
            // The first message holds both results: the level's old name from get_project_context
            // and its new one.
            Assert.Contains("\"Level 1\"", (string)Of("message")[0]["text"]);
            Assert.Contains("\"Chat level\"", (string)Of("message")[0]["text"]);
            Assert.Contains(new FilteredElementCollector(revit.Document).OfClass(typeof(Level)), l => l.Name == "Chat level");
            Assert.True((long)revit.Call("meta/state")["result"]["rev"] > rev);
        }

        [Fact]
        public async Task ClaudeTerminalRunsTheClientAndPassesKeystrokes()
        {
            string root = RuntimeSession.FindRoot(typeof(CodexChat).Assembly.Location);
            var session = new RuntimeSession(root, 40123, new string('t', 43));
            var output = new System.Text.StringBuilder();
            using var terminal = new ClaudeTerminal();
            terminal.Output += text => { lock (output) output.Append(text); };
            // Starts the client in an 80 by 24 terminal with an empty --tools value; the typed
            // line must come back ending in CR LF.
            terminal.Start(session.Claude, new[] { "--tools", "" }, root, session.EnvironmentFor(false), 80, 24);
            Assert.True(terminal.IsRunning);
            terminal.Write("hello\n");
            await Until(() => { lock (output) return output.ToString().Contains("hello\r\n"); });
            terminal.Dispose();
            Assert.False(terminal.IsRunning);
        }

        [Fact]
        public async Task StopEndsTheTurnWithoutAConfirmedAnswer()
        {
            using CodexChat chat = Start();
            // A 300-word prompt gives a reply long enough to interrupt after three deltas; fewer
            // than 300 deltas shows it stopped early.
            await chat.SendAsync(string.Join(" ", Enumerable.Repeat("word", 300)), null);
            await Until(() => Of("delta").Length > 2);
            await chat.InterruptAsync();
            await Until(() => !chat.IsBusy);
            Assert.True(Of("delta").Length < 300);
            Assert.StartsWith("The AI stopped without a final answer", (string)Of("message").Last()["text"]);
        }
    }
}
