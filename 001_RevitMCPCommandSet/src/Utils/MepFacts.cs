/*
 * Shapes raw Revit MEP readings into one JSON facts document of elements, connections, fittings,
 * flags and warnings. Shape builds a segment for each duct and merges ducts into runs with a
 * union-find over in-run joints. It then emits runs, nodes, a fitting inventory, and connections
 * chosen by how many runs each joint touches. When the electrical and piping read is present,
 * ShapePe repeats that grouping for each curve domain and adds devices, circuits, wires and
 * systems; its units, systems and summary overwrite the base keys. One warnings list and one
 * mismatches list run through every builder, and each value passes through Value and then
 * Provenanced. Sorting on ids and joint keys keeps the output order fixed for a given input.
 */
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Revit MEP facts as a standard e/v model: ducts grouped into
    /// runs, then pipes, conduits and cable trays, then the devices,
    /// circuits, wires and systems.
    ///
    /// A duct run is a path of ducts joined through in-run joints
    /// (direct, elbow, union, accessory) whose marks are compatible.
    /// Joints between runs become fittings and connections.
    ///
    /// The network is taken from the ducts the caller selected and
    /// reached through their connectors. Nothing here walks the
    /// model.
    /// </summary>
    public static class MepFacts
    {
        /// <summary>
        /// The discipline token that RunElement writes for duct runs and that NodeElement writes
        /// for every node. Curve runs pass their own token instead, and AddDiscipline then
        /// overwrites it from the verdict.
        /// </summary>
        public const string Discipline = "M";
        /// <summary>
        /// The category every duct run gets. Curve runs pass RunCategoryOf(domain), which
        /// RunElement prefers whenever it is non-null.
        /// </summary>
        public const string DuctRunCategory = "duct_run";
        /// <summary>
        /// SegmentOf appends this after "duct &lt;id&gt;: " whenever a duct's FlowCfs has no value.
        /// Every duct therefore carries either a flow value or this warning, and never both.
        /// </summary>
        public const string FlowUnreadWarning = "flow_unread: Revit gives this duct's flow (RBS_DUCT_FLOW_PARAM) no value, so no flow value is reported for it (R80); a printed flow it should carry is not shown by this read.";
        /// <summary>
        /// This string is both the neck value's name and the key looked up in a per-value citation.
        /// NodeElement asks UnpackSourceRef for this name before deciding whether the neck read
        /// counts as computed, so the two uses must stay the same string.
        /// </summary>
        public const string NeckSizeName = "neck_size";
        /// <summary>
        /// The tail "category '" is load-bearing. Callers append the Revit category and a closing
        /// quote. Summary finds the last "category '" in an element_unsupported detail to recover
        /// the category, so changing the tail would put such rows under (unknown) or a wrong key.
        /// </summary>
        public const string PeUnsupportedPrefix = "the facts emitter reports ducts, pipes, conduits and cable trays with their fittings and accessories, air terminals, mechanical, plumbing and electrical equipment, plumbing fixtures, sprinklers, electrical devices, luminaires, circuits, wires and piping systems; this element is in category '";

        /// <summary>
        /// The joint kinds that can merge two curves into one run; UnionRuns and both IsInternal
        /// checks consult this list through InRunKind. A joint of any other kind, such as tee,
        /// transition or cap, never merges curves and never counts as internal to a run.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> RunInternalKinds = new[] { "direct", "elbow", "union", "accessory" };
        /// <summary>
        /// The domains ShapePe groups into runs, in this order. The order sets the sequence in
        /// which their runs are appended to elements. A curve whose domain is not listed is warned
        /// about and left out of the output.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> CurveDomains = new[] { "pipe", "conduit", "cable_tray" };

        /// <summary>
        /// A null kind is compared as the empty string, so it is never in-run.
        /// </summary>
        public static bool InRunKind(string kind) => RunInternalKinds.Contains(kind ?? "");

        /// <summary>
        /// Revit's part types to the IR's fitting kinds.
        /// </summary>
        public static string FittingKindOf(string partType)
        {
            // A null part type becomes the empty string and falls to "other", as does any name not
            // listed. Matching is exact and case-sensitive, so a lower-case "elbow" also yields
            // "other".
            string part = partType ?? "";
            switch (part)
            {
                case "Elbow": return "elbow";
                case "Union": return "union";
                case "Transition": return "transition";
                // Lateral tees, tees and wyes are all reported as one kind; for example "Wye"
                // returns "tee".
                case "LateralTee":
                case "Tee":
                case "Wye": return "tee";
                case "Cross":
                case "LateralCross": return "cross";
                // All four tap and spud variants collapse into one "tap" kind, so the adjustable
                // or perpendicular distinction is not carried into the IR.
                case "TapAdjustable":
                case "TapPerpendicular":
                case "SpudAdjustable":
                case "SpudPerpendicular":
                    return "tap";
                case "Cap": return "cap";
                default: return "other";
            }
        }

        /// <summary>
        /// The elevation reference a label names: BOD is the bottom,
        /// TOD the top, CL the run's own centreline. bod = cl - h/2
        /// and tod = cl + h/2.
        ///
        /// Returns "CL", "BOD" or "TOD"; null means the label does not
        /// state one and the centreline is used as printed.
        /// </summary>
        public static string ElevationReference(string label)
        {
            // A null or blank label states no reference. Callers then keep the centreline as the
            // canonical elevation and report reference CL with referenceStated false.
            if (string.IsNullOrWhiteSpace(label)) return null;
            string found = null;
            var part = new System.Text.StringBuilder();
            // The loop runs to i == label.Length, one step past the last character, so a word that
            // ends the label is still flushed and tested. Without that extra step, "FL BOD" would
            // never test BOD.
            for (int i = 0; i <= label.Length; i++)
            {
                // Only letters build a word; digits, spaces and punctuation end it. So "U/S
                // BOD+2500" yields the words U, S and BOD, and "BOD2500" still yields BOD.
                if (i < label.Length && char.IsLetter(label[i]))
                {
                    part.Append(label[i]);
                    continue;
                }
                // Consecutive separators leave the buffer empty, and an empty buffer is skipped
                // rather than compared.
                if (part.Length == 0) continue;
                // Upper-casing makes the match case-insensitive, so "bod" and "Cl" count. A longer
                // word that merely contains those letters, such as "BODY", does not match, because
                // the whole word is compared.
                string word = part.ToString().ToUpperInvariant();
                part.Clear();
                if (word == "BOD" || word == "TOD" || word == "CL")
                {
                    // a label may repeat a reference; two different
                    // references is not one the label states
                    if (found != null && found != word) return null;
                    found = word;
                }
            }
            // Returns the one reference found, or null when none appears. For example, "TOD / TOD"
            // gives TOD, while "BOD to TOD" gives null through the check above.
            return found;
        }

        /// <summary>
        /// The reference line's elevation, in the same unit as the
        /// centreline and the height.
        /// </summary>
        public static double ElevationInReference(double centrelineMm, double heightMm, string reference)
        {
            // Worked example for a 400 mm high duct with its centreline at 2700: BOD gives 2700 -
            // 200 = 2500 and TOD gives 2900. CL, null or any other string returns 2700 unchanged.
            switch (reference)
            {
                case "BOD": return centrelineMm - heightMm / 2.0;
                case "TOD": return centrelineMm + heightMm / 2.0;
                default: return centrelineMm;
            }
        }

        /// <summary>
        /// The Gardetec_SourceRef record for the value that was asked for,
        /// or null when there is none to check against.
        ///
        /// A record with a "values" object carries one citation per
        /// value name; a record without one is returned whole (minus
        /// "values") only for a governing value.
        ///
        /// <paramref name="problem"/> is set when the citation could
        /// not be parsed or is not a JSON object.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject UnpackSourceRef(string json, string valueName, bool governing, out string problem)
        {
            // problem is cleared first so a caller can test it on its own. A null or blank
            // citation returns null with no problem set, which means "no citation" rather than "a
            // broken one".
            problem = null;
            if (string.IsNullOrWhiteSpace(json)) return null;
            Newtonsoft.Json.Linq.JObject root;
            // JSON that parses but is not an object, such as an array or a bare string, yields a
            // null root through the "as" cast. It is then reported below instead of throwing.
            try { root = Newtonsoft.Json.Linq.JToken.Parse(json) as Newtonsoft.Json.Linq.JObject; }
            catch (Newtonsoft.Json.JsonException ex)
            {
                problem = "Gardetec_SourceRef is not valid JSON (" + ex.Message + ")";
                return null;
            }
            if (root == null)
            {
                problem = "Gardetec_SourceRef is not a JSON object";
                return null;
            }
            // A "values" entry that is missing or not an object leaves values null, so the record
            // falls through to the whole-record form below.
            var values = root["values"] as Newtonsoft.Json.Linq.JObject;
            if (values != null)
            {
                // Tries the value's own name first, then any alias from KeysFor. The first entry
                // that is a JSON object wins; an entry holding a string or number is passed over.
                foreach (string key in KeysFor(valueName))
                {
                    var found = values[key] as Newtonsoft.Json.Linq.JObject;
                    // DeepClone returns a copy with no parent, so the caller can attach it to an
                    // output value without disturbing the parsed tree.
                    if (found != null) return (Newtonsoft.Json.Linq.JObject)found.DeepClone();
                }
                // When a per-value map is present but has no entry for this value, the result is
                // null even for a governing value. The map form never falls back to the whole
                // record.
                return null;
            }
            // The whole-record form cites a single thing, so only a governing value may claim it.
            // That means the size of a curve, or the tag of a node or device.
            if (!governing) return null;
            var record = (Newtonsoft.Json.Linq.JObject)root.DeepClone();
            // Removes a "values" key that was present but not an object, so the returned copy
            // carries only the citation's own fields.
            record.Remove("values");
            return record;
        }

        /// <summary>
        /// Lookup keys for a value's citation, in order: the name itself, then, for "flow" only,
        /// the alias "air_flow". A flow citation keyed either way is therefore found.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> KeysFor(string valueName)
        {
            yield return valueName;
            if (valueName == "flow") yield return "air_flow";
        }

        /// <summary>
        /// Returns null both when there is no label map and when the parameter has no entry. An
        /// entry that is present but blank comes back as stored; callers that need a non-empty
        /// label check for that themselves.
        /// </summary>
        public static string LabelOf(System.Collections.Generic.IDictionary<string, string> labels, string parameterName)
        {
            string value;
            return labels != null && labels.TryGetValue(parameterName, out value) ? value : null;
        }

        /// <summary>
        /// Writes one property for each parameter in GardetecParameterGuids.Labels, in that order,
        /// with an explicit JSON null where no label was read. Every element therefore carries the
        /// same set of label keys, whatever was read.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject LabelsObject(System.Collections.Generic.IDictionary<string, string> labels)
        {
            var o = new Newtonsoft.Json.Linq.JObject();
            foreach (var p in GardetecParameterGuids.Labels)
                o[p.Name] = LabelOf(labels, p.Name) == null
                    ? (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull()
                    : new Newtonsoft.Json.Linq.JValue(LabelOf(labels, p.Name));
            return o;
        }

        /// <summary>
        /// The shared parameters not bound in this project, in declaration
        /// order.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> UnboundParameters(
            System.Collections.Generic.IDictionary<string, bool> bound)
        {
            // A parameter counts as bound only when the map holds its name with the value true. A
            // missing name, a false value or a null map all report it as unbound, so a null map
            // returns every declared parameter, in declaration order.
            return GardetecParameterGuids.All.Select(p => p.Name)
                .Where(name => !(bound != null && bound.TryGetValue(name, out bool b) && b))
                .ToList();
        }

        /// <summary>
        /// Returns null for NaN or infinity instead of a JValue holding it. Callers either assign
        /// that null directly or, as NumOrNull and NumToken do, substitute an explicit JSON null.
        /// </summary>
        private static Newtonsoft.Json.Linq.JValue Num(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? null : new Newtonsoft.Json.Linq.JValue(v);

        /// <summary>
        /// Converts each coordinate with the given converter into a three-number array. Unlike the
        /// value builders, it does not pass through Num.
        /// </summary>
        public static Newtonsoft.Json.Linq.JArray PointMm(RawPoint p, MepFactsUnits u) =>
            new Newtonsoft.Json.Linq.JArray(u.FeetToMm(p.XFt), u.FeetToMm(p.YFt), u.FeetToMm(p.ZFt));

        /// <summary>
        /// The point location object used by fittings, nodes and devices; a curve segment gets a
        /// line location instead.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject PointLocation(RawPoint p, MepFactsUnits u) =>
            new Newtonsoft.Json.Linq.JObject { ["kind"] = "point", ["pointMm"] = PointMm(p, u) };

        /// <summary>
        /// Null when there is no value or the value is not finite; otherwise the number exactly as
        /// read, unconverted. This is why it fills the rawInternal fields.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken NumOrNull(double? v) =>
            v.HasValue && Num(v.Value) != null ? (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JValue(v.Value)
                : Newtonsoft.Json.Linq.JValue.CreateNull();

        /// <summary>
        /// A null string becomes an explicit JSON null, so the key is still written and every value
        /// object keeps the same shape.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken TextOrNull(string s) =>
            s != null ? (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JValue(s) : Newtonsoft.Json.Linq.JValue.CreateNull();

        // {name, valueType, label, canonical, unit, home, rawInternal?, provenance?, provenanceCheck?, sourceMismatch?}
        private static Newtonsoft.Json.Linq.JObject Value(
            string name, string valueType, string home, string label,
            Newtonsoft.Json.Linq.JToken canonical, string unit) =>
            new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = name,
                ["valueType"] = valueType,
                ["label"] = TextOrNull(label),
                ["canonical"] = canonical ?? Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["unit"] = TextOrNull(unit),
                ["home"] = home,
            };

        /// <summary>
        /// A citation whose every word is missing is the same as no
        /// citation: blank fields are normalised to null before anything
        /// branches on IsEmpty.
        /// </summary>
        public static RawProvenance CleanProvenance(RawProvenance p)
        {
            // Returns a fresh object and leaves the input untouched; a null input stays null.
            if (p == null) return null;
            // Whitespace-only fields count as missing. A citation written as blanks is therefore
            // seen by the callers' IsEmpty checks as no citation at all.
            string Nz(string t) => string.IsNullOrWhiteSpace(t) ? null : t;
            return new RawProvenance
            {
                Provenance = Nz(p.Provenance),
                SourceRef = Nz(p.SourceRef),
                RuleId = Nz(p.RuleId),
                DeclarationId = Nz(p.DeclarationId),
                BaselineRef = Nz(p.BaselineRef),
                AssumptionReason = Nz(p.AssumptionReason),
            };
        }

        /// <summary>
        /// Attaches a per-value provenance object. With a citation in the
        /// Gardetec_SourceRef naming this value, it is compared with what was
        /// read and, when it differs, a mismatch entry is appended (R94,
        /// R102: surfaced as data, never corrected).
        /// </summary>
        private static void Provenanced(
            Newtonsoft.Json.Linq.JObject value, RawProvenance prov, string valueName,
            bool governing, System.Collections.Generic.List<string> warnings, string where,
            ValueRead read, System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches,
            string elementId)
        {
            // The provenance is cleaned first, so blank fields never count as recorded. With
            // nothing recorded, the value gets no provenance key at all, rather than an UNKNOWN
            // one.
            prov = CleanProvenance(prov);
            if (prov == null || prov.IsEmpty) return; // no writer recorded one: no provenance object at all
            // A read flagged Computed stops here: the value is marked as Revit's own, and any
            // citation is neither unpacked nor compared. Duct and pipe flow, velocity and grade
            // reads are always passed this way.
            if (read != null && read.Computed)
            {
                value["provenance"] = "REVIT_COMPUTED";
                return;
            }
            string problem;
            // Looks the citation up under this value's name. For a non-governing value, only a
            // per-value entry can be found.
            Newtonsoft.Json.Linq.JObject unpacked = UnpackSourceRef(prov.SourceRef, valueName, governing, out problem);
            // A citation that fails to parse is warned about only with the governing value. A bad
            // citation is therefore reported once per element, not once for each of its values.
            if (problem != null && governing) warnings.Add(where + ": " + problem + ".");
            // A governing value takes the recorded provenance; any other
            // value is PRESERVED only when its own citation was found.
            string declared = governing ? prov.Provenance : (unpacked != null ? "PRESERVED" : null);
            // The rule id and assumption reason describe the element's recorded provenance, so
            // only the governing value carries them. They are written even when no provenance
            // label follows.
            if (governing)
            {
                if (prov.RuleId != null) value["ruleId"] = prov.RuleId;
                if (prov.AssumptionReason != null) value["assumptionReason"] = prov.AssumptionReason;
            }
            // No declared provenance: either a governing value with none recorded, or another
            // value whose own citation was not found. Nothing more is written.
            if (declared == null) return;
            // A governing value recorded as PRESERVED but with no citation to check is left
            // without a provenance label, because PRESERVED is written only after a comparison.
            if (unpacked == null && declared == "PRESERVED") return;
            // A governing value recorded as anything other than PRESERVED takes that label as it
            // stands. Its citation is attached when one was found, and no comparison is made.
            if (unpacked == null || declared != "PRESERVED")
            {
                value["provenance"] = declared; // "GARDETEC_ASSUMPTION" | "GARDETEC_RESOLVED" | "GENERAL_ENGINEERING_DEFAULT" | "UNKNOWN"
                if (unpacked != null) value["sourceRef"] = unpacked;
                return;
            }
            // Only a PRESERVED value that has a citation reaches this comparison. The citation is
            // checked against the raw internal number, the text and the label that were read, and
            // the call returns the check word plus the expected and got strings.
            string expected, got, check = ValueProvenance.Compare(
                unpacked,
                read != null ? read.RawInternal : null,
                read != null ? read.Text : null,
                read != null ? read.Label : null,
                out expected,
                out got);
            // On a mismatch the value records the disagreement, and the same detail is queued as a
            // value_source_mismatch flag. The value as read is left unchanged.
            if (check == "mismatch")
            {
                // entity is optional in a citation; a missing element_id or raw_text_is becomes a
                // JSON null in the detail.
                var entity = unpacked["entity"] as Newtonsoft.Json.Linq.JObject;
                var detail = new Newtonsoft.Json.Linq.JObject
                {
                    ["sourceElementId"] = entity?["element_id"]?.DeepClone() ?? Newtonsoft.Json.Linq.JValue.CreateNull(),
                    ["rawTextIs"] = entity?["raw_text_is"]?.DeepClone() ?? Newtonsoft.Json.Linq.JValue.CreateNull(),
                    ["expected"] = TextOrNull(expected),
                    ["got"] = TextOrNull(got),
                };
                value["provenanceCheck"] = "mismatch";
                value["sourceMismatch"] = detail;
                mismatches?.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "value_source_mismatch",
                    ["element"] = elementId,
                    ["value"] = valueName,
                    ["detail"] = detail.DeepClone(),
                });
                return; // no provenance written for a value that contradicts its citation
            }
            // Any check result other than mismatch is kept verbatim in provenanceCheck, beside the
            // citation it was checked against.
            value["provenance"] = "PRESERVED";
            value["sourceRef"] = unpacked;
            value["provenanceCheck"] = check;
        }

        /// <summary>
        /// A value with a recorded provenance that no citation covered
        /// is marked as computed by Revit.
        /// </summary>
        private static void LabelledOrComputed(Newtonsoft.Json.Linq.JObject value, RawProvenance prov)
        {
            // Runs after Provenanced. A value whose element has recorded provenance, but which
            // still has neither provenance nor provenanceCheck, was covered by no citation, so it
            // is marked REVIT_COMPUTED. A mismatched value already has provenanceCheck set and
            // stays unmarked.
            prov = CleanProvenance(prov);
            if (prov == null || prov.IsEmpty) return;
            if (value["provenance"] != null || value["provenanceCheck"] != null) return;
            value["provenance"] = "REVIT_COMPUTED";
        }

        /// <summary>
        /// The visible name compared with the value's citation (R102).
        /// The earlier check moves to labelCheck; a disagreement is
        /// recorded on the value and warned about.
        /// </summary>
        private static void VisibleNameCheck(
            Newtonsoft.Json.Linq.JObject value, string visibleName,
            System.Collections.Generic.List<string> warnings, string where)
        {
            // Compares the citation already attached to the value with the name Revit shows. That
            // name is passed as both text and label, with no raw number.
            string expected, got;
            string check = ValueProvenance.Compare(
                value["sourceRef"] as Newtonsoft.Json.Linq.JObject,
                null, visibleName, visibleName,
                out expected, out got);
            // The earlier check, made against the system label, moves to labelCheck before
            // provenanceCheck is replaced; labelCheck is null when no earlier check was written.
            value["labelCheck"] = value["provenanceCheck"]?.DeepClone() ?? Newtonsoft.Json.Linq.JValue.CreateNull();
            value["provenanceCheck"] = check;
            // Only a mismatch adds visibleMismatch and a warning. A matching or unchecked visible
            // name just updates provenanceCheck.
            if (check != "mismatch") return;
            value["visibleMismatch"] = new Newtonsoft.Json.Linq.JObject
            {
                ["expected"] = TextOrNull(expected),
                ["got"] = TextOrNull(got),
            };
            warnings.Add(where + ": R94: the system name Revit shows ('" + got
                + "') is not the cited original's ('" + expected + "'); the IR system name is on the label only.");
        }

        /// <summary>
        /// The element-level provenance block, with every field present as text or null. It returns
        /// null when nothing was recorded, and callers then omit the key.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ProvenanceObject(RawProvenance p)
        {
            p = CleanProvenance(p);
            if (p == null || p.IsEmpty) return null;
            var o = new Newtonsoft.Json.Linq.JObject
            {
                ["provenance"] = TextOrNull(p.Provenance),
                ["ruleId"] = TextOrNull(p.RuleId),
                ["declarationId"] = TextOrNull(p.DeclarationId),
                ["baselineRef"] = TextOrNull(p.BaselineRef),
                ["assumptionReason"] = TextOrNull(p.AssumptionReason),
            };
            // A source ref that parses as JSON is embedded as structure; one that does not parse
            // is kept as the raw string rather than dropped.
            if (!string.IsNullOrWhiteSpace(p.SourceRef))
                try { o["sourceRef"] = Newtonsoft.Json.Linq.JToken.Parse(p.SourceRef); }
                catch (Newtonsoft.Json.JsonException) { o["sourceRef"] = p.SourceRef; }
            else o["sourceRef"] = Newtonsoft.Json.Linq.JValue.CreateNull();
            return o;
        }

        /// <summary>
        /// An explicit round, rect or oval shape wins. Otherwise width plus height imply rect and a
        /// diameter implies round; null means the shape cannot be told.
        /// </summary>
        private static string ShapeOf(RawCurve d) =>
            d.Shape == "round" || d.Shape == "rect" || d.Shape == "oval" ? d.Shape
                : d.WidthFt.HasValue && d.HeightFt.HasValue ? "rect"
                : d.DiameterFt.HasValue ? "round" : null;

        /// <summary>
        /// Dimensions are filled only when the shape's own dimensions were read. An oval, or a rect
        /// with a missing height, gets a key with no dimensions, which SegmentOf reports with a
        /// warning instead of a size.
        /// </summary>
        private static SizeKey SizeOf(RawCurve d, MepFactsUnits u)
        {
            string shape = ShapeOf(d);
            var size = new SizeKey { Shape = shape };
            if (shape == "rect" && d.WidthFt.HasValue && d.HeightFt.HasValue)
            {
                size.WMm = u.FeetToMm(d.WidthFt.Value);
                size.HMm = u.FeetToMm(d.HeightFt.Value);
            }
            else if (shape == "round" && d.DiameterFt.HasValue)
            {
                size.DMm = u.FeetToMm(d.DiameterFt.Value);
            }
            return size;
        }

        /// <summary>
        /// Two dimensions are equal when both are absent or when they differ by at most 0.01 mm;
        /// one present and one absent counts as different. For example, 600.004 and 600.012 match,
        /// but 600 and 600.02 do not.
        /// </summary>
        private static bool SameDim(double? a, double? b) =>
            (!a.HasValue && !b.HasValue) || (a.HasValue && b.HasValue && System.Math.Abs(a.Value - b.Value) <= 0.01);

        /// <summary>
        /// Two sizes match only when the shape is the same and every dimension agrees under
        /// SameDim. Two unreadable sizes, with null shape and no dimensions, also match each other.
        /// </summary>
        private static bool SameSize(SizeKey a, SizeKey b) =>
            a.Shape == b.Shape && SameDim(a.WMm, b.WMm) && SameDim(a.HMm, b.HMm) && SameDim(a.DMm, b.DMm);

        /// <summary>
        /// Whether two ducts carry compatible marks: equal after trimming,
        /// or at least one of them blank.
        /// </summary>
        public static bool MarksCompatible(string a, string b) =>
            string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)
                || string.Equals(a.Trim(), b.Trim(), System.StringComparison.Ordinal);

        /// <summary>
        /// Builds one duct's segment object, with its values in a fixed order: size, flow,
        /// velocity, elevation, tag, system name, system type and classification, then material.
        /// Each value is built with Value and passed to Provenanced. Warnings and mismatches go
        /// into the shared lists, so call order sets their order in the output.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject SegmentOf(RawDuct d, SizeKey size, MepFactsUnits u,
            System.Collections.Generic.List<string> warnings, System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches)
        {
            // where prefixes this duct's warnings, and elementId goes into its mismatch flags;
            // both use the invariant decimal id.
            string where = "duct " + d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string elementId = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var values = new Newtonsoft.Json.Linq.JArray();

            string levelLabel = LabelOf(d.Labels, "Gardetec_SizeLabel");
            Newtonsoft.Json.Linq.JObject sizeValue = null;
            // The size comes from the SizeKey already converted in Shape, so run grouping and this
            // value use the same millimetres. The raw feet are kept beside it in rawInternal.
            if (size.Shape == "rect" && size.WMm.HasValue && size.HMm.HasValue)
            {
                sizeValue = Value("size", "duct_size_rect", "RBS_CURVE_WIDTH_PARAM+RBS_CURVE_HEIGHT_PARAM|Gardetec_SizeLabel", levelLabel,
                    new Newtonsoft.Json.Linq.JObject { ["w_mm"] = Num(size.WMm.Value), ["h_mm"] = Num(size.HMm.Value) }, null);
                sizeValue["rawInternal"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["widthFt"] = NumOrNull(d.WidthFt),
                    ["heightFt"] = NumOrNull(d.HeightFt),
                };
            }
            else if (size.Shape == "round" && size.DMm.HasValue)
            {
                sizeValue = Value("size", "duct_size_round", "RBS_CURVE_DIAMETER_PARAM|Gardetec_SizeLabel", levelLabel,
                    new Newtonsoft.Json.Linq.JObject { ["d_mm"] = Num(size.DMm.Value) }, null);
                sizeValue["rawInternal"] = NumOrNull(d.DiameterFt);
            }
            else if (size.Shape == "oval")
            {
                // An oval duct keeps its shape for run grouping but reports no size value.
                warnings.Add(where + ": an oval duct has no size value type (value_homes.json); its size is not reported.");
            }
            else
            {
                warnings.Add(where + ": the size could not be read (no width and height, no diameter).");
            }
            if (sizeValue != null)
            {
                // Size is a duct's governing value. Only it can take a whole-record citation, the
                // recorded provenance label, the rule id and assumption reason, and the parse
                // warning.
                Provenanced(sizeValue, d.Provenance, "size", true, warnings, where,
                    new ValueRead { RawInternal = sizeValue["rawInternal"], Label = levelLabel }, mismatches, elementId);
                values.Add(sizeValue);
            }

            if (d.FlowCfs.HasValue)
            {
                var flow = Value("flow", "air_flow", "RBS_DUCT_FLOW_PARAM|Gardetec_FlowLabel",
                    LabelOf(d.Labels, "Gardetec_FlowLabel"), Num(u.CfsToLps(d.FlowCfs.Value)), "L/s");
                flow["rawInternal"] = NumOrNull(d.FlowCfs);
                // Flow is passed as a Revit-computed read. With any recorded provenance it is
                // marked REVIT_COMPUTED, and it is never compared with a citation.
                Provenanced(flow, d.Provenance, "flow", false, warnings, where, new ValueRead { Computed = true }, mismatches, elementId);
                values.Add(flow);
            }
            else
            {
                // A duct with no flow is a finding, not a quiet skip.
                warnings.Add(where + ": " + FlowUnreadWarning);
            }

            if (d.VelocityFps.HasValue)
            {
                var velocity = Value("velocity", "duct_velocity", "computed:RBS_VELOCITY",
                    null, Num(u.FpsToMps(d.VelocityFps.Value)), "m/s");
                velocity["rawInternal"] = NumOrNull(d.VelocityFps);
                // verifyOnly marks velocity as a value to check against rather than one to carry
                // over; it has no label and no label parameter in its home.
                velocity["verifyOnly"] = true;
                Provenanced(velocity, d.Provenance, "velocity", false, warnings, where, new ValueRead { Computed = true }, mismatches, elementId);
                values.Add(velocity);
            }

            // The start elevation is preferred over the single middle elevation. The end
            // elevation, when read, becomes canonicalEnd below.
            double? middle = d.StartMiddleElevationFt ?? d.MiddleElevationFt;
            // The height used to shift the elevation to BOD or TOD is the rect height or, for a
            // round duct, its diameter. An oval or unread size leaves it null, so no elevation
            // value is written.
            double? height = size.Shape == "rect" ? size.HMm : size.Shape == "round" ? size.DMm : null;
            if (middle.HasValue && height.HasValue)
            {
                string levelLabelE = LabelOf(d.Labels, "Gardetec_LevelLabel");
                // The label's reference decides the canonical elevation
                // (bod = cl - h/2, tod = cl + h/2); the centreline and the
                // height are reported alongside.
                string reference = ElevationReference(levelLabelE);
                // Example: a 400 mm high duct whose centreline converts to 2700 mm, with level
                // label "U/S BOD", gets canonical 2500, reference BOD, referenceStated true,
                // centrelineMm 2700 and heightMm 400.
                double centrelineMm = u.FeetToMm(middle.Value);
                var elevation = Value("elevation", "elevation",
                    "RBS_START_OFFSET_PARAM+RBS_END_OFFSET_PARAM|Gardetec_LevelLabel", levelLabelE,
                    Num(ElevationInReference(centrelineMm, height.Value, reference)), "mm");
                elevation["reference"] = reference ?? "CL";
                elevation["referenceStated"] = reference != null;
                elevation["centrelineMm"] = Num(centrelineMm);
                elevation["heightMm"] = Num(height.Value);
                elevation["rawInternal"] = NumOrNull(middle);
                // A sloped duct's end is shifted by the same height and reference as its start, so
                // both ends are stated against the same line.
                if (d.EndMiddleElevationFt.HasValue)
                {
                    double endMm = u.FeetToMm(d.EndMiddleElevationFt.Value);
                    elevation["canonicalEnd"] = Num(ElevationInReference(endMm, height.Value, reference));
                    elevation["centrelineEndMm"] = Num(endMm);
                }
                Provenanced(elevation, d.Provenance, "elevation", false, warnings, where,
                    new ValueRead { RawInternal = elevation["rawInternal"], Label = levelLabelE }, mismatches, elementId);
                values.Add(elevation);
            }
            else if (middle.HasValue)
            {
                // Warns instead of writing a centreline that might not match the reference the
                // label prints.
                warnings.Add(where + ": the elevation was read but the size was not, so the printed reference cannot be recovered (bod = cl - h/2).");
            }

            // An empty mark still produces a tag value; only a null mark is skipped.
            if (d.Mark != null)
            {
                var tag = Value("tag", "tag", "ALL_MODEL_MARK", d.Mark, new Newtonsoft.Json.Linq.JValue(d.Mark), null);
                Provenanced(tag, d.Provenance, "tag", false, warnings, where, new ValueRead { Text = d.Mark, Label = d.Mark }, mismatches, elementId);
                values.Add(tag);
            }
            // The system name Revit shows is the canonical; the system
            // label, when one is given, is the label and is checked
            // against the citation.
            if (d.SystemName != null)
            {
                // A blank system label counts as absent, and the shown system name then doubles as
                // the label.
                bool hasLabel = !string.IsNullOrWhiteSpace(d.SystemLabel);
                var sys = Value("system_name", "system_name", "RBS_SYSTEM_NAME_PARAM",
                    hasLabel ? d.SystemLabel : d.SystemName,
                    new Newtonsoft.Json.Linq.JValue(d.SystemName), null);
                // labelSource records which of the two strings the label came from: the system's
                // own label parameter or the shown system name.
                sys["labelSource"] = hasLabel ? "system:" + SystemLabels.ParameterName : "RBS_SYSTEM_NAME_PARAM";
                Provenanced(sys, d.Provenance, "system_name", false, warnings, where,
                    hasLabel ? new ValueRead { Text = d.SystemLabel, Label = d.SystemLabel } : new ValueRead { Computed = true },
                    mismatches, elementId);
                // The shown name is checked as well only when the label was confirmed PRESERVED
                // against its citation. A shown name that differs then becomes a visible mismatch,
                // even though the label matched.
                if (hasLabel && (string)sys["provenance"] == "PRESERVED")
                {
                    sys["preservedIn"] = "label";
                    VisibleNameCheck(sys, d.SystemName, warnings, where);
                }
                values.Add(sys);
            }
            // System type and classification are reported only for a duct with both a non-empty
            // system name and a type name; if either is null or empty, both are skipped.
            if (!string.IsNullOrEmpty(d.SystemName) && !string.IsNullOrEmpty(d.SystemTypeName))
            {
                var systemType = Value("system_type", "element_name", "element_name",
                    d.SystemTypeName, new Newtonsoft.Json.Linq.JValue(d.SystemTypeName), null);
                Provenanced(systemType, d.Provenance, "system_type", false, warnings, where,
                    new ValueRead { Text = d.SystemTypeName, Label = d.SystemTypeName }, mismatches, elementId);
                LabelledOrComputed(systemType, d.Provenance);
                values.Add(systemType);
                // Only supply, return and exhaust air are reported as a
                // system classification; anything else is warned about.
                string system = ClassificationCanonical(d.SystemClassification);
                // Example: a classification of "SupplyAir" gives supply_air. Any other
                // classification, or an unread null, writes no value and warns, naming the
                // classification or "(unread)".
                if (system != null)
                {
                    // The label is the text Revit displays when that was read, otherwise the
                    // enumeration member name.
                    string visible = d.SystemClassificationText ?? d.SystemClassification;
                    var classification = Value("system_classification", "system_classification",
                        "RBS_SYSTEM_CLASSIFICATION_PARAM", visible,
                        new Newtonsoft.Json.Linq.JValue(system), null);
                    Provenanced(classification, d.Provenance, "system_classification", false, warnings, where,
                        new ValueRead { Text = visible, Label = visible }, mismatches, elementId);
                    LabelledOrComputed(classification, d.Provenance);
                    values.Add(classification);
                }
                else
                {
                    warnings.Add(where + ": its system type '" + d.SystemTypeName + "' is classified '" +
                        (d.SystemClassification ?? "(unread)") +
                        "', which is not supply, return or exhaust air; no system_classification value is reported.");
                }
            }
            string material = LabelOf(d.Labels, "Gardetec_MaterialLabel");
            if (!string.IsNullOrEmpty(material))
            {
                // A material label has no canonical value; it is carried as text in the label
                // only.
                var mat = Value("material", "material_label", "ALL_MODEL_TYPE_MARK|Gardetec_MaterialLabel", material, null, null);
                Provenanced(mat, d.Provenance, "material", false, warnings, where, new ValueRead { Label = material }, mismatches, elementId);
                values.Add(mat);
            }

            // revitId is the numeric id, while id and elementId are its invariant string.
            // traversed is true for a duct reached through connectors rather than given as a seed.
            var elementObject = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["revitId"] = d.Id,
                ["elementId"] = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["kind"] = d.IsFlex ? "flex" : "duct",
                ["traversed"] = !d.Seed,
                ["values"] = values,
                ["labels"] = LabelsObject(d.Labels)
            };
            // A line location is written only when both endpoints were read.
            if (d.Start != null && d.End != null)
                elementObject["location"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["kind"] = "line",
                    ["startMm"] = PointMm(d.Start, u),
                    ["endMm"] = PointMm(d.End, u),
                };
            var provObj = ProvenanceObject(d.Provenance);
            if (provObj != null) elementObject["provenance"] = provObj;
            return elementObject;
        }

        /// <summary>
        /// The facts document. <paramref name="input"/> is the raw
        /// facts the Revit adapter read; every unit, every value type
        /// and every warning of the output is written here, once.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject Shape(RawFactsInput input, MepFactsUnits units)
        {
            // Both arguments are required. input.Ducts, Joins, Nodes, MissingIds and
            // UnsupportedIds are enumerated directly, so the adapter must supply them, even if
            // empty.
            if (input == null) throw new System.ArgumentNullException(nameof(input));
            if (units == null) throw new System.ArgumentNullException(nameof(units));

            // Starts from a copy of the adapter's warnings, or an empty list when it gave none.
            // Those warnings come first, and the input's own list is never appended to.
            var warnings = new System.Collections.Generic.List<string>(input.Warnings ?? new System.Collections.Generic.List<string>());
            var mismatches = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();

            // Ducts are processed in id order, so segment warnings appear in that order. The size
            // key is computed once and shared by the segment and the run grouping.
            var facts = input.Ducts.OrderBy(d => d.Id).Select(d =>
            {
                SizeKey size = SizeOf(d, units);
                return new DuctFact { Duct = d, Size = size, Segment = SegmentOf(d, size, units, warnings, mismatches) };
            }).ToList();

            // Sets each fact's Run to the index of its union root. DuctIdsOf yields every curve
            // kind, but only ids among the ducts being shaped can merge.
            UnionRuns(facts, input.Joins, DuctIdsOf);

            // Groups facts by root, sorts each run's ducts by id, and orders runs by their lowest
            // id, so a run's id (its first duct's id) is stable. Example: ducts 11, 12 and 15
            // joined by elbows form run "11".
            var runs = facts.GroupBy(f => f.Run).Select(g => g.OrderBy(f => f.Duct.Id).ToList()).OrderBy(g => g[0].Duct.Id).ToList();
            var runOf = new System.Collections.Generic.Dictionary<long, string>();
            // runOf maps every duct id to its run id. IsInternal and the connection loop rely on
            // this map being complete before they run.
            foreach (var run in runs) foreach (var f in run) runOf[f.Duct.Id] = RunId(run);

            // A joint is internal only when it is of an in-run kind and exactly two of its ducts
            // sit in the same run. An elbow between two runs that were kept apart by mark or size
            // therefore stays external.
            bool IsInternal(RawJoin j)
            {
                if (!InRunKind(j.Kind)) return false;
                var ids = DuctIdsOf(j).Where(runOf.ContainsKey).ToList();
                return ids.Count == 2 && runOf[ids[0]] == runOf[ids[1]];
            }

            // Keeps one joint per key, the first in input order, and groups a null key as the
            // empty string. RunElement uses this map to tell ends at internal joints from real run
            // ends.
            var joinByKey = input.Joins.GroupBy(j => j.Key ?? "").Select(g => g.Key).ToDictionary(k => k, k => input.Joins.First(j => (j.Key ?? "") == k));
            // Nodes deduplicated by id, keeping the first. Only devices found in this map receive
            // connections.
            var nodeById = input.Nodes.GroupBy(n => n.Id).Select(g => g.Key).ToDictionary(k => k, k => input.Nodes.First(n => n.Id == k));

            var elements = new Newtonsoft.Json.Linq.JArray();
            // Runs come first in elements, followed by nodes in id order.
            foreach (var run in runs) elements.Add(RunElement(run, joinByKey, IsInternal, runOf, units, warnings));
            foreach (var node in input.Nodes.OrderBy(n => n.Id)) elements.Add(NodeElement(node, units, warnings, mismatches));

            var connections = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            var inventory = new Newtonsoft.Json.Linq.JArray();
            // Joints are visited in ordinal key order, which fixes the order of the inventory.
            foreach (var join in input.Joins.OrderBy(j => j.Key, System.StringComparer.Ordinal))
            {
                bool internal_ = IsInternal(join);
                var runIds = new System.Collections.Generic.List<(string, RawPort)>();
                // Only duct neighbours that belong to a known run are collected. Each pair holds
                // the run id and the port that reached it.
                foreach (var p in OrderedPorts(join))
                {
                    if (p.NeighbourKind != "duct" || !p.NeighbourId.HasValue) continue;
                    if (runOf.TryGetValue(p.NeighbourId.Value, out string rid)) runIds.Add((rid, p));
                }
                // Keeps one entry per run, using the port with the lowest connector id; that
                // port's direction decides the centre below.
                var distinct = runIds.GroupBy(r => r.Item1).Select(g => g.First()).ToList();
                // Placement is in_run for an internal joint, between_runs for two or more distinct
                // runs, run_end for one, and loose for none. A joint with no fitting element is
                // not inventoried.
                if (join.FittingId.HasValue)
                    inventory.Add(InventoryOf(join, internal_ ? "in_run" : distinct.Count >= 2 ? "between_runs" : distinct.Count == 1 ? "run_end" : "loose", distinct.Select(r => r.Item1), units));

                // Internal joints are already listed among their run's fittings, so they give no
                // connection.
                if (internal_) continue;
                // A fitting that touches one run links that run to each terminal or equipment port
                // on it whose node was read. These edges are undirected.
                if (distinct.Count == 1 && join.FittingId.HasValue)
                {
                    // exactly one run end: each joined device
                    foreach (var p in OrderedPorts(join))
                    {
                        if (p.NeighbourKind != "terminal" && p.NeighbourKind != "equipment") continue;
                        if (!p.NeighbourId.HasValue || !nodeById.ContainsKey(p.NeighbourId.Value)) continue;
                        connections.Add(ConnectionOf(distinct[0].Item1, p.NeighbourId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), join, false, units));
                    }
                }
                else if (distinct.Count >= 2)
                {
                    // Runs whose chosen port has direction "in" are the candidate sources.
                    var sources = distinct.Where(r => string.Equals(r.Item2.Direction, "in", System.StringComparison.Ordinal)).ToList();
                    // Exactly one source gives a directed star from that source; none or several
                    // give an undirected star from the first run in connector order. Example: a
                    // tee joining runs 10, 20 and 30, with only run 20's port "in", yields
                    // directed 20→10 and 20→30.
                    bool directed = sources.Count == 1;
                    string center = directed ? sources[0].Item1 : distinct[0].Item1;
                    foreach (var other in distinct.Where(r => r.Item1 != center))
                        connections.Add(ConnectionOf(center, other.Item1, join, directed, units));
                }
            }

            // a duct whose run is joined straight to a device, with no
            // component between them
            foreach (var run in runs)
            {
                // Adds connections for a duct end joined straight to a read node, with no fitting
                // between them. These are marked via direct and carry no rule id.
                string fromId = RunId(run);
                foreach (var f in run)
                    foreach (var end in f.Duct.Ends.OrderBy(e => e.ConnectorId))
                    {
                        if (end.NeighbourKind != "terminal" && end.NeighbourKind != "equipment") continue;
                        if (!end.NeighbourId.HasValue || !nodeById.ContainsKey(end.NeighbourId.Value)) continue;
                        connections.Add(new Newtonsoft.Json.Linq.JObject
                        {
                            ["from"] = fromId,
                            ["to"] = end.NeighbourId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["directed"] = false,
                            ["via"] = "direct",
                            ["ruleId"] = Newtonsoft.Json.Linq.JValue.CreateNull(),
                        });
                    }
            }

            var flags = new Newtonsoft.Json.Linq.JArray();
            // The truncation flag comes first and reports the cap when it is known, or null
            // otherwise.
            if (input.Truncated)
                flags.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "traversal_truncated",
                    ["maxElements"] = input.TruncatedAt.HasValue ? (Newtonsoft.Json.Linq.JToken)(long)input.TruncatedAt.Value : Newtonsoft.Json.Linq.JValue.CreateNull(),
                    ["detail"] = "the connector walk stopped at its element cap with ducts still to read; these facts are not the whole graph. Raise max_elements (cap 2000) or read in smaller id lists.",
                });
            foreach (var missing in input.MissingIds)
                flags.Add(new Newtonsoft.Json.Linq.JObject { ["code"] = "element_not_found", ["element"] = missing, ["detail"] = "no element with this id is in the model" });
            // The mismatches gathered while shaping ducts and nodes. ShapePe later adds only the
            // ones it queues itself.
            foreach (var mismatch in mismatches)
                flags.Add(mismatch);
            // The unsupported category is quoted after the prefix so Summary can parse it back
            // out; a PE read uses the longer prefix.
            foreach (var unsupported in input.UnsupportedIds)
                flags.Add(new Newtonsoft.Json.Linq.JObject { ["code"] = "element_unsupported", ["element"] = unsupported.Key, ["detail"] = (input.PeRead
                    ? PeUnsupportedPrefix
                    : "the facts emitter reports ducts, air terminals and mechanical equipment; this element is in category '") + unsupported.Value + "'" });
            // An unbound parameter would read back empty with no flag;
            // say so instead.
            foreach (var unbound in UnboundParameters(input.Bound))
                flags.Add(new Newtonsoft.Json.Linq.JObject { ["code"] = "PROVENANCE_NOT_BOUND", ["value"] = unbound,
                    ["detail"] = unbound + " is not bound in this project, so it cannot be read back (an empty value would be a guess). Run bind_shared_parameters."});

            // Runs after the base flags exist and before the document is built. Its elements,
            // connections, inventory and warnings therefore land in the same lists, and its
            // summary counts the base flags too.
            var peExtension = input.PeRead
                ? ShapePe(input, units, elements, connections, inventory, flags, warnings, mismatches)
                : null;

            // Connections are sorted ordinally by from, then to, then via, so their order does not
            // depend on the loops that added them.
            var factsDoc = new Newtonsoft.Json.Linq.JObject
            {
                ["units"] = new Newtonsoft.Json.Linq.JObject { ["length"] = "mm", ["flow"] = "L/s", ["velocity"] = "m/s" },
                ["elements"] = elements,
                ["connections"] = new Newtonsoft.Json.Linq.JArray(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(connections, c => (string)c["from"], System.StringComparer.Ordinal), c => (string)c["to"], System.StringComparer.Ordinal), c => (string)c["via"], System.StringComparer.Ordinal)),
                ["fittings"] = inventory,
                ["flags"] = flags,
                ["warnings"] = new Newtonsoft.Json.Linq.JArray(warnings),
            };
            // the electrical extension's keys are written over the base document
            if (peExtension != null)
                foreach (var property in peExtension.Properties())
                    factsDoc[property.Name] = property.Value;
            return factsDoc;
        }

        /// <summary>
        /// Union-find over list positions. Two curves merge when an in-run joint touches exactly
        /// two of them, both are flex or both rigid, their marks are compatible, and, if both marks
        /// are blank, their sizes match. Each fact's Run ends up as its root's index.
        /// </summary>
        private static void UnionRuns(System.Collections.Generic.List<DuctFact> facts, System.Collections.Generic.IEnumerable<RawJoin> joins,
            System.Func<RawJoin, System.Collections.Generic.IEnumerable<long>> curveIds)
        {
            var byId = facts.ToDictionary(f => f.Duct.Id);
            // index maps an id to its position. Ids of curves outside this list are dropped by the
            // ContainsKey filter below.
            var index = facts.Select((f, i) => new { f.Duct.Id, i }).ToDictionary(x => x.Id, x => x.i);
            var parent = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, facts.Count));
            // Find uses path halving: each step points a node at its grandparent, which keeps the
            // trees shallow.
            int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
            void Union(int a, int b)
            {
                int ra = Find(a), rb = Find(b);
                if (ra == rb) return;
                // The smaller index always becomes the root. Because facts are in id order, a
                // run's root is its lowest-id curve.
                parent[System.Math.Max(ra, rb)] = System.Math.Min(ra, rb);
            }
            // Joints are taken in ordinal key order; because of the min-root rule, the resulting
            // groups and roots do not depend on the order anyway.
            foreach (var j in joins.OrderBy(j => j.Key, System.StringComparer.Ordinal))
            {
                if (!InRunKind(j.Kind)) continue;
                var ids = curveIds(j).Where(index.ContainsKey).ToList();
                // only a joint between exactly two curves joins a run
                if (ids.Count != 2) continue;
                var a = byId[ids[0]]; var b = byId[ids[1]];
                if (a.Duct.IsFlex != b.Duct.IsFlex) continue; // flex and rigid are different ducts in Revit
                // Example: marks " SA-1" and "SA-1" may merge, while "SA-1" and "SA-2" never
                // merge, whatever the joint.
                if (!MarksCompatible(a.Duct.Mark, b.Duct.Mark)) continue;
                // a changed size with no mark on either side still means two runs
                if (!SameSize(a.Size, b.Size) && string.IsNullOrWhiteSpace(a.Duct.Mark) && string.IsNullOrWhiteSpace(b.Duct.Mark)) continue;
                // Example: segments of 600x400 and 500x400 at an in-run joint merge when either
                // carries a mark, but stay two runs when both are blank. A size change inside a
                // run is later flagged by RunFlags.
                Union(index[ids[0]], index[ids[1]]);
            }
            // Roots are read only after all unions are done, so each fact gets its final root.
            foreach (var f in facts) f.Run = Find(index[f.Duct.Id]);
        }

        // Only connectors that are actually joined to a curve count.
        private static System.Collections.Generic.IEnumerable<long> DuctIdsOf(RawJoin join) =>
            OrderedPorts(join).Where(p => IsCurveKind(p.NeighbourKind) && p.NeighbourId.HasValue).Select(p => p.NeighbourId.Value).Distinct();

        /// <summary>
        /// Returns ports in connector id order; a joint with null Ports reads as having none.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<RawPort> OrderedPorts(RawJoin join) =>
            (join.Ports ?? new System.Collections.Generic.List<RawPort>()).OrderBy(p => p.ConnectorId);

        /// <summary>
        /// A run's id is its first fact's duct id as a string, so callers must pass runs that are
        /// already sorted by id.
        /// </summary>
        private static string RunId(System.Collections.Generic.List<DuctFact> run) =>
            run[0].Duct.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Names a run end for matchKey and the end objects. A device or fitting is named by its
        /// trimmed mark, or else by kind and id; an open end by its converted point, or else by its
        /// connector id.
        /// </summary>
        private static string DescribeEnd(RawEnd end, MepFactsUnits u)
        {
            switch (end.NeighbourKind)
            {
                case "terminal":
                case "equipment":
                    // An unmarked terminal with no id gives "terminal:", because a null nullable
                    // prints as an empty string.
                    return string.IsNullOrWhiteSpace(end.NeighbourMark) ? end.NeighbourKind + ":" + end.NeighbourId.ToString() : end.NeighbourMark.Trim();
                case "fitting":
                    return string.IsNullOrWhiteSpace(end.NeighbourMark) ? "fitting:" + end.NeighbourId.ToString() : end.NeighbourMark.Trim();
                case "open":
                    // Example: an open end at 1000.456, 0, 3000 mm reads "open:1000.46,0,3000".
                    return end.XFt.HasValue && end.YFt.HasValue && end.ZFt.HasValue
                        ? "open:" + Fmt(u.FeetToMm(end.XFt.Value)) + "," + Fmt(u.FeetToMm(end.YFt.Value)) + "," + Fmt(u.FeetToMm(end.ZFt.Value))
                        : "open:" + end.ConnectorId.ToString();
                default:
                    // Any other neighbour kind, such as another curve, is named by its kind plus
                    // its id when that is known.
                    return end.NeighbourKind + (end.NeighbourId.HasValue ? ":" + end.NeighbourId.Value.ToString() : "");
            }
        }

        /// <summary>
        /// Uses invariant culture with at most two decimals and drops trailing zeros: 2500.0 prints
        /// "2500", and 2500.126 prints "2500.13".
        /// </summary>
        private static string Fmt(double mm) => mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Builds one run. Its ends are the connectors not at an internal joint, in duct order then
        /// connector order. matchKey holds the most common mark and the first and last end names,
        /// and fittings are the run's internal joints other than direct ones.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject RunElement(System.Collections.Generic.List<DuctFact> run,
            System.Collections.Generic.Dictionary<string, RawJoin> joinByKey, System.Func<RawJoin, bool> isInternal,
            System.Collections.Generic.Dictionary<long, string> runOf, MepFactsUnits units,
            System.Collections.Generic.List<string> warnings, string category = null, Newtonsoft.Json.Linq.JToken discipline = null)
        {
            // An end counts as a run end when it has no join key, when its key is not in the map,
            // or when its joint is not internal.
            var ends = new System.Collections.Generic.List<(RawEnd End, long Duct)>();
            foreach (var f in run)
                foreach (var end in f.Duct.Ends.OrderBy(e => e.ConnectorId))
                    if (end.JoinKey == null || !joinByKey.TryGetValue(end.JoinKey, out var j) || !isInternal(j))
                        ends.Add((end, f.Duct.Id));

            var path = ends.Select(e => DescribeEnd(e.End, units)).ToList();
            // the most common non-blank mark keys the run
            string winner = run.Select(f => f.Duct.Mark).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).GroupBy(m => m).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
            // Warns when the trimmed marks disagree. Ties among equally common marks go to the
            // mark met first in duct id order, because the descending sort is stable.
            if (run.Select(f => f.Duct.Mark).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).Distinct().Count() > 1)
                warnings.Add("run " + RunId(run) + ": its segments carry more than one mark; the run is keyed by the most common one.");
            var matchKey = new Newtonsoft.Json.Linq.JObject();
            if (winner != null) matchKey["tag"] = winner;
            // A run with exactly one end gets only fromNode; a run with no ends gets neither node
            // key.
            if (path.Count >= 1) matchKey["fromNode"] = path[0];
            if (path.Count >= 2) matchKey["toNode"] = path[path.Count - 1];

            var fittings = new Newtonsoft.Json.Linq.JArray();
            // Joints are scanned in key order, so the run's fittings follow the same order as the
            // inventory.
            foreach (var j in joinByKey.Values.OrderBy(x => x.Key, System.StringComparer.Ordinal))
            {
                // Direct joints have no fitting element to list, and external joints belong to
                // connections instead.
                if (j.Kind == "direct" || !isInternal(j)) continue;
                var runIds = DuctIdsOf(j).Where(runOf.ContainsKey).ToList();
                // A joint belongs to this run when its first known curve maps to this run's id.
                if (runIds.Count == 0 || runOf[runIds[0]] != RunId(run)) continue;
                fittings.Add(FittingObject(j, units));
            }

            // Segments are the objects built before grouping, reused here rather than rebuilt.
            var segments = new Newtonsoft.Json.Linq.JArray(run.Select(f => f.Segment));
            var runObject = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = RunId(run),
                ["discipline"] = discipline ?? Discipline,
                ["category"] = category ?? DuctRunCategory,
                ["matchKey"] = matchKey,
                ["values"] = new Newtonsoft.Json.Linq.JArray(),
                ["segments"] = segments,
                ["fittings"] = fittings,
                ["ends"] = new Newtonsoft.Json.Linq.JArray(ends.Select(e => (Newtonsoft.Json.Linq.JToken)EndObject(e.End, e.Duct, units))),
                ["flags"] = RunFlags(run),
            };
            // Type and level come from the run's lowest-id segment only.
            string typeIntent = run[0].Duct.TypeName;
            if (!string.IsNullOrEmpty(typeIntent)) runObject["typeIntent"] = typeIntent;
            string levelName = run[0].Duct.LevelName;
            if (!string.IsNullOrEmpty(levelName)) runObject["level"] = levelName;
            return runObject;
        }

        /// <summary>
        /// Flags a run whose segments fall into more than one size bucket. Example detail: "600x400
        /// mm (duct 11, 12); 500x400 mm (duct 15)".
        /// </summary>
        private static Newtonsoft.Json.Linq.JArray RunFlags(System.Collections.Generic.List<DuctFact> run)
        {
            var flags = new Newtonsoft.Json.Linq.JArray();
            var bySize = new System.Collections.Generic.List<(SizeKey Size, System.Collections.Generic.List<long> Ducts)>();
            foreach (var f in run)
            {
                // Each fact joins the first bucket whose size matches under SameDim, in run order.
                // A default tuple has null Ducts, which signals that no bucket matched.
                var hit = bySize.FirstOrDefault(g => SameSize(g.Size, f.Size));
                if (hit.Ducts == null) bySize.Add((f.Size, new System.Collections.Generic.List<long> { f.Duct.Id }));
                else hit.Ducts.Add(f.Duct.Id);
            }
            if (bySize.Count > 1)
                flags.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "run_size_inconsistent",
                    ["element"] = RunId(run),
                    ["detail"] = "the segments of this run do not share one size: " + string.Join("; ", bySize.Select(g => DescribeSize(g.Size) + " (duct " + string.Join(", ", g.Ducts) + ")")),
                });
            return flags;
        }

        /// <summary>
        /// A readable size for flag details; ovals and unread sizes print as "size unreadable".
        /// </summary>
        private static string DescribeSize(SizeKey k) =>
            k.Shape == "rect" && k.WMm.HasValue && k.HMm.HasValue ? Fmt(k.WMm.Value) + "x" + Fmt(k.HMm.Value) + " mm"
                : k.Shape == "round" && k.DMm.HasValue ? "d" + Fmt(k.DMm.Value) + " mm" : "size unreadable";

        /// <summary>
        /// id is numeric or null, node is the name DescribeEnd gives, and pointMm is written only
        /// when all three coordinates were read.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject EndObject(RawEnd end, long duct, MepFactsUnits units)
        {
            var o = new Newtonsoft.Json.Linq.JObject
            {
                ["kind"] = end.NeighbourKind,
                ["id"] = end.NeighbourId.HasValue ? new Newtonsoft.Json.Linq.JValue(end.NeighbourId.Value) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["node"] = DescribeEnd(end, units),
                ["duct"] = duct,
                ["connectorId"] = end.ConnectorId,
            };
            if (end.XFt.HasValue && end.YFt.HasValue && end.ZFt.HasValue)
                o["pointMm"] = PointMm(new RawPoint(end.XFt.Value, end.YFt.Value, end.ZFt.Value), units);
            return o;
        }

        /// <summary>
        /// The fitting object shared by run fittings, the inventory and connections. Its ruleId and
        /// provenance block both come from the joint's cleaned fitting provenance.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject FittingObject(RawJoin j, MepFactsUnits units)
        {
            var prov = CleanProvenance(j.FittingProvenance);
            var o = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = j.FittingId.HasValue ? new Newtonsoft.Json.Linq.JValue(j.FittingId.Value) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["elementId"] = j.FittingId.HasValue ? new Newtonsoft.Json.Linq.JValue(j.FittingId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["kind"] = j.Kind,
                ["familyType"] = TextOrNull(j.FittingFamilyType),
                ["ruleId"] = TextOrNull(prov?.RuleId),
            };
            if (j.Point != null) o["location"] = PointLocation(j.Point, units);
            var pObj = ProvenanceObject(prov);
            if (pObj != null) o["provenance"] = pObj;
            return o;
        }

        /// <summary>
        /// Adds the placement, the run ids sorted ordinally, and every port, with neighbour ids as
        /// strings or null.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject InventoryOf(RawJoin j, string placement, System.Collections.Generic.IEnumerable<string> runs, MepFactsUnits units)
        {
            var o = FittingObject(j, units);
            o["placement"] = placement;
            o["runs"] = new Newtonsoft.Json.Linq.JArray(runs.OrderBy(r => r, System.StringComparer.Ordinal));
            o["ports"] = new Newtonsoft.Json.Linq.JArray(OrderedPorts(j).Select(p =>
                new Newtonsoft.Json.Linq.JObject
                {
                    ["connectorId"] = p.ConnectorId,
                    ["neighbourKind"] = p.NeighbourKind,
                    ["neighbourId"] = p.NeighbourId.HasValue ? new Newtonsoft.Json.Linq.JValue(p.NeighbourId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                }));
            return o;
        }

        /// <summary>
        /// A connection between two run ids, or between a run and a device, with the joint kind as
        /// via, the fitting object and one fitting_type value. The fitting's citation is unpacked
        /// as governing, but any parse problem is dropped and no comparison is made.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ConnectionOf(string from, string to, RawJoin join, bool directed, MepFactsUnits units)
        {
            var prov = CleanProvenance(join.FittingProvenance);
            var values = new Newtonsoft.Json.Linq.JArray();
            var typeValue = new Newtonsoft.Json.Linq.JObject
            {
                ["name"] = "fitting_type",
                ["valueType"] = "element_name",
                ["label"] = TextOrNull(join.FittingFamilyType),
                ["canonical"] = TextOrNull(join.FittingFamilyType),
                ["unit"] = Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["home"] = "element_name",
            };
            if (prov != null)
            {
                if (prov.Provenance != null) typeValue["provenance"] = prov.Provenance;
                if (prov.RuleId != null) typeValue["ruleId"] = prov.RuleId;
                if (prov.AssumptionReason != null) typeValue["assumptionReason"] = prov.AssumptionReason;
                string problem;
                var unpacked = UnpackSourceRef(prov.SourceRef, "fitting_type", true, out problem);
                if (unpacked != null) typeValue["sourceRef"] = unpacked;
            }
            values.Add(typeValue);
            return new Newtonsoft.Json.Linq.JObject
            {
                ["from"] = from,
                ["to"] = to,
                ["directed"] = directed,
                ["via"] = join.Kind,
                ["ruleId"] = TextOrNull(prov?.RuleId),
                ["fitting"] = FittingObject(join, units),
                ["values"] = values,
            };
        }

        /// <summary>
        /// The air terminal's neck size, read from its connector: rect needs width and height,
        /// round needs a diameter. An oval warns, while any other shape or missing dimension
        /// returns null without a warning.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject NeckValue(RawNode n, MepFactsUnits u,
            System.Collections.Generic.List<string> warnings, string where)
        {
            string label = LabelOf(n.Labels, "Gardetec_SizeLabel");
            Newtonsoft.Json.Linq.JObject value = null;
            if (n.NeckShape == "rect" && n.NeckWidthFt.HasValue && n.NeckHeightFt.HasValue)
            {
                value = Value(NeckSizeName, "duct_size_rect",
                    "connector:Width+Height|Gardetec_SizeLabel", label,
                    new Newtonsoft.Json.Linq.JObject
                    {
                        ["w_mm"] = Num(u.FeetToMm(n.NeckWidthFt.Value)),
                        ["h_mm"] = Num(u.FeetToMm(n.NeckHeightFt.Value)),
                    }, null);
                value["rawInternal"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["widthFt"] = NumOrNull(n.NeckWidthFt),
                    ["heightFt"] = NumOrNull(n.NeckHeightFt),
                };
            }
            else if (n.NeckShape == "round" && n.NeckDiameterFt.HasValue)
            {
                value = Value(NeckSizeName, "duct_size_round",
                    "connector:Radius|Gardetec_SizeLabel", label,
                    new Newtonsoft.Json.Linq.JObject { ["d_mm"] = Num(u.FeetToMm(n.NeckDiameterFt.Value)) }, null);
                value["rawInternal"] = NumOrNull(n.NeckDiameterFt);
            }
            else if (n.NeckShape == "oval")
                warnings.Add(where + ": an oval neck has no size value type; its size is not reported.");
            return value;
        }

        /// <summary>
        /// Revit's duct-system classification to the IR's vocabulary:
        /// "exhaust_air", not "ExhaustAir". Anything else has no IR value.
        /// </summary>
        public static string ClassificationCanonical(string revitMember)
        {
            // Trims first, so " SupplyAir " matches, but case must be exact.
            switch ((revitMember ?? "").Trim())
            {
                case "SupplyAir": return "supply_air";
                case "ReturnAir": return "return_air";
                case "ExhaustAir": return "exhaust_air";
                default: return null;
            }
        }

        /// <summary>
        /// Builds a node element (an air terminal or mechanical equipment read with the ducts). Its
        /// tag is the governing value, unlike a duct's; only air terminals report flow and neck
        /// size.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject NodeElement(
            RawNode n, MepFactsUnits u, System.Collections.Generic.List<string> warnings,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches)
        {
            string where = n.Category + " " + n.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string elementId = n.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var values = new Newtonsoft.Json.Linq.JArray();
            if (n.Mark != null)
            {
                var tag = Value("tag", "tag", "ALL_MODEL_MARK", n.Mark, new Newtonsoft.Json.Linq.JValue(n.Mark), null);
                Provenanced(tag, n.Provenance, "tag", true, warnings, where, new ValueRead { Text = n.Mark, Label = n.Mark }, mismatches, elementId);
                values.Add(tag);
            }
            if (n.Category == "air_terminal" && n.FlowCfs.HasValue)
            {
                // an air terminal's flow is read from the duct-flow parameter
                string label = LabelOf(n.Labels, "Gardetec_FlowLabel");
                var flow = Value("flow", "air_flow", "RBS_DUCT_FLOW_PARAM|Gardetec_FlowLabel",
                    label, Num(u.CfsToLps(n.FlowCfs.Value)), "L/s");
                flow["rawInternal"] = NumOrNull(n.FlowCfs);
                // Unlike a duct's flow, a terminal's flow is not marked computed. A per-value
                // citation is therefore compared with the raw cfs and the label.
                Provenanced(flow, n.Provenance, "flow", false, warnings, where,
                    new ValueRead { RawInternal = flow["rawInternal"], Label = label }, mismatches, elementId);
                values.Add(flow);
            }
            if (n.Category == "air_terminal")
            {
                var neck = NeckValue(n, u, warnings, where);
                if (neck != null)
                {
                    var prov = CleanProvenance(n.Provenance);
                    // First checks whether a per-value neck citation exists. Without one, the neck
                    // read is treated as computed and gets REVIT_COMPUTED when the node has any
                    // provenance.
                    bool cited = prov != null && UnpackSourceRef(prov.SourceRef, NeckSizeName, false, out _) != null;
                    Provenanced(neck, n.Provenance, NeckSizeName, false, warnings, where,
                        new ValueRead { Computed = !cited, RawInternal = neck["rawInternal"], Label = (string)neck["label"] }, mismatches, elementId);
                    values.Add(neck);
                }
            }
            var nodeObject = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = n.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["elementId"] = n.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["discipline"] = Discipline,
                ["category"] = n.Category,
                ["matchKey"] = n.Mark == null || n.Mark.Trim().Length == 0 ? new Newtonsoft.Json.Linq.JObject()
                    : new Newtonsoft.Json.Linq.JObject { ["tag"] = n.Mark.Trim() },
                ["values"] = values,
                ["labels"] = LabelsObject(n.Labels),
                ["flags"] = new Newtonsoft.Json.Linq.JArray(),
            };
            if (!string.IsNullOrEmpty(n.TypeName)) nodeObject["typeIntent"] = n.TypeName;
            if (!string.IsNullOrEmpty(n.LevelName)) nodeObject["level"] = n.LevelName;
            if (n.Point != null) nodeObject["location"] = PointLocation(n.Point, u);
            if (!string.IsNullOrEmpty(n.PlacementType)) nodeObject["placementType"] = n.PlacementType;
            // An up vector is written only when it has exactly three components, as raw numbers.
            if (n.UpVector != null && n.UpVector.Length == 3)
                nodeObject["upVector"] = new Newtonsoft.Json.Linq.JArray(n.UpVector[0], n.UpVector[1], n.UpVector[2]);
            if (n.SuperComponentId.HasValue)
                nodeObject["superComponentId"] = n.SuperComponentId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (n.SubComponentIds != null && n.SubComponentIds.Count > 0)
                nodeObject["subComponentIds"] = new Newtonsoft.Json.Linq.JArray(n.SubComponentIds.OrderBy(x => x).Select(x => (Newtonsoft.Json.Linq.JToken)x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            var provObj = ProvenanceObject(n.Provenance);
            if (provObj != null) nodeObject["provenance"] = provObj;
            return nodeObject;
        }

        /// <summary>
        /// The IR run category of a curve domain: pipe, conduit and cable
        /// tray each have their own; any other domain has none.
        /// </summary>
        public static string RunCategoryOf(string domain)
        {
            // Unknown domains, including "duct", give null, and RunElement then falls back to
            // duct_run.
            switch (domain)
            {
                case "pipe": return "pipe_run";
                case "conduit": return "conduit_run";
                case "cable_tray": return "cable_tray_run";
                default: return null;
            }
        }

        /// <summary>
        /// The neighbour kinds that count as curves when joints are grouped into runs.
        /// </summary>
        public static bool IsCurveKind(string kind) =>
            kind == "duct" || kind == "pipe" || kind == "conduit" || kind == "cable_tray";

        /// <summary>
        /// The category a device reports under, decided from the Revit
        /// built-in category, the discipline and whether it feeds
        /// circuits. An electrical equipment item that feeds circuits is
        /// a panel. Plumbing fixtures and equipment of discipline F are
        /// fire equipment. null means the device is not supported and is
        /// reported under element_unsupported.
        /// </summary>
        public static string DeviceCategoryOf(string builtInCategory, string discipline, bool feedsCircuits)
        {
            // Example: plumbing equipment whose verdict discipline is F becomes fire_equipment,
            // while the same item in P stays plumbing_equipment. A null category falls to the
            // default case and is unsupported.
            switch (builtInCategory ?? "")
            {
                case "OST_Sprinklers": return "sprinkler";
                case "OST_PlumbingFixtures":
                    return discipline == "F" ? "fire_equipment" : "plumbing_fixture";
                case "OST_PlumbingEquipment":
                    return discipline == "F" ? "fire_equipment" : "plumbing_equipment";
                case "OST_ElectricalEquipment":
                    return feedsCircuits ? "panel" : "electrical_equipment";
                case "OST_ElectricalFixtures": return "electrical_device";
                case "OST_LightingFixtures": return "lighting_fixture";
                case "OST_FireAlarmDevices":
                case "OST_NurseCallDevices":
                case "OST_TelephoneDevices":
                case "OST_LightingDevices":
                case "OST_SecurityDevices":
                case "OST_DataDevices":
                case "OST_CommunicationDevices": return "electrical_device";
                default: return null;
            }
        }

        /// <summary>
        /// The host a device's placement recorded, read back: a face in a
        /// linked document, a level, a reference plane, a wall, ceiling or
        /// floor, another face, or none at all.
        /// </summary>
        public static string HostKindOf(RawHost h)
        {
            // Checks run in priority order: a linked host beats any class or category, a level or
            // reference-plane class beats category, and a wall, ceiling or floor beats the generic
            // face.
            if (h == null) return "none";
            if (h.InLink) return "link_face";
            switch (h.HostClass ?? "")
            {
                case "Level": return "level";
                case "ReferencePlane": return "reference_plane";
            }
            switch (h.HostCategory ?? "")
            {
                case "OST_Walls": return "wall";
                case "OST_Ceilings": return "ceiling";
                case "OST_Floors": return "floor";
            }
            // A host with a class or face reference but no recognised kind is a face; a host
            // object with neither is none.
            if (h.HostClass != null || h.FaceReference != null) return "face";
            return "none";
        }

        /// <summary>
        /// The electrical and piping extension of the facts document:
        /// curve runs, devices, circuits, wires and systems, with its own
        /// units, the systems and a summary.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ShapePe(
            RawFactsInput input, MepFactsUnits units,
            Newtonsoft.Json.Linq.JArray elements, System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> connections,
            Newtonsoft.Json.Linq.JArray inventory, Newtonsoft.Json.Linq.JArray flags,
            System.Collections.Generic.List<string> warnings,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches)
        {
            // mismatchStart marks where this pass's mismatches begin, because the earlier ones are
            // already in flags.
            int mismatchStart = mismatches.Count;
            // Curve runs connect only to devices or nodes in this set.
            var knownIds = new System.Collections.Generic.HashSet<long>(
                input.Devices.Select(d => d.Id).Concat(input.Nodes.Select(n => n.Id)));

            foreach (var domain in CurveDomains)
                ShapeCurveDomain(domain, input.Curves.Where(c => c.Domain == domain).ToList(),
                    input.CurveJoins, knownIds,
                    units, elements, connections, inventory, warnings, mismatches);
            // A curve whose domain is not grouped into runs is dropped
            // from the output; say so rather than leaving it silent.
            foreach (var other in input.Curves
                .Where(c => !CurveDomains.Contains(c.Domain ?? "")).OrderBy(c => c.Id))
                warnings.Add("curve " + other.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ": domain '" + (other.Domain ?? "(none)") + "' is not one the facts group into runs; it is not reported.");

            // A device whose category maps to nothing becomes an element_unsupported flag instead
            // of an element.
            foreach (var d in input.Devices.OrderBy(d => d.Id))
            {
                var obj = DeviceElement(d, units, warnings, mismatches);
                if (obj != null) elements.Add(obj);
                else flags.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "element_unsupported",
                    ["element"] = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["detail"] = PeUnsupportedPrefix + (d.CategoryName ?? "(no category)") + "'",
                });
            }
            foreach (var c in input.Circuits.OrderBy(c => c.Id))
                elements.Add(CircuitElement(c, warnings));
            foreach (var w in input.Wires.OrderBy(w => w.Id))
                elements.Add(WireElement(w, units, warnings));
            var systems = new Newtonsoft.Json.Linq.JArray(input.Systems.OrderBy(s => s.Id).Select(s => (Newtonsoft.Json.Linq.JToken)SystemObject(s)));

            foreach (var mismatch in mismatches.Skip(mismatchStart))
                flags.Add(mismatch);

            // These units replace the base document's units key. The summary is taken after every
            // element and flag above has been added.
            return new Newtonsoft.Json.Linq.JObject
            {
                ["units"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["length"] = "mm",
                    ["flow"] = "L/s",
                    ["velocity"] = "m/s",
                    ["grade"] = "mm/m",
                    ["angle"] = "deg",
                    ["voltage"] = "V",
                    ["apparentLoad"] = "VA",
                    ["current"] = "A"
                },
                ["systems"] = systems,
                ["summary"] = Summary(elements, systems, flags)
            };
        }

        /// <summary>
        /// Yields the distinct curve neighbour ids in connector order, for every curve kind; each
        /// caller's index filter narrows them to one domain.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<long> CurveIdsOf(RawJoin join) =>
            OrderedPorts(join).Where(p => IsCurveKind(p.NeighbourKind) && p.NeighbourId.HasValue).Select(p => p.NeighbourId.Value).Distinct();

        /// <summary>
        /// Runs for one curve domain, mirroring the duct walk: union two
        /// curves when an in-run joint joins them and their marks are
        /// compatible, then emit one run per union. Gated by
        /// <paramref name="domain"/>, never the type name.
        /// </summary>
        private static void ShapeCurveDomain(
            string domain, System.Collections.Generic.List<RawCurve> curves,
            System.Collections.Generic.IList<RawJoin> allJoins,
            System.Collections.Generic.HashSet<long> deviceIds,
            MepFactsUnits units, Newtonsoft.Json.Linq.JArray elements,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> connections, Newtonsoft.Json.Linq.JArray inventory,
            System.Collections.Generic.List<string> warnings,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches)
        {
            // An empty domain adds nothing, not even warnings.
            if (curves.Count == 0) return;

            var facts = curves.OrderBy(d => d.Id).Select(d =>
            {
                SizeKey size = SizeOf(d, units);
                return new DuctFact { Duct = d, Size = size, Segment = CurveSegmentOf(d, size, units, warnings, mismatches) };
            }).ToList();
            var index = facts.Select((f, i) => new { f.Duct.Id, i }).ToDictionary(x => x.Id, x => x.i);

            // Keeps the joints that touch at least one curve of this domain; a joint shared with
            // another domain is seen by both passes.
            var domainJoins = allJoins.Where(j => CurveIdsOf(j).Any(index.ContainsKey)).ToList();
            UnionRuns(facts, domainJoins, CurveIdsOf);

            var runs = facts.GroupBy(f => f.Run).Select(g => g.OrderBy(f => f.Duct.Id).ToList()).OrderBy(g => g[0].Duct.Id).ToList();
            var runOf = new System.Collections.Generic.Dictionary<long, string>();
            foreach (var run in runs) foreach (var f in run) runOf[f.Duct.Id] = RunId(run);
            var joinByKey = domainJoins.GroupBy(j => j.Key ?? "").Select(g => g.Key).ToDictionary(k => k, k => domainJoins.First(j => (j.Key ?? "") == k));

            bool IsInternal(RawJoin j)
            {
                if (!InRunKind(j.Kind)) return false;
                var ids = CurveIdsOf(j).Where(runOf.ContainsKey).ToList();
                return ids.Count == 2 && runOf[ids[0]] == runOf[ids[1]];
            }

            foreach (var run in runs)
            {
                // Discipline is read from the run's classifications and
                // category, never inferred.
                var verdict = DisciplineRules.Of(
                    run.SelectMany(f => f.Duct.Classifications ?? new System.Collections.Generic.List<string>()),
                    run[0].Duct.CategoryName);
                // Builds the run with its domain's category and verdict. AddDiscipline then writes
                // the basis and may append discipline flags to the run's flags.
                var runObject = RunElement(run, joinByKey, IsInternal, runOf, units, warnings,
                    RunCategoryOf(domain), DisciplineToken(verdict));
                AddDiscipline(runObject, verdict, RunId(run));
                elements.Add(runObject);
            }

            // Applies the same placement and connection rules as the duct pass, but counts both
            // devices and nodes as connection targets.
            foreach (var join in domainJoins.OrderBy(j => j.Key, System.StringComparer.Ordinal))
            {
                bool internal_ = IsInternal(join);
                var runIds = new System.Collections.Generic.List<(string, RawPort)>();
                foreach (var p in OrderedPorts(join))
                {
                    if (!IsCurveKind(p.NeighbourKind)) continue;
                    if (p.NeighbourId.HasValue && runOf.TryGetValue(p.NeighbourId.Value, out string rid)) runIds.Add((rid, p));
                }
                var distinct = runIds.GroupBy(r => r.Item1).Select(g => g.First()).ToList();
                if (join.FittingId.HasValue)
                    inventory.Add(InventoryOf(join, internal_ ? "in_run" : distinct.Count >= 2 ? "between_runs" : distinct.Count == 1 ? "run_end" : "loose", distinct.Select(r => r.Item1), units));

                if (internal_) continue;
                if (distinct.Count == 1 && join.FittingId.HasValue)
                {
                    foreach (var p in OrderedPorts(join))
                    {
                        if (p.NeighbourKind != "terminal" && p.NeighbourKind != "equipment") continue;
                        if (!p.NeighbourId.HasValue || !deviceIds.Contains(p.NeighbourId.Value)) continue;
                        connections.Add(ConnectionOf(distinct[0].Item1, p.NeighbourId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), join, false, units));
                    }
                }
                else if (distinct.Count >= 2)
                {
                    var sources = distinct.Where(r => string.Equals(r.Item2.Direction, "in", System.StringComparison.Ordinal)).ToList();
                    bool directed = sources.Count == 1;
                    string center = directed ? sources[0].Item1 : distinct[0].Item1;
                    foreach (var other in distinct.Where(r => r.Item1 != center))
                        connections.Add(ConnectionOf(center, other.Item1, join, directed, units));
                }
            }

            foreach (var run in runs)
            {
                string fromId = RunId(run);
                foreach (var f in run)
                    foreach (var end in f.Duct.Ends.OrderBy(e => e.ConnectorId))
                    {
                        if (end.NeighbourKind != "terminal" && end.NeighbourKind != "equipment") continue;
                        if (!end.NeighbourId.HasValue || !deviceIds.Contains(end.NeighbourId.Value)) continue;
                        connections.Add(new Newtonsoft.Json.Linq.JObject
                        {
                            ["from"] = fromId,
                            ["to"] = end.NeighbourId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["directed"] = false,
                            ["via"] = "direct",
                            ["ruleId"] = Newtonsoft.Json.Linq.JValue.CreateNull(),
                        });
                    }
            }
        }

        /// <summary>
        /// A null discipline is written as JSON null, which Summary counts as unscoped.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken DisciplineToken(DisciplineRules.Verdict v) =>
            v.Discipline != null ? new Newtonsoft.Json.Linq.JValue(v.Discipline) : Newtonsoft.Json.Linq.JValue.CreateNull();

        /// <summary>
        /// The discipline an element is reported under, and why. No
        /// discipline is flagged discipline_unscoped; a discipline the IR
        /// category does not allow is flagged
        /// discipline_category_conflict and reported as read, never
        /// corrected (R59).
        /// </summary>
        private static void AddDiscipline(Newtonsoft.Json.Linq.JObject el, DisciplineRules.Verdict v, string elementId)
        {
            // Overwrites any discipline already on the element with the verdict's discipline.
            el["discipline"] = DisciplineToken(v);
            el["disciplineBasis"] = v.Basis;
            if (v.Served != null) el["servedDiscipline"] = v.Served;
            if (v.Conflict.Count > 0) el["disciplineConflict"] = new Newtonsoft.Json.Linq.JArray(v.Conflict);
            if (v.Unknown.Count > 0) el["unknownClassifications"] = new Newtonsoft.Json.Linq.JArray(v.Unknown);
            // An unscoped element gets a discipline_unscoped flag naming any conflicting systems
            // and unknown classifications; the element itself is still kept.
            if (v.Discipline == null)
            {
                // Reuses the element's flags array when there is one; otherwise it creates one and
                // writes it back below.
                var flags = el["flags"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                flags.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "discipline_unscoped",
                    ["element"] = elementId,
                    ["detail"] = "no system and no category places this element in M, P, E or F (R59); it is kept and counted, never dropped and never guessed"
                        + (v.Conflict.Count > 0 ? "; its systems disagree: " + string.Join(", ", v.Conflict) : "")
                        + (v.Unknown.Count > 0 ? "; unknown classifications: " + string.Join(", ", v.Unknown) : ""),
                });
                el["flags"] = flags;
            }
            // Only a string category is passed on; a missing or non-string category is treated as
            // null.
            string category = (el["category"] as Newtonsoft.Json.Linq.JValue)?.Type == Newtonsoft.Json.Linq.JTokenType.String
                ? (string)el["category"] : null;
            var allowed = DisciplineRules.AllowedFor(category);
            // The conflict flag is raised only when a known discipline falls outside a known
            // allowed list. A null allowed list raises nothing.
            if (v.Discipline != null && allowed != null && !allowed.Contains(v.Discipline))
            {
                var flags = el["flags"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                flags.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "discipline_category_conflict",
                    ["element"] = elementId,
                    ["category"] = category,
                    ["discipline"] = v.Discipline,
                    ["disciplineBasis"] = v.Basis,
                    ["allowed"] = new Newtonsoft.Json.Linq.JArray(allowed),
                    ["detail"] = "its " + (v.Basis == "system" ? "system" : "category")
                        + " makes it " + v.Discipline + " (R59), but the IR category " + category
                        + " holds only " + string.Join("|", allowed)
                        + " (discipline_rules.json ir_categories); it is reported as read, not re-filed",
                });
                el["flags"] = flags;
            }
        }

        /// <summary>
        /// The curve counterpart of SegmentOf. Size depends on the domain; flow, velocity and grade
        /// are pipe-only; the elevation always stays at the centreline; tag, system and material
        /// values follow the duct rules.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject CurveSegmentOf(
            RawCurve d, SizeKey size, MepFactsUnits u, System.Collections.Generic.List<string> warnings,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches)
        {
            string where = d.Domain + " " + d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string elementId = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var values = new Newtonsoft.Json.Linq.JArray();
            string levelLabel = LabelOf(d.Labels, "Gardetec_SizeLabel");
            Newtonsoft.Json.Linq.JObject sizeValue = null;
            // A cable tray's size is width by height, whatever its shape field says. If either
            // dimension is missing, no size is written and the warning below fires.
            if (d.Domain == "cable_tray")
            {
                if (d.WidthFt.HasValue && d.HeightFt.HasValue)
                {
                    sizeValue = Value("size", "cable_tray_size", "RBS_CABLETRAY_WIDTH_PARAM+RBS_CABLETRAY_HEIGHT_PARAM|Gardetec_SizeLabel", levelLabel,
                        new Newtonsoft.Json.Linq.JObject { ["w_mm"] = Num(u.FeetToMm(d.WidthFt.Value)), ["h_mm"] = Num(u.FeetToMm(d.HeightFt.Value)) }, null);
                    sizeValue["rawInternal"] = new Newtonsoft.Json.Linq.JObject
                    {
                        ["widthFt"] = NumOrNull(d.WidthFt),
                        ["heightFt"] = NumOrNull(d.HeightFt),
                    };
                }
            }
            else if (d.DiameterFt.HasValue)
            {
                bool isPipe = d.Domain == "pipe";
                // A pipe reports nominal_mm and a conduit reports d_mm, both taken from the
                // diameter.
                sizeValue = Value("size", isPipe ? "pipe_size" : "conduit_size", (isPipe ? "RBS_PIPE_DIAMETER_PARAM" : "RBS_CONDUIT_DIAMETER_PARAM") + "|Gardetec_SizeLabel", levelLabel,
                    new Newtonsoft.Json.Linq.JObject { [isPipe ? "nominal_mm" : "d_mm"] = Num(u.FeetToMm(d.DiameterFt.Value)) }, null);
                sizeValue["rawInternal"] = NumOrNull(d.DiameterFt);
            }
            if (sizeValue != null)
            {
                Provenanced(sizeValue, d.Provenance, "size", true, warnings, where,
                    new ValueRead { RawInternal = sizeValue["rawInternal"], Label = levelLabel }, mismatches, elementId);
                values.Add(sizeValue);
            }
            else warnings.Add(where + ": the size could not be read (no diameter, or no width and height).");

            if (d.Domain == "pipe" && d.FlowCfs.HasValue)
            {
                var flow = Value("flow", "pipe_flow", "computed:RBS_PIPE_FLOW_PARAM", null,
                    Num(u.CfsToLps(d.FlowCfs.Value)), "L/s");
                flow["rawInternal"] = NumOrNull(d.FlowCfs);
                flow["verifyOnly"] = true;
                Provenanced(flow, d.Provenance, "flow", false, warnings, where, new ValueRead { Computed = true }, mismatches, elementId);
                values.Add(flow);
            }
            if (d.Domain == "pipe" && d.VelocityFps.HasValue)
            {
                var velocity = Value("velocity", "pipe_velocity", "computed:RBS_PIPE_VELOCITY_PARAM", null,
                    Num(u.FpsToMps(d.VelocityFps.Value)), "m/s");
                velocity["rawInternal"] = NumOrNull(d.VelocityFps);
                velocity["verifyOnly"] = true;
                Provenanced(velocity, d.Provenance, "velocity", false, warnings, where, new ValueRead { Computed = true }, mismatches, elementId);
                values.Add(velocity);
            }

            // The centreline is the canonical elevation here: no label reference is applied, and
            // the reference is always CL.
            double? middle = d.StartMiddleElevationFt ?? d.MiddleElevationFt;
            if (middle.HasValue)
            {
                string levelLabelE = LabelOf(d.Labels, "Gardetec_LevelLabel");
                double centrelineMm = u.FeetToMm(middle.Value);
                var elevation = Value("elevation", "elevation",
                    "RBS_START_OFFSET_PARAM+RBS_END_OFFSET_PARAM|Gardetec_LevelLabel", levelLabelE,
                    Num(centrelineMm), "mm");
                elevation["reference"] = "CL";
                elevation["centrelineMm"] = Num(centrelineMm);
                elevation["rawInternal"] = NumOrNull(middle);
                if (d.EndMiddleElevationFt.HasValue)
                {
                    double endMm = u.FeetToMm(d.EndMiddleElevationFt.Value);
                    elevation["canonicalEnd"] = Num(endMm);
                    elevation["centrelineEndMm"] = Num(endMm);
                    elevation["rawInternalEnd"] = NumOrNull(d.EndMiddleElevationFt);
                }
                Provenanced(elevation, d.Provenance, "elevation", false, warnings, where,
                    new ValueRead { RawInternal = elevation["rawInternal"], Label = levelLabelE }, mismatches, elementId);
                values.Add(elevation);
            }

            if (d.Domain == "pipe" && d.SlopeRatio.HasValue)
            {
                // Revit stores RBS_PIPE_SLOPE as rise over run. The grade is
                // converted with the slope conversion given, and is null
                // without one; the slope the ends imply is reported
                // alongside for reference.
                Newtonsoft.Json.Linq.JToken canonical = u.SlopeToMmPerM != null
                    ? (Newtonsoft.Json.Linq.JToken)Num(u.SlopeToMmPerM(d.SlopeRatio.Value)) ?? Newtonsoft.Json.Linq.JValue.CreateNull()
                    : Newtonsoft.Json.Linq.JValue.CreateNull();
                var grade = Value("grade", "grade", "RBS_PIPE_SLOPE|Gardetec_GradeLabel", null,
                    canonical, "mm/m");
                grade["rawInternal"] = NumOrNull(d.SlopeRatio);
                grade["verifyOnly"] = true;
                // Example: ends at (0,0,10) and (30,40,9.5) ft give a horizontal run of 50 and a
                // drop of 0.5, so an implied ratio of 0.01, which is converted the same way as the
                // grade.
                double? implied = ImpliedSlopeRatio(d.Start, d.End);
                var impliedValue = implied.HasValue && u.SlopeToMmPerM != null ? Num(u.SlopeToMmPerM(implied.Value)) : null;
                grade["impliedByEnds"] = impliedValue != null
                    ? (Newtonsoft.Json.Linq.JToken)impliedValue
                    : Newtonsoft.Json.Linq.JValue.CreateNull();
                // Warns for each pipe with a slope when no converter was given; canonical and
                // impliedByEnds are then both null.
                if (u.SlopeToMmPerM == null)
                    warnings.Add(where + ": no slope conversion was given, so the grade is reported with no canonical.");
                Provenanced(grade, d.Provenance, "grade", false, warnings, where, new ValueRead { Computed = true }, mismatches, elementId);
                values.Add(grade);
            }

            if (d.Mark != null)
            {
                var tag = Value("tag", "tag", "ALL_MODEL_MARK", d.Mark, new Newtonsoft.Json.Linq.JValue(d.Mark), null);
                Provenanced(tag, d.Provenance, "tag", false, warnings, where, new ValueRead { Text = d.Mark, Label = d.Mark }, mismatches, elementId);
                values.Add(tag);
            }
            if (d.SystemName != null)
            {
                bool hasLabel = !string.IsNullOrWhiteSpace(d.SystemLabel);
                var sys = Value("system_name", "system_name", "RBS_SYSTEM_NAME_PARAM",
                    hasLabel ? d.SystemLabel : d.SystemName,
                    new Newtonsoft.Json.Linq.JValue(d.SystemName), null);
                sys["labelSource"] = hasLabel ? "system:" + SystemLabels.ParameterName : "RBS_SYSTEM_NAME_PARAM";
                Provenanced(sys, d.Provenance, "system_name", false, warnings, where,
                    hasLabel ? new ValueRead { Text = d.SystemLabel, Label = d.SystemLabel } : new ValueRead { Computed = true },
                    mismatches, elementId);
                // Unlike the duct path, the shown system name is not checked against the citation
                // here.
                if (hasLabel && (string)sys["provenance"] == "PRESERVED")
                {
                    sys["preservedIn"] = "label";
                }
                values.Add(sys);
            }
            if (!string.IsNullOrEmpty(d.SystemName) && !string.IsNullOrEmpty(d.SystemTypeName))
            {
                var systemType = Value("system_type", "element_name", "element_name",
                    d.SystemTypeName, new Newtonsoft.Json.Linq.JValue(d.SystemTypeName), null);
                Provenanced(systemType, d.Provenance, "system_type", false, warnings, where,
                    new ValueRead { Text = d.SystemTypeName, Label = d.SystemTypeName }, mismatches, elementId);
                values.Add(systemType);
                // The classification is reported as Revit's member name, without mapping through
                // ClassificationCanonical, and any non-empty classification is kept.
                if (!string.IsNullOrEmpty(d.SystemClassification))
                {
                    string visible = d.SystemClassificationText ?? d.SystemClassification;
                    var systemClassification = Value("system_classification", "system_classification",
                        "RBS_SYSTEM_CLASSIFICATION_PARAM", visible,
                        new Newtonsoft.Json.Linq.JValue(d.SystemClassification), null);
                    Provenanced(systemClassification, d.Provenance, "system_classification", false, warnings, where,
                        new ValueRead { Text = visible, Label = visible }, mismatches, elementId);
                    values.Add(systemClassification);
                }
            }
            string materialLabel = LabelOf(d.Labels, "Gardetec_MaterialLabel");
            if (!string.IsNullOrEmpty(materialLabel))
            {
                var mat = Value("material", "material_label", "ALL_MODEL_TYPE_MARK|Gardetec_MaterialLabel", materialLabel, null, null);
                Provenanced(mat, d.Provenance, "material", false, warnings, where, new ValueRead { Label = materialLabel }, mismatches, elementId);
                values.Add(mat);
            }

            var obj = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["revitId"] = d.Id,
                ["elementId"] = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["kind"] = d.IsFlex ? "flex_" + d.Domain : d.Domain,
                ["traversed"] = !d.Seed,
                ["values"] = values,
                ["labels"] = LabelsObject(d.Labels),
            };
            if (!string.IsNullOrEmpty(d.CategoryName)) obj["revitCategory"] = d.CategoryName;
            if (d.Start != null && d.End != null)
                obj["location"] = new Newtonsoft.Json.Linq.JObject { ["kind"] = "line", ["startMm"] = PointMm(d.Start, u), ["endMm"] = PointMm(d.End, u) };
            var provObj = ProvenanceObject(d.Provenance);
            if (provObj != null) obj["provenance"] = provObj;
            return obj;
        }

        /// <summary>
        /// Overall slope implied by two endpoints, as abs(Δz)/run:
        /// dimensionless. null when a point is missing or the run is zero.
        /// </summary>
        public static double? ImpliedSlopeRatio(RawPoint a, RawPoint b)
        {
            if (a == null || b == null) return null;
            double dx = b.XFt - a.XFt, dy = b.YFt - a.YFt, dz = b.ZFt - a.ZFt;
            // Only horizontal distance counts as run, so a vertical curve has zero run and returns
            // null below.
            double run = System.Math.Sqrt(dx * dx + dy * dy);
            if (System.Math.Sign(run) <= 0) return null;
            return System.Math.Abs(dz) / run;
        }

        /// <summary>
        /// A read-back parameter value as an IR value with its per-value
        /// provenance. Unconverted Double values are reported null with a
        /// warning: Revit's internal unit is not a canonical unit.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject Reading(
            string name, string valueType, string home, RawReading r,
            System.Func<double, double> convert, string unit,
            bool verifyOnly, RawProvenance prov,
            System.Collections.Generic.List<string> warnings, string where,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches, string elId)
        {
            // Builds a value from a read-back parameter according to its storage type. Strings are
            // both label and canonical, doubles are converted when a converter is given, and
            // integers pass through as long. Element ids report the element's name, with the id as
            // rawInternal; an unknown storage or a null reading gives no value.
            if (r == null) return null;
            Newtonsoft.Json.Linq.JToken canonical = Newtonsoft.Json.Linq.JValue.CreateNull();
            string label = null;
            Newtonsoft.Json.Linq.JToken rawInternal = Newtonsoft.Json.Linq.JValue.CreateNull();
            bool unconverted = false;
            switch (r.Storage)
            {
                case "String":
                    label = r.Text;
                    canonical = r.Text != null ? (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JValue(r.Text) : Newtonsoft.Json.Linq.JValue.CreateNull();
                    break;
                case "Double":
                    rawInternal = NumOrNull(r.Double);
                    // A converted result that is not finite falls back to JSON null. A double with
                    // no converter is flagged below rather than guessed.
                    if (r.Double.HasValue && convert != null) canonical = Num(convert(r.Double.Value)) ?? (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull();
                    else if (r.Double.HasValue) unconverted = true;
                    break;
                case "Integer":
                    // Integers count as already canonical, so rawInternal is the same token.
                    canonical = r.Integer.HasValue ? (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JValue((long)r.Integer.Value) : Newtonsoft.Json.Linq.JValue.CreateNull();
                    rawInternal = canonical;
                    break;
                case "ElementId":
                    label = r.ElementName;
                    canonical = r.ElementName != null ? (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JValue(r.ElementName) : Newtonsoft.Json.Linq.JValue.CreateNull();
                    rawInternal = r.ElementIdValue.HasValue ? new Newtonsoft.Json.Linq.JValue(r.ElementIdValue.Value) : Newtonsoft.Json.Linq.JValue.CreateNull();
                    break;
                default:
                    return null;
            }
            var value = Value(name, valueType, home, label, canonical, unit);
            value["rawInternal"] = rawInternal;
            value["storage"] = r.Storage;
            if (unconverted)
            {
                value["canonicalMissing"] = "double_without_conversion";
                warnings.Add(where + ": " + name + " (" + home + ") is stored as a Double and no conversion" + (unit != null ? " to " + unit : "") + " was given, so its canonical is null; its rawInternal is in Revit's internal unit, not a value in any stated unit.");
            }
            if (r.OnType) value["onType"] = true;
            if (verifyOnly) value["verifyOnly"] = true;
            // verifyOnly readings are treated as computed. Others are compared with their citation
            // using the raw number, the text and the label.
            Provenanced(value, prov, name, false, warnings, where,
                verifyOnly
                    ? new ValueRead { Computed = true }
                    : new ValueRead { RawInternal = rawInternal, Text = r.Text, Label = label },
                mismatches, elId);
            return value;
        }

        /// <summary>
        /// Each field is converted only when it was read. diameterMm doubles the radius before
        /// converting, so a 0.25 ft radius is written as FeetToMm(0.5). connectedTo holds the
        /// neighbour's id and connector, or null.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject ConnectorObject(RawConnector c, MepFactsUnits u) =>
            new Newtonsoft.Json.Linq.JObject
            {
                ["connectorId"] = c.ConnectorId,
                ["domain"] = TextOrNull(c.Domain),
                ["direction"] = TextOrNull(c.Direction),
                ["shape"] = TextOrNull(c.Shape),
                ["systemId"] = c.SystemId.HasValue ? new Newtonsoft.Json.Linq.JValue(c.SystemId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["systemTypeId"] = c.SystemTypeId.HasValue ? new Newtonsoft.Json.Linq.JValue(c.SystemTypeId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["systemClassification"] = TextOrNull(c.SystemClassification),
                // An air connector reports twice its radius as diameterMm,
                // a piping connector its nominal diameter as
                // nominalDiameterMm.
                ["diameterMm"] = c.RadiusFt.HasValue ? Num(u.FeetToMm(c.RadiusFt.Value + c.RadiusFt.Value)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["nominalDiameterMm"] = c.NominalDiameterFt.HasValue ? Num(u.FeetToMm(c.NominalDiameterFt.Value)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["widthMm"] = c.WidthFt.HasValue ? Num(u.FeetToMm(c.WidthFt.Value)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["heightMm"] = c.HeightFt.HasValue ? Num(u.FeetToMm(c.HeightFt.Value)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["assignedFixtureUnits"] = c.AssignedFixtureUnits.HasValue ? Num(c.AssignedFixtureUnits.Value) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["assignedFlowLps"] = c.AssignedFlowCfs.HasValue ? Num(u.CfsToLps(c.AssignedFlowCfs.Value)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["connectedTo"] = c.ConnectedId.HasValue ? new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = c.ConnectedId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["connectorId"] = c.ConnectedConnectorId.HasValue ? new Newtonsoft.Json.Linq.JValue((long)c.ConnectedConnectorId.Value) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                } : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
            };

        /// <summary>
        /// Wire ends carry only their connector and what it is connected to.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken WireEndObject(RawConnector c) =>
            new Newtonsoft.Json.Linq.JObject
            {
                ["connectorId"] = c.ConnectorId,
                ["connectedTo"] = c.ConnectedId.HasValue ? new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = c.ConnectedId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["connectorId"] = c.ConnectedConnectorId.HasValue ? new Newtonsoft.Json.Linq.JValue((long)c.ConnectedConnectorId.Value) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                } : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
            };

        /// <summary>
        /// Returns null for a category DeviceCategoryOf does not know, and ShapePe turns that into
        /// a flag. Values are added through Reading, and the local Add drops the nulls it returns.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject DeviceElement(
            RawDevice d, MepFactsUnits u, System.Collections.Generic.List<string> warnings,
            System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> mismatches)
        {
            var verdict = DisciplineRules.Of(d.Classifications, d.CategoryName);
            // feeds decides between panel and electrical_equipment, and is also written into the
            // panel block below.
            bool feeds = d.FedCircuitIds != null && d.FedCircuitIds.Count > 0;
            string category = DeviceCategoryOf(d.CategoryName, verdict.Discipline, feeds);
            // Nothing is warned about or queued for an unsupported device, because values are
            // built only after this check.
            if (category == null) return null;
            string elementId = d.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string where = category + " " + elementId;
            var values = new Newtonsoft.Json.Linq.JArray();
            void Add(Newtonsoft.Json.Linq.JObject v) { if (v != null) values.Add(v); }
            if (d.Mark != null)
            {
                var tag = Value("tag", "tag", "ALL_MODEL_MARK", d.Mark, new Newtonsoft.Json.Linq.JValue(d.Mark), null);
                Provenanced(tag, d.Provenance, "tag", true, warnings, where, new ValueRead { Text = d.Mark, Label = d.Mark }, mismatches, elementId);
                values.Add(tag);
            }
            // Panel name is read only for electrical equipment, while voltage, apparent load and
            // poles are read for every device. A device that read none of them simply gets no such
            // values.
            if (d.CategoryName == "OST_ElectricalEquipment") Add(Reading("panel_name", "panel_name",
                "RBS_ELEC_PANEL_NAME", d.PanelName, null, null, false, d.Provenance, warnings, where, mismatches, elementId));
            Add(Reading("voltage", "voltage", "RBS_ELEC_VOLTAGE", d.Voltage, u.ToVolts, "V", false, d.Provenance, warnings, where, mismatches, elementId));
            Add(Reading("apparent_load", "apparent_load", "RBS_ELEC_APPARENT_LOAD", d.ApparentLoad, u.ToVoltAmperes, "VA", false, d.Provenance, warnings, where, mismatches, elementId));
            // Poles has unit "count" and no converter, so a Double-stored poles reading comes out
            // unconverted and warned.
            Add(Reading("poles", "poles", "RBS_ELEC_NUMBER_OF_POLES", d.Poles, null, "count", false, d.Provenance, warnings, where, mismatches, elementId));
            if (category == "lighting_fixture") Add(Reading("lamp_wattage_label", "lamp_wattage_label",
                "LIGHTING_FIXTURE_WATTAGE", d.LampWattage, null, null, false, d.Provenance, warnings, where, mismatches, elementId));
            if (category == "sprinkler")
            {
                Add(Reading("k_factor", "k_factor", "RBS_FP_SPRINKLER_K_FACTOR_PARAM|Gardetec_KLabel",
                    d.KFactor, null, null, false, d.Provenance, warnings, where, mismatches, elementId));
                Add(Reading("temperature_rating", "temperature_rating", "RBS_FP_SPRINKLER_TEMPERATURE_RATING_PARAM|Gardetec_TempLabel",
                    d.TemperatureRating, null, null, false, d.Provenance, warnings, where, mismatches, elementId));
                Add(Reading("sprinkler_response", "sprinkler_response", "RBS_FP_SPRINKLER_RESPONSE_PARAM",
                    d.Response, null, null, false, d.Provenance, warnings, where, mismatches, elementId));
            }

            var obj = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = elementId,
                ["elementId"] = elementId,
                ["discipline"] = DisciplineToken(verdict),
                ["category"] = category,
                ["revitCategory"] = TextOrNull(d.CategoryName),
                ["matchKey"] = d.Mark == null || d.Mark.Trim().Length == 0 ? new Newtonsoft.Json.Linq.JObject()
                    : new Newtonsoft.Json.Linq.JObject { ["tag"] = d.Mark.Trim() },
                ["values"] = values,
                ["labels"] = LabelsObject(d.Labels),
                ["flags"] = new Newtonsoft.Json.Linq.JArray(),
            };
            // AddDiscipline may append to the flags array created just above.
            AddDiscipline(obj, verdict, elementId);
            if (!string.IsNullOrEmpty(d.TypeName)) obj["typeIntent"] = d.TypeName;
            if (!string.IsNullOrEmpty(d.LevelName)) obj["level"] = d.LevelName;
            if (d.Point != null) obj["location"] = PointLocation(d.Point, u);
            if (d.OffsetFt.HasValue)
            {
                // The family's own offset from its host, recorded rather
                // than inferred.
                obj["offsetMm"] = Num(u.FeetToMm(d.OffsetFt.Value));
                obj["offsetParameter"] = TextOrNull(d.OffsetParameter);
            }
            // BasisX projected onto the horizontal plane is the rotation
            // about Z; the facing and hand flags ride along so a mirrored
            // family can be told from a rotated one.
            if (d.BasisXx.HasValue && d.BasisXy.HasValue)
            {
                // Example: BasisX (0, 1) gives atan2(1, 0) = π/2, written as the converter's
                // result, which is 90 for a degree converter. Without a converter the rotation is
                // omitted and a warning is added.
                if (u.RadiansToDegrees != null)
                    obj["rotationDeg"] = Num(u.RadiansToDegrees(System.Math.Atan2(d.BasisXy.Value, d.BasisXx.Value)));
                else
                    warnings.Add(where + ": no angle conversion was given, so its rotation is not reported.");
            }
            if (d.FacingFlipped.HasValue) obj["facingFlipped"] = d.FacingFlipped.Value;
            if (d.HandFlipped.HasValue) obj["handFlipped"] = d.HandFlipped.Value;
            if (!string.IsNullOrEmpty(d.PlacementType)) obj["placementType"] = d.PlacementType;
            if (d.UpVector != null && d.UpVector.Length == 3)
                obj["upVector"] = new Newtonsoft.Json.Linq.JArray(d.UpVector[0], d.UpVector[1], d.UpVector[2]);
            // host is always written, with kind none when no host was recorded.
            obj["host"] = HostObject(d.Host);
            if (d.SuperComponentId.HasValue)
                obj["superComponentId"] = d.SuperComponentId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (d.SubComponentIds != null && d.SubComponentIds.Count > 0)
                obj["subComponentIds"] = new Newtonsoft.Json.Linq.JArray(d.SubComponentIds.OrderBy(x => x).Select(x => (Newtonsoft.Json.Linq.JToken)x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            obj["connections"] = new Newtonsoft.Json.Linq.JArray(
                (d.Connectors ?? new System.Collections.Generic.List<RawConnector>()).OrderBy(c => c.ConnectorId).Select(c => (Newtonsoft.Json.Linq.JToken)ConnectorObject(c, u)));
            if (d.SupplyCircuitIds != null && d.SupplyCircuitIds.Count > 0)
                obj["circuitIds"] = new Newtonsoft.Json.Linq.JArray(d.SupplyCircuitIds.OrderBy(x => x).Select(x => (Newtonsoft.Json.Linq.JToken)x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            if (d.CategoryName == "OST_ElectricalEquipment")
            {
                // both facets: the circuits this item feeds, and the
                // derived boolean
                var panel = new Newtonsoft.Json.Linq.JObject
                {
                    ["feedsCircuits"] = feeds,
                    ["fedCircuitIds"] = new Newtonsoft.Json.Linq.JArray((d.FedCircuitIds ?? new System.Collections.Generic.List<long>()).OrderBy(x => x).Select(x => (Newtonsoft.Json.Linq.JToken)x.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                    ["distributionSystem"] = d.DistributionSystem != null ? new Newtonsoft.Json.Linq.JObject
                    {
                        ["id"] = d.DistributionSystem.ElementIdValue.HasValue ? new Newtonsoft.Json.Linq.JValue(d.DistributionSystem.ElementIdValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                        ["name"] = TextOrNull(d.DistributionSystem.ElementName),
                    } : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                };
                if (d.Mains != null && d.Mains.Double.HasValue)
                {
                    // without a conversion the canonical amps is not
                    // reported; a number is not invented to fill the gap
                    if (u.ToAmperes != null) panel["mainsA"] = Num(u.ToAmperes(d.Mains.Double.Value));
                    else warnings.Add(where + ": the mains rating (RBS_ELEC_MAINS) is stored as a Double and no conversion to A was given, so mainsA is not reported; mainsRawInternal is in Revit's internal unit.");
                    // The raw mains number is written whether or not it was converted.
                    panel["mainsRawInternal"] = Num(d.Mains.Double.Value);
                }
                obj["panel"] = panel;
            }
            var provObj = ProvenanceObject(d.Provenance);
            if (provObj != null) obj["provenance"] = provObj;
            return obj;
        }

        /// <summary>
        /// The host a read-back device records. A placement that
        /// recorded no host at all is <c>kind: "none"</c>, not absent.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject HostObject(RawHost h)
        {
            var host = new Newtonsoft.Json.Linq.JObject { ["kind"] = HostKindOf(h) };
            // With no host, only the kind is written.
            if (h == null) return host;
            host["elementId"] = h.ElementId.HasValue ? new Newtonsoft.Json.Linq.JValue(h.ElementId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull();
            host["document"] = h.InLink ? "link" : "host";
            host["hostClass"] = TextOrNull(h.HostClass);
            host["hostCategory"] = TextOrNull(h.HostCategory);
            host["faceReference"] = TextOrNull(h.FaceReference);
            return host;
        }

        // A value read from the document alone, with no provenance.
        private static Newtonsoft.Json.Linq.JObject Plain(string name, string valueType, string home,
            Newtonsoft.Json.Linq.JToken canonical, string label, string unit, bool verifyOnly)
        {
            // Plain values never pass through Provenanced, so they carry no provenance keys.
            var v = Value(name, valueType, home, label, canonical ?? Newtonsoft.Json.Linq.JValue.CreateNull(), unit);
            if (verifyOnly) v["verifyOnly"] = true;
            return v;
        }

        /// <summary>
        /// Null for a missing or non-finite value, otherwise the number as given.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken NumToken(double? v) =>
            v.HasValue ? (Num(v.Value) ?? (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull()) : Newtonsoft.Json.Linq.JValue.CreateNull();

        /// <summary>
        /// A circuit as the IR reads it: matchKey is the panel name and
        /// circuit number, values carry what read back off the circuit,
        /// and members lists the member element ids in order.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject CircuitElement(RawCircuit c, System.Collections.Generic.List<string> warnings)
        {
            string elementId = c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The circuit's discipline comes from its system type and the fixed circuit category;
            // a null system type passes an empty list.
            var verdict = DisciplineRules.Of(c.SystemType == null ? new string[0] : new[] { c.SystemType }, "OST_ElectricalCircuit");
            // Voltage and apparent load are marked verifyOnly, and circuit number and load name
            // serve as their own labels.
            var values = new Newtonsoft.Json.Linq.JArray
            {
                Plain("circuit_number", "circuit_number", "RBS_ELEC_CIRCUIT_NUMBER", TextOrNull(c.CircuitNumber), c.CircuitNumber, null, false),
                Plain("load_name", "load_name", "RBS_ELEC_CIRCUIT_NAME", TextOrNull(c.LoadName), c.LoadName, null, false),
                Plain("circuit_rating", "circuit_rating", "RBS_ELEC_CIRCUIT_RATING_PARAM", NumToken(c.RatingA), null, "A", false),
                Plain("poles", "poles", "RBS_ELEC_NUMBER_OF_POLES", c.Poles.HasValue ? new Newtonsoft.Json.Linq.JValue((long)c.Poles.Value) : Newtonsoft.Json.Linq.JValue.CreateNull(), null, "count", false),
                Plain("voltage", "voltage", "RBS_ELEC_VOLTAGE", NumToken(c.VoltageV), null, "V", true),
                Plain("apparent_load", "apparent_load", "RBS_ELEC_APPARENT_LOAD", NumToken(c.ApparentLoadVA), null, "VA", true),
            };

            var obj = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = elementId,
                ["elementId"] = elementId,
                ["discipline"] = DisciplineToken(verdict),
                ["category"] = "circuit",
                ["revitCategory"] = "OST_ElectricalCircuit",
                ["matchKey"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["panelName"] = TextOrNull(c.PanelName),
                    ["circuitNumber"] = TextOrNull(c.CircuitNumber),
                },
                ["values"] = values,
                ["flags"] = new Newtonsoft.Json.Linq.JArray(),
                ["name"] = TextOrNull(c.Name),
                ["systemType"] = TextOrNull(c.SystemType),
                ["panelId"] = c.PanelId.HasValue ? new Newtonsoft.Json.Linq.JValue(c.PanelId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["slots"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["startSlot"] = c.StartSlot.HasValue ? new Newtonsoft.Json.Linq.JValue((long)c.StartSlot.Value) : Newtonsoft.Json.Linq.JValue.CreateNull(),
                    ["slotIndex"] = TextOrNull(c.SlotIndex),
                    ["ways"] = c.Ways.HasValue ? new Newtonsoft.Json.Linq.JValue((long)c.Ways.Value) : Newtonsoft.Json.Linq.JValue.CreateNull(),
                },
                ["members"] = new Newtonsoft.Json.Linq.JArray((c.MemberIds ?? new System.Collections.Generic.List<long>()).OrderBy(x => x).Select(x => (Newtonsoft.Json.Linq.JToken)x.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                ["wireType"] = TextOrNull(c.WireTypeName),
                ["cable"] = new Newtonsoft.Json.Linq.JObject { ["type"] = TextOrNull(c.CableTypeName), ["size"] = TextOrNull(c.CableSizeName) },
                ["lengthMm"] = NumToken(c.LengthMm),
            };
            AddDiscipline(obj, verdict, elementId);
            if (c.ReadWarnings != null && c.ReadWarnings.Count > 0)
                obj["readWarnings"] = new Newtonsoft.Json.Linq.JArray(c.ReadWarnings);
            // Warns for every circuit with no panel id; the circuit is still reported.
            if (!c.PanelId.HasValue)
                warnings.Add("circuit " + elementId + ": no panel is selected (BaseEquipment is empty); its number is Revit's unassigned one.");
            return obj;
        }

        /// <summary>
        /// A wire as an element of the facts document, with its vertices
        /// as a polyline. Vertices that could not be read are flagged
        /// wire_vertices_unread and warned about; nothing else changes.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject WireElement(RawWire w, MepFactsUnits u, System.Collections.Generic.List<string> warnings)
        {
            string elementId = w.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Wires have no classifications, so their discipline rests on the wire category alone.
            var verdict = DisciplineRules.Of(null, "OST_Wire");
            // Vertices keep the order they were read in; vertices that could not be read are
            // simply absent.
            var points = new Newtonsoft.Json.Linq.JArray((w.Vertices ?? new System.Collections.Generic.List<RawPoint>()).Select(p => (Newtonsoft.Json.Linq.JToken)PointMm(p, u)));
            var obj = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = elementId,
                ["elementId"] = elementId,
                ["discipline"] = DisciplineToken(verdict),
                ["category"] = "wire",
                ["revitCategory"] = "OST_Wire",
                ["matchKey"] = new Newtonsoft.Json.Linq.JObject(),
                ["values"] = new Newtonsoft.Json.Linq.JArray(),
                ["flags"] = new Newtonsoft.Json.Linq.JArray(),
                ["wiringType"] = TextOrNull(w.WiringType),
                ["view"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = w.OwnerViewId.HasValue ? new Newtonsoft.Json.Linq.JValue(w.OwnerViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                    ["name"] = TextOrNull(w.OwnerViewName),
                },
                // the polyline Revit gives, which may have more than two points
                ["location"] = new Newtonsoft.Json.Linq.JObject { ["kind"] = "polyline", ["pointsMm"] = points },
                ["ends"] = new Newtonsoft.Json.Linq.JArray((w.Ends ?? new System.Collections.Generic.List<RawConnector>()).OrderBy(c => c.ConnectorId).Select(c => WireEndObject(c))),
            };
            AddDiscipline(obj, verdict, elementId);
            if (!string.IsNullOrEmpty(w.TypeName)) obj["typeIntent"] = w.TypeName;
            // A read failure on any vertex is an incomplete read; the
            // failed indices are named.
            var unread = (w.UnreadVertexIndices ?? new System.Collections.Generic.List<int>()).Distinct().OrderBy(i => i).ToList();
            // Flags the wire when the vertex count could not be read or any index failed. For
            // example, failed indices [3, 1, 3] are named as "1, 3".
            if (w.VertexCountUnread || unread.Count > 0)
            {
                // A failed count decides the wording, because then no vertex could be read at all.
                string detail = !w.VertexCountUnread
                    ? "Wire.GetVertex failed at index " + string.Join(", ", unread)
                        + "; pointsMm holds the other " + (w.Vertices?.Count ?? 0)
                        + " in order and is short by these"
                    : "Wire.NumberOfVertices could not be read, so no vertex is reported; pointsMm is empty for that reason, not because the wire has none";
                ((Newtonsoft.Json.Linq.JArray)obj["flags"]).Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["code"] = "wire_vertices_unread",
                    ["element"] = elementId,
                    ["vertexCountUnread"] = w.VertexCountUnread,
                    ["indices"] = new Newtonsoft.Json.Linq.JArray(unread),
                    ["detail"] = detail,
                });
                warnings.Add("wire " + elementId + ": " + detail + ".");
            }
            if (w.ReadWarnings != null && w.ReadWarnings.Count > 0)
                obj["readWarnings"] = new Newtonsoft.Json.Linq.JArray(w.ReadWarnings);
            return obj;
        }

        /// <summary>
        /// A system as the IR reads it: name, type, classification,
        /// discipline, base equipment and members.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject SystemObject(RawSystem s)
        {
            // A system's discipline comes from its single classification, with no category; the
            // verdict's served discipline is added when it is given.
            var verdict = DisciplineRules.Of(s.Classification == null ? new string[0] : new[] { s.Classification }, null);
            var o = new Newtonsoft.Json.Linq.JObject
            {
                ["id"] = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["name"] = TextOrNull(s.Name),
                ["typeName"] = TextOrNull(s.TypeName),
                ["typeId"] = s.TypeId.HasValue ? new Newtonsoft.Json.Linq.JValue(s.TypeId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["classification"] = TextOrNull(s.Classification),
                ["discipline"] = DisciplineToken(verdict),
                ["baseEquipmentId"] = s.BaseEquipmentId.HasValue ? new Newtonsoft.Json.Linq.JValue(s.BaseEquipmentId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) : (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.Linq.JValue.CreateNull(),
                ["memberIds"] = new Newtonsoft.Json.Linq.JArray((s.MemberIds ?? new System.Collections.Generic.List<long>()).OrderBy(x => x).Select(x => (Newtonsoft.Json.Linq.JToken)x.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            };
            if (verdict.Served != null) o["servedDiscipline"] = verdict.Served;
            return o;
        }

        /// <summary>
        /// Increments the count for a key, counting a null key under "(none)".
        /// </summary>
        private static void Bump(System.Collections.Generic.SortedDictionary<string, int> counts, string key)
        {
            key = key ?? "(none)";
            counts.TryGetValue(key, out int n);
            counts[key] = n + 1;
        }

        /// <summary>
        /// Produces one row per key, in the dictionary's key order, which is ordinal in Summary.
        /// </summary>
        public static Newtonsoft.Json.Linq.JArray CensusRows(System.Collections.Generic.SortedDictionary<string, int> counts) =>
            new Newtonsoft.Json.Linq.JArray(counts.Select(kv => (Newtonsoft.Json.Linq.JToken)new Newtonsoft.Json.Linq.JObject { ["key"] = kv.Key, ["count"] = kv.Value }));

        /// <summary>
        /// Counts elements by category and discipline, and value types, including those nested in
        /// run segments. It also counts host kinds, link-hosted and conflicted elements, sprinklers
        /// by their connectors' classifications, systems by classification, and unsupported
        /// elements by category.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject Summary(
            Newtonsoft.Json.Linq.JArray elements, Newtonsoft.Json.Linq.JArray systems, Newtonsoft.Json.Linq.JArray flags)
        {
            // Ordinal comparison keeps row order independent of culture.
            System.Collections.Generic.SortedDictionary<string, int> Counts() =>
                new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal);

            var byCategory = Counts();
            var byDiscipline = Counts();
            var byValueType = Counts();
            var byHost = Counts();
            var bySystemClass = Counts();
            var bySystemType = Counts();
            var byUnsupported = Counts();
            var linkHostedCount = 0;
            var sprinklerCount = 0;
            var categoryConflicts = 0;
            foreach (var t in elements)
            {
                var element = t as Newtonsoft.Json.Linq.JObject;
                // The conflicts are counted out of the data (each carries
                // the code), so the number is a fact of the file.
                bool conflict = (element["flags"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                    .Any(f => (string)f["code"] == "discipline_category_conflict");
                if (conflict) categoryConflicts++;
                Bump(byCategory, (string)element["category"]);
                // A discipline that is missing or not a string counts as unscoped.
                Bump(byDiscipline, element["discipline"] is Newtonsoft.Json.Linq.JValue jv && jv.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)element["discipline"] : "unscoped");
                // runs nest their segments' values; census them too
                foreach (var t2 in element["values"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                    Bump(byValueType, (string)t2["valueType"]);
                // Runs carry an empty values array and keep their values under segments, so both
                // are walked.
                foreach (var t2 in element["segments"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                    foreach (var t3 in t2["values"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                        Bump(byValueType, (string)t3["valueType"]);
                // Only device elements carry a host, so only devices appear in hostKinds.
                var host = element["host"] as Newtonsoft.Json.Linq.JObject;
                if (host != null)
                {
                    Bump(byHost, (string)host["kind"]);
                    if ((string)host["kind"] == "link_face") linkHostedCount++;
                }
                if ((string)element["category"] == "sprinkler")
                {
                    sprinklerCount++;
                    var distinct = (element["connections"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                        .Select(c => c["systemClassification"] is Newtonsoft.Json.Linq.JValue cv && cv.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)c["systemClassification"] : null)
                        .Where(c => !string.IsNullOrEmpty(c)).Distinct(System.StringComparer.Ordinal).OrderBy(c => c, System.StringComparer.Ordinal).ToList();
                    // Example: a sprinkler whose connectors are classified B, A and A counts under
                    // "A+B", joined in ordinal order; one with no classification counts under
                    // "none".
                    Bump(bySystemClass, distinct.Count == 0 ? "none" : string.Join("+", distinct));
                }
            }
            foreach (var t in systems)
            {
                var s = (Newtonsoft.Json.Linq.JObject)t;
                Bump(bySystemType, (string)s["classification"]);
            }
            foreach (var t in flags)
            {
                var flag = (Newtonsoft.Json.Linq.JObject)t;
                if ((string)flag["code"] != "element_unsupported") continue;
                string detail = (string)flag["detail"] ?? "";
                // Recovers the category from the detail's last "category '" and strips the closing
                // quote. For example, "...category 'OST_Furniture'" counts under OST_Furniture,
                // and a detail without the marker counts under "(unknown)".
                int marker = detail.LastIndexOf("category '", System.StringComparison.Ordinal);
                Bump(byUnsupported, marker >= 0 ? detail.Substring(marker + "category '".Length).TrimEnd('\'') : "(unknown)");
            }
            return new Newtonsoft.Json.Linq.JObject
            {
                ["elementsByCategory"] = CensusRows(byCategory),
                ["elementsByDiscipline"] = CensusRows(byDiscipline),
                ["valuesByType"] = CensusRows(byValueType),
                ["hostKinds"] = CensusRows(byHost),
                ["linkHosted"] = linkHostedCount,
                ["disciplineCategoryConflicts"] = categoryConflicts,
                ["sprinklers"] = new Newtonsoft.Json.Linq.JObject
                {
                    ["count"] = sprinklerCount,
                    ["bySystemClassification"] = CensusRows(bySystemClass),
                },
                ["systemsByClassification"] = CensusRows(bySystemType),
                ["unsupportedByCategory"] = CensusRows(byUnsupported),
            };
        }

        /// <summary>
        /// The converted size used for grouping and flags; only the dimensions that match the shape
        /// are set.
        /// </summary>
        private sealed class SizeKey
        {
            public string Shape;
            public double? WMm;
            public double? HMm;
            public double? DMm;
        }

        /// <summary>
        /// The working record for one curve: the raw curve, its size, its built segment and its run
        /// root.
        /// </summary>
        private sealed class DuctFact
        {
            public RawCurve Duct;
            public SizeKey Size;
            public Newtonsoft.Json.Linq.JObject Segment;
            /// <summary>
            /// The index of the union-find root in the facts list after UnionRuns, not a duct id.
            /// </summary>
            public int Run;
        }
    }
}
