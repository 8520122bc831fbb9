/*
 * Decides whether a value recorded in a source reference still matches what Revit reports for the
 * same parameter. Compare reads raw_text and the entity's raw_text_is kind from the JSON and picks
 * one of three checks. It returns one of the result constants and hands back the compared strings
 * through its out parameters. The typed check parses the recorded text as JSON and walks it with
 * SameInternal, which compares numbers with Close and objects key by key through KeyOf and ByKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Raw-value comparison: checks a source_ref's recorded raw_text against what a Revit
    /// parameter read reports, using the comparison the recorded raw_text_is kind calls for.
    /// </summary>
    public static class ValueProvenance
    {
        /// <summary>Label for a value Revit computed.</summary>
        public const string RevitComputed = "REVIT_COMPUTED";

        /// <summary>Comparison results.</summary>
        public const string Equal = "equal";
        public const string NotComparable = "not_comparable";
        public const string Mismatch = "mismatch";
        public const string MismatchFlag = "value_source_mismatch";

        /// <summary>The raw_text_is kinds the comparator distinguishes.</summary>
        public const string TypedInternal = "typed_parameter_internal_value";
        public const string ParameterText = "parameter_text";
        public const string LabelText = "label_parameter_text";

        /// <summary>Relative-or-absolute closeness for an internal value.</summary>
        public static bool Close(double a, double b)
        {
            // NaN is never close, not even to NaN.
            if (double.IsNaN(a) || double.IsNaN(b)) return false;
            // The tolerance is one part per million of the larger magnitude, with a floor of 1e-9.
            // So 1000 and 1000.0005 differ by 0.0005, under the 0.001 allowed, and are close. Near
            // zero, 0 and 5e-10 are close but 0 and 2e-9 are not.
            double tolerance = Math.Max(1e-6 * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-9);
            return Math.Abs(a - b) <= tolerance;
        }

        /// <summary>Case- and underscore-insensitive key (round_diameter / RoundDiameter).</summary>
        private static string KeyOf(string k) { return (k == null ? "" : k).Replace("_", "").ToLowerInvariant(); }

        /// <summary>
        /// Structural equality of a recorded internal value with the one read back: two numbers
        /// compare by <see cref="Close"/>, two objects compare key by key (keys matched by
        /// <see cref="KeyOf"/>); anything else, including a number against a string, is not equal.
        /// </summary>
        public static bool SameInternal(JToken recorded, JToken readBack)
        {
            // A C# null on either side is unequal; a JSON null token is neither a number nor an
            // object, so two JSON nulls also reach the final false.
            if (recorded == null || readBack == null) return false;

            if ((recorded.Type == JTokenType.Float || recorded.Type == JTokenType.Integer) &&
                (readBack.Type == JTokenType.Float || readBack.Type == JTokenType.Integer))
            {
                // Integer and float tokens mix freely: 3 and 3.0 compare as equal doubles.
                return Close(recorded.Value<double>(), readBack.Value<double>());
            }

            // Arrays, strings and booleans are never equal here, even when identical.
            if (recorded is JObject ro && readBack is JObject rb)
            {
                Dictionary<string, JToken> a = ByKey(ro), b = ByKey(rb);
                // Equal counts plus every recorded key being found in the read-back make the key
                // sets match; {round_diameter: 0.5} against {RoundDiameter: 0.5} is equal, but an
                // extra key on either side is not.
                return a != null && b != null && a.Count == b.Count &&
                       a.All(kv => b.TryGetValue(kv.Key, out JToken other) && SameInternal(kv.Value, other));
            }
            return false;
        }

        /// <summary>
        /// Returns null when two property names collapse to one key, such as Width and width, and
        /// SameInternal then reports the objects unequal.
        /// </summary>
        private static Dictionary<string, JToken> ByKey(JObject o)
        {
            var map = new Dictionary<string, JToken>();
            foreach (JProperty p in o.Properties())
            {
                string key = KeyOf(p.Name);
                if (map.ContainsKey(key)) return null; // two spellings of one key: not comparable, do not guess which is right
                map[key] = p.Value;
            }
            return map;
        }

        /// <summary>
        /// Compare one raw_text pairing.  `expected` is the source_ref.raw_text as recorded;
        /// `rawInternal` / `text` / `label` are what the parameter read reports.
        ///   - raw_text_is = typed_parameter_internal_value → the recorded text is parsed as JSON
        ///     and compared with SameInternal against rawInternal (unparseable ⇒ not_comparable).
        ///   - raw_text_is = parameter_text or label_parameter_text ⇒ an ordinal string
        ///     comparison against text or label.
        ///   - otherwise, or with no recorded raw_text ⇒ not_comparable.
        /// </summary>
        public static string Compare(JObject sourceRef, JToken rawInternal, string text, string label,
            out string expected, out string got)
        {
            // raw_text must be a JSON string; a number or a missing value leaves expected null, so
            // the result is not_comparable whatever kind is recorded.
            expected = sourceRef != null && sourceRef["raw_text"]?.Type == JTokenType.String
                ? (string)sourceRef["raw_text"] : null;
            got = null;
            // raw_text_is is read from the nested entity object, not from the source reference
            // itself; no entity or a non-string kind leaves kind null, which the default case
            // reports as not_comparable.
            JObject entity = sourceRef == null ? null : sourceRef["entity"] as JObject;
            string kind = entity != null && entity["raw_text_is"]?.Type == JTokenType.String
                ? (string)entity["raw_text_is"] : null;

            if (expected == null) return NotComparable;

            switch (kind)
            {
                case TypedInternal:
                    // got is the compact JSON of the read-back value, such as {"a":1}, and stays
                    // null for a missing or JSON-null value; if the recorded text parses, that
                    // null gives mismatch.
                    got = rawInternal == null || rawInternal.Type == JTokenType.Null
                        ? null : rawInternal.ToString(Formatting.None);
                    JToken recorded;
                    // Only JSON errors are caught, so recorded text that is not JSON, such as a
                    // bare word, gives not_comparable rather than mismatch.
                    try { recorded = JToken.Parse(expected); } catch (JsonException) { return NotComparable; }
                    return got != null && SameInternal(recorded, rawInternal) ? Equal : Mismatch;
                case ParameterText:
                    got = text;
                    // Ordinal means exact characters and case: 300 mm and 300mm mismatch, and a
                    // null text against any recorded string mismatches.
                    return string.Equals(text, expected, StringComparison.Ordinal) ? Equal : Mismatch;
                case LabelText:
                    got = label;
                    return string.Equals(label, expected, StringComparison.Ordinal) ? Equal : Mismatch;
                default:
                    return NotComparable;
            }
        }
    }

    /// <summary>One Revit-side value read for ValueProvenance.Compare.</summary>
    internal sealed class ValueRead
    {
        /// <summary>
        /// RawInternal, Text and Label line up with Compare's rawInternal, text and label
        /// parameters; Computed has no counterpart among them.
        /// </summary>
        public bool Computed;
        public JToken RawInternal;
        public string Text;
        public string Label;
    }
}
