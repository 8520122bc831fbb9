/*
 * Turns per-layer count rows into the dictionaries that the report returns and compares their
 * names with a Rhino layer table. ToRows filters, sorts, caps and converts the rows.
 * CompareWithRhino matches each row's name to Rhino layers through Normalize and Candidates,
 * writes the matching layer path or paths into the row in place, and tallies how many rows with
 * geometry name each Rhino layer name. That tally is then set against the Rhino layers that hold
 * objects, to list those that brought nothing into Revit. SharedLastNames draws a similar
 * conclusion from the row names alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Per-layer rows of an imported CAD file's geometry, and their comparison by name with the layer
    /// table of the Rhino file it came from.
    /// </summary>
    public static class CadLayerReport
    {
        /// <summary>Name reported for geometry whose graphics style is not a layer of the import.</summary>
        public const string NoLayerName = "(no layer: geometry on the import itself)";

        /// <summary>The rows with geometry, by objects, then faces, then name, capped at <paramref name="max"/>.</summary>
        public static List<Dictionary<string, object>> ToRows(IEnumerable<Row> rows, int max) => rows
            .Where(r => r.Objects > 0 || r.Faces > 0)
            .OrderByDescending(r => r.Objects).ThenByDescending(r => r.Faces)
            .ThenBy(r => r.Name ?? "", StringComparer.OrdinalIgnoreCase)
            .Take(max).Select(ToDictionary).ToList();

        /// <summary>A row in the per-layer list's shape; the id only when the row has one.</summary>
        public static Dictionary<string, object> ToDictionary(Row r)
        {
            // Curved faces are derived from the other counts and clamped at zero: 10 faces with 4
            // planar give 6.
            var row = new Dictionary<string, object>
            {
                { "name", r.Name },
                { "objects", r.Objects },
                { "faces", r.Faces },
                { "planarFaces", r.PlanarFaces },
                { "curvedFaces", Math.Max(0, r.Faces - r.PlanarFaces) },
                { "meshTriangles", r.MeshTriangles }
            };
            // Rows built by Layers have their Id cleared, so their dictionaries carry no id key.
            if (r.Id.HasValue)
            {
                row["id"] = r.Id.Value;
            }
            return row;
        }

        /// <summary>A name's letters and digits, lower-cased, for comparing names.</summary>
        public static string Normalize(string name)
        {
            // An empty result matches nothing in Candidates.
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                // Example: "Wall_Ext 2" normalizes to "wallext2".
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The Rhino layers a Revit layer name may stand for: those of the same name, or, failing that,
        /// those named as the Revit name without its trailing numbering.
        /// </summary>
        public static List<Rhino3dmLayers.Layer> Candidates(string revitName, IList<Rhino3dmLayers.Layer> rhino)
        {
            string n = Normalize(revitName);
            if (n.Length == 0 || rhino == null)
            {
                return new List<Rhino3dmLayers.Layer>();
            }
            // Every exact match is returned, because several Rhino layers can share one last name.
            var full = rhino.Where(l => Normalize(l.Name) == n).ToList();
            if (full.Count > 0)
            {
                return full;
            }
            // The name without its trailing digits.
            string stem = n.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            // Example: "Glass2" gives n "glass2" and stem "glass". A name made only of digits
            // leaves an empty stem, and a name with no trailing digits leaves the stem unchanged;
            // both give no candidates.
            if (stem.Length == 0 || stem.Length == n.Length)
            {
                return new List<Rhino3dmLayers.Layer>();
            }
            return rhino.Where(l => Normalize(l.Name) == stem).ToList();
        }

        /// <summary>
        /// Marks each row with the Rhino layer or layers it stands for, and returns notes on names
        /// shared by several Rhino layers and on Rhino layers with objects that brought no geometry.
        /// </summary>
        public static List<string> CompareWithRhino(List<Dictionary<string, object>> rows, Rhino3dmLayers.Table rhino, long noLayerObjects)
        {
            var notes = new List<string>();
            // Without rows or a readable, non-empty table there is nothing to compare: no notes
            // are returned and the rows are left untouched.
            if (rows == null || rhino == null || rhino.NotRead != null || rhino.Layers.Count == 0)
            {
                return notes;
            }
            var diversions = new Dictionary<string, int>(); // normalized name -> rows with geometry under it
            foreach (Dictionary<string, object> r in rows)
            {
                string name = r.TryGetValue("name", out object v) ? v as string : null;
                // Rows without a name, and the no-layer row, stand for no Rhino layer.
                if (name == null || name == NoLayerName)
                {
                    continue;
                }
                List<Rhino3dmLayers.Layer> candidates = Candidates(name, rhino.Layers);
                if (candidates.Count == 0)
                {
                    continue;
                }
                // For a row with geometry, the candidates are narrowed to Rhino layers that hold
                // objects when any do; otherwise all candidates are kept.
                if (Geometry(r) && candidates.Count(c => c.Objects > 0) >= 1)
                {
                    candidates = candidates.Where(c => c.Objects > 0).ToList();
                }
                // The row is marked in place, with a single path under rhinoLayer or a list under
                // rhinoLayers.
                if (candidates.Count == 1)
                {
                    r["rhinoLayer"] = candidates[0].FullPath;
                }
                else
                {
                    r["rhinoLayers"] = candidates.Select(c => c.FullPath).ToList();
                    string note = "'" + candidates[0].Name + "' is the last name of " + candidates.Count + " Rhino layers ("
                        + string.Join(", ", candidates.Select(c => c.FullPath)) + "); Revit names them '"
                        + candidates[0].Name + "', '" + candidates[0].Name + "1' and so on without saying which is which.";
                    // Several rows can produce the same note, and it is kept only once.
                    if (!notes.Contains(note))
                    {
                        notes.Add(note);
                    }
                }
                // Every candidate shares one normalized name, so the first one stands for all of
                // them in the tally.
                if (Geometry(r))
                {
                    string key = Normalize(candidates[0].Name);
                    diversions[key] = (diversions.TryGetValue(key, out int n) ? n : 0) + 1;
                }
            }

            // Rhino layers with objects, grouped by name, that fewer rows with geometry account for.
            var missing = new List<string>();
            int missingLayers = 0;
            // Groups the Rhino layers that have objects besides block instances by normalized
            // name. A group is reported when fewer rows with geometry name it than it has layers:
            // three Rhino "Glass" layers against two such rows report 1 missing as "1 of ...".
            foreach (var group in rhino.Layers.Where(l => OwnGeometry(l) > 0).GroupBy(l => Normalize(l.Name)))
            {
                var layers = group.ToList();
                int named = diversions.TryGetValue(group.Key, out int n) ? n : 0;
                if (named >= layers.Count)
                {
                    continue;
                }
                missingLayers += layers.Count - named;
                if (named == 0)
                {
                    missing.AddRange(layers.Select(Describe));
                }
                else
                {
                    missing.Add((layers.Count - named) + " of " + string.Join(", ", layers.Select(Describe))
                        + " (Revit shows " + named + " layer(s) named '" + layers[0].Name + "' with geometry)");
                }
            }
            if (missing.Count > 0)
            {
                var note = new StringBuilder();
                // Lists at most 20 entries and summarizes the rest as a count.
                note.Append("The Rhino file has objects on " + missingLayers + " layer(s) that brought no geometry into Revit: ")
                    .Append(string.Join("; ", missing.Take(20)))
                    .Append(missing.Count > 20 ? "; and " + (missing.Count - 20) + " more" : "")
                    .Append(". Revit's 3DM import has left out objects on layers that are off in Rhino, and text, dimensions and hatches.");
                // Geometry that arrived on no layer may account for some of them.
                if (noLayerObjects > 0)
                {
                    note.Append(" " + noLayerObjects + " object(s) arrived on no layer of the import and may be some of them.");
                }
                notes.Add(note.ToString());
            }
            return notes;
        }

        /// <summary>
        /// Revit names a 3DM layer by its last name and numbers repeats, so a row whose name is another
        /// row's name followed by digits is likely a second Rhino layer of that name. Inferred from the
        /// rows' own names alone.
        /// </summary>
        public static List<string> SharedLastNames(List<Dictionary<string, object>> rows)
        {
            var notes = new List<string>();
            if (rows == null)
            {
                return notes;
            }
            // Names of the rows, without empty names and the no-layer row.
            var names = rows.Select(r => r.TryGetValue("name", out object v) ? v as string : null)
                .Where(n => !string.IsNullOrEmpty(n) && n != NoLayerName).ToList();
            // The set ignores case, so rows "Glass" and "glass1" give a note on "glass1".
            var keys = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            foreach (string n in names)
            {
                // The name without its trailing digits.
                string stem = n.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                if (stem.Length != 0 && stem.Length != n.Length && keys.Contains(stem))
                {
                    notes.Add("'" + n + "' is likely a second Rhino layer named '" + stem + "' under a different parent layer: "
                        + "Revit names a 3DM layer by its last name only and numbers repeats. The Rhino file's layer table (inspect_local_file) shows the full names.");
                }
            }
            return notes;
        }

        /// <summary>A Rhino layer's objects, less its block instances.</summary>
        private static long OwnGeometry(Rhino3dmLayers.Layer l)
        {
            // Subtracts the block instances, so a Rhino layer that holds only block instances is
            // never reported as missing.
            return l.Objects - Rhino3dmLayers.Count(l, new[] { 4096 });
        }

        private static bool Geometry(Dictionary<string, object> row)
        {
            // A row has geometry when it counts objects or faces.
            return Count(row, "objects") > 0 || Count(row, "faces") > 0;
        }

        private static long Count(Dictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out object v) || v == null)
            {
                return 0;
            }
            try
            {
                // Values that cannot be converted read as zero instead of throwing.
                return Convert.ToInt64(v);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static string Describe(Rhino3dmLayers.Layer l)
        {
            // The layer's full path followed by its object count and, when they apply, the off
            // flag, the text count and the block-instance count.
            var parts = new List<string> { l.Objects + " object(s)" };
            if (!l.Shown)
            {
                parts.Add("off in Rhino");
            }
            long text = Rhino3dmLayers.Count(l, new[] { 512, 8192, 65536 });
            if (text > 0)
            {
                parts.Add(text + " text, dimension or hatch");
            }
            long references = Rhino3dmLayers.Count(l, new[] { 4096 });
            if (references > 0)
            {
                parts.Add(references + " block instance(s) not counted as missing");
            }
            return l.FullPath + " (" + string.Join(", ", parts) + ")";
        }

        /// <summary>One layer's counts; <see cref="Id"/> is the layer's id in the document the rows came from.</summary>
        public sealed class Row
        {
            /// <summary>
            /// Null for the rows built by Layers.
            /// </summary>
            public string Name;
            public long? Id;
            public long Objects;
            public long Faces;
            public long PlanarFaces;
            public long MeshTriangles;
        }
    }
}
