// Stands in for the ACadSharp package: the ASCII DXF parser behind DxfReader (group code / value pairs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.IO
{
    internal sealed class DxfParser
    {
        private readonly struct Group
        {
            public Group(int code, string value)
            {
                Code = code;
                Value = value;
            }

            public int Code { get; }

            public string Value { get; }
        }

        private readonly List<Group> _groups = new List<Group>();
        private readonly NotificationEventHandler _notification;
        private readonly CadDocument _doc = new CadDocument();
        private readonly List<KeyValuePair<Insert, string>> _blockRefs = new List<KeyValuePair<Insert, string>>();
        private int _pos;

        internal DxfParser(Stream stream, NotificationEventHandler notification)
        {
            _notification = notification;
            var head = new byte[22];
            int read = stream.Read(head, 0, head.Length);
            // Any binary DXF is refused here, unlike ACadSharp, which reads binary DXF as well as
            // ASCII.
            if (read >= 18 && Encoding.ASCII.GetString(head, 0, 18) == "AutoCAD Binary DXF")
                throw new NotSupportedException("Binary DXF is not supported: save the drawing as ASCII DXF.");
            if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
            else throw new NotSupportedException("The DXF stream must be seekable.");
            using (var reader = new StreamReader(stream, new UTF8Encoding(false), true, 4096, leaveOpen: true))
            {
                int line = 0;
                while (true)
                {
                    string code = reader.ReadLine();
                    if (code == null) break;
                    line++;
                    string value = reader.ReadLine();
                    line++;
                    if (string.IsNullOrWhiteSpace(code) && value == null) break;
                    if (value == null || !int.TryParse(code.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int c))
                        throw new InvalidDataException("Malformed DXF group code at line " + (line - 1) + ".");
                    _groups.Add(new Group(c, c >= 1 && c <= 9 || c == 0 || c == 1000 || c == 1001 || c == 100 || c == 102 ? value : value.Trim()));
                }
            }
        }

        internal CadDocument Parse()
        {
            while (_pos < _groups.Count)
            {
                var g = _groups[_pos++];
                if (g.Code != 0) continue;
                if (g.Value == "EOF") break;
                if (g.Value != "SECTION") continue;
                if (_pos >= _groups.Count || _groups[_pos].Code != 2) throw new InvalidDataException("DXF SECTION without a name.");
                string section = _groups[_pos++].Value;
                switch (section)
                {
                    case "HEADER": ReadHeader(); break;
                    case "TABLES": ReadTables(); break;
                    case "BLOCKS": ReadBlocks(); break;
                    case "ENTITIES": ReadEntities(_doc.ModelSpace.Entities, "ENDSEC", modelSpace: true); break;
                    // Sections other than HEADER, TABLES, BLOCKS and ENTITIES (such as CLASSES and
                    // OBJECTS) are skipped unread in this stub, whereas ACadSharp reads them into
                    // the document.
                    default: SkipToEndSection(); break;
                }
            }
            foreach (var reference in _blockRefs)
            {
                if (!_doc.BlockRecords.TryGetValue(reference.Value, out BlockRecord block))
                {
                    _notification?.Invoke(this, new NotificationEventArgs("INSERT names block " + reference.Value + ", which the file does not define.", NotificationType.Warning));
                    continue;
                }
                reference.Key.Block = block;
            }
            return _doc;
        }

        private void SkipToEndSection()
        {
            while (_pos < _groups.Count && !(_groups[_pos].Code == 0 && _groups[_pos].Value == "ENDSEC")) _pos++;
            _pos++;
        }

        private void ReadHeader()
        {
            string variable = null;
            while (_pos < _groups.Count)
            {
                var g = _groups[_pos++];
                if (g.Code == 0 && g.Value == "ENDSEC") return;
                // Of all the header variables, only $INSUNITS is kept here; ACadSharp fills in the
                // rest of the header as well.
                if (g.Code == 9) variable = g.Value;
                else if (variable == "$INSUNITS" && g.Code == 70) _doc.Header.InsUnits = (UnitsType)Int(g.Value);
            }
        }

        private void ReadTables()
        {
            while (_pos < _groups.Count)
            {
                var g = _groups[_pos++];
                if (g.Code == 0 && g.Value == "ENDSEC") return;
                // Only LAYER records are taken from the TABLES section, and only their names;
                // ACadSharp also reads the other tables, such as text styles, line types and
                // dimension styles, with their fields.
                if (g.Code == 0 && g.Value == "LAYER")
                {
                    var record = Record();
                    string name = Text(record, 2);
                    if (name != null) _doc.Layer(name);
                }
            }
        }

        private void ReadBlocks()
        {
            while (_pos < _groups.Count)
            {
                var g = _groups[_pos++];
                if (g.Code == 0 && g.Value == "ENDSEC") return;
                if (g.Code != 0 || g.Value != "BLOCK") continue;
                var record = Record();
                string name = Text(record, 2) ?? Text(record, 3) ?? "";
                var block = new BlockRecord(name);
                block.BlockEntity.BasePoint = Point(record, 10);
                block.BlockEntity.XRefPath = Text(record, 1) ?? "";
                _doc.BlockRecords[name] = block;
                ReadEntities(block.Entities, "ENDBLK", modelSpace: false);
            }
        }

        /// <summary>The groups of the current object, up to the next group 0.</summary>
        private List<Group> Record()
        {
            var record = new List<Group>();
            while (_pos < _groups.Count && _groups[_pos].Code != 0) record.Add(_groups[_pos++]);
            return record;
        }

        private void ReadEntities(List<Entity> into, string end, bool modelSpace)
        {
            Insert openInsert = null;
            while (_pos < _groups.Count)
            {
                var g = _groups[_pos];
                if (g.Code != 0) throw new InvalidDataException("DXF entity expected, found group " + g.Code + ".");
                _pos++;
                if (g.Value == end)
                {
                    Record();
                    return;
                }
                if (g.Value == "ENDSEC") { _pos--; return; }
                var record = Record();
                if (g.Value == "SEQEND") { openInsert = null; continue; }
                // VERTEX records are dropped here, so a polyline keeps none of its vertices,
                // unlike ACadSharp, which attaches them to their polyline.
                if (g.Value == "VERTEX") continue;
                Entity entity = Build(g.Value, record);
                if (entity is AttributeEntity attribute && openInsert != null)
                {
                    openInsert.Attributes.Add(attribute);
                    continue;
                }
                openInsert = entity is Insert insert && Int(Text(record, 66) ?? "0") == 1 ? insert : null;
                // Paper-space entities (group 67 = 1) are not part of model space.
                if (modelSpace && Text(record, 67) == "1") continue;
                into.Add(entity);
            }
            throw new InvalidDataException("DXF ended inside a section.");
        }

        private Entity Build(string type, List<Group> r)
        {
            Entity entity;
            switch (type)
            {
                case "TEXT":
                    entity = Text(new TextEntity(), r, 73);
                    break;
                case "ATTRIB":
                    var attribute = Text(new AttributeEntity(), r, 74);
                    attribute.Tag = Text(r, 2);
                    attribute.Flags = (AttributeFlags)Int(Text(r, 70) ?? "0");
                    if (r.Any(x => x.Code == 101)) attribute.MText = new MText();
                    entity = attribute;
                    break;
                case "ATTDEF":
                    var definition = Text(new AttributeDefinition(), r, 74);
                    definition.Tag = Text(r, 2);
                    definition.Flags = (AttributeFlags)Int(Text(r, 70) ?? "0");
                    entity = definition;
                    break;
                case "MTEXT":
                    entity = MText(r);
                    break;
                case "INSERT":
                    var insert = new Insert
                    {
                        InsertPoint = Point(r, 10),
                        XScale = Number(r, 41, 1),
                        YScale = Number(r, 42, 1),
                        ZScale = Number(r, 43, 1),
                        Rotation = Number(r, 50, 0) * Math.PI / 180,
                        Normal = Normal(r),
                        IsMultiple = Int(Text(r, 70) ?? "1") > 1 || Int(Text(r, 71) ?? "1") > 1
                    };
                    _blockRefs.Add(new KeyValuePair<Insert, string>(insert, Text(r, 2) ?? ""));
                    entity = insert;
                    break;
                // Any entity type without a case above, such as LINE or CIRCLE, becomes a bare
                // Entity holding only its name, layer, handle and visibility; ACadSharp builds a
                // typed entity with its geometry.
                default:
                    entity = new Entity { ObjectName = type };
                    break;
            }
            entity.Layer = _doc.Layer(Text(r, 8));
            entity.Handle = ulong.TryParse(Text(r, 5), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle) ? handle : 0;
            entity.IsInvisible = Text(r, 60) == "1";
            return entity;
        }

        private static T Text<T>(T text, List<Group> r, int verticalCode) where T : TextEntity
        {
            text.Value = Decode(Text(r, 1) ?? "");
            text.InsertPoint = Point(r, 10);
            text.AlignmentPoint = r.Any(x => x.Code == 11) ? Point(r, 11) : text.InsertPoint;
            text.Height = Number(r, 40, 0);
            text.Rotation = Number(r, 50, 0) * Math.PI / 180;
            text.ObliqueAngle = Number(r, 51, 0) * Math.PI / 180;
            text.Mirror = (TextMirrorFlag)Int(Text(r, 71) ?? "0");
            text.HorizontalAlignment = (TextHorizontalAlignment)Int(Text(r, 72) ?? "0");
            text.VerticalAlignment = (TextVerticalAlignmentType)Int(Text(r, verticalCode) ?? "0");
            text.Normal = Normal(r);
            return text;
        }

        private static MText MText(List<Group> r)
        {
            // The text comes in 250-character chunks (group 3) followed by the last piece (group 1).
            string value = string.Concat(r.Where(x => x.Code == 3).Select(x => x.Value)) + (Text(r, 1) ?? "");
            var mtext = new MText
            {
                Value = Decode(value),
                InsertPoint = Point(r, 10),
                Height = Number(r, 40, 0),
                RectangleWidth = Number(r, 41, 0),
                AttachmentPoint = (AttachmentPointType)Int(Text(r, 71) ?? "1"),
                DrawingDirection = (DrawingDirectionType)Int(Text(r, 72) ?? "1"),
                HasColumns = Int(Text(r, 75) ?? "0") != 0,
                IsAnnotative = r.Any(x => x.Code == 1001 && x.Value == "AcadAnnotative"),
                Normal = Normal(r)
            };
            // The direction vector (group 11) wins over the rotation angle (group 50, radians).
            mtext.Rotation = r.Any(x => x.Code == 11)
                ? Math.Atan2(Number(r, 21, 0), Number(r, 11, 1))
                : Number(r, 50, 0);
            return mtext;
        }

        private static string Text(List<Group> r, int code)
        {
            foreach (var g in r) if (g.Code == code) return g.Value;
            return null;
        }

        private static double Number(List<Group> r, int code, double fallback)
        {
            string text = Text(r, code);
            if (text == null) return fallback;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw new InvalidDataException("DXF group " + code + " is not a number: " + text);
            return value;
        }

        private static int Int(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                throw new InvalidDataException("DXF integer expected: " + text);
            return value;
        }

        private static XYZ Point(List<Group> r, int code)
        {
            return new XYZ(Number(r, code, 0), Number(r, code + 10, 0), Number(r, code + 20, 0));
        }

        private static XYZ Normal(List<Group> r)
        {
            return new XYZ(Number(r, 210, 0), Number(r, 220, 0), Number(r, 230, 1));
        }

        /// <summary>Turns \U+XXXX escapes into their characters.</summary>
        private static string Decode(string text)
        {
            return Regex.Replace(text, @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
    }
}
