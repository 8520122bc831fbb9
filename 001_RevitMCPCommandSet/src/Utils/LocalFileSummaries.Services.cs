/*
 * Describes an attached local file without Revit: what its first bytes look like, the version of a
 * DWG, a summary of an ASCII DXF (layers, entity counts, the texts it carries), of an IFC (schema,
 * project, entity counts, names) and the layer table of a Rhino file, and whether Revit can link it.
 * Reading stops when the time budget runs out; the summary then says it is partial.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RevitMCPCommandSet.Services.Files;

#nullable disable
namespace RevitMCPCommandSet.Utils
{
    public static class LocalFileSummaries
    {
        /// <summary>The most characters of text a summary carries.</summary>
        private const int MaxTextChars = 20000;

        /// <summary>Extensions Revit links or imports (the link handler's list).</summary>
        private static readonly HashSet<string> Linkable = new HashSet<string>(StringComparer.Ordinal)
        { "dwg", "dxf", "dgn", "sat", "skp", "3dm", "obj", "ifc", "rvt" };

        /// <summary>A summary: details for the answer, the text read, and whether it was cut short.</summary>
        public sealed class Summary
        {
            public Dictionary<string, object> Details { get; set; } = new Dictionary<string, object>();
            public string Text { get; set; } = "";
            public bool Truncated { get; set; }
            public bool Partial { get; set; }
        }

        /// <summary>True for an extension link_local_file takes.</summary>
        public static bool IsLinkable(string ext) => ext != null && Linkable.Contains(ext.ToLowerInvariant());

        /// <summary>What can be done with a file of another kind.</summary>
        public static string OtherFileNote(string ext)
        {
            if (ext == "nwc" || ext == "nwd") return "A Navisworks file: Revit cannot link it; only its header is described.";
            if (IsLinkable(ext)) return "Revit can link or import this format with link_local_file.";
            return "Revit has no link or import for ." + (string.IsNullOrEmpty(ext) ? "(no extension)" : ext) + " files; only its first bytes are described.";
        }

        /// <summary>What the first bytes of the file look like.</summary>
        public static string Sniff(string path)
        {
            byte[] head = new byte[512];
            int n;
            using (var fs = File.OpenRead(path)) n = fs.Read(head, 0, head.Length);
            string ascii = Encoding.ASCII.GetString(head, 0, n);
            if (n >= 6 && Regex.IsMatch(ascii.Substring(0, 6), "^AC10[0-9]{2}$")) return "DWG";
            if (ascii.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal)) return "binary DXF";
            if (ascii.StartsWith("ISO-10303-21", StringComparison.Ordinal)) return "STEP (ISO-10303-21)";
            if (ascii.StartsWith("3D Geometry File Format ", StringComparison.Ordinal)) return "Rhino 3DM";
            if (n >= 8 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0) return "OLE compound file";
            if (n >= 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04) return "ZIP";
            if (n == 0) return "empty";
            bool text = head.Take(n).All(b => b == 9 || b == 10 || b == 13 || (b >= 32 && b != 127) );
            return text ? "text" : "binary";
        }

        /// <summary>The DWG's format version from its six-byte header.</summary>
        public static Dictionary<string, object> DescribeDwg(string path)
        {
            byte[] head = new byte[6];
            int n;
            using (var fs = File.OpenRead(path)) n = fs.Read(head, 0, 6);
            string code = Encoding.ASCII.GetString(head, 0, n);
            var releases = new Dictionary<string, string>
            {
                ["AC1009"] = "R11/R12", ["AC1012"] = "R13", ["AC1014"] = "R14", ["AC1015"] = "2000",
                ["AC1018"] = "2004", ["AC1021"] = "2007", ["AC1024"] = "2010", ["AC1027"] = "2013", ["AC1032"] = "2018",
            };
            return new Dictionary<string, object>
            {
                ["versionCode"] = code,
                ["release"] = releases.TryGetValue(code, out var r) ? r : "unknown",
                ["note"] = "DWG content is read by Revit when linked; link_local_file then read_cad_layers lists its layers.",
            };
        }

        /// <summary>Layers, entity counts per type and the texts of an ASCII DXF.</summary>
        public static Summary SummarizeDxf(string path, string name, TimeSpan budget)
        {
            var sw = Stopwatch.StartNew();
            var s = new Summary();
            var layers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var entities = new Dictionary<string, int>(StringComparer.Ordinal);
            var texts = new StringBuilder();
            string section = null, current = null;
            bool inLayerTable = false;
            using (var reader = new StreamReader(path, Encoding.UTF8, true))
            {
                while (true)
                {
                    if (sw.Elapsed > budget) { s.Partial = true; break; }
                    string codeLine = reader.ReadLine();
                    string value = reader.ReadLine();
                    if (codeLine == null || value == null) break;
                    if (!int.TryParse(codeLine.Trim(), out int code)) { s.Partial = true; break; }
                    value = value.Trim();
                    if (code == 0)
                    {
                        current = value;
                        if (value == "ENDSEC") { section = null; inLayerTable = false; }
                        else if (value == "EOF") break;
                        else if (section == "ENTITIES") entities[value] = entities.TryGetValue(value, out int c) ? c + 1 : 1;
                        continue;
                    }
                    if (code == 2 && current == "SECTION") { section = value; continue; }
                    if (code == 2 && current == "TABLE") { inLayerTable = value == "LAYER"; continue; }
                    if (code == 2 && inLayerTable && current == "LAYER") layers.Add(value);
                    if (code == 8 && section == "ENTITIES") layers.Add(value);
                    if ((code == 1 || code == 3) && section == "ENTITIES" && (current == "TEXT" || current == "MTEXT" || current == "ATTRIB"))
                    {
                        if (texts.Length + value.Length > MaxTextChars) s.Truncated = true;
                        else texts.AppendLine(value);
                    }
                }
            }
            s.Details["layers"] = layers.ToList();
            s.Details["layerCount"] = layers.Count;
            s.Details["entityCounts"] = entities.OrderByDescending(kv => kv.Value).ToDictionary(kv => kv.Key, kv => kv.Value);
            s.Details["entityCount"] = entities.Values.Sum();
            s.Text = texts.ToString();
            return s;
        }

        /// <summary>Schema, project name, entity counts and the names of the building elements of an IFC.</summary>
        public static Summary SummarizeIfc(string path, string name, TimeSpan budget)
        {
            var sw = Stopwatch.StartNew();
            var s = new Summary();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var texts = new StringBuilder();
            string schema = null, project = null;
            var entity = new Regex(@"^#\d+\s*=\s*(IFC[A-Z0-9_]+)\s*\((.*)$", RegexOptions.CultureInvariant);
            var quoted = new Regex(@"'([^']*)'", RegexOptions.CultureInvariant);
            foreach (string raw in File.ReadLines(path))
            {
                if (sw.Elapsed > budget) { s.Partial = true; break; }
                string line = raw.Trim();
                if (schema == null && line.StartsWith("FILE_SCHEMA", StringComparison.Ordinal))
                {
                    var m = quoted.Match(line);
                    if (m.Success) schema = m.Groups[1].Value;
                    continue;
                }
                var e = entity.Match(line);
                if (!e.Success) continue;
                string type = e.Groups[1].Value;
                counts[type] = counts.TryGetValue(type, out int c) ? c + 1 : 1;
                var strings = quoted.Matches(e.Groups[2].Value).Cast<Match>().Select(x => x.Groups[1].Value).ToList();
                // Attribute 3 of a rooted entity is its Name (GlobalId, OwnerHistory, Name, ...).
                string entityName = strings.Count >= 2 ? strings[1] : null;
                if (type == "IFCPROJECT" && project == null) project = entityName;
                if (!string.IsNullOrEmpty(entityName) && type != "IFCOWNERHISTORY")
                {
                    string lineText = type + ": " + entityName;
                    if (texts.Length + lineText.Length > MaxTextChars) s.Truncated = true;
                    else texts.AppendLine(lineText);
                }
            }
            s.Details["schema"] = schema;
            s.Details["project"] = project;
            s.Details["entityCount"] = counts.Values.Sum();
            s.Details["entityCounts"] = counts.OrderByDescending(kv => kv.Value).Take(50).ToDictionary(kv => kv.Key, kv => kv.Value);
            s.Text = texts.ToString();
            return s;
        }

        /// <summary>The Rhino file's units and layer table.</summary>
        public static Dictionary<string, object> Describe3dm(string path)
        {
            return Rhino3dmLayers.Describe(Rhino3dmLayers.Read(path), 200);
        }
    }
}
