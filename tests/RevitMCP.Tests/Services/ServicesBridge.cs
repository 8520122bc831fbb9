using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.StandIn;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Configuration;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Utils;

namespace RevitMCP.Tests.Services
{
    /// <summary>
    /// A stand-in project with the building content, the command set loaded the way the add-in loads
    /// it (command.json and the laid-out DLL), JSON-RPC lines through JsonRpcDispatch and
    /// CommandExecutor, and a thread playing Revit's idle loop.
    /// </summary>
    public abstract class ServicesBridge : IDisposable
    {
        protected const double Mm = 1 / 304.8;
        protected readonly Document Doc;
        readonly CommandExecutor executor;
        readonly Thread revit;
        volatile bool stop;

        protected ServicesBridge()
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
            Xunit.Assert.True((r["success"] ?? r["ok"] ?? r["Success"])?.Type == JTokenType.Boolean && (bool)(r["success"] ?? r["ok"] ?? r["Success"]), method + ": " + r);
            return r;
        }

        /// <summary>Changes the model as a test's set-up, outside the commands.</summary>
        protected T Build<T>(Func<T> make)
        {
            using (var t = new Transaction(Doc, "set-up")) { t.Start(); var r = make(); t.Commit(); return r; }
        }

        protected Level Level(string name) => new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == name);

        protected FamilySymbol Symbol(BuiltInCategory c) =>
            new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Category.BuiltInCategory == c);

        /// <summary>A 200 mm generic wall 3 m high on Level 1 between two plan points in millimetres.</summary>
        protected Wall Wall(double x0, double y0, double x1, double y1) => Build(() =>
        {
            var type = new FilteredElementCollector(Doc).OfClass(typeof(WallType)).Cast<WallType>().First(w => w.Kind == WallKind.Basic);
            return Autodesk.Revit.DB.Wall.Create(Doc, Line.CreateBound(new XYZ(x0 * Mm, y0 * Mm, 0), new XYZ(x1 * Mm, y1 * Mm, 0)), type.Id, Level("Level 1").Id, 3000 * Mm, 0, false, false);
        });

        /// <summary>A 300 x 600 mm beam along a line in millimetres on Level 1.</summary>
        protected FamilyInstance Beam(XYZ fromMm, XYZ toMm) => Build(() =>
        {
            var s = Symbol(BuiltInCategory.OST_StructuralFraming);
            s.Activate();
            return Doc.Create.NewFamilyInstance(Line.CreateBound(fromMm * Mm, toMm * Mm), s, Level("Level 1"), StructuralType.Beam);
        });

        protected static long Id(Element e) => e.Id.Value;
    }
}
