using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using RevitMCP.Tests.Support;

namespace RevitMCP.Tests.Services
{
    /// <summary>
    /// The stand-in Revit with a new project from the template, the add-in's local MCP socket, and
    /// the model helpers the services' tests build their cases with.
    /// </summary>
    public abstract class ServicesBridge : IDisposable
    {
        protected const double Mm = 1 / 304.8;
        protected readonly Document Doc;
        readonly BridgeFixture fixture = BridgeFixture.Start();

        protected ServicesBridge() { Doc = fixture.Document; }

        public void Dispose() => fixture.Dispose();

        /// <summary>One JSON-RPC call over the socket; the result, or the error object.</summary>
        protected JToken Call(string method, object parameters)
        {
            var reply = fixture.Call(method, JObject.FromObject(parameters));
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
