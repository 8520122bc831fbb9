using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.StandIn;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;

namespace RevitMCP.Tests.MEP
{
    /// <summary>
    /// A new stand-in project (its template holds the MEP content), the command set loaded the way the
    /// add-in loads it (command.json and the laid-out DLL), JSON-RPC lines through JsonRpcDispatch and
    /// CommandExecutor, and a thread playing Revit's idle loop.
    /// </summary>
    public abstract class MepBridge : IDisposable
    {
        /// <summary>The stand-in's ExternalEvent queue is one for the process: these tests run alone.</summary>
        public const string Collection = "MEP commands on the Revit idle loop";

        protected const double Mm = 1 / 304.8;
        protected readonly Document Doc;
        readonly CommandExecutor executor;
        readonly Thread revit;
        volatile bool stop;

        protected MepBridge()
        {
            var app = new Autodesk.Revit.ApplicationServices.Application();
            Doc = app.NewProjectDocument(null);
            var ui = new UIApplication(app);
            Host.ActivateDocument(ui, Doc);
            string commands = Path.Combine(AppContext.BaseDirectory, "Commands"), set = Path.Combine(commands, "RevitMCPCommandSet");
            var entries = PayloadRegistry.FromCommandJson("RevitMCPCommandSet", File.ReadAllText(Path.Combine(set, "command.json")), "2025",
                dll => File.Exists(Path.Combine(set, "2025", dll)), null, null);
            var logger = new Logger();
            var registry = new RevitCommandRegistry();
            registry.ReplaceAll(new CommandManager(registry, logger, new ConfigurationManager(logger), ui).BuildCommandMap(commands, entries));
            executor = new CommandExecutor(registry, logger);
            revit = new Thread(() => { while (!stop) { Host.Tick(ui); Host.WaitForRaise(20); } }) { IsBackground = true };
            revit.Start();
        }

        public void Dispose() { stop = true; revit.Join(); }

        /// <summary>One JSON-RPC call; the result, or the error object.</summary>
        protected JToken Call(string method, object parameters)
        {
            string line = new JObject { ["jsonrpc"] = "2.0", ["id"] = "1", ["method"] = method, ["params"] = JToken.FromObject(parameters) }.ToString();
            var reply = JObject.Parse(JsonRpcDispatch.Process(line, executor, false, out _));
            return reply["result"] ?? reply["error"];
        }

        /// <summary>Calls and checks the reply says success (ok or success true), showing the reply when not.</summary>
        protected JToken Ok(string method, object parameters)
        {
            var r = Call(method, parameters);
            var ok = r["ok"] ?? r["success"] ?? r["Success"];
            Xunit.Assert.True(ok?.Type == JTokenType.Boolean && (bool)ok, method + ": " + r);
            return r;
        }

        /// <summary>Changes the model as a test's set-up, outside the commands.</summary>
        protected T Build<T>(Func<T> make)
        {
            using (var t = new Transaction(Doc, "set-up")) { t.Start(); var r = make(); t.Commit(); return r; }
        }

        protected T Get<T>(JToken id) where T : Element => (T)Doc.GetElement(new ElementId(long.Parse((string)id)));

        /// <summary>The elements joined to an element's connectors.</summary>
        protected static long[] Joined(Element e) =>
            ((e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager).Connectors
                .Cast<Connector>().SelectMany(c => c.AllRefs.Cast<Connector>()).Select(c => c.Owner.Id.Value).OrderBy(x => x).ToArray();

        /// <summary>Two segments A and B meeting at a right angle at (3000, y) mm, each with the given size keys.</summary>
        protected static JArray LSegments(double y, object size, bool perEndZ = false)
        {
            var segs = new JArray();
            foreach (var (id, x0, y0, x1, y1) in new[] { ("A", 0.0, y, 3000.0, y), ("B", 3000.0, y, 3000.0, y + 2000) })
            {
                var s = new JObject { ["id"] = id, ["fromXyMm"] = new JArray(x0, y0), ["toXyMm"] = new JArray(x1, y1) };
                s.Merge(JObject.FromObject(size));
                if (perEndZ) { s["zStartMm"] = 0; s["zEndMm"] = 0; }
                segs.Add(s);
            }
            return segs;
        }

        protected static object Elbow(double x, double y) => new { atXyMm = new[] { x, y }, kind = "elbow", segmentIds = new[] { "A", "B" } };
    }

    [Xunit.CollectionDefinition(MepBridge.Collection, DisableParallelization = true)]
    public class MepCommandsCollection { }
}
