/*
 * Gives the file commands paths to work on through an id resolver stored in AppDomain data, then
 * checks inspection, linking, listing and family loading. Attach writes a file, makes an id, and
 * installs a resolver that maps that id to a JSON record and passes any other id on to the
 * previous resolver. A DXF is inspected and linked as CAD, a saved project is linked as a Revit
 * link, and a JSON-form family is loaded, refused, then overwritten. The test ends by reopening a
 * copy of the saved model and reading the CAD link again.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RevitMCP.Tests.Services
{
    public class FilesTests : ServicesBridge
    {
        /// <summary>
        /// Each test instance gets its own temporary directory, so the file names here cannot clash
        /// between runs.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("services-files").FullName;

        /// <summary>Attaches a file the way the pane does: an id its resolver maps to the file's record.</summary>
        string Attach(string name, string text)
        {
            // The id is "f_" followed by the first 12 hex digits of a new GUID.
            string path = Path.Combine(dir, name), id = "f_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            File.WriteAllText(path, text);
            var known = AppDomain.CurrentDomain.GetData("Gardetec.LocalFiles.Resolve") as Func<string, string>;
            var record = new JObject { ["path"] = path, ["name"] = name, ["ext"] = Path.GetExtension(name).TrimStart('.') }.ToString();
            // The new resolver answers its own id with the record and hands every other id to the
            // earlier resolver. Repeated Attach calls therefore stack, and earlier ids keep
            // resolving.
            AppDomain.CurrentDomain.SetData("Gardetec.LocalFiles.Resolve", (Func<string, string>)(f => f == id ? record : known?.Invoke(f)));
            return id;
        }

        [Fact]
        public void LocalFilesAreInspectedLinkedAndLoaded()
        {
            // A minimal DXF. A layer table declares Walls. The entities are a LINE on Walls from
            // (0, 0) to (5000, 0), a TEXT "Kitchen" on Notes, and a closed three-vertex LWPOLYLINE
            // on Rooms.
            string dxf = Attach("plan.dxf", "0\nSECTION\n2\nTABLES\n0\nTABLE\n2\nLAYER\n0\nLAYER\n2\nWalls\n0\nENDTAB\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n"
                + "0\nLINE\n8\nWalls\n10\n0\n20\n0\n11\n5000\n21\n0\n0\nTEXT\n8\nNotes\n10\n0\n20\n0\n1\nKitchen\n"
                + "0\nLWPOLYLINE\n8\nRooms\n90\n3\n70\n1\n10\n0\n20\n0\n10\n3000\n20\n0\n10\n0\n20\n4000\n0\nENDSEC\n0\nEOF\n");
            var inspected = Ok("inspect_local_file", new { fileRefId = dxf });
            Assert.Equal("dxf", (string)inspected["kind"]);
            // The summary includes the TEXT entity's string.
            Assert.Contains("Kitchen", (string)inspected["summary"]);

            var linked = Ok("link_local_file", new { fileRefId = dxf, mode = "link" });
            var layers = Ok("read_cad_layers", new { elementId = (long)linked["instanceId"] })["layers"];
            // Walls holds its one line. Rooms reports 3 objects for its three-vertex polyline.
            Assert.Equal(1, (long)layers.Single(l => (string)l["name"] == "Walls")["objects"]);
            Assert.Equal(3, (long)layers.Single(l => (string)l["name"] == "Rooms")["objects"]);

            // A stand-in model file linked as a Revit link, then listed and read.
            var other = new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument(null);
            // A second new project is saved beside the other files so that it can be attached and
            // linked as a model.
            other.SaveAs(Path.Combine(dir, "site.rvt"));
            string rvt = Attach("site.rvt", File.ReadAllText(Path.Combine(dir, "site.rvt")));
            var link = Ok("link_local_file", new { fileRefId = rvt });
            // Without a mode, an .rvt resolves to a Revit link.
            Assert.Equal("revit_link", (string)link["kind"]);
            Assert.Contains("site.rvt", Ok("manage_links", new { action = "list" }).ToString());
            Assert.Contains("Level 2", Ok("get_linked_elements", new { linkId = link["instanceId"].ToString(), categories = new[] { "OST_Levels" } }).ToString());
            // The linked project contains Level 2 but no doors, so the doors query counts 0.
            Assert.Equal(0, (int)Ok("get_linked_elements", new { linkId = link["instanceId"].ToString(), categories = new[] { "OST_Doors" } })["links"][0]["elementCount"]);
            // An .rfa offered for linking is refused with a pointer to use_load_family instead.
            Assert.Equal("use_load_family", (string)Call("link_local_file", new { fileRefId = Attach("chair.rfa", "{}") })["refused"]);

            // A family file in the stand-in's form, loaded, then refused a second time.
            string rfa = Path.Combine(dir, "Bench.rfa");
            // The family file uses a JSON form with a category and two type names.
            File.WriteAllText(rfa, "{\"family\":{\"category\":\"OST_Furniture\",\"types\":[{\"name\":\"1800mm\"},{\"name\":\"2400mm\"}]}}");
            var loaded = Ok("load_family", new { path = rfa });
            Assert.Equal(2, loaded["symbols"].Count());
            var refused = Call("load_family", new { path = rfa });
            // Loading the same path again is refused with a reason code.
            Assert.Equal("family_already_present", (string)refused["reason"]);
            // Following the refusal's advice loads over the family, leaving one of that name.
            Assert.Contains("Resend with overwriteExisting:true", (string)refused["detail"]);
            Assert.True((bool)Ok("load_family", new { path = rfa, overwriteExisting = true })["overwrote_existing"]);
            // After the overwrite, the document still holds exactly one family named Bench.
            Assert.Single(new FilteredElementCollector(Doc).OfClass(typeof(Family)), f => f.Name == "Bench");
            // An id that no resolver in the chain knows is reported as unknown.
            Assert.Contains("Unknown fileRefId", Call("inspect_local_file", new { fileRefId = "f_000000000000" }).ToString());

            // Saved and reopened, the CAD link keeps its layers and lines.
            Doc.SaveAs(Path.Combine(dir, "model.rvt"));
            File.Copy(Path.Combine(dir, "model.rvt"), Path.Combine(dir, "reopened.rvt"));
            // The copy is opened as a separate document. The next call relies on the CAD link
            // keeping its instance id there.
            RevitMCP.Tests.Support.BridgeFixture.Revit.OpenDocument(Path.Combine(dir, "reopened.rvt"));
            var reread = Ok("read_cad_layers", new { elementId = (long)linked["instanceId"] });
            // The reread link is still a CAD link, and its Rooms layer still counts 3 objects.
            Assert.Equal(("cad_link", 3), ((string)reread["kind"], (int)reread["layers"].Single(l => (string)l["name"] == "Rooms")["objects"]));
        }
    }
}
