using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Chat;
using Xunit;

namespace RevitMCP.Tests.Chat
{
    /// <summary>CodexChat on the Codex stand-in (stubs/Codex) laid out beside the add-in, as RuntimeSession finds it.</summary>
    public class CodexChatTests
    {
        readonly ConcurrentQueue<JObject> updates = new ConcurrentQueue<JObject>();

        CodexChat Start()
        {
            string root = RuntimeSession.FindRoot(typeof(CodexChat).Assembly.Location);
            var session = new RuntimeSession(root, 40123, new string('t', 43), Path.Combine(Path.GetTempPath(), "chat-" + Guid.NewGuid().ToString("N")));
            session.Prepare();
            var chat = new CodexChat(session);
            // ChatView posts each of these to the page as {type, data}.
            chat.Update += u => updates.Enqueue(JObject.FromObject(u));
            return chat;
        }

        JToken[] Of(string type) => updates.Where(u => (string)u["type"] == type).Select(u => u["data"]).ToArray();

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
            Assert.Equal("You said: draw two walls", string.Concat(Of("delta").Select(d => (string)d["text"])));
            Assert.Equal("You said: draw two walls", (string)Of("message").Last()["text"]);
            Assert.False(chat.IsBusy);
            await Assert.ThrowsAsync<ArgumentException>(() => chat.SendAsync("hi", "no-such-model"));
        }

        [Fact]
        public async Task ClaudeTerminalRunsTheClientAndPassesKeystrokes()
        {
            string root = RuntimeSession.FindRoot(typeof(CodexChat).Assembly.Location);
            var session = new RuntimeSession(root, 40123, new string('t', 43));
            var output = new System.Text.StringBuilder();
            using var terminal = new ClaudeTerminal();
            terminal.Output += text => { lock (output) output.Append(text); };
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
            await chat.SendAsync(string.Join(" ", Enumerable.Repeat("word", 300)), null);
            await Until(() => Of("delta").Length > 2);
            await chat.InterruptAsync();
            await Until(() => !chat.IsBusy);
            Assert.True(Of("delta").Length < 300);
            Assert.StartsWith("The AI stopped without a final answer", (string)Of("message").Last()["text"]);
        }
    }
}
