/*
 * Turns the flags of build-step replies into a list of manual fix items and checks that list.
 * FixCodeFor and Reclassify promote a flag to severity fix with a new code when it marks an open
 * join, an unset base, or an unwritten or uncomputed flow, while DowngradesToFlag keeps a nonzero
 * computed system flow as a plain flag. FallbackKind, TriesRevitFitting, TriesConnectTo and
 * PredictChain decide which joins are tried after the routing-preference part. ForStep groups a
 * reply's fix flags into one FixItem per code and location, the factory methods build items for
 * the other cases, Dedupe merges repeats, and ParityProblems and Complete compare flag counts with
 * item counts. Everything is static and keeps no state; only Reclassify, StandDownRolledBack,
 * AsSystemNotCreated and Dedupe change the objects they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>Which flag codes become a "fix" severity, the fallback chain for joining open
    /// duct ends, the flow verdicts, and the fix-item bookkeeping.</summary>
    public static class FixListRules
    {
        // --- provenance.

        public const string SourcePlan = "plan";

        public const string SourcePlugin = "plugin";

        public const string SourceReadback = "readback";

        /// <summary>
        /// Also the SuggestedActions entry for ACCESSORY_NOT_INSERTED, which AccessoryNotInserted
        /// reads back through the dictionary.
        /// </summary>
        public const string AccessoryNotInsertedAction = "Insert the accessory into its duct by hand (its size, a sloped host or a missing matching connector stopped the build; the host run is kept).";

        public const string DuctPieceNotInSystemAction = "Join this duct piece to the rest of its system: Revit holds it in a system with no terminal or equipment.";

        // --- readback fields.

        public const string FieldIsConnected = "connector.isConnected";
        public const string FieldJoinedToSegment = "connector.joinedToSegment";
        public const string FieldIsConnectedAfterBase = "connector.isConnected.afterBase";
        public const string FieldJoinedToSegmentAfterBase = "connector.joinedToSegment.afterBase";
        public const string FieldFitting = "fitting";
        public const string FieldFittingJoined = "fitting.joinedDuctConnectors";
        public const string FieldTrunkJoin = "fitting.trunkJoin";
        /// <summary>
        /// Compared in FixCodeFor with the field of a PARAM_MISSING, PARAM_READ_ONLY or
        /// SET_RETURNED_FALSE flag; only on this field do those codes become FLOW_NOT_WRITTEN.
        /// </summary>
        public const string FieldTerminalFlow = "RBS_DUCT_FLOW_PARAM";

        /// <summary>
        /// Refs a terminal-flow flag may carry instead of a terminals[..] path;
        /// StandaloneTerminalFlowRefs collects them so FixCodeFor still treats such a flag as on a
        /// terminal.
        /// </summary>
        public const string TerminalFlowRefLps = "flowLps";
        public const string TerminalFlowRefCfm = "flowCfm";
        public const string TerminalFlowRefAsPrinted = "flowValueAsPrinted";

        // --- the fittings' resolution.

        /// <summary>Rule id prefix of a fitting created by Revit's own New*Fitting call.</summary>
        public const string FallbackRevitPrefix = "fallback:revit-new-fitting:";

        /// <summary>Rule id of two coincident ends in line joined by Connector.ConnectTo.</summary>
        public const string FallbackConnectToRule = "fallback:connect-to";

        /// <summary>The largest gap, in mm, that Connector.ConnectTo is tried across.</summary>
        public const double ConnectToToleranceMm = 1.0;

        // --- the accessory step.

        /// <summary>The flag ref of an accessory step that was not inserted.</summary>
        public const string AccessoryRef = "accessory";

        public const string ThroughJoinsKey = "throughJoins";

        // --- the flow verdicts.

        public const string FlowVerified = "verified";

        /// <summary>
        /// RunFlowVerdict and TerminalFlowVerdict return these verdicts; FlowFix maps not_computed
        /// to FLOW_NOT_COMPUTED and not_written to FLOW_NOT_WRITTEN, and gives no item for any
        /// other verdict.
        /// </summary>
        public const string FlowNotComputedVerdict = "not_computed";

        public const string FlowMismatchVerdict = "flow_mismatch";

        public const string FlowNotWrittenVerdict = "not_written";

        /// <summary>
        /// Begins the Path of flow items; SameFix does not compare paths that start with it.
        /// </summary>
        public const string FlowsPathPrefix = "flows:";

        /// <summary>
        /// Begins the Path of DuctPieceNotInSystem items and is followed by the Revit system id.
        /// </summary>
        public const string SystemsPathPrefix = "systems:";

        /// <summary>
        /// The three provenance values; SourceOfFlagRef only ever returns readback or plugin, and
        /// FlowFix and DuctPieceNotInSystem stamp readback.
        /// </summary>
        public static readonly IReadOnlyList<string> Sources = new string[] { SourcePlan, SourcePlugin, SourceReadback };

        /// <summary>
        /// The codes of AllFixCodes without FITTING_NOT_INSERTED, ELEMENT_REFUSED, FAMILY_NOT_FOUND
        /// and FAMILY_AMBIGUOUS.
        /// </summary>
        public static readonly IReadOnlyList<string> FixOnlyCodes = new string[]
        {
            "JOIN_NOT_MADE", "TERMINAL_NOT_JOINED", "BASE_NOT_SET", "SYSTEM_NOT_CREATED",
            "FLOW_NOT_WRITTEN", "FLOW_NOT_COMPUTED", "ACCESSORY_NOT_INSERTED", "DUCT_PIECE_NOT_IN_SYSTEM"
        };

        /// <summary>
        /// Every fix code named here; each has an entry in SuggestedActions.
        /// </summary>
        public static readonly IReadOnlyList<string> AllFixCodes = new string[]
        {
            "JOIN_NOT_MADE", "FITTING_NOT_INSERTED", "TERMINAL_NOT_JOINED", "BASE_NOT_SET", "SYSTEM_NOT_CREATED",
            "ELEMENT_REFUSED", "FLOW_NOT_WRITTEN", "FLOW_NOT_COMPUTED", "FAMILY_NOT_FOUND", "FAMILY_AMBIGUOUS",
            "ACCESSORY_NOT_INSERTED", "DUCT_PIECE_NOT_IN_SYSTEM"
        };

        /// <summary>
        /// Ordinal lookup from fix code to the action text. ForStep uses a null action for a code
        /// that is not listed, while SystemNotCreated, AccessoryNotInserted, ThroughJoinNotMade,
        /// FlowFix and DuctPieceNotInSystem index the dictionary directly, so their codes must stay
        /// keys or those calls throw KeyNotFoundException.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> SuggestedActions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "JOIN_NOT_MADE", "Connect the two open ends (draw or insert the fitting the routing preferences name, or join the coincident connectors)." },
            { "FITTING_NOT_INSERTED", "Insert the planned fitting between the open ends (the routing preference and Revit's own fitting creation both failed)." },
            { "TERMINAL_NOT_JOINED", "Connect the placed terminal to its duct (takeoff or direct connection)." },
            { "BASE_NOT_SET", "Set the system's base equipment by hand." },
            { "SYSTEM_NOT_CREATED", "Create the system from the placed terminals and equipment, of the IR's system type." },
            { "ELEMENT_REFUSED", "Model the refused element by hand (the reason names what the plan could not resolve)." },
            { "FLOW_NOT_WRITTEN", "Enter the printed terminal flow by hand: the terminal's family exposes no writable flow parameter." },
            { "FLOW_NOT_COMPUTED", "Join the run's terminals so Revit computes the flow; the printed flow is on Gardetec_FlowLabel." },
            { "FAMILY_NOT_FOUND", "Load the IR's family into the project (no library family of that exact name was found)." },
            { "FAMILY_AMBIGUOUS", "Load the intended family by hand: more than one library family has the IR's exact name (candidates listed)." },
            { "ACCESSORY_NOT_INSERTED", AccessoryNotInsertedAction },
            { "DUCT_PIECE_NOT_IN_SYSTEM", DuctPieceNotInSystemAction }
        };

        public static readonly IReadOnlyList<string> StandaloneTerminalFlowRefs = new string[]
        {
            TerminalFlowRefLps, TerminalFlowRefCfm, TerminalFlowRefAsPrinted
        };

        /// <summary>
        /// The readback fields FixCodeFor may promote; a READBACK_MISMATCH on any other field stays
        /// a flag. Each entry has its own case in FixCodeFor's switch, so an entry added here
        /// without a case reaches default and returns null.
        /// </summary>
        public static readonly IReadOnlyList<string> JoinFields = new string[]
        {
            FieldIsConnected, FieldJoinedToSegment, FieldIsConnectedAfterBase, FieldJoinedToSegmentAfterBase,
            FieldTrunkJoin, FieldFitting, "system.base_equipment", "system.terminal_count",
            "system.terminal_membership", "system.holds_terminals", "system.flow"
        };

        /// <summary>
        /// Accepts exactly the ids FallbackFittingRule builds, plus fallback:connect-to. The match
        /// is case-sensitive: fallback:revit-new-fitting:Tee matches, but
        /// fallback:revit-new-fitting:tee does not.
        /// </summary>
        public static readonly Regex FallbackPattern = new Regex(
            "^fallback:(?:revit-new-fitting:(?:Elbow|Tee|Cross|Transition|Union|Takeoff)|connect-to)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Removes a leading steps[n] and an optional dot, so steps[2].network.fittings[5] becomes
        /// network.fittings[5].
        /// </summary>
        private static readonly Regex StepPrefix = new Regex("^steps\\[\\d+\\]\\.?", RegexOptions.CultureInvariant);

        /// <summary>
        /// Anchored at the start; it captures the list name and index with or without the network.
        /// prefix and ignores anything after the closing bracket.
        /// </summary>
        private static readonly Regex Indexed = new Regex(
            "^(?:network\\.)?(?<list>fittings|terminals|equipment|segments)\\[(?<i>\\d+)\\]",
            RegexOptions.CultureInvariant);

        /// <summary>The provenance a flag's ref implies, or null when the ref does not say.</summary>
        public static string SourceOfFlagRef(string reference)
        {
            // A null ref is read as empty and so ends in null.
            string value = reference ?? "";
            // Prefixes are matched ordinally and exactly: flows. with a dot and systems[ with a
            // bracket mean readback, so a ref such as flows:x gives null.
            if (value.StartsWith("flows.", StringComparison.Ordinal) || value.StartsWith("systems[", StringComparison.Ordinal))
            {
                return SourceReadback;
            }
            // The test is a plain prefix, so groups[1] and any other ref beginning with groups
            // both count as plugin.
            if (value.StartsWith("steps[", StringComparison.Ordinal) || value.StartsWith("groups", StringComparison.Ordinal))
            {
                return SourcePlugin;
            }
            return null;
        }

        public static bool IsJoinField(string field)
        {
            // Ordinal membership in JoinFields; null is never a join field.
            return field != null && JoinFields.Contains(field, StringComparer.Ordinal);
        }

        /// <summary>The fix code a flag becomes, or null when it stays a flag.</summary>
        public static string FixCodeFor(string code, string field, string reference, object actual = null)
        {
            // FITTING_NOT_INSERTED keeps its code whatever field or ref it carries.
            if (code == "FITTING_NOT_INSERTED")
            {
                return "FITTING_NOT_INSERTED";
            }

            // A substring test: any ref holding terminals[, such as
            // steps[0].network.terminals[3].connector, counts as on a terminal.
            bool onTerminal = reference != null && reference.Contains("terminals[");
            if (code == "READBACK_MISMATCH")
            {
                if (!IsJoinField(field))
                {
                    return null;
                }
                switch (field)
                {
                    case FieldIsConnected:
                    case FieldJoinedToSegment:
                    case FieldIsConnectedAfterBase:
                    case FieldJoinedToSegmentAfterBase:
                    case FieldTrunkJoin:
                        // Connector and trunk-join mismatches are split by ref: on a terminal they
                        // become TERMINAL_NOT_JOINED, anywhere else JOIN_NOT_MADE.
                        return onTerminal ? "TERMINAL_NOT_JOINED" : "JOIN_NOT_MADE";
                    case FieldFitting:
                        return "FITTING_NOT_INSERTED";
                    case "system.base_equipment":
                        return "BASE_NOT_SET";
                    case "system.terminal_count":
                    case "system.terminal_membership":
                    case "system.holds_terminals":
                        return "TERMINAL_NOT_JOINED";
                    case "system.flow":
                        // Only a zero or unread computed flow is a fix, and a nonzero one is left
                        // to DowngradesToFlag. For example, actual 0 gives FLOW_NOT_COMPUTED and
                        // actual 42.5 gives null.
                        return IsZeroOrUnread(actual) ? "FLOW_NOT_COMPUTED" : null;
                    default:
                        return null;
                }
            }

            // A flag whose ref is exactly flowLps, flowCfm or flowValueAsPrinted counts as a
            // terminal flag without terminals[ in it.
            bool standaloneFlowRef = reference != null && StandaloneTerminalFlowRefs.Contains(reference, StringComparer.Ordinal);
            // A failed write of the flow parameter becomes FLOW_NOT_WRITTEN; the same three codes
            // on any other field stay flags.
            if ((code == "PARAM_MISSING" || code == "PARAM_READ_ONLY" || code == "SET_RETURNED_FALSE")
                && field == FieldTerminalFlow && (onTerminal || standaloneFlowRef))
            {
                return "FLOW_NOT_WRITTEN";
            }
            // No other code is promoted here, ELEMENT_REFUSED and the two FAMILY codes included.
            return null;
        }

        /// <summary>A system flow Revit computed that differs from the plan stays a flag.</summary>
        public static bool DowngradesToFlag(string code, string field, object actual)
        {
            // The exact complement of the system.flow case in FixCodeFor: a READBACK_MISMATCH on
            // that field is either downgraded here or promoted there, never both.
            return code == "READBACK_MISMATCH" && field == "system.flow" && !IsZeroOrUnread(actual);
        }

        private static bool IsZeroOrUnread(object actual)
        {
            if (actual == null)
            {
                return true;
            }
            try
            {
                return Math.Abs(Convert.ToDouble(actual, System.Globalization.CultureInfo.InvariantCulture)) < 1e-9;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Changes one flag in place. A flag already at fix is left alone, so a second call neither
        /// rewrites its code nor prefixes its message twice. The downgrade check runs before
        /// promotion, so a nonzero system.flow never becomes a fix.
        /// </summary>
        public static void Reclassify(FidelityFlag flag)
        {
            if (flag == null || flag.Severity == "fix")
            {
                return;
            }
            if (DowngradesToFlag(flag.Code, flag.Field, flag.Actual))
            {
                // The severity becomes flag whatever it was before. For example, a
                // READBACK_MISMATCH on system.flow with actual 12 ends as a flag with the
                // REVIT_COMPUTED prefix.
                flag.Severity = "flag";
                flag.Message = "R97 deviation (REVIT_COMPUTED, kept): " + flag.Message;
                return;
            }
            string fixCode = FixCodeFor(flag.Code, flag.Field, flag.Ref, flag.Actual);
            if (fixCode == null)
            {
                return;
            }
            // The old code survives only inside the message. For example, a READBACK_MISMATCH on
            // connector.isConnected with ref network.terminals[1] ends as TERMINAL_NOT_JOINED, and
            // its message starts with R97 fix (READBACK_MISMATCH.
            string originalCode = flag.Code;
            flag.Code = fixCode;
            flag.Severity = "fix";
            flag.Message = "R97 fix (" + originalCode + ", the elements are kept and this join is left open): " + flag.Message;
        }

        /// <summary>
        /// Maps a lower-case kind to its rule id, so tee gives fallback:revit-new-fitting:Tee. An
        /// unknown kind gives null rather than the bare prefix.
        /// </summary>
        public static string FallbackFittingRule(string kind)
        {
            string name = FallbackKindName(kind);
            return name != null ? FallbackRevitPrefix + name : null;
        }

        /// <summary>
        /// True only for ids FallbackPattern accepts; null is never a fallback rule.
        /// </summary>
        public static bool IsFallbackRule(string ruleId)
        {
            return ruleId != null && FallbackPattern.IsMatch(ruleId);
        }

        /// <summary>The fitting kind Revit would make for the open ends' geometry, or null.</summary>
        public static string FallbackKind(int connectorCount, double bendDeg, bool sameProfileAndSize)
        {
            // With two ends, a bend above 2 degrees and up to 95 gives elbow, and a bend above 95
            // gives nothing. Two degrees or less counts as straight: union when profile and size
            // match, transition when they do not. Three ends always give tee and four give cross,
            // whatever the angle; any other count gives null. For example, 90 gives elbow, 1.5
            // with the same size gives union, and 120 gives null.
            switch (connectorCount)
            {
                case 2:
                    // A NaN or infinite bend means the angle could not be read, so no kind is
                    // offered.
                    if (double.IsNaN(bendDeg) || double.IsInfinity(bendDeg))
                    {
                        return null;
                    }
                    if (bendDeg > 2.0)
                    {
                        return bendDeg <= 95.0 ? "elbow" : null;
                    }
                    return sameProfileAndSize ? "union" : "transition";
                case 3:
                    return "tee";
                case 4:
                    return "cross";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Revit's own fitting is tried only when it differs from the planned part and the plan is
        /// not a takeoff. A planned elbow whose fallback is also elbow is not tried again, because
        /// PredictChain reports it as the same call as step one. A planned transition with fallback
        /// union is tried.
        /// </summary>
        public static bool TriesRevitFitting(string plannedKind, string fallbackKind)
        {
            return fallbackKind != null && plannedKind != "takeoff" && !string.Equals(plannedKind, fallbackKind, StringComparison.Ordinal);
        }

        /// <summary>
        /// ConnectTo needs a plan other than takeoff, exactly two ends, a gap of at most 1 mm and a
        /// bend of at most 2 degrees. A NaN gap, or a NaN or infinite bend, rules it out.
        /// </summary>
        public static bool TriesConnectTo(string plannedKind, int connectorCount, double gapMm, double bendDeg)
        {
            return plannedKind != "takeoff" && connectorCount == 2
                && !double.IsNaN(gapMm) && gapMm <= ConnectToToleranceMm
                && !double.IsNaN(bendDeg) && !double.IsInfinity(bendDeg) && bendDeg <= 2.0;
        }

        /// <summary>Describes the fallback chain that will be tried for a planned fitting.</summary>
        public static string PredictChain(string plannedKind, int connectorCount, double bendDeg, double gapMm, bool sameProfileAndSize,
            string step1Problem, out bool mayJoin, out string revitKind)
        {
            // The out values come from the same checks the text reports: mayJoin is true when
            // either fallback will be tried, and revitKind is the kind handed to Revit, or null.
            string fallback = FallbackKind(connectorCount, bendDeg, sameProfileAndSize);
            bool triesRevit = TriesRevitFitting(plannedKind, fallback);
            bool triesConnectTo = TriesConnectTo(plannedKind, connectorCount, gapMm, bendDeg);
            mayJoin = triesRevit || triesConnectTo;
            revitKind = triesRevit ? fallback : null;

            var steps = new List<string>();
            // A null step1Problem is written as fails.
            steps.Add("(1) the routing-preference part: " + (step1Problem ?? "fails"));
            // When step two is not tried, the text tells apart a geometry with no Revit fitting
            // kind from a fallback kind equal to the planned one.
            steps.Add(triesRevit
                ? "(2) Revit's own New" + FallbackKindName(fallback) + "Fitting between the ends (DERIVED " + FallbackFittingRule(fallback) + ", Revit chooses the type)"
                : "(2) not tried: " + (fallback == null
                    ? "the ends' geometry calls for no fitting kind Revit makes"
                    : "it is the same call as (1) (New" + FallbackKindName(fallback) + "Fitting)"));
            // The not-tried reason names the end count or the takeoff plan first, and only
            // otherwise the gap or the bend.
            steps.Add(triesConnectTo
                ? "(3) Connector.ConnectTo of the two coincident ends in line (fallback:connect-to)"
                : "(3) not tried: " + (connectorCount != 2 || plannedKind == "takeoff"
                    ? "ConnectTo joins exactly two duct ends"
                    : "the ends are not coincident and in line"));
            // For example, a planned elbow with 2 ends, a 90 degree bend and a 5 mm gap: the
            // fallback elbow equals the plan, so (2) is not tried, and ConnectTo fails on the
            // bend. mayJoin is false, so (4) has no if-neither clause.
            steps.Add("(4) " + (mayJoin ? "if neither joins them, " : "") + "the join is left open: FITTING_NOT_INSERTED, a fix (the group is sent)");
            return "R98 chain predicted: " + string.Join("; ", steps);
        }

        /// <summary>
        /// The inverse of the lower-case kind strings; takeoff has a name here although
        /// FallbackKind never returns it.
        /// </summary>
        private static string FallbackKindName(string kind)
        {
            switch (kind)
            {
                case "elbow": return "Elbow";
                case "tee": return "Tee";
                case "cross": return "Cross";
                case "transition": return "Transition";
                case "union": return "Union";
                case "takeoff": return "Takeoff";
                default: return null;
            }
        }

        /// <summary>The payload path ("network.list[i]") a flag's ref points at, or null.</summary>
        public static string PayloadPathOf(string reference)
        {
            // Null, empty and whitespace refs all give null.
            if (string.IsNullOrWhiteSpace(reference))
            {
                return null;
            }
            // The ref is trimmed before the step prefix is cut, so a leading space does not defeat
            // the anchored patterns.
            string withoutStep = StepPrefix.Replace(reference.Trim(), "");
            Match match = Indexed.Match(withoutStep);
            if (!match.Success)
            {
                return null;
            }
            // Normalising lets refs with and without network. or a step prefix map to one key. For
            // example, steps[4].fittings[2].connector[0] gives network.fittings[2].
            return "network." + match.Groups["list"].Value + "[" + match.Groups["i"].Value + "]";
        }

        /// <summary>The fix items of one step's reply, one per code and location.</summary>
        public static List<FixItem> ForStep(JObject reply, IEnumerable<KeyValuePair<string, string>> items, IEnumerable<string> stepIrRefs, string systemRef = null)
        {
            // A reply without a flags array gives an empty list, never null.
            var result = new List<FixItem>();
            var flags = reply?["flags"] as JArray;
            if (flags == null)
            {
                return result;
            }

            // The first IR ref given for a payload path wins; later duplicates, null paths and
            // empty refs are skipped.
            var irRefByPath = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in items ?? new KeyValuePair<string, string>[0])
            {
                if (pair.Key != null && !string.IsNullOrEmpty(pair.Value) && !irRefByPath.ContainsKey(pair.Key))
                {
                    irRefByPath[pair.Key] = pair.Value;
                }
            }
            // The fallback IR refs for flags whose path is not in the map: distinct, non-empty and
            // in first-seen order.
            List<string> stepRefs = (stepIrRefs ?? new string[0])
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // fixLocations is looked up by the normalised path, so its keys must use the
            // network.list[i] form.
            var locations = reply["fixLocations"] as JObject;
            var byKey = new Dictionary<string, FixItem>(StringComparer.Ordinal);

            // Flags at any severity other than fix are skipped, as are array entries that are not
            // objects.
            foreach (JObject flag in flags.OfType<JObject>())
            {
                if ((string)flag["severity"] != "fix")
                {
                    continue;
                }
                string code = (string)flag["code"];
                string path = PayloadPathOf((string)flag["ref"]);
                JToken idToken = flag["elementId"];
                // Only string or integer ids are kept, so a float or object id is dropped and the
                // item's location falls back to the ref.
                string elementId = idToken != null && (idToken.Type == JTokenType.String || idToken.Type == JTokenType.Integer)
                    ? idToken.ToString()
                    : null;
                // The location is the payload path if there is one, else element: followed by the
                // id, the raw ref, or nothing. Flags of one code that have none of these all merge
                // into a single item.
                string itemPath = path ?? "element:" + (elementId ?? (string)flag["ref"] ?? "");
                // The NUL character keeps code and path apart in the key.
                string key = code + "\0" + itemPath;

                FixItem item;
                if (!byKey.TryGetValue(key, out item))
                {
                    string irRef;
                    // A path found in the map gives its one IR ref; otherwise each item gets its
                    // own copy of the step refs, so no two items share a list.
                    List<string> irRefs = path != null && irRefByPath.TryGetValue(path, out irRef)
                        ? new List<string> { irRef }
                        : stepRefs.ToList();
                    string action;
                    // The location is read only when there is a payload path, and LocationOf gives
                    // null for anything other than three numbers.
                    item = new FixItem
                    {
                        Code = code,
                        IrRefs = irRefs,
                        Reason = (string)flag["message"],
                        LocationMm = path != null ? LocationOf(locations?[path]) : null,
                        SuggestedAction = SuggestedActions.TryGetValue(code ?? "", out action) ? action : null,
                        SystemRef = systemRef,
                        Path = itemPath
                    };
                    byKey[key] = item;
                    result.Add(item);
                }
                else
                {
                    // A repeat of a key only raises the count; the first flag's message stays the
                    // reason.
                    item.FlagCount++;
                }
                // Element ids are gathered from every merged flag, each once, in first-seen order.
                if (elementId != null && !item.ElementIds.Contains(elementId))
                {
                    item.ElementIds.Add(elementId);
                }
            }
            return result;
        }

        /// <summary>
        /// Accepts exactly three numeric tokens, integer or float, such as [1200, 3400.5, 2700]. A
        /// string entry, a null or a two-item array gives null.
        /// </summary>
        private static double[] LocationOf(JToken token)
        {
            var array = token as JArray;
            if (array == null || array.Count != 3 || !array.All(x => x.Type == JTokenType.Float || x.Type == JTokenType.Integer))
            {
                return null;
            }
            return array.Select(x => x.Value<double>()).ToArray();
        }

        /// <summary>
        /// The first distinct IR ref also serves as SystemRef. FlagCount is at least 1, so a
        /// fixFlags of 0 or less still stands for one flag in ParityProblems.
        /// </summary>
        public static FixItem SystemNotCreated(IEnumerable<string> stepIrRefs, string reason, int fixFlags = 1)
        {
            List<string> irRefs = (stepIrRefs ?? new string[0])
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            return new FixItem
            {
                Code = "SYSTEM_NOT_CREATED",
                IrRefs = irRefs,
                Reason = reason,
                LocationMm = null,
                SuggestedAction = SuggestedActions["SYSTEM_NOT_CREATED"],
                SystemRef = irRefs.Count > 0 ? irRefs[0] : null,
                FlagCount = Math.Max(1, fixFlags)
            };
        }

        /// <summary>
        /// A reply that is not an object, or has no flags array, gives 0; array entries that are
        /// not objects are ignored.
        /// </summary>
        public static int FixFlagCount(JToken reply)
        {
            var flags = (reply as JObject)?["flags"] as JArray;
            if (flags == null)
            {
                return 0;
            }
            return flags.OfType<JObject>().Count(f => (string)f["severity"] == "fix");
        }

        /// <summary>Turns the fix flags of a rolled-back group back into plain flags.</summary>
        public static int StandDownRolledBack(IList<FidelityFlag> flags, int from, string group)
        {
            // A null list demotes nothing and returns 0.
            if (flags == null)
            {
                return 0;
            }
            int count = 0;
            // Only flags at or after index from change, and a negative from starts at 0. For
            // example, from 3 on five flags with fixes at indexes 3 and 4 returns 2.
            for (int i = Math.Max(0, from); i < flags.Count; i++)
            {
                FidelityFlag flag = flags[i];
                if (flag != null && flag.Severity == "fix")
                {
                    flag.Severity = "flag";
                    flag.Message = "R116: rolled back with group '" + group + "', so nothing of it is in the model and it is not a fix item: " + flag.Message;
                    count++;
                }
            }
            return count;
        }

        /// <summary>Every code whose fix-flag count differs from its fix items' flag count.</summary>
        public static List<string> ParityProblems(IEnumerable<FidelityFlag> flags, IEnumerable<FixItem> items)
        {
            // Fix flags are counted per code, with null codes grouped under the empty string.
            Dictionary<string, int> flagCounts = (flags ?? new FidelityFlag[0])
                .Where(f => f != null && f.Severity == "fix")
                .GroupBy(f => f.Code ?? "", StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            // Each item adds its FlagCount, and any value under 1 counts as 1, so an item with
            // FlagCount 0 stands for one flag.
            Dictionary<string, int> itemCounts = (items ?? new FixItem[0])
                .Where(i => i != null)
                .GroupBy(i => i.Code ?? "", StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Sum(i => Math.Max(1, i.FlagCount)), StringComparer.Ordinal);

            var problems = new List<string>();
            // The union of both code sets is walked in ordinal order, so the list is stable. For
            // example, three JOIN_NOT_MADE fix flags and one item with FlagCount 2 give
            // JOIN_NOT_MADE: 3 flag(s), 2 item(s).
            foreach (string code in flagCounts.Keys.Union(itemCounts.Keys, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
            {
                int flagCount;
                int fromFlags = flagCounts.TryGetValue(code, out flagCount) ? flagCount : 0;
                int itemCount;
                int fromItems = itemCounts.TryGetValue(code, out itemCount) ? itemCount : 0;
                if (fromFlags != fromItems)
                {
                    problems.Add(code + ": " + fromFlags + " flag(s), " + fromItems + " item(s)");
                }
            }
            return problems;
        }

        public static void AsSystemNotCreated(JObject flag)
        {
            // Only a refuse flag changes; a null flag or any other severity is left as it is.
            if (flag == null || (string)flag["severity"] != "refuse")
            {
                return;
            }
            // The flag object is changed in place, and its old code is kept only inside the new
            // message.
            string originalCode = (string)flag["code"];
            flag["code"] = "SYSTEM_NOT_CREATED";
            flag["severity"] = "fix";
            flag["message"] = "R99 fix (" + originalCode + ", the system is not created; its elements are kept): " + (string)flag["message"];
        }

        /// <summary>A copy of an accessory step's reply whose refusals are ACCESSORY_NOT_INSERTED fixes.</summary>
        public static JObject AccessoryReplyAsFix(JObject reply, string error)
        {
            // Works on a deep copy, so the caller's reply is not touched; a null reply starts from
            // an empty object.
            JObject copy = reply == null ? new JObject() : (JObject)reply.DeepClone();
            var flags = copy["flags"] as JArray;
            if (flags == null)
            {
                // A missing flags value, or one that is not an array, is replaced by a new empty
                // array.
                copy["flags"] = flags = new JArray();
            }

            // Every refuse flag becomes an ACCESSORY_NOT_INSERTED fix; flags at other severities
            // are left as they are.
            foreach (JObject flag in flags.OfType<JObject>())
            {
                if ((string)flag["severity"] != "refuse")
                {
                    continue;
                }
                string originalCode = (string)flag["code"];
                flag["code"] = "ACCESSORY_NOT_INSERTED";
                flag["severity"] = "fix";
                flag["message"] = "R119 fix (" + originalCode + ", the accessory is not inserted; its host run is kept): " + (string)flag["message"];
            }

            // If no fix flag remains after the conversion, one is added, so the copy always holds
            // at least one. Its reason is taken from the error argument, then the reply's error,
            // then a fixed text.
            if (!flags.OfType<JObject>().Any(f => (string)f["severity"] == "fix"))
            {
                string why = !string.IsNullOrWhiteSpace(error)
                    ? error
                    : (string)copy["error"] ?? "the insert_mep_accessory step did not commit";
                flags.Add(new JObject
                {
                    ["code"] = "ACCESSORY_NOT_INSERTED",
                    ["severity"] = "fix",
                    ["ref"] = AccessoryRef,
                    ["message"] = "R119 fix (the accessory is not inserted; its host run is kept): " + why
                });
            }

            // A non-null error is moved to excludedError and set to null, so the copy keeps the
            // text but reports no error.
            if (copy["error"] != null && copy["error"].Type != JTokenType.Null)
            {
                copy["excludedError"] = copy["error"];
                copy["error"] = null;
            }
            copy["excluded"] = "R119";
            return copy;
        }

        /// <summary>
        /// The element ids are the host ids passed in; both id lists drop empty values and
        /// duplicates. Path is the fixed accessory ref, so these items always share one path in
        /// SameFix.
        /// </summary>
        public static FixItem AccessoryNotInserted(IEnumerable<string> stepIrRefs, IEnumerable<string> hostIds, string reason, int fixFlags, string systemRef)
        {
            return new FixItem
            {
                Code = "ACCESSORY_NOT_INSERTED",
                ElementIds = (hostIds ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList(),
                IrRefs = (stepIrRefs ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList(),
                Reason = reason ?? "R119: the accessory is not inserted; its host run is kept.",
                LocationMm = null,
                SuggestedAction = SuggestedActions["ACCESSORY_NOT_INSERTED"],
                SystemRef = systemRef,
                FlagCount = Math.Max(1, fixFlags),
                Path = AccessoryRef
            };
        }

        /// <summary>
        /// The Path carries the step number, so step 7 gives accessory-through:7. This keeps items
        /// from different steps apart in SameFix when their code, refs and ducts match.
        /// </summary>
        public static FixItem ThroughJoinNotMade(IEnumerable<string> stepIrRefs, IEnumerable<string> ductIds, string reason, string systemRef, int step)
        {
            return new FixItem
            {
                Code = "JOIN_NOT_MADE",
                ElementIds = (ductIds ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList(),
                IrRefs = (stepIrRefs ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList(),
                Reason = reason,
                LocationMm = null,
                SuggestedAction = SuggestedActions["JOIN_NOT_MADE"],
                SystemRef = systemRef,
                Path = "accessory-through:" + step
            };
        }

        /// <summary>
        /// Records a join made by ConnectTo. It is tagged with the connect-to rule id, so
        /// IsFallbackRule accepts it, and its unit is a JSON null.
        /// </summary>
        public static JObject ThroughJoinDerived(string hostId, string otherId, int step)
        {
            var derived = new JObject();
            derived["elementId"] = hostId;
            derived["field"] = "join";
            derived["value"] = otherId;
            derived["unit"] = null;
            derived["ruleId"] = FallbackConnectToRule;
            derived["source"] = "R119: accessory step " + step + " excluded; ducts " + hostId + " and " + otherId + " joined straight through (Connector.ConnectTo)";
            return derived;
        }

        /// <summary>Why two open ends cannot be joined straight through, or null when they can.</summary>
        public static string ThroughJoinProblem(double gapMm, double bendDeg, bool sameProfileAndSize, string sizes = null)
        {
            // An unreadable gap is reported first. A NaN bend is not tested here: with a small gap
            // and matching sizes, it ends in the bend message.
            if (double.IsNaN(gapMm) || double.IsInfinity(gapMm))
            {
                return "the two open ends could not be read";
            }
            // A difference in profile or size rules out a straight join before the gap or bend is
            // looked at.
            if (!sameProfileAndSize)
            {
                return "the two open ends differ in profile or size" + (string.IsNullOrEmpty(sizes) ? "" : " (" + sizes + ")")
                    + ": joining them straight through would need a transition the IR does not hold";
            }
            // Reuses TriesConnectTo with a union plan and two ends, so the tolerances stay those
            // of the chain prediction.
            if (TriesConnectTo("union", 2, gapMm, bendDeg))
            {
                return null;
            }
            // A gap within 1 mm means the bend is what failed: a 0.4 mm gap with a 7.25 degree
            // bend reports bent 7.25 deg. Otherwise the gap is reported rounded to 3 places, so
            // 12.34567 gives 12.346 mm.
            if (gapMm <= ConnectToToleranceMm)
            {
                return "the two open ends meet bent " + WriteFidelity.Invariant(Math.Round(bendDeg, 3)) + " deg (more than "
                    + WriteFidelity.Invariant(2.0) + " deg: they need a fitting)";
            }
            return "the two open ends are " + WriteFidelity.Invariant(Math.Round(gapMm, 3)) + " mm apart (more than "
                + WriteFidelity.Invariant(ConnectToToleranceMm) + " mm)";
        }

        public static string RunFlowVerdict(double labelLps, double? computedLps)
        {
            // A missing value, NaN or a magnitude below 1e-9 is not computed, before any
            // comparison. Otherwise WriteFidelity.Compare decides, and any verdict other than
            // Match is a mismatch.
            if (!computedLps.HasValue || double.IsNaN(computedLps.Value) || Math.Abs(computedLps.Value) < 1e-9)
            {
                return FlowNotComputedVerdict;
            }
            if (WriteFidelity.Compare(FidelityQuantity.Other, labelLps, computedLps.Value, null) != FidelityVerdict.Match)
            {
                return FlowMismatchVerdict;
            }
            return FlowVerified;
        }

        public static string TerminalFlowVerdict(double irLps, double? actualLps)
        {
            // A missing read value and a mismatch both give not_written; a terminal has no
            // separate mismatch verdict.
            if (!actualLps.HasValue || WriteFidelity.Compare(FidelityQuantity.Other, irLps, actualLps.Value, null) != FidelityVerdict.Match)
            {
                return FlowNotWrittenVerdict;
            }
            return FlowVerified;
        }

        /// <summary>The fix item of a flow verdict, or null when the verdict needs none.</summary>
        public static FixItem FlowFix(string verdict, IEnumerable<string> elementIds, string irRef, string reason, string systemRef = null)
        {
            // Only the two verdicts that need work map to codes; verified and flow_mismatch give
            // no item.
            string code = verdict == FlowNotComputedVerdict ? "FLOW_NOT_COMPUTED"
                : verdict == FlowNotWrittenVerdict ? "FLOW_NOT_WRITTEN"
                : null;
            if (code == null)
            {
                return null;
            }
            // Path is flows: followed by the IR ref, so a null or empty ref gives flows: alone;
            // SameFix does not compare such paths.
            return new FixItem
            {
                Code = code,
                ElementIds = (elementIds ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.Ordinal).ToList(),
                IrRefs = !string.IsNullOrEmpty(irRef) ? new List<string> { irRef } : new List<string>(),
                Reason = reason,
                LocationMm = null,
                SuggestedAction = SuggestedActions[code],
                SystemRef = systemRef,
                Path = FlowsPathPrefix + irRef,
                Source = SourceReadback
            };
        }

        /// <summary>The fix item of duct pieces Revit holds in a system with no terminal or equipment.</summary>
        public static FixItem DuctPieceNotInSystem(string revitSystemId, string revitSystemName, IEnumerable<string> elementIds, IEnumerable<string> irRefs, string systemRef)
        {
            // The ids are distinct and sorted ordinally, so the count in the reason matches the
            // element list and the order is stable.
            List<string> ids = (elementIds ?? new string[0])
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            // A null system id prints ? in the reason but leaves the Path as systems: alone.
            return new FixItem
            {
                Code = "DUCT_PIECE_NOT_IN_SYSTEM",
                ElementIds = ids,
                IrRefs = (irRefs ?? new string[0])
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList(),
                Reason = "R130: Revit system " + (revitSystemId ?? "?")
                    + (string.IsNullOrEmpty(revitSystemName) ? "" : " ('" + revitSystemName + "')")
                    + " holds " + ids.Count + " duct(s)/fitting(s) of this run and no terminal or equipment: the joins that tie this piece to "
                    + (systemRef != null ? "IR system " + systemRef : "its IR system")
                    + " are open, so Revit keeps it a system of its own.",
                LocationMm = null,
                SuggestedAction = SuggestedActions["DUCT_PIECE_NOT_IN_SYSTEM"],
                SystemRef = systemRef,
                Path = SystemsPathPrefix + revitSystemId,
                Source = SourceReadback
            };
        }

        /// <summary>The element ids a ref map holds for an IR ref, optionally by step and role.</summary>
        public static List<string> ElementsOf(JArray refMap, string irRef, int step, params string[] roles)
        {
            // Entries match on exact ir_ref. A step of 0 or less matches any step, and no roles
            // matches any role. For example, step 3 with role host returns the distinct, non-empty
            // element_id values of entries with step 3 and role host.
            return (refMap ?? new JArray()).OfType<JObject>()
                .Where(r => string.Equals((string)r["ir_ref"], irRef, StringComparison.Ordinal)
                    && (step <= 0 || (int?)r["step"] == step)
                    && (roles == null || roles.Length == 0 || roles.Contains((string)r["role"])))
                .Select(r => (string)r["element_id"])
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Serialises the items with Newtonsoft's default settings; null gives an empty array.
        /// </summary>
        public static JArray ToJson(IEnumerable<FixItem> items)
        {
            return JArray.FromObject(items ?? new FixItem[0]);
        }

        /// <summary>
        /// Complete only when committed with no fix items, no failed groups and no flag at fix
        /// severity; a null flags list counts as none.
        /// </summary>
        public static bool Complete(bool committed, IEnumerable<FidelityFlag> flags, int fixItems, int failedGroups)
        {
            if (committed && fixItems == 0 && failedGroups == 0)
            {
                return !(flags ?? new FidelityFlag[0]).Any(f => f.Severity == "fix");
            }
            return false;
        }

        /// <summary>
        /// A dry run is treated as committed, and any refusal or skipped step makes it incomplete.
        /// </summary>
        public static bool DryRunComplete(bool hasRefusal, IEnumerable<FidelityFlag> flags, int fixItems, int skippedSteps)
        {
            return !hasRefusal && skippedSteps == 0 && Complete(true, flags, fixItems, 0);
        }

        /// <summary>
        /// Stricter than Complete: any flag at all, not only a fix flag, makes the result false.
        /// </summary>
        public static bool OkOf(bool committed, IReadOnlyCollection<FidelityFlag> flags, int fixItemCount)
        {
            return committed && (flags == null || flags.Count == 0) && fixItemCount == 0;
        }

        /// <summary>
        /// The same test as FixFlagCount being above zero, but it stops at the first fix flag.
        /// </summary>
        public static bool HasFixFlag(JToken reply)
        {
            var flags = (reply as JObject)?["flags"] as JArray;
            return flags != null && flags.OfType<JObject>().Any(f => (string)f["severity"] == "fix");
        }

        /// <summary>Merges fix items of the same code, IR refs and elements at the same place.</summary>
        public static List<FixItem> Dedupe(IEnumerable<FixItem> items)
        {
            var result = new List<FixItem>();
            var byKey = new Dictionary<string, List<FixItem>>(StringComparer.Ordinal);
            foreach (FixItem item in items ?? new FixItem[0])
            {
                if (item == null)
                {
                    continue;
                }
                // Items with no element ids are never merged and keep their place in the result.
                if (item.ElementIds == null || item.ElementIds.Count == 0)
                {
                    result.Add(item);
                    continue;
                }

                // The key is the code, the sorted IR refs and the distinct sorted element ids, so
                // order and repeats in those lists do not matter: ids [5,3,5] and [3,5] share a
                // key.
                string key = item.Code + "\0"
                    + string.Join("\u0001", (item.IrRefs ?? new List<string>()).OrderBy(x => x, StringComparer.Ordinal)) + "\0"
                    + string.Join("\u0001", item.ElementIds.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal));
                List<FixItem> sameKey;
                if (!byKey.TryGetValue(key, out sameKey))
                {
                    byKey[key] = sameKey = new List<FixItem>();
                }

                // Within one key, an item merges into the first kept item SameFix accepts, or else
                // starts a new kept item, so one key can hold several items at different places.
                FixItem kept = sameKey.FirstOrDefault(k => SameFix(k, item));
                if (kept != null)
                {
                    // The kept item only gains a location or system ref it lacks; its own values
                    // win.
                    if (kept.LocationMm == null)
                    {
                        kept.LocationMm = item.LocationMm;
                    }
                    if (kept.SystemRef == null)
                    {
                        kept.SystemRef = item.SystemRef;
                    }
                    // The incoming count, taken as at least 1, is added to the kept item itself,
                    // so the object the caller passed in shows the sum.
                    kept.FlagCount += Math.Max(1, item.FlagCount);
                }
                else
                {
                    sameKey.Add(item);
                    result.Add(item);
                }
            }
            return result;
        }

        private static bool SameFix(FixItem a, FixItem b)
        {
            // Two locations must match on every axis within 1e-6; if either item has no location,
            // location does not separate them.
            if (a.LocationMm != null && b.LocationMm != null)
            {
                if (a.LocationMm.Length != b.LocationMm.Length
                    || a.LocationMm.Where((v, k) => Math.Abs(v - b.LocationMm[k]) > 1e-6).Any())
                {
                    return false;
                }
            }
            // Paths are compared only when both items have one and neither is a flow path.
            // network.fittings[1] and network.fittings[2] stay apart, while a null path matches
            // any path.
            bool aHasPath = a.Path != null && !a.Path.StartsWith(FlowsPathPrefix, StringComparison.Ordinal);
            bool bHasPath = b.Path != null && !b.Path.StartsWith(FlowsPathPrefix, StringComparison.Ordinal);
            return !(aHasPath && bHasPath) || string.Equals(a.Path, b.Path, StringComparison.Ordinal);
        }
    }
}
