/*
 * Runs a plan of tool steps against the active Revit document as an external-event handler.
 * Execute first checks the plan, then takes one of three paths: it predicts every step and keeps
 * nothing (dry run), runs all steps in one TransactionGroup, or runs each plan group in its own
 * TransactionGroup through RunSystems. RunStep hands each step to the matching per-tool handler,
 * and that handler's JSON reply is folded into a shared FidelityLedger, per-step report rows and
 * fix items. Per-run instance fields are set at the start of Execute and cleared in its finally
 * block, so two runs must never overlap. After a commit, system merges, a systems read-back and
 * flow checks run on the live model, and then the envelope is completed and the wait handle is
 * released.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// The caller stores the plan with SetParameters, raises the external event, and blocks in
    /// WaitForCompletion until Execute signals. Result then holds the completed envelope, whichever
    /// path the run took.
    /// </summary>
    public class BuildFromMepIrEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Only Execute's finally block signals this handle, so every exit releases a waiter: a
        /// refusal, a dry run, a commit, a rollback or a thrown exception. SetParameters and
        /// ResetCompletion clear it before the next run.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Stored because RunStep and LibraryFiles reach the application through this field rather
        /// than through a parameter. It is therefore valid only while Execute is running.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// The number of the step being run. The DocumentChanged handler reads it to tag each added
        /// element id with the step that added it, so RunGroup must set it before calling RunStep.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Set as soon as any TransactionGroup starts. The failure envelope in Execute reads it to
        /// label the transaction even when the exception escaped before a GroupRun came back.
        /// </summary>
        private bool _anyGroupStarted;
        /// <summary>
        /// Set only for the length of a dry run, where every network step and system prediction
        /// shares it. RunStep passes it to BuildDuctNetworkEventHandler, so during a live run that
        /// handler receives null.
        /// </summary>
        private FamilyConnectorCache _familyCache;
        /// <summary>
        /// Ids of the families LoadFamilies committed in this run, and of their symbols. They are
        /// added to the run ids handed to RevitCreated, so the loaded types count as the run's own
        /// and are not listed as unattributed additions.
        /// </summary>
        private readonly HashSet<string> _loadedFamilyIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Warnings from planning families during a dry run. PlanFamilies appends to it, and the
        /// dry-run envelope reports it alongside the step warnings.
        /// </summary>
        private readonly List<string> _planWarnings = new List<string>();
        /// <summary>
        /// Element ids of the whole model before the run's first group. It is handed to every
        /// CreateMepSystemEventHandler so the handler can tell elements that were already there
        /// from the run's own. It is null during a dry run and after Execute.
        /// </summary>
        private HashSet<long> _existingBeforeRun;

        // R90: the plan's own preferred system names, reserved for the whole run.
        private List<string> _reservedNames;

        // R90 item 6: the write transaction that merges the run's duct systems.
        public const string ConsolidateTransactionName = "MCP:build_from_mep_ir:systems";

        // R104: the .rfa files found under the Revit application's library paths,
        // read once per run, and how many library paths there are.
        private List<string> _libraryFiles;
        /// <summary>
        /// Set by LibraryFiles as a side effect, so it is only meaningful once that method has run.
        /// The family problem messages quote it, including paths that did not exist.
        /// </summary>
        private int _libraryPathCount;

        /// <summary>
        /// Clears the wait handle without touching PlanData, for a caller that raises the event
        /// again with the same plan.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public MepIrPlanInfo PlanData { get; private set; }

        /// <summary>
        /// The completed envelope of the last Execute. Every exit path writes it before the wait
        /// handle is set, so a waiter that returns true always finds it filled.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Must be called before the event is raised: Execute throws when PlanData is null. That
        /// throw still produces a failure envelope.
        /// </summary>
        public void SetParameters(MepIrPlanInfo data)
        {
            PlanData = data;
            _resetEvent.Reset();
        }

        /// <summary> IExternalEventHandler.Execute. </summary>
        public void Execute(UIApplication uiapp)
        {
            // Kept on the instance for the step runners and the library lookup, which run later in
            // this same call.
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            // One strict ledger for the whole run. Flags copied from step replies, family
            // problems, duct-piece items and flow checks all land here, and it drives the refusal
            // check, completeness and fix-list parity.
            var ledger = new FidelityLedger(strict: true);
            var steps = new List<object>();
            // RunGroup appends to ran, records and outcomes as each step finishes. Because they
            // live out here, the catch block below can still report the steps that ran before an
            // exception escaped.
            var ran = new List<(MepIrStepInfo Step, JToken Reply, StepOutcome Outcome)>();
            var records = new List<StepRecord>();
            var outcomes = new List<StepOutcome>();
            bool started = false;
            bool committed = false;
            RunVerdict verdict = null;
            MepIrPlanInfo plan = null;
            List<CreatedEntry> created = new List<CreatedEntry>();
            var warnings = new List<string>();
            // Stays "model" until the plan's own value parses. A throw before that point is then
            // reported in the single-run shape, without an atomicity key.
            var atomicity = "model";
            SystemsStage systemsStage = null;
            var fixes = new List<FixItem>();
            var throughJoins = new List<JObject>();
            var familiesLoaded = new List<FamilyLoadEntry>();
            // Per-run state is reset here and not only in finally, because the loaded-family ids,
            // the library file cache and the plan warnings must be empty before family planning
            // starts.
            _anyGroupStarted = false;
            FixMode = false;
            _loadedFamilyIds.Clear();
            _libraryFiles = null;
            _planWarnings.Clear();
            try
            {
                // A missing plan throws into the catch below. That catch still builds an envelope
                // and, through finally, sets the wait handle.
                plan = PlanData ?? throw new ArgumentNullException("PlanData", "No plan provided");
                var doc = uiapp.ActiveUIDocument.Document;
                // A plan with no steps list runs as an empty list rather than throwing.
                var ordered = plan.Steps ?? new List<MepIrStepInfo>();
                // The R63 checks AtomicRunRules runs before anything else - before any
                // reference resolves or any Revit call.
                var problem = AtomicRunRules.PlanProblem(ordered.Select(s => new KeyValuePair<int, string>(s.Step, s.Tool)).ToList());
                // The plan-level check sees only step numbers and tool names, so it runs before
                // params are even inspected.
                if (problem != null) throw new ArgumentException("The plan cannot run: " + problem);
                foreach (var s in ordered)
                {
                    // Every step needs a params object: later code deep-clones it, indexes it and
                    // converts it without a null check.
                    if (s.Params == null) throw new ArgumentException("step " + s.Step + " (" + s.Tool + ") has no params.");
                }

                // An atomicity value the parser rejects becomes a plan that cannot run, and the
                // parser's own message is kept in the text.
                try { atomicity = AtomicRunRules.AtomicityOf(plan.Atomicity); }
                catch (ArgumentException ex) { throw new ArgumentException("The plan cannot run: " + ex.Message); }
                // FixMode depends only on the atomicity. It must be set before any step runs,
                // because RunStep, SystemStepAsFix and RunGroup all read it.
                FixMode = AtomicRunRules.JoinFailuresAreFixes(atomicity);

                // Atomicity system: the plan's groups are checked before anything runs.
                if (atomicity == "system")
                {
                    // A live run always checks the groups. A dry run checks them only when the
                    // plan declares some, so a system-atomicity preview without groups can still
                    // run.
                    if (!plan.DryRun || plan.Groups != null)
                    {
                        var gproblem = AtomicRunRules.GroupsProblem(ordered.Select(s => new KeyValuePair<int, JObject>(s.Step, s.Params)).ToList(), plan.Groups);
                        if (gproblem != null) throw new ArgumentException("The plan cannot run: " + gproblem);
                    }
                }

                // R99: fitting provenance and system names are checked on every step
                // before any Revit call; a refusal ends the run here.
                foreach (var s in ordered)
                {
                    // Only network steps carry fittings, so the provenance check applies to them.
                    // The system name check runs on every step and lets the helper decide which
                    // tools it concerns.
                    if (s.Tool == "build_duct_network")
                        AtomicRunRules.CheckFittingProvenance(ledger, s.Step, s.Params);
                    AtomicRunRules.CheckSystemName(ledger, s.Step, s.Tool, s.Params);
                }
                // Any refusal raised by the checks above ends the run before the model is touched.
                // The envelope uses the same keys as the failure envelope, with empty lists, so
                // readers see one shape.
                if (ledger.HasRefusal)
                {
                    // Nothing has run: the refusal is reported with empty lists.
                    sw.Stop();
                    var refusal = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    refusal.Extras["steps"] = steps;
                    // Zero because no step has run; a positive value elsewhere names the step that
                    // failed.
                    refusal.Extras["failedStep"] = 0;
                    refusal.Extras["irSha256"] = plan.IrSha256;
                    refusal.Extras["committedIds"] = new List<string>();
                    refusal.Extras["refMap"] = new JArray();
                    refusal.Extras["fixList"] = new JArray();
                    refusal.Extras["complete"] = false;
                    refusal.Extras["familiesLoaded"] = new JArray();
                    if (atomicity == "system") refusal.Extras["atomicity"] = atomicity;
                    Result = refusal.Complete();
                    return;
                }

                // Dry run: plan every step, skipping those whose upstream reference or
                // family is not there yet; nothing is kept.
                if (plan.DryRun)
                {
                    var skipped = new List<int>();
                    var predicted = new List<int>();
                    var predictedFixes = new List<FixItem>();
                    var levels = new AtomicRunRules.PlannedLevels();
                    // Created fresh for the dry run and dropped at its end, and again in finally,
                    // so nothing cached here survives into a later run.
                    _familyCache = new FamilyConnectorCache();
                    // Missing families are resolved before the loop so that a step needing a
                    // library load can be skipped. It is not run against a type that a dry run
                    // never loads.
                    var familyPlan = PlanFamilies(doc, ordered, ledger);
                    // Step number to tool and params, for the predictors that look at other steps.
                    // ToDictionary throws on a duplicate step number, and that throw goes to the
                    // outer catch.
                    var byStepNumber = ordered.ToDictionary(x => x.Step, x => new KeyValuePair<string, JObject>(x.Tool, x.Params));
                    foreach (var s in ordered)
                    {
                        // A create_mep_system step is predicted only when PredictsSystemStep
                        // accepts it given the levels planned so far. An accessory step is always
                        // offered to its predictor first.
                        if ((s.Tool == "create_mep_system" && AtomicRunRules.PredictsSystemStep(s.Params, levels)) || s.Tool == "insert_mep_accessory")
                        {
                            // A system or accessory step whose outcome can be predicted is not run.
                            var predicted1 = s.Tool == "create_mep_system"
                                ? MepIrSystemPredictor.Predict(doc, s, byStepNumber, _familyCache)
                                : MepIrSystemPredictor.PredictAccessory(doc, s, byStepNumber);
                            // A null prediction falls through to the skip check and the normal
                            // planning run below.
                            if (predicted1 != null)
                            {
                                var predictedReply = SystemStepAsFix(s.Tool, JToken.FromObject(predicted1));
                                // A predicted step's row is reported as not rolled back, and its
                                // flags and fix items count toward the preview like those of a
                                // planned step.
                                steps.Add(Report(s, predictedReply, null, rolledBack: false));
                                AbsorbFlags(ledger, s.Step, predictedReply);
                                predictedFixes.AddRange(FixListRules.ForStep(predictedReply as JObject, AtomicRunRules.StepItems(s), s.IrRefs));
                                predicted.Add(s.Step);
                                continue;
                            }
                        }
                        // The level-based reason is taken first and the family plan's only when
                        // there is none. A skipped step is neither run nor given fix items, but it
                        // counts in DryRunComplete through the skipped total.
                        var skip = AtomicRunRules.DryRunSkipReason(s.Params, levels) ?? familyPlan.SkipReason(s.Step);
                        if (skip != null)
                        {
                            skipped.Add(s.Step);
                            steps.Add(new { step = s.Step, tool = s.Tool, skipped = true, reason = skip });
                            continue;
                        }
                        // The params are cloned before Pin changes them, so the plan's own step
                        // objects stay untouched. No TransactionGroup is opened on this path.
                        var paramsForPlan = (JObject)s.Params.DeepClone();
                        AtomicRunRules.Pin(paramsForPlan, true);
                        // The reply goes through SystemStepAsFix here as well, so under FixMode
                        // the preview shows system and accessory failures in the same fix form a
                        // live run would report.
                        var planned = SystemStepAsFix(s.Tool, RunStep(s, paramsForPlan));
                        steps.Add(Report(s, planned));
                        AbsorbFlags(ledger, s.Step, planned);
                        predictedFixes.AddRange(FixListRules.ForStep(planned as JObject, AtomicRunRules.StepItems(s), s.IrRefs));
                        // Levels are recorded only after their own step is planned, so later
                        // steps' skip and prediction checks see exactly the levels that earlier
                        // steps would create.
                        if (s.Tool == "create_level") levels.AddFrom(s.Params);
                    }
                    _familyCache = null;
                    sw.Stop();
                    var planInfo = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    planInfo.Extras["steps"] = steps;
                    planInfo.Extras["skippedSteps"] = skipped;
                    planInfo.Extras["predictedSteps"] = predicted;
                    planInfo.Extras["irSha256"] = plan.IrSha256;
                    planInfo.Extras["refMap"] = new JArray();
                    planInfo.Extras["atomicity"] = atomicity;
                    // Fix items are deduplicated before the parity check and the count, so a
                    // repeated item is counted and compared once.
                    predictedFixes = FixListRules.Dedupe(predictedFixes);
                    WarnParity(ledger, predictedFixes, _planWarnings);
                    planInfo.FixItemCount = predictedFixes.Count;
                    planInfo.Extras["fixList"] = FixListRules.ToJson(predictedFixes);
                    planInfo.Extras["familiesToLoad"] = JArray.FromObject(familyPlan.ToLoad);
                    planInfo.AddWarnings(_planWarnings);
                    // The preview counts as complete only with no refusal, flags and fix items
                    // that allow it, and no skipped step. A skipped step means part of the plan
                    // was not judged.
                    planInfo.Extras["complete"] = FixListRules.DryRunComplete(ledger.HasRefusal, ledger.Flags, predictedFixes.Count, skipped.Count);
                    Result = planInfo.Complete();
                    return;
                }

                // Everything the run creates goes into one TransactionGroup, so the
                // run succeeds and rolls back as one: any step that throws aborts the
                // group, and rollback removes the steps that already committed. The
                // DocumentChanged subscription records which step added each element.
                var appearedIn = new Dictionary<long, int>();
                EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> onChanged = (sender, e) =>
                {
                    // Changes to other open documents are ignored.
                    if (!doc.Equals(e.GetDocument())) return;
                    foreach (var id in e.GetAddedElementIds())
                    {
                        var v = id.GetValue();
                        // The first step to add an id keeps it; a later notification about the
                        // same id does not overwrite it.
                        if (!appearedIn.ContainsKey(v)) appearedIn[v] = _currentStep;
                    }
                };
                // The subscription is removed in the finally below even when a group throws, so
                // the handler never outlives the run.
                uiapp.Application.DocumentChanged += onChanged;
                // R90: the plan's own Preferred names are reserved for the whole run,
                // so a step cannot take a name a later create_mep_system will want.
                _reservedNames = AtomicRunRules.PreferredSystemNames(
                    ordered.Where(x => x.Tool == "create_mep_system").Select(x => x.Params));
                _existingBeforeRun = null;
                try
                {
                    // RunSystems builds and completes its own envelope. The return still passes
                    // through both finally blocks, so the handler is unsubscribed and the wait
                    // handle is set.
                    if (atomicity == "system")
                    {
                        Result = RunSystems(doc, plan, ordered, ledger, appearedIn, sw);
                        return;
                    }
                    // Taken over the whole model once the subscription is live. It becomes both
                    // RevitCreated's before set and the pre-run ids shared with the system
                    // handlers.
                    var pre = ElementIdsOf(doc);
                    _existingBeforeRun = pre;
                    // With catchExceptions false, a throw inside the group rolls the group back
                    // and propagates to the outer catch, which reports the whole run as rolled
                    // back.
                    var run = RunGroup(doc, ordered, ledger, pre, appearedIn, ran, outcomes, records, warnings,
                        catchExceptions: false, systemRef: null);
                    fixes = run.Fixes;
                    throughJoins = run.ThroughJoins;
                    familiesLoaded = run.FamiliesLoaded;
                    systemsStage = run.Systems;
                    started = run.Started;
                    committed = run.Committed;
                    verdict = run.Verdict;
                    created = run.Created;
                    foreach (var r in ran)
                        steps.Add(Report(r.Step, r.Reply, r.Outcome, rolledBack: !committed));
                }
                finally
                {
                    uiapp.Application.DocumentChanged -= onChanged;
                }

                sw.Stop();

                var env = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel("MCP:build_from_mep_ir", started, committed),
                    Ms = sw.ElapsedMilliseconds
                };
                // Committed ids come from the verdict, after RevitCreatedRules.CommittedIds has
                // combined them with the created entries. A rolled-back run reports none.
                var committedIds = committed ? RevitCreatedRules.CommittedIds(verdict.CommittedIds, created) : new List<string>();
                if (committed) env.ElementIds.AddRange(committedIds);
                // When FailedStep is positive, the message names the step, its tool, its code and
                // its error, each part only when present, for example "step 4 (create_duct) did
                // not commit [code]: text." Otherwise it uses the verdict's error, or says that
                // the run did not complete.
                if (!committed && verdict != null)
                    env.Error = "build_from_mep_ir rolled back: "
                        + (verdict.FailedStep > 0
                            ? "step " + verdict.FailedStep + " (" + verdict.FailedTool + ") did not commit"
                                + (verdict.FailedCode != null ? " [" + verdict.FailedCode + "]" : "")
                                + (verdict.FailedError != null ? ": " + verdict.FailedError : "")
                                + ". "
                            : (verdict.FailedError ?? "the run did not complete") + " ")
                        + "No element of this run is in the model.";

                env.Extras["steps"] = steps;
                env.Extras["failedStep"] = verdict == null ? 0 : verdict.FailedStep;
                env.Extras["irSha256"] = plan.IrSha256;
                env.Extras["committedIds"] = committedIds;
                if (committed)
                {
                    // Each committed step's record becomes refMap rows limited to the committed
                    // ids, and the rows are then annotated with what RevitCreated classified.
                    env.Extras["refMap"] = committed ? AtomicRunRules.RefMap(records, committedIds) : new JArray();
                    RevitCreatedRules.Annotate((JArray)env.Extras["refMap"], created);
                }
                else env.Extras["refMap"] = new JArray();
                if (committed) env.Extras["revitCreated"] = RevitCreatedRules.Report(created);
                if (committed && systemsStage != null)
                    env.Extras["systemsReadback"] = SystemsReadbackNow(doc, new[] { systemsStage }, committedIds, warnings, (JArray)env.Extras["refMap"], fixes, ledger);
                // Flow checks run after the read-back, so their fix items follow the systems'
                // items and both reach the deduplication and parity check below.
                if (committed) env.Extras["flows"] = FlowChecks(doc, plan, (JArray)env.Extras["refMap"], fixes, warnings, ledger);
                // Nothing of the run is kept, so every flag from index 0 is passed to
                // StandDownRolledBack under the run's label.
                if (!committed) FixListRules.StandDownRolledBack(ledger.Flags, 0, "MCP:build_from_mep_ir");
                // R116: the parity warning runs after the rollback's stand-down.
                fixes = FixListRules.Dedupe(fixes);
                WarnParity(ledger, fixes, warnings);
                env.FixItemCount = fixes.Count;
                env.Extras["fixList"] = FixListRules.ToJson(fixes);
                env.Extras["throughJoins"] = committed ? new JArray(throughJoins) : new JArray();
                // The zero is the failed-group count, which only RunSystems uses.
                env.Extras["complete"] = FixListRules.Complete(committed, ledger.Flags, fixes.Count, 0);
                // Loaded families are reported only on a commit: LoadFamilies runs inside the
                // TransactionGroup, so a rollback also undoes the loads.
                env.Extras["familiesLoaded"] = JArray.FromObject(committed ? familiesLoaded : new List<FamilyLoadEntry>());
                env.AddWarnings(warnings);
                Result = env.Complete();
            }
            catch (Exception ex)
            {
                // Any exception from checking, planning or a group lands here. This includes a
                // null plan, a rejected plan and a group throw propagated by RunGroup.
                sw.Stop();
                var fail = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel("MCP:build_from_mep_ir", _anyGroupStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message
                };
                // Rows are rebuilt from ran only when none were added yet, so a throw after
                // reporting does not duplicate them. Every rebuilt row is marked rolled back.
                if (steps.Count == 0)
                    foreach (var r in ran) steps.Add(Report(r.Step, r.Reply, r.Outcome, rolledBack: true));
                fail.Extras["steps"] = steps;
                // The failed step is the first outcome that did not commit, or else the last step
                // that ran, or else 0. Example: outcomes for steps 1 to 3 all committed and step 4
                // threw before an outcome was added, so ran ends at step 4 and 4 is reported.
                fail.Extras["failedStep"] = outcomes.FirstOrDefault(o => !o.Committed)?.Step
                    ?? (ran.Count > 0 ? ran[ran.Count - 1].Step.Step : 0);
                fail.Extras["irSha256"] = plan == null ? null : plan.IrSha256;
                fail.Extras["committedIds"] = new List<string>();
                fail.Extras["refMap"] = new JArray();
                // R116: a rollback clears fix_list and keeps no flag or row it raised.
                fail.Extras["fixList"] = new JArray();
                fail.Extras["complete"] = false;
                // The TransactionGroup was rolled back along with any family load inside it, so
                // nothing is listed as loaded.
                fail.Extras["familiesLoaded"] = new JArray();
                if (atomicity == "system") fail.Extras["atomicity"] = atomicity;
                FixListRules.StandDownRolledBack(ledger.Flags, 0, "MCP:build_from_mep_ir");
                Result = fail.Complete();
                return;
            }
            finally
            {
                // Clears the per-run fields on every path before the waiter is released, so the
                // next run starts without state from this one.
                _familyCache = null;
                _existingBeforeRun = null;
                _reservedNames = null;
                _resetEvent.Set();
            }
        }

        /// <summary> True when the plan's atomicity records join and flow failures as fixes. </summary>
        private bool FixMode { get; set; }

        // ------------------------------------------------------------------
        // R90 item 6: IR systems the merge joined are read back as IR systems
        // ------------------------------------------------------------------

        /// <summary> One group's system merge, for its own readback. </summary>
        private sealed class SystemsStage
        {
            /// <summary>
            /// True only when the merge transaction committed. Otherwise Error explains why, and
            /// the read-back lists that text as a commit warning and reports not ok.
            /// </summary>
            public bool Committed;
            public string Error;
            /// <summary>
            /// The consolidation inputs this stage merged. MergeAfterAllGroups and
            /// SystemsReadbackNow read them again, after later groups may have changed the systems.
            /// </summary>
            public readonly List<SystemConnectorRules.ConsolidationInput> Inputs = new List<SystemConnectorRules.ConsolidationInput>();

            /// <summary> One entry per IR system merged, built by ConsolidateSystems. </summary>
            public readonly List<object> PerSystem = new List<object>();
        }

        /// <summary>
        /// Merges each IR system the steps split across Revit systems into one, in one
        /// write transaction of its own. A failure here does not roll the run back;
        /// it is a <paramref name="warnings"/> line.
        /// </summary>
        private SystemsStage ConsolidateSystems(Document doc, List<StepRecord> records, List<string> warnings)
        {
            // The inputs come only from committed step records. With none, no transaction opens
            // and null tells callers that no stage ran; SystemsReadbackNow then returns null.
            var inputs = SystemConnectorRules.ConsolidationsOf(records);
            if (inputs.Count == 0) return null;
            var stage = new SystemsStage();
            stage.Inputs.AddRange(inputs);
            using (var txn = new Transaction(doc, ConsolidateTransactionName))
            {
                try
                {
                    txn.Start();
                    // Collects the failures Revit reports on commit, so a commit that does not
                    // succeed can quote up to three of them.
                    var collector = FidelityFailureCollector.Install(txn);
                    foreach (var i in inputs)
                    {
                        // A fresh handler for each IR system. It gets the run's pre-run ids and
                        // reserved names, so its merge respects the same names the steps were kept
                        // away from.
                        var handler = new CreateMepSystemEventHandler();
                        handler.ExistingBeforeRun = _existingBeforeRun;
                        handler.ReservedNames = _reservedNames;
                        var diag = new List<string>();
                        var consolidated = handler.Consolidate(doc, i.TargetSystemId, i.NetworkIds, i.Classification, i.PreferredName, diag, out var absorbed);
                        // Each IR system leaves one entry with what the merge absorbed and
                        // consolidated; the read-back reports these entries as merges.
                        stage.PerSystem.Add(new { irSystem = i.IrSystem, step = i.Step, classification = i.Classification, absorbed, consolidated });
                        foreach (var d in diag) warnings.Add("R90 " + i.IrSystem + ": " + d);
                    }
                    stage.Committed = txn.Commit() == TransactionStatus.Committed;
                    if (!stage.Committed)
                        stage.Error = "the merge transaction did not commit ("
                            + string.Join("; ", (collector?.All ?? new List<CapturedFailure>()).Select(f => f.Severity + ": " + f.Description).Take(3))
                            + ")";
                }
                catch (Exception ex)
                {
                    // Only a started transaction is rolled back; a throw from Start itself leaves
                    // nothing to undo.
                    if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                    stage.Committed = false;
                    stage.Error = "the merge threw and was rolled back (" + ex.GetType().Name + ": " + ex.Message + ")";
                }
            }
            // A failed merge neither throws nor rolls the group back: the steps' systems stay as
            // they are and the failure becomes one warning.
            if (!stage.Committed) warnings.Add("R90: " + stage.Error + "; the systems are as the steps left them.");
            return stage;
        }

        /// <summary>True when the Revit system holds any element or base equipment; a system that cannot be read counts as holding.</summary>
        private static bool HoldsTerminalOrEquipment(MEPSystem sys)
        {
            try
            {
                // A read failure returns true, so a system that cannot be read is counted as
                // holding rather than listed as a duct-only piece.
                return (sys.Elements != null && sys.Elements.Size > 0) || sys.BaseEquipment != null;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return true; }
            catch (InvalidOperationException) { return true; }
        }

        /// <summary>
        /// The ducts a mechanical system holds, as element-id strings. <c>ElementSet</c> is
        /// not a generic collection, so the cast goes through <c>Cast</c>; a set that
        /// cannot be read is an empty list.
        /// </summary>
        private static List<string> DuctNetworkIds(MechanicalSystem ms)
        {
            try
            {
                // A null network gives an empty list, and null members are dropped before their
                // ids are read.
                return (ms.DuctNetwork?.Cast<Element>() ?? Enumerable.Empty<Element>())
                    .Where(e => e != null)
                    .Select(e => e.Id.GetValue().ToString())
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return new List<string>(); }
            catch (InvalidOperationException) { return new List<string>(); }
        }

        /// <summary>True when <paramref name="id"/> is still an element of the live model.</summary>
        private static bool IdInModel(Document doc, string id)
        {
            // An id that does not parse counts as not in the model.
            return long.TryParse(id, out var n) && doc.GetElement(ElementIdCompat.New(n)) != null;
        }

        /// <summary>
        /// R109: once all groups have committed, runs the merge again for every IR
        /// system that is still spread over more than one Revit system. Only needed
        /// when more than one group left a merge stage. A failure is a warning.
        /// </summary>
        private void MergeAfterAllGroups(Document doc, List<SystemsStage> stages, List<string> warnings)
        {
            // Null stages, from groups that merged nothing, are dropped before the count is taken.
            var settled = (stages ?? new List<SystemsStage>()).Where(x => x != null).ToList();
            if (settled.Count < 2) return;          // a single group already left itself in order
            // Inputs are folded by IR system name. The first input for a name fixes its target,
            // preferred name and classification, and later inputs only add network ids not yet
            // listed. Example: two groups feed system S with networks [1,2] and [2,3]; the merged
            // input keeps the first target and holds [1,2,3].
            var byIr = new Dictionary<string, SystemConnectorRules.ConsolidationInput>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var i in settled.SelectMany(x => x.Inputs))
            {
                if (!byIr.TryGetValue(i.IrSystem, out var stillOpen))
                {
                    byIr[i.IrSystem] = stillOpen = new SystemConnectorRules.ConsolidationInput
                    {
                        Step = i.Step,
                        IrSystem = i.IrSystem,
                        TargetSystemId = i.TargetSystemId,
                        PreferredName = i.PreferredName,
                        Classification = i.Classification
                    };
                    // Order keeps the first-seen order of IR systems, so the merges and their
                    // warnings follow the order of the groups.
                    order.Add(i.IrSystem);
                }
                foreach (var id in i.NetworkIds)
                    if (!stillOpen.NetworkIds.Contains(id)) stillOpen.NetworkIds.Add(id);
            }
            var reader = new CreateMepSystemEventHandler { ExistingBeforeRun = _existingBeforeRun };
            // order is a list of IR system names, so each lookup's value is never null.
            var needing = order.Select(k => byIr[k]).Where(c => reader.SystemsNow(doc, c.TargetSystemId, c.NetworkIds, c.Classification).Count > 1).ToList();
            // Only IR systems that SystemsNow still finds in more than one Revit system are merged
            // again; if there are none, no transaction opens.
            if (needing.Count == 0) return;
            using (var txn = new Transaction(doc, ConsolidateTransactionName))
            {
                try
                {
                    txn.Start();
                    foreach (var c in needing)
                    {
                        var handler = new CreateMepSystemEventHandler();
                        handler.ExistingBeforeRun = _existingBeforeRun;
                        handler.ReservedNames = _reservedNames;
                        var diag = new List<string>();
                        // The absorbed output is discarded here: the per-system merge entries come
                        // only from the group stages.
                        handler.Consolidate(doc, c.TargetSystemId, c.NetworkIds, c.Classification, c.PreferredName, diag, out var _);
                        foreach (var d in diag) warnings.Add("R109 " + c.IrSystem + " (after all groups): " + d);
                    }
                    // A commit that does not succeed, or a throw, leaves the systems as the groups
                    // committed them and adds a warning; the run is not rolled back.
                    if (txn.Commit() != TransactionStatus.Committed)
                        warnings.Add("R109: the merge after all groups did not commit; the systems are as the groups left them.");
                }
                catch (Exception ex)
                {
                    if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                    warnings.Add("R109: the merge after all groups threw and was rolled back (" + ex.GetType().Name + ": " + ex.Message + "); the systems are as the groups left them.");
                }
            }
        }

        /// <summary>
        /// The read-back object for <paramref name="runIds"/> (the run's committed ids),
        /// or null when no merge stage ran. Raises a warning for every IR system that
        /// did not end up in exactly one Revit system.
        /// </summary>
        private object SystemsReadbackNow(Document doc, IEnumerable<SystemsStage> stages, IReadOnlyCollection<string> runIds, List<string> warnings, JArray refMap = null, List<FixItem> fixes = null, FidelityLedger ledger = null)
        {
            // Null stages are dropped; with none left, no read-back is reported.
            var live = (stages ?? new SystemsStage[0]).Where(x => x != null).ToList();
            if (live.Count == 0) return null;           // no merge stage ran after a commit
            // Each stage whose merge did not commit contributes its error, and any error makes the
            // read-back not ok.
            var stageErrors = live.Where(x => !x.Committed).Select(x => x.Error).ToList();
            // warningRunIds maps each IR system to the Revit system ids it is in now, sorted
            // ordinally. warningState pairs its preferred name with the names of those systems
            // that hold a terminal or equipment.
            var warningRunIds = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
            var warningState = new Dictionary<string, KeyValuePair<string, IReadOnlyCollection<string>>>(StringComparer.Ordinal);
            // One entry per distinct Revit system visited, with whether it holds a terminal or
            // equipment. holds is the same data as a lookup, and duct keeps the name and the run's
            // duct ids of each system that holds neither.
            var holdingBeforeCommit = new List<KeyValuePair<string, bool>>();
            var holds = new Dictionary<string, bool>(StringComparer.Ordinal);
            var duct = new Dictionary<string, (string Name, List<string> Network)>(StringComparer.Ordinal);
            try
            {
                var reader = new CreateMepSystemEventHandler { ExistingBeforeRun = _existingBeforeRun };
                var readRunIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                var discoveredNames = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each IR system's current Revit systems are gathered over the inputs of every
                // stage, and the first preferred name seen for it is kept.
                foreach (var i in live.SelectMany(x => x.Inputs))
                {
                    if (!readRunIds.TryGetValue(i.IrSystem, out var found)) readRunIds[i.IrSystem] = found = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var id in reader.SystemsNow(doc, i.TargetSystemId, i.NetworkIds, i.Classification)) found.Add(id);
                    if (!discoveredNames.ContainsKey(i.IrSystem)) discoveredNames[i.IrSystem] = i.PreferredName;
                }
                var runIdSet = new HashSet<string>(runIds ?? new List<string>(), StringComparer.Ordinal);
                var touchedSystems = new HashSet<string>(StringComparer.Ordinal);
                // The candidates are the systems of the run's committed ids plus every system the
                // inputs resolve to now. touchedSystems makes each one count once.
                foreach (var system in reader
                    .AllSystemsOf(doc, runIds ?? new List<string>())
                    .Cast<MEPSystem>()
                    .Concat(readRunIds.Values.SelectMany(x => x).Select(id => long.TryParse(id, out var n) ? doc.GetElement(ElementIdCompat.New(n)) as MEPSystem : null)))
                {
                    // Systems deleted since, such as those a merge absorbed, are skipped.
                    if (system == null || !system.IsValidObject) continue;
                    var id = system.Id.GetValue().ToString();
                    if (!touchedSystems.Add(id)) continue;
                    var holdsTerminalOrEquipment = HoldsTerminalOrEquipment(system);
                    holds[id] = holdsTerminalOrEquipment;
                    holdingBeforeCommit.Add(new KeyValuePair<string, bool>(id, holdsTerminalOrEquipment));
                    if (!holdsTerminalOrEquipment)
                        duct[id] = (system.Name, (system as MechanicalSystem) == null ? new List<string>()
                            : DuctNetworkIds((MechanicalSystem)system).Where(runIdSet.Contains).ToList());
                }
                foreach (var kv in readRunIds)
                {
                    warningRunIds[kv.Key] = kv.Value
                        .OrderBy(x => x, StringComparer.Ordinal)
                        .ToList();
                    warningState[kv.Key] = new KeyValuePair<string, IReadOnlyCollection<string>>(
                        discoveredNames.TryGetValue(kv.Key, out var preferred) ? preferred : null,
                        kv.Value
                            .Where(id => !holds.TryGetValue(id, out var holding) || holding)
                            .Select(id => long.TryParse(id, out var n) ? doc.GetElement(ElementIdCompat.New(n)) as MEPSystem : null)
                            .Where(system => system != null && system.IsValidObject)
                            .Select(system => system.Name)
                            .ToList());
                }
            }
            catch (Exception ex)
            {
                stageErrors.Add("the read-back threw (" + ex.GetType().Name + ": " + ex.Message + ")");
                warnings.Add("R90: the systems read-back threw (" + ex.GetType().Name + ": " + ex.Message + "); systemsReadback is not ok.");
                warningRunIds.Clear();
                warningState.Clear();
                holdingBeforeCommit.Clear();
                duct.Clear();
            }
            // Each IR system is first narrowed to the systems that hold something; Readback and
            // RunReadback then count it against one Revit system per IR system.
            var readback = SystemConnectorRules.Readback(SystemConnectorRules.HoldingOnly(warningRunIds, holds));
            var counted = SystemConnectorRules.RunReadback(readback, holdingBeforeCommit, warningState);
            // Raised only when some IR system was read, so a read-back that threw does not also
            // produce a count warning.
            if (warningRunIds.Count > 0 && !counted.CountsEqual)
                warnings.Add("R109/R130: this run's elements are in " + counted.RevitSystemsOfRun + " Revit system(s) holding a terminal or equipment for " + counted.IrSystemsBuilt + " IR system(s) built (one each is the ruling).");
            if (counted.DuctOnlyPieces.Count > 0)
            {
                warnings.Add("R130: " + counted.DuctOnlyPieces.Count + " Revit system(s) of this run hold only ducts and fittings (no terminal or equipment); each is a DUCT_PIECE_NOT_IN_SYSTEM fix item, not counted against one system per IR system.");
                if (fixes != null) foreach (var id in counted.DuctOnlyPieces)
                {
                    // A piece missing from duct gets a null name and no ducts, so it is reported
                    // with no element ids and no refs.
                    var piece = duct.TryGetValue(id, out var p) ? p : (null as string, new List<string>());
                    // The IR refs are those of refMap rows whose element_id is one of this piece's
                    // ducts; rows without a ref are dropped.
                    var stated = (refMap ?? new JArray()).OfType<JObject>().Where(r => piece.Item2.Contains((string)r["element_id"])).Select(r => (string)r["ir_ref"]).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    // The first IR system name, in ordinal order, whose current systems include
                    // this piece, or null when none does.
                    var filled = warningRunIds.Where(kv => kv.Value.Contains(id)).Select(kv => kv.Key).OrderBy(x => x, StringComparer.Ordinal).FirstOrDefault();
                    var reason = FixListRules.DuctPieceNotInSystem(id, piece.Item1, piece.Item2, stated, filled);
                    fixes.Add(reason);
                    // Each duct-only piece raises a ledger flag next to its fix item, so the
                    // parity check finds both.
                    ledger?.Raise("DUCT_PIECE_NOT_IN_SYSTEM", reason.Reason, id, "systems[" + id + "]", null, null, null, null, null);
                }
            }
            if (counted.NameMismatches.Count > 0)
                warnings.Add("R109: " + counted.NameMismatches.Count + " IR system(s) do not show their name: " + string.Join("; ", counted.NameMismatches.Take(10).Select(kv => kv.Key + " wants '" + kv.Value[0] + "', shows " + (kv.Value[1] == null ? "nothing" : "'" + kv.Value[1] + "'"))) + (counted.NameMismatches.Count > 10 ? "; ..." : "") + ".");
            if (!readback.Ok && warningRunIds.Count > 0)
                warnings.Add("R90: " + readback.IrSystems + " IR system(s) are in " + readback.RevitSystems + " Revit system(s) after the merge, not one each: "
                    + string.Join("; ", readback.NotOne.Take(10).Select(kv => kv.Key + " in " + (kv.Value.Count == 0 ? "none" : string.Join(", ", kv.Value)))) + (readback.NotOne.Count > 10 ? "; ..." : "") + ". See systemsReadback.");
            // ok needs both the counted checks and no stage or read-back error; countRule states
            // the counting rule beside the numbers.
            return new
            {
                irSystems = readback.IrSystems,
                revitSystems = readback.RevitSystems,
                oneSystem = readback.OneSystem,
                revitSystemsOfRun = counted.RevitSystemsOfRun,
                irSystemsBuilt = counted.IrSystemsBuilt,
                countsEqual = counted.CountsEqual,
                nameMismatches = counted.NameMismatches,
                ductOnlyPieces = counted.DuctOnlyPieces,
                allSystemsOfRun = counted.AllSystemsOfRun,
                countRule = "R130 option (b): revitSystemsOfRun counts the Revit systems holding a terminal or equipment; duct-only pieces are listed apart",
                ok = counted.Ok && stageErrors.Count == 0,
                notOne = readback.NotOne,
                source = "the live model after the run's last group",
                assertedBeforeCommit = warningRunIds,
                commitWarnings = stageErrors,
                merges = live.SelectMany(x => x.PerSystem).ToList()
            };
        }

        // ------------------------------------------------------------------
        // the single atomic run
        // ------------------------------------------------------------------

        /// <summary>What one group's run reported, for the caller to act on once its transaction has resolved.</summary>
        private sealed class GroupRun
        {
            /// <summary>
            /// True once the TransactionGroup has started, even when it later rolled back; callers
            /// use it for the transaction label.
            /// </summary>
            public bool Started;
            public bool Committed;
            public RunVerdict Verdict;
            public List<CreatedEntry> Created = new List<CreatedEntry>();
            public List<FixItem> Fixes = new List<FixItem>();
            public List<FamilyLoadEntry> FamiliesLoaded = new List<FamilyLoadEntry>();
            public List<JObject> ThroughJoins = new List<JObject>();
            /// <summary>
            /// The model's element ids after the group, taken by RevitCreated. RunSystems uses them
            /// as the next group's before set, so each group's revitCreated lists only what it
            /// added.
            /// </summary>
            public HashSet<long> After;
            /// <summary>
            /// Set only when catchExceptions is true and the group threw. RunSystems reports its
            /// message as the group's error.
            /// </summary>
            public Exception Exception;
            public SystemsStage Systems;
        }

        /// <summary>
        /// Runs one group's steps in one TransactionGroup. Returns what it reported
        /// rather than the envelope, so the same run serves a single-group plan and
        /// one group of many.
        /// </summary>
        /// <param name="doc">The open document.</param>
        /// <param name="steps">The steps to run, in order, each with Revit params (R63 refs already checked by the caller).</param>
        /// <param name="ledger">The fidelity ledger, shared with the caller.</param>
        /// <param name="before">Element ids before this group ran, for R46's revitCreated.</param>
        /// <param name="appearedIn">Element id to the step that added it, from the DocumentChanged subscription the caller holds.</param>
        /// <param name="ran">Steps and their replies, appended as they go, for the caller's report.</param>
        /// <param name="outcomes">Per-step outcomes, appended as they go, for <see cref="AtomicRunRules.Decide"/>.</param>
        /// <param name="records">Steps that committed, appended as they go.</param>
        /// <param name="createdWarnings">Warnings, appended as they go.</param>
        /// <param name="catchExceptions">False: a throw propagates to the caller, which rolls the whole run back. True: it is captured and the group is reported as rolled back.</param>
        /// <param name="systemRef">The IR system name this group builds, for the fix the unmade join belongs to; null where the group spans systems.</param>
        private GroupRun RunGroup(Document doc, List<MepIrStepInfo> steps, FidelityLedger ledger,
            HashSet<long> before, Dictionary<long, int> appearedIn,
            List<(MepIrStepInfo Step, JToken Reply, StepOutcome Outcome)> ran,
            List<StepOutcome> outcomes, List<StepRecord> records, List<string> createdWarnings, bool catchExceptions, string systemRef)
        {
            // The group's results are gathered in local lists and copied onto run only after the
            // verdict allows a commit, so a rolled-back group reports no fix items, joins or
            // loads.
            var run = new GroupRun();
            // Create system steps that failed under FixMode, with their flag count. They become
            // fix items only if the group commits.
            var notCreated = new List<(MepIrStepInfo Step, StepOutcome Outcome, int Flags)>();
            var fixes = new List<FixItem>();
            var throughJoins = new List<JObject>();
            // Holds the params and replies of the committed steps, so a later step's placeholders
            // resolve to earlier results. It is local, so references never cross group boundaries.
            var registry = new AtomicRunRules.StepRegistry();
            using (var group = new TransactionGroup(doc, "MCP:build_from_mep_ir"))
            {
                group.Start();
                run.Started = true;
                _anyGroupStarted = true;
                try
                {
                    // R104: a family the run places and the project does not have is
                    // taken from the library inside the run, before any step runs.
                    run.FamiliesLoaded = LoadFamilies(doc, steps, ledger, createdWarnings);
                    foreach (var s in steps)
                    {
                        StepOutcome outcome;
                        JToken reply = null;
                        JObject sParams = null;
                        // Set before the runner runs, so elements added during this step are
                        // tagged with its number.
                        _currentStep = s.Step;
                        try
                        {
                            // Bindings from an earlier step replace a later step's
                            // placeholder; the placed piece's id is on the frame, so an
                            // accessory's connect-from-host can name it.
                            var p = (JObject)s.Params.DeepClone();
                            AtomicRunRules.Substitute(p, s.Step, registry);
                            sParams = p;
                            if (s.Tool == "insert_mep_accessory") registry.PlaceOnFrame(p, s.Step);
                            // Pin is called with false here, where the dry run passes true.
                            AtomicRunRules.Pin(p, false);
                            reply = RunStep(s, p);
                            // The outcome is read from the reply, not from an exception: a runner
                            // that returns a refusal gives a failed outcome and the loop continues
                            // as below.
                            outcome = AtomicRunRules.OutcomeOf(s.Step, s.Tool, reply);
                            if (outcome.Committed)
                            {
                                // Only committed steps are registered and recorded, so a failed
                                // step can never feed a later step's reference.
                                registry.Add(s.Step, s.Tool, p, reply as JObject);
                                records.Add(new StepRecord
                                {
                                    Step = s.Step,
                                    Tool = s.Tool,
                                    IrRefs = s.IrRefs ?? new List<string>(),
                                    Parameters = p,
                                    Reply = reply as JObject,
                                    Items = AtomicRunRules.StepItems(s)
                                });
                            }
                        }
                        catch (ArgumentException ex)
                        {
                            // An unresolved reference is a problem on this step, not a
                            // throw out of the group.
                            outcome = new StepOutcome { Step = s.Step, Tool = s.Tool, Committed = false, Error = ex.Message };
                        }
                        // The thrown ArgumentException caught above, including an unknown tool or
                        // a level step with no data, becomes an ordinary failed outcome. Under
                        // FixMode, a failure that IsFixableFailure accepts is kept as a fix item
                        // and does not stop the loop.
                        var sysFix = FixMode && AtomicRunRules.IsFixableFailure(s.Tool, outcome);
                        var accessory = sysFix && s.Tool == "insert_mep_accessory";
                        // An accessory failure also gets its host ducts joined through below,
                        // after its flags are copied into the ledger.
                        if (accessory)
                        {
                            // R119: the accessory is not placed; its fix item is recorded
                            // and its host ducts are joined straight through below.
                            reply = FixListRules.AccessoryReplyAsFix(reply as JObject, outcome.Error);
                            // The host ids come from the resolved params when the clone was made,
                            // and otherwise from the step's raw params.
                            fixes.Add(FixListRules.AccessoryNotInserted(s.IrRefs, AccessoryHostIds(sParams ?? s.Params), FirstFixMessage(reply), FixListRules.FixFlagCount(reply), systemRef));
                        }
                        else if (sysFix)
                        {
                            reply = SystemStepAsFix(s.Tool, reply);
                            // At least one flag is recorded, so a failed system step with no flag
                            // still yields a fix item count of one.
                            notCreated.Add((s, outcome, Math.Max(1, FixListRules.FixFlagCount(reply))));
                        }
                        outcomes.Add(outcome);
                        ran.Add((s, reply, outcome));
                        if (reply != null) AbsorbFlags(ledger, s.Step, reply);
                        // The through join runs after the flags are copied, so its own flag and
                        // item come after the step's.
                        if (accessory) JoinThroughExcludedAccessory(doc, s, sParams, ledger, createdWarnings, fixes, throughJoins, systemRef);
                        else if (sysFix && !FixListRules.HasFixFlag(reply))
                            // A flag that already stands in for the fix is not raised twice.
                            ledger.Raise("SYSTEM_NOT_CREATED", "R99 fix: " + (outcome.Error ?? outcome.FirstFlagCode ?? "the create_mep_system step did not commit") + "; the system is not created, its elements are kept.",
                                null, "steps[" + s.Step + "]");
                        // Committed steps and FixMode failures continue. Any other failure ends
                        // the loop, so if step 3 of 5 fails that way, steps 4 and 5 never run.
                        if (outcome.Committed || sysFix) continue;
                        break; // R15/R41: the run stops at the first step that did not commit
                    }

                    // Decide judges all outcomes against the number of planned steps. A loop that
                    // stopped early leaves fewer outcomes than steps, and fixable failures do not
                    // block a commit.
                    var verdict = AtomicRunRules.Decide(outcomes, steps.Count,
                        o => FixMode && AtomicRunRules.IsFixableFailure(o.Tool, o));
                    run.Verdict = verdict;
                    if (verdict.Commit)
                    {
                        // The merge opens its transaction inside the still-open group, so
                        // Assimilate keeps it with the steps; its failure only warns.
                        run.Systems = ConsolidateSystems(doc, records, createdWarnings);
                        // A reported id a later step removed (e.g. by a system merge) is
                        // not a committed id.
                        var stillHere = verdict.CommittedIds.Where(id => !long.TryParse(id, out var n) || doc.GetElement(ElementIdCompat.New(n)) == null)
                            .ToList();
                        // The list holds the reported ids that no longer resolve, or that do not
                        // parse. They are removed from CommittedIds and named in one warning, at
                        // most twenty of them.
                        if (stillHere.Count > 0)
                        {
                            verdict.CommittedIds.RemoveAll(stillHere.Contains);
                            createdWarnings.Add(stillHere.Count + " id(s) a step reported are no longer in the model when the group ends (a later step removed them, e.g. an R53 system merge): "
                                + string.Join(", ", stillHere.Take(20)) + (stillHere.Count > 20 ? ", ..." : "")
                                + ". They are not in committedIds.");
                        }
                        // Loaded family and symbol ids are added to the committed ids, so
                        // RevitCreated treats them as the run's own.
                        run.Created = RevitCreated(doc, before, appearedIn, records, verdict.CommittedIds.Concat(_loadedFamilyIds).ToList(),
                            createdWarnings, out run.After);
                        // The committed steps' fix items first, then the refused system
                        // steps, then the accessory fixes and through joins.
                        run.Fixes = GroupFixes(records, notCreated, systemRef);
                        run.Fixes.AddRange(fixes);
                        run.ThroughJoins.AddRange(throughJoins);
                        // Assimilate merges all the group's transactions into one undo entry, and
                        // only then is the group marked committed.
                        group.Assimilate();
                        run.Committed = true;
                    }
                    else
                    {
                        // A verdict that refuses the commit rolls back every step and load of the
                        // group; run.Committed stays false.
                        group.RollBack();
                    }
                }
                catch (Exception ex)
                {
                    // The group is rolled back only while still started; a throw after Assimilate
                    // leaves the model as committed.
                    if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                    // A rethrow lets Execute report the whole run as failed. Otherwise the
                    // exception is kept and the group counts as rolled back.
                    if (!catchExceptions) throw;
                    run.Exception = ex;
                    run.Committed = false;
                }
            }
            return run;
        }

        /// <summary>What a dry run learns about the families the plan needs from the library.</summary>
        private sealed class FamilyPlan
        {
            public readonly List<FamilyLoadEntry> ToLoad = new List<FamilyLoadEntry>();
            /// <summary>
            /// Step number to the reason the dry run skips it. SkipReason returns null for a step
            /// not listed.
            /// </summary>
            public readonly Dictionary<int, string> SkipSteps = new Dictionary<int, string>();
            public string SkipReason(int step) => SkipSteps.TryGetValue(step, out var r) ? r : null;
        }

        /// <summary>R119: the transaction that joins an excluded accessory's host ducts straight through.</summary>
        internal const string AccessoryThroughTransactionName = "MCP:build_from_mep_ir:accessory_through";

        // ------------------------------------------------------------------
        // R109: the run's IR systems, built and committed one group at a time
        // ------------------------------------------------------------------

        /// <summary>
        /// One TransactionGroup per plan group. A group that fails is rolled back and
        /// reported; the groups that committed stay in the model, and the report is
        /// built over the whole run.
        /// </summary>
        private object RunSystems(Document doc, MepIrPlanInfo plan, List<MepIrStepInfo> steps, FidelityLedger ledger, Dictionary<long, int> appearedIn, Stopwatch sw)
        {
            // Groups name steps by number; a number with no step throws KeyNotFoundException at
            // the lookup below, and the catch there turns it into a stopped run.
            var byNumber = steps.ToDictionary(s => s.Step);
            var steps0 = new List<object>();
            var tally = new MepIrSystemsTally();
            var systemsFailures = new List<object>();
            var failures = new List<string>();
            var stages = new List<SystemsStage>();
            var fixes = new List<FixItem>();
            var warnings = new List<string>();
            var throughJoins = new List<JObject>();
            var familiesLoaded = new List<FamilyLoadEntry>();
            var startedAny = false;
            var firstFailedStep = 0;
            string lastFailure = null;
            // Groups already counted as built or failed. The catch uses it to report every group
            // the loop never reached.
            var reported = new HashSet<MepIrGroupInfo>();

            // The run's pre-run id set is over the whole model, not one group.
            var pre = ElementIdsOf(doc);
            _existingBeforeRun = pre;

            // Every group runs in sequence; a failed group is rolled back and the next
            // group runs on the model as the committed groups left it.
            MepIrGroupInfo current = null;
            GroupRun run = null;
            List<StepRecord> currentRecords = null;
            try
            {
                foreach (var g in plan.Groups)
                {
                    // The group's steps run in the order the group lists them, not in plan order.
                    var stepsForGroup = g.Steps.Select(n => byNumber[n]).ToList();
                    var ranG = new List<(MepIrStepInfo Step, JToken Reply, StepOutcome Outcome)>();
                    var outcomesG = new List<StepOutcome>();
                    var recordsG = new List<StepRecord>();
                    current = g;
                    run = null;
                    currentRecords = recordsG;
                    // The ledger position before the group, so a rollback stands down only the
                    // flags this group raised.
                    var mark = ledger.Flags.Count;
                    var result = RunGroup(doc, stepsForGroup, ledger, pre, appearedIn, ranG, outcomesG, recordsG, warnings,
                        catchExceptions: true, systemRef: g.Systems != null && g.Systems.Count == 1 ? g.Systems[0] : null);
                    run = result;
                    startedAny |= result.Started;
                    foreach (var r in ranG) steps0.Add(Report(r.Step, r.Reply, r.Outcome, rolledBack: !result.Committed));
                    // One group's run can create several IR systems, so the group's IR
                    // systems are read from the group.
                    var sysNames = g.Systems ?? new List<string>();
                    if (result.Committed)
                    {
                        if (result.Systems != null) stages.Add(result.Systems);
                        tally.AddBuilt(g, result.Verdict.CommittedIds, result.Created, recordsG);
                        fixes.AddRange(result.Fixes);
                        throughJoins.AddRange(result.ThroughJoins);
                        familiesLoaded.AddRange(result.FamiliesLoaded);
                        reported.Add(g);
                        // The next group's before set is this group's after set, or a fresh read
                        // when RevitCreated could not take one.
                        pre = result.After ?? ElementIdsOf(doc);
                    }
                    else
                    {
                        // Only the flags from this group's mark onward are stood down; earlier
                        // groups' flags stay.
                        FixListRules.StandDownRolledBack(ledger.Flags, mark, g.Group);
                        // The verdict's failed step wins when positive. Otherwise the first
                        // outcome that did not commit, then the last step run, then 0. Example: a
                        // group threw in its second step before an outcome was recorded, so the
                        // second step is taken from ran.
                        var failedStep = result.Verdict?.FailedStep > 0 ? result.Verdict.FailedStep
                            : (outcomesG.FirstOrDefault(o => !o.Committed)?.Step ?? (ranG.Count > 0 ? ranG[ranG.Count - 1].Step.Step : 0));
                        var code = AtomicRunRules.FailureCode(ranG.Select(r => new KeyValuePair<int, JToken>(r.Step.Step, r.Reply)).ToList(), failedStep);
                        var why = result.Exception?.Message ?? result.Verdict?.FailedError
                            ?? (result.Verdict?.FailedStep > 0 ? "step " + result.Verdict.FailedStep + " (" + result.Verdict.FailedTool + ") did not commit" : "the group did not complete");
                        if (firstFailedStep == 0) firstFailedStep = failedStep;
                        failures.Add("'" + g.Group + "' (step " + failedStep + ", " + code + ")");
                        systemsFailures.Add(new { group = g.Group, systems = sysNames, steps = g.Steps, failedStep, code, error = why });
                        reported.Add(g);
                        // appearedIn is handed to ForgetRolledBack with a test of whether each id
                        // still resolves in the model.
                        RevitCreatedRules.ForgetRolledBack(appearedIn, id => doc.GetElement(ElementIdCompat.New(id)) != null);
                        if (result.Exception != null)
                            // Names the group, for Report's group attribution.
                            ledger.Raise("COMMIT_ROLLED_BACK", "group '" + g.Group + "' threw and was rolled back: " + result.Exception.Message, null, "groups[" + g.Group + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // What has committed above stays in the model; the groups not yet
                // reported are listed below.
                lastFailure = "the run stopped after " + (tally.Built.Count + systemsFailures.Count) + " of " + plan.Groups.Count + " group(s): " + ex.GetType().Name + ": " + ex.Message;
                // Raised once for the whole stop, with the count of groups reported so far out of
                // all groups.
                ledger.Raise("COMMIT_ROLLED_BACK", lastFailure, null, "groups");
                // A group the driver never reaches is failed, not silently dropped.
                foreach (var g in plan.Groups.Where(g => !reported.Contains(g)))
                {
                    // The group being run when the exception came may already have committed. Its
                    // results are then added here instead of reporting it as not run.
                    if (g == current && run != null && run.Committed)
                    {
                        // committed in the model; report it, but a second exception from
                        // the tally does not rewrite it.
                        if (run.Systems != null) stages.Add(run.Systems);
                        fixes.AddRange(run.Fixes);
                        throughJoins.AddRange(run.ThroughJoins);
                        familiesLoaded.AddRange(run.FamiliesLoaded);
                        // If listing the group throws again, its committed ids are still recorded
                        // directly and a warning says its refMap rows and revitCreated entries are
                        // missing.
                        try { tally.AddBuilt(g, run.Verdict.CommittedIds, run.Created, currentRecords ?? new List<StepRecord>()); }
                        catch (Exception inner) { tally.CommittedIds.AddRange(run.Verdict.CommittedIds); tally.GroupIds.Add(run.Verdict.CommittedIds); tally.Built.Add(new { group = g.Group, systems = g.Systems ?? new List<string>(), steps = g.Steps, elementIds = run.Verdict.CommittedIds }); warnings.Add("group '" + g.Group + "' is in the model but its ref_map rows and revitCreated entries could not be listed (" + inner.GetType().Name + ": " + inner.Message + ")."); }
                        continue;
                    }
                    // Every other unreported group is listed as failed with RUN_NOT_COMMITTED and
                    // failedStep 0.
                    systemsFailures.Add(new { group = g.Group, systems = g.Systems ?? new List<string>(), steps = g.Steps, failedStep = 0, code = "RUN_NOT_COMMITTED", error = "not run to a commit: " + lastFailure });
                    failures.Add("'" + g.Group + "' (not run)");
                }
            }
            sw.Stop();

            // The run counts as committed when any group built; later groups failing does not
            // remove earlier ones.
            var committed = tally.Built.Count > 0;
            // The merge across groups runs only after the last group, and only when something is
            // in the model.
            if (committed) MergeAfterAllGroups(doc, stages, warnings);
            if (committed)
            {
                // Prune drops from the tally every id that no longer resolves, such as those
                // absorbed by the merge across groups, and returns them for the warning.
                var gone = tally.Prune(id => IdInModel(doc, id));
                if (gone.Count > 0)
                    warnings.Add(gone.Count + " id(s) the groups reported are no longer in the model after the last group (the R109 merge after all groups absorbed them): "
                        + string.Join(", ", gone.Take(20)) + (gone.Count > 20 ? ", ..." : "")
                        + ". They are not in committedIds, refMap or revitCreated.");
            }
            var env = new FidelityEnvelope(ledger)
            {
                Committed = committed,
                Txn = FidelityEnvelope.TxnLabel("MCP:build_from_mep_ir", startedAny, committed),
                Ms = sw.ElapsedMilliseconds
            };
            if (committed) env.ElementIds.AddRange(tally.CommittedIds);
            // The error line is set whenever any group failed or the loop stopped, even when other
            // groups are in the model.
            if (systemsFailures.Count > 0 || lastFailure != null)
                env.Error = "build_from_mep_ir (atomicity system): " + systemsFailures.Count + " of " + plan.Groups.Count + " group(s) rolled back"
                    + (failures.Count > 0 ? ": " + string.Join("; ", failures) : "")
                    + (lastFailure != null ? "; " + lastFailure : "")
                    + ". " + (committed ? tally.Built.Count + " group(s) are in the model." : "No element of this run is in the model.");
            env.Extras["atomicity"] = "system";
            env.Extras["steps"] = steps0;
            env.Extras["failedStep"] = firstFailedStep;
            env.Extras["irSha256"] = plan.IrSha256;
            env.Extras["committedIds"] = tally.CommittedIds;
            env.Extras["refMap"] = tally.RefMap;
            env.Extras["builtSystems"] = tally.Built;
            env.Extras["failedSystems"] = systemsFailures;
            if (committed) env.Extras["revitCreated"] = RevitCreatedRules.Report(tally.Created);
            // Duct-piece fix items are added only when committed; with nothing committed the
            // read-back still runs but passes no list to add to.
            var systemsReadback = SystemsReadbackNow(doc, stages, tally.CommittedIds, warnings, tally.RefMap, committed ? fixes : null, ledger);
            if (systemsReadback != null) env.Extras["systemsReadback"] = systemsReadback;
            // R125/R127: once, over the whole run's report, after every group has read back.
            if (committed)
                env.Extras["flows"] = FlowChecks(doc, plan, tally.RefMap, fixes, warnings, ledger);
            // The parity check runs once over the whole run's fix list.
            fixes = FixListRules.Dedupe(fixes);
            WarnParity(ledger, fixes, warnings);
            env.FixItemCount = fixes.Count;
            env.Extras["fixList"] = FixListRules.ToJson(fixes);
            // A through join is reported only when both of its ducts still resolve after the
            // merges.
            env.Extras["throughJoins"] = committed ? new JArray(throughJoins.Where(j => IdInModel(doc, (string)j["elementId"]) && IdInModel(doc, (string)j["value"]))) : new JArray();
            env.Extras["familiesLoaded"] = JArray.FromObject(familiesLoaded);
            // Each failed group and a stopped loop each count as one failure toward completeness.
            env.Extras["complete"] = FixListRules.Complete(committed, ledger.Flags, fixes.Count, systemsFailures.Count + (lastFailure != null ? 1 : 0));
            env.AddWarnings(warnings);
            return env.Complete();
        }

        /// <summary>Element ids of every non-type element in the model, as longs.</summary>
        private static HashSet<long> ElementIdsOf(Document doc)
        {
            // Element types are left out, so only placed or model elements are compared before and
            // after.
            return new HashSet<long>(
                new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds().Select(id => id.GetValue()));
        }

        /// <summary>
        /// Lists every element that appeared since before, classifies it against the ids the steps
        /// reported, and stamps the ones classified revit_derived. after is null if the listing
        /// throws before the id set is taken.
        /// </summary>
        private static List<CreatedEntry> RevitCreated(Document doc, HashSet<long> before, Dictionary<long, int> appearedIn,
            List<StepRecord> records, List<string> runIds, List<string> warnings, out HashSet<long> after)
        {
            after = null;
            List<CreatedEntry> created;
            try
            {
                // Starts from the committed and loaded ids, then adds every id any committed
                // step's reply reported.
                var stampable = new HashSet<string>(runIds, StringComparer.Ordinal);
                foreach (var r in records)
                    foreach (var id in RevitCreatedRules.ReportedIds(r.Reply)) stampable.Add(id);
                // The project's duct type names, passed to TypeKey when a fitting's duct type key
                // is built.
                var typeNames = new FilteredElementCollector(doc).OfClass(typeof(DuctType)).Cast<DuctType>().Select(t => t.Name).ToList();
                var added = new List<AddedElement>();
                after = ElementIdsOf(doc);
                foreach (var id in after)
                {
                    // Pre-existing elements and ids that no longer resolve are skipped.
                    if (before.Contains(id)) continue;
                    var el = doc.GetElement(ElementIdCompat.New(id));
                    if (el == null) continue;
                    // An element without a recorded step is tagged step 0.
                    added.Add(Describe(doc, el, appearedIn.TryGetValue(id, out var s) ? s : 0, typeNames));
                }
                created = RevitCreatedRules.Classify(added, stampable);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                warnings.Add("R46: the elements Revit made inside the run could not be listed (" + ex.Message + "); revitCreated is empty and is not evidence that Revit made none.");
                // A listing failure gives an empty list with a warning saying the empty list is
                // not proof that nothing was added.
                return new List<CreatedEntry>();
            }
            catch (Exception ex)
            {
                warnings.Add("R46: the elements Revit made inside the run could not be listed (" + ex.GetType().Name + ": " + ex.Message + "); revitCreated is empty and is not evidence that Revit made none.");
                return new List<CreatedEntry>();
            }

            // Revit-derived fittings are stamped DERIVED with their rule in one
            // transaction; if the stamp does not commit they are listed unattributed.
            var derived = created.Where(e => e.Role == "revit_derived").ToList();
            // With no derived fittings, no stamp transaction opens.
            if (derived.Count == 0) return created;
            // A separate ledger, so stamp failures decide only this stamp's outcome and do not
            // enter the run's flags.
            var stamp = new FidelityLedger(strict: true);
            var committedStamp = false;
            using (var txn = new Transaction(doc, "MCP:build_from_mep_ir:revit_created"))
            {
                txn.Start();
                var collector = FidelityFailureCollector.Install(txn);
                try
                {
                    var set = new StrictWriteSet();
                    foreach (var e in derived)
                    {
                        // The ids were written with the invariant culture in Describe, so parsing
                        // them the same way reads them back exactly.
                        var el = doc.GetElement(ElementIdCompat.New(long.Parse(e.Id, CultureInfo.InvariantCulture)));
                        StrictParameterWrite.SetTextByGuid(set, stamp, el, GardetecParameterGuids.ProvenanceGuid, "Gardetec_Provenance", "revitCreated", "DERIVED");
                        StrictParameterWrite.SetTextByGuid(set, stamp, el, GardetecParameterGuids.RuleIdGuid, "Gardetec_RuleId", "revitCreated", e.RuleId);
                    }
                    // The writes are verified before CommitOrRollBack decides, so a failed check
                    // leaves nothing stamped.
                    StrictParameterWrite.Verify(doc, set, stamp);
                    committedStamp = StrictParameterWrite.CommitOrRollBack(txn, stamp);
                    foreach (var f in (collector?.All ?? new List<CapturedFailure>()).Select(f => f.Severity + ": " + f.Description).Take(3))
                        warnings.Add("R46 stamp: Revit reported: " + f);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                    stamp.Raise("COMMIT_ROLLED_BACK", "the stamp transaction threw: " + ex.Message);
                }
            }
            // Without a committed stamp, every derived entry is demoted to unattributed, its rule
            // is cleared, and its reason quotes up to three stamp flags.
            if (!committedStamp)
            {
                var why = string.Join("; ", stamp.Flags.Select(f => f.Code + ": " + f.Message).Take(3));
                foreach (var e in derived)
                {
                    e.Reason = "a duct fitting Revit inserted whose DERIVED rule " + e.RuleId + " could not be written (" + why + ")";
                    e.Role = "unattributed";
                    e.RuleId = null;
                }
                warnings.Add("R46: " + derived.Count + " fitting(s) Revit inserted could not be stamped DERIVED, so they are listed unattributed: "
                    + string.Join("; ", stamp.Flags.Select(f => f.Code + ": " + f.Message).Take(3)));
            }
            return created;
        }

        private static AddedElement Describe(Document doc, Element el, int step, List<string> ductTypeNames)
        {
            var e = new AddedElement
            {
                Id = el.Id.GetValue().ToString(CultureInfo.InvariantCulture),
                Step = step,
                Category = el.Category == null ? null : Enum.GetName(typeof(BuiltInCategory), el.Category.Id.GetIntValue()),
                ClassName = el.GetType().Name,
                Name = el.Name,
                SuperComponentId = el is FamilyInstance ? (((FamilyInstance)el).SuperComponent?.Id.GetValue().ToString(CultureInfo.InvariantCulture)) : null,
                IsModelCategory = el.Category != null && el.Category.CategoryType == CategoryType.Model
            };
            var provenance = el.get_Parameter(GardetecParameterGuids.ProvenanceGuid);
            // Counts as present only as a non-blank string value; another storage type reads as
            // absent.
            e.HasGardetecProvenance = provenance != null && provenance.StorageType == StorageType.String && !string.IsNullOrWhiteSpace(provenance.AsString());

            // A fitting's kind and the duct type it joins.
            if (el is FamilyInstance fi && fi.MEPModel is MechanicalFitting fitting)
            {
                e.FittingKind = MepFacts.FittingKindOf(fitting.PartType.ToString());
                var keys = new HashSet<string>(StringComparer.Ordinal);
                var cons = fitting.ConnectorManager;
                if (cons != null)
                    foreach (Connector c in cons.Connectors)
                        foreach (Connector other in c.AllRefs)
                            if (other.Owner is Duct d && doc.GetElement(d.GetTypeId()) is ElementType type)
                                keys.Add(MepCatalogue.TypeKey(type.Name, type.FamilyName, ductTypeNames));
                // Kept only when every connected duct gives the same key. Example: a tee joining
                // two ducts of one type and one of another yields two keys, so the key is null.
                e.DuctTypeKey = keys.Count == 1 ? keys.First() : null;
            }
            return e;
        }

        // ------------------------------------------------------------------
        // per-step runners (param JSON → the handlers' JSON contracts)
        // ------------------------------------------------------------------

        private JToken RunStep(MepIrStepInfo step, JObject p)
        {
            switch (step.Tool)
            {
                case "create_level":
                {
                    var levelHandler = new RevitMCPCommandSet.Services.Architecture.CreateLevelEventHandler();
                    var levels = p["data"]?.ToObject<List<RevitMCPCommandSet.Models.Architecture.LevelInfo>>()
                        ?? throw new ArgumentException("step " + step.Step + " (create_level) has no data[].");
                    // dryRun is read from the step params and defaults to false.
                    levelHandler.SetParameters(levels, p["dryRun"]?.Value<bool>() ?? false, true);
                    levelHandler.Execute(_uiApp);
                    return JToken.FromObject(levelHandler.Result);
                }
                case "build_duct_network":
                {
                    var handler = new BuildDuctNetworkEventHandler();
                    handler.FamilyCache = _familyCache;
                    var netInfo = p.ToObject<DuctNetworkCreationInfo>();
                    // Provenance is always required on this path; whether join failures become fix
                    // items follows FixMode.
                    netInfo.RequireFittingProvenance = true;
                    netInfo.JoinFailuresAreFixes = FixMode;
                    handler.SetParameters(netInfo);
                    handler.Execute(_uiApp);
                    return JToken.FromObject(handler.Result);
                }
                case "create_duct":
                {
                    var handler = new CreateDuctEventHandler();
                    handler.SetParameters(p.ToObject<DuctCreationInfo>());
                    handler.Execute(_uiApp);
                    return JToken.FromObject(handler.Result);
                }
                case "create_air_terminal":
                {
                    var handler = new CreateAirTerminalEventHandler();
                    var airInfo = p.ToObject<AirTerminalCreationInfo>();
                    // Under FixMode, flow failures are reported as fix items instead of refusals.
                    airInfo.FlowFailuresAreFixes = FixMode;
                    handler.SetParameters(airInfo);
                    handler.Execute(_uiApp);
                    return JToken.FromObject(handler.Result);
                }
                case "place_mep_equipment":
                {
                    var handler = new PlaceMepEquipmentEventHandler();
                    handler.SetParameters(p.ToObject<EquipmentCreationInfo>());
                    handler.Execute(_uiApp);
                    return JToken.FromObject(handler.Result);
                }
                case "insert_mep_accessory":
                {
                    var handler = new InsertMepAccessoryEventHandler();
                    handler.SetParameters(p.ToObject<MepAccessoryInsertionInfo>());
                    handler.Execute(_uiApp);
                    return JToken.FromObject(handler.Result);
                }
                case "create_mep_system":
                {
                    var handler = new CreateMepSystemEventHandler();
                    handler.ExistingBeforeRun = _existingBeforeRun;
                    handler.ReservedNames = _reservedNames;
                    handler.SetParameters(p.ToObject<MepSystemCreationInfo>());
                    handler.Execute(_uiApp);
                    return JToken.FromObject(handler.Result);
                }
                default:
                    // An unknown tool throws ArgumentException; RunGroup's catch turns it into a
                    // failed outcome for that step.
                    throw new ArgumentException("step " + step.Step + " names tool '" + step.Tool + "', which has no runner in build_from_mep_ir.");
            }
        }

        /// <summary>R99: under FixMode, a refused accessory reply and a create_mep_system reply with flags are turned into their fix form. Every other reply is as the runner returned it.</summary>
        private JToken SystemStepAsFix(string tool, JToken reply)
        {
            // R119: a refused accessory's reply reads as its fix.
            if (FixMode && tool == "insert_mep_accessory" && reply is JObject accReply
                && ((accReply["flags"] as JArray)?.OfType<JObject>().Any(f => (string)f["severity"] == "refuse") == true
                    || (accReply["error"]?.Type == JTokenType.String && !string.IsNullOrEmpty((string)accReply["error"]))))
                return FixListRules.AccessoryReplyAsFix(accReply, (string)accReply["error"]);
            // Every other tool, and a system reply without a flags array, passes through
            // unchanged.
            if (!FixMode || tool != "create_mep_system" || !(reply is JObject r) || !(r["flags"] is JArray)) return reply;
            // The reply is cloned before its flags are rewritten, so the runner's own result is
            // not changed.
            var refused = (JObject)r.DeepClone();
            foreach (var f in ((JArray)refused["flags"]).OfType<JObject>()) FixListRules.AsSystemNotCreated(f);
            return refused;
        }

        // ------------------------------------------------------------------
        // fix_list (R11/plan_rfq R47)
        // ------------------------------------------------------------------

        /// <summary> The fix_list items of a group: each committed step's own, then one SYSTEM_NOT_CREATED item per system step that was not created. </summary>
        private static List<FixItem> GroupFixes(List<StepRecord> records, List<(MepIrStepInfo Step, StepOutcome Outcome, int Flags)> notCreated, string systemRef)
        {
            // Committed steps come first in record order, then the failed system steps, so the fix
            // list follows the steps.
            var list = new List<FixItem>();
            foreach (var c in records)
                list.AddRange(FixListRules.ForStep(c.Reply, c.Items, c.IrRefs, systemRef));
            foreach (var n in notCreated)
                list.Add(FixListRules.SystemNotCreated(n.Step.IrRefs,
                    n.Outcome.Error ?? n.Outcome.FirstFlagCode ?? "the create_mep_system step did not commit",
                    n.Flags));
            return list;
        }

        // ------------------------------------------------------------------
        // R125/R127: the flow values the request prints, read back
        // ------------------------------------------------------------------

        /// <summary>
        /// R125/R127: reads back each printed terminal flow and run flow label after
        /// the run has committed. Flows are compared in L/s; a missing or wrong value
        /// is a fix item and a ledger flag, a read failure a warning.
        /// </summary>
        private object FlowChecks(Document doc, MepIrPlanInfo plan, JArray refMap, List<FixItem> fixes, List<string> warnings, FidelityLedger ledger)
        {
            // A flow without a unit throws; the caller turns that into a warning.
            double? ToLps(double? value, string unit)
            {
                // Conversion goes through Revit's internal units: a value in L/s passes through,
                // while 100 in another supported unit is converted to internal units and then read
                // back in L/s.
                if (!value.HasValue) return null;
                if (string.IsNullOrEmpty(unit)) throw new ArgumentException("the printed flow " + value.Value.Invariant() + " carries no unit");
                if (unit == "L/s") return value;
                return UnitUtils.ConvertFromInternalUnits(UnitUtils.ConvertToInternalUnits(value.Value, AirTerminalFlow.UnitFor(unit)), UnitTypeId.LitersPerSecond);
            }
            double? LpsOf(string elementId)
            {
                // An element id that does not parse, a missing element or a flow that is not a
                // double all read as no value.
                if (!long.TryParse(elementId, out var id)) return null;
                var flow = doc.GetElement(ElementIdCompat.New(id))?.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                return flow != null && flow.StorageType == StorageType.Double
                    ? (double?)ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(flow.AsDouble()) : null;
            }
            var terminals = new List<object>();
            var checks = new List<object>();
            foreach (var request in plan.TerminalFlows ?? new List<MepIrTerminalFlow>())
            {
                try
                {
                    var ir = ToLps(request.Value, request.Unit);
                    var built = FixListRules.ElementsOf(refMap, request.IrRef, request.Step, "terminal", "air_terminal");
                    var actual = built.Select(id => new { elementId = id, actualLps = LpsOf(id) }).ToList();
                    // Verified only when every mapped terminal reads the printed flow. No printed
                    // value, or no mapped terminal, is not_written.
                    var verdict = ir == null || built.Count == 0 ? "not_written"
                        : actual.All(a => FixListRules.TerminalFlowVerdict(ir.Value, a.actualLps) == "verified") ? "verified" : "not_written";
                    terminals.Add(new { irRef = request.IrRef, step = request.Step, printedLps = ir, sourceRef = request.SourceRef, provenance = request.Provenance, actual, verdict });
                    var item = FixListRules.FlowFix(verdict, built, request.IrRef,
                        built.Count == 0
                            ? "R93: no terminal of step " + request.Step + " is mapped to " + request.IrRef + " in the run, so its printed flow is not in the model."
                            : "R93: the terminal's own flow reads " + string.Join(", ", actual.Select(a => a.actualLps == null ? "nothing" : a.actualLps.Value.Invariant() + " L/s")) + ", not the printed " + (ir == null ? "flow" : ir.Value.Invariant() + " L/s") + " (source " + request.SourceRef + ").");
                    // FlowFix returns null when the verdict needs no item; only then are both an
                    // item and a flag skipped.
                    if (item != null)
                    {
                        fixes.Add(item);
                        ledger.Raise("FLOW_NOT_WRITTEN", item.Reason, item.ElementIds.FirstOrDefault(), "flows.terminalFlows[" + request.IrRef + "]", "RBS_DUCT_FLOW_PARAM", ir, actual.FirstOrDefault()?.actualLps, "L/s");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add("R93: the terminal flow of " + request.IrRef + " could not be read back (" + ex.GetType().Name + ": " + ex.Message + ").");
                    terminals.Add(new { irRef = request.IrRef, step = request.Step, verdict = "unread", message = ex.Message });
                }
            }
            foreach (var label in plan.RunFlowLabels ?? new List<MepIrRunFlowLabel>())
            {
                try
                {
                    var printed = ToLps(label.Value, label.Unit);
                    // Run labels are matched by ref alone, with step 0, against segments and
                    // ducts.
                    var built = FixListRules.ElementsOf(refMap, label.IrRef, 0, "segment", "duct");
                    var actual = built.Select(id => new { elementId = id, computedLps = LpsOf(id) }).ToList();
                    var verdicts = printed == null ? new List<string>() : actual.Select(a => FixListRules.RunFlowVerdict(printed.Value, a.computedLps)).ToList();
                    // No printed value or no mapped duct gives unmapped. Otherwise any
                    // not_computed wins over any flow_mismatch, and verified remains when neither
                    // occurs.
                    var verdict = printed == null || built.Count == 0 ? "unmapped" : verdicts.Contains("not_computed") ? "not_computed" : verdicts.Contains("flow_mismatch") ? "flow_mismatch" : "verified";
                    checks.Add(new { irRef = label.IrRef, printedLps = printed, sourceRef = label.SourceRef, computed = actual, verdict, actualsAre = "REVIT_COMPUTED", writeDisclosure = true });
                    // Only the ducts whose own verdict is not_computed are named in the item; a
                    // duct with a mismatch alone is not.
                    var item = FixListRules.FlowFix(verdict, actual.Where(a => FixListRules.RunFlowVerdict(printed.GetValueOrDefault(), a.computedLps) == "not_computed").Select(a => a.elementId), label.IrRef,
                        "R93: Revit computes no flow (0) on the run's duct(s), so the printed " + (printed == null ? "flow" : printed.Value.Invariant() + " L/s") + " (Gardetec_FlowLabel, source "
                        + label.SourceRef + ") is not carried: usually a terminal not joined.");
                    if (item != null)
                    {
                        fixes.Add(item);
                        ledger.Raise("FLOW_NOT_COMPUTED", item.Reason, item.ElementIds.FirstOrDefault(), "flows.runFlowLabels[" + label.IrRef + "]", "RBS_DUCT_FLOW_PARAM", printed, null, "L/s");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add("R93: the computed flow of run " + label.IrRef + " could not be read (" + ex.GetType().Name + ": " + ex.Message + ").");
                    checks.Add(new { irRef = label.IrRef, verdict = "unread", message = ex.Message });
                }
            }
            return new { terminalFlows = terminals, runFlowLabels = checks };
        }

        /// <summary>The .rfa files under the application's library paths, read once per run.</summary>
        private List<string> LibraryFiles(List<string> warnings)
        {
            // The list is built once per run; Execute resets the cache to null at its start.
            if (_libraryFiles != null) return _libraryFiles;
            var files = new List<string>();
            var paths = _uiApp.Application.GetLibraryPaths() ?? new Dictionary<string, string>();
            // The count includes paths that turn out not to exist, so messages report every
            // configured path.
            _libraryPathCount = paths.Count;
            foreach (var kv in paths)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(kv.Value) || !System.IO.Directory.Exists(kv.Value))
                    {
                        warnings.Add("R104: library path '" + kv.Key + "' (" + kv.Value + ") does not exist; it is not searched.");
                        continue;
                    }
                    // The whole tree under each path is searched for .rfa files.
                    files.AddRange(System.IO.Directory.EnumerateFiles(kv.Value, "*.rfa", System.IO.SearchOption.AllDirectories));
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    warnings.Add("R104: library path '" + kv.Key + "' (" + kv.Value + ") could not be read (" + ex.Message + "); it is not searched.");
                }
            }
            _libraryFiles = files;
            return files;
        }

        /// <summary>True when the project has a family named <paramref name="family"/> (case-insensitive).</summary>
        private static bool FamilyLoaded(Document doc, string family)
        {
            // The name match ignores case, so a loaded family differing only in case counts as
            // present.
            return new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Any(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// What the run needs from the library (<see cref="FamilyLibraryRules"/>):
        /// which missing families resolve uniquely, and which steps therefore cannot
        /// be judged by a dry run yet.
        /// </summary>
        private FamilyPlan PlanFamilies(Document doc, List<MepIrStepInfo> steps, FidelityLedger ledger)
        {
            var plan = new FamilyPlan();
            var warnings = new List<string>();
            // Missing entries are grouped by family name with exact case, so one resolution covers
            // every step needing that family.
            foreach (var miss in MissingFamilies(doc, steps).GroupBy(n => n.Family, StringComparer.Ordinal))
            {
                var resolution = FamilyLibraryRules.Resolve(miss.Key, LibraryFiles(warnings));
                // Only a unique library match is planned for loading; any other status raises a
                // ledger row for each step that needed the family.
                if (resolution.Status == "unique")
                {
                    plan.ToLoad.Add(new FamilyLoadEntry { Family = miss.Key, Path = resolution.Path, IrRefs = miss.SelectMany(n => n.IrRefs).Distinct(StringComparer.Ordinal).ToList() });
                    foreach (var n in miss)
                        plan.SkipSteps[n.Step] = "needs family '" + miss.Key + "', which the run loads from the library first (" + resolution.Path + "); a dry run loads nothing, so the step's own dry run cannot resolve its type";
                }
                else
                {
                    foreach (var n in miss)
                        ledger.Raise(FamilyLibraryRules.CodeOf(resolution), FamilyLibraryRules.Problem(resolution, _libraryPathCount) + " Type '" + n.Type + "' of step " + n.Step + " is not built.", null, "steps[" + n.Step + "]", "familyTypeName", miss.Key + ": " + n.Type);
                }
            }
            // Library path warnings gathered during resolution are kept for the dry-run envelope.
            _planWarnings.AddRange(warnings);
            return plan;
        }

        /// <summary>The families the steps place that the project does not have.</summary>
        private static List<NeededFamily> MissingFamilies(Document doc, IEnumerable<MepIrStepInfo> steps)
        {
            var missing = new List<NeededFamily>();
            // Caches whether each family is loaded, so the project is scanned once per family
            // name.
            var loaded = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var step in steps)
            foreach (var one in FamilyLibraryRules.NeededBy(step.Step, step.Tool, step.Params, AtomicRunRules.StepItems(step), step.IrRefs))
            {
                if (!loaded.TryGetValue(one.Family, out var has)) loaded[one.Family] = has = FamilyLoaded(doc, one.Family);
                if (!has) missing.Add(one);
            }
            return missing;
        }

        /// <summary>
        /// R104: loads every needed family the project has not got from the library,
        /// each in its own transaction. A family that cannot be loaded raises a ledger
        /// row per step it was needed for; the step then fails as it would without it.
        /// </summary>
        private List<FamilyLoadEntry> LoadFamilies(Document doc, List<MepIrStepInfo> steps, FidelityLedger ledger, List<string> warnings)
        {
            var loaded = new List<FamilyLoadEntry>();
            // Runs inside the group's TransactionGroup, before any step, so the steps find the
            // families already loaded.
            foreach (var miss in MissingFamilies(doc, steps).GroupBy(n => n.Family, StringComparer.Ordinal))
            {
                var resolution = FamilyLibraryRules.Resolve(miss.Key, LibraryFiles(warnings));
                if (resolution.Status != "unique")
                {
                    foreach (var n in miss)
                        ledger.Raise(FamilyLibraryRules.CodeOf(resolution), FamilyLibraryRules.Problem(resolution, _libraryPathCount) + " Type '" + n.Type + "' of step " + n.Step + " is not built.", null, "steps[" + n.Step + "]", "familyTypeName", miss.Key + ": " + n.Type);
                    continue;
                }
                using (var txn = new Transaction(doc, "MCP:build_from_mep_ir:load_family"))
                {
                    txn.Start();
                    try
                    {
                        Family family = null;
                        var ok = doc.LoadFamily(resolution.Path, out family);
                        // Every type the steps name must be in the loaded family.
                        var candidateTypes = family == null ? new List<string>()
                            : family.GetFamilySymbolIds().Select(id => doc.GetElement(id)?.Name).Where(x => x != null).ToList();
                        var typesMissing = FamilyLibraryRules.TypesMissing(candidateTypes, miss);
                        // The load is kept only when it succeeded and every type the steps name
                        // exists in the family; otherwise it is rolled back whole.
                        if (!ok || family == null || typesMissing.Count > 0)
                        {
                            txn.RollBack();
                            // A family that did not load is reported for every step that needed
                            // it; a family missing types is reported only for the types it lacks.
                            foreach (var n in family == null ? (IEnumerable<NeededFamily>)miss : typesMissing)
                                ledger.Raise("FAMILY_NOT_FOUND", "R104: family '" + miss.Key + "' from " + resolution.Path + (family == null
                                    ? " did not load (Document.LoadFamily returned " + ok + ")"
                                    : " holds no type named exactly '" + n.Type + "' (it holds: " + string.Join(", ", candidateTypes.Take(20)) + "); no other type is used")
                                    + ", so nothing of it is loaded. Type '" + n.Type + "' of step " + n.Step + " is not built.", null, "steps[" + n.Step + "]", "familyTypeName", miss.Key + ": " + n.Type);
                            continue;
                        }
                        // A load that does not commit is reported once, on the first step that
                        // needed the family.
                        var committed = txn.Commit() == TransactionStatus.Committed;
                        if (!committed)
                        {
                            ledger.Raise("FAMILY_NOT_FOUND", "R104: loading family '" + miss.Key + "' from " + resolution.Path + " did not commit; nothing of it is loaded.", null, "steps[" + miss.First().Step + "]", "familyTypeName", miss.Key);
                            continue;
                        }
                        // The family and all its symbols join the run's own ids, so RevitCreated
                        // does not list them as unattributed additions.
                        _loadedFamilyIds.Add(family.Id.GetValue().ToString(CultureInfo.InvariantCulture));
                        foreach (var id in family.GetFamilySymbolIds()) _loadedFamilyIds.Add(id.GetValue().ToString(CultureInfo.InvariantCulture));
                        loaded.Add(new FamilyLoadEntry { Family = miss.Key, Path = resolution.Path, IrRefs = miss.SelectMany(n => n.IrRefs).Distinct(StringComparer.Ordinal).ToList() });
                        string format = null;
                        // The file format is read only for the warning text; a read failure is
                        // quoted instead of thrown.
                        try { format = BasicFileInfo.Extract(resolution.Path)?.Format; }
                        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { format = "unread (" + ex.Message + ")"; }
                        warnings.Add("R104: family '" + miss.Key + "' was not in the project and was loaded from " + resolution.Path
                            + " (file format " + (format ?? "unread") + ", the one library file of that exact name) for type(s) "
                            + string.Join(", ", miss.Select(n => "'" + n.Type + "'").Distinct()) + ".");
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is ArgumentException || ex is InvalidOperationException)
                    {
                        // Only these exception kinds are caught; any other propagates to RunGroup,
                        // which rolls the group back.
                        if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                        ledger.Raise("FAMILY_NOT_FOUND", "R104: loading family '" + miss.Key + "' from " + resolution.Path + " threw (" + ex.Message + "); nothing of it is loaded.", null, "steps[" + miss.First().Step + "]", "familyTypeName", miss.Key);
                    }
                }
            }
            return loaded;
        }

        private static object Report(MepIrStepInfo step, JToken reply, StepOutcome outcome = null, bool rolledBack = false)
        {
            // A rolled-back reply is cloned with an emptied elementIds array, so the original
            // reply and its ids stay intact.
            var r = reply as JObject;
            if (rolledBack && r != null)
            {
                r = (JObject)r.DeepClone();
                if (r["elementIds"] is JArray) r["elementIds"] = new JArray();
                reply = r;
            }
            return new
            {
                step = step.Step,
                tool = step.Tool,
                commandName = "MCP:" + step.Tool,
                irRefs = step.IrRefs ?? new List<string>(),
                committed = !rolledBack && (outcome != null ? outcome.Committed : (bool?)r?["committed"] ?? false),
                ok = !rolledBack && (outcome != null ? outcome.Ok : (bool?)r?["ok"] ?? false),
                replyCommitted = outcome != null ? outcome.Committed : (bool?)r?["committed"] ?? false,
                rolledBack,
                error = outcome?.Error ?? (r?["error"]?.Type == JTokenType.String ? r["error"].Value<string>() : null),
                reply
            };
        }

        // ------------------------------------------------------------------
        // R119: an excluded accessory's host ducts are joined straight through
        // ------------------------------------------------------------------

        /// <summary>The host duct ids an accessory step names, where they are element ids.</summary>
        private static List<string> AccessoryHostIds(JObject p)
        {
            // Only values that parse as longs are kept, so a placeholder never reaches the host id
            // list.
            return new[] { (string)p?["hostDuctId"], (string)p?["otherDuctId"] }.Where(x =>
            {
                long n;
                return x != null && long.TryParse(x, out n);
            }).ToList();
        }

        /// <summary>The message of the first fix flag in a reply, or null.</summary>
        private static string FirstFixMessage(JToken reply)
        {
            var flags = (reply as JObject)?["flags"] as JArray;
            if (flags == null) return null;
            // Only flags with severity "fix" are considered; the first such flag's message is
            // returned.
            return flags.OfType<JObject>().Where(f => (string)f["severity"] == "fix")
                .Select(f => (string)f["message"]).FirstOrDefault();
        }

        /// <summary>
        /// R119: the accessory was excluded, so the two host ducts it was to sit
        /// between are joined back together at the node, once. A made join is
        /// reported as a through join; a join that cannot be made is a JOIN_NOT_MADE
        /// flag and fix item. An accessory on an open end has no join to make.
        /// </summary>
        private void JoinThroughExcludedAccessory(Document doc, MepIrStepInfo s, JObject p, FidelityLedger ledger,
            List<string> warnings, List<FixItem> fixes, List<JObject> throughJoins, string systemRef)
        {
            var tag = "step " + s.Step + " (insert_mep_accessory)";
            // Null params mean the step failed before its references resolved, so there is no duct
            // to join.
            if (p == null) { warnings.Add("R119: " + tag + " was excluded before its references resolved; its host run is as the network step left it."); return; }
            // Only an accessory placed at a connector split its host; for any other placement the
            // host still runs through.
            if (AccessoryRules.Placement((string)p["placement"]) != "at_connector") { warnings.Add("R119: " + tag + " was excluded before its host was split, so the host duct runs straight through where the accessory was."); return; }
            var h0Id = (string)p["hostDuctId"];
            var h1Id = (string)p["otherDuctId"];
            // Without a second duct the accessory sat on an open end, and there is nothing to
            // join.
            if (string.IsNullOrWhiteSpace(h1Id)) { warnings.Add("R119: " + tag + " was excluded; it sat on the open end of duct " + h0Id + " with no other duct, so there is no join to make."); return; }
            string failure = null;
            var applied = false;
            Duct h0 = null, h1 = null;
            long n0, n1;
            if (long.TryParse(h0Id, out n0)) h0 = doc.GetElement(ElementIdCompat.New(n0)) as Duct;
            if (long.TryParse(h1Id, out n1)) h1 = doc.GetElement(ElementIdCompat.New(n1)) as Duct;
            var node = p["atXyMm"] as JArray;
            Connector endA = null, endB = null;
            // Checks run in order: both ducts exist, a two-value node is given, then both ducts
            // have an open end near it; the first failed check sets the reason.
            if (h0 == null || h1 == null) failure = "duct " + (h0 == null ? h0Id : h1Id) + " is not in the model";
            else if (node == null || node.Count != 2) failure = "the payload gives no node (atXyMm)";
            else
            {
                // The node is given in millimetres and converted to feet, the units of connector
                // origins.
                var x = ParameterUnitHelper.MillimetersToFeet(node[0].Value<double>());
                var y = ParameterUnitHelper.MillimetersToFeet(node[1].Value<double>());
                endA = OpenEndNear(h0, x, y);
                endB = OpenEndNear(h1, x, y);
                if (endA == null || endB == null) failure = "duct " + (endA == null ? h0Id : h1Id) + " has no open end at the node";
                else
                {
                    // The gap between the two open ends, in millimetres, for ThroughJoinProblem.
                    var gap = ParameterUnitHelper.FeetToMillimeters(endA.Origin.DistanceTo(endB.Origin));
                    double angle = double.NaN;
                    var ba = endA.CoordinateSystem?.BasisZ;
                    var bb = endB.CoordinateSystem?.BasisZ;
                    // Ends that face each other have opposite BasisZ directions, so an angle of
                    // 180 degrees gives 0 here; a straight join gives 0 and a bend gives its
                    // deviation. NaN when either direction is missing.
                    if (ba != null && bb != null) angle = 180d - UnitUtils.ConvertFromInternalUnits(ba.AngleTo(bb), UnitTypeId.Degrees);
                    string sizes;
                    var sameSize = SameEnds(endA, endB, out sizes);
                    // ThroughJoinProblem returns null when the gap, angle and sizes allow a join;
                    // any reason it returns is reported without trying.
                    failure = FixListRules.ThroughJoinProblem(gap, angle, sameSize, sizes);
                    if (failure == null)
                    {
                        using (var txn = new Transaction(doc, AccessoryThroughTransactionName))
                        {
                            try
                            {
                                txn.Start();
                                var collector = FidelityFailureCollector.Install(txn);
                                endA.ConnectTo(endB);
                                // The document is regenerated before IsConnected is read, so the
                                // check reflects the new join.
                                doc.Regenerate();
                                // An unconnected result rolls back before commit, so nothing of
                                // the attempt stays in the model.
                                if (!endA.IsConnected) { txn.RollBack(); failure = "Connector.ConnectTo left the ends unconnected"; }
                                else if (txn.Commit() != TransactionStatus.Committed) failure = "Revit did not keep the join (" + string.Join("; ", (collector?.All ?? new List<CapturedFailure>()).Select(f => f.Description).Take(2)) + ")";
                                else
                                {
                                    applied = true;
                                }
                            }
                            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is InvalidOperationException || ex is ArgumentException)
                            {
                                if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                                failure = "Connector.ConnectTo threw (" + ex.Message + ")";
                            }
                        }
                    }
                }
            }
            if (applied)
            {
                throughJoins.Add(FixListRules.ThroughJoinDerived(h0Id, h1Id, s.Step));
                warnings.Add("R119: " + tag + " was excluded; ducts " + h0Id + " and " + h1Id + " are joined straight through where it was (Connector.ConnectTo, R98 step 3, fallback:connect-to).");
            }
            else
            {
                var reason = "R119: " + tag + " was excluded and ducts " + h0Id + " and " + h1Id + " are left open where it was: " + failure + ".";
                // A join not made raises JOIN_NOT_MADE with its fix item, keeping the flag and the
                // item paired.
                ledger.Raise("JOIN_NOT_MADE", reason, h0Id, "steps[" + s.Step + "].accessory.through", "connector.isConnected", true, false);
                fixes.Add(FixListRules.ThroughJoinNotMade(s.IrRefs, new[] { h0Id, h1Id }, reason, systemRef, s.Step));
            }
        }

        /// <summary>Whether two connectors are the same profile and size (the rule Connector.ConnectTo enforces), with both sizes read back in millimetres for the reason.</summary>
        private static bool SameEnds(Connector a, Connector b, out string sizes)
        {
            try
            {
                // Both sizes are read first, so the reason text exists even when the sizes differ.
                sizes = ProfileText(a) + " and " + ProfileText(b);
                return BuildDuctNetworkEventHandler.SameProfileAndSize(a, b);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { sizes = "the size could not be read: " + ex.Message; return false; }
            catch (InvalidOperationException ex) { sizes = "the size could not be read: " + ex.Message; return false; }
        }

        private static string ProfileText(Connector c)
        {
            // Sizes are shown in millimetres, rounded to three decimals.
            string mm(double feet) => Math.Round(ParameterUnitHelper.FeetToMillimeters(feet), 3).Invariant();
            if (c.Shape == ConnectorProfileType.Round)
                return "round " + mm(c.Radius * 2) + " mm";
            return c.Shape.ToString().ToLowerInvariant() + " " + mm(c.Width) + " x " + mm(c.Height) + " mm";
        }

        /// <summary> The unconnected end connector of the duct nearest the node in plan, or null. </summary>
        private static Connector OpenEndNear(Duct d, double x, double y)
        {
            try
            {
                var set = d.ConnectorManager?.Connectors;
                if (set == null) return null;
                // Only end connectors that are not connected qualify; the nearest is chosen by
                // plan distance, ignoring Z.
                return set.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End && !c.IsConnected)
                    .OrderBy(c => Math.Sqrt(Math.Pow(c.Origin.X - x, 2) + Math.Pow(c.Origin.Y - y, 2))).FirstOrDefault();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        // ------------------------------------------------------------------
        // R116: the fix flags and the fix list stand and fall together
        // ------------------------------------------------------------------

        /// <summary>
        /// R116's invariant, warned on a mismatch: an item without its flag, or a
        /// flag without its item.
        /// </summary>
        private static void WarnParity(FidelityLedger ledger, List<FixItem> items, List<string> warnings)
        {
            // Compares the ledger's flags with the deduplicated items; a mismatch only adds a
            // warning and never changes the result.
            var problems = FixListRules.ParityProblems(ledger.Flags, items);
            if (problems.Count > 0)
                warnings.Add("R116: the fix flags and the fix list differ (" + string.Join("; ", problems) + "): an item without its flag, or a flag without its item.");
        }

        /// <summary> Copies one runner reply's flags and fidelity rows into the run's ledger, the flags' refs prefixed with the step. A reply without a flags array adds nothing. </summary>
        private static void AbsorbFlags(FidelityLedger ledger, int step, JToken reply)
        {
            var r = reply as JObject;
            if (r == null) return;
            var rows = r["flags"] as JArray;
            if (rows == null) return;
            foreach (var item in rows)
            {
                var f = item.ToObject<FidelityFlag>();
                if (f == null) continue;
                // Each flag's ref is prefixed with its step: a ref "x" from step 3 becomes
                // "steps[3].x", and an empty ref becomes "steps[3]".
                f.Ref = "steps[" + step + "]" + (string.IsNullOrEmpty(f.Ref) ? "" : "." + f.Ref);
                ledger.Flags.Add(f);
            }

            var fid = r["fidelity"] as JArray;
            if (fid != null)
                foreach (var item in fid)
                {
                    var f = item.ToObject<FidelityRow>();
                    // Fidelity rows are copied as they are, without a step prefix.
                    if (f != null) ledger.Rows.Add(f);
                }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false when the timeout passes first. The default is 10000 ms, and the run
            // continues after a false return.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Build From MEP-IR";
        }

    }
}
