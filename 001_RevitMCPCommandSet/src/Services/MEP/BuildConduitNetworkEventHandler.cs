/*
 * Turns a request of straight conduit segments and fitting nodes into conduits and fittings in the
 * active Revit document, then reads back what was built and journals every mismatch against the
 * request. Execute drives the whole path: validation and type and level resolution, an early exit
 * for a dry run or a refusal, then one transaction inside one transaction group. That transaction
 * creates all conduits, then tries each fitting, then runs read-back checks before it commits; a
 * diameter check follows the commit, and the group is assimilated only when nothing was refused. A
 * shared FidelityLedger collects rows and raised codes across every stage, and a BuildRun carries
 * the ids, warnings and unfitted nodes that end up in the result envelope. SetParameters must be
 * called before the external event runs Execute, and WaitForCompletion blocks until Execute
 * signals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Revit-thread handler for the build_conduit_network command.
    ///
    /// Builds a REAL conduit run (drawn straight) in ONE or MORE conduits, plus its fittings (elbow/
    /// tee/cross/union). Every step is recorded in the FidelityLedger.
    ///
    ///   1. VALIDATE everything up front, resolve level/conduitType.
    ///   2. DRY RUN (dryRun:true): no document change; a plan plus, when strict:false, an
    ///      ASSUMED_TYPE_DEFAULT row for every segment that omitted its diameter.
    ///   3. When any REFUSE is raised, STOP before creating anything.
    ///   4. One transaction group with one transaction: create EVERY conduit of network.segments,
    ///      in order (a conduit-creation failure rolls the whole build back), then insert the
    ///      fittings one at a time (a fitting that cannot be inserted is reported, the run goes on).
    ///   5. READ BACK every still-free conduit endpoint and every inserted fitting's size and
    ///      position before the commit, and the requested diameters after it.
    ///   6. Assimilate the group only when nothing was refused.
    /// </summary>
    public class BuildConduitNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled and is signalled by Execute's finally block whatever the outcome, so
        /// a thread waiting in WaitForCompletion is released even when the build throws.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Clears the signal so a later wait blocks until the next Execute finishes instead of
        /// returning on the previous run's signal.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Request consumed by the next Execute; when it is still null, Execute throws and reports
        /// an error envelope.
        /// </summary>
        public ConduitNetworkCreationInfo NetworkData { get; private set; }
        /// <summary>
        /// The completed envelope of the last run, also serialised to a JSON file in Execute's
        /// finally block.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Captured at the start of Execute; the two properties below read the active document
        /// through it each time they are used, so they only work inside Execute.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        // One transaction group spanning every stage.
        private const string GroupName = "MCP:build_conduit_network";
        /// <summary>
        /// Field name written into ledger rows for diameter checks; DiameterParameter below is the
        /// parameter actually read and written.
        /// </summary>
        private const string DiameterField = "RBS_CONDUIT_DIAMETER_PARAM";
        private const BuiltInParameter DiameterParameter = BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        // Field suffixes for the read-back rows:
        private const string BeforeFittings = " (before fittings)";
        /// <summary>
        /// Appended to the connector and location fields of the fitting read-back rows so they stay
        /// distinct from the conduit rows.
        /// </summary>
        private const string FittingSuffix = " (fitting)";

        /// <summary>
        /// About 0.0003 mm: connectors picked for one fitting that lie further apart than this only
        /// produce a warning, never a refusal.
        /// </summary>
        private const double CoincidenceToleranceFeet = 1e-6;
        /// <summary>
        /// Caps the candidate names listed in error messages for unknown segment ids, conduit types
        /// and levels.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Per-call state shared by the stage and verification methods; a fresh one is created at
        /// the top of every Execute.
        /// </summary>
        private sealed class BuildRun
        {
            public FidelityLedger Ledger;
            /// <summary>
            /// Parameter writes queued during the conduit stage and checked by
            /// StrictParameterWrite.Verify before the transaction commits.
            /// </summary>
            public readonly StrictWriteSet Writes = new StrictWriteSet();
            public readonly List<string> Warnings = new List<string>();
            /// <summary>
            /// Ids of created conduits; they are copied into the envelope's element ids only when
            /// the group was assimilated.
            /// </summary>
            public readonly List<string> ConduitIds = new List<string>();
            public readonly List<string> FittingIds = new List<string>();
            /// <summary>
            /// One record per inserted fitting, which VerifyFittings reads back; a failed fitting
            /// never gets one.
            /// </summary>
            public readonly List<FittingRecord> Fittings = new List<FittingRecord>();
            /// <summary>
            /// Anonymous objects describing fittings that could not be inserted, reported as they
            /// are in the result's unfittedNodes.
            /// </summary>
            public readonly List<object> UnfittedNodes = new List<object>();
        }

        /// <summary>
        /// Links an inserted fitting's element id back to its validated spec and its request path,
        /// for the read-back rows.
        /// </summary>
        private sealed class FittingRecord
        {
            public int Index;
            public string Kind;
            public string Reference;
            public ElementId Id;
            public FittingSpec Spec;
        }

        /// <summary>
        /// Stores the request and resets the completion signal; it must come before the Execute
        /// call it is meant for.
        /// </summary>
        public void SetParameters(ConduitNetworkCreationInfo data)
        {
            NetworkData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            Stopwatch sw = Stopwatch.StartNew();
            // The ledger starts strict and is switched to the request's strict flag once the
            // request is known, so an exception raised before that still reports through a strict
            // ledger.
            FidelityLedger ledger = new FidelityLedger(true);
            BuildRun run = new BuildRun { Ledger = ledger };
            // Stays null until the transaction has started, so the failure envelopes pass null to
            // AbsorbCaptured for any error raised earlier.
            FidelityFailureCollector guard = null;
            // Set only once the group has started; TxnLabel uses it together with committed to
            // describe the transaction in every envelope.
            bool groupRegistered = false;
            bool committed = false;
            // Every path below, including the dry-run and refusal returns, ends in the finally
            // block that saves the result and sets the completion signal.
            try
            {
                ConduitNetworkCreationInfo info = NetworkData ?? throw new ArgumentNullException("NetworkData", "No conduit network data provided");
                ledger.Strict = info.Strict;
                // Segment validation prepares each segment's provenance plan through this writer;
                // the plans are applied later, once each conduit exists.
                ProvenanceWriter provenanceWriter = new ProvenanceWriter(_doc, ledger);

                // Validate everything BEFORE any transaction is opened (nothing to roll back yet).
                List<SegmentSpec> segments = ValidateSegments(info, ledger, provenanceWriter);
                // Fitting validation resolves segment ids against the list just built, so segments
                // must be validated first.
                List<FittingSpec> fittingSpecs = ValidateFittings(info, segments);

                // Resolve the two non-defaulted type references up front so a missing required one
                // fails validation cleanly, with a candidate list attached.
                ElementId conduitTypeId = ResolveByIdOrName<ConduitType>(info.ConduitTypeId, info.ConduitTypeName, "ConduitType");
                // ResolveByIdOrName itself throws on a bad id or an unknown name, so null here
                // means neither an id nor a name was given.
                if (conduitTypeId == null)
                    throw new ArgumentException("build_conduit_network requires conduitTypeId or conduitTypeName - there is no default ConduitType. " + CandidateList<ConduitType>());
                ElementId levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                // Same rule as for the conduit type: a level must be named, and there is no
                // fallback.
                if (levelId == null)
                    throw new ArgumentException("build_conduit_network requires levelId or levelName - there is no default level. " + CandidateList<Level>());
                // Every endpoint and fitting node is converted to project feet relative to the
                // resolved level.
                Level resolvedLevel = _doc.GetElement(levelId) as Level
                    ?? throw new InvalidOperationException("Resolved levelId '" + levelId.GetValue() + "' did not resolve back to a Level.");
                // Converts each declared millimetre endpoint to project feet on the resolved
                // level. Example: zOffsetMm 2400 and zStartMm 100 put the start 2500 mm above the
                // level. Every later stage works on these XYZ values, not on the millimetre
                // fields.
                foreach (SegmentSpec seg in segments)
                {
                    seg.StartXYZ = LevelDatum.ToProjectFeet(new JZPoint(seg.FromX, seg.FromY, info.ZOffsetMm + seg.ZStartMm), resolvedLevel);
                    seg.EndXYZ = LevelDatum.ToProjectFeet(new JZPoint(seg.ToX, seg.ToY, info.ZOffsetMm + seg.ZEndMm), resolvedLevel);
                }
                // Fitting nodes get z 0 above the level because every node match and fitting
                // position check compares only plan X and Y.
                foreach (FittingSpec fit in fittingSpecs)
                    fit.NodeXYZ = LevelDatum.ToProjectFeet(new JZPoint(fit.AtX, fit.AtY, 0), resolvedLevel);

                // A dry run returns after validation even when the ledger holds refusals, so the
                // caller sees the plan and the refusals together with nothing written.
                if (info.DryRun)
                {
                    // Dry run: nothing is written; report the plan and the ledger's own notes,
                    // warnings and refusals.
                    if (!ledger.Strict)
                        foreach (SegmentSpec seg in segments.Where(s => !s.DiameterMm.HasValue))
                            ledger.Raise("ASSUMED_TYPE_DEFAULT",
                                seg.DiameterRef + " was not given: with strict:false the real call would use the type default.", null, seg.DiameterRef, DiameterField);

                    // Every supported kind starts at zero so the plan reports all four counts; two
                    // elbows and one tee give elbow 2, tee 1, cross 0, union 0. Indexing by
                    // fit.Kind cannot miss a key because ValidateFittings admits only these keys.
                    Dictionary<string, int> counts = new Dictionary<string, int>();
                    foreach (string kind in RequiredSegmentCounts.Keys)
                        counts[kind] = 0;
                    foreach (FittingSpec fit in fittingSpecs)
                        counts[fit.Kind]++;

                    sw.Stop();
                    FidelityEnvelope env = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    env.AddWarnings(run.Warnings);
                    // The plan reports the resolved level and conduit type as id strings, not the
                    // names given in the request.
                    env.Extras["plan"] = new
                    {
                        level = levelId.GetValue().ToString(),
                        conduitType = conduitTypeId.GetValue().ToString(),
                        conduits = segments.Count,
                        fittings = fittingSpecs.Count,
                        fittingCounts = counts
                    };
                    Result = env.Complete();
                    return;
                }

                // A real (non-dryRun) call whose ledger holds at least one REFUSE row opens ZERO
                // transactions and reports nothing committed. The refusal is already in the
                // envelope's refusals.
                if (ledger.HasRefusal)
                {
                    sw.Stop();
                    FidelityEnvelope halt = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    halt.AddWarnings(run.Warnings);
                    Result = halt.Complete();
                    return;
                }

                // ONE transaction group spanning every stage.
                using (TransactionGroup group = new TransactionGroup(_doc, GroupName))
                {
                    // A start that does not reach Started is turned into an exception here, before
                    // groupRegistered is set.
                    TransactionStatus groupStart = group.Start();
                    if (groupStart != TransactionStatus.Started)
                        throw new InvalidOperationException(
                            "Revit did not start the transaction group " + GroupName + " (status " + groupStart + "); nothing was written.");
                    groupRegistered = true;

                    try
                    {
                        // Holds CommitOrRollBack's result; when it is false, the after-commit
                        // diameter check is skipped and the group is rolled back.
                        bool stage2Committed;
                        // ---------- conduits, then fittings, in one transaction ----------
                        using (Transaction txn1 = new Transaction(_doc, GroupName))
                        {
                            TransactionStatus st1 = txn1.Start();
                            if (st1 != TransactionStatus.Started)
                                throw new InvalidOperationException(
                                    "Revit did not start the transaction " + GroupName + " (status " + st1 + "); nothing was written.");
                            // Installed on this transaction so that failures Revit posts while it
                            // runs are captured; at most 60 of them are later absorbed into the
                            // envelope.
                            guard = FidelityFailureCollector.Install(txn1);
                            try
                            {
                                // Order matters: every conduit must exist before any fitting,
                                // since fittings are built on the conduits' free connectors. A
                                // conduit failure throws StageFailureException here and skips the
                                // fitting stage entirely.
                                RunConduitStage(segments, conduitTypeId, levelId, run);
                                RunFittingStage(fittingSpecs, run);

                                // Verify the queued writes and the built geometry before
                                // this transaction commits.
                                StrictParameterWrite.Verify(_doc, run.Writes, ledger);
                                // Runs inside the open transaction after the fitting stage, so
                                // free ends and fittings are read in their final state and can
                                // still be rolled back.
                                VerifyBuilt(segments, fittingSpecs, run);
                                // The returned flag says whether the transaction actually
                                // committed; both the after-commit check and the group decision
                                // below depend on it.
                                stage2Committed = StrictParameterWrite.CommitOrRollBack(txn1, ledger);
                            }
                            catch (Exception)
                            {
                                // A stage failure or a verification exception leaves the
                                // transaction started, so it is rolled back before the exception
                                // travels on to the group handler.
                                if (txn1.GetStatus() == TransactionStatus.Started)
                                    txn1.RollBack();
                                throw;
                            }
                        }
                        // Runs after the transaction commit but while the group is still open, so
                        // anything it raises that counts as a refusal still keeps the group from
                        // being assimilated below.
                        if (stage2Committed) VerifyAfterCommit(segments, ledger);

                        // Assimilate merges the group's transaction into one undo entry; a refusal
                        // from any stage, including the after-commit check, rolls the whole group
                        // back instead.
                        if (stage2Committed && !ledger.HasRefusal)
                        {
                            // Assimilate the WHOLE group only when nothing was refused.
                            TransactionStatus groupFinish = group.Assimilate();
                            // Only here can committed become true; every other path leaves it
                            // false.
                            committed = groupFinish == TransactionStatus.Committed;
                            if (!committed)
                            {
                                ledger.Raise("COMMIT_ROLLED_BACK",
                                    "Revit did not assimilate the transaction group (status " + groupFinish + "); nothing was written.");
                                // The group may already be closed after a failed assimilate, so a
                                // rollback is attempted only while it is still started.
                                if (group.GetStatus() == TransactionStatus.Started)
                                    group.RollBack();
                            }
                        }
                        else
                        {
                            group.RollBack();
                        }
                    }
                    catch (Exception)
                    {
                        // Reached for StageFailureException and any other exception inside the
                        // group; the group is rolled back so no partial conduits remain, and the
                        // exception then reaches the outer catches.
                        if (group.GetStatus() == TransactionStatus.Started)
                            group.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                FidelityEnvelope env2 = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, groupRegistered, committed),
                    Ms = sw.ElapsedMilliseconds
                };
                // Element ids are reported only for a committed build; after a rollback those ids
                // no longer name elements in the document.
                if (committed)
                {
                    env2.ElementIds.AddRange(run.ConduitIds);
                    env2.ElementIds.AddRange(run.FittingIds);
                }
                // The counts read zero when nothing was committed, while unfitted nodes are listed
                // either way, so the caller sees which fittings failed.
                env2.Extras["report"] = new
                {
                    conduitsCreated = committed ? run.ConduitIds.Count : 0,
                    fittingsInserted = committed ? run.FittingIds.Count : 0,
                    unfittedNodes = run.UnfittedNodes
                };
                // AddRunWarnings is used here and in both failure envelopes, so every outcome caps
                // warnings the same way.
                AddRunWarnings(env2, run.Warnings);
                // Adds up to 60 captured Revit failure messages; guard is null when the
                // transaction never started.
                env2.AbsorbCaptured(guard?.All, 60);
                Result = env2.Complete();
            }
            catch (StageFailureException sfe)
            {
                // A conduit-stage failure rolls the WHOLE build back (committed never became
                // true because the group only assimilates inside this try) and reports the
                // stage that failed.
                sw.Stop();
                FidelityEnvelope env = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, groupRegistered, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = sfe.Message
                };
                // Only RunConduitStage throws this exception, so failedStage is "conduits" and
                // failedIndex is the index of the segment whose creation failed.
                env.Extras["failedStage"] = sfe.Stage;
                env.Extras["failedIndex"] = sfe.Index;
                AddRunWarnings(env, run.Warnings);
                env.AbsorbCaptured(guard?.All, 60);
                Result = env.Complete();
            }
            catch (Exception ex)
            {
                sw.Stop();
                FidelityEnvelope env = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, groupRegistered, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message
                };
                // Errors outside a named stage, such as validation and type or level resolution
                // errors, report no stage and index -1, which tells them apart from a conduit
                // failure.
                env.Extras["failedStage"] = null;
                env.Extras["failedIndex"] = -1;
                AddRunWarnings(env, run.Warnings);
                env.AbsorbCaptured(guard?.All, 60);
                Result = env.Complete();
            }
            finally
            {
                // Writes the result as indented JSON to a fixed file under the local application
                // data folder; any file error is swallowed so it can never block the signal below.
                try
                {
                    if (Result != null)
                    {
                        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gardetec");
                        Directory.CreateDirectory(dir);
                        File.WriteAllText(Path.Combine(dir, "last_conduit_network_build_result.json"), JsonConvert.SerializeObject(Result, Formatting.Indented));
                    }
                }
                catch { }
                // Always reached, whether Execute returned early for a dry run or a refusal,
                // succeeded or failed.
                _resetEvent.Set();
            }
        }

        // ------------------------------------------------------------------
        //  Report shaping (machine-readable warning cap + omission counter)
        // ------------------------------------------------------------------

        /// <summary>
        /// Shared by the success and every failure envelope. Run warnings cap at 60 flat-list rows
        /// with an explicit omitted count.
        /// </summary>
        private static void AddRunWarnings(FidelityEnvelope env, List<string> warnings)
        {
            // Example: 75 warnings give the first 60 in the list and an omitted count of 15; 40
            // warnings give all 40 and an omitted count of 0.
            env.AddWarnings(warnings.Take(60));
            env.AddOmitted(Math.Max(0, warnings.Count - 60));
        }

        // ------------------------------------------------------------------
        //  After the commit
        // ------------------------------------------------------------------

        private void VerifyAfterCommit(List<SegmentSpec> segments, FidelityLedger ledger)
        {
            // Only segments that have a requested diameter, a queued diameter write and a created
            // conduit are checked. The read-back value is converted from feet to millimetres and
            // compared by the ledger; for example, 25 mm requested and 0.08202 ft read back give
            // about 25.0 mm.
            foreach (SegmentSpec seg in segments)
            {
                if (!seg.DiameterMm.HasValue || !seg.DiameterQueued || seg.ConduitId == null)
                    continue;
                string id = seg.ConduitId.GetValue().ToString();
                string field = DiameterField + " (after commit)";
                double requestedMm = seg.DiameterMm.Value;
                Element e = _doc.GetElement(seg.ConduitId);
                // A deleted conduit, or a missing or non-double parameter, yields a row with no
                // actual value and a READBACK_MISMATCH instead of an exception.
                Parameter p = e != null && e.IsValidObject ? e.get_Parameter(DiameterParameter) : null;
                if (p == null || p.StorageType != StorageType.Double)
                {
                    ledger.AddRow(id, field, requestedMm, null, "mm", null, false);
                    ledger.Raise("READBACK_MISMATCH",
                        "RBS_CONDUIT_DIAMETER_PARAM cannot be read back after commit (the conduit or its parameter is gone).",
                        id, seg.DiameterRef, field, requestedMm, null, "mm");
                    continue;
                }
                double actualFt = p.AsDouble();
                ledger.CheckNumber(id, field, requestedMm, ParameterUnitHelper.FeetToMillimeters(actualFt), actualFt, "mm", FidelityQuantity.Length, null, seg.DiameterRef);
            }
        }

        /// <summary>
        /// Runs inside the open transaction: free conduit ends first, then every inserted fitting's
        /// size and position.
        /// </summary>
        private void VerifyBuilt(List<SegmentSpec> segments, List<FittingSpec> fittingSpecs, BuildRun run)
        {
            VerifyFreeEnds(segments, fittingSpecs, run.Ledger);
            VerifyFittings(segments, run);
        }

        /// <summary>
        /// Endpoint rows here carry no suffix and cover only ends not joined to an inserted
        /// fitting; a conduit with both ends fitted keeps only the " (before fittings)" rows
        /// written at creation.
        /// </summary>
        private void VerifyFreeEnds(List<SegmentSpec> segments, List<FittingSpec> fittingSpecs, FidelityLedger ledger)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                SegmentSpec seg = segments[i];
                string reference = "network.segments[" + i + "]";
                // Read through ResolveConduit, so a conduit that disappeared while fittings were
                // inserted yields a mismatch row instead of an exception.
                Conduit c = ResolveConduit(seg);
                if (c == null)
                {
                    ledger.Raise("READBACK_MISMATCH",
                        reference + " (id '" + seg.Id + "'): the conduit cannot be found after Regenerate, so its end points cannot be read back.",
                        null, reference, "location");
                    continue;
                }
                bool startAtFit = IsFittedEnd(seg, seg.StartXYZ, fittingSpecs);
                bool endAtFit = IsFittedEnd(seg, seg.EndXYZ, fittingSpecs);
                if (startAtFit && endAtFit)
                    continue;
                // compareStart and compareEnd leave out the fitted end; with an elbow at the end,
                // only the start.x, start.y and start.z rows are written.
                VerifyEndpointRows(ledger, c, seg.StartXYZ, seg.EndXYZ, string.Empty, !startAtFit, !endAtFit, reference);
            }
        }

        /// <summary>
        /// An end counts as fitted only when an inserted fitting names this segment and its node
        /// lies within 1 mm of the end in plan, with z ignored. Example: an end at (1000, 0) mm and
        /// a node at (1000.5, 0) mm are 0.5 mm apart, so the end is fitted.
        /// </summary>
        private static bool IsFittedEnd(SegmentSpec seg, XYZ end, List<FittingSpec> fittingSpecs)
        {
            foreach (FittingSpec fit in fittingSpecs)
            {
                if (!fit.Inserted || !fit.Segments.Contains(seg)) continue;
                if (Math.Sqrt(Math.Pow(end.X - fit.NodeXYZ.X, 2) + Math.Pow(end.Y - fit.NodeXYZ.Y, 2)) <= NodeMatchToleranceFeet)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The suffix keeps the creation-time rows apart from the later free-end rows for the same
        /// conduit; an element without a location curve gets one mismatch row and nothing else.
        /// </summary>
        private static void VerifyEndpointRows(FidelityLedger ledger, Element element, XYZ requestedStartFt, XYZ requestedEndFt, string suffix, bool compareStart, bool compareEnd, string reference)
        {
            string id = StrictParameterWrite.IdOf(element);
            Autodesk.Revit.DB.Curve curve = (element.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                string field = "location" + suffix;
                ledger.AddRow(id, field, "curve", null, null, null, false);
                ledger.Raise("READBACK_MISMATCH",
                    "The conduit has no location curve to read the end points from.", id, reference, field);
                return;
            }

            // Curve endpoint order is not guaranteed.
            XYZ curveStart = curve.GetEndPoint(0);
            XYZ curveEnd = curve.GetEndPoint(1);
            // Picks the pairing with the smaller total distance. Example: a requested start
            // (0,0,0) and end (10,0,0) against a curve from (10,0,0) to (0,0,0) give 0 swapped
            // against 20 unswapped, so the start is compared with the curve's second point.
            bool swapped = curveStart.DistanceTo(requestedEndFt) + curveEnd.DistanceTo(requestedStartFt)
                < curveStart.DistanceTo(requestedStartFt) + curveEnd.DistanceTo(requestedEndFt);
            if (compareStart)
                EndpointRows(ledger, id, "start", requestedStartFt, swapped ? curveEnd : curveStart, suffix, reference);
            if (compareEnd)
                EndpointRows(ledger, id, "end", requestedEndFt, swapped ? curveStart : curveEnd, suffix, reference);
        }

        private static void EndpointRows(FidelityLedger ledger, string id, string which, XYZ requested, XYZ actual, string suffix, string reference)
        {
            CoordinateRow(ledger, id, which + ".x" + suffix, requested.X, actual.X, reference);
            CoordinateRow(ledger, id, which + ".y" + suffix, requested.Y, actual.Y, reference);
            CoordinateRow(ledger, id, which + ".z" + suffix, requested.Z, actual.Z, reference);
        }

        /// <summary>
        /// Both values are compared in millimetres, while the raw feet value is kept on the row as
        /// the actual reading.
        /// </summary>
        private static void CoordinateRow(FidelityLedger ledger, string id, string field, double requestedFt, double actualFt, string reference)
        {
            ledger.CheckNumber(id, field, ParameterUnitHelper.FeetToMillimeters(requestedFt), ParameterUnitHelper.FeetToMillimeters(actualFt), actualFt, "mm", FidelityQuantity.Length, null, reference);
        }

        /// <summary>
        /// For each inserted fitting, checks every round End connector's diameter against the
        /// joined conduit's size and the fitting's plan location against the declared node. Every
        /// failure to read becomes a row plus a READBACK_MISMATCH, never an exception.
        /// </summary>
        private void VerifyFittings(List<SegmentSpec> segments, BuildRun run)
        {
            FidelityLedger ledger = run.Ledger;
            // Maps conduit element ids to segments so a fitting connector can be traced back to
            // the segment it joins; segments without a created conduit are left out.
            Dictionary<long, SegmentSpec> bySegment = new Dictionary<long, SegmentSpec>();
            foreach (SegmentSpec seg in segments)
                if (seg.ConduitId != null && seg.ConduitId != ElementId.InvalidElementId)
                    bySegment[seg.ConduitId.GetValue()] = seg;

            var readbackRows = new List<(string, string)>();
            foreach (FittingRecord fr in run.Fittings)
            {
                Element e = fr.Id != null ? _doc.GetElement(fr.Id) : null;
                bool exists = e != null && e.IsValidObject;
                string id = fr.Id != null ? fr.Id.GetValue().ToString() : "?";
                string reference = fr.Reference + " (kind '" + fr.Kind + "')";

                // Family-instance fittings expose connectors through their MEP model; the MEPCurve
                // branch covers a substituted element that is itself a curve.
                ConnectorManager manager = exists
                    ? (e as FamilyInstance)?.MEPModel?.ConnectorManager
                        ?? (e as MEPCurve)?.ConnectorManager
                    : null;
                string diameterField = "connector.diameter" + FittingSuffix;
                if (manager == null)
                {
                    ledger.AddRow(id, diameterField, null, null, "mm", null, false);
                    ledger.Raise("READBACK_MISMATCH",
                        reference + ": the fitting or its connectors cannot be read after Regenerate, so its size is not verified.",
                        id, fr.Reference, diameterField);
                }
                else
                {
                    // A fitting with NO connector check of its own would otherwise ship with no
                    // proof it was sized.
                    int rowsBefore = ledger.Rows.Count;
                    int connIdx = 0, checkedConnectors = 0;
                    // Only End connectors are size-checked; a Curve connector, for example, is
                    // skipped.
                    foreach (Connector c in manager.Connectors.Cast<Connector>())
                    {
                        // The index counts every connector, so field names keep each connector's
                        // position in the manager even when non-End connectors are skipped.
                        int idx = connIdx++;
                        if (c.ConnectorType != ConnectorType.End) continue;
                        string cField = "connector[" + idx + "].diameter" + FittingSuffix;
                        if (c.Shape != ConnectorProfileType.Round)
                        {
                            ledger.AddRow(id, cField, null, null, "mm", null, false);
                            ledger.Raise("READBACK_MISMATCH",
                                reference + ": connector[" + idx + "] is not round, so its diameter cannot be read back.",
                                id, fr.Reference, cField);
                            continue;
                        }
                        // The connector radius is in feet, so doubling it gives the diameter; a
                        // radius of 0.041 ft is about a 25 mm diameter.
                        double actualFt = c.Radius * 2;
                        double actualMm = ParameterUnitHelper.FeetToMillimeters(actualFt);
                        SegmentSpec joined = JoinedSegment(c, bySegment);
                        if (joined == null)
                        {
                            ledger.AddRow(id, cField, null, actualMm, "mm", actualFt, false);
                            ledger.Raise("READBACK_MISMATCH",
                                reference + ": connector[" + idx + "] is not joined to a conduit of this call, so its size is not verified.",
                                id, fr.Reference, cField, null, actualMm, "mm");
                            continue;
                        }
                        // The requested diameter is the expected size; when none was requested,
                        // the joined conduit's read-back diameter is used, so a fitting on a
                        // conduit with an omitted size is still proven to match that conduit.
                        double? expectedMm = joined.DiameterMm;
                        if (expectedMm == null)
                        {
                            // ResolveConduit may find nothing, in which case dp is null and the
                            // fitting's size is reported as unverified.
                            Parameter dp = ResolveConduit(joined)?.get_Parameter(DiameterParameter);
                            if (dp == null || dp.StorageType != StorageType.Double)
                            {
                                ledger.AddRow(id, cField, null, actualMm, "mm", actualFt, false);
                                ledger.Raise("READBACK_MISMATCH",
                                    reference + ": the size of the conduit joined at connector[" + idx + "] cannot be read, so the fitting's size is not verified.",
                                    id, fr.Reference, cField, null, actualMm, "mm");
                                continue;
                            }
                            // No diameter was requested: the joined conduit's own read-back
                            // value is the expected size.
                            expectedMm = ParameterUnitHelper.FeetToMillimeters(dp.AsDouble());
                        }
                        ledger.CheckNumber(id, cField, expectedMm.Value, actualMm, actualFt, "mm", FidelityQuantity.Length, null, fr.Reference);
                        checkedConnectors++;
                    }
                    // rowsBefore prevents a second row when a non-round or unjoined connector
                    // already recorded its own mismatch; this row appears only when the fitting
                    // produced no connector row at all.
                    if (checkedConnectors == 0 && ledger.Rows.Count == rowsBefore)
                    {
                        ledger.AddRow(id, diameterField, null, null, "mm", null, false);
                        ledger.Raise("READBACK_MISMATCH",
                            reference + ": the fitting has no End connector, so its size could not be verified.",
                            id, fr.Reference, diameterField);
                    }
                }

                // The node coordinates are read back too; a fitting without a point location is
                // journaled as a mismatch.
                string fxField = "location.x" + FittingSuffix;
                string fyField = "location.y" + FittingSuffix;
                // Both location fields are listed for every fitting, located or not, and the whole
                // list is handed to RequireRows once the loop ends.
                readbackRows.Add((id, fxField));
                readbackRows.Add((id, fyField));
                LocationPoint lp = exists ? e.Location as LocationPoint : null;
                if (lp == null)
                {
                    double requestedXmm = ParameterUnitHelper.FeetToMillimeters(fr.Spec.NodeXYZ.X);
                    double requestedYmm = ParameterUnitHelper.FeetToMillimeters(fr.Spec.NodeXYZ.Y);
                    ledger.AddRow(id, fxField, requestedXmm, null, "mm", null, false);
                    ledger.AddRow(id, fyField, requestedYmm, null, "mm", null, false);
                    ledger.Raise("READBACK_MISMATCH",
                        reference + ": the fitting has no point location, so its position cannot be read back.",
                        id, fr.Reference, "location (fitting)");
                }
                else
                {
                    // Only X and Y are compared, against the node's plan position.
                    CoordinateRow(ledger, id, fxField, fr.Spec.NodeXYZ.X, lp.Point.X, fr.Reference);
                    CoordinateRow(ledger, id, fyField, fr.Spec.NodeXYZ.Y, lp.Point.Y, fr.Reference);
                }
            }
            ledger.RequireRows(readbackRows);
        }

        /// <summary>
        /// Returns the first segment of this call whose conduit is joined to the connector; a
        /// connector joined to nothing from this call gives null.
        /// </summary>
        private static SegmentSpec JoinedSegment(Connector c, Dictionary<long, SegmentSpec> bySegment)
        {
            foreach (Connector r in c.AllRefs.Cast<Connector>())
                if (r?.Owner is Conduit con && bySegment.TryGetValue(con.Id.GetValue(), out SegmentSpec s))
                    return s;
            return null;
        }

        // ------------------------------------------------------------------
        //  Stage builds (everything below runs inside an open outer Transaction)
        // ------------------------------------------------------------------

        private void RunConduitStage(List<SegmentSpec> segments, ElementId conduitTypeId, ElementId levelId, BuildRun run)
        {
            // Creates conduits in declared order; the first failure aborts the loop with a
            // StageFailureException that carries the segment index, and Execute then rolls the
            // whole group back. For each created conduit it queues the diameter, Mark and
            // provenance writes and records endpoint rows taken at creation.
            for (int i = 0; i < segments.Count; i++)
            {
                SegmentSpec seg = segments[i];
                Conduit conduit;
                try
                {
                    // Both endpoints are the project-feet points computed in Execute, and the type
                    // and level are the ones resolved up front.
                    conduit = Conduit.Create(_doc, conduitTypeId, seg.StartXYZ, seg.EndXYZ, levelId);
                }
                catch (Exception ex)
                {
                    throw new StageFailureException("conduits", i, "Conduit.Create failed for network.segments[" + i + "] (id '" + seg.Id + "'): " + ex.Message);
                }
                if (conduit == null)
                    throw new StageFailureException("conduits", i, "Conduit.Create returned null for network.segments[" + i + "] (id '" + seg.Id + "').");
                // Both the object and its id are kept; ResolveConduit prefers the id and falls
                // back to the object.
                seg.Conduit = conduit;
                seg.ConduitId = conduit.Id;
                run.ConduitIds.Add(StrictParameterWrite.IdOf(conduit));

                StrictParameterWrite.ApplyLength(run.Writes, run.Ledger, conduit, DiameterParameter,
                    seg.DiameterRef, seg.DiameterMm);
                // Records whether ApplyLength actually queued a diameter write for this conduit;
                // VerifyAfterCommit checks only the segments where it did.
                seg.DiameterQueued = run.Writes.Lengths.Any(w =>
                    w.Element.Id == conduit.Id && (long)w.Parameter == (long)DiameterParameter);
                StrictParameterWrite.SetMark(run.Writes, run.Ledger, conduit, seg.Mark);
                seg.Provenance.Apply(run.Writes, conduit);

                // Read straight after creation, before any fitting joins the conduit, with the "
                // (before fittings)" suffix so these rows stay separate from the later free-end
                // rows.
                VerifyEndpointRows(run.Ledger, conduit, seg.StartXYZ, seg.EndXYZ, BeforeFittings, true, true, "network.segments[" + i + "]");
            }
        }

        /// <summary>
        /// The second stage: fittings inserted one at a time; a per-fitting failure is reported
        /// rather than rolled back.
        /// </summary>
        private void RunFittingStage(List<FittingSpec> fittings, BuildRun run)
        {
            // Fittings are tried in declared order, which matters because each insertion uses up
            // connectors: a later fitting at the same node finds them already connected.
            for (int i = 0; i < fittings.Count; i++)
            {
                FittingSpec fit = fittings[i];

                string failureReason = TryCreateFitting(fit, i, run);
                if (failureReason != null)
                {
                    // A fitting that could not be inserted is recorded as a "not inserted" node;
                    // the run continues with the next fitting and the conduits around it stay.
                    List<string> segIds = fit.Segments.Select(s => s.Id).ToList();
                    // The node is reported in its declared millimetres, together with the segment
                    // ids and the failure reason.
                    run.UnfittedNodes.Add(new { at = new[] { fit.AtX, fit.AtY }, kind = fit.Kind, segments = segIds, reason = failureReason });
                    run.Ledger.Raise("FITTING_NOT_INSERTED",
                        "network.fittings[" + i + "] (" + fit.Kind + " at [" + WriteFidelity.Invariant(fit.AtX) + ", " + WriteFidelity.Invariant(fit.AtY) + "] mm, "
                        + "segments " + string.Join(", ", segIds) + ") was not inserted: " + failureReason,
                        null, "network.fittings[" + i + "]");
                }
            }
        }

        /// <summary>
        /// One fitting. Returns null on a successful insert, otherwise the precise reason it was
        /// not inserted — the caller reports it but keeps the conduits already created.
        /// </summary>
        private string TryCreateFitting(FittingSpec fit, int index, BuildRun run)
        {
            // Picks one free connector per named segment in declared order, warns when the picks
            // are not coincident, then dispatches on the kind. It returns null on success and the
            // failure reason otherwise; only on success is the spec marked inserted and the
            // fitting's id and record added to the run.
            List<string> warnings = run.Warnings;
            string prefix = "network.fittings[" + index + "] (kind '" + fit.Kind + "'): ";

            // Resolve the free connector each named segment contributes at the node, failing early
            // (clean "not inserted") if any segment has none left.
            List<Connector> picks = new List<Connector>();
            foreach (SegmentSpec seg in fit.Segments)
            {
                Connector c = PickFreeConnectorAtNode(seg, fit.NodeXYZ.X, fit.NodeXYZ.Y, out string why);
                if (c == null)
                    return "could not find a free connector at the declared node on segment '" + seg.Id + "' (" + why + ")";
                picks.Add(c);
            }

            // A vertical segment has both ends at the node in plan; pick the end nearest the
            // other segments' chosen connectors.
            for (int k = 0; k < fit.Segments.Count; k++)
            {
                var s = fit.Segments[k];
                double planLen = Math.Sqrt(
                    Math.Pow(s.StartXYZ.X - s.EndXYZ.X, 2) + Math.Pow(s.StartXYZ.Y - s.EndXYZ.Y, 2));
                if (planLen > NodeMatchToleranceFeet) continue;
                var others = picks.Where((c, j) => j != k).ToList();
                picks[k] = PickFreeConnectorNearest(s, others, picks[k]);
            }

            // The largest distance between any two picks; picks 0.5 mm apart exceed the 0.0003 mm
            // tolerance, so a warning is added but the fitting is still attempted.
            double maxPairwise = 0;
            for (int p = 0; p < picks.Count; p++)
                for (int q = p + 1; q < picks.Count; q++)
                {
                    double d = picks[p].Origin.DistanceTo(picks[q].Origin);
                    if (d > maxPairwise) maxPairwise = d;
                }
            if (maxPairwise > CoincidenceToleranceFeet)
                AddWarning(warnings, prefix
                    + "the chosen connectors are up to " + $"{ParameterUnitHelper.FeetToMillimeters(maxPairwise):F3}mm apart (this tool's "
                    + $"coincidence tolerance is {ParameterUnitHelper.FeetToMillimeters(CoincidenceToleranceFeet):F6}mm); "
                    + "attempting the fitting anyway - Revit may reject it as non-coincident.");

            Element fitting;
            string failureReason;
            // Validation fixed the segment count per kind, so elbow and union always have two
            // picks, tee three and cross four.
            if (fit.Kind == "elbow")
            {
                // Elbow and union have helpers of their own because their failures need extra
                // handling: an angle note for the elbow, a search for a substituted fitting for
                // the union.
                fitting = TryCreateElbowFitting(picks[0], picks[1], out failureReason);
            }
            else if (fit.Kind == "union")
            {
                // Revit can SUBSTITUTE a different fitting family for a plain union;
                // TryCreateUnionFitting reports it.
                fitting = TryCreateUnionFitting(picks[0], picks[1], warnings, out failureReason);
            }
            else
            {
                try
                {
                    switch (fit.Kind)
                    {
                        // Tee: picks[0]+picks[1] are the main line, picks[2] is the branch.
                        case "tee":
                            fitting = _doc.Create.NewTeeFitting(picks[0], picks[1], picks[2]);
                            break;
                        case "cross":
                            fitting = _doc.Create.NewCrossFitting(picks[0], picks[1], picks[2], picks[3]);
                            break;
                        default:
                            throw new ArgumentException("Unsupported fitting kind '" + fit.Kind + "'."); // unreachable; ValidateFittings enforces the kind set
                    }
                    // A null return from Revit without an exception is also a failure and gets the
                    // same routing-preference explanation.
                    failureReason = fitting == null ? RoutingPreferenceMessage(fit.Kind) : null;
                }
                catch (Exception ex)
                {
                    fitting = null;
                    failureReason = RoutingPreferenceMessage(fit.Kind, ex.Message);
                }
            }
            if (failureReason != null)
                return failureReason;

            // IsFittedEnd reads Inserted, so a failed fitting leaves both of its conduit ends
            // checked as free ends.
            fit.Inserted = true;
            run.FittingIds.Add(StrictParameterWrite.IdOf(fitting));
            run.Fittings.Add(new FittingRecord { Index = index, Kind = fit.Kind, Reference = "network.fittings[" + index + "]", Id = fitting.Id, Spec = fit });
            return null;
        }

        /// <summary>
        /// NewElbowFitting throws outside roughly 2-95 degrees between the two connector
        /// directions. Compute the angle independently (never trust Revit for this) and attach
        /// it to the error message so the caller/LLM gets an actual explanation instead of a bare
        /// exception.
        /// </summary>
        private FamilyInstance TryCreateElbowFitting(Connector a, Connector b, out string failureReason)
        {
            // A null result gets the routing-preference message; only a thrown exception gets the
            // angle note, which is informational.
            try
            {
                FamilyInstance fitting = _doc.Create.NewElbowFitting(a, b);
                if (fitting == null)
                {
                    failureReason = RoutingPreferenceMessage("elbow");
                    return null;
                }
                failureReason = null;
                return fitting;
            }
            catch (Exception elbowEx)
            {
                // Example: connector directions at right angles produce the note "the connector
                // angle is ~90.0 degrees".
                double? angleDeg = TryComputeConnectorAngleDeg(a, b);
                string angleNote = angleDeg.HasValue
                    ? "the connector angle is ~" + angleDeg.Value.ToString("F1") + " degrees"
                    : "the connector angle could not be computed";
                failureReason = "NewElbowFitting failed (" + angleNote + "; Revit's elbow fitting requires roughly "
                    + ElbowMinAngleDeg.ToString("F0") + "-" + ElbowMaxAngleDeg.ToString("F0") + " degrees between connectors, outside which "
                    + "it throws). Underlying Revit error: " + elbowEx.Message;
                return null;
            }
        }

        /// <summary>
        /// NewUnionFitting can return null although Revit substituted a different fitting for the
        /// plain union. In that case the substituted fitting is found through the original
        /// connectors (a DIFFERENT, non-system element now joined to either of them) and reported
        /// with a warning.
        /// </summary>
        private Element TryCreateUnionFitting(Connector a, Connector b, List<string> warnings, out string failureReason)
        {
            // A Revit exception becomes a routing-preference failure that carries the inner
            // message; a null return triggers a search for a substituted fitting before giving up.
            FamilyInstance union;
            try { union = _doc.Create.NewUnionFitting(a, b); }
            catch (Exception ex)
            {
                failureReason = RoutingPreferenceMessage("union", ex.Message);
                return null;
            }

            if (union != null)
            {
                failureReason = null;
                return union;
            }

            // Looks for the element joined in place of the union; when nothing is found, the union
            // is reported as failed.
            Element substitutedNull = FindSubstitutedFittingOwner(a, b);
            if (substitutedNull == null)
            {
                failureReason = RoutingPreferenceMessage("union");
                return null;
            }
            // The warning names the substituted element's id and type, and that element is what
            // the run records as the fitting.
            AddWarning(warnings, "NewUnionFitting returned null on success: Revit substituted a different fitting "
                + "(elementId " + substitutedNull.Id.GetValue() + ", type '"
                + DescribeElementType(substitutedNull) + "') instead of "
                + "a plain union. elementIds reflects the substituted fitting.");
            failureReason = null;
            return substitutedNull;
        }

        /// <summary>
        /// Returns the first element, other than the connector's own owner and any MEP system, that
        /// is joined to either connector through an End or Curve connector; returns null when
        /// neither connector is joined to such an element.
        /// </summary>
        private static Element FindSubstitutedFittingOwner(Connector a, Connector b)
        {
            foreach (Connector c in new[] { a, b })
            {
                if (!c.IsConnected) continue;
                foreach (Connector other in c.AllRefs.Cast<Connector>())
                {
                    if (other?.Owner == null || other.Owner.Id == c.Owner.Id) continue;
                    if (other.Owner is MEPSystem) continue; // connected to the system, not a separate part
                    if (other.ConnectorType == ConnectorType.End || other.ConnectorType == ConnectorType.Curve)
                        return other.Owner;
                }
            }
            return null;
        }

        /// <summary>
        /// Family instances are described as "Family: Type"; any other element by its name or,
        /// failing that, its .NET type name.
        /// </summary>
        private static string DescribeElementType(Element e)
        {
            if (e is FamilyInstance fi && fi.Symbol != null)
                return fi.Symbol.Family?.Name + ": " + fi.Symbol.Name;
            return e.Name ?? e.GetType().Name;
        }

        /// <summary>
        /// Compares each connector's BasisZ direction; returns null if either coordinate system is
        /// missing or reading it throws.
        /// </summary>
        private static double? TryComputeConnectorAngleDeg(Connector a, Connector b)
        {
            try
            {
                XYZ da = a.CoordinateSystem?.BasisZ;
                XYZ db = b.CoordinateSystem?.BasisZ;
                if (da == null || db == null) return null;
                // AngleTo gives radians from 0 to π, scaled here to degrees from 0 to 180.
                return da.AngleTo(db) * 180.0 / Math.PI;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Example: kind "tee" with no inner error names doc.Create.NewTeeFitting and ends without
        /// the underlying-error clause.
        /// </summary>
        private static string RoutingPreferenceMessage(string kind, string innerError = null)
        {
            string method = FittingMethodName(kind);
            string innerClause = innerError != null ? " Underlying Revit error: " + innerError : string.Empty;
            return "doc.Create." + method + " could not create a " + kind + " fitting - this call SELECTS the fitting "
                + "family from the conduit type's RoutingPreferenceManager rather than being independent of routing "
                + "preferences; the most likely cause is that no " + kind + " fitting family is loaded in the conduit "
                + "type's routing preferences (a missing part surfaces with PartNotFoundInRoutingPreferences text). "
                + "Load/enable a " + kind + " entry in Routing Preferences for this conduit type (or use a conduit type "
                + "that has one) and retry." + innerClause;
        }

        private static string FittingMethodName(string kind)
        {
            switch (kind)
            {
                case "elbow": return "NewElbowFitting";
                case "union": return "NewUnionFitting";
                case "tee": return "NewTeeFitting";
                case "cross": return "NewCrossFitting";
                default: return "New" + kind + "Fitting"; // unreachable, see TryCreateFitting
            }
        }

        /// <summary>
        /// Of the conduit's still-free (not connected) connectors, picks whichever is closest in
        /// plan (X/Y) to the node the fitting is being built around. This works for both the FROM
        /// and TO end uniformly. Returns null (with a diagnostic) if this segment has no free
        /// connector within the node tolerance — the caller turns that into a clean per-fitting
        /// failure rather than an exception.
        /// </summary>
        private Connector PickFreeConnectorAtNode(SegmentSpec seg, double atXFeet, double atYFeet, out string why)
        {
            // Reading the connectors is wrapped so that a failure becomes a reason string and the
            // fitting stage keeps going.
            List<Connector> free;
            try
            {
                Conduit c = ResolveConduit(seg);
                free = c == null ? null :
                    ((MEPCurve)c).ConnectorManager?.Connectors
                        ?.Cast<Connector>()
                        .Where(conn => !conn.IsConnected)
                        .ToList();
            }
            catch (Exception ex) { why = "reading the conduit's ConnectorManager threw: " + ex.Message; return null; }

            // A conduit that cannot be resolved, or that has no connector manager, is treated as
            // having no free connectors.
            if (free == null)
                free = new List<Connector>();
            if (free.Count == 0)
            {
                why = "the conduit has no free (unconnected) connectors left - an earlier fitting at this node may already have consumed them";
                return null;
            }

            // The free connector nearest in plan wins. Example: for a segment from (0,0) to
            // (1000,0) mm with the node at (1000,0) mm, the free connectors lie 1000 mm and 0 mm
            // away, so the end connector is picked.
            Connector best = null;
            double bestDist = double.MaxValue;
            foreach (Connector c in free)
            {
                double dx = c.Origin.X - atXFeet, dy = c.Origin.Y - atYFeet;
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d < bestDist) { bestDist = d; best = c; }
            }

            // Even the nearest free connector must lie within 1 mm in plan; otherwise the fitting
            // fails and the reason gives the measured distance.
            if (bestDist > NodeMatchToleranceFeet)
            {
                why = "its nearest free connector is " + $"{ParameterUnitHelper.FeetToMillimeters(bestDist):F3}mm (plan) from the declared node "
                    + $"(node tolerance {ParameterUnitHelper.FeetToMillimeters(NodeMatchToleranceFeet):F3}mm) - check that atXyMm matches "
                    + "this segment's fromXyMm/toXyMm";
                return null;
            }
            why = null;
            return best;
        }

        /// <summary>
        /// Among the conduit's free connectors, pick the one nearest (3D) any of the given
        /// connectors; returns the fallback when there is nothing to compare against.
        /// </summary>
        private Connector PickFreeConnectorNearest(SegmentSpec seg, List<Connector> others, Connector fallback)
        {
            if (others.Count == 0) return fallback;
            Connector best = fallback;
            double bestDist = double.MaxValue;
            Conduit conduit = ResolveConduit(seg);
            if (conduit == null) return fallback;
            foreach (Connector c in conduit.ConnectorManager.Connectors.Cast<Connector>().Where(x => !x.IsConnected))
            {
                double d = others.Min(o => o.Origin.DistanceTo(c.Origin));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Prefers looking the element up by id; the stored object is only a fallback, and its
        /// IsValidObject check is wrapped because reading it can throw.
        /// </summary>
        private Conduit ResolveConduit(SegmentSpec seg)
        {
            if (seg == null) return null;
            if (seg.ConduitId != null && seg.ConduitId != ElementId.InvalidElementId)
            {
                if (_doc.GetElement(seg.ConduitId) is Conduit c && c.IsValidObject)
                    return c;
            }
            try { if (seg.Conduit != null && seg.Conduit.IsValidObject) return seg.Conduit; }
            catch { }
            return null;
        }

        /// <summary>
        /// Validates every segment in order and throws on the first invalid one, before any
        /// transaction is open; a missing diameter is the only gap that is journaled instead of
        /// thrown.
        /// </summary>
        private List<SegmentSpec> ValidateSegments(ConduitNetworkCreationInfo info, FidelityLedger ledger, ProvenanceWriter provenanceWriter)
        {
            if (info.Network == null)
                throw new ArgumentException("build_conduit_network requires a 'network' object (MCP: network; wire: network) containing 'segments' and "
                    + "optionally 'fittings'. See the tool description for the exact shape.");
            if (info.Network.Segments == null || info.Network.Segments.Count == 0)
                throw new ArgumentException("network.segments is required and must contain at least one segment - build_conduit_network builds conduit "
                    + "runs from segments; there is nothing to build without them.");

            List<SegmentSpec> segments = new List<SegmentSpec>();
            HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < info.Network.Segments.Count; i++)
            {
                ConduitNetworkSegmentInfo src = info.Network.Segments[i];
                string at = "network.segments[" + i + "]";
                if (src == null)
                    throw new ArgumentException(at + " is null.");

                if (string.IsNullOrWhiteSpace(src.Id))
                    throw new ArgumentException(at + ".id is required and must be non-empty - fittings refer to "
                        + "segments by this id.");
                // Ordinal comparison: ids that differ only in case, like "A" and "a", count as
                // distinct.
                if (!seenIds.Add(src.Id))
                    throw new ArgumentException(at + ".id '" + src.Id + "' is a DUPLICATE - segment ids must be "
                        + "unique across the network, otherwise every fitting reference to it is ambiguous.");

                var (fromX, fromY) = ReadXy(src.FromXyMm, at + ".from_xy_mm (wire: fromXyMm)");
                var (toX, toY) = ReadXy(src.ToXyMm, at + ".to_xy_mm (wire: toXyMm)");

                // An omitted diameter is journaled as missing (the conduit type default is never
                // substituted); an invalid one is rejected.
                string diameterRef = at + ".diameterMm";
                // The request continues without a size; VerifyAfterCommit later skips such
                // segments, and fitting checks fall back to the conduit's own read-back diameter.
                if (!src.DiameterMm.HasValue)
                    ledger.Missing(DiameterField, diameterRef,
                        diameterRef + " is required: with strict:true a size is never defaulted (docs/48 section 1.2) - conduit "
                        + "is always round in Revit and this tool never substitutes a default size.");
                else if (double.IsNaN(src.DiameterMm.Value) || double.IsInfinity(src.DiameterMm.Value) || src.DiameterMm.Value <= 0)
                    throw new ArgumentException(diameterRef + " must be a finite number greater than 0 (got " + src.DiameterMm.Value + ").");

                // A null mark leaves Mark unset; an empty or whitespace mark is an error rather
                // than a way to clear it.
                if (src.Mark != null && string.IsNullOrWhiteSpace(src.Mark))
                    throw new ArgumentException(at + ".mark is blank. Give a non-empty Mark, or omit mark to leave it unset.");

                // Both vertical coordinates are REQUIRED — there is no silent 0 fallback; the
                // caller must state the offset above the resolved level (plus the network's
                // zOffsetMm) explicitly.
                if (!src.ZStartMm.HasValue)
                    throw new ArgumentException(at + ".z_start_mm (wire: zStartMm) is required - the offset above "
                        + "the resolved level (plus the network's zOffsetMm) for this segment's start.");
                if (!src.ZEndMm.HasValue)
                    throw new ArgumentException(at + ".z_end_mm (wire: zEndMm) is required - same rule as "
                        + "z_start_mm, for this segment's end.");

                // Compares the declared values exactly; zOffsetMm is left out because it shifts
                // both ends equally.
                if (fromX == toX && fromY == toY && src.ZStartMm.Value == src.ZEndMm.Value)
                    throw new ArgumentException(at + " has identical from_xy_mm, to_xy_mm and z ([" + fromX + ", " + fromY + ", " + src.ZStartMm.Value + "]) - "
                        + "a zero-length conduit cannot be created.");

                segments.Add(new SegmentSpec
                {
                    Id = src.Id,
                    FromX = fromX, FromY = fromY,
                    ToX = toX, ToY = toY,
                    DiameterMm = src.DiameterMm,
                    DiameterRef = diameterRef,
                    Mark = src.Mark,
                    Provenance = provenanceWriter.Prepare(src.Provenance, at + ".provenance"),
                    ZStartMm = src.ZStartMm.Value,
                    ZEndMm = src.ZEndMm.Value,
                });
            }
            return segments;
        }

        /// <summary>
        /// Returns fittings in declared order, with each segment id resolved to its SegmentSpec;
        /// segment ids are already unique, so building the lookup cannot meet a duplicate key.
        /// </summary>
        private List<FittingSpec> ValidateFittings(ConduitNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            List<FittingSpec> result = new List<FittingSpec>();
            List<ConduitNetworkFittingInfo> sources = info.Network.Fittings;
            if (sources == null || sources.Count == 0)
                return result; // a lone conduit with no fittings is a valid request

            Dictionary<string, SegmentSpec> byId = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);

            for (int i = 0; i < sources.Count; i++)
            {
                ConduitNetworkFittingInfo src = sources[i];
                string at = "network.fittings[" + i + "]";
                if (src == null)
                    throw new ArgumentException(at + " is null.");

                string kind = NormalizeFittingKind(src.Kind, at);
                var (atX, atY) = ReadXy(src.AtXyMm, at + ".at_xy_mm (wire: atXyMm)");

                // Example: a tee that names two segments fails here with "must name exactly 3
                // segments".
                if (src.SegmentIds == null || src.SegmentIds.Count != RequiredSegmentCounts[kind])
                    throw new ArgumentException(at + ".segment_ids (wire: segmentIds) must name exactly "
                        + RequiredSegmentCounts[kind] + " segments for kind '" + kind + "'"
                        + (kind == "tee" ? " ([main, main, branch])" : string.Empty)
                        + "; got " + (src.SegmentIds == null ? 0 : src.SegmentIds.Count) + ".");

                List<SegmentSpec> resolved = new List<SegmentSpec>();
                foreach (string segId in src.SegmentIds)
                {
                    // A blank entry is reported as an unknown id too, and the message lists up to
                    // 20 known ids.
                    if (string.IsNullOrWhiteSpace(segId) || !byId.TryGetValue(segId, out SegmentSpec s))
                        throw new ArgumentException(at + ".segment_ids references unknown segment id '" + segId
                            + "'. Known segment ids " + "(first " + Math.Min(MaxCandidates, segments.Count) + "): "
                            + string.Join(", ", segments.Select(x => x.Id).Take(MaxCandidates)));
                    resolved.Add(s);
                }

                result.Add(new FittingSpec { Kind = kind, AtX = atX, AtY = atY, Segments = resolved });
            }
            return result;
        }

        /// <summary>
        /// Trims and lower-cases the kind, so " Elbow " becomes "elbow"; anything outside the four
        /// keys of RequiredSegmentCounts is rejected.
        /// </summary>
        private static string NormalizeFittingKind(string kind, string at)
        {
            string k = kind?.Trim().ToLowerInvariant();
            if (k == null || !RequiredSegmentCounts.ContainsKey(k))
                throw new ArgumentException(at + ".kind must be one of elbow|tee|cross|union (got '" + kind + "').");
            return k;
        }

        /// <summary>
        /// Reads a declared [x_mm, y_mm] pair. Deliberately never accepts any other shape:
        /// 3 numbers, or an {x,y} object form, is a SCHEMA MISMATCH that must be reconciled with
        /// whoever owns the source data, not silently coerced here.
        /// </summary>
        private static (double X, double Y) ReadXy(List<double> value, string at)
        {
            // Beyond the shape, any two finite doubles are accepted, including zero and negative
            // values.
            if (value == null)
                throw new ArgumentException(at + " is required and must be a 2-number array [x, y] in millimetres. "
                    + "It was missing or null - if your source data uses a different shape (an {x, y} object, "
                    + "or an [x, y, z] triple), that is a SCHEMA MISMATCH to reconcile, not something this tool "
                    + "will coerce.");
            if (value.Count != 2)
                throw new ArgumentException(at + " must be exactly 2 numbers [x, y] in millimetres; got " + value.Count + ". "
                    + "This tool is 2D-in / 3D-out by design - a 3-number array means the input shape and this tool's "
                    + "contract disagree.");
            foreach (double d in value)
                if (double.IsNaN(d) || double.IsInfinity(d))
                    throw new ArgumentException(at + " contains a non-finite number (" + d + ").");
            return (value[0], value[1]);
        }

        /// <summary>An integer id wins over a name.</summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // A non-empty id must parse as a 32-bit integer and name an element of type T,
            // otherwise the method throws with a candidate list. The name is tried only when no id
            // is given, and null means neither was given.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out int intId))
                    throw new ArgumentException(label + "Id '" + idStr + "' is not a valid integer element id. " + CandidateList<T>());
                T byId = _doc.GetElement(new ElementId(intId)) as T;
                if (byId == null)
                    throw new ArgumentException("No " + label + " found with id '" + idStr + "'. " + CandidateList<T>());
                return byId.Id;
            }
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                // A name with a colon after its first character is split into family and type.
                // Example: "Standard: Type A" matches a type named "Type A" whose FamilyName is
                // "Standard", both ignoring case; without a colon only the name is compared, and
                // the first match wins.
                string familyPart = null;
                string typePart = nameStr.Trim();
                int colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                // Scans every element of class T; a family part can only match an ElementType, so
                // a level name containing a colon never matches.
                T match = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase))
                            return false;
                        if (familyPart != null)
                            return e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                        return true;
                    });
                if (match == null)
                    throw new ArgumentException("No " + label + " named '" + nameStr + "'. " + CandidateList<T>());
                return match.Id;
            }
            return null;
        }

        /// <summary>
        /// Lists up to 20 distinct names, written as "Family: Type" for element types that have a
        /// family name.
        /// </summary>
        private string CandidateList<T>() where T : Element
        {
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName) ? et.FamilyName + ": " + e.Name : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            if (names.Count == 0)
                return "No " + typeof(T).Name + " elements exist in the document.";
            return "Available " + typeof(T).Name + " names (first " + names.Count + "): " + string.Join(", ", names);
        }

        private static void AddWarning(List<string> warnings, string message) => warnings.Add(message);

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, which defaults to ten
        /// seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() { return "Build Conduit Network"; }

        /// <summary>
        /// 1 mm in feet, used both to pick a connector at a node and to decide whether a conduit
        /// end counts as fitted.
        /// </summary>
        private static readonly double NodeMatchToleranceFeet = ParameterUnitHelper.MillimetersToFeet(1.0); // 1mm

        // Per-kind fixed segment counts, checked at the input boundary so a wrong-length ids array
        // fails validation before anything is created.
        private static readonly Dictionary<string, int> RequiredSegmentCounts = new Dictionary<string, int>
        {
            { "elbow", 2 },
            { "tee", 3 },
            { "cross", 4 },
            { "union", 2 }
        };

        // Rough figures for the angle Revit's elbow fitting supports between the two connector
        // directions - used only to attach a clearer explanation to a NewElbowFitting failure,
        // not enforced as a hard pre-check.
        private const double ElbowMinAngleDeg = 2.0;
        private const double ElbowMaxAngleDeg = 95.0;

        /// <summary>
        /// A validated segment plus the state the stages fill in: the resolved points, the created
        /// conduit and whether a diameter write was queued.
        /// </summary>
        private sealed class SegmentSpec
        {
            public string Id;
            public double FromX, FromY, ToX, ToY; // declared, mm
            public double? DiameterMm;            // null = not given
            public string DiameterRef;
            public string Mark;
            /// <summary>
            /// Set in the conduit stage; it stays false for a segment whose conduit was never
            /// created.
            /// </summary>
            public bool DiameterQueued;
            public double ZStartMm, ZEndMm;       // required offsets above the resolved level (+ the network's zOffsetMm)
            public XYZ StartXYZ, EndXYZ;          // resolved project feet (populated after level resolve, before any write op)
            public Conduit Conduit;               // populated as stage 1 creates each conduit
            public ElementId ConduitId;           // authoritative handle
            public ProvenancePlan Provenance = ProvenancePlan.Empty;

        }

        private sealed class FittingSpec
        {
            public string Kind;
            public double AtX, AtY;          // declared, mm
            public List<SegmentSpec> Segments; // in declared sequence
            public XYZ NodeXYZ;                            // resolved project feet
            /// <summary>
            /// Set only by TryCreateFitting on success, and read by IsFittedEnd.
            /// </summary>
            public bool Inserted;                          // true once the fitting was created
        }

        /// <summary>A fatal failure in the conduit-creation stage — no fitting can exist without every conduit.</summary>
        private sealed class StageFailureException : Exception
        {
            /// <summary>
            /// Only RunConduitStage throws this, with stage "conduits" and the index of the failing
            /// segment; Execute reports both in the envelope.
            /// </summary>
            public StageFailureException(string stage, int index, string message) : base(message)
            {
                Stage = stage;
                Index = index;
            }

            public string Stage { get; }
            public int Index { get; }
        }
    }
}
