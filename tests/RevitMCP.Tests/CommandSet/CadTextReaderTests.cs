/*
 * Writes a small ASCII DXF to a temporary directory and reads it with CadTextReader.Read. It
 * checks the unit factor, the order, placement, rotation and alignment of the texts, and how text
 * inside a block takes the insert's position, layer and handle path. It then checks that a .dwg
 * file and a DXF with a non-numeric group code both throw InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using RevitMCPCommandSet.Cad;
using Xunit;

namespace RevitMCP.Tests.CommandSet
{
    public class CadTextReaderTests
    {
        // Group code / value pairs of an ASCII DXF: millimetres, two layers, a block with a text and an
        // attribute definition, and in model space a TEXT, an MTEXT, an INSERT with an ATTRIB, a LINE
        // and an invisible TEXT.
        static readonly string[] Dxf =
        {
            "0","SECTION","2","HEADER","9","$INSUNITS","70","4","0","ENDSEC",
            "0","SECTION","2","TABLES","0","TABLE","2","LAYER","0","LAYER","2","ANNO","0","LAYER","2","WALLS","0","ENDTAB","0","ENDSEC",
            "0","SECTION","2","BLOCKS","0","BLOCK","2","TAG","8","0","10","100","20","0","30","0","70","2",
            "0","TEXT","5","A1","8","0","10","100","20","0","30","0","40","2.5","1","inblock",
            "0","ATTDEF","5","A2","8","0","10","0","20","0","30","0","40","2","1","","2","NO","70","0","0","ENDBLK","0","ENDSEC",
            "0","SECTION","2","ENTITIES",
            "0","TEXT","5","1F","8","ANNO","10","10","20","20","30","0","40","3.5","50","90","1","Room 101",
            "0","MTEXT","5","20","8","ANNO","10","0","20","0","30","0","40","2","41","50","71","5","1","{\\fArial|b0;Line1}\\PLine2",
            "0","INSERT","5","21","8","WALLS","66","1","2","TAG","10","500","20","500","30","0","50","90",
            "0","ATTRIB","5","22","8","0","10","1","20","2","30","0","40","2","1","A-7","2","NO","70","0","0","SEQEND",
            "0","LINE","5","23","8","WALLS","0","TEXT","5","24","8","ANNO","60","1","10","0","20","0","30","0","40","1","1","hidden",
            "0","ENDSEC","0","EOF"
        };

        [Fact]
        public void DxfTextsAreReadAndDwgIsRefused()
        {
            // A GUID makes a fresh directory for each run, so runs do not collide.
            string dir = Path.Combine(Path.GetTempPath(), "cadtext-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dxf = Path.Combine(dir, "plan.dxf");
            // The trailing newline ends the final EOF value like every other line.
            File.WriteAllText(dxf, string.Join("\n", Dxf) + "\n");

            CadTextDocument doc = CadTextReader.Read(dxf);

            // $INSUNITS 4 is millimetres, so one unit is 0.001 / 0.3048 ≈ 0.0032808 feet, compared
            // to 12 places.
            Assert.Equal(0.001 / 0.3048, doc.UnitToFeet, 12);
            // The LINE yields no text, the invisible TEXT (group 60 = 1) and the ATTDEF are left
            // out, and the MTEXT loses its {\f...;} font code while \P becomes a newline.
            Assert.Equal(new[] { "Room 101", "Line1\nLine2", "inblock", "A-7" }, doc.Texts.Select(t => t.Text));
            var room = doc.Texts[0];
            Assert.Equal(("ANNO", "1F", 10.0, 20.0, 3.5), (room.Layer, room.Handle, room.X, room.Y, room.Height));
            // Group 50 holds 90 degrees, which is read as π/2 radians.
            Assert.Equal(Math.PI / 2, room.Rotation, 9);
            var mtext = doc.Texts[1];
            // Attachment 5 in group 71 comes out as alignment 1 horizontally and 1 vertically, and
            // group 41 gives the width of 50.
            Assert.Equal((1, 1, 50.0), (mtext.HorizontalAlignment, mtext.VerticalAlignment, mtext.Width));
            // The block text sits on the block base point, so it lands on the insert point; layer 0
            // takes the insert's layer and the handle the insert's path.
            var inBlock = doc.Texts[2];
            Assert.Equal(("WALLS", "21/A1", "WALLS"), (inBlock.Layer, inBlock.Handle, string.Join(",", inBlock.ContainerLayers)));
            // The block base (100, 0) equals the text's own point, so its offset is zero and it
            // lands on the insert point (500, 500); the 90° rotation does not move a point on the
            // base.
            Assert.Equal(500, inBlock.X, 9);
            Assert.Equal(500, inBlock.Y, 9);
            // The ATTRIB keeps its own coordinates (1, 2) and, being on layer 0, takes the
            // insert's WALLS layer and the handle path 21/22.
            Assert.Equal(("WALLS", "21/22", 1.0, 2.0), (doc.Texts[3].Layer, doc.Texts[3].Handle, doc.Texts[3].X, doc.Texts[3].Y));
            Assert.Contains("WALLS", doc.MixedLayers);
            Assert.Contains("ANNO", doc.MixedLayers);

            string dwg = Path.Combine(dir, "plan.dwg");
            File.WriteAllBytes(dwg, new byte[] { 0x41, 0x43, 0x31, 0x30, 0x33, 0x32 });
            var refused = Assert.Throws<InvalidDataException>(() => CadTextReader.Read(dwg));
            // The ?? "" lets a missing inner exception fail the assertion instead of throwing
            // NullReferenceException.
            Assert.Contains("only ASCII DXF", refused.InnerException?.Message ?? "");
            // The group code line "not-a-code" is not a number, which makes the read throw.
            File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\nnot-a-code\nx\n");
            Assert.Throws<InvalidDataException>(() => CadTextReader.Read(dxf));
            Directory.Delete(dir, true);
        }
    }
}
