/*
 * Copies instance parameter values from one source element onto a list of target elements, and
 * records every refusal and skip in a fidelity ledger. Execute checks the ids, resolves the
 * targets and applies a category gate. CollectSourceParams then picks the source parameters, and
 * PlanTarget matches each of them against every target before any transaction opens. A dry run
 * returns that plan. Otherwise the planned copies are written and verified in one transaction,
 * committed or rolled back according to the ledger, and Settle turns the counts into the result
 * envelope. A caller stores the request with SetParameters, raises the event, and blocks on
 * WaitForCompletion, which Execute always releases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Match element properties - "select similar" made real.
    /// ===========================================================
    /// <para>
    /// Copies the chosen (or all writable) instance parameter VALUES from one element onto many
    /// others.  The family-specific control parameters (clip corner, flip hand/facing, arc angle,
    /// panel subdivision - whatever that family type exposes) live on the instance, so every newly
    /// placed one comes up at its defaults.  Copying them from a configured neighbour of the same
    /// type is the fast, unsurprising way to dress it.
    /// </para>
    /// <para>
    /// Writes with <c>Parameter.Set()</c> by reading the source through the same type as the
    /// target, so a Length stays a Length, a string stays a string and an ElementId stays the id
    /// it named (<see cref="ParameterUnitHelper.CopyValue"/>).  Identity, provenance and position
    /// parameters are NOT copied by the default sweep: a blind "copy everything" either duplicates
    /// an identity or collapses every target onto one spot
    /// (<see cref="ParameterWritePolicy.SweepExclusionOf"/>); such a parameter can still be copied
    /// deliberately by naming it.
    /// </para>
    /// <para>
    /// A target in a different category from the source is REFUSED (the sweep could only write a
    /// handful of identifier parameters and the result is wrong rather than useful) unless
    /// allowCrossCategory is set.
    /// </para>
    /// <para>
    /// One transaction over every target.  The ledger's strictness follows the request's Strict flag.
    /// </para>
    /// </summary>
    public class MatchPropertiesEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Captured at the start of each Execute call; the _uiDoc and _doc shortcuts read through
        /// it, so they can only be used once Execute has begun.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion clear it, Execute sets it in its
        /// finally block and WaitForCompletion blocks on it, so each request must be stored and
        /// completed before the next is issued.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// The request for the next Execute. If it is null, Execute falls back to an empty request,
        /// which then fails the sourceId check.
        /// </summary>
        public MatchPropertiesRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Holds the envelope of the last Execute, whether it is a success, a dry-run plan or a
        /// failure; it should be read after WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Used as the transaction name and also passed to FidelityEnvelope.TxnLabel for every
        /// result, including the failure and not-attempted paths.
        /// </summary>
        private const string TxnName = "MCP:match_element_properties";

        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>
        /// Storing the request also rearms the completion event, so a following WaitForCompletion
        /// waits for this request's Execute instead of returning on the previous signal.
        /// </summary>
        public void SetParameters(MatchPropertiesRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Every outcome ends with Result set to an envelope and the wait handle signalled,
        /// including validation errors thrown as ArgumentException; no exception leaves this
        /// method.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Created strict, then switched to the request's Strict flag as soon as the request is
            // read. It collects every flag raised during validation, planning, writing and
            // verification.
            var ledger = new FidelityLedger(true);
            // Stays null until a transaction opens, so when an error happens earlier the failure
            // path passes null to AbsorbCaptured.
            FidelityFailureCollector collector = null;
            bool txnStarted = false;
            bool committed = false;
            var sourceParams = new List<Parameter>();
            var targetsWritten = new List<string>();
            var parametersWritten = new List<string>();
            var perTargetFailures = new List<string>();
            // writes is filled only after a commit. skips counts planning rejections, copies
            // CopyValue declines, and writes whose ledger row failed.
            int writes = 0, skips = 0;

            try
            {
                var info = RequestData ?? new MatchPropertiesRequestInfo();
                ledger.Strict = info.Strict;

                if (string.IsNullOrWhiteSpace(info.SourceId))
                    throw new ArgumentException("sourceId is required.");
                // The id is trimmed and parsed as a long, so " 123 " is accepted and "12a" is
                // refused with an error.
                if (!long.TryParse(info.SourceId.Trim(), out long srcNum))
                    throw new ArgumentException($"sourceId '{info.SourceId}' is not a number.");
                Element source = _doc.GetElement(ElementIdCompat.New(srcNum));
                if (source == null)
                    throw new ArgumentException($"No element with id {srcNum} (source).");

                if (info.TargetIds == null || info.TargetIds.Count == 0)
                    throw new ArgumentException("targetIds is required and non-empty.");

                // --- resolve the targets -----------------------------------------------
                var targets = new List<Element>();
                var missing = new List<string>();
                int sameAsSource = 0;
                // Blank entries are dropped without a flag. Non-numeric and unresolved ids are
                // flagged and listed in a warning, but they do not stop the copy as long as at
                // least one target resolves.
                for (int i = 0; i < info.TargetIds.Count; i++)
                {
                    string raw = info.TargetIds[i];
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    if (!long.TryParse(raw.Trim(), out long n))
                    {
                        missing.Add($"{raw} (not a number)");
                        ledger.Raise("PARAM_MISSING", $"targetIds[{i}] '{raw}' is not a number, so nothing was copied onto it.", raw.Trim(), $"targetIds[{i}]");
                        continue;
                    }
                    // A target equal to the source is only counted. For example, targetIds
                    // ["7","7","9"] with source 7 gives sameAsSource 2 and one resolved target.
                    if (n == srcNum) { sameAsSource++; continue; }
                    Element el = null;
                    // A lookup that throws is treated the same as an id with no element, so it
                    // ends up in missing with a PARAM_MISSING flag.
                    try { el = _doc.GetElement(ElementIdCompat.New(n)); } catch { }
                    if (el == null)
                    {
                        missing.Add($"{raw.Trim()}");
                        ledger.Raise("PARAM_MISSING", $"Target element {raw.Trim()} does not exist, so nothing was copied onto it.", raw.Trim(), $"targetIds[{i}]");
                        continue;
                    }
                    targets.Add(el);
                }

                if (sameAsSource > 0)
                    warnings.Add($"The source appeared in targetIds {sameAsSource} time(s) and was skipped - copying onto itself is a no-op.");
                if (missing.Count > 0)
                    warnings.Add($"{missing.Count} target id(s) did not resolve and nothing was copied onto them: {string.Join(", ", missing)}.");
                if (targets.Count == 0)
                    throw new ArgumentException("No target id resolved - nothing to write to.");

                // --- category gate ------------------------------------------------------
                long srcCat = source.Category != null ? source.Category.Id.GetValue() : -1L;
                var cross = targets.Where(t => (t.Category != null ? t.Category.Id.GetValue() : -2L) != srcCat).ToList();
                // The gate refuses the whole request, not just the mismatched targets, unless
                // allowCrossCategory is set.
                if (cross.Count > 0 && !info.AllowCrossCategory)
                    throw new ArgumentException(
                        $"{cross.Count} target(s) are a different category from the source ({CategoryNameOf(source)}). " +
                        "Cross-category copying mostly writes nothing and the rest is usually wrong - pass " +
                        "allowCrossCategory:true to do it anyway.");
                if (cross.Count > 0)
                    warnings.Add($"{cross.Count} cross-category target(s) accepted (allowCrossCategory) - parameters that do not exist on them are flagged per target.");

                // --- the values to copy, planned up front, off the open transaction ------
                // Naming parameters is a request; naming none is the sweep.  After a named copy a
                // parameter missing on a target is reported by name, after a sweep it is
                // aggregated per target.
                bool explicitList = info.ParameterNames != null && info.ParameterNames.Count > 0;
                // Filled only on the named path, with names that are absent, valueless or hit a
                // lookup problem on the source; each is raised as a PARAM_MISSING flag against the
                // source id.
                var notOnSource = new List<string>();
                sourceParams = CollectSourceParams(source, info, warnings, explicitList, notOnSource);
                foreach (string miss in notOnSource)
                    ledger.Raise("PARAM_MISSING", $"Parameter '{miss}' is absent or empty on the source (element {srcNum}), so it cannot be copied.", srcNum.ToString(), null, miss);
                // An empty selection stops the request before planning, and the message depends on
                // whether names were given.
                if (sourceParams.Count == 0)
                    throw new ArgumentException(explicitList
                        ? "None of the named parameters exist on the source with a value."
                        : "The source has no writable, valued instance parameters to copy.");

                // PLAN every target BEFORE the transaction opens: the parameter lookup and the
                // spec comparison are done here, and every reason a target gains nothing is
                // raised here by name.
                var planned = new List<PlannedCopy>();
                // Comparing planned.Count before and after each PlanTarget call shows whether this
                // target gained any copy. A target that gained none is recorded as a per-target
                // failure before anything is written.
                foreach (Element t in targets)
                {
                    int before = planned.Count;
                    PlanTarget(t, sourceParams, explicitList, ledger, planned, ref skips);
                    if (planned.Count == before)
                        perTargetFailures.Add(t.Id.GetValue().ToString());
                }

                // The dry run stops after planning and opens no transaction, so wouldCopy and
                // wouldSkip are plan counts; copies that CopyValue or verification would later
                // reject are not reflected in them.
                if (info.DryRun)
                {
                    sw.Stop();
                    var plan = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds,
                    };
                    plan.AddWarnings(warnings);
                    plan.Extras["plan"] = new Dictionary<string, object>
                    {
                        ["sourceId"] = srcNum,
                        ["targetCount"] = targets.Count,
                        ["parameters"] = sourceParams.Select(p => p.Definition.Name).ToList(),
                        // From the PLAN, not from an actual write.
                        ["wouldCopy"] = planned.Count,
                        ["wouldSkip"] = skips,
                        ["targetsReceivingNothing"] = perTargetFailures,
                    };
                    Result = plan.Complete();
                    return;
                }

                // Nothing at all left to write once the refusals were taken: do not open a
                // transaction that can only ever be empty.
                if (ledger.HasRefusal || planned.Count == 0)
                {
                    // A refusal in the ledger also skips the write, even when copies were planned.
                    // The extra flag is raised only when nothing was planned and no refusal
                    // already explains why.
                    if (planned.Count == 0 && !ledger.HasRefusal)
                        ledger.Raise("PARAM_MISSING",
                            "Not one parameter value could be written to any target. Nothing was committed - " +
                            "the parameter sets simply do not line up (different categories or families?).");
                    sw.Stop();
                    // Settle is called with committed and txnStarted both false, so the envelope
                    // lists no written element ids and its Txn label marks the transaction as not
                    // started.
                    Result = Settle(ledger, false, false, collector, warnings, sw.ElapsedMilliseconds,
                        targetsWritten, WriteResults.NamesWritten(sourceParams.Select(p => p.Definition.Name), parametersWritten),
                        writes, skips, perTargetFailures);
                    return;
                }

                // --- apply in ONE transaction ------------------------------------------
                using (var txn = new Transaction(_doc, TxnName))
                {
                    // The collector is installed on the started transaction, and its captured
                    // entries are absorbed into the envelope, with the limit 60, on both the
                    // normal and the exception path.
                    txn.Start();
                    // Set right after Start, so that if anything inside throws, the failure
                    // envelope's Txn label still records that a transaction was opened.
                    txnStarted = true;
                    collector = FidelityFailureCollector.Install(txn);
                    try
                    {
                        // Collects the copies CopyValue reports as done; VerifyCopies rechecks
                        // them and the commit branch counts them.
                        var wrote = new List<ParameterUnitHelper.PendingCopy>();
                        foreach (PlannedCopy pc in planned)
                        {
                            // The bracket holds the element id, not the list index, matching the
                            // detail strings PlanTarget raises for the same target and parameter.
                            string detail = $"targetIds[{pc.Target.Id.GetValue()}].{pc.Source.Definition.Name}";
                            // Each false return from CopyValue adds one skip on top of the skips
                            // counted during planning.
                            if (!ParameterUnitHelper.CopyValue(ledger, pc.Target, pc.Source, pc.TargetParam, detail, wrote))
                                skips++;
                        }

                        // Verification runs before the commit decision, while the values are still
                        // inside the open transaction, so failed rows can influence
                        // CommitOrRollBack.
                        ParameterUnitHelper.VerifyCopies(_doc, wrote, ledger);

                        // Count and report only what survives the commit: a copy with a failed
                        // ledger row is not counted as written.
                        if (wrote.Count == 0)
                        {
                            // With nothing written the transaction is rolled back, committed stays
                            // false and writes stays 0.
                            txn.RollBack();
                        }
                        else
                        {
                            // StrictParameterWrite decides from the ledger whether the transaction
                            // commits; committed is false when it rolled back instead.
                            committed = StrictParameterWrite.CommitOrRollBack(txn, ledger);

                            if (committed)
                            {
                                // Failed ledger rows are matched to copies by (element id,
                                // parameter name). A copy with any failed row is left out of
                                // writes and added to skips; for example, 10 copies with 2 failing
                                // pairs give writes 8 and two more skips.
                                var badRows = new HashSet<(string id, string field)>(
                                    ledger.Rows.Where(r => !r.Ok).Select(r => (r.ElementId, r.Field)));
                                var counted = wrote.Where(q => !badRows.Contains((q.TargetId, q.Name))).ToList();
                                writes = counted.Count;
                                skips += wrote.Count - counted.Count;
                                targetsWritten.AddRange(counted.Select(q => q.TargetId).Distinct());
                                parametersWritten.AddRange(counted.Select(q => q.Name).Distinct());

                                // Targets that received no values must read as failures in the
                                // envelope, not as entries of a success list.
                                foreach (Element t in targets)
                                {
                                    // Any target missing from targetsWritten is added to
                                    // perTargetFailures once. A target whose every copy failed
                                    // verification is therefore listed alongside those that were
                                    // never planned.
                                    string id = t.Id.GetValue().ToString();
                                    if (!targetsWritten.Contains(id) && !perTargetFailures.Contains(id))
                                        perTargetFailures.Add(id);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Rolls back only if the transaction is still open, then rethrows so the
                        // outer catch builds the failure envelope; the using block disposes the
                        // transaction either way.
                        if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                // Reached after a commit, a rollback by CommitOrRollBack, or a rollback with
                // nothing written. In both rollback cases targetsWritten and parametersWritten
                // stay empty and writes stays 0.
                Result = Settle(ledger, committed, txnStarted, collector, warnings, sw.ElapsedMilliseconds,
                    targetsWritten, WriteResults.NamesWritten(sourceParams.Select(p => p.Definition.Name), parametersWritten),
                    writes, skips, perTargetFailures);
            }
            catch (Exception ex)
            {
                // Every exception ends here, including each ArgumentException from validation. Its
                // message becomes the envelope's Error, and the warnings and ledger rows gathered
                // so far are kept.
                sw.Stop();
                var fail = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TxnName, txnStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                fail.AddWarnings(warnings);
                fail.AbsorbCaptured(collector?.All, 60);
                Result = fail.Complete();
            }
            finally
            {
                // Signalled on every path, including the dry-run and early returns and the
                // exception path, so a waiting caller does not sit until its timeout because of an
                // error.
                _resetEvent.Set();
            }
        }

        /// <summary>Builds the result envelope of a write (or of a write that was not attempted).</summary>
        private FidelityEnvelope Settle(FidelityLedger ledger, bool committed, bool txnStarted, FidelityFailureCollector collector,
                                        List<string> warnings, long ms, List<string> targetsWritten, List<string> parametersWritten,
                                        int writes, int skips, List<string> perTargetFailures)
        {
            // The written element ids are attached only on commit, so a rolled-back write reports
            // an empty id list.
            var envelope = new FidelityEnvelope(ledger)
            {
                Committed = committed,
                Txn = FidelityEnvelope.TxnLabel(TxnName, txnStarted, committed),
                Ms = ms,
            };
            if (committed)
                envelope.ElementIds.AddRange(targetsWritten);
            // These summary warnings are appended to the caller's list before it is handed to the
            // envelope, so they follow the validation and planning warnings.
            if (perTargetFailures.Count > 0)
                warnings.Add($"{perTargetFailures.Count} target(s) received NO values at all (ids {string.Join(", ", perTargetFailures)}) - their parameter sets do not overlap the source's.");
            if (skips > 0)
                warnings.Add($"{skips} individual parameter write(s) were skipped or not copied (absent on the target, read-only, storage-type or spec mismatch, or not written exactly); each is a flag.");
            envelope.AddWarnings(warnings);
            envelope.AbsorbCaptured(collector?.All, 60);
            // parametersCopied and valueWrites go through WriteResults helpers keyed on the
            // envelope's commit state, while skippedWrites and perTargetFailures are reported as
            // they stand.
            envelope.Extras["parametersCopied"] = WriteResults.IfCommitted(envelope, parametersWritten);
            envelope.Extras["valueWrites"] = WriteResults.CountWhenCommitted(envelope, writes, 0);
            envelope.Extras["skippedWrites"] = skips;
            envelope.Extras["perTargetFailures"] = perTargetFailures;
            return envelope.Complete();
        }

        /// <summary>One copy the transaction will make, resolved before it opens.</summary>
        private sealed class PlannedCopy
        {
            /// <summary>
            /// Target and TargetParam are resolved during planning and reused inside the
            /// transaction, so the write loop does no parameter lookups.
            /// </summary>
            public Element Target;
            public Parameter Source;
            public Parameter TargetParam;
        }

        /// <summary>
        /// Resolve one target's half of the copy, off the open transaction.  Every reason a value
        /// can end up NOT on this target is raised here, by name for a named list and aggregated
        /// per target for the sweep.
        /// </summary>
        private static void PlanTarget(Element target, List<Parameter> sourceParams, bool explicitList,
                                       FidelityLedger ledger, List<PlannedCopy> planned, ref int skips)
        {
            // For each source parameter the checks run in a fixed order: lookup problem, absent,
            // read-only, storage type, then spec for Double values. The first check that fails
            // decides the reason and adds exactly one skip.
            string id = target.Id.GetValue().ToString();
            var absent = new List<string>();
            var readOnly = new List<string>();
            var storage = new List<string>();

            foreach (Parameter src in sourceParams)
            {
                string name = src.Definition.Name;
                string detail = $"targetIds[{id}].{name}";

                Parameter dst = null;
                string lookupProblem = null;
                // An exception leaves dst null with no problem text, so the parameter falls
                // through to the absent case.
                try { dst = ParameterUnitHelper.FindOnElement(target, name, out lookupProblem); }
                catch { /* a target that refuses the lookup is simply a target without it */ }

                // A lookup problem is flagged by name for the sweep as well as for a named list,
                // unlike the absent, read-only and storage cases.
                if (lookupProblem != null)
                {
                    skips++;
                    ledger.Raise("PARAM_MISSING", lookupProblem, id, detail, name);
                    continue;
                }
                if (dst == null)
                {
                    skips++;
                    absent.Add(name);
                    // During a sweep only the name is gathered; one aggregated flag per reason is
                    // raised after the loop.
                    if (explicitList)
                        ledger.Raise("PARAM_MISSING", $"Parameter '{name}' is not on target {id}.", id, detail, name);
                    continue;
                }
                if (dst.IsReadOnly)
                {
                    skips++;
                    readOnly.Add(name);
                    if (explicitList)
                        ledger.Raise("PARAM_READ_ONLY", $"Parameter '{name}' is read-only on target {id}.", id, detail, name);
                    continue;
                }
                // Storage types must match exactly. For example, an Integer source and a Double
                // target are refused rather than converted.
                if (dst.StorageType != src.StorageType)
                {
                    skips++;
                    storage.Add(name);
                    if (explicitList)
                        ledger.Raise("PARAM_MISSING",
                            $"Parameter '{name}' on target {id} is a {dst.StorageType} parameter but the source's is " +
                            $"{src.StorageType}; a value cannot be copied between them.", id, detail, name);
                    continue;
                }

                // Same name can mean a different spec.  A raw internal copy between them writes
                // the right number into the wrong unit, so the difference is checked here.
                if (src.StorageType == StorageType.Double &&
                    !ParameterUnitHelper.SameSpec(src, dst, out string srcSpec, out string dstSpec))
                {
                    // Unlike the other checks, a spec mismatch is flagged per parameter even
                    // during a sweep, and the flag carries both spec names.
                    skips++;
                    ledger.Raise("UNIT_INVALID_FOR_SPEC",
                        $"'{name}' has data type {srcSpec} on the source but {dstSpec} on target {id}; a raw internal copy would put the number in the wrong unit, so nothing was copied.",
                        id, detail, name, srcSpec, dstSpec);
                    continue;
                }

                // Only a parameter that passes every check becomes a planned copy.
                planned.Add(new PlannedCopy { Target = target, Source = src, TargetParam = dst });
            }

            // For the sweep, what the whole element lacked is one flag per reason.
            if (!explicitList)
            {
                // Each call does nothing for an empty list, so a target that matches every source
                // parameter gets no aggregate flag.
                AggregateFlag(ledger, "PARAM_MISSING", id, absent,
                    "is not on target {0} (the default sweep copies what the two share)");
                AggregateFlag(ledger, "PARAM_READ_ONLY", id, readOnly, "is read-only on target {0}");
                AggregateFlag(ledger, "PARAM_MISSING", id, storage,
                    "has a different storage type on target {0} than on the source");
            }
        }

        /// <summary>
        /// Raises one flag that names every parameter. For example, absent names A and B on target
        /// 42 give "2 parameter(s) is not on target 42 (the default sweep copies what the two
        /// share): A, B. They were not copied."
        /// </summary>
        private static void AggregateFlag(FidelityLedger ledger, string code, string targetId,
                                          List<string> names, string whatFormat)
        {
            if (names.Count == 0) return;
            ledger.Raise(code, $"{names.Count} parameter(s) {string.Format(whatFormat, targetId)}: {string.Join(", ", names)}. They were not copied.",
                         targetId, $"targetIds[{targetId}]");
        }

        /// <summary>The parameters the copy writes: named ones verbatim, else every safe writable one.</summary>
        private List<Parameter> CollectSourceParams(Element source, MatchPropertiesRequestInfo info, List<string> warnings,
                                                    bool explicitList, List<string> notOnSource)
        {
            // On the named path the result keeps request order. On the sweep path it follows the
            // order in which source.Parameters enumerates.
            var list = new List<Parameter>();

            if (explicitList)
            {
                foreach (string name in info.ParameterNames)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    Parameter p = null;
                    try
                    {
                        // The named list goes through the SAME lookup as the targets do in
                        // PlanTarget(); a lookup problem means the parameter is not copied.
                        p = ParameterUnitHelper.FindOnElement(source, name.Trim(), out string problem);
                        // A lookup problem sends the name to notOnSource and its text to warnings,
                        // so it shows up both as its own warning and in the absent-or-empty
                        // summary below.
                        if (problem != null) { notOnSource.Add(name.Trim()); warnings.Add(problem); continue; }
                    }
                    catch { /* unknown name - handled below */ }

                    // A parameter that exists but holds no value is treated as absent, since there
                    // is nothing to copy. An exception from the lookup also lands here with p
                    // null.
                    if (p == null || !p.HasValue)
                    {
                        notOnSource.Add(name.Trim());
                        continue;
                    }
                    // A named parameter is a request: copy it even if the sweep would have
                    // skipped it, but say so.
                    var ex = ExclusionOf(p);
                    // None and Mark add no warning here; any other exclusion is named in lower
                    // case. The source's read-only state is not checked on this path, but
                    // PlanTarget still refuses a target parameter that is read-only.
                    if (ex != ParameterWritePolicy.SweepExclusion.None &&
                        ex != ParameterWritePolicy.SweepExclusion.Mark)
                        warnings.Add($"'{name.Trim()}' ({ex.ToString().ToLowerInvariant()}) is a parameter that the default sweep never copies; it was copied because it was named.");
                    list.Add(p);
                }
                if (notOnSource.Count > 0)
                    warnings.Add($"{notOnSource.Count} named parameter(s) are absent or empty on the source and cannot be copied: {string.Join(", ", notOnSource)}.");
                return list;
            }

            // The default sweep: every valued, writable parameter of the source, minus Mark and
            // the other sweep exclusions.
            bool skippedMark = false;
            var excluded = new Dictionary<ParameterWritePolicy.SweepExclusion, List<string>>();
            // Walks every parameter of the source. A property that throws skips only that
            // parameter, so one unreadable parameter does not abort the sweep.
            foreach (Parameter p in source.Parameters)
            {
                try
                {
                    // Parameters with no definition, no value, or that are read-only on the source
                    // are dropped without a flag or warning.
                    if (p.Definition == null || !p.HasValue || p.IsReadOnly) continue;
                    var ex = ExclusionOf(p);
                    // Mark gets a flag of its own and a dedicated warning. Other exclusions are
                    // grouped by kind, with each name listed once per kind.
                    if (ex == ParameterWritePolicy.SweepExclusion.Mark) { skippedMark = true; continue; }
                    if (ex != ParameterWritePolicy.SweepExclusion.None)
                    {
                        if (!excluded.TryGetValue(ex, out var names)) excluded[ex] = names = new List<string>();
                        if (!names.Contains(p.Definition.Name)) names.Add(p.Definition.Name);
                        continue;
                    }
                    list.Add(p);
                }
                catch { /* per-parameter property error - skip the parameter, not the whole copy */ }
            }

            if (skippedMark)
                warnings.Add("\"Mark\" was EXCLUDED from the default sweep - copying it makes duplicate identifiers that double-count in schedules. Name it in parameterNames to copy it deliberately, or use renumber_elements to give the targets sequential marks instead.");
            // Lists each excluded kind followed by its names in brackets, with kinds separated by
            // semicolons.
            if (excluded.Count > 0)
                warnings.Add("The default sweep EXCLUDED identity, provenance and position parameters - copying them duplicates an identity or moves the target: "
                    + string.Join("; ", excluded.Select(kv => $"{kv.Key} ({string.Join(", ", kv.Value)})"))
                    + ". Name one in parameterNames to copy it deliberately.");
            return list;
        }

        // --- values -------------------------------------------------------------------------

        /// <summary>
        /// Which sweep exclusion applies to <paramref name="p"/> (<see cref="ParameterWritePolicy.SweepExclusion.None"/>
        /// = copy it), judged by its built-in parameter, its name and, for a shared parameter, its GUID.
        /// </summary>
        private static ParameterWritePolicy.SweepExclusion ExclusionOf(Parameter p)
        {
            // The built-in parameter name is passed only for a built-in definition, and the GUID
            // only for a shared parameter; otherwise both are null and the policy receives only
            // the display name.
            string biName = null;
            if (p.Definition is InternalDefinition id && id.BuiltInParameter != BuiltInParameter.INVALID)
                biName = id.BuiltInParameter.ToString();
            Guid? guid = null;
            if (p.IsShared) guid = p.GUID;
            return ParameterWritePolicy.SweepExclusionOf(biName, p.Definition.Name, guid);
        }

        // --- naming / utilities -------------------------------------------------------------

        private string CategoryNameOf(Element el)
        {
            // An exception while reading the category yields the same text as a missing category,
            // so building the refusal message cannot itself throw.
            try { return el.Category != null ? el.Category.Name : "(no category)"; }
            catch { return "(no category)"; }
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout (10000 ms by default);
        /// Result may then still hold an earlier request's envelope.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
            => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Match Element Properties";
    }
}
