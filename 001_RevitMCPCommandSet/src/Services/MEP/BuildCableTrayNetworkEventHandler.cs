/*
 * Builds a cable tray network in the active Revit document from a request listing segments and
 * fitting nodes, as a single undoable transaction group. Execute validates everything first:
 * segment fields, fitting kinds and segment ids, the tray type and level, the project size list,
 * and whether the type can name a rule for each fitting. It then returns a dry-run plan, returns a
 * refusal, or opens the group. Inside one transaction it creates trays, inserts fittings at the
 * free connectors nearest each node, queues provenance, pre-validates every queued write and reads
 * back positions and sizes. After commit it re-reads the sizes and keeps the group only when no
 * refusal was raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// build_cable_tray_network.
    ///
    /// A network is CableTray.Create per segment plus doc.Create.NewXxxFitting at each declared node,
    /// all inside one transaction group. Sizes, Mark and provenance are queued as strict writes, the
    /// placement is read back before commit, and the committed sizes are read back after commit.
    /// </summary>
    public class BuildCableTrayNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Signalled in the finally block of Execute, so WaitForCompletion returns once Result
        /// holds the envelope of the run on every path. SetParameters and ResetCompletion clear it
        /// again before the next request.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Assigned at the start of each Execute. _uiDoc and _doc read through it on every access,
        /// so they follow the document that is active during the current run, and they throw if
        /// touched before any Execute has run.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Clears only the completion signal and leaves NetworkData as it is, so the same request
        /// can be run and waited on again.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Input for the next Execute. While it is still null, Execute throws
        /// ArgumentNullException, which ends up in the generic error envelope with failedIndex -1.
        /// </summary>
        public CableTrayNetworkCreationInfo NetworkData { get; private set; }
        /// <summary>
        /// The completed envelope of the last run, whether dry-run plan, refusal, success or
        /// failure. Every Execute replaces it, and it is also serialized to the breadcrumb file.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Stores the request and re-arms the completion event. Call it before raising the external
        /// event, because the event is still set from the previous run and a waiter would otherwise
        /// return at once with the old Result.
        /// </summary>
        public void SetParameters(CableTrayNetworkCreationInfo data)
        {
            NetworkData = data;
            _resetEvent.Reset();
        }

        #region transaction + fidelity names

        /// <summary>Transaction-group and transaction label.</summary>
        private const string GroupName = "MCP:build_cable_tray_network";

        /// <summary>Fidelity fieldName of the Width parameter.</summary>
        private const string WidthField = "RBS_CABLETRAY_WIDTH_PARAM";

        /// <summary>Fidelity fieldName of the Height parameter.</summary>
        private const string HeightField = "RBS_CABLETRAY_HEIGHT_PARAM";

        /// <summary>Suffix on the end-point rows read right after each tray is created, before any fitting is inserted.</summary>
        private const string BeforeFittings = " (before fittings)";

        /// <summary>Suffix on a fitting's connector-size and location rows.</summary>
        private const string FittingSuffix = " (fitting)";

        /// <summary>Suffix on the size rows read back after commit.</summary>
        private const string AfterCommit = " (after commit)";

        /// <summary>Connectors further apart than this get a warning BEFORE the fitting is attempted. 1e-6 ft is 0.0003mm: exact coincidence in practice.</summary>
        private const double CoincidenceToleranceFeet = 1e-06;

        /// <summary>Tolerance for "the requested size is on the project's cable tray size list".</summary>
        private const double SizeListToleranceMm = 0.01;

        /// <summary>How many segment requirements each NewXxxFitting overload takes.</summary>
        private static readonly Dictionary<string, int> RequiredSegmentCounts = new Dictionary<string, int>
        {
            { "elbow", 2 },
            { "tee", 3 },
            { "cross", 4 },
            { "union", 2 },
        };

        /// <summary>Max length of each name-candidate list in an error message.</summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Tolerance (1 mm) for finding a segment's free connector nearest a declared fitting node, and for deciding whether a
        /// segment end sits on an inserted fitting's node.
        /// </summary>
        private static readonly double NodeMatchToleranceFeet = ParameterUnitHelper.MillimetersToFeet(1.0);

        #endregion

        #region validation result types

        /// <summary>
        /// The resolved cable tray type's facts the validate stage needs: Family.IsWithFitting and the fitting families its
        /// fitting parameters hold.
        /// </summary>
        private sealed class TrayTypeFacts
        {
            /// <summary>The project-scoped type key, for Result.extras.plan and rule ids.</summary>
            public string Key;

            /// <summary>The type's IsWithFitting, read as false if the flag is not readable.</summary>
            public bool IsWithFitting;

            /// <summary>Fitting token -> the symbol ElementId the type's fitting parameter currently holds.</summary>
            public readonly Dictionary<string, ElementId> Fittings = new Dictionary<string, ElementId>(StringComparer.Ordinal);
        }

        /// <summary>One network segment, resolved: validated fields, its write plan, and (once created) its live tray.</summary>
        private class SegmentSpec
        {
            /// <summary>
            /// The segment id from the request. Validation requires it to be non-blank and unique,
            /// and fittings look segments up by it with ordinal, case-sensitive matching.
            /// </summary>
            public string Id;

            /// <summary>
            /// Plan coordinates in millimetres, relative to the level, read from from_xy_mm and
            /// to_xy_mm. Execute later turns them into StartXYZ and EndXYZ.
            /// </summary>
            public double FromX;
            public double FromY;
            public double ToX;
            public double ToY;

            /// <summary>Validated widthMm; never defaulted.</summary>
            public double? WidthMm;

            /// <summary>Validated heightMm; never defaulted.</summary>
            public double? HeightMm;

            /// <summary>The request path of the width, used as the row reference.</summary>
            public string WidthRef;

            /// <summary>
            /// The request path of the height, for example network.segments[2].heightMm. It serves
            /// as the row reference and appears in messages.
            /// </summary>
            public string HeightRef;
            /// <summary>
            /// The requested Mark. It is null when omitted and is then passed on as null; a value
            /// that is present but blank is rejected in ValidateSegments.
            /// </summary>
            public string Mark;

            /// <summary>Whether a Width / Height write was queued for this tray, consumed by the after-commit checks.</summary>
            public bool WidthQueued;

            public bool HeightQueued;

            /// <summary>
            /// Required offsets above the resolved level, in mm. When StartXYZ and EndXYZ are
            /// computed, the request's ZOffsetMm is added to each, so a segment can slope between
            /// its ends.
            /// </summary>
            public double ZStartMm;
            public double ZEndMm;

            /// <summary>from/to as project-absolute feet XYZ, for CableTray.Create and the end-point read-back.</summary>
            public XYZ StartXYZ;

            public XYZ EndXYZ;

            /// <summary>
            /// The created tray and its id. TrayId stays null for a segment whose tray was never
            /// created, and VerifyAfterCommit and VerifyFittings skip such segments. ResolveTray
            /// tries TrayId first and falls back to Tray.
            /// </summary>
            public Autodesk.Revit.DB.Electrical.CableTray Tray;
            public ElementId TrayId;

            /// <summary>Validated provenance for this segment's tray, prepared in ValidateSegments and applied when the tray is created.</summary>
            public ProvenancePlan Provenance = ProvenancePlan.Empty;
        }

        /// <summary>One network fitting, resolved: its kind, its joined segments, and its node position.</summary>
        private class FittingSpec
        {
            /// <summary>
            /// Kind is always one of elbow, tee, cross or union, because NormalizeFittingKind
            /// returns only those. AtX and AtY are the node in level-relative millimetres, as given
            /// in at_xy_mm.
            /// </summary>
            public string Kind;
            public double AtX;
            public double AtY;

            /// <summary>The joined segments: exactly 2 for elbow/union, 3 for tee, 4 for cross.</summary>
            public List<SegmentSpec> Segments;

            /// <summary>at_xy_mm as project-absolute feet XYZ - the fitting's connector search point and its read-back reference.</summary>
            public XYZ NodeXYZ;

            /// <summary>
            /// Set only after TryCreateFitting obtains an element. IsFittedEnd checks it, so a
            /// segment end whose fitting was refused is still read back as a free end.
            /// </summary>
            public bool Inserted;

            /// <summary>DERIVED_WITHOUT_RULE already raised for this fitting, so it is never raised a second time.</summary>
            public bool RuleMissingRaised;
        }

        /// <summary>One actually-created fitting: its position in network.fittings, its id and the spec it was built from.</summary>
        private sealed class FittingRecord
        {
            /// <summary>
            /// Index is the position in network.fittings, so refused fittings leave gaps in the
            /// sequence. Id is the element that was inserted; for a union it can be the owner found
            /// by FindSubstitutedFittingOwner after a null return.
            /// </summary>
            public int Index;
            public string Kind;
            public string Reference;
            public ElementId Id;
            public FittingSpec Spec;
        }

        /// <summary>State of one Execute run, shared by the pipeline stages.</summary>
        private sealed class BuildRun
        {
            /// <summary>
            /// The single ledger of the run. Every stage raises and adds rows to it, and every
            /// envelope in Execute is built from it.
            /// </summary>
            public FidelityLedger Ledger;

            /// <summary>
            /// Holds the pending length, Mark and provenance writes for trays and fittings.
            /// RunTrayStage inspects its Lengths to set WidthQueued and HeightQueued, and
            /// StrictParameterWrite.Verify checks all of it before commit.
            /// </summary>
            public readonly StrictWriteSet Writes = new StrictWriteSet();

            /// <summary>Warnings, in discovery order.</summary>
            public readonly List<string> Warnings = new List<string>();

            /// <summary>Created CableTray ids, in network.segments order.</summary>
            public readonly List<string> TrayIds = new List<string>();

            /// <summary>Created fitting ids, in creation order.</summary>
            public readonly List<string> FittingIds = new List<string>();

            /// <summary>
            /// Fittings gets one record per inserted fitting, in creation order. UnfittedNodes gets
            /// one anonymous entry per refused fitting and is reported in extras.report even when
            /// nothing was committed.
            /// </summary>
            public readonly List<FittingRecord> Fittings = new List<FittingRecord>();
            public readonly List<object> UnfittedNodes = new List<object>();

            /// <summary>extras.derived entries.</summary>
            public readonly List<object> Derived = new List<object>();
        }

        /// <summary>A failure inside a write stage, carrying the stage name and the index of the item it failed on.</summary>
        private class StageFailureException : Exception
        {
            /// <summary>
            /// Thrown only by the tray stage, so that Execute can report failedStage and
            /// failedIndex. Every other exception is reported with a null stage and an index of -1.
            /// </summary>
            public StageFailureException(string stage, int index, string message) : base(message)
            {
                Stage = stage;
                Index = index;
            }

            public string Stage { get; }

            public int Index { get; }
        }

        #endregion

        /// <summary>
        /// Runs on Revit's API thread when the external event fires. Every exit path, including a
        /// thrown exception, sets Result and then signals completion in finally, so a waiting
        /// caller is always released.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            // The timing covers validation, the transactions and the read-backs. Each exit path
            // stops the stopwatch before building its envelope, so Ms never includes the
            // breadcrumb write.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // One ledger for the whole run.
            var ledger = new FidelityLedger(true);
            var run = new BuildRun { Ledger = ledger };
            // Declared outside the try so the failure envelopes can absorb messages collected
            // before an exception. It stays null when no transaction was started, and then
            // AbsorbCaptured receives null.
            FidelityFailureCollector failureCollector = null;
            // trayGroupStarted feeds TxnLabel, so a failure envelope shows whether a group was
            // ever opened. committed ends true only when the stage transaction committed and the
            // group was assimilated.
            var trayGroupStarted = false;
            var committed = false;

            try
            {
                // The ledger's Strict flag is taken from the request before any validation step
                // raises into the ledger, so every later row and raise is recorded under the
                // requested mode.
                var data = NetworkData ?? throw new ArgumentNullException("NetworkData", "No cable tray network data provided");
                ledger.Strict = data.Strict;
                var provenanceWriter = new ProvenanceWriter(_doc, ledger);

                // The order matters. Segments come first because fittings resolve their segment
                // ids against them. Then the tray type and level are resolved; when either is
                // absent, the run throws with a list of candidate names.
                var segments = ValidateSegments(data, ledger, provenanceWriter);
                var fittingSpecs = ValidateFittings(data, segments);
                var typeId = ResolveByIdOrName<Autodesk.Revit.DB.Electrical.CableTrayType>(data.TrayTypeId, data.TrayTypeName, "CableTrayType")
                    ?? throw new ArgumentException("build_cable_tray_network requires trayTypeId or trayTypeName - there is no default CableTrayType. " + CandidateList<Autodesk.Revit.DB.Electrical.CableTrayType>());
                var levelId = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level")
                    ?? throw new ArgumentException("build_cable_tray_network requires levelId or levelName - there is no default level. " + CandidateList<Level>());
                // Turns the resolved ids into typed elements. ResolveByIdOrName already filtered
                // by class, so these guards throw only when an id does not map back to that class.
                if (!(_doc.GetElement(levelId) is Level level))
                {
                    throw new InvalidOperationException($"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");
                }
                if (!(_doc.GetElement(typeId) is Autodesk.Revit.DB.Electrical.CableTrayType trayType))
                {
                    throw new InvalidOperationException($"Resolved trayTypeId '{typeId.GetValue()}' did not resolve back to a CableTrayType.");
                }

                // All three run before any transaction is opened. CheckSizeList can throw under
                // strict, and PredictFittingRules can raise DERIVED_WITHOUT_RULE. Either one stops
                // the run before a single element exists, so nothing needs rolling back.
                var typeFacts = ReadTypeFacts(trayType);
                CheckSizeList(segments, data.Strict, run.Warnings);
                PredictFittingRules(fittingSpecs, typeFacts, ledger);

                // Level-relative millimetres to project-absolute feet, for CableTray.Create's segment
                // endpoints and each fitting's connector search.
                foreach (var segment in segments)
                {
                    // LevelDatum.ToProjectFeet takes level-relative millimetres and returns
                    // project feet. Example: ZOffsetMm 2500 with zStartMm 100 and zEndMm 300
                    // places the start 2600 mm above the level and the end 2800 mm above it.
                    segment.StartXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(segment.FromX, segment.FromY, data.ZOffsetMm + segment.ZStartMm), level);
                    segment.EndXYZ = LevelDatum.ToProjectFeet(
                        new JZPoint(segment.ToX, segment.ToY, data.ZOffsetMm + segment.ZEndMm), level);
                }
                foreach (var fit in fittingSpecs)
                {
                    // Nodes get z 0 because only their plan X and Y are ever used. Connector
                    // matching, IsFittedEnd and the fitting location rows all compare X and Y
                    // alone.
                    fit.NodeXYZ = LevelDatum.ToProjectFeet(new JZPoint(fit.AtX, fit.AtY, 0.0), level);
                }

                if (data.DryRun)
                {
                    // A dry run reports the plan without opening a transaction.
                    if (!ledger.Strict)
                    {
                        // With strict:false an unset size would fall back to the type default: flag it.
                        foreach (var segment in segments)
                        {
                            // Reached only with strict:false. The absent size was already recorded
                            // through ledger.Missing in ValidateSegments; this raise adds that the
                            // real call would fall back to the type default.
                            if (!segment.WidthMm.HasValue)
                                ledger.Raise("ASSUMED_TYPE_DEFAULT", segment.WidthRef + " was not given: with strict:false the real call would use the type default.",
                                    elementId: null, reference: segment.WidthRef, fieldName: WidthField);
                            if (!segment.HeightMm.HasValue)
                                ledger.Raise("ASSUMED_TYPE_DEFAULT", segment.HeightRef + " was not given: with strict:false the real call would use the type default.",
                                    elementId: null, reference: segment.HeightRef, fieldName: HeightField);
                        }
                    }
                    // Counts start at zero for all four kinds, so the plan always lists every
                    // kind. Example: two elbows and one tee give elbow 2, tee 1, cross 0 and union
                    // 0.
                    var fittingCounts = RequiredSegmentCounts.Keys.ToDictionary(k => k, _ => 0);
                    foreach (var fit in fittingSpecs)
                    {
                        fittingCounts[fit.Kind]++;
                    }
                    stopwatch.Stop();
                    var dryEnvelope = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = stopwatch.ElapsedMilliseconds,
                    };
                    AddRunWarnings(dryEnvelope, run.Warnings);
                    // The plan echoes the resolved ids, the type key and IsWithFitting. For each
                    // entry of TypeFittingParams it gives the 'Family: Type' name of the symbol
                    // held, or null when the slot is empty or holds no FamilySymbol.
                    dryEnvelope.Extras["plan"] = new
                    {
                        levelId = levelId.GetValue().ToString(),
                        trayTypeId = typeId.GetValue().ToString(),
                        trayTypeKey = typeFacts.Key,
                        trayTypeIsWithFitting = typeFacts.IsWithFitting,
                        // The type's own fitting parameters and the symbols they hold right now.
                        typeFittings = FittingProvenanceRules.TypeFittingParams.ToDictionary(
                            entry => entry.Key,
                            entry => typeFacts.Fittings.TryGetValue(entry.Key, out var symbolId)
                                ? SymbolName(symbolId)
                                : null),
                        segmentCount = segments.Count,
                        fittingCount = fittingSpecs.Count,
                        fittingKindCounts = fittingCounts,
                    };
                    // A dry run returns here even when the ledger already holds refusals. Those
                    // refusals appear in the envelope, and nothing is written in either case.
                    Result = dryEnvelope.Complete();
                    return;
                }

                // No transaction is opened over a precondition that is already refused.
                if (ledger.HasRefusal)
                {
                    // Any refusal raised so far, for example a DERIVED_WITHOUT_RULE predicted
                    // under strict, ends the run here. The envelope then has Txn null and lists no
                    // element ids.
                    stopwatch.Stop();
                    var refusedEnvelope = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = stopwatch.ElapsedMilliseconds,
                    };
                    AddRunWarnings(refusedEnvelope, run.Warnings);
                    Result = refusedEnvelope.Complete();
                    return;
                }

                // The group wraps one transaction so that the work can still be discarded after
                // that transaction has committed, which happens when VerifyAfterCommit raises a
                // refusal.
                using (TransactionGroup tg = new TransactionGroup(_doc, GroupName))
                {
                    var tgStatus = tg.Start();
                    if (tgStatus != TransactionStatus.Started)
                    {
                        throw new InvalidOperationException($"Revit did not start the transaction group {GroupName} (status {tgStatus}); nothing was written.");
                    }
                    trayGroupStarted = true;

                    try
                    {
                        using (Transaction t = new Transaction(_doc, GroupName))
                        {
                            var tStatus = t.Start();
                            if (tStatus != TransactionStatus.Started)
                            {
                                throw new InvalidOperationException($"Revit did not start the transaction {GroupName} (status {tStatus}); nothing was written.");
                            }
                            // Failure messages collected inside this transaction, so the envelope can carry them, bounded.
                            failureCollector = FidelityFailureCollector.Install(t);

                            try
                            {
                                // The stage order is required. Fittings need the trays'
                                // connectors, provenance needs the inserted fittings, and Verify
                                // must see every queued tray and fitting write before the
                                // read-backs and the commit decision.
                                RunTrayStage(segments, typeId, levelId, run);
                                RunFittingStage(fittingSpecs, run);
                                RecordFittingProvenance(typeFacts, provenanceWriter, run);

                                // Strict parameter pre-validation of every pending tray and fitting write.
                                StrictParameterWrite.Verify(_doc, run.Writes, ledger);

                                // Read back the free segment ends and the fittings' sizes and positions.
                                VerifyBuilt(segments, fittingSpecs, run);

                                // The result of CommitOrRollBack gates both VerifyAfterCommit and
                                // whether the group is assimilated or rolled back.
                                committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                            }
                            catch (Exception)
                            {
                                // Any exception out of the stages or the verification rolls the
                                // transaction back, so nothing persists behind the error envelope.
                                if (t.GetStatus() == TransactionStatus.Started)
                                {
                                    t.RollBack();
                                }
                                throw;
                            }
                        }

                        if (committed)
                        {
                            // Re-reads the sizes from the committed model. Any mismatch found here
                            // still undoes the whole build, because a refusal in the ledger sends
                            // the group to RollBack instead of Assimilate.
                            VerifyAfterCommit(segments, ledger);
                        }

                        // Assimilate the group only when the stage transaction committed AND the
                        // post-commit verification raised no refusal; otherwise roll the whole call back.
                        if (committed && !ledger.HasRefusal)
                        {
                            // Assimilate merges the inner transaction into one undo step named
                            // GroupName. A status other than Committed is turned into
                            // COMMIT_ROLLED_BACK, and the group is rolled back if it is still
                            // open.
                            var commitStatus = tg.Assimilate();
                            if (commitStatus != TransactionStatus.Committed)
                            {
                                committed = false;
                                ledger.Raise("COMMIT_ROLLED_BACK", $"Revit did not assimilate the transaction group (status {commitStatus}); nothing was written.");
                                if (tg.GetStatus() == TransactionStatus.Started)
                                {
                                    tg.RollBack();
                                }
                            }
                        }
                        else
                        {
                            // Reached when the transaction was rolled back or a refusal was
                            // raised. committed is forced to false, so the envelope lists no
                            // element ids and reports zero counts.
                            committed = false;
                            tg.RollBack();
                        }
                    }
                    catch (Exception)
                    {
                        // Roll the group back so a failing attempt does not strand it open.
                        if (tg.GetStatus() == TransactionStatus.Started)
                        {
                            tg.RollBack();
                        }
                        throw;
                    }
                }

                // This envelope is built on both the committed and the rolled-back path. Element
                // ids, counts and derived facts appear only when the run committed, while
                // unfittedNodes is reported either way.
                stopwatch.Stop();
                var ok = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, trayGroupStarted, committed),
                    Ms = stopwatch.ElapsedMilliseconds,
                };
                if (committed)
                {
                    ok.ElementIds.AddRange(run.TrayIds);
                    ok.ElementIds.AddRange(run.FittingIds);
                }

                ok.Extras["report"] = new
                {
                    trayCount = committed ? run.TrayIds.Count : 0,
                    fittingCount = committed ? run.FittingIds.Count : 0,
                    unfittedNodes = run.UnfittedNodes,
                };
                // A failed/refused run produces no derived facts (the transaction was rolled back).
                ok.Extras["derived"] = committed ? run.Derived.ToList() : new List<object>();
                AddRunWarnings(ok, run.Warnings);
                // Takes at most 60 captured failure messages from the transaction, the same bound
                // applied to warnings.
                ok.AbsorbCaptured(failureCollector?.All, 60);
                Result = ok.Complete();
            }
            catch (StageFailureException sfe)
            {
                // By the time a tray-stage failure gets here, the catches inside Execute have
                // already rolled back the transaction and the group and rethrown. Committed is
                // therefore false, and failedIndex points into network.segments.
                stopwatch.Stop();
                // Report the failing stage and index.
                var fail = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, trayGroupStarted, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = sfe.Message,
                };
                fail.Extras["failedStage"] = sfe.Stage;
                fail.Extras["failedIndex"] = sfe.Index;
                AddRunWarnings(fail, run.Warnings);
                fail.AbsorbCaptured(failureCollector?.All, 60);
                Result = fail.Complete();
            }
            catch (Exception ex)
            {
                // Validation errors, a size-list refusal under strict, transaction start failures
                // and API exceptions outside the tray stage all end here. failedIndex -1 marks
                // that no stage index applies.
                stopwatch.Stop();
                var fail = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(GroupName, trayGroupStarted, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                fail.Extras["failedStage"] = null;
                fail.Extras["failedIndex"] = -1;
                AddRunWarnings(fail, run.Warnings);
                fail.AbsorbCaptured(failureCollector?.All, 60);
                Result = fail.Complete();
            }
            finally
            {
                // Breadcrumb of the last result.
                try
                {
                    if (Result != null)
                    {
                        // A best-effort breadcrumb: the serialized Result is written under the
                        // user's local application data. Any failure while writing it is
                        // swallowed, so it can neither replace Result nor skip the completion
                        // signal below.
                        var stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Gardetec");
                        Directory.CreateDirectory(stateDir);
                        var breadcrumbPath = Path.Combine(stateDir, "last_cable_tray_network_build_result.json");
                        File.WriteAllText(breadcrumbPath, JsonConvert.SerializeObject(Result, Formatting.Indented));
                    }
                }
                catch { }

                // Set last, after Result and the breadcrumb, so a waiter that wakes always reads
                // the final Result of this run.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Copy a run's warnings into the response envelope, bounded, recording the number omitted past the cap.
        /// </summary>
        private static void AddRunWarnings(FidelityEnvelope env, List<string> warnings)
        {
            // Example: 75 warnings give the first 60 in discovery order and an omitted count of
            // 15; 10 warnings give all 10 and an omitted count of 0.
            env.AddWarnings(warnings.Take(60));
            env.AddOmitted(Math.Max(0, warnings.Count - 60));
        }

        #region validate stage

        /// <summary>
        /// Read the resolved cable tray type's facts: IsWithFitting, and every fitting parameter that currently holds a
        /// FamilySymbol. Read-only.
        /// </summary>
        private TrayTypeFacts ReadTypeFacts(Autodesk.Revit.DB.Electrical.CableTrayType type)
        {
            // Every family name in the document is passed to MepCatalogue.TypeKey, together with
            // the type's own type and family names, to form the key used in the plan and in rule
            // ids.
            var families = new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Select(f => f.Name)
                .ToList();
            var facts = new TrayTypeFacts { Key = MepCatalogue.TypeKey(type.Name, type.FamilyName, families) };
            // A failing read of IsWithFitting is recorded as false instead of stopping validation.
            try
            {
                facts.IsWithFitting = type.IsWithFitting;
            }
            catch (Exception)
            {
                facts.IsWithFitting = false;
            }
            // Each TypeFittingParams entry maps a token to a BuiltInParameter name. An entry is
            // skipped when the name does not parse, the parameter is absent or not an ElementId,
            // the id is unset, or it points at something other than a FamilySymbol. Fittings
            // therefore holds only slots with a real symbol.
            foreach (var entry in FittingProvenanceRules.TypeFittingParams)
            {
                if (!Enum.TryParse(entry.Value, out BuiltInParameter bip))
                {
                    continue;
                }
                var parameter = type.get_Parameter(bip);
                if (parameter == null || parameter.StorageType != StorageType.ElementId)
                {
                    continue;
                }
                var symbolId = parameter.AsElementId();
                if (symbolId == null || symbolId == ElementId.InvalidElementId)
                {
                    continue;
                }
                if (_doc.GetElement(symbolId) is FamilySymbol)
                {
                    facts.Fittings[entry.Key] = symbolId;
                }
            }
            return facts;
        }

        /// <summary>"FamilyName: TypeName" of a FamilySymbol id, null when it does not resolve to one.</summary>
        private string SymbolName(ElementId symbolId)
        {
            return symbolId != null && _doc.GetElement(symbolId) is FamilySymbol symbol
                ? symbol.FamilyName + ": " + symbol.Name
                : null;
        }

        /// <summary>
        /// Check every requested width/height against the project's cable tray size list (the sizes flagged UsedInSizeLists).
        /// Under strict a missing size is refused before any transaction is opened; under strict:false it is written as asked
        /// with a warning.
        /// </summary>
        private void CheckSizeList(List<SegmentSpec> segments, bool strict, List<string> warnings)
        {
            // Sizes come from the document-wide CableTraySizes table. Only entries flagged
            // UsedInSizeLists are compared, each NominalDiameter converted from feet to
            // millimetres. totalSizes counts every entry and is used only in the warning.
            var sizeListMm = new List<double>();
            var totalSizes = 0;
            foreach (var size in CableTraySizes.GetCableTraySizes(_doc))
            {
                totalSizes++;
                if (size.UsedInSizeLists)
                {
                    sizeListMm.Add(ParameterUnitHelper.FeetToMillimeters(size.NominalDiameter));
                }
            }
            // An empty list turns the check off with a warning rather than refusing every
            // requested size.
            if (sizeListMm.Count == 0)
            {
                warnings.Add($"The project's cable tray size list has no size used in size lists ({totalSizes} size(s) in the table), so widths and heights were not checked against it.");
                return;
            }
            sizeListMm.Sort();

            var missing = new List<string>();
            foreach (var seg in segments)
            {
                // Width and height are checked against the same list within 0.01 mm. Example: with
                // 100, 150 and 200 listed, 150.005 passes and 125 is reported. A size that was not
                // given is not checked.
                if (seg.WidthMm.HasValue && !sizeListMm.Any(s => Math.Abs(s - seg.WidthMm.Value) <= SizeListToleranceMm))
                {
                    missing.Add($"{seg.WidthRef} {WriteFidelity.Invariant(seg.WidthMm.Value)} mm");
                }
                if (seg.HeightMm.HasValue && !sizeListMm.Any(s => Math.Abs(s - seg.HeightMm.Value) <= SizeListToleranceMm))
                {
                    missing.Add($"{seg.HeightRef} {WriteFidelity.Invariant(seg.HeightMm.Value)} mm");
                }
            }
            if (missing.Count == 0)
            {
                return;
            }

            // Only the first 40 sizes appear in the message, rounded to three decimals. Because
            // the list was sorted, these are the smallest listed sizes.
            var sizeList = string.Join(", ", sizeListMm.Take(40).Select(s => WriteFidelity.Invariant(Math.Round(s, 3))));
            var issue = "not on the project's cable tray size list (Electrical Settings > Cable Tray Settings > Size; a cable tray type has no size list of its own): " + string.Join("; ", missing) + ". Listed sizes (mm): " + sizeList + ".";
            // Under strict this throws before any transaction opens and lands in the generic error
            // envelope. Under strict:false every miss goes into one warning and the sizes are
            // written as requested.
            if (strict)
            {
                throw new ArgumentException("build_cable_tray_network refused (strict), nothing was opened: " + issue + " Pick a listed size, add the size in Electrical Settings, or send strict:false to write it anyway.");
            }
            warnings.Add("strict:false - written as asked although " + issue);
        }

        /// <summary>
        /// For every requested fitting whose kind has no fitting family on the resolved type, raise DERIVED_WITHOUT_RULE now -
        /// before the transaction opens - so strict refuses for it and strict:false carries it on the envelope.
        /// </summary>
        private static void PredictFittingRules(List<FittingSpec> fittings, TrayTypeFacts facts, FidelityLedger ledger)
        {
            // A kind can be served by more than one type slot, and a single filled slot is enough.
            // RuleMissingRaised records that a raise happened, so RecordFittingProvenance does not
            // raise a second time for the same fitting.
            for (var i = 0; i < fittings.Count; i++)
            {
                var fit = fittings[i];
                var candidates = FittingProvenanceRules.TypeFittingTokensFor(fit.Kind);
                if (candidates.Any(t => facts.Fittings.ContainsKey(t)))
                {
                    continue;
                }
                fit.RuleMissingRaised = true;
                var rules = string.Join(", ", candidates.Select(FittingProvenanceRules.TypeFittingParamName));
                ledger.Raise("DERIVED_WITHOUT_RULE", $"network.fittings[{i}] ({fit.Kind}): the cable tray type '{facts.Key}' names no fitting family in {rules}, so a fitting Revit inserts here could not name its rule (template:type-fitting:<type>:<parameter>). Set the fitting in the type's properties, or use a type that has one.", reference: $"network.fittings[{i}]", fieldName: "Gardetec_RuleId");
            }
        }

        #endregion

        #region tray stage

        /// <summary>
        /// One CableTray.Create per segment in network.segments order, then the tray's width, height, Mark and provenance
        /// writes are queued and its end points are read back.
        /// </summary>
        private void RunTrayStage(List<SegmentSpec> segments, ElementId trayTypeId, ElementId levelId, BuildRun run)
        {
            // Trays are created in request order, so run.TrayIds and failedIndex line up with
            // network.segments.
            for (var i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                var start = seg.StartXYZ;   // ZOffsetMm + the resolved level's own elevation already added in Execute
                var end = seg.EndXYZ;
                Autodesk.Revit.DB.Electrical.CableTray tray;
                try
                {
                    tray = Autodesk.Revit.DB.Electrical.CableTray.Create(_doc, trayTypeId, start, end, levelId);
                }
                catch (Exception ex)
                {
                    // A thrown create and a null return both abort the whole stage. Trays created
                    // earlier are discarded by the rollback in Execute.
                    throw new StageFailureException("trays", i, $"CableTray.Create failed for network.segments[{i}] (id '{seg.Id}'): {ex.Message}");
                }
                if (tray == null)
                {
                    throw new StageFailureException("trays", i, $"CableTray.Create returned null for network.segments[{i}] (id '{seg.Id}').");
                }
                seg.Tray = tray;
                seg.TrayId = tray.Id;
                // The id is recorded as soon as the tray exists, but it appears in the envelope
                // only if the run commits.
                run.TrayIds.Add(StrictParameterWrite.IdOf(tray));
                // ApplyLength receives the nullable size. Whether it queues a write when no size
                // was given is up to StrictParameterWrite, so the queued flags below are read from
                // run.Writes instead of assumed.
                StrictParameterWrite.ApplyLength(run.Writes, run.Ledger, tray, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, seg.WidthRef, seg.WidthMm);
                StrictParameterWrite.ApplyLength(run.Writes, run.Ledger, tray, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, seg.HeightRef, seg.HeightMm);
                // These flags gate VerifyAfterCommit: a size whose write was never queued is not
                // re-read after commit.
                seg.WidthQueued = run.Writes.Lengths.Any(w => w.Element.Id == tray.Id && w.Parameter == BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                seg.HeightQueued = run.Writes.Lengths.Any(w => w.Element.Id == tray.Id && w.Parameter == BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                // The Mark and the provenance prepared in ValidateSegments are queued on the new
                // tray in the same run.Writes as the length writes, so Verify checks them
                // together.
                StrictParameterWrite.SetMark(run.Writes, run.Ledger, tray, seg.Mark);
                seg.Provenance.Apply(run.Writes, tray);

                // The created tray's start/end, read back before any fitting joins it.
                VerifyEndpointRows(run.Ledger, tray, start, end, BeforeFittings, compareStart: true, compareEnd: true, reference: $"network.segments[{i}]");
            }
        }

        #endregion

        #region fitting stage

        /// <summary>
        /// One NewXxxFitting per network.fittings entry, each taking the joined segments' free connectors nearest the declared
        /// node. A fitting that cannot be inserted is listed in unfittedNodes and raises FITTING_NOT_INSERTED.
        /// </summary>
        private void RunFittingStage(List<FittingSpec> fittings, BuildRun run)
        {
            // Fittings are tried in request order, and a refusal does not stop the loop. Each
            // insertion uses up connectors, so a later fitting declared at an end already joined
            // finds no free connector there.
            for (var fi = 0; fi < fittings.Count; fi++)
            {
                var fit = fittings[fi];
                var refusedWhy = TryCreateFitting(fit, fi, run);
                if (refusedWhy != null)
                {
                    var joinedIds = fit.Segments.Select(s => s.Id).ToList();
                    // The unfitted entry repeats the node in mm, the kind, the joined segment ids
                    // and the reason. The ledger receives a matching FITTING_NOT_INSERTED with the
                    // same details.
                    run.UnfittedNodes.Add(new { at = new[] { fit.AtX, fit.AtY }, kind = fit.Kind, segmentIds = joinedIds, why = refusedWhy });
                    run.Ledger.Raise("FITTING_NOT_INSERTED", $"network.fittings[{fi}] ({fit.Kind} at [{WriteFidelity.Invariant(fit.AtX)}, {WriteFidelity.Invariant(fit.AtY)}] mm, " +
                        $"segments {string.Join(", ", joinedIds)}) was not inserted: {refusedWhy}", reference: $"network.fittings[{fi}]");
                }
            }
        }

        /// <summary>
        /// The actual doc.Create.NewXxxFitting call per kind, with one still-free connector per joined segment.
        /// Returns null on success (fit.Inserted true, run.FittingIds/Fittings extended); the refusal reason otherwise.
        /// </summary>
        private string TryCreateFitting(FittingSpec fit, int index, BuildRun run)
        {
            var fitRef = $"network.fittings[{index}] (kind '{fit.Kind}')";
            var conns = new List<Connector>();
            // Connectors are picked in segment_ids order, so conns lines up with the argument
            // order of the NewXxxFitting call; for a tee that order is main, main, branch. The
            // first segment without a free connector near the node refuses the fitting.
            foreach (var seg in fit.Segments)
            {
                var conn = PickFreeConnectorAtNode(seg, fit.NodeXYZ.X, fit.NodeXYZ.Y, out var why);
                if (conn == null)
                {
                    return $"could not find a free connector at the declared node on segment '{seg.Id}' ({why})";
                }
                conns.Add(conn);
            }
            // A vertical segment has both free ends on the node in plan; take the end nearest the other chosen connectors.
            for (var k = 0; k < conns.Count; k++)
            {
                conns[k] = PreferEndNearOthers(fit.Segments[k], conns, k);
            }

            // Warn before the call when the chosen connectors are not coincident.
            var maxPairGapFeet = 0.0;
            // Takes the largest 3D distance over every pair of connectors. Example: three
            // connectors at 0, 0.5 and 1.2 mm along one line give a gap of 1.2 mm, which exceeds
            // the tolerance and adds a warning, but the call is still attempted.
            for (var a = 0; a < conns.Count; a++)
            {
                for (var b = a + 1; b < conns.Count; b++)
                {
                    maxPairGapFeet = Math.Max(maxPairGapFeet, conns[a].Origin.DistanceTo(conns[b].Origin));
                }
            }
            if (maxPairGapFeet > CoincidenceToleranceFeet)
            {
                AddWarning(run.Warnings, fitRef + $": the chosen connectors are up to {ParameterUnitHelper.FeetToMillimeters(maxPairGapFeet):F3}mm apart; attempting the fitting anyway - Revit may reject it as non-coincident.");
            }

            Element created = null;
            string createError = null;
            // An API exception becomes the refusal text instead of propagating, so one failed
            // fitting is reported and the build continues. The default branch's ArgumentException
            // is caught the same way, although NormalizeFittingKind already limits the kinds.
            try
            {
                switch (fit.Kind)
                {
                    case "elbow":
                        created = _doc.Create.NewElbowFitting(conns[0], conns[1]);
                        break;
                    case "tee":
                        created = _doc.Create.NewTeeFitting(conns[0], conns[1], conns[2]);
                        break;
                    case "cross":
                        created = _doc.Create.NewCrossFitting(conns[0], conns[1], conns[2], conns[3]);
                        break;
                    case "union":
                        // NewUnionFitting can return null although a fitting was placed: look for the
                        // element that now joins the two connectors.
                        created = _doc.Create.NewUnionFitting(conns[0], conns[1]);
                        if (created == null)
                        {
                            created = FindSubstitutedFittingOwner(conns[0], conns[1]);
                            if (created != null)
                            {
                                AddWarning(run.Warnings, fitRef + $": NewUnionFitting returned null on success: Revit substituted element {created.Id.GetValue()} ('{DescribeElementType(created)}').");
                            }
                        }
                        break;
                    default:
                        throw new ArgumentException($"Unsupported fitting kind '{fit.Kind}'.");
                }
            }
            catch (Exception ex)
            {
                createError = $"doc.Create.{FittingMethodName(fit.Kind)} threw {ex.GetType().Name}: {ex.Message}";
            }

            // A null result with no exception also counts as a refusal.
            if (createError == null && created == null)
            {
                createError = $"doc.Create.{FittingMethodName(fit.Kind)} returned no fitting (Revit gave no message).";
            }
            if (createError != null)
            {
                return createError;
            }

            // Only a fitting that reaches this point counts as inserted. It is later given
            // provenance, checked by IsFittedEnd, and verified by VerifyFittings.
            fit.Inserted = true;
            run.FittingIds.Add(StrictParameterWrite.IdOf(created));
            run.Fittings.Add(new FittingRecord { Index = index, Kind = fit.Kind, Reference = $"network.fittings[{index}]", Id = created.Id, Spec = fit });
            return null;
        }

        /// <summary>
        /// The element, other than the connector's own tray and any MEP system, that an End or Curve connector joined to
        /// either of the two connectors belongs to - or null.
        /// </summary>
        private static Element FindSubstitutedFittingOwner(Connector a, Connector b)
        {
            // Checks a first, then b. It returns the owner of the first connected End or Curve
            // connector that belongs to another element, skipping the probe's own tray and any MEP
            // system.
            foreach (var probe in new[] { a, b })
            {
                if (!probe.IsConnected)
                {
                    continue;
                }
                foreach (Connector r in probe.AllRefs)
                {
                    if (r?.Owner == null || r.Owner.Id == probe.Owner.Id || r.Owner is Autodesk.Revit.DB.MEPSystem)
                    {
                        continue;
                    }
                    if (r.ConnectorType == ConnectorType.End || r.ConnectorType == ConnectorType.Curve)
                    {
                        return r.Owner;
                    }
                }
            }
            return null;
        }

        /// <summary>"FamilyName: TypeName" of a fitting element, for the diagnostic names in messages.</summary>
        private static string DescribeElementType(Element e)
        {
            // Instances with a symbol give 'Family: Type'. Other elements fall back to their Name,
            // and then to their CLR type name.
            if (e is FamilyInstance fi && fi.Symbol != null)
            {
                return fi.Symbol.Family?.Name + ": " + fi.Symbol.Name;
            }
            return e.Name ?? e.GetType().Name;
        }

        /// <summary>The doc.Create method name used for a fitting kind, for messages.</summary>
        private static string FittingMethodName(string kind)
        {
            // Used only to build refusal text, so an unknown kind still produces a readable method
            // name.
            switch (kind)
            {
                case "elbow":
                    return "NewElbowFitting";
                case "union":
                    return "NewUnionFitting";
                case "tee":
                    return "NewTeeFitting";
                case "cross":
                    return "NewCrossFitting";
                default:
                    return "New" + kind + "Fitting";
            }
        }

        /// <summary>
        /// Map each inserted fitting's symbol onto the type's fitting parameters: a match derives the rule id and is reported in
        /// derived[] (and written on the fitting when the provenance parameters are bound); no match raises DERIVED_WITHOUT_RULE
        /// unless it was already predicted.
        /// </summary>
        private void RecordFittingProvenance(TrayTypeFacts facts, ProvenanceWriter provenanceWriter, BuildRun run)
        {
            // Provenance is written only when both shared parameters exist in the document.
            // Otherwise the rules are still derived and reported in derived[], with one warning
            // when at least one fitting was inserted.
            var provenanceBindable =
                SharedParameterElement.Lookup(_doc, GardetecParameterGuids.ProvenanceGuid) != null
                && SharedParameterElement.Lookup(_doc, GardetecParameterGuids.RuleIdGuid) != null;
            if (!provenanceBindable && run.Fittings.Count > 0)
            {
                AddWarning(run.Warnings, "The Gardetec provenance parameters are not bound in this project: each fitting's rule is reported in derived[] only, not written on the fitting (bind_shared_parameters to write it).");
            }
            foreach (var fitting in run.Fittings)
            {
                var element = _doc.GetElement(fitting.Id);
                var elementId = fitting.Id.GetValue().ToString();
                // The inserted instance's symbol is compared with each slot the kind can use, and
                // the first slot holding that same symbol names the rule. An element that is not a
                // FamilyInstance has no symbol id and never matches.
                var insertedSymbolId = (element as FamilyInstance)?.Symbol?.Id;
                string source = null;
                string value = null;
                foreach (var token in FittingProvenanceRules.TypeFittingTokensFor(fitting.Kind))
                {
                    if (insertedSymbolId != null && facts.Fittings.TryGetValue(token, out var slotSymbolId) && slotSymbolId == insertedSymbolId)
                    {
                        source = token;
                        value = FittingProvenanceRules.TypeFittingRuleFor(facts.Key, token);
                        break;
                    }
                }
                if (value == null)
                {
                    // When PredictFittingRules already raised for this fitting because no slot was
                    // filled, the missing rule is not raised a second time.
                    if (!fitting.Spec.RuleMissingRaised)
                    {
                        run.Ledger.Raise("DERIVED_WITHOUT_RULE", $"{fitting.Reference} ({fitting.Kind}): Revit inserted '{(element == null ? "nothing readable" : DescribeElementType(element))}', which no fitting parameter of the cable tray type '{facts.Key}' holds, so it cannot name its rule and would read as an engineered value.", elementId: elementId, reference: fitting.Reference, fieldName: "Gardetec_RuleId");
                    }
                    continue;
                }
                var sourceName = FittingProvenanceRules.TypeFittingParamName(source);
                run.Derived.Add(new
                {
                    elementId,
                    elementType = "fitting",
                    kind = fitting.Kind,
                    ruleIdHost = SymbolName(insertedSymbolId),
                    parameter = sourceName,
                    ruleId = value,
                    reason = $"the cable tray type '{facts.Key}' holds this family in {sourceName}; joins segments {string.Join(", ", fitting.Spec.Segments.Select(s => s.Id))}",
                });
                // The derived provenance is queued on the fitting like the trays' writes.
                // RecordFittingProvenance runs before StrictParameterWrite.Verify, so Verify
                // checks it too.
                if (provenanceBindable)
                {
                    provenanceWriter.Prepare(
                        new ProvenanceInfo { Provenance = "DERIVED", RuleId = value },
                        $"{fitting.Reference}.provenance").Apply(run.Writes, element);
                }
            }
        }

        #endregion

        #region post-commit + verification

        /// <summary>
        /// After commit, re-read each queued width (and height) from the current tray instance and check it equals the
        /// requested mm. A mismatch or a failed re-read raises READBACK_MISMATCH.
        /// </summary>
        private void VerifyAfterCommit(List<SegmentSpec> segments, FidelityLedger ledger)
        {
            // Trays that were never created have a null TrayId and are skipped. Only sizes that
            // were both requested and queued are re-read.
            foreach (var seg in segments)
            {
                if (seg.TrayId == null)
                {
                    continue;
                }
                var currentTray = _doc.GetElement(seg.TrayId);
                if (seg.WidthMm.HasValue && seg.WidthQueued)
                {
                    AfterCommitRow(ledger, currentTray, seg.TrayId, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, WidthField, seg.WidthMm.Value, seg.WidthRef);
                }
                if (seg.HeightMm.HasValue && seg.HeightQueued)
                {
                    AfterCommitRow(ledger, currentTray, seg.TrayId, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, HeightField, seg.HeightMm.Value, seg.HeightRef);
                }
            }
        }

        /// <summary>One after-commit size row: the re-read must exist and equal the requested mm; otherwise READBACK_MISMATCH.</summary>
        private static void AfterCommitRow(FidelityLedger ledger, Element tray, ElementId trayId, BuiltInParameter bip, string fieldName, double requested, string reference)
        {
            var idStr = trayId.GetValue().ToString();
            var field = fieldName + AfterCommit;
            // A tray that was deleted or invalidated after commit, or a parameter that is not a
            // Double, gives a row with no actual value plus READBACK_MISMATCH.
            var parameter = tray != null && tray.IsValidObject ? tray.get_Parameter(bip) : null;
            if (parameter == null || parameter.StorageType != StorageType.Double)
            {
                // A vanished tray/parameter is reported as READBACK_MISMATCH with no value read.
                ledger.AddRow(idStr, field, requested, null, "mm", null, false);
                ledger.Raise("READBACK_MISMATCH", fieldName + " cannot be read back after commit (the tray or its parameter is gone).", elementId: idStr, reference: reference, fieldName: field, requested: requested, unit: "mm");
                return;
            }
            // The parameter holds internal feet. It is converted to millimetres for the comparison
            // with the request, and the raw feet are passed along as rawValue.
            var actualMm = WriteFidelity.FeetToUnit(parameter.AsDouble(), UnitTypeId.Millimeters);
            ledger.CheckNumber(idStr, field, requested, actualMm, rawValue: parameter.AsDouble(), unit: "mm", quantity: FidelityQuantity.Other, reference: reference);
        }

        /// <summary>The pre-commit read-backs: the segments' free ends, then the fittings.</summary>
        private void VerifyBuilt(List<SegmentSpec> segments, List<FittingSpec> fittingSpecs, BuildRun run)
        {
            // Free ends are checked first, then the fittings. Both only add ledger rows and
            // raises, and CommitOrRollBack acts on the ledger afterwards.
            VerifyFreeEnds(segments, fittingSpecs, run.Ledger);
            VerifyFittings(segments, run);
        }

        /// <summary>Read back each segment end that no inserted fitting sits on.</summary>
        private void VerifyFreeEnds(List<SegmentSpec> segments, List<FittingSpec> fittingSpecs, FidelityLedger ledger)
        {
            for (var i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                var reference = $"network.segments[{i}]";
                var tray = ResolveTray(seg);
                if (tray == null)
                {
                    ledger.Raise("READBACK_MISMATCH", reference + " (id '" + seg.Id + "'): the cable tray cannot be found after Regenerate, so its end points cannot be read back.", elementId: null, reference: reference, fieldName: "location");
                    continue;
                }
                // Only ends without an inserted fitting are compared, with an empty suffix that
                // tells these rows apart from the before-fittings rows. Example: a segment with an
                // inserted elbow at its start gets only end.x, end.y and end.z rows; fitted at
                // both ends, it gets none.
                var startFitted = IsFittedEnd(seg, seg.StartXYZ, fittingSpecs);
                var endFitted = IsFittedEnd(seg, seg.EndXYZ, fittingSpecs);
                if (!(startFitted && endFitted))
                {
                    VerifyEndpointRows(ledger, tray, seg.StartXYZ, seg.EndXYZ, string.Empty, !startFitted, !endFitted, reference);
                }
            }
        }

        /// <summary>Whether an inserted fitting that joins this segment sits (in plan) on the given end.</summary>
        private static bool IsFittedEnd(SegmentSpec seg, XYZ end, List<FittingSpec> fittingSpecs)
        {
            foreach (var fit in fittingSpecs)
            {
                // Uses plan distance only, ignoring z, so a sloped segment still matches its node.
                // The fitting must also be inserted and must list this segment among its own.
                if (fit.Inserted && fit.Segments.Contains(seg)
                    && Math.Sqrt(Math.Pow(end.X - fit.NodeXYZ.X, 2) + Math.Pow(end.Y - fit.NodeXYZ.Y, 2)) <= NodeMatchToleranceFeet)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compare a tray's location-curve end points with the requested start/end, matching the curve's ends to the requested
        /// ones in whichever orientation is closer.
        /// </summary>
        private static void VerifyEndpointRows(FidelityLedger ledger, Element element, XYZ requestedStartFt, XYZ requestedEndFt, string suffix, bool compareStart, bool compareEnd, string reference)
        {
            var id = StrictParameterWrite.IdOf(element);
            var curve = (element.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                var field = "location" + suffix;
                ledger.AddRow(id, field, "curve", null, null, null, false);
                ledger.Raise("READBACK_MISMATCH", "The cable tray has no location curve to read the end points from.", elementId: id, reference: reference, fieldName: field);
                return;
            }
            var first = curve.GetEndPoint(0);
            var second = curve.GetEndPoint(1);
            // Chooses the orientation with the smaller total distance. Example: when the curve's
            // first point lies on the requested end, reversed is true and 'start' is compared with
            // the curve's second point.
            var reversed = first.DistanceTo(requestedEndFt) + second.DistanceTo(requestedStartFt)
                           < first.DistanceTo(requestedStartFt) + second.DistanceTo(requestedEndFt);
            if (compareStart)
            {
                EndpointRows(ledger, id, "start", requestedStartFt, reversed ? second : first, suffix, reference);
            }
            if (compareEnd)
            {
                EndpointRows(ledger, id, "end", requestedEndFt, reversed ? first : second, suffix, reference);
            }
        }

        /// <summary>The x, y and z rows of one end point.</summary>
        private static void EndpointRows(FidelityLedger ledger, string id, string which, XYZ requested, XYZ actual, string suffix, string reference)
        {
            CoordinateRow(ledger, id, which + ".x" + suffix, requested.X, actual.X, reference);
            CoordinateRow(ledger, id, which + ".y" + suffix, requested.Y, actual.Y, reference);
            CoordinateRow(ledger, id, which + ".z" + suffix, requested.Z, actual.Z, reference);
        }

        /// <summary>One coordinate row, compared in mm.</summary>
        private static void CoordinateRow(FidelityLedger ledger, string id, string field, double requestedFt, double actualFt, string reference)
        {
            // Both values are converted from feet to millimetres for the comparison, and the
            // actual feet are kept as the raw value.
            ledger.CheckNumber(id, field, ParameterUnitHelper.FeetToMillimeters(requestedFt), ParameterUnitHelper.FeetToMillimeters(actualFt), actualFt, "mm", FidelityQuantity.Length, null, reference);
        }

        /// <summary>
        /// For each inserted fitting: every End connector must be rectangular, joined to a tray of this call, and of that
        /// tray's width and height; and the fitting's location point must sit on the declared node.
        /// </summary>
        private void VerifyFittings(List<SegmentSpec> segments, BuildRun run)
        {
            var ledger = run.Ledger;
            // Keyed by the numeric id so that JoinedSegment can map a connector's owner back to
            // its segment. Segments without a created tray are left out.
            var trayIdToSegment = new Dictionary<long, SegmentSpec>();
            foreach (var seg in segments)
            {
                if (seg.TrayId != null && seg.TrayId != ElementId.InvalidElementId)
                {
                    trayIdToSegment[seg.TrayId.GetValue()] = seg;
                }
            }
            // Every fitting adds its location.x and location.y fields here, whether or not rows
            // are then recorded for them, and RequireRows receives the whole list once the loop
            // ends.
            var pendingLocations = new List<(string Id, string Field)>();
            foreach (var fitting in run.Fittings)
            {
                var element = fitting.Id != null ? _doc.GetElement(fitting.Id) : null;
                var elementIsValid = element != null && element.IsValidObject;
                var idStr = fitting.Id != null ? fitting.Id.GetValue().ToString() : "?";
                var what = fitting.Reference + " (kind '" + fitting.Kind + "')";
                // Family instances expose their connectors through MEPModel. The MEPCurve branch
                // lets a curve element recorded as a fitting still be read.
                var connectorManager = elementIsValid
                    ? ((element as FamilyInstance)?.MEPModel?.ConnectorManager ?? (element as MEPCurve)?.ConnectorManager)
                    : null;
                const string widthField = "connector.width" + FittingSuffix;
                if (connectorManager == null)
                {
                    ledger.AddRow(idStr, widthField, null, null, "mm", null, false);
                    ledger.Raise("READBACK_MISMATCH", what + ": the fitting or its connectors cannot be read after Regenerate, so its size is not verified.", elementId: idStr, reference: fitting.Reference, fieldName: widthField);
                }
                else
                {
                    // reportedBefore lets the no-End-connector row be added only when the loop
                    // recorded nothing. A fitting whose End connectors were all flagged does not
                    // get a further row.
                    var reportedBefore = ledger.Rows.Count;
                    var j = 0;
                    var checked_ = 0;          // End connectors whose size was compared with a joined tray of this call
                    foreach (Connector conn in connectorManager.Connectors)
                    {
                        // j counts every connector, End or not, so connector[n] names the nth
                        // connector in the manager's order. That is why messages written after the
                        // increment use j-1.
                        var parameterName = "connector[" + j + "]";
                        j++;
                        if (conn.ConnectorType != ConnectorType.End)
                        {
                            continue;          // only End connectors are compared
                        }
                        var widthMember = parameterName + ".width" + FittingSuffix;
                        var heightMember = parameterName + ".height" + FittingSuffix;
                        if (conn.Shape != ConnectorProfileType.Rectangular)
                        {
                            ledger.AddRow(idStr, widthMember, null, null, "mm", null, false);
                            ledger.Raise("READBACK_MISMATCH", $"{what}: connector[{j-1}] is not rectangular, so its width and height cannot be read back.", elementId: idStr, reference: fitting.Reference, fieldName: widthMember);
                            continue;
                        }
                        var connWidthFt = conn.Width;
                        var connHeightFt = conn.Height;
                        var connWidthMm = ParameterUnitHelper.FeetToMillimeters(connWidthFt);
                        var connHeightMm = ParameterUnitHelper.FeetToMillimeters(connHeightFt);
                        var seg = JoinedSegment(conn, trayIdToSegment);
                        if (seg == null)
                        {
                            ledger.AddRow(idStr, widthMember, null, (double?)connWidthMm, "mm", connWidthFt, false);
                            ledger.Raise("READBACK_MISMATCH", $"{what}: connector[{j-1}] is not joined to a cable tray of this call, so its size is not verified.", elementId: idStr, reference: fitting.Reference, fieldName: widthMember, actual: (double?)connWidthMm, unit: "mm");
                            continue;
                        }

                        // The requested size, or the joined tray's current size when none was requested.
                        var joinedWidthMm = seg.WidthMm ?? ReadTraySizeMm(seg, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                        var joinedHeightMm = seg.HeightMm ?? ReadTraySizeMm(seg, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
                        if (!joinedWidthMm.HasValue || !joinedHeightMm.HasValue)
                        {
                            ledger.AddRow(idStr, widthMember, null, (double?)connWidthMm, "mm", connWidthFt, false);
                            ledger.Raise("READBACK_MISMATCH", $"{what}: the size of the tray joined at connector[{j-1}] cannot be read, so the fitting's size is not verified.", elementId: idStr, reference: fitting.Reference, fieldName: widthMember, actual: (double?)connWidthMm, unit: "mm");
                            continue;
                        }
                        // Width and height must both match the joined segment. Example: a 300 x
                        // 100 tray joined to a connector reading 300 x 150 gives a passing width
                        // row and a mismatching height row.
                        ledger.CheckNumber(idStr, widthMember, joinedWidthMm.Value, connWidthMm, rawValue: connWidthFt, unit: "mm", quantity: FidelityQuantity.Length, reference: fitting.Reference);
                        ledger.CheckNumber(idStr, heightMember, joinedHeightMm.Value, connHeightMm, rawValue: connHeightFt, unit: "mm", quantity: FidelityQuantity.Length, reference: fitting.Reference);
                        checked_++;
                    }
                    if (checked_ == 0 && ledger.Rows.Count == reportedBefore)
                    {
                        ledger.AddRow(idStr, widthField, null, null, "mm", null, false);
                        ledger.Raise("READBACK_MISMATCH", what + ": the fitting has no End connector, so its size could not be verified.", elementId: idStr, reference: fitting.Reference, fieldName: widthField);
                    }
                }

                // The fitting's plan position against the declared node.
                var locXField = "location.x" + FittingSuffix;
                var locYField = "location.y" + FittingSuffix;
                pendingLocations.Add((idStr, locXField));
                pendingLocations.Add((idStr, locYField));
                // The location is compared in plan only, against the node converted in Execute. A
                // fitting without a LocationPoint gets rows with no actual value and one
                // READBACK_MISMATCH.
                var point = elementIsValid ? element.Location as LocationPoint : null;
                if (point == null)
                {
                    ledger.AddRow(idStr, locXField, ParameterUnitHelper.FeetToMillimeters(fitting.Spec.NodeXYZ.X), null, "mm", null, false);
                    ledger.AddRow(idStr, locYField, ParameterUnitHelper.FeetToMillimeters(fitting.Spec.NodeXYZ.Y), null, "mm", null, false);
                    ledger.Raise("READBACK_MISMATCH", what + ": the fitting has no point location, so its position cannot be read back.", elementId: idStr, reference: fitting.Reference, fieldName: "location" + FittingSuffix);
                    continue;
                }
                CoordinateRow(ledger, idStr, locXField, fitting.Spec.NodeXYZ.X, point.Point.X, fitting.Reference);
                CoordinateRow(ledger, idStr, locYField, fitting.Spec.NodeXYZ.Y, point.Point.Y, fitting.Reference);
            }
            ledger.RequireRows(pendingLocations);
        }

        /// <summary>A CableTray's RBS_CABLETRAY_WIDTH_PARAM / HEIGHT_PARAM in mm, or null when the parameter cannot be read.</summary>
        private double? ReadTraySizeMm(SegmentSpec seg, BuiltInParameter bip)
        {
            var tray = ResolveTray(seg);
            var parameter = tray?.get_Parameter(bip);
            return parameter != null && parameter.StorageType == StorageType.Double
                ? (double?)ParameterUnitHelper.FeetToMillimeters(parameter.AsDouble())
                : null;
        }

        /// <summary>The segment whose cable tray a fitting connector is joined to, or null.</summary>
        private static SegmentSpec JoinedSegment(Connector c, Dictionary<long, SegmentSpec> bySegment)
        {
            // The first reference owned by one of this call's trays decides the segment. A
            // connector joined only to other elements returns null.
            foreach (Connector r in c.AllRefs)
            {
                if (r?.Owner is Autodesk.Revit.DB.Electrical.CableTray tray && bySegment.TryGetValue(tray.Id.GetValue(), out var seg))
                {
                    return seg;
                }
            }
            return null;
        }

        #endregion

        #region geometry + resolution helpers

        /// <summary>The segment's free (unconnected) connector nearest (atXFeet, atYFeet) in plan, within NodeMatchToleranceFeet, or null with why.</summary>
        private Connector PickFreeConnectorAtNode(SegmentSpec seg, double atXFeet, double atYFeet, out string why)
        {
            // If reading the ConnectorManager throws, null is returned with the exception's
            // message as the reason, and the fitting is refused.
            List<Connector> freeConnectors;
            try
            {
                var tray = ResolveTray(seg);
                var manager = tray?.ConnectorManager;
                freeConnectors = manager?.Connectors?.Cast<Connector>().Where(c => !c.IsConnected).ToList()
                                 ?? new List<Connector>();
            }
            catch (Exception ex)
            {
                why = "reading the cable tray's ConnectorManager threw: " + ex.Message;
                return null;
            }
            if (freeConnectors.Count == 0)
            {
                why = "the cable tray has no free (unconnected) connectors left - an earlier fitting at this node may already have consumed them";
                return null;
            }
            Connector best = null;
            var bestDx = double.MaxValue;
            // Picks the nearest free connector by plan distance, and ties keep the first. Example:
            // free connectors 0.4 mm and 3000 mm from the node pick the 0.4 mm one; if the nearest
            // were 2 mm away, the segment would be refused with that distance.
            foreach (var c in freeConnectors)
            {
                var dx = Math.Sqrt(Math.Pow(c.Origin.X - atXFeet, 2) + Math.Pow(c.Origin.Y - atYFeet, 2));
                if (dx < bestDx)
                {
                    bestDx = dx;
                    best = c;
                }
            }
            if (bestDx > NodeMatchToleranceFeet)
            {
                why = $"its nearest free connector is {ParameterUnitHelper.FeetToMillimeters(bestDx):F3}mm (plan) from the declared node " +
                      $"(node tolerance {ParameterUnitHelper.FeetToMillimeters(NodeMatchToleranceFeet):F3}mm) - check that atXyMm matches this segment's fromXyMm/toXyMm";
                return null;
            }
            why = null;
            return best;
        }

        /// <summary>Among the segment's free connectors at the same plan point as chosen[k], the one nearest the other chosen connectors.</summary>
        private Connector PreferEndNearOthers(SegmentSpec seg, List<Connector> chosen, int k)
        {
            var picked = chosen[k];
            var others = chosen.Where((o, idx) => idx != k).ToList();
            var candidates = ResolveTray(seg)?.ConnectorManager?.Connectors?.Cast<Connector>()
                .Where(c => !c.IsConnected && Math.Sqrt(Math.Pow(c.Origin.X - picked.Origin.X, 2) + Math.Pow(c.Origin.Y - picked.Origin.Y, 2)) <= NodeMatchToleranceFeet)
                .ToList();
            if (others.Count == 0 || candidates == null || candidates.Count < 2)
            {
                return picked;
            }
            return candidates.OrderBy(c => others.Min(o => c.Origin.DistanceTo(o.Origin))).First();
        }

        private Autodesk.Revit.DB.Electrical.CableTray ResolveTray(SegmentSpec seg)
        {
            if (seg == null)
            {
                return null;
            }
            // The id lookup comes first, and the tray object held since creation is used only when
            // the id no longer resolves to a valid tray. The catch covers any exception raised
            // while reading IsValidObject.
            if (seg.TrayId != null && seg.TrayId != ElementId.InvalidElementId && _doc.GetElement(seg.TrayId) is Autodesk.Revit.DB.Electrical.CableTray byId && byId.IsValidObject)
            {
                return byId;
            }
            try
            {
                if (seg.Tray != null && seg.Tray.IsValidObject)
                {
                    return seg.Tray;
                }
            }
            catch { }
            return null;
        }

        #endregion

        #region validation

        /// <summary>
        /// Every segment's fields, Mark, provenance and end points are validated up front, before anything is written.
        /// An omitted widthMm / heightMm is reported to the ledger as missing; a default is never substituted.
        /// </summary>
        private List<SegmentSpec> ValidateSegments(CableTrayNetworkCreationInfo info, FidelityLedger ledger, ProvenanceWriter provenanceWriter)
        {
            if (info.Network == null)
            {
                throw new ArgumentException("build_cable_tray_network requires a 'network' object containing 'segments' and optionally 'fittings'.");
            }
            if (info.Network.Segments == null || info.Network.Segments.Count == 0)
            {
                throw new ArgumentException("network.segments is required and must contain at least one segment.");
            }

            var segments = new List<SegmentSpec>();
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < info.Network.Segments.Count; i++)
            {
                var seg = info.Network.Segments[i];
                var at = $"network.segments[{i}]";
                if (seg == null)
                {
                    throw new ArgumentException($"{at} is null.");
                }
                if (string.IsNullOrWhiteSpace(seg.Id))
                {
                    throw new ArgumentException($"{at}.id is required and must be non-empty - fittings refer to segments by this id.");
                }
                // Duplicates are rejected because fittings look segments up by id through a
                // dictionary, which needs unique keys.
                if (!seenIds.Add(seg.Id))
                {
                    throw new ArgumentException($"{at}.id '{seg.Id}' is a DUPLICATE - segment ids must be unique across the network.");
                }
                var (fromX, fromY) = ReadXy(seg.FromXyMm, $"{at}.from_xy_mm (wire: fromXyMm)");
                var (toX, toY) = ReadXy(seg.ToXyMm, $"{at}.to_xy_mm (wire: toXyMm)");

                var widthRef = $"{at}.widthMm";
                var heightRef = $"{at}.heightMm";
                // Width / Height are required: an omitted one is reported as missing, never defaulted.
                if (!seg.WidthMm.HasValue)
                {
                    ledger.Missing(WidthField, widthRef, $"{widthRef} is required: with strict:true a size is never defaulted (docs/48 section 1.2).");
                }
                else
                {
                    // Zero, negative, NaN and infinite sizes throw. Example: widthMm 0 is rejected
                    // as an argument error rather than recorded as missing.
                    if (double.IsNaN(seg.WidthMm.Value) || double.IsInfinity(seg.WidthMm.Value) || seg.WidthMm.Value <= 0.0)
                    {
                        throw new ArgumentException($"{widthRef} must be a finite number greater than 0 (got {seg.WidthMm.Value}).");
                    }
                }
                if (!seg.HeightMm.HasValue)
                {
                    ledger.Missing(HeightField, heightRef, $"{heightRef} is required: with strict:true a size is never defaulted (docs/48 section 1.2).");
                }
                else
                {
                    if (double.IsNaN(seg.HeightMm.Value) || double.IsInfinity(seg.HeightMm.Value) || seg.HeightMm.Value <= 0.0)
                    {
                        throw new ArgumentException($"{heightRef} must be a finite number greater than 0 (got {seg.HeightMm.Value}).");
                    }
                }
                // An omitted Mark stays null and is passed on; only one that is present but blank
                // is an error.
                if (seg.Mark != null && string.IsNullOrWhiteSpace(seg.Mark))
                {
                    throw new ArgumentException($"{at}.mark is blank. Give a non-empty Mark, or omit mark to leave it unset.");
                }

                // zStartMm / zEndMm are required: the segment's start/end offsets above the resolved level.
                if (!seg.ZStartMm.HasValue)
                {
                    throw new ArgumentException($"{at}.z_start_mm (wire: zStartMm) is required - the offset above the resolved level for this segment's start.");
                }
                if (!seg.ZEndMm.HasValue)
                {
                    throw new ArgumentException($"{at}.z_end_mm (wire: zEndMm) is required - the offset above the resolved level for this segment's end.");
                }
                // This is an exact comparison. Two segments with the same plan points but
                // different z values form a valid vertical run, and any difference at all avoids
                // the error.
                if (fromX == toX && fromY == toY && seg.ZStartMm.Value == seg.ZEndMm.Value)
                {
                    throw new ArgumentException($"{at} has identical from_xy_mm, to_xy_mm and z - a zero-length cable tray cannot be created.");
                }

                segments.Add(new SegmentSpec
                {
                    Id = seg.Id,
                    FromX = fromX,
                    FromY = fromY,
                    ToX = toX,
                    ToY = toY,
                    WidthMm = seg.WidthMm,
                    HeightMm = seg.HeightMm,
                    WidthRef = widthRef,
                    HeightRef = heightRef,
                    Mark = seg.Mark,
                    Provenance = provenanceWriter.Prepare(seg.Provenance, at + ".provenance"),
                    ZStartMm = seg.ZStartMm.Value,
                    ZEndMm = seg.ZEndMm.Value,
                });
            }

            return segments;
        }

        /// <summary>
        /// Each fitting's kind, node and segment ids are validated BEFORE any write (2/3/4 segment ids per kind).
        /// </summary>
        private List<FittingSpec> ValidateFittings(CableTrayNetworkCreationInfo info, List<SegmentSpec> segments)
        {
            var specs = new List<FittingSpec>();
            var fitsIn = info.Network.Fittings;
            if (fitsIn == null || fitsIn.Count == 0)
            {
                return specs;
            }

            // Segment ids are unique by this point, so ToDictionary cannot meet a duplicate key.
            var segmentById = segments.ToDictionary(s => s.Id, StringComparer.Ordinal);
            for (var i = 0; i < fitsIn.Count; i++)
            {
                var fit = fitsIn[i];
                var at = $"network.fittings[{i}]";
                if (fit == null)
                {
                    throw new ArgumentException($"{at} is null.");
                }
                var kind = NormalizeFittingKind(fit.Kind, at);
                var (atX, atY) = ReadXy(fit.AtXyMm, $"{at}.at_xy_mm (wire: atXyMm)");
                // NormalizeFittingKind returns only keys of this map, so the lookup always finds
                // the kind. The count check then ties the number of segment ids to the kind.
                var requiredCount = RequiredSegmentCounts[kind];
                if (fit.SegmentIds == null || fit.SegmentIds.Count != requiredCount)
                {
                    throw new ArgumentException($"{at}.segment_ids (wire: segmentIds) must name exactly {requiredCount} segments for kind '{kind}'{(kind == "tee" ? " ([main, main, branch])" : string.Empty)}; got {(fit.SegmentIds == null ? 0 : fit.SegmentIds.Count)}.");
                }
                var resolved = new List<SegmentSpec>();
                foreach (var segId in fit.SegmentIds)
                {
                    if (string.IsNullOrWhiteSpace(segId) || !segmentById.TryGetValue(segId, out var seg))
                    {
                        throw new ArgumentException($"{at}.segment_ids references unknown segment id '{segId}'. Known segment ids " +
                            $"(first {Math.Min(MaxCandidates, segments.Count)}): " + string.Join(", ", segments.Select(s => s.Id).Take(MaxCandidates)));
                    }
                    resolved.Add(seg);
                }

                specs.Add(new FittingSpec { Kind = kind, AtX = atX, AtY = atY, Segments = resolved });
            }

            return specs;
        }

        /// <summary>Only the four kinds are accepted, after trim + lower-case.</summary>
        private static string NormalizeFittingKind(string kind, string at)
        {
            // Example: ' Elbow ' becomes 'elbow'. Null, an empty string or any other word throws
            // with the four accepted kinds listed.
            var k = kind?.Trim().ToLowerInvariant();
            if (k == null || !RequiredSegmentCounts.ContainsKey(k))
            {
                throw new ArgumentException($"{at}.kind must be one of elbow|tee|cross|union (got '{kind}').");
            }
            return k;
        }

        /// <summary>
        /// An [x, y] point in mm must be exactly 2 finite numbers; anything else is an argument error.
        /// </summary>
        private static (double X, double Y) ReadXy(List<double> value, string at)
        {
            if (value == null)
            {
                throw new ArgumentException($"{at} is required and must be a 2-number array [x, y] in millimetres.");
            }
            if (value.Count != 2)
            {
                throw new ArgumentException($"{at} must be exactly 2 numbers [x, y] in millimetres; got {value.Count}.");
            }
            foreach (var n in value)
            {
                if (double.IsNaN(n) || double.IsInfinity(n))
                {
                    throw new ArgumentException($"{at} contains a non-finite number ({n}).");
                }
            }
            // The values are returned as given, in the request's millimetres, without rounding.
            return (value[0], value[1]);
        }

        /// <summary>
        /// An id takes precedence over a name, and a bad id throws rather than falling back to the
        /// name. With neither given, it returns null and the caller throws with its own message.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!long.TryParse(idStr.Trim(), out long idLong))
                {
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                }
                if (!(_doc.GetElement(ElementIdOf(idLong)) is T element))
                {
                    throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
                }
                return element.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                // "Family: Type" matches family and type name; a name without ':' matches the type
                // name alone. More than one match is an error, never first-found.
                string familyPart = null;
                var typePart = nameStr.Trim();
                // Splits on the first colon only when it is not the first character. Example: 'A:
                // B' gives family 'A' and type 'B', and both are matched case-insensitively.
                var ci = nameStr.IndexOf(':');
                if (ci > 0)
                {
                    familyPart = nameStr.Substring(0, ci).Trim();
                    typePart = nameStr.Substring(ci + 1).Trim();
                }
                var matches = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .Where(e => string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)
                                && (familyPart == null || (e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))))
                    .ToList();
                if (matches.Count == 0)
                {
                    throw new ArgumentException($"No {label} named '{nameStr}'. " + CandidateList<T>());
                }
                if (matches.Count > 1)
                {
                    throw new ArgumentException($"{label} name '{nameStr}' is ambiguous: {matches.Count} types carry it. " +
                        "Name one as 'Family: Type' or pass its id. " + CandidateList<T>());
                }
                return matches[0].Id;
            }

            return null;
        }

        /// <summary>An ElementId from a 64-bit id value.</summary>
        private static ElementId ElementIdOf(long value) => new ElementId(value);

        /// <summary>Names of the elements of class T ("FamilyName: TypeName" for types), deduplicated and bounded, for error messages.</summary>
        private string CandidateList<T>() where T : Element
        {
            // Types are shown as 'Family: Type'. Duplicates are removed before the first 20 names
            // are taken.
            var names = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName) ? $"{et.FamilyName}: {e.Name}" : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            return names.Count > 0
                ? $"Available {typeof(T).Name} names (first {names.Count}): " + string.Join(", ", names)
                : $"No {typeof(T).Name} elements exist in the document.";
        }

        /// <summary>Add a warning string to the shared list.</summary>
        private static void AddWarning(List<string> warnings, string message)
        {
            warnings.Add(message);
        }

        #endregion

        /// <summary>
        /// Blocks the caller until Execute signals or the timeout passes, ten seconds by default. A
        /// false return means the run had not finished, so Result is not yet that run's envelope.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Build Cable Tray Network";
        }
    }
}
