/*
 * Parses, canonicalizes, hashes and compares the rule declaration without touching Revit, and the
 * handler calls these methods on the way in and out. NormalizeAction and DeclarationText check the
 * request first and return compact JSON text. Canonical and DeclarationId turn that text, or a
 * stored copy, into one stable form and its SHA-256. SetKind and Diff compare a stored text with a
 * given one on that canonical form, so two texts that differ only in key order, spacing or number
 * spelling count as equal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Declaration
{
    /// <summary>
    /// Pure policy around the project rule declaration document, with no Revit API:
    /// JSON parsing, canonical JSON, identity, set semantics, path-based diff and the
    /// reply dictionaries, so all of it runs without Revit.
    ///
    /// Canonical JSON — keys sorted by ordinal order at every depth, no whitespace,
    /// ECMAScript number form — hashes to DeclarationId; structural equality is on the
    /// canonical text, so key order and formatting never register as differences.
    /// </summary>
    public static class DeclarationStorePolicy
    {
        /// <summary>The declaration schema GUID.</summary>
        public const string SchemaGuid = "fdcee995-3bb7-4b82-a71a-7a0f296c1005";
        /// <summary>The schema name.</summary>
        public const string SchemaName = "GardetecProjectDeclaration";
        /// <summary>The vendor id.</summary>
        public const string VendorId = "Gardetec";
        /// <summary>The schema version this handler writes.</summary>
        public const int SchemaVersion = 1;
        /// <summary>The field holding the schema version.</summary>
        public const string FieldSchemaVersion = "SchemaVersion";
        /// <summary>The field holding the declaration text.</summary>
        public const string FieldDeclarationJson = "DeclarationJson";
        /// <summary>Every schema GUID this handler reads.</summary>
        public static readonly IReadOnlyList<string> ReaderSchemaGuids = new[] { SchemaGuid };
        /// <summary>The largest declaration, in characters, the handler will store.</summary>
        public const int MaxDeclarationChars = 1000000;
        /// <summary>The most diff entries returned.</summary>
        public const int MaxDiffEntries = 200;
        /// <summary>The recognised handler actions.</summary>
        public static readonly IReadOnlyList<string> Actions = new[] { ActionGet, ActionSet, ActionValidate, ActionDiff };
        /// <summary>action := "get".</summary>
        public const string ActionGet = "get";
        /// <summary>action := "set".</summary>
        public const string ActionSet = "set";
        /// <summary>action := "validate".</summary>
        public const string ActionValidate = "validate";
        /// <summary>action := "diff".</summary>
        public const string ActionDiff = "diff";
        // ---- Actions. -----------------------------------------------------------------------------------------------------

        /// <summary>
        /// The recognised actions, trimmed and lower-cased.
        /// </summary>
        public static string NormalizeAction(string action)
        {
            // A null action becomes empty text, which matches no action and throws. Input is
            // trimmed and lower-cased first, so "  GET " becomes "get"; the error message quotes
            // the input as it was received.
            string a = (action ?? "").Trim().ToLowerInvariant();
            // Contains uses ordinal string equality, so only the four exact lower-case names pass.
            if (!Actions.Contains(a))
                throw new ArgumentException(
                    "manage_project_declaration action must be one of: " + string.Join(", ", Actions)
                    + (string.IsNullOrWhiteSpace(action) ? " (none given)." : " (got '" + action + "')."));
            return a;
        }

        // ---- The declaration. An absent argument for an action that needs one is an
        // ---- error; an argument for the one that takes none is an error too.
        /// <summary>
        /// The given declaration rendered as compact JSON text, or null when the action takes none.
        /// Accepts a JSON object (preferred) or a string holding one (lenient for hand-typed MCP calls);
        /// a non-object root is refused.
        /// </summary>
        public static string DeclarationText(string action, JToken declaration)
        {
            // A JSON null token counts as no declaration, so a request carrying "declaration":
            // null is treated like one without the field.
            bool given = declaration != null && declaration.Type != JTokenType.Null;
            if (action == ActionGet)
            {
                // get refuses a declaration instead of ignoring it, and the message points the
                // caller to diff.
                if (given) throw new ArgumentException(
                    "get takes no declaration; to compare one with the stored declaration use action 'diff'.");
                return null;
            }
            if (!given)
                throw new ArgumentException(action + " requires a declaration (a JSON object, or a string holding one).");

            JToken root = declaration;
            // A string token is parsed as a JSON document of its own; its text must hold exactly
            // one JSON value with nothing after it.
            if (declaration.Type == JTokenType.String)
            {
                string text = declaration.Value<string>();
                if (string.IsNullOrWhiteSpace(text))
                    throw new ArgumentException(action + ": the declaration string is empty.");
                try { root = ParseStrict(text); }
                catch (JsonException ex) { throw new ArgumentException(action + ": the declaration string is not valid JSON (" + ex.Message + ")."); }
            }
            // Only an object root is kept, so an array, a number, or a string holding an array is
            // refused here.
            if (root.Type != JTokenType.Object)
                throw new ArgumentException(action + ": the declaration must be a JSON object, not " + root.Type + ".");

            // Formatting.None removes whitespace but keeps the key order as given. This compact
            // text is what gets stored and measured; the sorted canonical form is built separately
            // by Canonical, only for hashing and comparing.
            string canonical = root.ToString(Newtonsoft.Json.Formatting.None);
            // The limit counts .NET characters of the compact text, not UTF-8 bytes.
            if (canonical.Length > MaxDeclarationChars)
                throw new ArgumentException(action + ": the declaration is " + canonical.Length
                    + " characters; the limit is " + MaxDeclarationChars
                    + " (Revit recommends a few MB per file, so it is refused rather than truncated).");
            return canonical;
        }

        /// <summary>Parse one JSON document: no date parsing, floats as doubles, trailing content refused.</summary>
        public static JToken ParseStrict(string text)
        {
            // The reader's settings keep the canonical form faithful to the text. Date-like
            // strings stay strings rather than becoming dates, and every non-integer number
            // becomes a double, which WriteCanonical's Float case casts to.
            using (var tr = new JsonTextReader(new StringReader(text)))
            {
                tr.DateParseHandling = DateParseHandling.None;
                tr.FloatParseHandling = FloatParseHandling.Double;
                JToken t = JToken.ReadFrom(tr);
                // Reading to the end makes the reader throw a JsonReaderException, which is a
                // JsonException, so DeclarationText's catch turns it into an ArgumentException.
                while (tr.Read()) { } // any trailing content fails the parse ("additional text")
                return t;
            }
        }

        /// <summary>The canonical text of a declaration string (sorted keys, no whitespace, ECMAScript numbers).</summary>
        public static string Canonical(string json) => Canonical(ParseStrict(json));

        /// <summary>The canonical text of a parsed token.</summary>
        public static string Canonical(JToken token)
        {
            var sb = new StringBuilder();
            WriteCanonical(sb, token);
            return sb.ToString();
        }

        /// <summary>
        /// Walks the token depth-first and writes each kind in one fixed spelling; Canonical and
        /// the leaf comparison in DiffInto both depend on this output.
        /// </summary>
        private static void WriteCanonical(StringBuilder sb, JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    sb.Append('{');
                    bool first = true;
                    // Ordinal order compares UTF-16 code units, so "B" sorts before "a" whatever
                    // the current culture; the same order drives the diff's path order.
                    foreach (JProperty p in ((JObject)t).Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        // The two statements share a line, but first = false always runs; a comma
                        // goes before every property except the first.
                        if (!first) sb.Append(','); first = false;
                        // JsonConvert.ToString(string) returns the name quoted and escaped as a
                        // JSON string.
                        sb.Append(JsonConvert.ToString(p.Name)).Append(':');
                        WriteCanonical(sb, p.Value);
                    }
                    sb.Append('}');
                    break;
                case JTokenType.Array:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (JToken item in (JArray)t)
                    {
                        if (!firstItem) sb.Append(','); firstItem = false;
                        WriteCanonical(sb, item);
                    }
                    sb.Append(']');
                    break;
                case JTokenType.Integer:
                    // Integers are written from their own value in invariant culture, so no
                    // culture's digit grouping or sign style can reach the hash.
                    sb.Append(Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture));
                    break;
                case JTokenType.Float:
                    // A parsed 1.0 is a Float; JsNumber writes it as "1", the same text as the
                    // integer 1, so the two compare equal.
                    sb.Append(JsNumber((double)((JValue)t).Value));
                    break;
                case JTokenType.String:
                    sb.Append(JsonConvert.ToString((string)((JValue)t).Value));
                    break;
                case JTokenType.Boolean:
                    sb.Append((bool)((JValue)t).Value ? "true" : "false");
                    break;
                // Undefined is written as null too, so both canonicalize to the same text.
                case JTokenType.Null:
                case JTokenType.Undefined:
                    sb.Append("null");
                    break;
                default:
                    // Any other token type is written as a quoted JSON string of its ToString()
                    // text.
                    sb.Append(JsonConvert.ToString(t.ToString()));
                    break;
            }
        }

        /// <summary>
        /// ECMAScript's Number::toString, which is what JSON.stringify uses for numbers: the
        /// shortest round-trip digits, then fixed notation while the decimal exponent stays in
        /// [-6, 21), exponent form otherwise. Integers never reach here; they are written verbatim.
        /// </summary>
        public static string JsNumber(double d)
        {
            // The check runs before any formatting, so canonicalizing a declaration that holds NaN
            // or Infinity throws instead of producing text.
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new ArgumentException("a declaration cannot carry NaN or Infinity.");
            // -0 == 0 is true in C#, so negative zero takes this branch too.
            if (d == 0) return "0"; // "-0" also normalizes to "0", as in JavaScript
            string sign = d < 0 ? "-" : "";
            // The sign is split off here so the digit handling below only ever sees a positive
            // round-trip ("R") string in invariant culture.
            string r = Math.Abs(d).ToString("R", CultureInfo.InvariantCulture);
            int exp = 0;
            int e = r.IndexOfAny(new[] { 'E', 'e' });
            // The exponent from "R" looks like "E-07" or "E+21", and int.Parse accepts the leading
            // sign. For 1.5e-7, r = "1.5E-07" gives exp = -7 and r = "1.5".
            if (e >= 0) { exp = int.Parse(r.Substring(e + 1), CultureInfo.InvariantCulture); r = r.Substring(0, e); }
            int dot = r.IndexOf('.');
            string digits = dot < 0 ? r : r.Remove(dot, 1);
            // point is how many of the digits come before the decimal point. For "1.5" with exp
            // -7, digits = "15" and point = 1 - 7 = -6.
            int point = (dot < 0 ? r.Length : dot) + exp; // the decimal point sits after these many digits
            // Leading zeros are dropped and point moves left by the same count. For 0.05, "005"
            // with point 1 becomes "5" with point -1.
            int lead = digits.Length - digits.TrimStart('0').Length;
            digits = digits.TrimStart('0');
            point -= lead;
            // Trailing zeros are dropped here and added back by the integer branch when needed.
            // 100.0 gives digits "1" with point 3.
            digits = digits.TrimEnd('0');
            int n = digits.Length;
            // This is the integer form: 100.0 gives "1" padded to "100". 1e21 has point 22 and
            // falls through to the exponent form.
            if (n <= point && point <= 21) return sign + digits + new string('0', point - n);
            // The decimal point falls inside the digits: 123.45 has digits "12345" and point 3,
            // giving "123.45".
            if (0 < point && point <= 21) return sign + digits.Substring(0, point) + "." + digits.Substring(point);
            // This handles small magnitudes. 0.000001 has point -5 and gives "0.000001", while
            // 1.5e-7 has point -6 and goes on to exponent form.
            if (-6 < point && point <= 0) return sign + "0." + new string('0', -point) + digits;
            // One digit stays before the point, so the exponent is point - 1. 1.5e-7 gives expo -7
            // and "1.5e-7", and 1e21 gives "1e+21".
            int expo = point - 1;
            string es = (expo < 0 ? "-" : "+") + Math.Abs(expo).ToString(CultureInfo.InvariantCulture);
            return sign + (n == 1 ? digits : digits.Substring(0, 1) + "." + digits.Substring(1)) + "e" + es;
        }

        /// <summary>SHA-256 of the UTF-8 text, lowercase hex.</summary>
        public static string Sha256Hex(string text)
        {
            // A null text is hashed like an empty string. The result is 64 lowercase hex
            // characters, two per digest byte.
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))
                    .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>The DeclarationId of a declaration given as text: canonicalize then hash.</summary>
        public static string DeclarationId(string json) => Sha256Hex(Canonical(json));

        /// <summary>What set will do to the stored declaration, ahead of doing it.</summary>
        public static string SetKind(string storedJson, string givenJson)
        {
            // Without a stored text there is nothing to compare. Otherwise {"b":1,"a":2} and
            // {"a":2,"b":1.0} both become {"a":2,"b":1}, giving "unchanged".
            if (storedJson == null) return "created";
            return Canonical(storedJson) == Canonical(givenJson) ? "unchanged" : "replaced";
        }

        // ---- Diff: path-based, over the parsed forms. An added or removed property
        // ---- carries the whole subtree; an array diffs by index.

        /// <summary>One difference between the stored declaration and the given one.</summary>
        public sealed class DiffEntry
        {
            /// <summary>Path to the differing value: "$" for the root, ".name" per property, "[i]" per array index.</summary>
            public string Path { get; set; }
            /// <summary>"added" | "removed" | "changed".</summary>
            public string Kind { get; set; }
            /// <summary>The stored value at Path; null for "added".</summary>
            public JToken Stored { get; set; }
            /// <summary>The given value at Path; null for "removed".</summary>
            public JToken Given { get; set; }

            /// <summary>The entry as a reply dictionary.</summary>
            public Dictionary<string, object> ToDictionary() => new Dictionary<string, object>
            {
                ["path"] = Path,
                ["kind"] = Kind,
                ["stored"] = Stored,
                ["given"] = Given,
            };
        }

        /// <summary>The differences between the two declarations, in key order; at most <paramref name="max"/> returned, <paramref name="total"/> the whole count.</summary>
        public static List<DiffEntry> Diff(string storedJson, string givenJson, out int total, int max = DeclarationStorePolicy.MaxDiffEntries)
        {
            // Entries come out depth-first in path order: properties in ordinal order and array
            // items by index.
            var entries = new List<DiffEntry>();
            DiffInto(entries, "$", ParseStrict(storedJson), ParseStrict(givenJson));
            // total is counted before truncation, so a caller can report how many were left out of
            // the list.
            total = entries.Count;
            return entries.Take(max).ToList();
        }

        /// <summary>
        /// Recursion receives C# null for a missing property or array slot; a JSON null value is a
        /// JValue, so {"a":null} against {} gives a "removed" entry carrying that null.
        /// </summary>
        private static void DiffInto(List<DiffEntry> into, string path, JToken stored, JToken given)
        {
            if (stored == null)
            {
                into.Add(new DiffEntry { Path = path, Kind = "added", Given = given });
                return;
            }
            if (given == null)
            {
                into.Add(new DiffEntry { Path = path, Kind = "removed", Stored = stored });
                return;
            }
            if (stored.Type == JTokenType.Object && given.Type == JTokenType.Object)
            {
                var so = (JObject)stored;
                var go = (JObject)given;
                // The union visits each property name once, whichever side it appears on, building
                // paths such as "$.rules[2].name".
                foreach (string name in so.Properties().Select(p => p.Name)
                         .Union(go.Properties().Select(p => p.Name))
                         .OrderBy(n => n, StringComparer.Ordinal))
                    DiffInto(into, path + "." + name, so[name], go[name]);
                return;
            }
            if (stored.Type == JTokenType.Array && given.Type == JTokenType.Array)
            {
                var sa = (JArray)stored;
                var ga = (JArray)given;
                // Arrays are matched by position, so one insertion shows up at every later index.
                // Stored [1,2] against given [0,1,2] gives $[0] changed, $[1] changed and $[2]
                // added.
                for (int i = 0; i < Math.Max(sa.Count, ga.Count); i++)
                    DiffInto(into, path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", i < sa.Count ? sa[i] : null, i < ga.Count ? ga[i] : null);
                return;
            }
            // Leaves and mismatched kinds, such as an object against an array, are compared by
            // canonical text, so a kind change is one "changed" entry holding both subtrees and 1
            // against 1.0 is no difference.
            if (Canonical(stored) != Canonical(given))
                into.Add(new DiffEntry { Path = path, Kind = "changed", Stored = stored, Given = given });
        }
    }
}
