/*
 * Checks a plan of numbered steps before it runs, turns each step's JSON reply into a StepOutcome,
 * and decides from those outcomes whether the run commits. PlanProblem and GroupsProblem gate the
 * plan. During the run, a StepRegistry is filled by Add after each step, and Substitute, Resolve
 * and PlaceOnFrame read it to turn $step:N references and stations into real element ids before
 * the next step runs. After the run, Decide gives the verdict, FailureCode gives the reason, and
 * RefMap ties each committed id back to its step, IR item and role. The dry-run helpers DeviceOf,
 * NetworkOf and PlannedSegmentOf answer the same reference questions from the plan's parameters
 * alone, because nothing the plan creates exists before the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The rules of <c>build_from_mep_ir</c> that are not about a single element: the order of
    /// the stages, the verdict of a run, the map from created elements back to the plan, and
    /// step references (<c>$step:N</c>).
    /// </summary>
    /// <remarks>
    /// <para><b>Pure rules, so they are testable without Revit.</b> Every rule that takes the
    /// run apart lives here; the tool only makes the commands and keeps the elements.</para>
    /// </remarks>
    public static class AtomicRunRules
    {
        /// <summary>The one transaction every document change of the run is committed under.</summary>
        public const string GroupName = "MCP:build_from_mep_ir";

        /// <summary>One document: if any step fails, nothing of the run commits.</summary>
        public const string AtomicityModel = "model";

        /// <summary>
        /// The plan is split into groups; a failed system or accessory step does not undo the
        /// steps that succeeded.
        /// </summary>
        public const string AtomicitySystem = "system";

        /// <summary>The failure code when no step gave a refuse code of its own.</summary>
        public const string RunNotCommitted = "RUN_NOT_COMMITTED";

        /// <summary>
        /// Why a plan's steps cannot run, when they cannot be run together; null when the plan is
        /// runnable. Numbers start at 1 and strictly ascend, and the stage of one step is the
        /// stage of the step before it or a later one.
        /// </summary>
        public static string PlanProblem(IReadOnlyList<KeyValuePair<int, string>> steps)
        {
            // An empty or null plan is refused outright, so a null result always means at least
            // one step, each with a known tool.
            if (steps == null || steps.Count == 0)
            {
                return "the plan has no steps.";
            }

            // previous starts at 0, so the first step only needs a number of 1 or more;
            // previousRank starts below every rank, so any tool may come first.
            int previous = 0;
            int previousRank = -1;
            string previousTool = null;

            foreach (KeyValuePair<int, string> candidate in steps)
            {
                // The number check comes before the order check, so a first step numbered 0 is
                // reported as not a step number rather than as out of order.
                if (candidate.Key < 1)
                {
                    return "step " + candidate.Key + " is not a step number (they start at 1).";
                }

                // Gaps are allowed: steps 1, 3, 7 pass, while 1, 3, 3 stops at the second 3
                // because each number must exceed the one before.
                if (candidate.Key <= previous)
                {
                    return "step " + candidate.Key + " does not follow step " + previous
                        + ": step numbers must be strictly increasing.";
                }

                // A null tool, or one that is not a key of StepRanks, is refused; the message
                // lists every accepted tool from the rank table's keys.
                if (candidate.Value == null || !StageRanks.TryGetValue(candidate.Value, out int rank))
                {
                    return "step " + candidate.Key + " names tool '" + candidate.Value
                        + "', which build_from_mep_ir does not run. It runs: "
                        + string.Join(", ", StageRanks.Keys) + ".";
                }

                // Equal ranks may follow each other in any mix, so build_duct_network and
                // create_duct (both rank 2) can interleave. Example: create_level,
                // build_duct_network, then place_mep_equipment fails at the third step because
                // rank 1 is below rank 2.
                if (rank < previousRank)
                {
                    return "step " + candidate.Key + " (" + candidate.Value
                        + ") runs before the stage of step " + previous + " (" + previousTool
                        + "): the order is levels, equipment, runs, accessories, terminals, systems (docs/49 section 3.3).";
                }

                // Only a step that passed every check becomes the one the next step is measured
                // against.
                previous = candidate.Key;
                previousRank = rank;
                previousTool = candidate.Value;
            }

            return null;
        }

        /// <summary>Classifies one step's reply envelope.</summary>
        public static StepOutcome OutcomeOf(int step, string tool, JToken reply)
        {
            // Step and Tool come from the caller, not from the reply, so the outcome is labelled
            // even when the reply is unusable.
            var outcome = new StepOutcome { Step = step, Tool = tool };

            // A reply that is not a JSON object, null included, yields an outcome that neither
            // committed nor is ok, and has a fixed error.
            if (!(reply is JObject envelope))
            {
                outcome.Error = "the step returned no envelope";
                return outcome;
            }

            // The run's protocol: did the step's document change commit.
            JToken committed = envelope["committed"];
            // committed counts only as a real JSON boolean true; a missing key, the string "true"
            // or a number all read as not committed.
            outcome.Committed = committed != null && committed.Type == JTokenType.Boolean
                                && committed.Value<bool>();

            // A step is only ok when it also committed.
            JToken ok = envelope["ok"];
            // ok alone is not enough: {"ok": true, "committed": false} gives Ok false, so Ok
            // always implies Committed.
            outcome.Ok = outcome.Committed && ok != null && ok.Type == JTokenType.Boolean
                         && ok.Value<bool>();
            // error is taken only when it is a JSON string; any other type leaves Error null,
            // which the fallback below may fill.
            outcome.Error = envelope["error"] != null && envelope["error"].Type == JTokenType.String
                ? envelope["error"].Value<string>() : null;

            // Each id is kept as its ToString text, so numeric and string ids both become strings,
            // and Decide and RefMap compare them as that text.
            if (envelope["elementIds"] is JArray ids)
            {
                foreach (JToken id in ids)
                {
                    outcome.ElementIds.Add(id.ToString());
                }
            }

            // The first refuse flag gives the code, else the first flag.
            if (envelope["flags"] is JArray flags && flags.Count > 0)
            {
                // Example: flags [{code: A, severity: warn}, {code: B, severity: refuse}] gives B;
                // with no refuse flag the result is A. When the chosen flag is not an object, the
                // code is null.
                JToken first = flags.FirstOrDefault(f => f is JObject flag && (string)flag["severity"] == "refuse")
                               ?? flags[0];
                outcome.FirstFlagCode = first is JObject flag2 ? (string)flag2["code"] : null;
            }

            // Every outcome that did not commit ends with an error or a flag code, so Decide
            // always has something to report for the failing step; a committed step with no error
            // stays without one.
            if (!outcome.Committed && outcome.Error == null && outcome.FirstFlagCode == null)
            {
                outcome.Error = "the step did not commit and gave no reason";
            }

            return outcome;
        }

        /// <summary>
        /// The verdict of a run under <c>atomicity</c>="model": the root cause is the first step
        /// that did not commit, and nothing of the run commits.
        /// </summary>
        public static RunVerdict Decide(IReadOnlyList<StepOutcome> outcomes, int plannedSteps)
        {
            // With no predicate, every uncommitted step is fatal.
            return Decide(outcomes, plannedSteps, null);
        }

        /// <summary>
        /// As <see cref="Decide(IReadOnlyList{StepOutcome}, int)"/>, except a failure that
        /// <paramref name="fixable"/> names is not fatal: the run commits what the committed
        /// steps built once every planned step has run.
        /// </summary>
        public static RunVerdict Decide(
            IReadOnlyList<StepOutcome> outcomes,
            int plannedSteps,
            Func<StepOutcome, bool> fixable)
        {
            // Only the last branch sets Commit, so both early returns leave the verdict as
            // constructed, not committing.
            var verdict = new RunVerdict();
            // A null list is treated as no outcomes, which then fails the step-count check below.
            outcomes = outcomes ?? new List<StepOutcome>();

            // The first uncommitted step in list order that the predicate does not accept is the
            // root cause, and later failures are not reported. Example: steps 2 and 4 fail and the
            // predicate accepts step 2, a system step, so step 4 becomes the failed step.
            StepOutcome failed = outcomes.FirstOrDefault(o => !o.Committed && (fixable == null || !fixable(o)));
            if (failed != null)
            {
                // The failed step's flag code and error are carried over as OutcomeOf set them;
                // either may be null.
                verdict.FailedStep = failed.Step;
                verdict.FailedTool = failed.Tool;
                verdict.FailedCode = failed.FirstFlagCode;
                verdict.FailedError = failed.Error;
                return verdict;
            }

            // Even with no fatal failure, every planned step must have an outcome: 3 outcomes for
            // 5 planned steps, or any count when plannedSteps is 0 or less, does not commit.
            if (plannedSteps <= 0 || outcomes.Count != plannedSteps)
            {
                verdict.FailedError = "the run stopped after " + outcomes.Count + " of " + plannedSteps
                    + " planned step(s).";
                return verdict;
            }

            // Ids are gathered only from committed outcomes, in step order, and the first
            // occurrence of a repeated id is kept.
            verdict.Commit = true;
            foreach (StepOutcome outcome in outcomes.Where(o => o.Committed))
            {
                foreach (string id in outcome.ElementIds)
                {
                    if (!verdict.CommittedIds.Contains(id))
                    {
                        verdict.CommittedIds.Add(id);
                    }
                }
            }

            return verdict;
        }

        /// <summary>True when <paramref name="atomicity"/> lets a join failure become a fix.</summary>
        public static bool JoinFailuresAreFixes(string atomicity)
        {
            // Ordinal comparison: only the exact text "system" returns true, while null, blank,
            // "model" and "System" return false.
            return string.Equals(atomicity, AtomicitySystem, StringComparison.Ordinal);
        }

        /// <summary>
        /// True when a step's failure is one the run can survive: a system step, or an
        /// accessory step, that did not commit.
        /// </summary>
        public static bool IsFixableFailure(string tool, StepOutcome outcome)
        {
            // The tool argument, not outcome.Tool, is what is compared. A committed step never
            // qualifies, and a null outcome returns false.
            return outcome != null
                && !outcome.Committed
                && (string.Equals(tool, "create_mep_system", StringComparison.Ordinal)
                    || string.Equals(tool, "insert_mep_accessory", StringComparison.Ordinal));
        }

        /// <summary>
        /// The atomicity a plan asks for; blank means "model". Unknown values are refused.
        /// </summary>
        public static string AtomicityOf(string requested)
        {
            // Null, empty and whitespace-only values all default to "model".
            if (string.IsNullOrWhiteSpace(requested))
            {
                return AtomicityModel;
            }

            // Whitespace around the value is trimmed, but the comparison is case-sensitive: "
            // system " returns "system", while "System" throws.
            string value = requested.Trim();
            if (value == AtomicityModel || value == AtomicitySystem)
            {
                return value;
            }

            // The message quotes the value as sent, untrimmed.
            throw new ArgumentException("atomicity '" + requested + "' is not \""
                + AtomicityModel + "\" or \"" + AtomicitySystem + "\".");
        }

        /// <summary>
        /// The steps a plan's parameters name, in field order, with duplicates. A reference field
        /// holds one token or a list of tokens, and a reference to anything but a step is ignored.
        /// </summary>
        public static List<int> ReferencedSteps(JObject parameters)
        {
            // Null parameters give an empty list rather than an exception.
            var steps = new List<int>();
            if (parameters == null)
            {
                return steps;
            }

            // Fields are read in RefFields order, so the result is grouped by field, not by
            // position in the JSON.
            foreach (string field in RefFields)
            {
                JToken value = parameters[field];
                // A scalar is wrapped as a one-item sequence and a missing field as an empty one,
                // so scalar and list fields share the loop below.
                IEnumerable<JToken> items = value is JArray array ? (IEnumerable<JToken>)array
                    : value != null ? new[] { value } : Array.Empty<JToken>();

                foreach (JToken item in items)
                {
                    // Non-string items, such as numeric element ids, are skipped, and so are
                    // strings that are literal ids or do not match StepRef.
                    if (item != null && item.Type == JTokenType.String)
                    {
                        Match match = StepRef.Match(item.Value<string>());
                        if (match.Success)
                        {
                            // Only the step number is kept, so "$step:3" and "$step:3:segment:A"
                            // both add 3, and a list that names step 3 twice adds it twice.
                            steps.Add(int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            return steps;
        }

        /// <summary>
        /// Why the plan's atomic groups cannot run, when they cannot; null when they can. Every
        /// step is in exactly one group, a group's steps ascend, and no step references a step
        /// of another group.
        /// </summary>
        public static string GroupsProblem(
            IReadOnlyList<KeyValuePair<int, JObject>> steps,
            IReadOnlyList<MepIrGroupInfo> groups)
        {
            // This check serves only the grouped atomicity, so a missing group list is itself the
            // problem.
            if (groups == null || groups.Count == 0)
            {
                return "atomicity \"" + AtomicitySystem + "\" needs groups[]: none was sent.";
            }

            // assigned maps each step already placed to its group's name, so a second group that
            // names the step is caught, and the cross-group check below can look up both ends of a
            // reference.
            var assigned = new Dictionary<int, string>();
            // A null steps list gives an empty plan set. Every group then names a step that is not
            // planned, so the method returns before the loop that reads steps.
            var planned = new HashSet<int>((steps ?? new List<KeyValuePair<int, JObject>>()).Select(s => s.Key));

            foreach (MepIrGroupInfo group in groups)
            {
                // A null group, or one without a name, is reported as (unnamed), so two such
                // groups cannot be told apart in messages.
                string name = group?.Group ?? "(unnamed)";

                // A null group also lands here, because group?.Steps is then null.
                if (group?.Steps == null || group.Steps.Count == 0)
                {
                    return "group '" + name + "' has no steps.";
                }

                // previous restarts for each group, so order is enforced only inside a group;
                // groups may interleave, e.g. {1, 3} and {2, 4}.
                int previous = 0;
                foreach (int step in group.Steps)
                {
                    // Membership is checked first, so an unknown step is reported as unknown even
                    // when it is also out of order.
                    if (!planned.Contains(step))
                    {
                        return "group '" + name + "' names step " + step + ", which is not a step of the plan.";
                    }

                    if (step <= previous)
                    {
                        return "group '" + name + "' lists step " + step + " after step " + previous
                            + ": a group's steps ascend.";
                    }

                    // A step that is in two groups is refused at the second group that lists it,
                    // and the message names the first.
                    if (assigned.TryGetValue(step, out string other))
                    {
                        return "step " + step + " is in two groups ('" + other + "' and '" + name + "').";
                    }

                    assigned[step] = name;
                    previous = step;
                }
            }

            // Steps are walked in ascending order, so the lowest unassigned step is the one
            // reported.
            foreach (int step in planned.OrderBy(x => x))
            {
                if (!assigned.ContainsKey(step))
                {
                    return "step " + step + " is in no group.";
                }
            }

            // A reference never crosses a group: a group is the unit that commits or is deleted
            // whole.
            foreach (KeyValuePair<int, JObject> step in steps)
            {
                // Every planned step has a group by this point, so this skip only guards the
                // lookup.
                if (!assigned.TryGetValue(step.Key, out string own))
                {
                    continue;
                }

                // A target that is in no group, such as a step the plan lacks, is not judged here.
                // Example: step 5 in group 'b' naming $step:2 of group 'a' is refused.
                foreach (int target in ReferencedSteps(step.Value))
                {
                    if (assigned.TryGetValue(target, out string targetGroup) && targetGroup != own)
                    {
                        return "step " + step.Key + " (group '" + own + "') names $step:" + target
                            + " of group '" + targetGroup + "': a reference never crosses a group.";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The reason a build failed: the refuse under the failed step, else any refuse, else
        /// <see cref="RunNotCommitted"/>.
        /// </summary>
        public static string FailureCode(IReadOnlyList<KeyValuePair<int, JToken>> replies, int failedStep)
        {
            // Only a refuse flag with a non-empty code counts, unlike OutcomeOf, which takes a
            // refuse flag even without a code.
            string Refuse(JToken reply)
            {
                if (!(reply is JObject envelope) || !(envelope["flags"] is JArray flags))
                {
                    return null;
                }

                JObject gate = flags.OfType<JObject>().FirstOrDefault(flag =>
                    (string)flag["severity"] == "refuse" && !string.IsNullOrEmpty((string)flag["code"]));
                return gate == null ? null : (string)gate["code"];
            }

            // A null reply list is treated as empty and falls through to RunNotCommitted.
            IReadOnlyList<KeyValuePair<int, JToken>> items = replies ?? new List<KeyValuePair<int, JToken>>();
            // First pass: only the failed step's replies. A failedStep of 0, or one with no reply,
            // matches nothing here.
            foreach (KeyValuePair<int, JToken> reply in items)
            {
                if (reply.Key == failedStep)
                {
                    string code = Refuse(reply.Value);
                    if (code != null)
                    {
                        return code;
                    }
                }
            }

            // Second pass: the first refuse code of any reply in list order, even from a step that
            // committed. Example: failed step 4 has only warnings and step 2 refused with X, so X
            // is returned.
            foreach (KeyValuePair<int, JToken> reply in items)
            {
                string code = Refuse(reply.Value);
                if (code != null)
                {
                    return code;
                }
            }

            return RunNotCommitted;
        }

        /// <summary>
        /// Why a step asks Revit for a system instance name, or null when it does not. Revit
        /// keeps system names unique, so the run never sets one.
        /// </summary>
        public static string SystemNameProblem(int step, string tool, JObject parameters)
        {
            // Only tools listed in SystemNameFields are checked; any other tool, or null
            // parameters, has no problem.
            if (tool == null || parameters == null || !SystemNameFields.TryGetValue(tool, out string field))
            {
                return null;
            }

            JToken value = parameters[field];
            // A missing field or a JSON null is not a request for a name.
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            // A blank string counts as not set. Any other value, including a number or an object,
            // is a request and is refused.
            if (value.Type == JTokenType.String && string.IsNullOrWhiteSpace(value.Value<string>()))
            {
                return null;
            }

            return "step " + step + " (" + tool + ") asks Revit for the system instance name '" + value
                + "' (" + field + "). Revit keeps system names unique and renames a duplicate, so the plugin never sets one inside build_from_mep_ir (R21): send the IR name as systemLabel, which is written to "
                + SystemLabels.ParameterName + " on the system and read back.";
        }

        /// <summary>
        /// Raises SYSTEM_NAME_MISMATCH on the ledger when the step asks for a system name;
        /// returns the number of flags raised.
        /// </summary>
        public static int CheckSystemName(
            FidelityLedger ledger, int step, string tool, JObject parameters)
        {
            // The ledger is touched only when SystemNameProblem finds a problem. A problem implies
            // the tool is a key of SystemNameFields, so the indexer below always finds it.
            string problem = SystemNameProblem(step, tool, parameters);
            if (problem == null)
            {
                return 0;
            }

            string field = SystemNameFields[tool];
            // The path names the step and the field, e.g. steps[3].systemName.
            ledger.Raise("SYSTEM_NAME_MISMATCH", problem, null, "steps[" + step + "]." + field,
                field, parameters[field]?.ToString(), null, null, null, null);
            return 1;
        }

        /// <summary>The role of the elements a step creates, by tool.</summary>
        private static string PrimaryRole(string tool)
        {
            // Unlisted tools fall back to the generic element role. RefMap calls this only for
            // tools other than build_duct_network and insert_mep_accessory, which it maps on their
            // own.
            switch (tool)
            {
                case "create_duct":
                    return RefRoles.Duct;
                case "create_air_terminal":
                    return RefRoles.AirTerminal;
                case "place_mep_equipment":
                    return RefRoles.MechEquipment;
                case "create_mep_system":
                    return RefRoles.System;
                case "create_level":
                    return RefRoles.Level;
                case "insert_mep_accessory":
                    return RefRoles.Accessory;
                default:
                    return RefRoles.Element;
            }
        }

        private static List<string> Ids(JToken token)
        {
            // Anything but a JSON array, null included, gives an empty list, so callers can read
            // optional reply keys without checks.
            if (!(token is JArray array))
            {
                return new List<string>();
            }

            return array.Select(x => x.ToString()).ToList();
        }

        /// <summary>
        /// A step's items as (path, IR ref) pairs: its items, or its item refs when it has none.
        /// </summary>
        public static List<KeyValuePair<string, string>> StepItems(MepIrStepInfo step)
        {
            // ItemRefs is used only when Items is null or empty; when both are absent, the step
            // yields no pairs.
            List<MepIrStepItem> items = step?.Items == null || step.Items.Count <= 0
                ? step?.ItemRefs
                : step.Items;

            // Null entries are dropped, and a null path becomes the empty string, which RefMap
            // treats as the item that stands for the whole step.
            return (items ?? new List<MepIrStepItem>())
                .Where(i => i != null)
                .Select(i => new KeyValuePair<string, string>(i.Path ?? "", i.IrRef))
                .ToList();
        }

        /// <summary>
        /// Maps every committed element id to the IR item, step and role it was created for.
        /// An id no step names maps to no IR item, step 0 and role "element".
        /// </summary>
        public static JArray RefMap(IReadOnlyList<StepRecord> steps, IReadOnlyList<string> committedIds)
        {
            // byId keeps the first record for an id and later Record calls for it are ignored, so
            // the order of the calls below decides an id's role.
            var byId = new Dictionary<string, (string IrRef, int Step, string Role)>(StringComparer.Ordinal);

            void Record(string id, string irRef, int step, string role)
            {
                // Empty ids are skipped. Because the first record wins, a specific role recorded
                // earlier is never replaced by the generic pass at the end.
                if (string.IsNullOrEmpty(id) || byId.ContainsKey(id))
                {
                    return;
                }
                byId[id] = (irRef, step, role);
            }

            // Steps are read in list order, so when two steps report the same id, the earlier step
            // keeps it.
            foreach (StepRecord s in steps ?? new List<StepRecord>())
            {
                // A step without a reply records nothing.
                if (s?.Reply == null)
                {
                    continue;
                }

                // Each path maps to its first non-empty IR ref; items with an empty ref are
                // dropped, and a repeated path keeps its first ref.
                Dictionary<string, string> items = (s.Items ?? new List<KeyValuePair<string, string>>())
                    .Where(i => i.Key != null && !string.IsNullOrEmpty(i.Value))
                    .GroupBy(i => i.Key, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
                // A step with exactly one IR ref lends it to all its elements; with zero or
                // several refs there is no single fallback.
                string single = s.IrRefs != null && s.IrRefs.Count == 1 ? s.IrRefs[0] : null;
                // The item at path "" names the whole step and wins over the single ref. Example:
                // items {"": D-1} give D-1; with no such item, IrRefs [D-2] give D-2; with
                // neither, the ref is null.
                string stepRef = items.TryGetValue("", out string whole) ? whole : single;

                if (s.Tool == "build_duct_network")
                {
                    // byStage splits the network step's created ids by kind, and network holds the
                    // IR lists those ids were built from.
                    JObject by = s.Reply["byStage"] as JObject;
                    JObject net = s.Parameters?["network"] as JObject;

                    void RecordDucts(string list, string stageKey, string role)
                    {
                        // builtIrCount is the length of the IR list, or -1 when the list is
                        // missing, which no id count can equal.
                        List<string> ids = Ids(by?[stageKey]);
                        int builtIrCount = (net?[list] as JArray)?.Count ?? -1;
                        for (int i = 0; i < ids.Count; i++)
                        {
                            string irRef = null;
                            // Only a pass-through entry maps one for one to a built element.
                            if (ids.Count == builtIrCount)
                            {
                                // Position i is trusted only when the counts match: 3 IR segments
                                // and 3 ducts map duct i to item network.segments[i], else to the
                                // single ref. 3 segments built as 4 ducts leave every duct without
                                // a ref.
                                irRef = items.TryGetValue("network." + list + "[" + i + "]", out string m)
                                    ? m : single;
                            }
                            Record(ids[i], irRef, s.Step, role);
                        }
                    }

                    // Each stage's byStage key differs from its IR list name: IR segments are read
                    // back as ducts.
                    RecordDucts("segments", "ducts", RefRoles.Segment);
                    RecordDucts("terminals", "terminals", RefRoles.Terminal);
                    RecordDucts("equipment", "equipment", RefRoles.Equipment);
                    RecordDucts("fittings", "fittings", RefRoles.Fitting);

                    // Takeoffs, the system and Revit-computed elements have no IR item of their
                    // own, so they get a role but no ref. RefRoles.System is also the byStage key
                    // read below.
                    foreach (string id in Ids(by?["takeoffs"]))
                    {
                        Record(id, null, s.Step, RefRoles.Takeoff);
                    }

                    foreach (string id in Ids(by?[RefRoles.System]))
                    {
                        Record(id, null, s.Step, RefRoles.System);
                    }

                    foreach (string id in Ids(by?["revitComputed"]))
                    {
                        Record(id, null, s.Step, RefRoles.RevitComputed);
                    }
                }
                else if (s.Tool == "insert_mep_accessory")
                {
                    // The accessory id is read only from a string or an integer; any other JSON
                    // type leaves it unrecorded.
                    JToken accessory = s.Reply["accessoryId"];
                    string accessoryId = accessory != null
                                         && (accessory.Type == JTokenType.String || accessory.Type == JTokenType.Integer)
                        ? accessory.ToString()
                        : null;
                    if (accessoryId != null)
                    {
                        // The accessory is recorded before the element ids, so if elementIds also
                        // lists it, it keeps the accessory role and the step's ref.
                        Record(accessoryId, stepRef, s.Step, RefRoles.Accessory);
                    }

                    // The other ids of an accessory step, such as the pieces its host was cut
                    // into, get the piece role and no IR ref.
                    foreach (string id in Ids(s.Reply["elementIds"]))
                    {
                        Record(id, null, s.Step, RefRoles.Piece);
                    }
                }
                else
                {
                    // Every other tool maps all its element ids to the step's ref and to its
                    // tool's role.
                    foreach (string id in Ids(s.Reply["elementIds"]))
                    {
                        Record(id, stepRef, s.Step, PrimaryRole(s.Tool));
                    }
                }

                // Generic pass: ids already recorded keep their role, so this only adds elementIds
                // the branches above left out, such as ids of a network step that are in no
                // byStage list.
                foreach (string id in Ids(s.Reply["elementIds"]))
                {
                    Record(id, null, s.Step, RefRoles.Element);
                }
            }

            // The map lists only committed ids, once each and in their given order; ids no step
            // recorded are still listed.
            var map = new JArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in committedIds ?? new List<string>())
            {
                if (id == null || !seen.Add(id))
                {
                    continue;
                }

                (string IrRef, int Step, string Role) entry;
                if (!byId.TryGetValue(id, out entry))
                {
                    // An id that no step reported maps to no ref, step 0 and the role element.
                    entry = (null, 0, RefRoles.Element);
                }

                // ir_ref is written as a JSON null rather than left out, so every entry has the
                // same four keys.
                map.Add(new JObject
                {
                    ["ir_ref"] = entry.IrRef == null ? JValue.CreateNull() : new JValue(entry.IrRef),
                    ["element_id"] = id,
                    ["step"] = entry.Step,
                    ["role"] = entry.Role
                });
            }

            return map;
        }

        /// <summary>
        /// True when the value is a step reference, which needs the registry rather than the
        /// converter.
        /// </summary>
        public static bool IsStepRef(string text)
        {
            // Only the prefix is tested: "$step:abc" counts as a step reference here, and StepRef
            // then rejects it in Resolve or DeviceOf.
            return text != null && text.StartsWith("$step:", StringComparison.Ordinal);
        }

        /// <summary>True when an accessory step places its accessory at a connector.</summary>
        public static bool IsAtConnector(JObject parameters)
        {
            // Only the exact string at_connector returns true. Any other placement, or none,
            // returns false, and RecordSplit then expects the host to have been split.
            return parameters?["placement"] is JValue placement
                && placement.Type == JTokenType.String
                && string.Equals(placement.Value<string>(), "at_connector", StringComparison.Ordinal);
        }

        /// <summary>Pins a step's parameters: strict on, and dryRun as given.</summary>
        public static void Pin(JObject parameters, bool dryRun)
        {
            if (parameters == null)
            {
                // The parameters are changed in place, and any earlier strict or dryRun values are
                // overwritten.
                throw new ArgumentNullException(nameof(parameters));
            }

            parameters["strict"] = true;
            parameters["dryRun"] = dryRun;
        }

        /// <summary>
        /// True when the parameters name an earlier step anywhere, scalar or in a list. Nothing
        /// the steps before it create exists during a dry run.
        /// </summary>
        public static bool DependsOnEarlierStep(JObject parameters)
        {
            // This reads the same fields as ReferencedSteps, but any $step: prefix counts, even
            // one that StepRef would reject.
            if (parameters == null)
            {
                return false;
            }

            foreach (string field in RefFields)
            {
                JToken value = parameters[field];
                // Array items that are not strings count as no reference.
                bool references = value is JArray array
                    ? array.Any(x => IsStepRef(x.Type == JTokenType.String ? x.Value<string>() : null))
                    : value != null && value.Type == JTokenType.String
                      && IsStepRef(value.Value<string>());
                if (references)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces every step reference in the parameters with element ids and returns how many
        /// references were replaced.
        /// </summary>
        public static int Substitute(JObject parameters, int currentStep, StepRegistry registry)
        {
            if (parameters == null)
            {
                return 0;
            }

            int count = 0;

            // List fields are handled first. Every item goes through Resolve, which returns a
            // literal id unchanged and expands a step reference to everything it names.
            foreach (string field in ListRefFields)
            {
                if (!(parameters[field] is JArray array))
                {
                    continue;
                }

                var resolved = new List<string>();
                foreach (JToken item in array)
                {
                    // A non-string item, such as a number, is turned into its text and kept as a
                    // literal id.
                    string token = item.Type == JTokenType.String ? item.Value<string>() : item.ToString();
                    if (IsStepRef(token))
                    {
                        // The count is of references, not ids: one "$step:2" counts once even when
                        // it yields several elements.
                        count++;
                    }
                    // Repeated ids are dropped in first-seen order. Example: ["$step:2", "11"],
                    // where step 2 made 10 and 11, becomes ["10", "11"] with a count of 1.
                    foreach (string id in registry.Resolve(token, currentStep))
                    {
                        if (!resolved.Contains(id))
                        {
                            resolved.Add(id);
                        }
                    }
                }
                // The array is rewritten even when it held no reference, so numeric ids come back
                // as strings.
                parameters[field] = new JArray(resolved);
            }

            // Scalar fields (baseEquipmentId, hostDuctId, otherDuctId) take exactly one element,
            // and a reference that names several throws from ResolveOne. An exception from the
            // registry stops the method, leaving any fields handled before it already rewritten.
            foreach (string field in RefFields.Where(f => !ListRefFields.Contains(f)))
            {
                JToken value = parameters[field];
                if (value != null && value.Type == JTokenType.String && IsStepRef(value.Value<string>()))
                {
                    parameters[field] = registry.ResolveOne(value.Value<string>(), currentStep);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Why a step is skipped in the immediate dry run, or null when it runs. A step is skipped
        /// when it names an earlier step's output or a level an earlier create_level step makes:
        /// during a dry run nothing the plan creates exists.
        /// </summary>
        public static string DryRunSkipReason(JObject parameters, PlannedLevels plannedLevels)
        {
            // The step reference is checked first, so a step that does both gets the reference
            // reason.
            if (DependsOnEarlierStep(parameters))
            {
                return "names an earlier step's output; a dry run creates nothing to point at";
            }

            // Only a string levelName is compared, trimmed and ignoring case, through
            // PlannedLevels. It matches only levels that AddFrom has read from the plan's
            // create_level steps.
            JToken level = parameters?["levelName"];
            if (plannedLevels != null && level != null && level.Type == JTokenType.String
                && plannedLevels.Contains(level.Value<string>()))
            {
                return "names level '" + level.Value<string>().Trim()
                       + "', which an earlier create_level step of this plan makes; a dry run creates no level to place it on";
            }

            return null;
        }

        /// <summary>
        /// True when the step is skipped in the dry run; see <see cref="DryRunSkipReason"/>.
        /// </summary>
        public static bool PredictsSystemStep(JObject parameters, PlannedLevels plannedLevels)
        {
            // Returns true for exactly the steps that DryRunSkipReason gives a reason for.
            return DryRunSkipReason(parameters, plannedLevels) != null;
        }

        /// <summary>
        /// What a $step:N reference names as a device: equipment or a terminal of a
        /// build_duct_network step, a place_mep_equipment step, or a create_air_terminal step.
        /// A token that is not a step reference is an element.
        /// </summary>
        public static PlannedDevice DeviceOf(
            string token, IReadOnlyDictionary<int, KeyValuePair<string, JObject>> steps)
        {
            // Token is kept for messages, and Step stays 0 until a reference is parsed.
            var device = new PlannedDevice { Token = token };
            // Anything without the $step: prefix, null included, is taken as an existing element
            // and is not checked further.
            if (!IsStepRef(token))
            {
                device.Kind = "element";
                return device;
            }

            Match match = StepRef.Match(token);
            // A $step: prefix that does not fit StepRef, e.g. $step:2:duct:A, is reported as a
            // problem, not thrown.
            if (!match.Success)
            {
                device.Problem = "'" + token + "' is not a step reference.";
                return device;
            }

            device.Step = int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
            // steps maps a step number to its tool and parameters; a missing step, or one with
            // null parameters, is a problem.
            if (steps == null || !steps.TryGetValue(device.Step, out KeyValuePair<string, JObject> takerStep)
                || takerStep.Value == null)
            {
                device.Problem = "'" + token + "' points at step " + device.Step + ", which the plan does not hold.";
                return device;
            }

            device.Tool = takerStep.Key;
            JObject taker = takerStep.Value;
            string kind = match.Groups["kind"].Success ? match.Groups["kind"].Value : null;
            string name = match.Groups["name"].Success ? match.Groups["name"].Value : null;

            // A network step needs a kind to pick one device, and its system type is copied even
            // when the lookup below fails.
            if (takerStep.Key == "build_duct_network" && kind != null)
            {
                JObject network = taker["network"] as JObject;
                device.NetworkSystemTypeName = (string)taker["systemTypeName"];
                device.NetworkSystemTypeId = (string)taker["systemTypeId"];

                if (kind == "equipment")
                {
                    // Equipment is matched by its IR id, exactly and case-sensitively; the first
                    // match wins.
                    JObject equipment = (network?["equipment"] as JArray)
                        ?.OfType<JObject>().FirstOrDefault(e => string.Equals((string)e["id"], name, StringComparison.Ordinal));
                    if (equipment == null)
                    {
                        device.Problem = "'" + token + "': step " + device.Step + " places no equipment '" + name + "'.";
                        return device;
                    }

                    device.Kind = "equipment";
                    device.FamilyTypeId = (string)equipment["familyTypeId"];
                    device.FamilyTypeName = (string)equipment["familyTypeName"];
                    // The equipment counts as connected when it lists at least one connection; a
                    // missing list counts as not connected.
                    device.JoinedByStep = (equipment["connections"] as JArray)?.Count > 0;
                    return device;
                }

                if (kind == "terminal")
                {
                    JArray terminals = network?["terminals"] as JArray;
                    // NumberStyles.None accepts digits only, so the index is never negative; "-1",
                    // " 1" or an index at or past the list's end is a problem. Example: with three
                    // terminals, $step:2:terminal:2 passes and :3 does not.
                    if (!int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                        || terminals == null || index >= terminals.Count
                        || !(terminals[index] is JObject terminal))
                    {
                        device.Problem = "'" + token + "': step " + device.Step + " has no network.terminals[" + name + "].";
                        return device;
                    }

                    device.Kind = "terminal";
                    device.FamilyTypeName = (string)terminal["familyTypeName"];
                    // The terminal counts as connected when it names a segment to connect to.
                    device.JoinedByStep = !string.IsNullOrWhiteSpace((string)terminal["connectToSegmentId"]);
                    return device;
                }

                // A segment of a network step is not a device.
                device.Problem = "'" + token + "': a " + kind + " of step " + device.Step + " is not a device a system takes.";
                return device;
            }

            // A plain $step:N names a whole step and counts only for place_mep_equipment or
            // create_air_terminal. A kind suffix on either of these falls to the problem below.
            if (kind == null && takerStep.Key == "place_mep_equipment")
            {
                device.Kind = "equipment";
                device.FamilyTypeId = (string)taker["familyTypeId"];
                device.FamilyTypeName = (string)taker["familyTypeName"];
                device.Category = (string)taker["category"];
                return device;
            }

            if (kind == null && takerStep.Key == "create_air_terminal")
            {
                device.Kind = "terminal";
                device.FamilyTypeId = (string)taker["familyTypeId"];
                device.FamilyTypeName = (string)taker["familyTypeName"];
                // The terminal counts as connected only when connect is a JSON boolean true.
                device.JoinedByStep = taker["connect"] != null && taker["connect"].Type == JTokenType.Boolean
                                      && taker["connect"].Value<bool>();
                return device;
            }

            // A plain $step:N on a network step ends here too, as does any reference to a level,
            // duct, accessory or system step.
            device.Problem = "'" + token + "' names step " + device.Step + " (" + takerStep.Key + ")"
                             + (kind != null ? " " + kind + " '" + name + "'" : "") + ", which places no device a system takes.";
            return device;
        }

        /// <summary>
        /// The step a plain $step:N reference points at, with the system type of a
        /// build_duct_network step.
        /// </summary>
        public static PlannedDevice NetworkOf(
            string token, IReadOnlyDictionary<int, KeyValuePair<string, JObject>> steps)
        {
            var device = new PlannedDevice { Token = token };
            // null is matched as Match.Empty, which fails, so null and malformed tokens get the
            // same message.
            Match match = token == null ? Match.Empty : StepRef.Match(token);
            // A kind suffix is refused, since a network is named by its whole step.
            if (!match.Success || match.Groups["kind"].Success)
            {
                device.Problem = "'" + token + "' is not a $step:N network reference.";
                return device;
            }

            device.Step = int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
            if (steps == null || !steps.TryGetValue(device.Step, out KeyValuePair<string, JObject> step)
                || step.Value == null)
            {
                device.Problem = "'" + token + "' points at step " + device.Step + ", which the plan does not hold.";
                return device;
            }

            device.Tool = step.Key;
            // Any tool is accepted without a problem. Only a network step fills in the system
            // type, so any other step comes back with Tool set and nothing else.
            if (step.Key == "build_duct_network")
            {
                device.NetworkSystemTypeName = (string)step.Value["systemTypeName"];
                device.NetworkSystemTypeId = (string)step.Value["systemTypeId"];
            }

            return device;
        }

        /// <summary>
        /// The segment a $step:N:segment:ID reference names, with its ends in millimetres. A
        /// missing end height falls back to the step's zOffsetMm, else 0.
        /// </summary>
        public static PlannedSegment PlannedSegmentOf(
            string token, IReadOnlyDictionary<int, KeyValuePair<string, JObject>> steps)
        {
            var run = new PlannedSegment();
            Match match = token == null ? Match.Empty : StepRef.Match(token);
            // Only the segment kind is accepted; equipment and terminal references are refused.
            if (!match.Success || !match.Groups["kind"].Success || match.Groups["kind"].Value != "segment")
            {
                run.Problem = "'" + token + "' is not a $step:N:segment:ID reference.";
                return run;
            }

            run.Step = int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
            // The id is everything after segment:, so it may itself hold colons.
            run.Id = match.Groups["name"].Value;

            // The step must be in the plan, have parameters, and be a build_duct_network step.
            if (steps == null || !steps.TryGetValue(run.Step, out KeyValuePair<string, JObject> step)
                || step.Key != "build_duct_network" || step.Value == null)
            {
                run.Problem = "'" + token + "' points at step " + run.Step + ", which is not a build_duct_network step of the plan.";
                return run;
            }

            // Segments are matched exactly by IR id, and the first match wins.
            JObject segment = (step.Value["network"]?["segments"] as JArray)?.OfType<JObject>()
                .FirstOrDefault(x => string.Equals((string)x["id"], run.Id, StringComparison.Ordinal));

            // Num reads only JSON numbers; a numeric string or a null gives null, so the next
            // fallback applies.
            double? Num(JToken t) => t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
                ? (double?)t.Value<double>() : null;

            // Each end needs exactly two coordinates, x and y; heights come from separate fields.
            if (segment == null || !(segment["fromXyMm"] is JArray from) || !(segment["toXyMm"] is JArray to)
                || from.Count != 2 || to.Count != 2)
            {
                run.Problem = "'" + token + "': step " + run.Step + " has no segment '" + run.Id + "' with from_xy_mm and to_xy_mm.";
                return run;
            }

            // Example: from [0, 0], to [5000, 0], zOffsetMm 2700 and zEndMm 3000 give FromMm {0,
            // 0, 2700} and ToMm {5000, 0, 3000}. Without zOffsetMm, the start would be at 0.
            double levelZ = Num(step.Value["zOffsetMm"]) ?? 0;
            run.FromMm = new[] { from[0].Value<double>(), from[1].Value<double>(), Num(segment["zStartMm"]) ?? levelZ };
            run.ToMm = new[] { to[0].Value<double>(), to[1].Value<double>(), Num(segment["zEndMm"]) ?? levelZ };
            return run;
        }

        /// <summary>
        /// The preferred system names of a plan's create_mep_system steps, in order, trimmed,
        /// distinct and non-blank.
        /// </summary>
        public static List<string> PreferredSystemNames(IEnumerable<JObject> createSystemParams)
        {
            // Distinct runs after trimming and is case-sensitive: [" SA-1", "SA-1", "sa-1"] gives
            // ["SA-1", "sa-1"], in first-seen order.
            return (createSystemParams ?? new JObject[0])
                .Where(p => p != null)
                .Select(p => (string)p["systemNamePreferred"])
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Checks the provenance of every fitting of a build_duct_network step against the
        /// ledger; returns the number of fittings checked.
        /// </summary>
        public static int CheckFittingProvenance(FidelityLedger ledger, int step, JObject parameters)
        {
            // A step without a network or a fittings list checks nothing and returns 0.
            JArray fittings = (parameters?["network"] as JObject)?["fittings"] as JArray;
            if (fittings == null)
            {
                return 0;
            }

            for (int i = 0; i < fittings.Count; i++)
            {
                // A fitting without a provenance object is still passed to
                // FittingProvenanceRules.Check, as null. The path gives its position, e.g.
                // steps[2].network.fittings[0].provenance.
                JObject provenance = fittings[i]?["provenance"] as JObject;
                ProvenanceInfo info = provenance != null ? provenance.ToObject<ProvenanceInfo>() : null;
                FittingProvenanceRules.Check(
                    ledger, info,
                    "steps[" + step + "].network.fittings[" + i + "].provenance", true);
            }

            // The count is of fittings checked, not of problems found.
            return fittings.Count;
        }

        /// <summary>
        /// The stage rank of each tool the run accepts; a step may not have a lower rank than
        /// the step before it.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, int> StageRanks = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["create_level"] = 0,
            ["place_mep_equipment"] = 1,
            ["build_duct_network"] = 2,
            ["create_duct"] = 2,
            ["insert_mep_accessory"] = 3,
            ["create_air_terminal"] = 4,
            ["create_mep_system"] = 5
        };

        /// <summary>The step parameter that would name a Revit system instance, by tool.</summary>
        public static readonly IReadOnlyDictionary<string, string> SystemNameFields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["build_duct_network"] = "systemName",
            ["create_mep_system"] = "name",
        };

        /// <summary>
        /// Accepts $step:N alone, or followed by :segment:, :equipment: or :terminal: and a
        /// non-empty name. The name takes the rest of the text, so $step:2:segment:A:B names
        /// segment A:B. N is digits only, so $step:-1 fails.
        /// </summary>
        private static readonly Regex StepRef = new Regex(
            @"^\$step:(?<n>\d+)(?::(?<kind>segment|equipment|terminal):(?<name>.+))?$",
            RegexOptions.CultureInvariant);

        /// <summary>Every step parameter that may name a step, with or without $step.</summary>
        public static readonly IReadOnlyList<string> RefFields = new[]
        {
            "elementIds", "baseEquipmentId", "hostDuctId", "mergeNetworks", "otherDuctId"
        };

        /// <summary>The reference fields that hold a list of references.</summary>
        public static readonly IReadOnlyList<string> ListRefFields = new[]
        {
            "elementIds", "mergeNetworks"
        };

        /// <summary>
        /// The elements each step of a run created, in step order, plus the frame each step left
        /// its host in. A later step names one of those elements with $step:N.
        /// </summary>
        public sealed class StepRegistry
        {
            /// <summary>
            /// Maps a step number to the ids that step created; a second Add for the same number
            /// replaces the first.
            /// </summary>
            private readonly Dictionary<int, StepIds> _steps = new Dictionary<int, StepIds>();

            /// <summary>
            /// Each host's frame: its original run, cut into the pieces it has since become,
            /// keyed by the host the first accessory named.
            /// </summary>
            private readonly Dictionary<string, List<HostPiece>> _frames =
                new Dictionary<string, List<HostPiece>>(StringComparer.Ordinal);

            /// <summary>For each accessory step: the root its frame is keyed by.</summary>
            private readonly Dictionary<int, string> _frameRoot = new Dictionary<int, string>();

            /// <summary>Records one executed step's outputs.</summary>
            public void Add(int step, string tool, JObject parameters, JObject reply)
            {
                // Every added step gets an entry, even one without a reply or ids, so Has reports
                // it; Resolve then refuses a plain reference to it because All is empty.
                var ids = new StepIds { Tool = tool };

                if (reply != null)
                {
                    // All keeps the reply's order and repeats.
                    if (reply["elementIds"] is JArray all)
                    {
                        foreach (JToken id in all)
                        {
                            ids.All.Add(id.ToString());
                        }
                    }
                }

                // build_duct_network's outputs are named by segment id, equipment id and
                // terminal index.
                if (tool == "build_duct_network" && parameters != null && reply != null
                    && reply["byStage"] is JObject by)
                {
                    JObject network = parameters["network"] as JObject;
                    // IR names are paired with built ids by position: if segment A is first in the
                    // IR and first in byStage.ducts, then segment:A names that duct.
                    NameInputs(ids, network?["segments"] as JArray, by["ducts"] as JArray,
                        "segment", item => (string)item["id"]);
                    NameInputs(ids, network?["equipment"] as JArray, by["equipment"] as JArray,
                        "equipment", item => (string)item["id"]);
                    // Terminals have no IR id, so they are named by index: terminal:0, terminal:1,
                    // and so on.
                    NameInputs(ids, network?["terminals"] as JArray, by["terminals"] as JArray,
                        "terminal", null);
                }

                _steps[step] = ids;

                // Only accessory steps change host frames. RecordSplit reads the hostDuctId that
                // PlaceOnFrame may have rewritten, so PlaceOnFrame has to run on the same
                // parameters before the step, and Add after it.
                if (tool == "insert_mep_accessory")
                {
                    RecordSplit(step, parameters, reply);
                }
            }

            /// <summary>
            /// The pieces a host's frame is made of now, in its original frame. Empty when the
            /// host names no frame.
            /// </summary>
            public IReadOnlyList<HostPiece> PiecesOf(string hostId)
            {
                // Copies are returned, so a caller cannot change the stored frame; the host id is
                // trimmed to match how frames are keyed.
                return hostId != null
                       && _frames.TryGetValue(hostId.Trim(), out List<HostPiece> frame)
                    ? frame.Select(Clone).ToList()
                    : (IReadOnlyList<HostPiece>)new List<HostPiece>();
            }

            private static HostPiece Clone(HostPiece p)
            {
                return new HostPiece
                {
                    Id = p.Id,
                    OffsetMm = p.OffsetMm,
                    LengthMm = p.LengthMm,
                    Reversed = p.Reversed
                };
            }

            private static string Mm(double v)
            {
                // At most four decimals in the invariant culture, so messages read 1500 or 1500.25
                // on every machine.
                return v.ToString("0.####", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Moves an accessory's station from its host's original frame onto the piece it
            /// stands on, once an earlier accessory has cut the host. Throws when no piece of
            /// that frame holds the station.
            /// </summary>
            public void PlaceOnFrame(JObject parameters, int step)
            {
                JToken hostValue = parameters?["hostDuctId"];
                JToken stationValue = parameters?["stationMm"];
                // Without a non-blank string host there is no frame to consult, and the parameters
                // stay as they are.
                if (hostValue == null || hostValue.Type != JTokenType.String
                    || string.IsNullOrWhiteSpace(hostValue.Value<string>()))
                {
                    return;
                }

                string host = hostValue.Value<string>().Trim();
                // The root is recorded before any early return below, so RecordSplit keys this
                // step's split under the host the plan named, even after hostDuctId is rewritten
                // to a piece.
                _frameRoot[step] = host;

                // The first accessory on a host finds no frame; its station is already given along
                // the host itself.
                if (!_frames.TryGetValue(host, out List<HostPiece> frame))
                {
                    return;
                }

                // A missing or non-numeric station leaves the parameters untouched.
                if (stationValue == null || (stationValue.Type != JTokenType.Float && stationValue.Type != JTokenType.Integer))
                {
                    return;
                }

                double station = stationValue.Value<double>();

                // The bounds are strict: a station exactly at a piece's offset or end lies where
                // an earlier accessory stands, so it is on no piece.
                HostPiece piece = frame.FirstOrDefault(x => station > x.OffsetMm && station < x.EndMm);
                if (piece == null)
                {
                    throw new ArgumentException(
                        "step " + step + ": stationMm " + Mm(station) + " is not on a piece of host '" + host
                        + "' that an earlier accessory left: the pieces cover "
                        + string.Join(", ", frame.Select(x => Mm(x.OffsetMm) + " to " + Mm(x.EndMm) + " mm"))
                        + " of the original run. The rest is an earlier accessory.");
                }

                // From here on, the step names the piece and a station measured along that piece.
                parameters["hostDuctId"] = piece.Id;
                // Example: a piece with OffsetMm 1000 and EndMm 3000 and a station of 1500 gives
                // 500. A reversed piece gives 1500, because its start lies at the frame's 3000.
                parameters["stationMm"] = piece.Reversed ? piece.EndMm - station : station - piece.OffsetMm;
            }

            private void RecordSplit(int step, JObject parameters, JObject reply)
            {
                // used is the duct this step actually cut: a piece id after PlaceOnFrame rewrote
                // it, or the plan's host on a first split.
                string used = (parameters?["hostDuctId"] as JValue)?.ToString()?.Trim();
                if (string.IsNullOrEmpty(used))
                {
                    return;
                }

                // An accessory placed at a connector does not split its host.
                if (AtomicRunRules.IsAtConnector(parameters))
                {
                    return;
                }

                // Keep the frame the station is given in, even when an earlier accessory of the
                // run cut the piece this one names.
                _frameRoot.TryGetValue(step, out string root);
                // If PlaceOnFrame recorded no root for this step, the frame is keyed by the duct
                // this step named.
                root = root ?? used;

                var pieces = new List<HostPiece>();
                if (reply?["hostPieces"] is JArray reported)
                {
                    foreach (JToken item in reported)
                    {
                        // Every piece must carry all four fields, with reversed a real boolean. A
                        // malformed piece throws rather than being skipped, because the frame
                        // could not be kept without it.
                        if (!(item is JObject piece) || piece["id"] == null || piece["offsetMm"] == null
                            || piece["lengthMm"] == null || piece["reversed"] == null
                            || piece["reversed"].Type != JTokenType.Boolean)
                        {
                            throw new InvalidOperationException(
                                "step " + step + " (insert_mep_accessory) reported a host piece without id, offsetMm, lengthMm and reversed, so the host's frame cannot be kept for a later accessory.");
                        }

                        pieces.Add(new HostPiece
                        {
                            Id = piece["id"].ToString(),
                            OffsetMm = piece["offsetMm"].Value<double>(),
                            LengthMm = piece["lengthMm"].Value<double>(),
                            Reversed = piece["reversed"].Value<bool>()
                        });
                    }
                }

                // A split must report exactly two pieces; none, one or three throw.
                if (pieces.Count != 2)
                {
                    throw new InvalidOperationException(
                        "step " + step + " (insert_mep_accessory) reported " + pieces.Count
                        + " host piece(s) where two are expected, so the host's frame cannot be kept for a later accessory.");
                }

                // The first split of a host starts its frame: one piece at offset 0 as long as
                // the two reported pieces together.
                if (!_frames.TryGetValue(root, out List<HostPiece> frame))
                {
                    // The starting piece takes the cut duct's id, and its length is the larger
                    // EndMm of the two reported pieces: pieces ending at 2000 and 5000 give a 5000
                    // mm frame.
                    frame = new List<HostPiece>
                    {
                        new HostPiece
                        {
                            Id = used,
                            OffsetMm = 0,
                            LengthMm = pieces.Max(x => x.EndMm),
                            Reversed = false
                        }
                    };
                    _frames[root] = frame;
                }

                // The cut duct must be a piece of the frame. On a first split, it is the starting
                // piece just made.
                int index = frame.FindIndex(x => string.Equals(x.Id, used, StringComparison.Ordinal));
                if (index < 0)
                {
                    throw new InvalidOperationException(
                        "step " + step + " (insert_mep_accessory) split '" + used + "', which is not a piece of host '" + root + "'.");
                }

                // The old piece is replaced by its two parts, whose offsets are given along the
                // old piece and are moved into the root frame below.
                HostPiece was = frame[index];
                frame.RemoveAt(index);

                // A part runs against the root frame when exactly one of the old piece and the
                // part is reversed. Example: an old piece at 1000 with EndMm 4000, not reversed,
                // puts a part at offset 1200 at 2200; if it were reversed, a part with EndMm 1200
                // would land at 4000 - 1200 = 2800.
                foreach (HostPiece piece in pieces)
                {
                    frame.Add(new HostPiece
                    {
                        Id = piece.Id,
                        OffsetMm = was.Reversed
                            ? was.EndMm - piece.EndMm
                            : was.OffsetMm + piece.OffsetMm,
                        LengthMm = piece.LengthMm,
                        Reversed = was.Reversed != piece.Reversed
                    });
                }

                // Sorting by offset keeps the frame in the order that PlaceOnFrame searches and
                // that its error message lists.
                frame.Sort((a, b) => a.OffsetMm.CompareTo(b.OffsetMm));
            }

            private static void NameInputs(
                StepIds ids, JArray inputs, JArray built, string kind, Func<JToken, string> nameOf)
            {
                // A network without the IR list or the byStage list names nothing of that kind.
                if (inputs == null || built == null)
                {
                    return;
                }

                // Pairing stops at the shorter list, so extra IR items or extra built ids get no
                // name.
                for (int i = 0; i < inputs.Count && i < built.Count; i++)
                {
                    string name = nameOf == null ? i.ToString() : nameOf(inputs[i]);
                    // An item without an id is not named, and a repeated id keeps the later built
                    // element.
                    if (!string.IsNullOrEmpty(name))
                    {
                        ids.Named[kind + ":" + name] = built[i].ToString();
                    }
                }
            }

            /// <summary>True when the registry has a step with this number.</summary>
            public bool Has(int step)
            {
                // Counts every step passed to Add, including steps that created nothing.
                return _steps.ContainsKey(step);
            }

            /// <summary>
            /// Resolves a token to element ids: a literal id passes through, and
            /// $step:N[:kind:name] names what the step created. Throws when it cannot.
            /// </summary>
            public IReadOnlyList<string> Resolve(string token, int currentStep)
            {
                // A literal id, or null, comes back unchanged as a one-item list.
                if (!IsStepRef(token))
                {
                    return new[] { token };
                }

                Match match = StepRef.Match(token);
                if (!match.Success)
                {
                    throw new ArgumentException(
                        "'" + token + "' is not a step reference. Use $step:N, $step:N:segment:<id>, $step:N:equipment:<id> or $step:N:terminal:<index>.");
                }

                int step = int.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
                // Only earlier steps can be named; a step that names itself or a later step
                // throws.
                if (step >= currentStep)
                {
                    throw new ArgumentException(
                        "'" + token + "' points at step " + step + ", which does not run before step " + currentStep + ".");
                }

                // The message lists the recorded step numbers in ascending order.
                if (!_steps.TryGetValue(step, out StepIds ids))
                {
                    throw new ArgumentException(
                        "'" + token + "' points at step " + step + ", which did not run or created nothing. Steps with ids: "
                        + (_steps.Count == 0 ? "none" : string.Join(", ", _steps.Keys.OrderBy(k => k))) + ".");
                }

                // A plain reference expands to a copy of every id the step created.
                if (!match.Groups["kind"].Success)
                {
                    if (ids.All.Count == 0)
                    {
                        throw new ArgumentException(
                            "'" + token + "': step " + step + " (" + ids.Tool + ") created no element ids.");
                    }
                    return ids.All.ToList();
                }

                // The key has the form NameInputs wrote, e.g. segment:A or terminal:0.
                string key = match.Groups["kind"].Value + ":" + match.Groups["name"].Value;
                if (!ids.Named.TryGetValue(key, out string named))
                {
                    // At most 20 of the step's names are listed.
                    throw new ArgumentException(
                        "'" + token + "': step " + step + " (" + ids.Tool + ") has no " + key
                        + ". It has: " + (ids.Named.Count == 0 ? "no named items"
                            : string.Join(", ", ids.Named.Keys.Take(20))) + ".");
                }

                return new[] { named };
            }

            /// <summary>Resolves a token that must name exactly one element.</summary>
            public string ResolveOne(string token, int currentStep)
            {
                // Exceptions from Resolve pass through, and a literal id always counts as one. A
                // plain $step:N on a step that made two ducts throws here.
                IReadOnlyList<string> ids = Resolve(token, currentStep);
                if (ids.Count != 1)
                {
                    throw new ArgumentException(
                        "'" + token + "' names " + ids.Count + " elements where exactly one is needed. Name one: $step:N:segment:<id>.");
                }
                return ids[0];
            }
        }

        /// <summary>
        /// The level names a plan's create_level steps create, so an immediate dry run can skip
        /// a later step that places on such a level. Names are compared trimmed and ignoring case.
        /// </summary>
        public sealed class PlannedLevels
        {
            public void AddFrom(JObject createLevelParams)
            {
                // Level names are read from the data array of a create_level step's parameters;
                // any other shape adds nothing.
                if (!(createLevelParams?["data"] is JArray data))
                {
                    return;
                }

                foreach (JToken item in data)
                {
                    JToken name = item?["name"];
                    // Blank and non-string names are skipped. Names are stored trimmed and the set
                    // ignores case, so "Level 2 " and "level 2" are one name.
                    if (name != null && name.Type == JTokenType.String && !string.IsNullOrWhiteSpace(name.Value<string>()))
                    {
                        _names.Add(name.Value<string>().Trim());
                    }
                }
            }

            /// <summary>True when the plan creates a level with this name.</summary>
            public bool Contains(string name)
            {
                // A blank name is never contained.
                return !string.IsNullOrWhiteSpace(name) && _names.Contains(name.Trim());
            }

            private readonly HashSet<string> _names =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>What a $step:N token of a device-taking step is, checked against that step.</summary>
        public sealed class PlannedDevice
        {
            /// <summary>The reference text.</summary>
            public string Token { get; set; }

            /// <summary>The step the token names.</summary>
            public int Step { get; set; }

            /// <summary>The tool of that step; null when the plan holds no step with the number.</summary>
            public string Tool { get; set; }

            /// <summary>"equipment", "terminal" or "element".</summary>
            public string Kind { get; set; }

            /// <summary>Family type of an equipment or air terminal token.</summary>
            public string FamilyTypeId { get; set; }

            /// <summary>Family type by name, when the plan named one instead of an id.</summary>
            public string FamilyTypeName { get; set; }

            /// <summary>Category of an equipment token, by name.</summary>
            public string Category { get; set; }

            /// <summary>True when the step that places the device also connects it.</summary>
            public bool JoinedByStep { get; set; }

            /// <summary>The systemTypeName of the build_duct_network step the token names.</summary>
            public string NetworkSystemTypeName { get; set; }

            /// <summary>The systemTypeId of that step.</summary>
            public string NetworkSystemTypeId { get; set; }

            /// <summary>Why the token cannot name a device; null when it can.</summary>
            public string Problem { get; set; }
        }

        /// <summary>A segment a build_duct_network step of the plan builds.</summary>
        public sealed class PlannedSegment
        {
            /// <summary>The step that builds it.</summary>
            public int Step { get; set; }

            /// <summary>The IR segment id it is written under.</summary>
            public string Id { get; set; }

            /// <summary>Its start, {x, y, z} in millimetres.</summary>
            public double[] FromMm { get; set; }

            /// <summary>Its end, {x, y, z} in millimetres.</summary>
            public double[] ToMm { get; set; }

            /// <summary>Why the reference cannot name a segment; null when it can.</summary>
            public string Problem { get; set; }
        }

        /// <summary>The roles the element map gives created elements.</summary>
        public static class RefRoles
        {
            /// <summary>
            /// These strings are written as the role of RefMap entries, and System is also the
            /// byStage key RefMap reads for system ids.
            /// </summary>
            public const string Segment = "segment";
            public const string Terminal = "terminal";
            public const string Equipment = "equipment";
            public const string Fitting = "fitting";
            public const string Takeoff = "takeoff";
            public const string System = "system";
            public const string Duct = "duct";
            public const string AirTerminal = "air_terminal";
            public const string MechEquipment = "mech_equipment";
            public const string Accessory = "accessory";
            public const string Piece = "piece";
            public const string Level = "level";
            public const string Element = "element";
            public const string RevitComputed = "revit_computed";
        }
    }
}
