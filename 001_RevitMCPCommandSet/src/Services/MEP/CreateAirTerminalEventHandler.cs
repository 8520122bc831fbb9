/*
 * Places one duct-terminal family instance at a requested point on a level, reports the outcome as
 * a fidelity envelope in Result, and signals a wait handle when it finishes. The call order is
 * SetParameters, which stores TerminalData and clears the signal, then Execute on Revit's thread,
 * while another thread blocks in WaitForCompletion. Execute does every argument check and lookup
 * before writing anything. It then returns early for a dry run or a recorded refusal, or it opens
 * a TransactionGroup around one Transaction. Inside, it places, orients, writes parameters, reads
 * them back, joins the duct and writes flow. After commit it checks the flow and then keeps or
 * rolls back the whole group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>The <c>create_air_terminal</c> handler: places one air terminal, optionally joins it to a duct, and
    /// reports the outcome as a fidelity envelope.</summary>
    public class CreateAirTerminalEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Names both the TransactionGroup and its inner Transaction, and is passed to TxnLabel so
        /// the envelope can report which transaction ran.
        /// </summary>
        private const string TransactionName = "MCP:create_air_terminal";
        /// <summary>
        /// Caps every candidate list placed in an error message, so a large document still gives a
        /// message of bounded length.
        /// </summary>
        private const int MaxCandidates = 20;
        /// <summary>
        /// One millimetre in Revit's internal unit, feet. A terminal and duct connector pair
        /// farther apart than this is never joined.
        /// </summary>
        private static readonly double CoincidenceToleranceFeet = ParameterUnitHelper.MillimetersToFeet(1.0);

        /// <summary>
        /// Starts unsignalled. Execute's finally block sets it on every exit path. SetParameters
        /// and ResetCompletion clear it, so each wait blocks until the next Execute finishes.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication? _uiApp;
        /// <summary>
        /// Computed on every access rather than cached, so they always use the document that is
        /// active at call time. They throw a NullReferenceException if used before Execute assigns
        /// _uiApp.
        /// </summary>
        private UIDocument? _uiDoc => _uiApp!.ActiveUIDocument;
        private Document? _doc => _uiDoc!.Document;

        public void ResetCompletion() => _resetEvent.Reset();
        public AirTerminalCreationInfo? TerminalData { get; private set; }
        public object? Result { get; private set; }

        /// <summary>
        /// Must run before the external event is raised. Clearing the signal here stops a waiter
        /// from returning at once on a signal left over from the previous run.
        /// </summary>
        public void SetParameters(AirTerminalCreationInfo data)
        {
            TerminalData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Runs on Revit's API thread. Every outcome, including thrown argument errors, ends as an
        /// envelope in Result rather than an exception reaching Revit.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Strict is only a starting value. It is replaced by the caller's data.Strict before
            // any check records an entry.
            var ledger = new FidelityLedger(strict: true);
            FidelityFailureCollector? collector = null;
            TransactionGroup? tg = null;
            // txStarted and committed feed TxnLabel. placed is kept outside the transaction scope
            // so the type-default flow can be read from it after commit.
            bool txStarted = false;
            bool committed = false;
            string? elementId = null;
            string? placementType = null;
            FamilyInstance? placed = null;

            try
            {
                // The throw lands in the outer catch, which turns it into an error envelope with
                // Committed false.
                var data = TerminalData ?? throw new ArgumentNullException(nameof(TerminalData), "No air terminal data provided");
                ledger.Strict = data.Strict;
                ledger.JoinFailuresAreFixes = data.FlowFailuresAreFixes;

                // Pre-transaction argument refusals.
                if (data.XyzPoint == null)
                    throw new ArgumentException("create_air_terminal requires xyzPoint.");
                // Neck and face size conflicts are refused here by message, before the document is
                // touched.
                string? neckRefusal = TerminalNeckRules.RequestProblem(data.NeckSize, data.FaceSize, "create_air_terminal");
                if (neckRefusal != null) throw new ArgumentException(neckRefusal);
                // Throws for 'flex' or any unknown value. A blank value becomes "none", so the
                // duct id is demanded only for an explicit 'direct'.
                string connectMode = NormalizeConnect(data.Connect);
                if (connectMode == "direct" && string.IsNullOrWhiteSpace(data.ConnectToDuctId))
                    throw new ArgumentException("create_air_terminal requires connectToDuctId when connect is 'direct'.");

                // Resolve may itself record problems in the ledger and can return null.
                // explicitFlow is computed separately from the raw fields: a FlowUnit given alone
                // does not count as a request.
                RequestedFlow? request = AirTerminalFlow.Resolve(ledger,
                    data.FlowLps, data.FlowCfm, data.FlowValueAsPrinted, data.FlowUnit);
                bool explicitFlow = data.FlowLps != null || data.FlowCfm != null || data.FlowValueAsPrinted != null;
                if (!explicitFlow)
                {
                    ledger.Missing(AirTerminalFlow.Field, "flowLps",
                        "flowLps is required: with strict:true an air terminal's design flow is never taken " +
                        "from the family type's default (docs/48 section 1.2).");
                    if (!ledger.Strict)
                        warnings.Add("no flowLps given (strict:false): the family type's own flow stays on the " +
                            "terminal and is reported as ASSUMED_TYPE_DEFAULT with the value it carries.");
                }

                // Throws with a list of candidate types if nothing matches, so an unknown type
                // never falls back to a default.
                FamilySymbol symbol = ResolveAirTerminalSymbol(data.FamilyTypeId, data.FamilyTypeName);
                // Captured before any later failure so that the error envelope can still report
                // the placement type.
                placementType = symbol.Family.FamilyPlacementType.ToString();
                // InvalidElementId comes back only when both levelId and levelName are blank. A
                // bad id or an unmatched name throws inside the resolver.
                ElementId levelId = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level");
                if (levelId == ElementId.InvalidElementId)
                    throw new ArgumentException("create_air_terminal requires levelId or levelName - there is no " +
                        "default level. " + CandidateList<Level>());
                if (!(_doc.GetElement(levelId) is Level level))
                    throw new InvalidOperationException($"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");

                // Resolved only for 'direct'. For 'none', ductInfo stays null, and every later use
                // is guarded by connectMode.
                DuctConnectInfo? ductInfo = connectMode == "direct" ? ResolveConnectDuct(data.ConnectToDuctId) : null;

                // The placement refusal runs pre-transaction so an unsupported placement never opens a group.
                XYZ point = JZPoint.ToXYZ(data.XyzPoint);
                string? hostRefusal = MepPlacement.Refusal(symbol);
                if (hostRefusal != null) throw new ArgumentException(hostRefusal);
                string hostedOn = MepPlacement.HostFor(symbol, data.XyzPoint);
                // This refusal is recorded in the ledger rather than thrown. A dry run can
                // therefore still show it, and the HasRefusal check below stops a real run before
                // any write.
                string? offLevelRefusal = MepPlacement.MovedRaisedPlaneRefusal(_doc, symbol, level, data.XyzPoint);
                if (offLevelRefusal != null)
                    ledger.Raise("READBACK_MISMATCH", offLevelRefusal, null, "xyzPoint.z",
                        "location.z", data.XyzPoint.Z, null, "mm", 0.01)
                          .Severity = "refuse";

                // Pre-validate the mutation side before any Revit write.
                ProvenancePlan provenance = new ProvenanceWriter(_doc, ledger)
                    .Prepare(data.Provenance, "provenance");
                // Both plans are validated now against the document but applied only inside the
                // transaction. A bad provenance or label value is therefore caught before anything
                // is placed.
                LabelPlan labels = new LabelWriter(_doc, ledger)
                    .Prepare(data.Labels, "labels");

                // The dry run returns before the refusal check, so its envelope carries both the
                // plan and any ledger refusals. It never opens a transaction, which is why Txn is
                // null.
                if (data.DryRun)
                {
                    sw.Stop();
                    var dryWarnings = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    dryWarnings.AddWarnings(warnings);
                    // Ids are reported as strings of their integer values. flow is null when
                    // Resolve produced no request.
                    dryWarnings.Extras["plan"] = new
                    {
                        familyTypeId = symbol.Id.GetValue().ToString(),
                        levelId = levelId.GetValue().ToString(),
                        connectToDuctId = ductInfo?.DuctId,
                        placementType,
                        hostedOn,
                        xyzPoint = new { x = point.X, y = point.Y, z = point.Z },
                        mirrored = data.Mirrored == true,
                        flow = request is null ? null : (object)new
                        {
                            lps = request.Lps,
                            internalFt3PerS = request.InternalFt3PerS,
                            reference = request.Reference
                        },
                        mark = data.Mark
                    };
                    // Provenance and labels are added to the plan only when the prepared plan
                    // holds at least one value.
                    if (provenance.Count > 0) dryWarnings.Extras["provenance"] =
                        provenance.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    if (labels.Count > 0) dryWarnings.Extras["labels"] =
                        labels.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = dryWarnings.Complete();
                    return;
                }

                // A refusal recorded during pre-validation ends the run here with no group opened,
                // so the document is untouched.
                if (ledger.HasRefusal)
                {
                    sw.Stop();
                    var refused = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds
                    };
                    refused.AddWarnings(warnings);
                    refused.Extras["placementType"] = placementType;
                    Result = refused.Complete();
                    return;
                }

                // The group wraps the inner transaction so that checks run after the inner commit
                // can still undo everything by rolling back the group.
                tg = new TransactionGroup(_doc, TransactionName);
                tg.Start();

                // sink records each parameter write so that Verify can read them all back
                // together. pending holds flow writes that are checked only after commit.
                var sink = new StrictWriteSet();
                var pending = new List<PendingFlow>();

                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    txStarted = true;
                    // The collector captures failure messages raised while this transaction runs.
                    // Both envelope paths later absorb them through collector.All.
                    collector = FidelityFailureCollector.Install(t);
                    try
                    {
                        // Revit will not place an instance of a type that has not been activated,
                        // so the type is activated inside the transaction first.
                        if (!symbol.IsActive)
                            symbol.Activate();

                        FamilyInstance terminal = MepPlacement.Place(_doc, symbol, level, data.XyzPoint,
                            warnings, ledger, sink, true);
                        // elementId is kept for the join refusal below and for the envelope's
                        // element list, which it enters only on commit.
                        elementId = StrictParameterWrite.IdOf(terminal);
                        placed = terminal;

                        // When Mirrored is given, Orient applies rotation and mirroring together.
                        // Otherwise only the rotation is applied.
                        if (data.Mirrored.HasValue)
                            MepPlacement.Orient(_doc, terminal, data.RotationDeg, data.Mirrored, point, ledger);
                        else
                            MepPlacement.Rotate(_doc, terminal, data.RotationDeg, point, ledger);

                        StrictParameterWrite.SetMark(sink, ledger, terminal, data.Mark);
                        provenance.Apply(sink, terminal);
                        labels.Apply(sink, terminal);
                        TerminalSizeInfo? neck = data.NeckSize;
                        // wroteNeck gates VerifyNeckSize below, so no neck readback is attempted
                        // when nothing was written.
                        bool wroteNeck = MepPlacement.ApplyNeckSize(ledger, terminal,
                            neck?.WidthMm, neck?.HeightMm, neck?.DiameterMm, "neck");
                        // Verify runs after every sink write (mark, provenance and labels), so
                        // each value is read back against what was requested.
                        StrictParameterWrite.Verify(_doc, sink, ledger);

                        // Reported-vs-actual: are we where the caller asked?
                        MepPlacement.VerifyPlacement(ledger, terminal, level, data.XyzPoint);
                        MepPlacement.VerifyRotation(ledger, terminal, data.RotationDeg);
                        if (data.Mirrored.HasValue)
                            MepPlacement.VerifyOrientation(ledger, terminal, null, data.Mirrored, "mirrored");
                        if (wroteNeck)
                            MepPlacement.VerifyNeckSize(ledger, terminal,
                                neck?.WidthMm, neck?.HeightMm, neck?.DiameterMm, "neck");

                        // A refusal from the writes or readbacks skips both the duct join and the
                        // flow write. CommitOrRollBack then decides the transaction's fate from
                        // the ledger.
                        if (!ledger.HasRefusal)
                        {
                            if (connectMode == "direct")
                            {
                                // TryConnectToDuct reports every join failure as a warning. Only
                                // when FlowFailuresAreFixes is set does a missing join become a
                                // ledger entry, checked independently through JoinedToDuct.
                                TryConnectToDuct(terminal, ductInfo!, warnings);
                                if (data.FlowFailuresAreFixes && !JoinedToDuct(terminal, ductInfo))
                                    ledger.Raise("TERMINAL_NOT_JOINED",
                                        "R129: connect 'direct' asked for a join to duct " + ductInfo!.DuctId +
                                        " and the terminal is not joined to it (see warnings); it stays at its " +
                                        "IR position and type, unconnected.",
                                        elementId: elementId, path: "terminals[0]", check: "connector.isConnected",
                                        expected: true, actual: false);
                            }
                            else
                            {
                                warnings.Add("placed unconnected (connect:'none').");
                            }

                            // Flow is written only for a resolved request. Each write adds an
                            // entry to pending for the post-commit readback.
                            if (request != null)
                                AirTerminalFlow.Write(ledger, pending, terminal, request);
                        }
                        // Returns whether the transaction actually committed. A false here also
                        // forces the group rollback below.
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                    }
                    catch (Exception)
                    {
                        // Rolls back the inner transaction only if it is still open, then
                        // rethrows. The outer catch then rolls back the group.
                        if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                        throw;
                    }
                }

                // Read the written flow back once the transaction has committed.
                if (committed && pending.Count > 0)
                    AirTerminalFlow.VerifyAfterCommit(ledger, pending);

                // strict:false's visible answer: ASSUMED_TYPE_DEFAULT names what the type actually carries.
                if (committed && !explicitFlow && !ledger.Strict && placed != null)
                    AirTerminalFlow.ReadAssumedDefault(ledger, placed);

                // Assimilate merges the group into one undo step. A refusal raised after commit,
                // such as from the flow readback, rolls back the committed work, and committed is
                // reset so the envelope lists no element.
                if (committed && !ledger.HasRefusal) { tg.Assimilate(); } else { tg.RollBack(); committed = false; }

                sw.Stop();
                var envelope = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, txStarted, committed),
                    Ms = sw.ElapsedMilliseconds
                };
                // The element id is reported only for a kept placement. A rolled-back terminal's
                // id would point at nothing.
                if (committed) envelope.ElementIds.Add(elementId!);
                envelope.AddWarnings(warnings);
                envelope.AbsorbCaptured(collector?.All, 60);
                envelope.Extras["placementType"] = placementType;
                envelope.Extras["hostedOn"] = hostedOn;
                Result = envelope.Complete();
            }
            catch (Exception ex)
            {
                // The inner catch has already rolled back the transaction. Rolling back the group
                // here undoes anything committed before the exception. Ledger entries recorded
                // before the failure still reach the envelope.
                if (tg != null && tg.GetStatus() == TransactionStatus.Started) tg.RollBack();
                sw.Stop();
                var envelope = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, txStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message
                };
                envelope.AddWarnings(warnings);
                envelope.AbsorbCaptured(collector?.All, 60);
                // placementType is null when the failure came before the family type was resolved,
                // so the key is added only when it was set.
                if (placementType != null) envelope.Extras["placementType"] = placementType;
                Result = envelope.Complete();
            }
            finally
            {
                // Runs after the dry-run and refusal returns as well, so WaitForCompletion is
                // released on every path.
                _resetEvent.Set();
            }
        }

        /// <summary>'direct' (wired), 'none' (wired) or 'flex' (DEFERRED - throws, never silently falls back).</summary>
        private static string NormalizeConnect(string? connect)
        {
            // Null or whitespace becomes "none", and " Direct " becomes "direct". Any other value
            // after normalising throws, with 'flex' given its own message.
            string normalized = string.IsNullOrWhiteSpace(connect) ? "none" : connect.Trim().ToLowerInvariant();
            if (normalized == "flex")
                throw new ArgumentException("connect:'flex' is DEFERRED in create_air_terminal - docs/03 §1's " +
                    "M2.4 AMENDED block (19 Jul 2026): create_flex_duct does not exist yet (M2.1 REPORT claim 4, " +
                    "~78%, the lowest-confidence Create signature in the whole MEP verdict table). Supported values: 'direct', 'none'.");
            if (normalized != "direct" && normalized != "none")
                throw new ArgumentException($"create_air_terminal requires connect to be 'direct' or 'none' (got '{connect}'). 'flex' is deferred - see docs/03 §1's M2.4 AMENDED block.");
            return normalized;
        }

        /// <summary>Resolve an air terminal FamilySymbol (category OST_DuctTerminal) by id or name - refuses with the
        /// available candidates rather than silently default-picking.</summary>
        private FamilySymbol ResolveAirTerminalSymbol(string? idStr, string? nameStr)
        {
            // The candidates are collected once and serve both the lookup and the candidate list
            // in every refusal message.
            var candidates = new FilteredElementCollector(_doc!)
                .OfCategory(BuiltInCategory.OST_DuctTerminal)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().ToList();

            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                    throw new ArgumentException($"familyTypeId '{idStr}' is not a valid integer element id. " + CandidateSymbolNames(candidates));
                // The id lookup searches only the collected duct-terminal types, so a valid id of
                // another category is refused here.
                FamilySymbol? byId = candidates.FirstOrDefault(s => s.Id == new ElementId(idInt));
                if (byId == null)
                    throw new ArgumentException($"No air terminal FamilySymbol (category OST_DuctTerminal) found with id '{idStr}'. " + CandidateSymbolNames(candidates));
                return byId;
            }
            // Names are tried in order: exact type name, then "Family: Type", then family name. A
            // family name is accepted only if that family has a single loaded type. For example, a
            // family name with three types is refused and its type names are listed.
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string wanted = nameStr.Trim();

                // The comparison is case-insensitive. A type name shared by types of several
                // families is ambiguous and refused with their "Family: Type" names.
                List<FamilySymbol> byType = candidates.Where(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                if (byType.Count > 1)
                    throw new ArgumentException($"familyTypeName '{wanted}' is a type name shared by {byType.Count} loaded types, so it " +
                        "is ambiguous and this tool will not pick one. " + CandidateSymbolNames(byType));
                if (byType.Count == 1) return byType[0];

                FamilySymbol? byQualified = candidates.FirstOrDefault(s =>
                    string.Equals($"{s.FamilyName}: {s.Name}", wanted, StringComparison.OrdinalIgnoreCase));
                if (byQualified != null) return byQualified;

                List<FamilySymbol> byFamily = candidates.Where(s =>
                    string.Equals(s.FamilyName, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
                if (byFamily.Count == 1) return byFamily[0];
                if (byFamily.Count > 1)
                    throw new ArgumentException($"familyTypeName '{wanted}' is a FAMILY name with {byFamily.Count} loaded types, so it " +
                        $"is ambiguous and this tool will not pick one. Pass one of these type names, or \"{wanted}: <type>\": " +
                        string.Join(", ", byFamily.Select(s => s.Name).Take(MaxCandidates)));

                throw new ArgumentException($"No air terminal FamilySymbol matches '{wanted}' by type name, by \"Family: Type\", " +
                    "or by family name (category OST_DuctTerminal). " + CandidateSymbolNames(candidates));
            }
            throw new ArgumentException("create_air_terminal requires familyTypeId or familyTypeName - there is no default air terminal family type. " + CandidateSymbolNames(candidates));
        }

        private static string CandidateSymbolNames(List<FamilySymbol> candidates)
        {
            // Skips unnamed types, removes duplicate "Family: Type" strings and keeps at most
            // MaxCandidates entries.
            var names = candidates
                .Where(s => !string.IsNullOrEmpty(s.Name))
                .Select(s => $"{s.FamilyName}: {s.Name}")
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            return names.Count > 0
                ? $"Available air terminal (OST_DuctTerminal) types as \"Family: Type\" (first {names.Count}), " +
                  "any of which is accepted verbatim: " + string.Join(" | ", names)
                : "No FamilySymbol elements exist under category OST_DuctTerminal in the document.";
        }

        /// <summary>
        /// A generic id-or-name resolver, used here for levels. It returns InvalidElementId only
        /// when both inputs are blank and leaves it to the caller to refuse.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string? idStr, string? nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                if (!(_doc!.GetElement(new ElementId(idInt)) is T byId))
                    throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
                return byId.Id;
            }
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string? familyPart = null;
                string typePart = nameStr.Trim();
                // Splits on the first colon. For example, "Fam: Type A" gives familyPart "Fam" and
                // typePart "Type A". A colon in first position is not treated as a separator.
                int colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }
                // When a family part is given, only ElementType elements whose FamilyName matches
                // can be returned. The name match is case-insensitive, and the first hit in
                // collector order wins.
                T? byName = new FilteredElementCollector(_doc!).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e => string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)
                        && (familyPart == null || (e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));
                if (byName == null)
                    throw new ArgumentException($"No {label} named '{nameStr}'. " + CandidateList<T>());
                return byName.Id;
            }
            return ElementId.InvalidElementId;
        }

        private string CandidateList<T>() where T : Element
        {
            // ElementType candidates are listed as "Family: Name" and other elements by name
            // alone, with empty names dropped and duplicates removed.
            var names = new FilteredElementCollector(_doc!)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName) ? $"{et.FamilyName}: {e.Name}" : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            return names.Count > 0
                ? $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}"
                : $"No {typeof(T).Name} elements exist in the document.";
        }

        // ----- connect:'direct' resolution/connect (logical ConnectorManager.ConnectTo, no fitting geometry) -----

        private sealed class DuctConnectInfo
        {
            /// <summary>
            /// DuctId keeps the caller's original string for use in messages. Duct is the resolved
            /// element whose connectors are searched.
            /// </summary>
            public string? DuctId;
            public Duct? Duct;
        }

        /// <summary>
        /// Repeats the blank check made in Execute so the method also refuses when called on its
        /// own. Ids must parse as int and resolve to a Duct.
        /// </summary>
        private DuctConnectInfo ResolveConnectDuct(string? ductId)
        {
            if (string.IsNullOrWhiteSpace(ductId))
                throw new ArgumentException("create_air_terminal requires connectToDuctId when connect is 'direct'.");
            if (!int.TryParse(ductId.Trim(), out var idInt))
                throw new ArgumentException($"connectToDuctId '{ductId}' is not a valid integer element id. " + CandidateDuctIds());
            if (!(_doc!.GetElement(new ElementId(idInt)) is Duct duct))
                throw new ArgumentException($"No Duct element found with id '{ductId}'. " + CandidateDuctIds());
            return new DuctConnectInfo { DuctId = ductId, Duct = duct };
        }

        private string CandidateDuctIds()
        {
            // Lists duct ids in collector order, capped at MaxCandidates.
            var names = new FilteredElementCollector(_doc!).OfClass(typeof(Duct)).Cast<Duct>()
                .Select(d => d.Id.GetValue().ToString())
                .Take(MaxCandidates).ToList();
            return names.Count > 0
                ? $"Available Duct element ids (first {names.Count}): {string.Join(", ", names)}"
                : "No Duct elements exist in the document.";
        }

        private void TryConnectToDuct(FamilyInstance terminal, DuctConnectInfo ductInfo, List<string> warnings)
        {
            // Non-fatal by design: a terminal that fails to join its duct is kept in place and a warning names
            // the failure.
            List<Connector> terminalConnectors;
            try
            {
                // A null MEPModel or ConnectorManager yields an empty list, which is handled just
                // below. Only an exception thrown while reading goes to the catch.
                terminalConnectors = terminal.MEPModel?.ConnectorManager?.Connectors is { } connectors
                    ? connectors.Cast<Connector>().ToList()
                    : new List<Connector>();
            }
            catch (Exception ex)
            {
                warnings.Add($"connect:'direct' requested but reading the placed terminal's MEPModel/ConnectorManager " +
                    $"threw ({ex.Message}); placed unconnected.");
                return;
            }
            if (terminalConnectors.Count == 0)
            {
                warnings.Add("connect:'direct' requested but the placed FamilyInstance has no MEPModel/ConnectorManager connectors " +
                    "(this family may not be a connector-based MEP air terminal family, M2.1 REPORT claim 5 ~80-90%); placed unconnected.");
                return;
            }

            // Only duct connectors with nothing attached are candidates, so a duct whose ends are
            // both joined offers none.
            List<Connector> ductFreeConnectors = ductInfo.Duct!.ConnectorManager?.Connectors is { } dcs
                ? dcs.Cast<Connector>().Where(c => !c.IsConnected).ToList()
                : new List<Connector>();
            if (ductFreeConnectors.Count == 0)
            {
                warnings.Add($"connect:'direct' requested but duct '{ductInfo.DuctId}' has no free (unconnected) connectors; placed unconnected - route with create_duct_fitting kind:'tap' or move the terminal.");
                return;
            }

            // Closest same-Domain pair.
            Connector? bestT = null, bestD = null;
            // Checks every terminal connector against every free duct connector of the same
            // Domain. Because the comparison is strictly less-than, the first pair found at the
            // minimum distance is kept.
            double best = double.MaxValue;
            foreach (Connector tc in terminalConnectors)
                foreach (Connector dc in ductFreeConnectors)
                {
                    if (tc.Domain != dc.Domain) continue;
                    double d = tc.Origin.DistanceTo(dc.Origin);
                    if (d < best) { best = d; bestT = tc; bestD = dc; }
                }

            // Coincidence gate: 1mm. The reported gap in mm lets the hint tell a placement error from a small
            // family-geometry offset.
            if (bestT == null || best > CoincidenceToleranceFeet)
            {
                // NaN only when no pair exists, in which case the distance hint is not used. For
                // example, a gap of 0.01 ft gives 3.048 mm and the family-offset hint, while 0.5
                // ft gives 152.4 mm, which exceeds 100 and gives the placement hint.
                double convertToMm = bestT != null ? ParameterUnitHelper.FeetToMillimeters(best) : double.NaN;
                string from = bestT == null
                    ? "no same-Domain free connector exists on the target duct"
                    : $"the closest terminal/duct connector pair is {convertToMm:F3}mm apart " +
                      $"(tolerance {ParameterUnitHelper.FeetToMillimeters(CoincidenceToleranceFeet):F3}mm) - not coincident";
                string hint = bestT == null
                    ? "route with create_duct_fitting kind:'tap', or target a duct that has a free connector"
                    : convertToMm > 100.0
                    ? "a gap this large is a PLACEMENT error, not a tolerance one - check that the terminal's xyzPoint.z " +
                      "(an offset in mm ABOVE the resolved level) actually puts it at the duct, and that the duct is on the " +
                      "level you think it is"
                    : "the terminal's connector sits at a fractional offset from its placement point that comes from the " +
                      "family's own geometry, so a whole-millimetre placement may not land exactly on the duct connector - " +
                      "move the terminal or the duct, or route with create_duct_fitting kind:'tap'";
                warnings.Add($"terminal connector not coincident with a free duct connector on '{ductInfo.DuctId}' ({from}); " +
                    $"placed unconnected - {hint}.");
                return;
            }

            try
            {
                // A logical join only: no fitting is created, and the connector origins were
                // already checked to be within the tolerance.
                bestT.ConnectTo(bestD);
            }
            catch (Exception ex)
            {
                warnings.Add($"terminal connector was coincident with duct '{ductInfo.DuctId}''s free connector but " +
                    $"ConnectorManager.ConnectTo threw ({ex.Message}); placed unconnected.");
                return;
            }

            // This reports only a warning. Whether the join counts is decided later by
            // JoinedToDuct when FlowFailuresAreFixes is set.
            if (!bestT.IsConnected)
                warnings.Add("ConnectTo(duct) completed without throwing but the terminal connector still reports " +
                    "IsConnected==false; verify the connection in Revit.");

            try
            {
                // AngleTo returns radians, which are converted to degrees. Facing connectors point
                // opposite ways, at about 180 degrees. A gap of 170 degrees is within the
                // 10-degree margin, while 90 degrees adds the warning.
                XYZ? tBasis = bestT.CoordinateSystem?.BasisZ, dBasis = bestD!.CoordinateSystem?.BasisZ;
                if (tBasis != null && dBasis != null)
                {
                    double angleDeg = UnitUtils.ConvertFromInternalUnits(tBasis.AngleTo(dBasis), UnitTypeId.Degrees);
                    if (Math.Abs(180.0 - angleDeg) > 10.0)
                        warnings.Add($"Connected to duct '{ductInfo.DuctId}' via a LOGICAL ConnectorManager.ConnectTo " +
                            "(M2.1 REPORT claim 5, ~80-90%) - no physical fitting geometry was inserted. The " +
                            $"connector directions are ~{angleDeg:F1} degrees apart (expected ~180 degrees for " +
                            "a clean face-to-face connection), which may indicate a mismatched orientation; " +
                            "verify placement in Revit and consider create_duct_fitting kind:'tap' if a physical " +
                            "junction is actually needed.");
                }
            }
            catch (Exception) { /* never fail placement over the optional orientation advisory */ }
        }

        /// <summary>Whether the placed terminal is actually joined to the requested duct (IsConnected on at least
        /// one of its HVAC connectors whose opposite end belongs to that duct).</summary>
        private static bool JoinedToDuct(FamilyInstance terminal, DuctConnectInfo? ductInfo)
        {
            // A null terminal, connector manager, duct info or duct all count as not joined.
            if (terminal?.MEPModel?.ConnectorManager == null || ductInfo?.Duct == null) return false;
            try
            {
                foreach (Connector connector in terminal.MEPModel.ConnectorManager.Connectors)
                {
                    // Only connected HVAC connectors are checked. A connector counts when one of
                    // its AllRefs is owned by the requested duct, so a join to some other element
                    // does not count.
                    if (connector.Domain != Domain.DomainHvac || !connector.IsConnected) continue;
                    foreach (Connector other in connector.AllRefs)
                        if (other.Owner != null && other.Owner.Id == ductInfo.Duct.Id) return true;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
            catch (InvalidOperationException) { return false; }
            return false;
        }

        /// <summary>
        /// Returns false if Execute has not set the event within the timeout, which is 10 seconds
        /// by default. In that case Result may not yet hold this run's envelope.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // The name Revit uses to identify this external event handler.
            return "Create Air Terminal";
        }
    }
}
