/*
 * Places one MEP equipment family instance from a request given through SetParameters, and stores
 * the outcome as a fidelity envelope in Result. Execute resolves the family type and the required
 * level, then either continues on the point-based path or hands off to ExecuteHosted when
 * PlacementPathRules routes the request there. Both paths prepare provenance, label and
 * nested-mark writes before any transaction, return a plan on dry run, and stop early when the
 * ledger holds a refusal; otherwise they place, orient, write, verify, and commit or roll back
 * inside one transaction. The request, host request and UIApplication sit in instance fields, so
 * SetParameters must run before the external event calls Execute. WaitForCompletion blocks callers
 * until Execute signals the shared ManualResetEvent, which it does on every outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Places an MEP equipment family instance at a point on a level, or on a host face through
    /// the hosted path, with strict parameter writes and read-back verification.
    /// Runs on Revit's main (API) thread via IExternalEventHandler.
    ///
    /// The equipment family type is resolved by id (typeId) or name (typeName) within the
    /// requested category; the level is resolved by id or name and is required.
    /// </summary>
    public class PlaceMepEquipmentEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used both to open the transaction and to build the Txn label in every envelope, so the
        /// reported label matches the transaction that ran.
        /// </summary>
        private const string TransactionName = "MCP:place_mep_equipment";

        // Cap on the candidate names listed in a "not found" error.
        private const int MaxCandidates = 20;

        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion reset it and Execute's finally
        /// block sets it, so WaitForCompletion succeeds only once a run has finished after the last
        /// reset.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Captured at the start of Execute. _uiDoc and _doc read through it, so they only work
        /// once Execute has been called.
        /// </summary>
        private UIApplication _uiApp;

        // The optional host request used by the hosted placement path.
        private PlacementHostRequest _host;
        /// <summary>
        /// Together with a non-null _host, this flag is what IsNewRequest sees as an explicit host
        /// request, so setting it alone routes the request to the hosted path. RequestProblem and
        /// Decide also receive it.
        /// </summary>
        private bool _allowHostSubstitution;

        /// <summary>Sets the equipment data together with an optional host request.</summary>
        public void SetParameters(EquipmentCreationInfo data, PlacementHostRequest host, bool allowHostSubstitution)
        {
            // The one-argument overload clears _host and the substitution flag. It must run first,
            // and the host values are assigned afterwards so they are not wiped.
            SetParameters(data);
            _host = host;
            _allowHostSubstitution = allowHostSubstitution;
        }
        /// <summary>
        /// Both document properties dereference _uiApp, so they throw if used before Execute has
        /// set it.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Rearms the wait without touching the stored request, for a caller that reuses the same
        /// parameters.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public EquipmentCreationInfo EquipmentData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Clears any host request left from an earlier hosted call, so a plain request never
        /// inherits one, and rearms the completion wait.
        /// </summary>
        public void SetParameters(EquipmentCreationInfo data)
        {
            EquipmentData = data;
            _host = null;
            _allowHostSubstitution = false;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Every exit is turned into an envelope in Result rather than an exception: argument and
        /// resolution errors, refusals and transaction failures all land in the outer catch. The
        /// finally block then signals waiters. A hosted request returns early after ExecuteHosted,
        /// which builds its own envelope.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Created strict, then switched to the request's Strict value once the request is
            // known. It collects every raised issue, and its refusal state and contents decide
            // whether the transaction commits.
            var ledger = new FidelityLedger(strict: true);
            // Stays null unless a transaction was started, so both envelope builders use ?. and
            // absorb captured failures only from a real transaction.
            FidelityFailureCollector failures = null;
            bool txnStarted = false;
            bool committed = false;
            string placedId = null;
            // What the instance is actually placed as - derived from the family, never asked of
            // the caller.
            string placementType = null;
            List<object> nestedApplied = null;

            try
            {
                // A missing request throws into the outer catch, which reports the message as the
                // envelope's Error.
                var info = EquipmentData ?? throw new ArgumentNullException("EquipmentData", "No equipment data provided");
                ledger.Strict = info.Strict;
                if (info.XyzPoint == null)
                    throw new ArgumentException("place_mep_equipment requires xyzPoint.");

                // Legacy categories resolve through EquipmentSymbolResolver; all others go through
                // MepPlacement.ResolvePointSymbol. Both receive the type id, the type name and the
                // category.
                var symbol = PlacementPathRules.IsLegacyCategory(info.Category)
                    ? EquipmentSymbolResolver.Resolve(_doc, info.FamilyTypeId, info.FamilyTypeName, info.Category)
                    : MepPlacement.ResolvePointSymbol(_doc, info.FamilyTypeId, info.FamilyTypeName, info.Category);
                // Set before the level lookup so that a later failure still reports it; the outer
                // catch adds placementType only when it is non-null.
                placementType = symbol.Family.FamilyPlacementType.ToString();

                // Returns null only when both the level id and the level name are blank. A bad id
                // or an unknown name throws a message that lists the available levels.
                ElementId levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException(
                        "place_mep_equipment requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());
                // Re-fetched as a Level so later steps receive the element itself and not just its
                // id.
                var level = _doc.GetElement(levelId) as Level;
                if (level == null)
                    throw new InvalidOperationException(string.Format("Resolved levelId '{0}' did not resolve back to a Level.", levelId.GetValue()));

                // Requests that take the hosted path (by category or by an explicit host request)
                // are handled separately.
                if (PlacementPathRules.IsNewRequest(info.Category, _host != null || _allowHostSubstitution))
                {
                    // ExecuteHosted sets Result and catches its own exceptions. Returning here
                    // still passes through the finally block, so waiters are released.
                    ExecuteHosted(info, symbol, level, levelId, sw, warnings, ledger);
                    return;
                }
                // Converted once. It is reported in the dry-run plan and used as the pivot point
                // for Orient.
                var origin = JZPoint.ToXYZ(info.XyzPoint);
                // A non-null message means the family cannot be placed on this path. It throws
                // before any writes are planned.
                var noBody = MepPlacement.Refusal(symbol);
                if (noBody != null)
                    throw new ArgumentException(noBody);
                // Reported as hostedOn in both the dry-run plan and the final envelope.
                var facet = MepPlacement.HostFor(symbol, info.XyzPoint);
                // A non-null result is raised with severity "refuse", which makes HasRefusal true.
                // Dry run is checked first, so a dry run still returns its plan with this issue in
                // the ledger, while a real run stops before the transaction.
                var movedPlane = MepPlacement.MovedRaisedPlaneRefusal(_doc, symbol, level, info.XyzPoint);
                if (movedPlane != null)
                    ledger.Raise("READBACK_MISMATCH", movedPlane, null, "xyzPoint.z", "location.z",
                        info.XyzPoint.Z, null, "mm", 0.01, null).Severity = "refuse";

                // Provenance and label writes are prepared before any transaction. Malformed
                // entries are raised or thrown while the model is still untouched, and a dry run
                // can list what would be written.
                var writes = PrepareInstanceWrites(info, ledger, out var labels);
                // Throws on the first malformed nested entry, which again happens before anything
                // is placed.
                var nested = PrepareNestedMarks(info.NestedMarks, ledger);

                // A dry run returns the resolved plan and the prepared writes without opening a
                // transaction, so Txn is null and nothing is committed.
                if (info.DryRun)
                {
                    sw.Stop();
                    var dry = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    dry.AddWarnings(warnings);
                    // nestedReadback is "not_checked" because no instance exists, so no child can
                    // be matched. rotation appears only when OrientationRules.Asked reports a turn
                    // or mirror request.
                    dry.Extras["plan"] = new
                    {
                        symbolId = symbol.Id.GetValue().ToString(),
                        levelId = levelId.GetValue().ToString(),
                        placementType,
                        hostedOn = facet,
                        xyz = new { X = origin.X, Y = origin.Y, Z = origin.Z },
                        mark = info.Mark,
                        nestedMarks = nested.Count,
                        nestedReadback = nested.Count == 0 ? null : (object)"not_checked",
                        rotation = OrientationRules.Asked(info.RotationDeg, info.Mirrored)
                            ? new
                            {
                                deg = info.RotationDeg, mirrored = info.Mirrored,
                                mirror_axis = info.Mirrored == true
                                    ? "vertical, through the insertion point, normal to the hand direction after the turn"
                                    : null
                            }
                            : null,
                    };
                    // Keys and values are copied into plain dictionaries so the plan shows exactly
                    // what would be written.
                    if (writes.Count > 0)
                        dry.Extras["provenance"] = writes.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    if (labels.Count > 0)
                        dry.Extras["labels"] = labels.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = dry.Complete();
                    return;
                }

                // A refusal raised during preparation ends the run here with Committed false and
                // no transaction, so the model is never touched.
                if (ledger.HasRefusal)
                {
                    sw.Stop();
                    var noBodyEnv = new FidelityEnvelope(ledger)
                        { Committed = false, Txn = null, Ms = sw.ElapsedMilliseconds };
                    noBodyEnv.AddWarnings(warnings);
                    noBodyEnv.Extras["placementType"] = placementType;
                    Result = noBodyEnv.Complete();
                    return;
                }

                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    txnStarted = true;
                    // Installed right after Start so any failure that later steps raise in this
                    // transaction is captured and absorbed into the envelope, up to 60 entries.
                    failures = FidelityFailureCollector.Install(t);
                    try
                    {
                        // Revit requires a family symbol to be active before instances of it are
                        // created.
                        if (!symbol.IsActive)
                            symbol.Activate();

                        // A single write set collects the mark, provenance, label and nested
                        // writes, so one Verify call can read all of them back.
                        var writeSet = new StrictWriteSet();
                        // The trailing true is the flag the hosted path passes by name as
                        // coordinateProven.
                        FamilyInstance newInstance = MepPlacement.Place(_doc, symbol, level, info.XyzPoint, warnings, ledger,
                            writeSet, true);
                        // Captured at once, but added to ElementIds only if the transaction
                        // commits.
                        placedId = StrictParameterWrite.IdOf(newInstance);
                        // Turns and/or mirrors the new instance about the requested origin; any
                        // issues are recorded in the ledger.
                        MepPlacement.Orient(_doc, newInstance, info.RotationDeg, info.Mirrored, origin, ledger);
                        StrictParameterWrite.SetMark(writeSet, ledger, newInstance, info.Mark);
                        writes.Apply(writeSet, newInstance);
                        labels.Apply(writeSet, newInstance);
                        if (nested.Count > 0)
                        {
                            // Regenerate so the nested subcomponents exist and report current
                            // locations before they are matched by type and point.
                            _doc.Regenerate();
                            nestedApplied = ApplyNestedMarks(newInstance, nested, writeSet, ledger);
                        }
                        // Reads back every write in the set after all writes are done, including
                        // the nested ones.
                        StrictParameterWrite.Verify(_doc, writeSet, ledger);
                        MepPlacement.VerifyPlacement(ledger, newInstance, level, info.XyzPoint);
                        // A Mirrored value, true or false, selects the combined orientation check;
                        // without one only the rotation is verified.
                        if (info.Mirrored.HasValue)
                            MepPlacement.VerifyOrientation(ledger, newInstance, info.RotationDeg, info.Mirrored, "rotationDeg");
                        else
                            MepPlacement.VerifyRotation(ledger, newInstance, info.RotationDeg);
                        // Connector status only adds warnings and has no effect on the commit
                        // decision.
                        ReportUnconnectedConnectors(newInstance, warnings);
                        // The ledger decides the outcome; false means the transaction was rolled
                        // back and the instance does not persist.
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                    }
                    catch (Exception)
                    {
                        // Rolls back only while the transaction is still open, so a transaction
                        // that has already ended is not touched, then rethrows to the outer catch.
                        if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                // TxnLabel combines the transaction name with whether it started and whether it
                // committed.
                var env = new FidelityEnvelope(ledger) { Committed = committed, Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, committed), Ms = sw.ElapsedMilliseconds };
                if (committed) env.ElementIds.Add(placedId);
                env.AddWarnings(warnings);
                env.AbsorbCaptured(failures?.All, 60);
                env.Extras["placementType"] = placementType;
                env.Extras["hostedOn"] = facet;
                // After a rollback no nested mark persists, so an empty list is reported instead
                // of the applied entries.
                if (nestedApplied != null) env.Extras["nestedMarks"] = committed ? nestedApplied : new List<object>();
                Result = env.Complete();
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Error envelope: the Txn label is built with committed false, and the exception
                // message becomes Error.
                var env = new FidelityEnvelope(ledger) { Committed = false, Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, false), Ms = sw.ElapsedMilliseconds, Error = ex.Message };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(failures?.All, 60);
                if (placementType != null) env.Extras["placementType"] = placementType;
                Result = env.Complete();
            }
            finally
            {
                // Runs on every exit, including the dry-run, refusal and hosted returns, so
                // WaitForCompletion never waits out its timeout for a finished run.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Places a device through the hosted path: by height, or on a host face, as decided by
        /// PlacementPathRules. The rest of the command's envelope is unchanged: prepared provenance
        /// and label writes, the nested marks pass, StrictParameterWrite.Verify and the placement
        /// read-back, all inside one transaction.
        /// </summary>
        private void ExecuteHosted(
            EquipmentCreationInfo info,
            FamilySymbol symbol,
            Level level,
            ElementId levelId,
            Stopwatch sw,
            List<string> warnings,
            FidelityLedger ledger)
        {
            FidelityFailureCollector failures = null;
            bool txnStarted = false;
            bool committed = false;
            string placedId = null;
            // Same derivation as in Execute, repeated so this method's envelopes can report it on
            // every exit.
            string placementType = symbol.Family.FamilyPlacementType.ToString();
            // Null when the symbol has no category; the final envelope then leaves category out.
            string category = symbol.Category == null ? null : symbol.Category.BuiltInCategory.ToString();
            string placementPath = null;
            bool hostSubstituted = false;
            List<object> nestedApplied = null;
            Dictionary<string, object> hostVerification = null;

            try
            {
            // The host request is validated before any Revit work - a malformed request
            // refuses there, naming what it needs.
            var hostKind = _host?.Kind;
            // The kind is passed as given. With no host request and no substitution it becomes
            // "none"; with substitution but no host request it is null. Mirrored.HasValue is
            // passed as well, so RequestProblem also sees whether a mirror was requested.
            var hostProblem = PlacementPathRules.RequestProblem(
                hostKind ?? ((_host == null && !_allowHostSubstitution) ? "none" : null),
                _host?.ElementId, _host?.LinkInstanceId, _host?.FaceRef, _allowHostSubstitution,
                info.Mirrored.HasValue);
            // The refusal code travels with the exception, and the catch at the end of this method
            // reports it as refusalCode.
            if (hostProblem != null)
                throw new PlacementRefusalException("host_request_invalid", "host_request_invalid: " + hostProblem + " Nothing was placed.");

            // Decide returns either a refusal code, or a placement path together with whether a
            // substitute host was taken.
            var decision = PlacementPathRules.Decide(placementType, hostKind, info.XyzPoint.Z, "no", _allowHostSubstitution);
            if (decision.Refusal != null)
            {
                var leasedFamily = symbol.FamilyName + ": " + symbol.Name;
                string linkedFaceDetail = null;
                // For host_unreachable the detail depends on the link id. If it does not parse or
                // does not resolve to a RevitLinkInstance, the not-a-link detail is used;
                // otherwise the detail names the link and its id, formatted with the invariant
                // culture.
                if (decision.Refusal == "host_unreachable")
                {
                    var linkId = PlacementPathRules.ParseId(_host?.LinkInstanceId);
                    var link = linkId.HasValue ? _doc.GetElement(new ElementId(linkId.Value)) as RevitLinkInstance : null;
                    linkedFaceDetail = link == null
                        ? PlacementPathRules.NotALinkInstanceDetail(_host?.LinkInstanceId)
                        : PlacementPathRules.LinkedFaceNotEnabledDetail(
                            link.Name, link.Id.GetValue().ToString(System.Globalization.CultureInfo.InvariantCulture), "no");
                }
                // placement_type_unsupported reuses the text from MepPlacement.Refusal; every
                // other refusal is worded by PlacementPathRules.RefusalMessage.
                var refusalMessage = decision.Refusal == "placement_type_unsupported"
                    ? ("placement_type_unsupported: " + MepPlacement.Refusal(symbol))
                    : PlacementPathRules.RefusalMessage(decision.Refusal, leasedFamily, placementType, hostKind ?? "none", linkedFaceDetail);
                throw new PlacementRefusalException(decision.Refusal, refusalMessage);
            }
            // From here on placementPath is non-null, which is what makes the catch block report
            // the path and hostSubstituted.
            placementPath = decision.Path;
            hostSubstituted = decision.HostSubstituted;
            // Selects between level placement with Place and Orient, and host placement with
            // PlanHost and PlaceOnHost.
            var byHeight = PlacementPathRules.IsByHeight(placementPath);
            var origin = JZPoint.ToXYZ(info.XyzPoint);
            MepHostPlan plan = null;
            if (byHeight)
            {
                // Same moved-plane check as the point path: a non-null message becomes a refusing
                // ledger issue.
                var movedPlane = MepPlacement.MovedRaisedPlaneRefusal(_doc, symbol, level, info.XyzPoint);
                if (movedPlane != null)
                    ledger.Raise("READBACK_MISMATCH", movedPlane, null, "xyzPoint.z", "location.z",
                        info.XyzPoint.Z, null, "mm", 0.01, null).Severity = "refuse";
                // On the raised reference-plane path a warning tells the caller how to send a face
                // host instead.
                if (placementPath == "raised_reference_plane")
                    warnings.Add("\"" + symbol.FamilyName + ": " + symbol.Name + "\" will stand on an upward-facing Gardetec plane " + WriteFidelity.Invariant(info.XyzPoint.Z) + " mm above level '" + level.Name + "'. A ceiling or wall device belongs on its face: send host {kind: 'face', element_id: <the ceiling or wall>} to host it there.");
            }
            else
            {
                // The host plan is worked out before any transaction, so a dry run can describe it
                // and a failure here changes nothing. The rotation is handed to PlanHost, so no
                // separate Orient step follows for hosted devices.
                plan = MepPlacement.PlanHost(_doc, symbol, level, info.XyzPoint, info.RotationDeg,
                    placementPath, hostKind, _host.ElementId, _host.LinkInstanceId, _host.FaceRef);
            }
            var writes = PrepareInstanceWrites(info, ledger, out var labels);
            var nested = PrepareNestedMarks(info.NestedMarks, ledger);

            if (info.DryRun)
            {
                sw.Stop();
                var dry = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                dry.AddWarnings(warnings);
                // Unlike the point path, the plan adds the category, the path, the substitution
                // flag and the host description. rotation appears only on the height path.
                dry.Extras["plan"] = new
                {
                    symbolId = symbol.Id.GetValue().ToString(),
                    levelId = levelId.GetValue().ToString(),
                    placementType,
                    category,
                    placementPath,
                    hostSubstituted,
                    hostedOn = byHeight ? placementPath : null,
                    host = plan?.Describe(),
                    xyz = new { X = origin.X, Y = origin.Y, Z = origin.Z },
                    mark = info.Mark,
                    nestedMarks = nested.Count,
                    nestedReadback = nested.Count == 0 ? null : (object)"not_checked",
                    rotation = (byHeight && OrientationRules.Asked(info.RotationDeg, info.Mirrored))
                        ? new
                        {
                            deg = info.RotationDeg, mirrored = info.Mirrored,
                            mirror_axis = info.Mirrored == true
                                ? "vertical, through the insertion point, normal to the hand direction after the turn"
                                : null
                        }
                        : null,
                };
                if (writes.Count > 0)
                    dry.Extras["provenance"] = writes.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                if (labels.Count > 0)
                    dry.Extras["labels"] = labels.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                Result = dry.Complete();
                return;
            }

            // A refusal ends the run with no transaction, and the envelope still reports the
            // chosen path and whether a host was substituted.
            if (ledger.HasRefusal)
            {
                sw.Stop();
                var noBodyEnv = new FidelityEnvelope(ledger)
                    { Committed = false, Txn = null, Ms = sw.ElapsedMilliseconds };
                noBodyEnv.AddWarnings(warnings);
                noBodyEnv.Extras["placementType"] = placementType;
                noBodyEnv.Extras["placementPath"] = placementPath;
                noBodyEnv.Extras["hostSubstituted"] = hostSubstituted;
                Result = noBodyEnv.Complete();
                return;
            }

            using (var t = new Transaction(_doc, TransactionName))
            {
                t.Start();
                txnStarted = true;
                failures = FidelityFailureCollector.Install(t);
                try
                {
                    if (!symbol.IsActive)
                        symbol.Activate();

                    var writeSet = new StrictWriteSet();
                    FamilyInstance newInstance;
                    if (byHeight)
                    {
                        // Height-based placement uses the same Place and Orient calls as the point
                        // path.
                        newInstance = MepPlacement.Place(_doc, symbol, level, info.XyzPoint, warnings, ledger,
                            writeSet, true);
                        placedId = StrictParameterWrite.IdOf(newInstance);
                        MepPlacement.Orient(_doc, newInstance, info.RotationDeg, info.Mirrored, origin, ledger);
                    }
                    else
                    {
                        // Places against the prepared plan. Orientation comes from the plan, so
                        // Orient is not called here.
                        newInstance = MepPlacement.PlaceOnHost(_doc, symbol, level, info.XyzPoint, plan, warnings,
                            ledger, writeSet);
                        placedId = StrictParameterWrite.IdOf(newInstance);
                    }
                    StrictParameterWrite.SetMark(writeSet, ledger, newInstance, info.Mark);
                    writes.Apply(writeSet, newInstance);
                    labels.Apply(writeSet, newInstance);
                    // Nested marks, their regenerate and Verify behave the same on both branches.
                    if (nested.Count > 0)
                    {
                        // Regenerate so the nested subcomponents are current before matching.
                        _doc.Regenerate();
                        nestedApplied = ApplyNestedMarks(newInstance, nested, writeSet, ledger);
                    }
                    StrictParameterWrite.Verify(_doc, writeSet, ledger);
                    if (byHeight)
                    {
                        MepPlacement.VerifyPlacement(ledger, newInstance, level, info.XyzPoint);
                        if (info.Mirrored.HasValue)
                            MepPlacement.VerifyOrientation(ledger, newInstance, info.RotationDeg, info.Mirrored, "rotationDeg");
                        else
                            MepPlacement.VerifyRotation(ledger, newInstance, info.RotationDeg);
                    }
                    else
                    {
                        // The hosted read-back returns a dictionary that the envelope reports
                        // under "host".
                        hostVerification = MepPlacement.VerifyHosted(_doc, ledger, newInstance, level, info.XyzPoint, plan, warnings);
                    }
                    ReportUnconnectedConnectors(newInstance, warnings);
                    committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                }
                catch (Exception)
                {
                    if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                    throw;
                }
            }

            sw.Stop();
            var env = new FidelityEnvelope(ledger) { Committed = committed, Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, committed), Ms = sw.ElapsedMilliseconds };
            // The new id is reported only when the transaction committed.
            if (committed) env.ElementIds.Add(placedId);
            env.AddWarnings(warnings);
            env.AbsorbCaptured(failures?.All, 60);
            env.Extras["placementType"] = placementType;
            env.Extras["placementPath"] = placementPath;
            env.Extras["hostSubstituted"] = hostSubstituted;
            if (category != null) env.Extras["category"] = category;
            if (byHeight) env.Extras["hostedOn"] = placementPath;
            if (hostVerification != null) env.Extras["host"] = hostVerification;
            if (nestedApplied != null) env.Extras["nestedMarks"] = committed ? nestedApplied : new List<object>();
            Result = env.Complete();
            }
            catch (Exception ex)
            {
                sw.Stop();
                var env = new FidelityEnvelope(ledger) { Committed = false, Txn = FidelityEnvelope.TxnLabel(TransactionName, txnStarted, false), Ms = sw.ElapsedMilliseconds, Error = ex.Message };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(failures?.All, 60);
                env.Extras["placementType"] = placementType;
                // Only PlacementRefusalException carries a code, so ordinary errors have no
                // refusalCode.
                if (ex is PlacementRefusalException rx) env.Extras["refusalCode"] = rx.Code;
                if (placementPath != null) { env.Extras["placementPath"] = placementPath; env.Extras["hostSubstituted"] = hostSubstituted; }
                Result = env.Complete();
            }
        }

        /// <summary>
        /// Applies the nested-mark request against the real post-regenerate subcomponents. Each entry whose type-and-point match is not exactly one child is
        /// recorded unwritten - never a guessed pick, never a whole-element failure.
        /// </summary>
        private List<object> ApplyNestedMarks(
            FamilyInstance instance,
            List<PreparedNestedMark> marks,
            StrictWriteSet writes,
            FidelityLedger ledger)
        {
            // Only subcomponents that are FamilyInstances with a point location become candidates;
            // any other child can never be matched.
            var candidates = new List<NestedChild>();
            var byId = new Dictionary<string, FamilyInstance>(StringComparer.Ordinal);
            foreach (ElementId subId in instance.GetSubComponentIds())
            {
                var child = _doc.GetElement(subId) as FamilyInstance;
                var childPoint = child?.Location as LocationPoint;
                if (child == null || childPoint == null)
                    continue;
                // The "Family: Type" key is compared with the request's familyTypeName. A child
                // without a symbol gets a null key.
                string typeKey = child.Symbol == null
                    ? null
                    : child.Symbol.FamilyName + ": " + child.Symbol.Name;
                var childId = StrictParameterWrite.IdOf(child);
                byId[childId] = child;
                candidates.Add(new NestedChild
                {
                    Id = childId,
                    TypeKey = typeKey,
                    X = ParameterUnitHelper.FeetToMillimeters(childPoint.Point.X),
                    Y = ParameterUnitHelper.FeetToMillimeters(childPoint.Point.Y),
                    Z = ParameterUnitHelper.FeetToMillimeters(childPoint.Point.Z),
                });
            }

            var applied = new List<object>();
            var requests = marks.Select(m => m.Request).ToList();
            // Match yields a result per request carrying its Index, and either a Problem or the
            // chosen ChildId and its DistanceMm.
            foreach (var match in NestedMarkRules.Match(requests, candidates))
            {
                // Index equals the entry's position because PrepareNestedMarks numbers each
                // request with its list index.
                var entry = marks[match.Index];
                if (match.Problem != null)
                {
                    // Recorded as a missing parameter so the unmatched entry is reported.
                    ledger.Raise(
                        "PARAM_MISSING",
                        match.Problem,
                        null,
                        "nestedMarks[" + match.Index + "]",
                        "ALL_MODEL_MARK",
                        entry.Mark);
                    continue;
                }
                var child = byId[match.ChildId];
                // The mark and the entry's provenance go into the shared write set, so Verify
                // reads them back on the child.
                StrictParameterWrite.SetMark(writes, ledger, child, entry.Mark);
                entry.Provenance.Apply(writes, child);
                // The distance is rounded to three decimals, so 1.23456 mm is reported as 1.235.
                applied.Add(new
                {
                    index = match.Index,
                    child = match.ChildId,
                    distanceMm = Math.Round(match.DistanceMm, 3),
                    mark = entry.Mark,
                });
            }
            return applied;
        }

        /// <summary>
        /// Holds one validated nested request with its mark and prepared provenance, kept together
        /// by position.
        /// </summary>
        private sealed class PreparedNestedMark
        {
            public NestedRequest Request;
            public string Mark;
            public ProvenancePlan Provenance;
        }

        /// <summary>
        /// Both plans are built against the same ledger. The "provenance" and "labels" prefixes
        /// name the request field in any issue raised.
        /// </summary>
        private ProvenancePlan PrepareInstanceWrites(
            EquipmentCreationInfo info,
            FidelityLedger ledger,
            out LabelPlan labels)
        {
            var provenance = new ProvenanceWriter(_doc, ledger).Prepare(info.Provenance, "provenance");
            var labelPlan = new LabelWriter(_doc, ledger).Prepare(info.Labels, "labels");
            labels = labelPlan;
            return provenance;
        }

        /// <summary>
        /// A null list yields no entries. Validation throws on the first bad entry, naming its
        /// index, before any later entry is examined.
        /// </summary>
        private List<PreparedNestedMark> PrepareNestedMarks(List<NestedMarkInfo> marks, FidelityLedger ledger)
        {
            var prepared = new List<PreparedNestedMark>();
            if (marks == null) return prepared;
            var provenanceWriter = new ProvenanceWriter(_doc, ledger);
            for (int i = 0; i < marks.Count; i++)
            {
                var entry = marks[i] ?? throw new ArgumentException("nestedMarks[" + i + "] is null.");
                if (string.IsNullOrWhiteSpace(entry.FamilyTypeName))
                    throw new ArgumentException("nestedMarks[" + i + "].familyTypeName is blank: the nested child is found by its type and point.");
                if (string.IsNullOrWhiteSpace(entry.Mark))
                    throw new ArgumentException("nestedMarks[" + i + "].mark is blank. Give a non-empty Mark, or leave the entry out.");
                // atMm [1000, 2000, 0] passes. [1000, 2000] is rejected for length, and any NaN or
                // infinite value is rejected too.
                if (entry.AtMm == null || entry.AtMm.Count != 3 || entry.AtMm.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                    throw new ArgumentException("nestedMarks[" + i + "].atMm must be exactly three finite numbers [x, y, z] in millimetres.");
                prepared.Add(new PreparedNestedMark
                {
                    Request = new NestedRequest
                    {
                        Index = i,
                        TypeKey = entry.FamilyTypeName,
                        X = entry.AtMm[0],
                        Y = entry.AtMm[1],
                        Z = entry.AtMm[2],
                    },
                    Mark = entry.Mark,
                    Provenance = provenanceWriter.Prepare(entry.Provenance, "nestedMarks[" + i + "].provenance"),
                });
            }
            return prepared;
        }

        // ---- lookup + error helpers -------------------------------------------

        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // The id wins over the name when both are given. The id must parse as a 32-bit
            // integer, so " 12 " is accepted after trimming and "abc" throws.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                    throw new ArgumentException(label + "Id '" + idStr + "' is not a valid integer element id. " + CandidateList<T>());
                // An id belonging to an element of another class also yields null here and is
                // reported as not found.
                var el = _doc.GetElement(new ElementId(idInt)) as T;
                if (el == null)
                    throw new ArgumentException("No " + label + " found with id '" + idStr + "'. " + CandidateList<T>());
                return el.Id;
            }
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                // Names match case-insensitively. When several share a name, the first one the
                // collector returns is used.
                var el = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e => string.Equals(e.Name, nameStr, StringComparison.OrdinalIgnoreCase));
                if (el == null)
                    throw new ArgumentException("No " + label + " named '" + nameStr + "'. " + CandidateList<T>());
                return el.Id;
            }
            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            // Element types are listed as "Family: Type" and other elements by name alone; blanks
            // are dropped and duplicates merged.
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e =>
                {
                    var et = e as ElementType;
                    return et != null && !string.IsNullOrEmpty(et.FamilyName)
                        ? et.FamilyName + ": " + e.Name
                        : e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            // The count shown is the number of names listed, capped at MaxCandidates: 35 levels
            // appear as "first 20".
            return names.Count > 0
                ? string.Format("Available {0} names (first {1}): {2}", typeof(T).Name, names.Count, string.Join(", ", names))
                : "No " + typeof(T).Name + " elements exist in the document.";
        }

        /// <summary>
        /// Reports connectors on the placed instance that are not connected as a warning with
        /// their count. A connector whose connection status cannot be read is counted as
        /// unknown, never as connected or as unconnected.
        /// </summary>
        private void ReportUnconnectedConnectors(FamilyInstance instance, List<string> warnings)
        {
            List<Connector> conns;
            try
            {
                // Any exception while reading the connectors skips the report entirely, so
                // placement is never affected by it.
                conns = instance.MEPModel?.ConnectorManager?.Connectors?.Cast<Connector>().ToList();
            }
            catch (Exception)
            {
                return;
            }
            // An instance with no MEP model or no connectors produces no warning.
            if (conns == null || conns.Count == 0) return;
            int unconnected = 0;
            int unknown = 0;
            foreach (var c in conns)
            {
                // Each connector falls into connected, unconnected or unknown. Unknown ones are
                // counted apart and never added to the unconnected count.
                bool? connected = TryIsConnected(c);
                if (connected == null) unknown++;
                else if (!connected.Value) unconnected++;
            }
            if (unconnected > 0)
                warnings.Add(string.Format(
                    "equipment has {0} unconnected connectors", unconnected));
            if (unknown > 0)
                warnings.Add(string.Format(
                    "equipment has {0} connector(s) with no connection status (logical connectors); they are not counted.",
                    unknown));
        }

        /// <summary>
        /// Whether a connector is connected; null when the connection status cannot be read.
        /// </summary>
        private static bool? TryIsConnected(Connector connector)
        {
            // Only these two exception types map to null; any other exception propagates to the
            // caller.
            try { return connector.IsConnected; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Returns false if the run has not finished within the timeout, 10 seconds by default. In
        /// that case Result may still hold an earlier value or none.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Place MEP Equipment";
        }
    }
}
