/*
 * Reads a .3dm archive from a stream one chunk at a time, with no modelling SDK. Read checks the
 * 32-byte header, then walks the top-level chunks and passes the settings, layer and object tables
 * to their own readers. Each reader walks child chunks and stays inside its parent's end position.
 * Objects are credited to layers found by index in the layers read so far, so a layer table must
 * come before the object table for counts to land. ResolvePaths then gives each layer its full
 * name and shown flag, and Describe and CheckUnits turn the finished Table into report
 * dictionaries and a sentence about units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Reader for the layer and object tables of a Rhino .3dm file.
    ///
    /// The Rhino SDK is not available here, so only what the file holds about
    /// layers and units is read: the layer table, the layer reference inside each
    /// object's attributes, and the units record. Revit lists a 3DM import's layers,
    /// but it will not say which layers hold nothing and it will not say a layer is off.
    ///
    /// The file opens with "3D Geometry File Format " and an 8-character archive
    /// version, then a run of chunks: a uint32 typecode and a length (int64 from
    /// archive version 50, int32 before). A typecode with the top bit set is a short
    /// chunk whose length field is its value; a big chunk whose typecode carries the
    /// CRC bit ends in a 4-byte CRC.
    /// </summary>
    public static class Rhino3dmLayers
    {
        /// <summary>
        /// Typecodes of the tables and of the records inside them; the readers compare chunk
        /// typecodes against these exactly.
        /// </summary>
        private const uint LayerTable = 0x10000011;
        private const uint ObjectTable = 0x10000013;
        /// <summary>
        /// Caps how many layers are kept. Records past the cap are still stepped over, so the walk
        /// still reaches the end of the table.
        /// </summary>
        private const int MaxLayers = 100_000;
        private const uint SettingsTable = 0x10000015;
        private const uint UnitsAndTolerances = 0x20008031;
        private const uint LayerRecord = 0x20008050;
        private const uint ObjectRecord = 0x20008070;
        private const uint ObjectAttributes = 0x02008072;

        // The short chunk in an object record whose value is the object's ON_ObjectType bit.
        private const uint ObjectRecordType = 0x82000071;
        /// <summary>
        /// ClassChunk wraps a layer record's fields and ClassData is the chunk inside it that holds
        /// them. EndOfTable stops a table walk and EndOfFile stops the top-level walk in Read.
        /// </summary>
        private const uint ClassChunk = 0x00027FFA;
        private const uint ClassData = 0x00028000 | 0x07FFC;
        private const uint EndOfTable = 0xFFFFFFFF;
        private const uint EndOfFile = 0x00007FFF;
        private const string Magic = "3D Geometry File Format ";

        // ON_ObjectType bits (OpenNURBS opennurbs_object.h), for callers that want the
        // layer to hold nothing but text, or nothing but blocks and text.
        public const int TypeAnnotation = 0x00000200;
        public const int TypeInstanceReference = 0x00001000;  // ON_InstanceRef, a block
        public const int TypeTextDot = 0x00002000;
        public const int TypeHatch = 0x00010000;

        /// <summary> What one layer table entry says. </summary>
        public sealed class Layer
        {
            /// <summary>
            /// Objects point at a layer by this number and ReadObjects matches on it. When two
            /// layers share an index, the later one replaces the earlier in that lookup.
            /// </summary>
            public int Index;
            public string Name;
            /// <summary> The layer's full name, ancestors first, joined with '::'. </summary>
            public string FullPath;
            /// <summary> The flag Rhino shows in the layer panel. </summary>
            public bool On;
            /// <summary> On, and every ancestor on. </summary>
            public bool Shown;
            /// <summary>
            /// Set from the mode field, or from the locked byte when the record's minor version is
            /// 4 or more.
            /// </summary>
            public bool Locked;
            /// <summary> Objects whose attributes reference this layer, whatever their type. </summary>
            public long Objects;
            /// <summary> Object count by ON_ObjectType bit. </summary>
            public readonly Dictionary<int, long> ObjectTypes = new Dictionary<int, long>();
            /// <summary>
            /// Id and ParentId stay Guid.Empty when the record's minor version is below 5 or 6.
            /// ResolvePaths then treats the layer as a root that cannot be anyone's parent.
            /// </summary>
            public Guid Id;
            public Guid ParentId;
        }

        /// <summary> Everything read from the file's layer table and object attributes. </summary>
        public sealed class Table
        {
            /// <summary>
            /// Stays 0 when the header could not be read.
            /// </summary>
            public int ArchiveVersion;
            public List<Layer> Layers = new List<Layer>();
            /// <summary>
            /// Counts every object record. ObjectsOnUnknownLayer is the part whose layer index
            /// matched no layer, including objects whose attributes were missing or too short.
            /// </summary>
            public long Objects;
            public long ObjectsOnUnknownLayer;
            /// <summary> Why no layers were read; null when they were. </summary>
            public string NotRead;
            /// <summary>
            /// True once an object table was walked. Describe reports objectCount only then,
            /// because a count of zero could otherwise also mean there was no object table.
            /// </summary>
            public bool ObjectsRead;

            /// <summary>
            /// The file's model unit system code from the archive's units record,
            /// or -1 when the file holds none (then UnitsNotRead says why).
            /// </summary>
            public int UnitSystem = -1;
            /// <summary>
            /// Starts out holding a reason, so a file with no units record still reports why.
            /// ReadUnits sets it to null when it reads a unit.
            /// </summary>
            public string UnitsNotRead = "the file has no units record";
        }

        /// <summary> Reads the table off a file on disk. Never throws: a failure comes back as NotRead. </summary>
        public static Table Read(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the file open while another program holds it for
                // writing. Any exception, including a missing file, becomes NotRead with
                // UnitSystem left at -1.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
                    return Read(stream);
            }
            catch (Exception ex)
            {
                return new Table { NotRead = "the file could not be read (" + ex.Message + ")" };
            }
        }

        /// <summary>
        /// Needs a seekable stream, because it seeks to 0 and uses Length and Position throughout.
        /// Parse failures are caught and returned as NotRead, and a unit already read is kept.
        /// </summary>
        public static Table Read(Stream stream)
        {
            var table = new Table();
            try
            {
                // leaveOpen keeps the caller's stream open after the reader is dropped, so the
                // caller still owns and disposes it.
                var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
                // Resets to the start, so a stream the caller has already read from is still
                // parsed from the header.
                stream.Position = 0;
                // The header is 32 bytes: the 24-byte magic text, then the archive
                // version as 8 characters.
                var magic = reader.ReadBytes(32);
                // A file shorter than the header also fails here, because ReadBytes returns fewer
                // bytes at end of stream instead of throwing.
                if (magic.Length < 32 || Encoding.ASCII.GetString(magic, 0, Magic.Length) != Magic)
                {
                    table.NotRead = "not a Rhino 3DM file";
                    return table;
                }
                // Trim removes the padding around the digits, so for example '      50' parses to
                // 50.
                var versionText = Encoding.ASCII.GetString(magic, Magic.Length, 8).Trim();
                int version;
                if (!int.TryParse(versionText, out version) || version <= 0)
                {
                    table.NotRead = "the 3DM header has no archive version";
                    return table;
                }
                table.ArchiveVersion = version;
                // Version 1 stops here with both reasons set, so Describe reports neither units
                // nor layers.
                if (version < 2)
                {
                    table.NotRead = "Rhino 1 files keep layers in an older layout that is not read here";
                    table.UnitsNotRead = "Rhino 1 files keep their units in an older layout that is not read here";
                    return table;
                }
                // From archive version 50 on, chunk lengths take 8 bytes, so each chunk header is
                // 12 bytes instead of 8. Every walk loop uses the same test to stop when a whole
                // header no longer fits.
                var bigLengths = version >= 50;
                var fileLength = stream.Length;
                var haveLayers = false;

                var byLayerIndex = new Dictionary<int, Layer>();
                // Runs until EndOfFile or until fewer bytes remain than one chunk header; a
                // partial header at the end is left unread.
                while (stream.Position + (bigLengths ? 12 : 8) <= fileLength)
                {
                    // Throws when a chunk's length overruns the file, and the catch below turns
                    // that into NotRead.
                    var chunk = ReadChunk(reader, bigLengths, fileLength);
                    if (chunk.Typecode == EndOfFile) break;
                    // A short chunk has no body, and ReadChunk already left the position just past
                    // its value.
                    if (chunk.Short) continue;

                    // The table readers may stop partway through their table. The seek to BodyEnd
                    // at the bottom of the loop always resumes at the next top-level chunk and
                    // steps over unknown chunks whole.
                    if (chunk.Typecode == SettingsTable) ReadUnits(reader, bigLengths, chunk.BodyEnd, table);
                    else if (chunk.Typecode == LayerTable)
                    {
                        ReadLayers(reader, bigLengths, chunk.BodyEnd, table.Layers);
                        // Indexes the layers by their layer index so the object table can be
                        // matched against them.
                        foreach (var layer in table.Layers) byLayerIndex[layer.Index] = layer;
                        haveLayers = true;
                    }
                    else if (chunk.Typecode == ObjectTable)
                    {
                        // Objects are matched against the layers indexed so far. If the object
                        // table comes before the layer table, every object lands in
                        // ObjectsOnUnknownLayer.
                        ReadObjects(reader, bigLengths, chunk.BodyEnd, table, byLayerIndex);
                        table.ObjectsRead = true;
                    }
                    stream.Position = chunk.BodyEnd;
                }
                // A file with units but no layer table still returns its UnitSystem along with
                // NotRead.
                if (!haveLayers)
                {
                    table.NotRead = "the file has no layer table";
                    return table;
                }
                ResolvePaths(table.Layers);
                return table;
            }
            catch (Exception ex)
            {
                // The new Table drops any layers and counts gathered before the failure but keeps
                // the archive version and any unit already read. UnitsNotRead becomes the parse
                // error only when no unit was read.
                return new Table
                {
                    ArchiveVersion = table.ArchiveVersion,
                    NotRead = "the 3DM layer table could not be parsed (" + ex.Message + ")",
                    UnitSystem = table.UnitSystem,
                    UnitsNotRead = table.UnitSystem >= 0 ? null : "the 3DM file could not be parsed (" + ex.Message + ")",
                };
            }
        }

        /// <summary>
        /// One chunk header as ReadChunk reads it. BodyStart is the position just past the header,
        /// and for a short chunk it is also BodyEnd.
        /// </summary>
        private struct Chunk
        {
            public uint Typecode;
            public long Value;          // length for a big chunk, the value for a short one
            public bool Short;
            public long BodyStart;
            public long BodyEnd;        // exclusive
        }

        /// <summary>
        /// Reads the typecode and the 8- or 4-byte value, leaving the stream at the body start. A
        /// big chunk's length is checked against limit, the end of its container, so a bad length
        /// throws instead of letting a walk run past its parent. For example, a 12-byte header at
        /// 100 with length 40 gives BodyStart 112 and BodyEnd 152, which passes only if limit is at
        /// least 152.
        /// </summary>
        private static Chunk ReadChunk(BinaryReader reader, bool bigLengths, long limit)
        {
            var chunk = new Chunk { Typecode = reader.ReadUInt32() };
            // A 4-byte length is widened to long, so a negative value still fails the check below.
            chunk.Value = bigLengths ? reader.ReadInt64() : reader.ReadInt32();
            chunk.Short = (chunk.Typecode & 0x80000000) != 0;
            chunk.BodyStart = reader.BaseStream.Position;
            if (chunk.Short)
            {
                chunk.BodyEnd = chunk.BodyStart;
                return chunk;
            }
            if (chunk.Value < 0 || chunk.BodyStart + chunk.Value > limit)
                throw new InvalidDataException("chunk 0x" + chunk.Typecode.ToString("X8") + " runs past its container");
            chunk.BodyEnd = chunk.BodyStart + chunk.Value;
            return chunk;
        }

        // A big chunk's body ends in a 4-byte CRC when its typecode carries the CRC bit.
        private static long DataEnd(Chunk chunk)
        {
            // Record readers pass this, not BodyEnd, as their bound, so a CRC is never read as a
            // field. The walk loops still seek to BodyEnd to step past it.
            return (chunk.Typecode & 0x00008000) != 0 ? chunk.BodyEnd - 4 : chunk.BodyEnd;
        }

        // The settings table: one big chunk per record, of which the units-and-tolerances
        // one carries the unit.
        private static void ReadUnits(BinaryReader reader, bool bigLengths, long tableEnd, Table table)
        {
            // Walks the settings table's child chunks. On the units record it reads and returns at
            // once, leaving the stream mid-chunk; that is harmless because Read then seeks to the
            // table's BodyEnd.
            var stream = reader.BaseStream;
            while (stream.Position + (bigLengths ? 12 : 8) <= tableEnd)
            {
                var chunk = ReadChunk(reader, bigLengths, tableEnd);
                if (chunk.Typecode == EndOfTable) break;
                if (chunk.Short) continue;

                if (chunk.Typecode == UnitsAndTolerances)
                {
                    // The record starts with an int32 version (1xx), then the
                    // int32 unit system code.
                    if (DataEnd(chunk) - chunk.BodyStart < 8)
                    {
                        // Two int32 values need 8 bytes before any CRC, so a shorter record leaves
                        // UnitSystem at -1.
                        table.UnitsNotRead = "the units record is too short";
                        return;
                    }
                    var version = reader.ReadInt32();
                    // Only versions 100 to 199 are taken as this layout. Any other version leaves
                    // the unit unread instead of reading a field that may sit elsewhere.
                    if (version < 100 || version >= 200)
                    {
                        table.UnitsNotRead = "the units record has an unknown version (" + version + ")";
                        return;
                    }
                    var code = reader.ReadInt32();
                    // Codes outside 0 to 255 are rejected. A code inside that range but missing
                    // from UnitTable is still stored, and UnitName names it 'unit code N'.
                    if (code < 0 || code > 0xFF)
                    {
                        table.UnitsNotRead = "the units record holds an unknown unit code (" + code + ")";
                        return;
                    }
                    table.UnitSystem = code;
                    table.UnitsNotRead = null;
                    return;
                }
                stream.Position = chunk.BodyEnd;
            }
        }

        // The layer record is a big-chunk object whose child is a class chunk; the class
        // chunk holds the class-data chunk with the layer's fields.
        private static void ReadLayers(BinaryReader reader, bool bigLengths, long tableEnd, List<Layer> layers)
        {
            // Collects one Layer per layer record, in file order. A record whose class data is
            // missing or has a major version other than 1 gives null and is skipped.
            var stream = reader.BaseStream;
            while (stream.Position + (bigLengths ? 12 : 8) <= tableEnd)
            {
                var chunk = ReadChunk(reader, bigLengths, tableEnd);
                if (chunk.Typecode == EndOfTable) break;
                if (chunk.Short) continue;

                if (chunk.Typecode == LayerRecord && layers.Count < MaxLayers)
                {
                    // The bound leaves out the record's CRC, so the nested walk cannot read into
                    // it.
                    var layer = ReadLayerRecord(reader, bigLengths, DataEnd(chunk));
                    if (layer != null) layers.Add(layer);
                }
                stream.Position = chunk.BodyEnd;
            }
        }

        /// <summary>
        /// Searches the record for a ClassChunk and, inside it, for the first ClassData chunk, and
        /// returns the parsed layer at once. Other chunks at either level are stepped over. Returns
        /// null when no class data is found.
        /// </summary>
        private static Layer ReadLayerRecord(BinaryReader reader, bool bigLengths, long recordEnd)
        {
            var stream = reader.BaseStream;
            while (stream.Position + (bigLengths ? 12 : 8) <= recordEnd)
            {
                var chunk = ReadChunk(reader, bigLengths, recordEnd);
                if (chunk.Short) { stream.Position = chunk.BodyEnd; continue; }
                if (chunk.Typecode == ClassChunk)
                {
                    while (stream.Position + (bigLengths ? 12 : 8) <= chunk.BodyEnd)
                    {
                        // Bounded by the class chunk's BodyEnd, so class data claiming to run past
                        // it throws.
                        var data = ReadChunk(reader, bigLengths, chunk.BodyEnd);
                        if (!data.Short && data.Typecode == ClassData)
                            return ParseLayer(reader, DataEnd(data));
                        stream.Position = data.BodyEnd;
                    }
                }
                stream.Position = chunk.BodyEnd;
            }
            return null;
        }

        // The layer's class data:
        //    version byte (major << 4 | minor); only major 1 is read
        //    int32 mode (1 = hidden, 2 = locked)
        //    int32 layer index
        //    int32 * 4, int16 * 2, double * 2, not used here
        //    wstring name, a count of UTF-16 chars
        //    minor 1: byte on flag
        //    minor 2: int32
        //    minor 3: int32, double
        //    minor 4: byte locked flag
        //    minor 5: 16-byte id
        //    minor 6: 16-byte parent id
        // A sub-layer's parent is reached through the parent id.
        private static Layer ParseLayer(BinaryReader r, long dataEnd)
        {
            // A version the reader does not recognise is left unread.
            var version = r.ReadByte();
            // Splits the version byte into two halves. For example, 0x15 gives major 1 and minor
            // 5, so fields up to the id are read but no parent id.
            var major = version >> 4;
            var minor = version & 0x0F;
            if (major != 1) return null;

            // The mode gives the starting on and locked flags, which the later minor-version
            // fields may override.
            var mode = r.ReadInt32();       // 1 = hidden, 2 = locked
            var layer = new Layer
            {
                Index = r.ReadInt32(),      // layer index
            };
            // These fields are read only to move past them; their values are thrown away.
            r.ReadInt32();
            r.ReadInt32();
            r.ReadInt32();
            r.ReadInt32();
            r.ReadInt16();
            r.ReadInt16();
            r.ReadDouble();
            r.ReadDouble();
            // Bounded by dataEnd, so a name length that overruns the record throws, and the whole
            // parse fails through Read's catch.
            layer.Name = ReadWString(r, dataEnd);

            // Mode 1 turns the layer off, and mode 2 locks it while leaving it on. Any other mode
            // leaves it on and unlocked.
            bool on = mode != 1, locked = mode == 2;
            // Each optional field is read only when the minor version includes it and its bytes
            // fit before dataEnd, so a short record keeps the defaults.
            if (minor >= 1 && r.BaseStream.Position < dataEnd) on = r.ReadByte() != 0;
            if (minor >= 2 && r.BaseStream.Position + 4 <= dataEnd) r.ReadInt32();
            if (minor >= 3 && r.BaseStream.Position + 12 <= dataEnd) { r.ReadInt32(); r.ReadDouble(); }
            if (minor >= 4 && r.BaseStream.Position < dataEnd) locked = r.ReadByte() != 0;
            // Both ids are read the same way and are only compared with each other in
            // ResolvePaths.
            if (minor >= 5 && r.BaseStream.Position + 16 <= dataEnd) layer.Id = new Guid(r.ReadBytes(16));
            if (minor >= 6 && r.BaseStream.Position + 16 <= dataEnd) layer.ParentId = new Guid(r.ReadBytes(16));
            layer.On = on;
            layer.Locked = locked;
            return layer;
        }

        /// <summary>
        /// Returns the text up to its first NUL. For example, a count of 4 holding 'Top' and a NUL
        /// reads 8 bytes and returns 'Top'.
        /// </summary>
        private static string ReadWString(BinaryReader r, long dataEnd)
        {
            var count = r.ReadInt32();      // length in characters, not bytes
            // A count of zero or less gives an empty name and reads nothing more.
            if (count <= 0) return "";
            // 2L keeps the byte length a long, so a very large count cannot overflow int before
            // the bound check.
            if (r.BaseStream.Position + 2L * count > dataEnd) throw new InvalidDataException("a layer name runs past its record");
            var raw = r.ReadBytes(2 * count);
            var text = Encoding.Unicode.GetString(raw);
            var end = text.IndexOf('\0');
            return end >= 0 ? text.Substring(0, end) : text;
        }

        // Every object's attributes carry the layer index the object draws on. The
        // attributes open with:
        //    8 bits     version
        //    16 bytes   object id
        //    32 bits    layer index
        private static void ReadObjects(BinaryReader reader, bool bigLengths, long tableEnd, Table table, Dictionary<int, Layer> layers)
        {
            // Counts each object record once in table.Objects and once against its layer, also
            // keyed by its type. A record with no type chunk is counted under type 0.
            var stream = reader.BaseStream;
            while (stream.Position + (bigLengths ? 12 : 8) <= tableEnd)
            {
                var chunk = ReadChunk(reader, bigLengths, tableEnd);
                if (chunk.Typecode == EndOfTable) break;
                if (chunk.Short) continue;
                if (chunk.Typecode == ObjectRecord)
                {
                    table.Objects++;
                    int type;
                    // Bounded by DataEnd, so the attribute read never reaches the record's CRC.
                    // The seek to BodyEnd below then steps past whatever ObjectLayer left unread.
                    var layerIndex = ObjectLayer(reader, bigLengths, DataEnd(chunk), out type);
                    Layer layer;
                    if (layers.TryGetValue(layerIndex, out layer))
                    {
                        layer.Objects++;
                        long n;
                        // TryGetValue leaves n at 0 for a type not seen before, so the first such
                        // object sets its count to 1.
                        layer.ObjectTypes.TryGetValue(type, out n);
                        layer.ObjectTypes[type] = n + 1;
                    }
                    else table.ObjectsOnUnknownLayer++;
                }
                stream.Position = chunk.BodyEnd;
            }
        }

        // The layer index comes off the object's attributes chunk; the type comes off
        // the object record's short type chunk, whose value is the object's ON_ObjectType bit.
        private static int ObjectLayer(BinaryReader reader, bool bigLengths, long recordEnd, out int objectType)
        {
            // Stays 0 when the record has no type chunk, or when the type chunk comes after the
            // attributes, because the method returns as soon as it reads the layer index.
            objectType = 0;
            var stream = reader.BaseStream;
            while (stream.Position + (bigLengths ? 12 : 8) <= recordEnd)
            {
                var chunk = ReadChunk(reader, bigLengths, recordEnd);
                // A short chunk's value is the type itself, already read by ReadChunk; the cast
                // keeps the low 32 bits of the long.
                if (chunk.Short) { if (chunk.Typecode == ObjectRecordType) objectType = (int)chunk.Value; continue; }
                if (chunk.Typecode != ObjectAttributes) { stream.Position = chunk.BodyEnd; continue; }
                // 21 bytes cover the version byte, the 16-byte id and the 4-byte index. With
                // fewer, it returns -1, and ReadObjects counts the object on an unknown layer
                // unless some layer has index -1.
                if (DataEnd(chunk) - chunk.BodyStart < 21) return -1;
                reader.ReadByte();          // version
                reader.ReadBytes(16);       // object id
                return reader.ReadInt32();  // layer index
            }
            return -1;
        }

        /// <summary>The count of objects of the given types on a layer.</summary>
        public static long Count(Layer layer, params int[] types)
        {
            // Adds up the per-type counts for the given types; a missing type adds 0, and passing
            // no types gives 0. For example, types TypeAnnotation and TypeTextDot on a layer with
            // 3 annotations and 2 dots give 5.
            long n = 0;
            foreach (var type in types)
            {
                long c;
                if (layer.ObjectTypes.TryGetValue(type, out c)) n += c;
            }
            return n;
        }

        /// <summary>
        /// Fills FullPath and Shown for each layer by following ParentId upward through layers
        /// indexed by Id. Only the first layer with a given id is indexed, and a layer with no id
        /// cannot be a parent.
        /// </summary>
        private static void ResolvePaths(List<Layer> layers)
        {
            var byId = new Dictionary<Guid, Layer>();
            foreach (var layer in layers)
                if (layer.Id != Guid.Empty && !byId.ContainsKey(layer.Id)) byId[layer.Id] = layer;

            foreach (var layer in layers)
            {
                var names = new List<string> { layer.Name };
                var shown = layer.On;
                // seen stops the walk at a cycle. For example, layer A with parent B whose parent
                // is A gets the path 'B::A'.
                var seen = new HashSet<Guid> { layer.Id };
                var node = layer;
                Layer parent;
                // The walk also stops at a parent id that names no layer, so the path then begins
                // at the highest ancestor found.
                while (node.ParentId != Guid.Empty && byId.TryGetValue(node.ParentId, out parent) && seen.Add(parent.Id))
                {
                    names.Add(parent.Name);
                    // An ancestor that is off makes the layer not shown, so an on layer under an
                    // off parent gets Shown false.
                    shown = shown && parent.On;
                    node = parent;
                }
                // Names were gathered child first, so reversing puts the root first, for example
                // 'Site::Walls'.
                names.Reverse();
                layer.FullPath = string.Join("::", names);
                layer.Shown = shown;
            }
        }

        /// <summary>The layer table in the shape the inspector reports, busiest layers first.</summary>
        public static Dictionary<string, object> Describe(Table table, int max)
        {
            // A null table gives an empty dictionary.
            var d = new Dictionary<string, object>();
            if (table == null) return d;

            // Units are reported even when the layers were not read, because the two are read
            // separately.
            if (table.UnitSystem >= 0)
            {
                d["units"] = UnitName(table.UnitSystem);
                d["unitSystem"] = UnitEnumName(table.UnitSystem);
                // mmPerUnit is left out for codes that are not length units, where MmPerUnit
                // returns 0.
                var scale = MmPerUnit(table.UnitSystem);
                if (scale > 0) d["mmPerUnit"] = scale;
            }
            else
                d["unitsNotRead"] = table.UnitsNotRead;

            // Returns early, so a failed layer read reports no layer counts.
            if (table.NotRead != null)
            {
                d["layersNotRead"] = table.NotRead;
                return d;
            }

            d["layerCount"] = table.Layers.Count;
            if (table.ObjectsRead) d["objectCount"] = table.Objects;

            // Busiest first; a layer that holds nothing is counted, not listed one by one.
            var busy = table.Layers.Where(x => x.Objects > 0 || !x.Shown)
                .OrderByDescending(x => x.Objects)
                .ThenBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase)
                .Take(max)
                .Select(x =>
                {
                    // Each listed layer reports Shown, not On, so a layer switched on under an off
                    // parent is listed as off. locked appears only when true. max caps the list,
                    // and a max of 0 or less lists none.
                    var e = new Dictionary<string, object>
                    {
                        ["layer"] = x.FullPath,
                        ["objects"] = x.Objects,
                        ["on"] = x.Shown,
                    };
                    if (x.Locked) e["locked"] = true;
                    return e;
                })
                .ToList();
            d["layers"] = busy;

            // Layers that are empty and shown are only counted here. Layers that are empty but not
            // shown are in the list above, with 0 objects.
            int empty = table.Layers.Count(x => x.Objects == 0 && x.Shown);
            if (empty > 0) d["emptyLayers"] = empty;

            // Takes only layers that are not shown yet hold objects; the object total in the
            // sentence is the sum over them.
            var off = table.Layers.Where(x => !x.Shown && x.Objects > 0).ToList();
            if (off.Count > 0)
                d["offLayersWithObjects"] = off.Count + " layer(s) holding " + off.Sum(x => x.Objects)
                    + " object(s) are off in Rhino; Revit's 3DM import has left such objects out.";
            return d;
        }

        // Rhino's unit systems by code: the enum name, a readable name, and the
        // millimetres one unit stands for (0 when it is not a length unit).
        private static readonly Dictionary<int, UnitInfo> UnitTable = new Dictionary<int, UnitInfo>
        {
            [0]   = new UnitInfo("None",            "no units",      0),
            [1]   = new UnitInfo("Microns",         "microns",       0.001),
            [2]   = new UnitInfo("Millimeters",     "millimetres",   1),
            [3]   = new UnitInfo("Centimeters",     "centimetres",   10),
            [4]   = new UnitInfo("Meters",          "metres",        1000),
            [5]   = new UnitInfo("Kilometers",      "kilometres",    1000000),
            [6]   = new UnitInfo("Microinches",     "microinches",   0.0000254),
            [7]   = new UnitInfo("Mils",            "mils",          0.0254),
            [8]   = new UnitInfo("Inches",          "inches",        25.4),
            [9]   = new UnitInfo("Feet",            "feet",          304.8),
            [10]  = new UnitInfo("Miles",           "miles",         1609344),
            [11]  = new UnitInfo("CustomUnits",     "custom units",  0),
            [12]  = new UnitInfo("Angstroms",       "angstroms",     0.0000001),
            [13]  = new UnitInfo("Nanometers",      "nanometres",    0.000001),
            [14]  = new UnitInfo("Decimeters",      "decimetres",    100),
            [15]  = new UnitInfo("Dekameters",      "decametres",    10000),
            [16]  = new UnitInfo("Hectometers",     "hectometres",   100000),
            [17]  = new UnitInfo("Megameters",      "megametres",    1000000000),
            [18]  = new UnitInfo("Gigameters",      "gigametres",    1000000000000),
            [19]  = new UnitInfo("Yards",           "yards",         914.4),
            [20]  = new UnitInfo("PrinterPoints",   "printer points", 25.4 / 72),
            [21]  = new UnitInfo("PrinterPicas",    "printer picas", 25.4 / 6),
            [22]  = new UnitInfo("NauticalMiles",   "nautical miles", 1852000),
            [23]  = new UnitInfo("AstronomicalUnits", "astronomical units", 149597870700000.0),
            [24]  = new UnitInfo("LightYears",      "light years",   9.4607304725808e18),
            [25]  = new UnitInfo("Parsecs",         "parsecs",       3.08567758149137e19),
            [255] = new UnitInfo("Unset",           "unset units",   0),
        };

        /// <summary>
        /// One row of UnitTable; its three fields are fixed when it is built.
        /// </summary>
        private sealed class UnitInfo
        {
            public readonly string Enum; public readonly string Name; public readonly double MmPerUnit;
            public UnitInfo(string enumName, string name, double mmPerUnit)
            { Enum = enumName; Name = name; MmPerUnit = mmPerUnit; }
        }

        /// <summary>
        /// A code not in UnitTable falls back to text with the number, so any code ReadUnits stores
        /// still gets a name.
        /// </summary>
        public static string UnitEnumName(int code) { UnitInfo u; return UnitTable.TryGetValue(code, out u) ? u.Enum : "code " + code; }
        public static string UnitName(int code) { UnitInfo u; return UnitTable.TryGetValue(code, out u) ? u.Name : "unit code " + code; }
        /// <summary> Millimetres per Rhino unit; 0 when the code is not a length unit. </summary>
        public static double MmPerUnit(int code) { UnitInfo u; return UnitTable.TryGetValue(code, out u) ? u.MmPerUnit : 0; }

        /// <summary>
        /// The Rhino unit code that Revit's import-units text names, or -1 when the
        /// text names none.
        /// </summary>
        public static int RevitUnitCode(string text)
        {
            // Null, empty or blank text names no unit.
            if (string.IsNullOrWhiteSpace(text)) return -1;
            var t = text.Trim().ToLowerInvariant();
            // These words are tested first and return -1, so 'survey feet' is not taken as feet
            // and 'microinches' is not taken as inches.
            if (t.Contains("survey") || t.Contains("custom") || t.Contains("micro")) return -1;
            if (t.Contains("millim") || t == "mm") return 2;
            if (t.Contains("centim") || t == "cm") return 3;
            if (t.Contains("decim") || t == "dm") return 14;
            if (t.Contains("kilom") || t == "km") return 5;
            if (t.Contains("inch") || t == "in") return 8;
            if (t.Contains("feet") || t.Contains("foot") || t == "ft") return 9;
            if (t.Contains("yard") || t == "yd") return 19;
            if (t.Contains("mile")) return 10;
            // Metres are tested last because 'millimeters', 'centimeters', 'decimeters' and
            // 'kilometers' all contain 'meter'; testing it earlier would map them all to 4.
            if (t.Contains("meter") || t.Contains("metre") || t == "m") return 4;
            return -1;
        }

        /// <summary>
        /// Whether Revit will import this file in the unit it declares, and whether
        /// the view's link out-of-range verdict would therefore be about a dimension
        /// the user can act on. Consistent is null when the check does not apply
        /// (the file's own unit could not be read, so Revit's reading stands).
        /// </summary>
        public sealed class UnitsCheck
        {
            /// <summary>
            /// True when the units agree at scale 1, false when a scale factor or a unit mismatch
            /// changes sizes, and null otherwise. Fields repeats it under 'consistent'.
            /// </summary>
            public bool? Consistent;
            public string Sentence;
            public readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        }

        public static UnitsCheck CheckUnits(Table table, string revitUnitsText, double? revitScale)
        {
            var inv = CultureInfo.InvariantCulture;
            // Picks one of five sentences by testing, in order: the file's unit has no millimetre
            // size, the scale factor is not 1, the unit sizes differ, the units match, or Revit's
            // unit text names no known unit.
            var result = new UnitsCheck();
            var fileUnitCode = table != null ? table.UnitSystem : -1;
            // fileMm is 0 both when no unit was read and when the code has no millimetre size, so
            // either case goes to the first branch.
            var fileMm = fileUnitCode >= 0 ? MmPerUnit(fileUnitCode) : 0;
            var revitCode = RevitUnitCode(revitUnitsText);
            var revitMm = revitCode >= 0 ? MmPerUnit(revitCode) : 0;
            // A scale within 1e-6 of 1 counts as unscaled, so a factor stored as 0.9999999 does
            // not take the scale branch.
            var scaled = revitScale.HasValue && Math.Abs(revitScale.Value - 1.0) >= 1e-6;

            result.Fields["fileUnits"] = fileUnitCode >= 0 ? UnitName(fileUnitCode) : null;
            // A null table, or a table with no reason, gets the generic text.
            if (fileUnitCode < 0) result.Fields["fileUnitsNotRead"] = table != null && table.UnitsNotRead != null ? table.UnitsNotRead : "the file was not read";
            result.Fields["revitImportUnits"] = string.IsNullOrWhiteSpace(revitUnitsText) ? null : revitUnitsText.Trim();
            result.Fields["revitScaleFactor"] = revitScale.HasValue ? (object)revitScale.Value : null;

            // Builds an optional closing clause. For example, text 'Feet' with scale 2 gives "
            // Revit's import units read 'Feet', scale factor 2." With neither, it stays empty and
            // no period is added.
            var revitContext = (string.IsNullOrWhiteSpace(revitUnitsText) ? "" : " Revit's import units read '" + revitUnitsText.Trim() + "'")
                + (revitScale.HasValue ? ((string.IsNullOrWhiteSpace(revitUnitsText) ? " Revit's" : ",") + " scale factor " + revitScale.Value.ToString("0.######", inv)) : "");
            if (revitContext.Length > 0) revitContext += ".";

            // Without a millimetre size for the file's unit no ratio can be formed, so the verdict
            // stays null whatever Revit reports.
            if (fileMm <= 0)
            {
                var fileAsks = fileUnitCode < 0
                    ? "The Rhino file's units could not be read (" + result.Fields["fileUnitsNotRead"] + ")"
                    : "The Rhino file declares " + UnitName(fileUnitCode) + ", not a length unit";
                result.Consistent = null;
                result.Sentence = fileAsks + ", so the sizes are Revit's reading of the file." + revitContext
                    + " Compare one known dimension with the Rhino model before relying on them.";
            }
            else if (scaled)
            {
                // The link type's Scale Factor rescales the whole model, so an
                // out-of-range verdict on it is about the link, not about the file.
                result.Consistent = false;
                result.Sentence = "Units disagree: the Rhino file declares " + UnitName(fileUnitCode)
                    + ", but Revit scales the import by " + revitScale.Value.ToString("0.######", inv)
                    + " (the link type's Scale Factor), so every size here is "
                    + revitScale.Value.ToString("0.######", inv) + " times the Rhino model's own.";
            }
            else if (revitCode >= 0 && revitMm > 0 && Math.Abs(revitMm / fileMm - 1.0) > 1e-9)
            {
                // The ratio is Revit's unit over the file's. For example, a metre file imported as
                // millimetres gives 1 / 1000 = 0.001. The 1e-9 tolerance keeps equal units from
                // being reported as different because of rounding.
                result.Consistent = false;
                result.Sentence = "Units disagree: the Rhino file declares " + UnitName(fileUnitCode)
                    + ", but Revit's import units read '" + revitUnitsText.Trim() + "', so every size here is "
                    + (revitMm / fileMm).ToString("0.######", inv) + " times the Rhino model's own. Set the link type's Import Units to "
                    + UnitName(fileUnitCode) + ".";
            }
            else if (revitCode >= 0)
            {
                // Reached when Revit's unit has the same millimetre size as the file's and the
                // scale is 1.
                result.Consistent = true;
                result.Sentence = "Units checked: the Rhino file declares " + UnitName(fileUnitCode)
                    + " and Revit imported it in " + UnitName(revitCode)
                    + " at scale 1, so the bounding box is the Rhino model's real size, however small or large; it is not a unit error.";
            }
            else
            {
                // Reached when Revit's unit text is blank or names no unit RevitUnitCode knows, so
                // only the file's own unit is reported.
                result.Consistent = null;
                result.Sentence = "The Rhino file declares " + UnitName(fileUnitCode)
                    + ", and Revit links a 3DM in the units it declares (ImportUnit.Default)." + revitContext
                    + " The bounding box is in mm, converted from Revit.";
            }
            // Set last, so Fields matches whichever branch was taken.
            result.Fields["consistent"] = result.Consistent;
            return result;
        }
    }
}
