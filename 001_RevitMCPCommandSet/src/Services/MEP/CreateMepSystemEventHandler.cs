/*
 * Creates a Revit MEP system from one request: an air system, a piping system or an electrical
 * circuit. It runs as a Revit external event: a caller stores a MepSystemCreationInfo with
 * SetParameters, raises the event, and blocks on WaitForCompletion until Execute signals. Execute
 * sends electrical requests to RunElectrical. For air and piping it takes the free connectors of
 * each element, picks a base connector, then creates or reuses a system inside one transaction. In
 * that transaction it merges the other systems of the same network, applies names, provenance and
 * label writes, and verifies each write through the call's ledger. Every path ends in Settle,
 * which stores a FidelityEnvelope in Result; Consolidate, SystemsNow and AllSystemsOf reuse the
 * lookup and merge code against a document the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Each Execute clears _renamedHolders and overwrites Result, so one instance serves one
    /// request at a time, and Result is meaningful only after WaitForCompletion has returned true.
    /// </summary>
    public class CreateMepSystemEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, so a waiting caller is
        /// released on success, on refusal and on any exception alike.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>Systems renamed to free a wanted name during this run.</summary>
        private readonly List<object> _renamedHolders = new List<object>();

        /// <summary>The transaction name: one write for the whole run.</summary>
        private const string TransactionName = "MCP:create_mep_system";

        /// <summary>How many candidate ids an error message lists at most.</summary>
        private const int MaxCandidates = 20;

        /// <summary>
        /// Assigned at the start of every Execute; _uiDoc and _doc read through it, so they can be
        /// used only after Execute has begun, unless _docOverride is set.
        /// </summary>
        private UIApplication _uiApp;

        /// <summary>
        /// The document to write into when the handler is driven by a caller that supplies its own
        /// document. Null in the Revit add-in, where _uiDoc is the document.
        /// </summary>
        private Document _docOverride;

        /// <summary>
        /// Revit assigns the circuit number from the panel slot the circuit lands in; this build does
        /// not write it. A requested circuit number is refused with this code.
        /// </summary>
        public const string CircuitNumberingNotWritable = "circuit_numbering_not_writable";

        /// <summary>
        /// Appended after the refusal code in the ArgumentException that RunElectrical throws for a
        /// requested circuit number; the outer catch in Execute turns it into the envelope's error
        /// text.
        /// </summary>
        private const string CircuitNumberingExplanation =
            "Revit assigns the circuit number from the panel slot the circuit lands in (the panel's " +
            "circuit naming and the next free slot); this build does not write it and does not move " +
            "circuits between slots (choosing a slot is not built this round). Create the circuit " +
            "without circuit_number: the reply reports the number Revit assigned. Move it to another " +
            "slot in Revit's panel schedule if needed.";

        /// <summary>
        /// The ids of the systems of the current Consolidate run, set while the preferred name is applied.
        /// </summary>
        private HashSet<long> _sameIrSystem;

        /// <summary>The field name a connector classification problem is reported under.</summary>
        public const string ConnectorClassificationField = "connector.systemClassification";

        /// <summary>The UIDocument from the UIApplication</summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;

        /// <summary>The Revit document, taken from the UIApplication</summary>
        private Document _doc => _docOverride ?? _uiDoc.Document;

        /// <summary>Reset the completion signal before reuse</summary>
        public void ResetCompletion()
        {
            // Without this reset a later WaitForCompletion would return at once on the previous
            // run's signal, before the next Execute has written Result.
            _resetEvent.Reset();
        }

        /// <summary>The data that will be used to create a new MEP system (working space for Execute)</summary>
        public MepSystemCreationInfo SystemData { get; private set; }

        /// <summary>The result of the operation</summary>
        public object Result { get; private set; }

        /// <summary>
        /// Set the parameters for creating a new MEP system
        /// </summary>
        /// <param name="data">The creation parameters (see MepSystemCreationInfo for the wire contract)</param>
        public void SetParameters(MepSystemCreationInfo data)
        {
            // Execute reads SystemData once at its start, so the data must be stored before the
            // external event is raised.
            SystemData = data;
            // Resetting here means a caller that only calls SetParameters still waits for the run
            // it is about to raise.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Execute the event: domain dispatch, connector harvest, optional base-connector selection,
        /// NewMechanicalSystem/NewPipingSystem (or the existing network when only merging), the
        /// network merge, the preferred and explicit names, the provenance and label writes, and
        /// the envelope that reports all of it.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Kept for the whole run because _uiDoc and _doc are computed from it on every access.
            _uiApp = uiapp;
            // Holders renamed by an earlier run must not appear in this run's renamedHolders
            // extra.
            _renamedHolders.Clear();
            // Feeds the envelope's Ms; it is stopped either in the dry-run branch or in Settle.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Created outside the try so the catch can still settle with whatever ledger rows,
            // transaction state and new id the run gathered before it failed.
            var call = new Call();
            try
            {
                // A missing payload throws here and is caught below, so it still yields an
                // envelope with an error rather than an unhandled exception.
                var info = SystemData
                    ?? throw new ArgumentNullException("SystemData", "No MEP system data provided");

                // Strictness is copied onto the ledger before any check runs, so every later raise
                // and row is judged under the caller's setting.
                call.Ledger.Strict = info.Strict;

                // --- Domain dispatch. ---
                string domain = NormalizeDomain(info.Domain);

                // A mechanical call with networks to merge may come without element ids of its own.
                bool stepping = domain == "mechanical" && info.MergeNetworks != null && info.MergeNetworks.Count > 0;
                // Element ids may be empty only for a mechanical call that names networks to
                // merge; for example piping with no element_ids throws here, while mechanical with
                // mergeNetworks ["123"] continues.
                if (info.ElementIds == null || info.ElementIds.Count == 0)
                {
                    if (!stepping)
                        throw new ArgumentException(
                            "create_mep_system requires at least one element in element_ids.");
                }

                // The plan is built once for every domain, so the electrical and air or piping
                // paths apply the same provenance and both dry runs can report it; it is given the
                // call's ledger, which the HasRefusal checks read before any transaction opens.
                ProvenancePlan provenancePlan =
                    new ProvenanceWriter(_doc, call.Ledger).Prepare(info.Provenance, "provenance");

                // The electrical branch sets Result itself and returns; the finally block below
                // still signals completion.
                if (domain == "electrical")
                {
                    // Electrical never reaches this point with empty element ids, because stepping
                    // is true only for mechanical calls.
                    RunElectrical(info, warnings, sw, call, provenancePlan);
                    return;
                }

                // Used only by the piping harvest and piping base selection; the mechanical path
                // decides through the connector rules instead.
                Domain connectorDomain = domain == "mechanical" ? Domain.DomainHvac : Domain.DomainPiping;
                // Both types are defaulted so CreateSystem can take both, and only the one for the
                // chosen domain is read.
                DuctSystemType mechSysType = default(DuctSystemType);
                PipeSystemType pipeSysType = default(PipeSystemType);
                string intendedTypeName;
                if (domain == "mechanical")
                {
                    mechSysType = MapMechanicalSystemType(info.SystemType);  // throws ArgumentException on an unknown value
                    // intendedTypeName is reported only in the dry-run plan.
                    intendedTypeName = mechSysType.ToString();
                }
                else
                {
                    // An unknown piping type throws before any element is resolved.
                    pipeSysType = MapPipingSystemType(info.SystemType);  // throws ArgumentException on an unknown value
                    intendedTypeName = pipeSysType.ToString();
                }

                // A mechanical connector's classification is its DuctSystemType; the rules in
                // SystemConnectorRules decide which connectors of each element are taken.
                ConnectorSet connectorSet = new ConnectorSet();
                // Parallel record of each harvested connector, kept for reporting;
                // harvestedOrigins feeds the centroid used to choose among several base
                // candidates.
                List<object> harvestedConnectors = new List<object>();
                List<XYZ> harvestedOrigins = new List<XYZ>();
                // Stays null for piping; SystemsOf and the rules receive it as is, and SystemsOf
                // treats null as matching any classification.
                string irClassification = domain == "mechanical" ? SystemConnectorRules.ClassificationOf(info.SystemType) : null;
                var networkedElements = new List<string>();

                // The null guard lets a stepping mechanical call with no element ids pass through
                // with nothing harvested.
                foreach (var rawId in info.ElementIds ?? new List<string>())
                {
                    // ResolveElement throws on the first bad id, which aborts the whole call
                    // before any transaction.
                    Element element = ResolveElement(rawId, "element_ids entry");
                    List<Connector> ordered;

                    if (domain == "mechanical")
                    {
                        // Sorted by connector id so the indices in plan.Harvest point at the same
                        // connectors that FactsOf described.
                        ordered = OrderedConnectors(element, rawId);
                        SystemMemberPlan plan = SystemConnectorRules.Member(irClassification, FactsOf(ordered), stepping, $"element '{rawId}'");
                        // A problem is recorded in the ledger and the element gives no connector;
                        // the call goes on so every element's problem is reported together.
                        if (plan.Problem != null) { RaiseConnectorProblem(call.Ledger, plan.Problem, rawId, "elementIds"); continue; }
                        // An element already in a network is not harvested; its id is added to the
                        // lookup of systems to merge further down.
                        if (plan.Networked) { networkedElements.Add(rawId); continue; }
                        // The element is still harvested, but only through connectors with no
                        // classification, and the caller is told so.
                        if (plan.GenericOnly)
                            warnings.Add($"R76: element '{rawId}' has no {irClassification} duct connector; its unclassified one(s) join the system (whether Revit takes them is Ring-2 line RJ-PLUG-05).");
                        // Each index refers to the id-ordered list, so connectorIndex in the
                        // report matches the index the rules used.
                        foreach (int at in plan.Harvest)
                        {
                            Connector c = ordered[at];
                            connectorSet.Insert(c);
                            harvestedConnectors.Add(new { elementId = rawId, connectorIndex = at, connectorId = c.Id });
                            harvestedOrigins.Add(c.Origin);
                        }
                        continue;
                    }

                    // On piping, an element with no free DomainPiping connector makes the harvest
                    // throw, so one unusable element aborts the call.
                    foreach (Connector c in HarvestFreeMatchingConnectors(element, rawId, connectorDomain, out ordered))
                    {
                        connectorSet.Insert(c);
                        // IndexOf on the id-ordered list gives the same stable index the
                        // mechanical path reports.
                        harvestedConnectors.Add(new { elementId = rawId, connectorIndex = ordered.IndexOf(c), connectorId = c.Id });
                        harvestedOrigins.Add(c.Origin);
                    }
                }

                // --- Optional base-connector selection. For mechanical, the connector rules pick the
                // candidates; for piping, a plain domain match suffices. ---
                Connector baseConnector = null;
                // Reported only in the dry-run plan; it stays null when no base was chosen.
                object baseConnectorResolved = null;
                // When true, the warning about a missing base is skipped, since the network
                // already has its base.
                bool baseIsNetworked = false;
                // A mechanical base is chosen by the connector rules from the classification and
                // the flow direction of each connector.
                if (!string.IsNullOrWhiteSpace(info.BaseEquipmentId) && domain == "mechanical")
                {
                    Element baseEquipmentElement = ResolveElement(info.BaseEquipmentId, "base_equipment_id");
                    List<Connector> allBaseConnectors = OrderedConnectors(baseEquipmentElement, info.BaseEquipmentId);
                    // stepping is passed through so the rules can accept a base that already sits
                    // in a network being merged.
                    SystemBasePlan basePlan = SystemConnectorRules.Base(irClassification, FactsOf(allBaseConnectors), stepping, $"base_equipment_id '{info.BaseEquipmentId}'");
                    // On a problem the base stays null and the ledger entry, not an exception,
                    // carries the reason.
                    if (basePlan.Problem != null) { RaiseConnectorProblem(call.Ledger, basePlan.Problem, info.BaseEquipmentId, "baseEquipmentId"); }
                    else if (basePlan.Networked)
                    {
                        // Already a member of its network: it stays that network's base.
                        baseIsNetworked = true;
                        warnings.Add($"R53: base_equipment_id '{info.BaseEquipmentId}' is already joined to its network, so it stays that network's base; the merge keeps it.");
                    }
                    else if (basePlan.Candidates.Count == 0)
                        RaiseConnectorProblem(call.Ledger, $"base_equipment_id '{info.BaseEquipmentId}' has no free {irClassification} connector with the source direction to be the base.", info.BaseEquipmentId, "baseEquipmentId");
                    else
                    {
                        // Candidate indices from the rules are turned back into connectors of the
                        // same id-ordered list.
                        var candidates = basePlan.Candidates.Select(i => allBaseConnectors[i]).ToList();
                        if (candidates.Count == 1)
                            baseConnector = candidates[0];
                        else
                        {
                            // Several candidates: the one nearest the harvested connectors' centroid.
                            XYZ networkCentroid = ComputeCentroid(harvestedOrigins);
                            // OrderBy is stable, so on equal distances the lowest connector id
                            // wins; with candidates at (0,0,0) and (10,0,0) and harvested origins
                            // (8,0,0) and (12,0,0), the centroid is (10,0,0) and the second is
                            // chosen.
                            baseConnector = candidates.OrderBy(c => c.Origin.DistanceTo(networkCentroid)).First();
                            warnings.Add(
                                $"base_equipment_id '{info.BaseEquipmentId}' has {candidates.Count} free {irClassification} connectors with the source direction; " +
                                $"chose connectorIndex {allBaseConnectors.IndexOf(baseConnector)} (connector id {baseConnector.Id}, nearest the harvested network's connector centroid). Verify this is the intended connection point in Revit.");
                        }
                        // The reported connectorIndex is the position in the full ordered list,
                        // not in the candidate list.
                        baseConnectorResolved = new { elementId = info.BaseEquipmentId, connectorIndex = allBaseConnectors.IndexOf(baseConnector), connectorId = baseConnector.Id };
                    }
                }
                else if (!string.IsNullOrWhiteSpace(info.BaseEquipmentId))
                {
                    // Reached for piping only, because the mechanical case is taken by the branch
                    // above.
                    Element baseEquipmentElement = ResolveElement(info.BaseEquipmentId, "base_equipment_id");
                    // Throws when the base element is a duct or pipe or has no free matching
                    // connector, so a bad base aborts the call.
                    List<Connector> freeBaseConnectors = HarvestFreeMatchingConnectors(baseEquipmentElement, info.BaseEquipmentId, connectorDomain, out List<Connector> allBaseConnectors);
                    FlowDirectionType? preferredBaseDirection = GetPreferredBaseDirection(domain, info.SystemType);
                    List<Connector> preferredCandidates = preferredBaseDirection.HasValue
                        ? freeBaseConnectors.Where(c => c.Direction == preferredBaseDirection.Value).ToList()
                        : new List<Connector>();
                    // Candidates with the preferred direction win; when none has it, every free
                    // matching connector stays a candidate.
                    List<Connector> baseCandidates = preferredCandidates.Count > 0 ? preferredCandidates : freeBaseConnectors;
                    if (baseCandidates.Count == 1)
                    {
                        baseConnector = baseCandidates[0];
                    }
                    else
                    {
                        // With no harvested origins the centroid is XYZ.Zero, so the candidate
                        // nearest the project origin is chosen.
                        XYZ networkCentroid = ComputeCentroid(harvestedOrigins);
                        baseConnector = baseCandidates.OrderBy(c => c.Origin.DistanceTo(networkCentroid)).First();
                        warnings.Add(
                            $"base_equipment_id '{info.BaseEquipmentId}' has {baseCandidates.Count} free " +
                            $"connectors matching domain '{connectorDomain}'" +
                            (preferredBaseDirection.HasValue ? $" and direction '{preferredBaseDirection.Value}'" : "") +
                            $"; chose connectorIndex {allBaseConnectors.IndexOf(baseConnector)} (connector id {baseConnector.Id}, nearest the " +
                            "harvested network's connector centroid). Verify this is the intended connection point in Revit.");
                    }
                    // The index is taken from allBaseConnectors, the full id-ordered list, so it
                    // is comparable with the member indices.
                    baseConnectorResolved = new { elementId = info.BaseEquipmentId, connectorIndex = allBaseConnectors.IndexOf(baseConnector), connectorId = baseConnector.Id };
                }
                else if (!baseIsNetworked && connectorSet.Size > 0)
                {
                    // Only warned when something was harvested; with nothing harvested the call
                    // later throws or steps instead.
                    warnings.Add(BuildNullBaseWarning(domain));
                }

                // Network ids and the ids of already-networked elements are resolved together,
                // with duplicates removed, into the distinct mechanical systems of the requested
                // classification.
                List<MechanicalSystem> steppedSystems =
                    stepping ? SystemsOf(info.MergeNetworks.Concat(networkedElements), irClassification) : new List<MechanicalSystem>();

                // Nothing to step into, nothing to step with.
                if (stepping && connectorSet.Size == 0 && steppedSystems.Count == 0)
                    throw new ArgumentException(
                        "create_mep_system: mergeNetworks names no element in a mechanical system and element_ids no free device, so there is no system to make.");

                // --- Dry run: every decision has run, nothing is written. ---
                if (info.DryRun)
                {
                    // The dry run comes before the refusal and empty-harvest checks, so it returns
                    // the plan and the ledger even when a real run would stop.
                    sw.Stop();
                    // Txn is null because no transaction is opened on this path.
                    var dryEnvelope = new FidelityEnvelope(call.Ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    dryEnvelope.AddWarnings(warnings);
                    dryEnvelope.Extras["plan"] = new
                    {
                        domain = domain,
                        systemType = intendedTypeName,
                        memberElementIds = harvestedConnectors,
                        baseEquipment = baseConnectorResolved,
                        mergeNetworks = steppedSystems.Select(s => s.Id.GetValue().ToString()).ToList(),
                        networkedElementIds = networkedElements,
                        systemNamePreferred = info.SystemNamePreferred,
                    };
                    // The provenance values are copied into a plain dictionary for the reply.
                    if (provenancePlan.Count > 0) dryEnvelope.Extras["provenance"] = provenancePlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = dryEnvelope.Complete();
                    return;
                }

                // A refusal is settled before any transaction is opened.
                if (call.Ledger.HasRefusal)
                {
                    // A refusal ends the call with no error text; the ledger entries inside the
                    // envelope explain why nothing was written.
                    Result = Settle(call, warnings, sw, null);
                    return;
                }

                // Nothing stepped, nothing offered for the system: no transaction is opened.
                if (!stepping && connectorSet.Size == 0)
                    throw new ArgumentException(
                        "create_mep_system: no element gave a connector the system can take " +
                        "(see flags), so there is no system to make.");

                // Creation, merge, naming, provenance and label all share this one transaction, so
                // a rollback undoes all of them.
                using (Transaction tx = new Transaction(_doc, TransactionName))
                {
                    tx.Start();
                    // Set right after Start so Settle labels the transaction as started even when
                    // a later step throws.
                    call.TxnStarted = true;
                    // Installed on this transaction so Revit's failure messages are captured;
                    // Settle passes at most 60 of them into the envelope.
                    call.Collector = FidelityFailureCollector.Install(tx);
                    try
                    {
                        // With no harvested connector the network this run made is enlarged instead
                        // of a fresh system being made beside it.
                        Element createdSystem;
                        // Taken only for a stepping call that harvested nothing but found systems
                        // to merge; otherwise a fresh system is created.
                        if (connectorSet.Size == 0 && steppedSystems.Count > 0)
                        {
                            // OwnTargetOf returns null when every found system predates the run or
                            // has another classification, which leads to the throw below.
                            createdSystem = OwnTargetOf(steppedSystems, irClassification);
                            if (createdSystem == null)
                                throw new ArgumentException(
                                    "create_mep_system: every system mergeNetworks names (" +
                                    string.Join(", ", steppedSystems.Select(x => x.Id.GetValue())) +
                                    ") was in the model before this run or is of another classification than " +
                                    (irClassification ?? "(unknown)") + ", so there is no system of this run to merge into.");
                        }
                        else
                            createdSystem = CreateSystem(domain, baseConnector, connectorSet, mechSysType, pipeSysType);
                        // Kept as Element so the pattern matches below work on both mechanical and
                        // piping results.
                        Element createdSystemElement = createdSystem;
                        // Recorded before the merge so the id is reported whenever the transaction
                        // commits, even if later steps add warnings.
                        call.NewId = StrictParameterWrite.IdOf(createdSystemElement);

                        // The other systems of the network merge into the target.
                        if (createdSystemElement is MechanicalSystem mergedTarget)
                        {
                            // Only a stepping call merges; a plain creation leaves other systems
                            // alone.
                            if (stepping)
                            {
                                // Each other system is handled in its own sub-transaction, so one
                                // failed merge leaves the rest in place.
                                call.Extras["mergedSystems"] = MergeSystems(mergedTarget, steppedSystems, irClassification, warnings);
                                // Looked up again after the merge, so systemsAfter reports what
                                // Revit actually holds rather than what was intended.
                                List<MechanicalSystem> after = SystemsOf(info.MergeNetworks.Concat(networkedElements), irClassification);
                                call.Extras["systemsAfter"] = after.Select(s => s.Id.GetValue().ToString()).ToList();
                                // More than one system left means some merges failed or were
                                // skipped, and the caller is warned.
                                if (after.Count > 1)
                                    warnings.Add(
                                        $"R53: the IR system's networks are in {after.Count} Revit systems after the merge, not one.");
                            }
                        }

                        // The preferred name is applied only to mechanical systems; piping systems
                        // get only the explicit name below.
                        if (createdSystemElement is MechanicalSystem mechanicalSys && !string.IsNullOrWhiteSpace(info.SystemNamePreferred))
                        {
                            // ApplyPreferredName may rename another system of this run first;
                            // those renames collect in _renamedHolders.
                            call.Extras["systemName"] = ApplyPreferredName(mechanicalSys, info.SystemNamePreferred, warnings);
                            // The holders are copied into a new list for the reply.
                            if (_renamedHolders.Count > 0) call.Extras["renamedHolders"] = _renamedHolders.Select(x => (object)x).ToList();
                        }

                        // Set last so Revit's own creation-time naming cannot clobber the caller's request.
                        ApplyName(createdSystemElement, info.Name, call.Ledger, "System");

                        // Provenance and label writes go into one set, so a single Verify reads
                        // them all back.
                        StrictWriteSet provenanceWrites = new StrictWriteSet();
                        provenancePlan.Apply(provenanceWrites, createdSystemElement);
                        // The label is written only when SystemLabels.Wanted accepts the requested
                        // value.
                        if (SystemLabels.Wanted(info.SystemLabel))
                            StrictParameterWrite.SetTextByGuid(provenanceWrites, call.Ledger, createdSystemElement, SystemLabels.ParameterGuid, SystemLabels.ParameterName, "systemLabel", info.SystemLabel);
                        // Verify runs before the commit, so its mismatches can decide the commit
                        // below.
                        StrictParameterWrite.Verify(_doc, provenanceWrites, call.Ledger);

                        // Commits or rolls back according to the ledger; Committed stays false
                        // when the transaction was rolled back.
                        call.Committed = StrictParameterWrite.CommitOrRollBack(tx, call.Ledger);
                    }
                    catch (Exception)
                    {
                        // The status check avoids rolling back a transaction that already
                        // committed or rolled back; the exception is rethrown for the outer catch
                        // to settle.
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                        throw;
                    }
                }

                // The success path and the refusal path share Settle, so both produce the same
                // envelope shape.
                Result = Settle(call, warnings, sw, null);
            }
            catch (Exception ex)
            {
                // Any exception becomes the envelope's error, and Settle then reports nothing as
                // committed.
                Result = Settle(call, warnings, sw, ex.Message);
            }
            finally
            {
                // Always signalled, even after an exception, so WaitForCompletion never waits for
                // a run that has ended.
                _resetEvent.Set();
            }
        }

        /// <summary>The envelope every path of the handler ends in.</summary>
        private FidelityEnvelope Settle(Call call, List<string> warnings, System.Diagnostics.Stopwatch sw, string error)
        {
            // Settle is the only place the stopwatch stops on a non-dry run, so Ms covers the
            // whole call, including the transaction.
            sw.Stop();

            // An error always reports uncommitted, whatever Committed says.
            bool committed = error == null && call.Committed;
            // TxnLabel derives the transaction label from whether it started and whether it
            // committed.
            var envelope = new FidelityEnvelope(call.Ledger)
            {
                Committed = committed,
                Txn = FidelityEnvelope.TxnLabel(TransactionName, call.TxnStarted, committed),
                Ms = sw.ElapsedMilliseconds,
                Error = error
            };
            // A new id is reported only when committed, so a rolled-back system's id never appears
            // in ElementIds.
            if (committed && call.NewId != null) envelope.ElementIds.Add(call.NewId);
            // Extras gathered during the run, such as mergedSystems or circuit, are copied onto
            // the envelope as they are.
            foreach (var kv in call.Extras) envelope.Extras[kv.Key] = kv.Value;
            envelope.AddWarnings(warnings);
            // Collector is null when no transaction was opened, and the null-conditional passes
            // null in that case.
            envelope.AbsorbCaptured(call.Collector?.All, 60);
            return envelope.Complete();
        }

        /// <summary>
        /// Apply one optional name and verify it by re-reading; a mismatch is recorded in the ledger.
        /// </summary>
        private void ApplyName(Element system, string name, FidelityLedger ledger, string what)
        {
            // A blank name writes nothing and adds no ledger row.
            if (string.IsNullOrWhiteSpace(name)) return;
            string idStr = StrictParameterWrite.IdOf(system);
            string setterError = null;
            // A setter exception is kept rather than thrown, so the read-back still runs and the
            // mismatch carries the setter's message.
            try { system.Name = name; } catch (Exception ex) { setterError = ex.Message; }
            // Regenerate before reading, so the read-back reflects the model after the change.
            _doc.Regenerate();
            // A deleted system reads back as null, which then counts as a mismatch.
            string readBack = system.IsValidObject ? system.Name : null;
            // Ordinal comparison, so asking for "SA-1" and reading back "sa-1" is a mismatch.
            bool match = string.Equals(name, readBack, StringComparison.Ordinal);
            // A row is added whether or not the name matched, so every requested name is visible
            // in the ledger.
            ledger.AddRow(idStr, "RBS_SYSTEM_NAME_PARAM", name, readBack, null, null, match);
            if (!match) ledger.Raise("SYSTEM_NAME_MISMATCH", what + $" name: '{name}' was requested and Revit kept '{readBack}'" + (setterError != null ? $" (the name setter threw: {setterError})" : "") + ".", idStr, "name", "RBS_SYSTEM_NAME_PARAM", name, readBack, null, null, null);
        }

        // --- Electrical -------------------------------------------------------------------------

        private static readonly Dictionary<string, ElectricalSystemType> ElectricalSystemTypeMap =
            new Dictionary<string, ElectricalSystemType>(StringComparer.OrdinalIgnoreCase)
            {
                { "power_circuit",   ElectricalSystemType.PowerCircuit },
                { "power_balanced",  ElectricalSystemType.PowerBalanced },
                { "power_unbalanced", ElectricalSystemType.PowerUnBalanced },
                { "data",            ElectricalSystemType.Data },
                { "telephone",       ElectricalSystemType.Telephone },
                { "security",        ElectricalSystemType.Security },
                { "fire_alarm",      ElectricalSystemType.FireAlarm },
                { "communication",   ElectricalSystemType.Communication },
                { "controls",        ElectricalSystemType.Controls },
                { "nurse_call",      ElectricalSystemType.NurseCall },
            };

        /// <summary>
        /// Revit's UndefinedSystemType is deliberately not offered - a circuit that classifies as
        /// nothing is not a useful result.
        /// </summary>
        private static ElectricalSystemType MapElectricalSystemType(string systemType)
        {
            // The map's comparer ignores case, and trimming removes surrounding spaces, so "
            // Fire_Alarm " maps to FireAlarm.
            string candidate = systemType?.Trim();
            if (candidate != null && ElectricalSystemTypeMap.TryGetValue(candidate, out ElectricalSystemType wanted))
                return wanted;

            // The message lists the accepted keys, built from the map itself so it always matches
            // what is accepted.
            throw new ArgumentException(
                $"system_type '{systemType}' is not valid for domain 'electrical'. Supported: " +
                $"{string.Join(", ", ElectricalSystemTypeMap.Keys)}. (Revit's UndefinedSystemType is " +
                $"deliberately not offered - a circuit that classifies as nothing is not a useful result.)");
        }

        /// <summary>
        /// Create the circuit, then - on a given panel - SelectPanel, then the load name, then the
        /// rating when the call carried one, each read back and verified, all in one transaction.
        /// </summary>
        private void RunElectrical(MepSystemCreationInfo info, List<string> warnings, System.Diagnostics.Stopwatch sw, Call call, ProvenancePlan provenancePlan)
        {
            // Checked first, so an unknown type refuses before any element or panel is resolved.
            ElectricalSystemType systemType = MapElectricalSystemType(info.SystemType);   // ArgumentException settles refused

            // Any non-blank circuit number refuses the whole call, even when every other field is
            // valid.
            if (!string.IsNullOrWhiteSpace(info.CircuitNumber))
            {
                // Revit numbers the circuit from its panel slot; a requested number is refused.
                throw new ArgumentException(CircuitNumberingNotWritable + ": circuit_number '" + info.CircuitNumber + "' was asked for. " + CircuitNumberingExplanation);
            }

            // NaN, infinity, 0 and negative values such as -20 all refuse before any element is
            // resolved.
            if (info.CircuitRatingA.HasValue && (double.IsNaN(info.CircuitRatingA.Value) || double.IsInfinity(info.CircuitRatingA.Value) || info.CircuitRatingA.Value <= 0))
                throw new ArgumentException($"circuit_rating_a must be a finite number of amperes greater than 0 (got {info.CircuitRatingA.Value}).");

            // ids and members stay parallel; ids feed ElectricalSystem.Create and members feed the
            // compatibility check.
            var ids = new List<ElementId>();
            var members = new List<Element>();
            // Execute has already required a non-empty list for electrical calls, so this loop
            // always has at least one id.
            foreach (var rawId in info.ElementIds)
            {
                Element e = ResolveElement(rawId, "element_ids");
                ids.Add(e.Id);
                members.Add(e);
            }

            // Stays null when no panel is given, which skips both the compatibility check and
            // SelectPanel.
            FamilyInstance panel = null;
            if (!string.IsNullOrWhiteSpace(info.PanelId))
            {
                Element p = ResolveElement(info.PanelId, "panel_id");
                panel = p as FamilyInstance;
                // Only a FamilyInstance can be passed to SelectPanel, so any other element kind
                // refuses with its type and category named.
                if (panel == null)
                    throw new ArgumentException(
                        $"panel_id '{info.PanelId}' resolves to a {p.GetType().Name} ('{p.Name}', category " +
                        $"'{p.Category?.Name ?? "none"}'), not a FamilyInstance. ElectricalSystem.SelectPanel " +
                        $"requires the panel family instance.");
            }
            else
            {
                // No panel: the circuit is still created, unassigned, and the gap is named in warnings.
                warnings.Add(
                    "panel_id not provided: the circuit is created but assigned to NO panel, so it carries " +
                    "its load nowhere and powers nothing. Revit does not flag this later. Pass panel_id (the " +
                    "panel element) to assign it.");
            }

            // Power members are checked against the panel's distribution system before the transaction.
            string incompatible = null;
            // Only power circuits on a given panel are checked; data, fire alarm and the other
            // types skip the check and incompatibleMembers stays null.
            var incompatibleMembers = panel != null && IsPowerType(systemType) ? IncompatibleMembers(members, panel, warnings, out incompatible) : null;

            // --- Dry run: the resolves and the compatibility walk ran, nothing is written. ---
            if (info.DryRun)
            {
                // The dry run comes after resolving and the compatibility walk, so it reports the
                // same refusal a real run would hit.
                sw.Stop();
                // A refusal found by the walk is placed in Error even though nothing was
                // attempted.
                var dryEnvelope = new FidelityEnvelope(call.Ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds, Error = incompatible };
                dryEnvelope.AddWarnings(warnings);
                dryEnvelope.Extras["plan"] = new
                {
                    domain = "electrical",
                    systemType = systemType.ToString(),
                    memberElementIds = ids.ConvertAll(i => i.GetValue().ToString()),
                    panelId = panel != null ? panel.Id.GetValue().ToString() : null,
                    circuitRatingA = info.CircuitRatingA,
                    incompatibleMembers = incompatibleMembers ?? new List<object>()
                };
                // Provenance is reported only when the plan holds values.
                if (provenancePlan.Count > 0) dryEnvelope.Extras["provenance"] = provenancePlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                Result = dryEnvelope.Complete();
                return;
            }

            // A refusal is known before the transaction and settles with no write.
            if (incompatible != null)
            {
                // The refusal names each misfit, with its voltage, poles and reason, for the
                // caller.
                call.Extras["incompatibleMembers"] = incompatibleMembers;
                Result = Settle(call, warnings, sw, incompatible);
                return;
            }
            // Ledger refusals gathered while preparing provenance also stop the call before any
            // write.
            if (call.Ledger.HasRefusal)
            {
                Result = Settle(call, warnings, sw, null);
                return;
            }

            // Creation, panel choice, load name, rating and provenance share one transaction, so a
            // failed commit undoes the circuit too.
            using (Transaction tx = new Transaction(_doc, TransactionName))
            {
                tx.Start();
                // Marked right after Start so a later exception is reported against a started
                // transaction.
                call.TxnStarted = true;
                call.Collector = FidelityFailureCollector.Install(tx);
                try
                {
                    // Revit creates the circuit over all resolved elements at once.
                    var circuit = ElectricalSystem.Create(_doc, ids, systemType);
                    if (circuit == null)
                        throw new InvalidOperationException(
                            $"ElectricalSystem.Create returned null for system_type " +
                            $"'{info.SystemType}' over {ids.Count} element(s).");
                    // Recorded right away so a commit reports the circuit's id.
                    call.NewId = StrictParameterWrite.IdOf(circuit);

                    // Verified by read-back; a failure becomes a ledger entry rather than an
                    // exception.
                    if (panel != null)
                        SelectPanelChecked(circuit, panel, call.Ledger);

                    // Also reads back the circuit number Revit assigned, for the reply.
                    ApplyCircuitLoadName(circuit, info.Name, call);

                    // Skipped inside when no rating was requested.
                    ApplyCircuitRating(circuit, info.CircuitRatingA, call.Ledger);

                    StrictWriteSet provenanceWrites = new StrictWriteSet();
                    provenancePlan.Apply(provenanceWrites, circuit);
                    StrictParameterWrite.Verify(_doc, provenanceWrites, call.Ledger);

                    // The circuit is read back only after a successful commit, so the reply shows
                    // the values Revit kept.
                    call.Committed = StrictParameterWrite.CommitOrRollBack(tx, call.Ledger);
                    if (call.Committed)
                        call.Extras["circuit"] = ReadCircuitAfterCommit(circuit, warnings);
                }
                catch (Exception)
                {
                    // The status check skips rollback when the transaction already ended; the
                    // exception rethrows to Execute's catch.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    throw;
                }
            }

            // The same Settle as the air and piping paths, so both domains reply in one shape.
            Result = Settle(call, warnings, sw, null);
        }

        /// <summary>
        /// The three power classifications; only these are checked against a panel's distribution
        /// system.
        /// </summary>
        private static bool IsPowerType(ElectricalSystemType t) =>
            t == ElectricalSystemType.PowerCircuit || t == ElectricalSystemType.PowerBalanced || t == ElectricalSystemType.PowerUnBalanced;

        /// <summary>
        /// The voltage and pole criteria applied to every member against the panel's distribution
        /// system. A member that misfits under both unit readings is refused by name, before the
        /// transaction.
        /// </summary>
        private List<object> IncompatibleMembers(List<Element> members, FamilyInstance panel, List<string> warnings, out string refusal)
        {
            // Null means no refusal; RunElectrical settles the call as an error only when this is
            // set.
            refusal = null;
            var misfits = new List<object>();

            // Used in every warning and in the refusal message so the panel is named the same way
            // each time.
            string panelLabel = $"'{panel.Name}' (id {panel.Id.GetValue()})";
            // Stays null when the parameter is missing, unset, names no element, names something
            // other than a DistributionSysType, or throws while being read.
            DistributionSysType distribution = null;
            try
            {
                Parameter p = panel.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYS);
                ElementId distId = p?.AsElementId();
                distribution = distId == null || distId == ElementId.InvalidElementId ? null : _doc.GetElement(distId) as DistributionSysType;
            }
            catch (Exception)
            {
                distribution = null;
            }
            // Without a distribution system nothing is checked: the list comes back empty, no
            // refusal is set, and SelectPanel decides.
            if (distribution == null)
            {
                warnings.Add(
                    $"Panel {panelLabel} has no readable distribution system, so the members' voltage and " +
                    $"poles were not checked before the call; Revit decides at SelectPanel " +
                    $"(PANEL_NOT_SELECTED if it refuses).");
                return misfits;
            }

            // The distribution is read twice, once with raw voltages and once converted from
            // internal units, and both readings go to the rule.
            DistributionFacts byFeet = DistributionFactsOf(distribution, internalUnits: false);
            DistributionFacts byInternal = DistributionFactsOf(distribution, internalUnits: true);

            var compatFailures = new List<KeyValuePair<MemberElectricalFacts, string>>();
            foreach (Element member in members)
            {
                // Reads the first power connector's voltage and poles; members without a readable
                // power connector come back with both unset.
                MemberElectricalFacts item = MemberFactsOf(member);
                // A member with an unreadable voltage or pole count is warned about and left to
                // Revit, never refused.
                if (!item.VoltageV.HasValue || !item.Poles.HasValue)
                {
                    warnings.Add(
                        $"element {item.ElementId}: its power connector's voltage or number of poles " +
                        $"cannot be read, so it was not checked against panel {panelLabel}'s " +
                        $"distribution system; Revit decides at SelectPanel.");
                    continue;
                }
                // A non-null result means the member misfits under both readings of the
                // distribution.
                string problem = CircuitCompatibilityRules.MisfitUnderBothReadings(item, byFeet, byInternal);
                if (problem != null)
                {
                    // The failure list feeds the refusal message; the misfit objects feed the
                    // reply.
                    compatFailures.Add(new KeyValuePair<MemberElectricalFacts, string>(item, problem));
                    misfits.Add(new
                    {
                        elementId = item.ElementId,
                        label = item.Label,
                        voltageV = item.VoltageV,
                        poles = item.Poles,
                        fact_id = "voltage_poles_incompatible",
                        reason = problem,
                        panelId = panel.Id.GetValue().ToString(),
                        distributionSystem = distribution.Name
                    });
                }
            }

            // Built from every failure found, so one refusal names all the misfitting members
            // together.
            refusal = CircuitCompatibilityRules.RefusalMessage(panelLabel, compatFailures);
            return misfits;
        }

        /// <summary>One DistributionSysType read, with the voltages either raw or converted from
        /// internal units.</summary>
        private static DistributionFacts DistributionFactsOf(DistributionSysType ds, bool internalUnits)
        {
            // With internalUnits false the stored value is used as is; with true it is converted
            // from internal units to volts.
            double Volts(double raw) => internalUnits
                ? UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Volts)
                : raw;
            // Fields that cannot be read below keep their defaults, so a partly readable
            // distribution still yields facts.
            var facts = new DistributionFacts { Name = ds.Name };
            // Three-phase maps to 3, single-phase to 1, and any other value or a read that throws
            // to 0.
            try { facts.Phases = ds.ElectricalPhase == ElectricalPhase.ThreePhase ? 3 : ds.ElectricalPhase == ElectricalPhase.SinglePhase ? 1 : 0; }
            catch (Exception) { facts.Phases = 0; }
            // A failed read gives 0 wires rather than stopping the check.
            try { facts.Wires = ds.NumWires; } catch (Exception) { facts.Wires = 0; }
            try
            {
                VoltageType ltg = ds.VoltageLineToGround;
                // A null VoltageType leaves the line-to-ground range unset.
                if (ltg != null) { facts.LineToGroundMinV = Volts(ltg.MinValue); facts.LineToGroundMaxV = Volts(ltg.MaxValue); }
            }
            catch (Exception) { }
            try
            {
                VoltageType ll = ds.VoltageLineToLine;
                // Same handling for the line-to-line range.
                if (ll != null) { facts.LineToLineMinV = Volts(ll.MinValue); facts.LineToLineMaxV = Volts(ll.MaxValue); }
            }
            catch (Exception) { }
            // The result may hold only some of its fields when reads failed.
            return facts;
        }

        /// <summary>Voltage and poles from the member's first power connector: the connector's
        /// MEPFamilyConnectorInfo parameter values RBS_ELEC_VOLTAGE and RBS_ELEC_NUMBER_OF_POLES.</summary>
        private static MemberElectricalFacts MemberFactsOf(Element member)
        {
            // The label is "Family: Type" for family instances, and the element name otherwise.
            var facts = new MemberElectricalFacts { ElementId = member.Id.GetValue().ToString(), Label = DescribeFamilyType(member) };
            // A member that is not a FamilyInstance, or has no MEPModel, returns facts with no
            // voltage or poles.
            ConnectorManager manager = (member as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager == null) return facts;

            // Connectors are read in ConnectorSet order; the first readable power connector
            // decides.
            foreach (Connector c in manager.Connectors)
            {
                try
                {
                    // Only electrical connectors of a power classification count.
                    if (c.Domain != Domain.DomainElectrical || !IsPowerType(c.ElectricalSystemType)) continue;
                    // Without MEPFamilyConnectorInfo the connector parameters cannot be read, so
                    // the next connector is tried.
                    if (!(c.GetMEPConnectorInfo() is MEPFamilyConnectorInfo info)) continue;
                    // The stored voltage is converted from internal units to volts before
                    // comparison.
                    if (info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_VOLTAGE)) is DoubleParameterValue v)
                        facts.VoltageV = UnitUtils.ConvertFromInternalUnits(v.Value, UnitTypeId.Volts);
                    // The pole count is an integer connector parameter and is used as is.
                    if (info.GetConnectorParameterValue(new ElementId(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES)) is IntegerParameterValue poles)
                        facts.Poles = poles.Value;
                    // Returns after the first power connector even when one of the two values was
                    // missing.
                    return facts;
                }
                catch (Exception)
                {
                    // One unreadable connector does not hide the next.
                }
            }
            // Reached when no power connector could be read; both values stay unset.
            return facts;
        }

        private static string DescribeFamilyType(Element e)
        {
            // A family instance with a type is described as "Family: Type", so two instances of
            // one type read alike.
            if (e is FamilyInstance fi && fi.Symbol != null) return fi.Symbol.FamilyName + ": " + fi.Symbol.Name;
            return e.Name;
        }

        /// <summary>
        /// Write ElectricalSystem.Rating from amperes, read it back and check it; a failed write or
        /// read is recorded as a mismatch.
        /// </summary>
        private void ApplyCircuitRating(ElectricalSystem circuit, double? ratingA, FidelityLedger ledger)
        {
            // No rating requested means no write and no ledger row.
            if (!ratingA.HasValue) return;

            string idStr = StrictParameterWrite.IdOf(circuit);
            string writeError = null;
            // Amperes are converted to internal units before writing, so a request of 20 is
            // written as 20 A.
            try { circuit.Rating = UnitUtils.ConvertToInternalUnits(ratingA.Value, UnitTypeId.Amperes); }
            catch (Exception ex) { writeError = ex.GetType().Name + ": " + ex.Message; }

            // Regenerate so the read-back sees the model after the write.
            _doc.Regenerate();
            double? readInternal = null;
            // The ?? keeps a write error, if any, ahead of a later read error.
            try { readInternal = circuit.Rating; } catch (Exception ex) { writeError = writeError ?? "reading Rating threw " + ex.GetType().Name + ": " + ex.Message; }

            // A failed write or an unreadable rating both record a failed row and a
            // READBACK_MISMATCH with the cause.
            if (writeError != null || !readInternal.HasValue)
            {
                ledger.AddRow(idStr, "RBS_ELEC_CIRCUIT_RATING_PARAM", ratingA.Value, null, "A", null, false);
                ledger.Raise("READBACK_MISMATCH", "circuit_rating_a " + WriteFidelity.Invariant(ratingA.Value) + " A was not written or cannot be read back (" + (writeError ?? "no value") + ").", idStr, "circuit_rating_a", "RBS_ELEC_CIRCUIT_RATING_PARAM", ratingA.Value, null, "A", null, null);
                return;
            }

            // Converted back to amperes, so a write of 20 that Revit keeps reads back as 20 and
            // CheckNumber compares like with like.
            double readAmps = UnitUtils.ConvertFromInternalUnits(readInternal.Value, UnitTypeId.Amperes);
            // The internal reading is passed too, so a mismatch can show both the amperes and the
            // raw stored value.
            ledger.CheckNumber(idStr, "RBS_ELEC_CIRCUIT_RATING_PARAM", ratingA.Value, readAmps, readInternal, "A", FidelityQuantity.Other, null, "circuit_rating_a");
        }

        /// <summary>
        /// Revit's own values for the committed circuit: CircuitNumber, PanelName, BaseEquipment id,
        /// LoadName, Rating, Poles, Voltage, ApparentLoad. Each read is bounded; a failed read comes
        /// back null and is named in warnings.
        /// </summary>
        private static Dictionary<string, object> ReadCircuitAfterCommit(ElectricalSystem circuit, List<string> warnings)
        {
            // Each read is wrapped on its own, so one failing property yields null and a warning
            // while the others still come back.
            object Try(string name, Func<object> read)
            {
                try
                {
                    return read();
                }
                catch (Exception ex)
                {
                    // The warning names the property and the exception type, so a null in the
                    // reply can be told apart from a real null value.
                    warnings.Add($"circuit.{name}: null - {ex.GetType().Name}: {ex.Message}");
                    return null;
                }
            }
            // Electrical values are converted from internal units to amperes, volts and
            // volt-amperes before they are reported.
            return new Dictionary<string, object>
            {
                ["circuitNumber"]    = Try("circuitNumber",    () => circuit.CircuitNumber),
                ["panelName"]        = Try("panelName",        () => circuit.PanelName),
                ["panelId"]          = Try("panelId",          () => circuit.BaseEquipment?.Id.GetValue().ToString()),
                ["loadName"]         = Try("loadName",         () => circuit.LoadName),
                ["ratingA"]          = Try("ratingA",          () => UnitUtils.ConvertFromInternalUnits(circuit.Rating, UnitTypeId.Amperes)),
                ["poles"]            = Try("poles",            () => circuit.PolesNumber),
                ["voltageV"]         = Try("voltageV",         () => UnitUtils.ConvertFromInternalUnits(circuit.Voltage, UnitTypeId.Volts)),
                ["apparentLoadVA"]   = Try("apparentLoadVA",   () => UnitUtils.ConvertFromInternalUnits(circuit.ApparentLoad, UnitTypeId.VoltAmperes)),
                ["revitComputed"]    = new[] { "circuitNumber", "poles", "voltageV", "apparentLoadVA" }
            };
        }

        /// <summary>
        /// The load name goes through SYSTEM_NAME_PARAM with a read-back, and a mismatch is raised
        /// as SYSTEM_NAME_MISMATCH.
        /// </summary>
        private void ApplyCircuitLoadName(ElectricalSystem circuit, string name, Call call)
        {
            // A blank name skips the write, but the circuit number below is still read.
            if (!string.IsNullOrWhiteSpace(name))
            {
                StrictParameterWrite.WriteBuiltInText(_doc, call.Ledger, circuit,
                    BuiltInParameter.SYSTEM_NAME_PARAM, "name", name,
                    "SYSTEM_NAME_MISMATCH", out string readBack);
                // Reports what Revit kept, which may differ from the request when the ledger shows
                // a mismatch.
                if (readBack != null) call.Extras["loadName"] = readBack;
            }

            // Reported unrequested; read back, not requested.
            try { string number = circuit.CircuitNumber; if (number != null) call.Extras["circuitNumber"] = number; }
            catch (Exception) { /* N/A: not assigned to a panel or switchboard */ }
        }

        /// <summary>
        /// SelectPanel, then BaseEquipment reads back as the panel or it does not. A thrown exception
        /// and a wrong read-back are both recorded as PANEL_NOT_SELECTED.
        /// </summary>
        private void SelectPanelChecked(ElectricalSystem circuit, FamilyInstance panel, FidelityLedger ledger)
        {
            // Used as the ledger row's element id.
            string idStr = StrictParameterWrite.IdOf(circuit);
            // Compared as a string with the read-back id, so the same value in either form counts
            // as a match.
            string wanted = panel.Id.GetValue().ToString();
            string setterError = null;
            // An exception is kept so the read-back still runs and the ledger entry can quote it.
            try { circuit.SelectPanel(panel); }
            catch (Exception ex) { setterError = ex.Message; }

            // Regenerate before reading BaseEquipment so the panel assignment is visible.
            _doc.Regenerate();
            string readBack = null;
            // A read that throws counts as no panel.
            try { readBack = circuit.BaseEquipment?.Id.GetValue().ToString(); } catch (Exception) { readBack = null; }

            // A match needs both no exception and the panel id read back, so a panel that was
            // assigned despite an exception still counts as a failure.
            bool match = setterError == null && readBack == wanted;
            // A row is added every time, matching or not.
            ledger.AddRow(idStr, "panel", wanted, readBack, null, null, match);
            // A failure is recorded in the ledger but not thrown, so the circuit and the other
            // writes still go to the commit decision.
            if (!match)
                ledger.Raise("PANEL_NOT_SELECTED", $"Circuit created but panel '{wanted}' was not selected" +
                    (setterError != null ? $" (SelectPanel threw: {setterError})" : $" (the circuit's base panel reads back as '{readBack ?? "none"}')") +
                    $". The circuit would be on no panel, carrying its load nowhere.", idStr, "panelId", "panel", wanted, readBack, null, null, null);
        }

        // --- Domain normalization ---

        /// <summary>
        /// Normalize the domain value ('mechanical', 'piping' or 'electrical'): lowercase-trim and
        /// throw ArgumentException for anything else.
        /// </summary>
        private static string NormalizeDomain(string domain)
        {
            // " Mechanical " becomes "mechanical"; null stays null and is refused below.
            string normalized = domain?.Trim().ToLowerInvariant();
            if (normalized != "mechanical" && normalized != "piping" && normalized != "electrical")
                throw new ArgumentException(
                    $"create_mep_system requires domain to be 'mechanical', 'piping' or 'electrical' (got '{domain}').");
            // Callers compare against these exact lowercase strings.
            return normalized;
        }

        // --- System-type mapping ---

        /// <summary>The three mechanical system_type wire values, mapped to the DuctSystemType enum
        /// consumed by doc.Create.NewMechanicalSystem - not to MechanicalSystemType elements.</summary>
        private static readonly Dictionary<string, DuctSystemType> MechanicalSystemTypeMap =
            new Dictionary<string, DuctSystemType>(StringComparer.OrdinalIgnoreCase)
            {
                { "supply_air", DuctSystemType.SupplyAir },
                { "return_air", DuctSystemType.ReturnAir },
                { "exhaust_air", DuctSystemType.ExhaustAir },
            };

        /// <summary>
        /// Map the system_type wire value to DuctSystemType for supply_air/return_air/exhaust_air;
        /// anything else throws ArgumentException.
        /// </summary>
        private static DuctSystemType MapMechanicalSystemType(string systemType)
        {
            // Trim plus the case-insensitive map comparer accept " Supply_Air ".
            string candidate = systemType?.Trim();
            if (candidate != null && MechanicalSystemTypeMap.TryGetValue(candidate, out DuctSystemType wanted))
                return wanted;

            // Anything outside the three keys, including null, refuses with the value received.
            throw new ArgumentException(
                $"create_mep_system requires system_type to be one of supply_air|return_air|exhaust_air " +
                $"for domain 'mechanical' (got '{systemType}'). These map to the Autodesk.Revit.DB.Mechanical.DuctSystemType " +
                $"enum consumed by doc.Create.NewMechanicalSystem, NOT to any MechanicalSystemType element in the project " +
                $"(create_duct's systemTypeId/systemTypeName is the tool for that - see this method's remarks for the " +
                $"full claim-1-vs-claim-6 distinction).");
        }

        /// <summary>
        /// The flow direction a base connector should have for a mechanical system type: Out for
        /// supply_air, In for return_air; none otherwise and for other domains.
        /// </summary>
        private static FlowDirectionType? GetPreferredBaseDirection(string domain, string systemTypeWireValue)
        {
            // Only mechanical calls have a preferred direction.
            if (domain != "mechanical") return null;

            string normalized = systemTypeWireValue?.Trim().ToLowerInvariant();
            // Supply leaves the equipment, so an Out connector is preferred.
            if (normalized == "supply_air") return FlowDirectionType.Out;
            // Return enters the equipment, so an In connector is preferred.
            if (normalized == "return_air") return FlowDirectionType.In;
            // exhaust_air and unknown values get no preference, so every free matching connector
            // stays a candidate.
            return null;
        }


        /// <summary>The piping system_type wire values, mapped to PipeSystemType; an unsupported
        /// name throws ArgumentException rather than guess.</summary>
        private static readonly Dictionary<string, PipeSystemType> PipingSystemTypeMap =
            new Dictionary<string, PipeSystemType>(StringComparer.OrdinalIgnoreCase)
            {
                { "hydronic_supply", PipeSystemType.SupplyHydronic },
                { "hydronic_return", PipeSystemType.ReturnHydronic },
                { "sanitary", PipeSystemType.Sanitary },
            };

        /// <summary>
        /// Same trim and case-insensitive lookup as the mechanical map.
        /// </summary>
        private static PipeSystemType MapPipingSystemType(string systemType)
        {
            string candidate = systemType?.Trim();
            if (candidate != null && PipingSystemTypeMap.TryGetValue(candidate, out PipeSystemType wanted))
                return wanted;

            // Anything outside the three keys refuses rather than falling back to some other
            // piping type.
            throw new ArgumentException(
                $"create_mep_system requires system_type to be one of hydronic_supply|hydronic_return|sanitary " +
                $"for domain 'piping' (got '{systemType}'). Other real Revit piping system types " +
                $"(domestic hot/cold water, vent, fire protection, etc.) are not supported in this slice - " +
                $"see docs/03 §1's create_mep_system entry.");
        }

        // --- Element resolution ---

        /// <summary>Parse an element-id string with int.TryParse and resolve it; an unparsable or
        /// unknown id throws ArgumentException listing candidate MEP elements.</summary>
        private Element ResolveElement(string idStr, string label)
        {
            // A blank id refuses with the field label, such as "panel_id", so the caller sees
            // which input was empty.
            if (string.IsNullOrWhiteSpace(idStr))
                throw new ArgumentException($"create_mep_system requires a non-empty {label}.");

            // Parsed with int.TryParse after trimming, so "12.0", "abc" and values beyond the int
            // range are refused here.
            if (!int.TryParse(idStr.Trim(), out int intId))
                throw new ArgumentException(
                    $"{label} '{idStr}' is not a valid integer element id. {CandidateMepElementIds()}");

            // The parsed int is wrapped in an ElementId and looked up in the active or overriding
            // document.
            ElementId id = new ElementId(intId);
            Element e = _doc.GetElement(id);
            // An unknown id refuses and lists up to MaxCandidates MEP element ids in the message.
            if (e == null)
                throw new ArgumentException($"No element found with id '{idStr}' ({label}). {CandidateMepElementIds()}");
            return e;
        }

        /// <summary>First MaxCandidates MEP elements in the document (MEPCurve, or FamilyInstance
        /// with a non-null MEPModel) for the error messages.</summary>
        private string CandidateMepElementIds()
        {
            // The collector scans every non-type element, and Take stops after MaxCandidates
            // matches.
            var candidates = new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType()
                .Where(e => e is MEPCurve || (e is FamilyInstance fi && fi.MEPModel != null))
                .Select(e => e.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();

            // An empty model gets its own message rather than an empty list.
            return candidates.Count > 0
                ? $"Elements with MEP connectors in the document (first {candidates.Count}): {string.Join(", ", candidates)}"
                : "No elements with MEP connectors (MEPCurve, or FamilyInstance with a non-null MEPModel) exist in the document.";
        }

        /// <summary>Resolve a MEPCurve's ConnectorManager or a FamilyInstance's
        /// MEPModel.ConnectorManager. Throws if the element exposes no MEP connectors at all.</summary>
        private ConnectorManager ResolveConnectorManager(Element element, string elementId)
        {
            // A MEPCurve's own manager is tried first, then a family instance's MEPModel manager.
            ConnectorManager manager = (element as MEPCurve)?.ConnectorManager
                ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;

            // Neither source means the element has no MEP connectors at all, and the call refuses.
            if (manager == null)
                throw new ArgumentException(
                    $"Element '{elementId}' exposes no MEP connectors - tried " +
                    $"(element as MEPCurve)?.ConnectorManager and " +
                    $"(element as FamilyInstance)?.MEPModel?.ConnectorManager, both null " +
                    $"(M2.1 REPORT claim 10's connector-source premise, ~90%). create_mep_system " +
                    $"requires elements with Revit MEP connectors (ducts, pipes, cable trays, or " +
                    $"MEP equipment/terminal FamilyInstances).");

            return manager;
        }

        /// <summary>Collect every unconnected Connector of an element whose Domain is
        /// requiredConnectorDomain; allConnectors returns every connector in the stable id order.
        /// Ducts and pipes are refused.</summary>
        private System.Collections.Generic.List<Connector> HarvestFreeMatchingConnectors(Element element, string elementId, Domain requiredConnectorDomain, out System.Collections.Generic.List<Connector> allConnectors)
        {
            // Ducts and pipes are refused before their connectors are read.
            if (element is MEPCurve)
                throw new InvalidOperationException(
                    $"Element '{elementId}' is a duct/pipe (MEPCurve) - create_mep_system's connectors set " +
                    $"only accepts mechanical equipment or air terminal owners (confirmed against Revit API " +
                    $"documentation, docs/07 D17). Ducts/pipes join a system via their own systemTypeId at " +
                    $"creation (create_duct's/create_pipe's systemTypeId/systemTypeName) or through physical " +
                    $"connectivity - pass air terminals and/or equipment element ids here instead.");

            // Throws when the element exposes no connector manager.
            ConnectorManager manager = ResolveConnectorManager(element, elementId);

            // Read Revit's real ConnectorSet order first, then assign the stable connector index explicitly.
            allConnectors = ConnectorOrdering.ById(manager.Connectors?.Cast<Connector>(), c => c.Id);
            // A connector counts only when it is unconnected and in the required domain.
            var freeMatching = allConnectors
                .Where(c => !c.IsConnected && c.Domain == requiredConnectorDomain)
                .ToList();

            // Zero matches throws and lists up to MaxCandidates connectors with their index, id,
            // domain and connection state.
            if (freeMatching.Count == 0)
            {
                // idx here is the position in allConnectors, the same stable index used elsewhere.
                var observed = allConnectors
                    .Take(MaxCandidates)
                    .Select((c, idx) => new { connectorIndex = idx, connectorId = c.Id, domain = c.Domain.ToString(), isConnected = c.IsConnected })
                    .ToList<object>();
                throw new InvalidOperationException(
                    $"Element '{elementId}' contributed zero free (unconnected) connectors matching domain " +
                    $"'{requiredConnectorDomain}' (M2.1 REPORT claim 10, ~90%: mechanical=DomainHvac, " +
                    $"piping=DomainPiping). Its connectors (bounded to {MaxCandidates}): {JsonConvert.SerializeObject(observed)}");
            }

            // Returned in the id order of allConnectors.
            return freeMatching;
        }

        // --- Network systems ----------------------------------------------------------------------

        /// <summary>
        /// Every mechanical system the given ids name or hold: a system id itself, a duct's system,
        /// or the systems of a family instance's HVAC connectors of the given classification.
        /// </summary>
        private List<MechanicalSystem> SystemsOf(IEnumerable<string> ids, string irClassification)
        {
            // found keeps the order of first discovery; seen drops a system reached twice.
            var found = new List<MechanicalSystem>();
            var seen = new HashSet<long>();
            // Non-mechanical systems, invalid systems, nulls and repeats are all ignored.
            void include(MEPSystem s)
            {
                if (s is MechanicalSystem m && m.IsValidObject && seen.Add(m.Id.GetValue()))
                    found.Add(m);
            }

            // A null id list gives an empty result.
            foreach (string id in ids ?? new List<string>())
            {
                // Unparsable ids are skipped silently, unlike ResolveElement; long.TryParse
                // accepts ids beyond the int range.
                if (!long.TryParse((id ?? "").Trim(), out long raw)) continue;
                // An unknown id yields null, which none of the checks below matches.
                Element e = _doc.GetElement(ElementIdCompat.New(raw));
                try
                {
                    // A system id counts as itself.
                    if (e is MEPSystem sys) { include(sys); continue; }
                    // A duct contributes its own system.
                    if (e is MEPCurve duct) { include(duct.MEPSystem); continue; }
                    // A family instance contributes the system of each HVAC connector of the
                    // requested classification; a null classification takes them all.
                    if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null)
                        foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
                            if (c.Domain == Domain.DomainHvac && (irClassification == null || string.Equals(ClassificationOf(c), irClassification, StringComparison.Ordinal)))
                                include(c.MEPSystem);   // null does not add
                }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is InvalidOperationException)
                {
                    // One unreadable member does not hide the systems read before it.
                }
            }
            // Reads that threw have only lost their own element's systems.
            return found;
        }

        /// <summary>
        /// A Connector's classification is its DuctSystemType. Null when unreadable.
        /// </summary>
        private static string ClassificationOf(Connector c)
        {
            // Null when Revit throws on reading the type, so callers see an unreadable
            // classification as null.
            try { return c.DuctSystemType.ToString(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
        }

        private static string ClassificationOf(MechanicalSystem s)
        {
            // Same rule for the system's own type.
            try { return s.SystemType.ToString(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
        }

        /// <summary>
        /// Without a set of pre-existing ids, every system counts as made during this run.
        /// </summary>
        private bool ExistedBeforeRun(MEPSystem s) =>
            ExistingBeforeRun != null && ExistingBeforeRun.Contains(s.Id.GetValue());

        /// <summary>
        /// Bundles the two facts the connector rules use to tell this run's systems from others.
        /// </summary>
        private SystemConnectorRules.ForeignFacts SystemFactsOf(MechanicalSystem s) =>
            new SystemConnectorRules.ForeignFacts(ExistedBeforeRun(s), ClassificationOf(s));

        /// <summary>
        /// A system is this run's own when the rules do not call it foreign.
        /// </summary>
        private bool IsOwn(MechanicalSystem s, string irClassification) =>
            !SystemConnectorRules.IsForeignSystem(SystemFactsOf(s).ExistedBeforeRun, SystemFactsOf(s).SystemClassification, irClassification);

        /// <summary>
        /// The largest system of this run and of the IR's classification among the given systems.
        /// </summary>
        private MechanicalSystem OwnTargetOf(List<MechanicalSystem> systems, string irClassification)
        {
            // Null when no system qualifies; callers treat that as no target.
            MechanicalSystem target = null;
            int bestSize = -1;
            foreach (MechanicalSystem s in systems ?? new List<MechanicalSystem>())
            {
                // Nulls, deleted systems and systems that are not this run's own are skipped.
                if (s == null || !s.IsValidObject || !IsOwn(s, irClassification)) continue;
                int size = SizeOf(s);
                // The strict > keeps the earlier of two equal sizes; systems of size 3 and 5 pick
                // the one of size 5.
                if (size > bestSize) { target = s; bestSize = size; }
            }
            return target;
        }

        /// <summary>
        /// A system's size: its elements plus its base equipment, each read guarded.
        /// </summary>
        private static int SizeOf(MechanicalSystem s)
        {
            // Starts at 0 so an unreadable element list counts as empty.
            int n = 0;
            try { n = s.Elements?.Size ?? 0; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            // Base equipment adds one, so four elements plus a base count as 5.
            try { if (s.BaseEquipment != null) n += 1; }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            return n;
        }

        /// <summary>
        /// The HVAC connectors of the system's members and base equipment that belong to this
        /// system. `members` is the count of elements read.
        /// </summary>
        private static ConnectorSet MemberConnectors(MechanicalSystem s, out int members)
        {
            // Collected into a fresh set that is handed to the target's Add.
            var out_ = new ConnectorSet();
            var holders = new List<Element>();
            // Members and base equipment are all holders whose connectors are checked.
            foreach (Element m in s.Elements) holders.Add(m);
            if (s.BaseEquipment != null) holders.Add(s.BaseEquipment);
            // Reported as the member count that the merge rules use.
            members = holders.Count;

            foreach (Element holder in holders)
            {
                // Holders that are not family instances with a connector manager are skipped.
                ConnectorManager cm = (holder as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    // Only HVAC connectors can belong to a mechanical system.
                    if (c.Domain != Domain.DomainHvac) continue;
                    MEPSystem host = c.MEPSystem;
                    if (host == null || host.Id != s.Id) continue;   // not a member of THIS system
                    out_.Insert(c);
                }
            }
            // Connectors of other systems on the same equipment are left out.
            return out_;
        }

        /// <summary>
        /// One IR system, one Revit system. Every other mechanical system this call reached gives its
        /// members (or its free duct ends) to the target and is deleted, each in its own
        /// sub-transaction; one that cannot be merged is named and left as it is.
        /// </summary>
        private object MergeSystems(MechanicalSystem target, List<MechanicalSystem> others, string irClassification, List<string> warnings)
        {
            // merged lists every system that committed; deleted and pieceDeleted are subsets
            // naming the delete_empty and move_duct_piece actions.
            var merged = new List<string>();
            var failed = new List<object>();
            var deleted = new List<string>();
            var pieceDeleted = new List<string>();
            foreach (MechanicalSystem other in others)
            {
                // The target never merges into itself, and a system deleted by an earlier step is
                // skipped.
                if (!other.IsValidObject || other.Id == target.Id) continue;
                string idStr = other.Id.GetValue().ToString();

                // A sub-transaction per system means a rollback undoes only that system's delete
                // and move.
                using (SubTransaction sub = new SubTransaction(_doc))
                {
                    sub.Start();
                    try
                    {
                        // Members, ducts and free ends are read while the system still exists,
                        // because it is deleted below.
                        ConnectorSet members = MemberConnectors(other, out int memberCount);
                        List<Duct> ownDucts = DuctsOf(other);                    // before any delete below
                        ConnectorSet pieceEnds = FreeDuctEnds(ownDucts);
                        // Foreignness depends on ExistingBeforeRun and the system's
                        // classification.
                        SystemConnectorRules.ForeignFacts facts = SystemFactsOf(other);

                        // The rules pick the action from the counts and facts; the branches below
                        // handle skip_foreign and keep, and every other action deletes the system.
                        string action = SystemConnectorRules.MergeActionOf(
                            idStr,
                            target.Id.GetValue().ToString(),
                            members.Size,
                            ownDucts.Count,
                            pieceEnds.Size,
                            facts,
                            irClassification);
                        // A foreign system is left untouched and reported with the reason.
                        if (action == "skip_foreign")
                        {
                            sub.RollBack();
                            // The reason names either that it predates the run or the mismatching
                            // classification.
                            failed.Add(new { elementId = idStr, reason = (facts.ExistedBeforeRun ? "it was in the model before this run" : "its classification " + (facts.SystemClassification ?? "(unread)") + " is not the IR system's " + (irClassification ?? "(unknown)")) + ": not this IR system's to merge, left as it is", factId = "foreign_system" });
                            continue;
                        }
                        // A duct piece with no members and no free end is kept as its own system.
                        if (action == "keep")
                        {
                            sub.RollBack();
                            failed.Add(new { elementId = idStr, reason = $"a piece of {ownDucts.Count} duct(s) that holds no terminal or equipment connector ({memberCount} member(s)) and has no free duct end to offer: it stays a system of its own", factId = "duct_piece_closed" });
                            continue;
                        }

                        // The other system is deleted before its connectors or duct ends are added
                        // to the target.
                        _doc.Delete(other.Id);
                        // move_members hands over the terminal and equipment connectors collected
                        // earlier.
                        if (action == "move_members")
                            target.Add(members);
                        else if (action == "move_duct_piece")
                            target.Add(pieceEnds);
                        // Regenerate so duct membership can be read back below.
                        _doc.Regenerate();

                        // A moved duct piece must read back in the target system.
                        if (action == "move_duct_piece")
                        {
                            // Lists each duct of the piece that was deleted or that does not now
                            // sit in the target system.
                            List<string> stillTarget = ownDucts
                                .Where(d => !d.IsValidObject || d.MEPSystem == null || d.MEPSystem.Id != target.Id)
                                .Select(d => d.IsValidObject ? d.Id.GetValue().ToString() : "(deleted)")
                                .ToList();
                            if (stillTarget.Count > 0)
                            {
                                // Rolling back restores the deleted system and its ducts'
                                // membership.
                                sub.RollBack();
                                failed.Add(new { elementId = idStr, reason = $"Revit took the piece's {pieceEnds.Size} free duct end(s) but {stillTarget.Count} of its {ownDucts.Count} duct(s) are not in the target system after it ({string.Join(", ", stillTarget.Take(5))}): it stays a system of its own", factId = "duct_piece" });
                                continue;
                            }
                        }
                        // Only a committed sub-transaction counts as merged.
                        if (sub.Commit() == TransactionStatus.Committed)
                        {
                            merged.Add(idStr);
                            // delete_empty is also listed as deleted, and move_duct_piece as
                            // pieceDeleted.
                            if (action == "delete_empty") deleted.Add(idStr);
                            if (action == "move_duct_piece") pieceDeleted.Add(idStr);
                        }
                        else
                            failed.Add(new { elementId = idStr, reason = "the sub-transaction did not commit" });
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is InvalidOperationException || ex is ArgumentException)
                    {
                        // Expected Revit and argument errors roll back this one system and the
                        // loop moves on; any other exception reaches the caller's transaction
                        // handler.
                        if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                        failed.Add(new { elementId = idStr, reason = $"{ex.GetType().Name}: {ex.Message}" });
                    }
                }
            }

            // The warning counts failures against every system attempted, skipped ones included.
            if (failed.Count > 0)
                warnings.Add($"R53: {failed.Count} of {merged.Count + failed.Count} network system(s) could not be merged into system " +
                    $"{target.Id.GetValue()}; they stay separate Revit systems (the label carries the IR system name). See mergedSystems.failed.");

            // The target's id is reported along with each outcome list for the reply.
            return new { targetSystemId = target.Id.GetValue().ToString(), merged, pieceDeleted, deleted, failed };
        }

        /// <summary>
        /// The ducts of a system's DuctNetwork; an unreadable network gives none.
        /// </summary>
        private static List<Duct> DuctsOf(MechanicalSystem s)
        {
            // An unreadable network gives an empty list rather than an exception.
            var found = new List<Duct>();
            try
            {
                // Only Duct entries of the network are kept; fittings and other items are ignored.
                var network = s.DuctNetwork;
                if (network != null)
                    foreach (object o in network)
                        if (o is Duct d) found.Add(d);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            catch (InvalidOperationException) { }
            return found;
        }

        /// <summary>
        /// Every unconnected end connector of the given ducts.
        /// </summary>
        private static ConnectorSet FreeDuctEnds(List<Duct> ducts)
        {
            // Collected into one set so they can be added to a target in a single Add.
            var set = new ConnectorSet();
            foreach (Duct d in ducts)
            {
                ConnectorSet cs = d.ConnectorManager?.Connectors;
                if (cs == null) continue;
                foreach (Connector c in cs)
                {
                    try
                    {
                        // Only unconnected end connectors count; curve connectors and connected
                        // ends are left out.
                        if (c.ConnectorType == ConnectorType.End && !c.IsConnected)
                            set.Insert(c);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                }
            }
            // A connector that throws when read is skipped.
            return set;
        }

        /// <summary>
        /// Merge the named mechanical systems into one in the given document, apply the preferred
        /// name, and return what happened and which systems hold the network afterwards.
        /// </summary>
        internal object Consolidate(Document doc, string targetSystemId, IReadOnlyCollection<string> networkIds, string irClassification, string preferredName, List<string> warnings, out List<string> systemsAfter)
        {
            // The override stays set after return, so later calls on this instance also use this
            // document.
            _docOverride = doc;

            // The target id is looked up along with the network ids, so its own system is part of
            // the set.
            var all = new List<string>(networkIds ?? new string[0]);
            if (!string.IsNullOrWhiteSpace(targetSystemId)) all.Add(targetSystemId);
            // The systems are found in the order of first discovery, with duplicates removed.
            List<MechanicalSystem> systems = SystemsOf(all, irClassification);
            // An unparsable id or a non-mechanical element gives a null target.
            MechanicalSystem target = long.TryParse((targetSystemId ?? "").Trim(), out long tid) ? doc.GetElement(ElementIdCompat.New(tid)) as MechanicalSystem : null;
            bool hasTarget = target != null && target.IsValidObject;
            // StepTargetOr takes the offered target when the rules accept it, and otherwise this
            // run's largest own system.
            target = SystemConnectorRules.StepTargetOr(hasTarget ? target : null, hasTarget ? (SystemConnectorRules.ForeignFacts?)SystemFactsOf(target) : null, irClassification, OwnTargetOf(systems, irClassification), out bool offeredTargetWasForeign);
            // The caller is told when the offered target was set aside.
            if (offeredTargetWasForeign)
                warnings.Add($"R90: system {targetSystemId} the create_mep_system step names was in the model before this run or is not {irClassification ?? "(unknown)"}; the merge does not use it as the target.");
            // No usable target means nothing merges and nothing is renamed.
            if (target == null)
            {
                systemsAfter = new List<string>();
                return new { requestedTargetSystemId = targetSystemId, mergedSystemCount = 0, mergedSystems = (object)null, systemName = (string)null, systemsAfter };
            }
            // MergeSystems skips the target itself, so passing the full list is fine.
            object merged = MergeSystems(target, systems, irClassification, warnings);

            // Set only for the naming step, so FreeName can tell systems of this network from
            // others.
            _sameIrSystem = SameIrSystemIds(systems);
            // A blank preferred name leaves Revit's name and reports it.
            string resolvedName = string.IsNullOrWhiteSpace(preferredName)
                ? target.Name
                : ApplyPreferredName(target, preferredName, warnings);
            // Cleared so a later FreeName call from Execute sees no network set.
            _sameIrSystem = null;

            // Read again after the merge, so the reply shows the systems that still hold the
            // network.
            systemsAfter = SystemsOf(all, irClassification).Select(x => x.Id.GetValue().ToString()).ToList();
            // mergedSystemCount counts every system found, the target included, not only the ones
            // that merged.
            return new { requestedTargetSystemId = target.Id.GetValue().ToString(), mergedSystemCount = systems.Count, mergedSystems = merged, systemName = resolvedName, systemsAfter };
        }

        /// <summary>The ids of the systems that hold the named network now.</summary>
        internal List<string> SystemsNow(Document doc, string targetSystemId, IReadOnlyCollection<string> networkIds, string irClassification)
        {
            // Sets the document for this and every later call on the instance.
            _docOverride = doc;

            var all = new List<string>(networkIds ?? new string[0]);
            if (!string.IsNullOrWhiteSpace(targetSystemId)) all.Add(targetSystemId);
            // A read-only lookup: nothing is merged or renamed.
            return SystemsOf(all, irClassification).Select(x => x.Id.GetValue().ToString()).ToList();
        }

        /// <summary>
        /// Give the target the preferred name. When another system holds it, that system is renamed
        /// first if FreeName allows it; otherwise the target keeps Revit's name.
        /// </summary>
        private string ApplyPreferredName(MechanicalSystem target, string preferred, List<string> warnings)
        {
            // Returned unchanged on every path that does not rename.
            string current = target.Name;
            // A blank preferred name never renames.
            if (string.IsNullOrWhiteSpace(preferred)) return current;
            // Trimmed before comparing and setting, so " SA-1 " asks for "SA-1".
            string wanted = preferred.Trim();
            // Ordinal match with the current name skips the model scan.
            if (string.Equals(current, wanted, StringComparison.Ordinal)) return current;

            // Every MEP system in the model is read once, both to find the holder and to feed
            // FreeName.
            List<MEPSystem> systems = new FilteredElementCollector(_doc).OfClass(typeof(MEPSystem)).Cast<MEPSystem>().ToList();
            // Exact ordinal match on a system other than the target.
            MEPSystem holder = systems.FirstOrDefault(s => s.Id != target.Id && string.Equals(s.Name, wanted, StringComparison.Ordinal));
            // The name is taken only when the holder can be renamed away; otherwise the target
            // keeps its name.
            if (holder != null && !FreeName(holder, wanted, systems, warnings))
            {
                warnings.Add($"R53: system name '{wanted}' is held by another system, so system {target.Id.GetValue()} keeps Revit's name '{current}' (the label carries the IR name).");
                return current;
            }

            // Revit and argument errors from the setter are caught and reported; the target keeps
            // its old name.
            try { target.Name = wanted; }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is ArgumentException)
            {
                warnings.Add($"R53: Revit refused the name '{wanted}' ({ex.Message}); the system keeps '{current}'.");
                return current;
            }
            // Regenerate before the read-back below.
            _doc.Regenerate();
            string readBack = target.Name;
            // A silent change by Revit is warned about and its kept name returned.
            if (!string.Equals(readBack, wanted, StringComparison.Ordinal))
                warnings.Add($"R53: the system name '{wanted}' was set and Revit kept '{readBack}'.");
            return readBack;
        }

        /// <summary>
        /// Rename the system that holds the wanted name, when the rules allow it; true when the name
        /// is free afterwards.
        /// </summary>
        private bool FreeName(MEPSystem holder, string wanted, List<MEPSystem> systems, List<string> warnings)
        {
            long holderId = holder.Id.GetValue();
            // With no set of pre-existing ids, no holder counts as made this run.
            bool madeThisRun = ExistingBeforeRun != null && !ExistingBeforeRun.Contains(holderId);
            // The label is read through the shared parameter GUID, and is null when the parameter
            // is absent.
            string label = holder.get_Parameter(SystemLabels.ParameterGuid)?.AsString();
            // True only during Consolidate's naming step, when the holder belongs to the same
            // merged network.
            bool sameIrSystem = _sameIrSystem != null && _sameIrSystem.Contains(holderId);
            // FreeingName returns null when the rules do not allow the rename, or a new name that
            // avoids the current names and ReservedNames.
            string newName = SystemConnectorRules.FreeingName(wanted, madeThisRun, holder.Name, label, systems.Select(s => s.Name), ReservedNames, sameIrSystem);
            if (newName == null) return false;

            // The old name is kept for the report.
            string before = holder.Name;
            // A refused rename leaves the wanted name taken.
            try { holder.Name = newName; }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is ArgumentException)
            {
                warnings.Add($"R79: Revit refused to rename system {holderId} ('{before}') to '{newName}' ({ex.Message}).");
                return false;
            }
            // Regenerate so the read-back reflects the rename.
            _doc.Regenerate();
            // If Revit kept another name, the wanted name may still be held, so the answer is
            // false.
            if (!string.Equals(holder.Name, newName, StringComparison.Ordinal))
            {
                warnings.Add($"R79: system {holderId} was renamed '{newName}' and Revit kept '{holder.Name}'.");
                return false;
            }
            // Recorded for Execute's renamedHolders extra.
            _renamedHolders.Add(new { systemId = holderId.ToString(), from = before, to = newName, reason = "made by this run and not labelled '" + wanted + "'" });
            warnings.Add($"R79: system {holderId} (made by this run, labelled '{label}') held '{wanted}'; it is now '{newName}', so the IR system can take its name.");
            return true;
        }

        /// <summary>
        /// The ids of the systems that were in the model before this run.
        /// </summary>
        public HashSet<long> ExistingBeforeRun { get; set; }

        /// <summary>
        /// Names that a renamed system must not take.
        /// </summary>
        public IReadOnlyCollection<string> ReservedNames { get; set; }

        /// <summary>
        /// The ids of the valid systems among the given ones.
        /// </summary>
        private static HashSet<long> SameIrSystemIds(IEnumerable<MechanicalSystem> systems) =>
            new HashSet<long>((systems ?? Enumerable.Empty<MechanicalSystem>()).Where(x => x != null && x.IsValidObject).Select(x => x.Id.GetValue()));

        /// <summary>
        /// Ignores classification by passing null, and leaves the document override set afterwards.
        /// </summary>
        internal List<MechanicalSystem> AllSystemsOf(Document doc, IEnumerable<string> ids)
        {
            // Sets the document for this and every later call on the instance.
            _docOverride = doc;
            return SystemsOf(ids, null);
        }

        // --- Harvest ordering ---

        /// <summary>An element's connectors in the stable id order the connector rules' indices
        /// refer to. Ducts and pipes are refused.</summary>
        private List<Connector> OrderedConnectors(Element element, string elementId)
        {
            // Ducts and pipes are refused here, as in the piping harvest.
            if (element is MEPCurve)
                throw new InvalidOperationException(
                    $"Element '{elementId}' is a duct/pipe (MEPCurve) - create_mep_system's connectors set " +
                    $"only accepts mechanical equipment or air terminal owners (confirmed against Revit API " +
                    $"documentation, docs/07 D17). Ducts/pipes join a system via their own systemTypeId at " +
                    $"creation or through physical connectivity - pass air terminals and/or equipment element ids here instead.");

            ConnectorManager manager = ResolveConnectorManager(element, elementId);
            // Sorted by connector id, so index i means the same connector in FactsOf, the rules
            // and the report.
            return ConnectorOrdering.ById(manager.Connectors?.Cast<Connector>(), c => c.Id);
        }

        /// <summary>The connectors' facts in the order given: domain, and for HVAC connectors the
        /// classification and assigned flow direction, each read bounded.</summary>
        private static List<SystemConnectorFact> FactsOf(List<Connector> ordered)
        {
            // One fact per connector, in the order given.
            var facts = new List<SystemConnectorFact>();
            for (int index = 0; index < ordered.Count; index++)
            {
                Connector c = ordered[index];
                // Index is the position in the ordered list, which the rules return in their
                // plans.
                var fact = new SystemConnectorFact { Index = index, Domain = c.Domain.ToString() };
                if (c.Domain == Domain.DomainHvac)
                {
                    // Classification and direction are read only for HVAC connectors, and each
                    // read that throws leaves its field unset.
                    try { fact.Classification = c.DuctSystemType.ToString(); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                    try { fact.Direction = c.AssignedFlowDirection.ToString(); }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is Autodesk.Revit.Exceptions.InvalidOperationException) { }
                }
                // An unreadable connection state is left unset rather than guessed.
                try { fact.Connected = c.IsConnected; } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                facts.Add(fact);
            }
            return facts;
        }

        // --- Connector refusals ---

        private static void RaiseConnectorProblem(FidelityLedger ledger, string problem, string elementId, string reference) =>
            ledger.Raise("READBACK_MISMATCH", "R76: " + problem, elementId, reference, ConnectorClassificationField, (object)true, (object)false, null, null, null);

        /// <summary>Average of the harvested connector origins; the origin when there are none.</summary>
        private static XYZ ComputeCentroid(List<XYZ> points)
        {
            // An empty or null list gives XYZ.Zero, so base selection then favours the connector
            // nearest the project origin.
            if (points == null || points.Count == 0)
                return XYZ.Zero;
            double avgX = points.Average(p => p.X);
            double avgY = points.Average(p => p.Y);
            double avgZ = points.Average(p => p.Z);
            // Origins (0,0,0), (4,0,0) and (2,6,0) average to (2,2,0).
            return new XYZ(avgX, avgY, avgZ);
        }

        /// <summary>The warning for a system created without a base connector.</summary>
        private static string BuildNullBaseWarning(string domain)
        {
            // The factory name matches the one CreateSystem calls for the domain.
            string factoryCall = domain == "mechanical" ? "NewMechanicalSystem" : "NewPipingSystem";
            return $"base_equipment_id not provided; passing null as the base connector to doc.Create.{factoryCall} (M2.1 REPORT claim 6 confirms the call's existence at ~85%, but whether a null base connector is accepted at runtime is ~70% training-memory, unconfirmed - Ring-2 verify). If Revit rejects a null base connector, the error will instruct providing base_equipment_id (the system's equipment, e.g. the AHU).";
        }

        /// <summary>
        /// Creates the mechanical or piping system through doc.Create with the chosen base
        /// (possibly null) and the harvested connectors. A failure with no base is rethrown as
        /// InvalidOperationException that tells the caller to pass base_equipment_id, while a
        /// failure with a base rethrows Revit's own exception unchanged; a null result also throws,
        /// so the caller always receives a system.
        /// </summary>
        private Element CreateSystem(string domain, Connector baseConnector, ConnectorSet connectorSet, DuctSystemType ductSystemType, PipeSystemType pipeSystemType)
        {
            Element system;
            try
            {
                // The duct type is used for mechanical calls and the pipe type for piping calls;
                // the other argument is ignored.
                if (domain == "mechanical")
                    system = _doc.Create.NewMechanicalSystem(baseConnector, connectorSet, ductSystemType);
                else
                    system = _doc.Create.NewPipingSystem(baseConnector, connectorSet, pipeSystemType);
            }
            catch (Exception ex)
            {
                // Only wrap when baseConnector was null - otherwise propagate Revit's own exception.
                if (baseConnector == null)
                {
                    // The message names the factory that was actually called.
                    string factoryCall = domain == "mechanical" ? "NewMechanicalSystem" : "NewPipingSystem";
                    // The underlying Revit message is kept at the end of the wrapped message.
                    throw new InvalidOperationException(
                        $"doc.Create.{factoryCall} failed with no base_equipment_id provided (baseConnector " +
                        $"was passed as null - M2.1 REPORT claim 6 confirms the call itself exists at ~85%, " +
                        $"but whether it accepts a null base connector at runtime is ~70% training-memory, " +
                        $"unconfirmed). If this failure is caused by the null base connector, provide " +
                        $"base_equipment_id (the system's equipment, e.g. the AHU) and retry. Underlying " +
                        $"Revit error: {ex.Message}");
                }
                // A bare throw keeps the original exception and its stack.
                throw;
            }

            // A null result would break the later naming and writes, so it throws here instead.
            if (system == null)
            {
                string factoryCall = domain == "mechanical" ? "NewMechanicalSystem" : "NewPipingSystem";
                throw new InvalidOperationException($"doc.Create.{factoryCall} returned null.");
            }
            return system;
        }

        /// <summary>Wait for the external event to complete</summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false on timeout, in which case Result may not yet be set by this run.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Get the name of this external event handler
        /// </summary>
        public string GetName()
        {
            // The name under which the external event is registered.
            return "Create MEP System";
        }

        /// <summary>The state one call carries to its envelope.</summary>
        private sealed class Call
        {
            /// <summary>
            /// Null until a transaction opens; Settle passes it through a null-conditional.
            /// </summary>
            public FidelityFailureCollector Collector { get; set; }

            /// <summary>
            /// Set immediately after Start, so the label reports a started transaction even when a
            /// later step throws.
            /// </summary>
            public bool TxnStarted { get; set; }

            /// <summary>
            /// True only when CommitOrRollBack committed; Settle also needs a null error to report
            /// it.
            /// </summary>
            public bool Committed { get; set; }

            /// <summary>
            /// The created system's or circuit's id, reported only when committed.
            /// </summary>
            public string NewId { get; set; }

            /// <summary>
            /// One ledger per call, shared by every write, check and raise of the run.
            /// </summary>
            public FidelityLedger Ledger { get; } = new FidelityLedger(true);

            /// <summary>
            /// Reply fields gathered during the run and copied onto the envelope by Settle.
            /// </summary>
            public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();
        }
    }
}
