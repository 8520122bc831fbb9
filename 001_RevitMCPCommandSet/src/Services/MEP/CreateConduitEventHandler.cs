/*
 * Creates one conduit between two level-relative points within a Revit external event and
 * publishes a result envelope for a waiting caller. A request passes through SetParameters, which
 * stores it and clears the signal, then through Execute. Execute resolves the conduit type and
 * level, converts the points, notes a missing diameter in a ledger, and then returns a plan,
 * returns a refusal, or creates and verifies the conduit inside a transaction. The finally block
 * signals completion on every path, which WaitForCompletion observes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class CreateConduitEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Shared by the Transaction constructor and TxnLabel, so the envelope names the same
        /// transaction that was opened.
        /// </summary>
        private const string TransactionName = "MCP:create_conduit";

        /// <summary>
        /// Clears the signal only; ConduitData and Result keep their previous values.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public ConduitCreationInfo ConduitData { get; private set; }

        /// <summary>
        /// Set only in the finally block of Execute; both SetParameters and ResetCompletion put it
        /// back to unsignalled.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public object Result { get; private set; }

        private UIApplication _uiApp;
        /// <summary>
        /// Depends on _uiApp, which Execute assigns first, so document access before any Execute
        /// throws NullReferenceException.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Clearing the signal with the new data keeps a later wait from returning on the previous
        /// request's completion.
        /// </summary>
        public void SetParameters(ConduitCreationInfo data)
        {
            ConduitData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;

            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Strict is replaced from the request once ConduitData is known; if ConduitData is
            // null, the error envelope carries the ledger as constructed.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector collector = null;
            var transactionStarted = false;
            var committed = false;
            // Kept outside the using block because the id is needed for the envelope after the
            // transaction has been disposed.
            string producedId = null;

            try
            {
                var info = ConduitData ?? throw new ArgumentNullException("ConduitData", "No conduit data provided");
                ledger.Strict = info.Strict;

                // A conduit is a 2-point linear element, so the start/end
                // position is required up front.
                if (info.StartPoint == null || info.EndPoint == null)
                    throw new ArgumentException("create_conduit requires both startPoint and endPoint.");

                // A supplied id is tried before a name. An unmatched value throws with candidate
                // names, and a null result means both were blank.
                var conduitTypeId = ResolveByIdOrName<ConduitType>(info.ConduitTypeId, info.ConduitTypeName, "ConduitType");
                if (conduitTypeId == null)
                    throw new ArgumentException("create_conduit requires conduitTypeId or conduitTypeName - there is no default ConduitType. " + CandidateList<ConduitType>());

                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException("create_conduit requires levelId or levelName - there is no default level. " + CandidateList<Level>());

                // Points arrive level-relative in millimetres and are resolved
                // against the level the conduit is hosted on, before any
                // geometry is created.
                var conduitLevel = _doc.GetElement(levelId) as Level;
                // conduitLevel is a Level whenever execution reaches this point, because the
                // resolver filters to Level.
                var start = LevelDatum.ToProjectFeet(info.StartPoint, conduitLevel);
                var end = LevelDatum.ToProjectFeet(info.EndPoint, conduitLevel);

                // Noted regardless of strict. HasRefusal later decides whether creation goes
                // ahead, and ApplyLength still receives the null diameter.
                if (info.DiameterMm == null)
                    ledger.Missing(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM.ToString(), "diameterMm", "diameterMm is required: with strict:true a size is never defaulted (docs/48 section 1.2).");

                var provenancePlan = new ProvenanceWriter(_doc, ledger).Prepare(info.Provenance, "provenance");

                // Leaves before any transaction exists, and before the refusal check, so a missing
                // diameter still produces a plan.
                if (info.DryRun)
                {
                    // Only non-strict dry runs get the type-default notice; strict ones rely on
                    // the Missing entry.
                    if (!ledger.Strict && info.DiameterMm == null)
                        ledger.Raise("ASSUMED_TYPE_DEFAULT", "diameterMm was not given: with strict:false the real call would use the type default.", null, "diameterMm", BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM.ToString());

                    sw.Stop();
                    var dry = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    dry.AddWarnings(warnings);
                    // The plan holds the exact type id, level id and project-feet points that
                    // Conduit.Create would be given.
                    dry.Extras["plan"] = new
                    {
                        conduitType = conduitTypeId.GetValue().ToString(),
                        level = levelId.GetValue().ToString(),
                        start = new { x = start.X, y = start.Y, z = start.Z },
                        end = new { x = end.X, y = end.Y, z = end.Z },
                        size = BuildSizeParamsFeet(info)
                    };
                    if (provenancePlan.Count > 0)
                        dry.Extras["provenance"] = provenancePlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = dry.Complete();
                    return;
                }

                // Reached only when every lookup has succeeded, so a refused request returns
                // without opening a transaction.
                if (ledger.HasRefusal)
                {
                    sw.Stop();
                    var refused = new FidelityEnvelope(ledger) { Committed = false, Txn = null, Ms = sw.ElapsedMilliseconds };
                    refused.AddWarnings(warnings);
                    Result = refused.Complete();
                    return;
                }

                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionStarted = true;
                    // Hooked to the transaction before anything is created, so failures from
                    // Conduit.Create and from the writes are collected.
                    collector = FidelityFailureCollector.Install(transaction);
                    try
                    {
                        var conduit = CreateConduit(conduitTypeId, start, end, levelId);
                        if (conduit == null)
                            throw new InvalidOperationException("Conduit.Create returned null.");

                        // Read before the writes and reported only when committed is true, because
                        // a rolled-back conduit is gone.
                        producedId = StrictParameterWrite.IdOf(conduit);

                        var writes = new StrictWriteSet();
                        StrictParameterWrite.ApplyLength(writes, ledger, conduit,
                            BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, "diameterMm", info.DiameterMm);
                        StrictParameterWrite.SetMark(writes, ledger, conduit, info.Mark);
                        provenancePlan.Apply(writes, conduit);

                        // Written values are checked first, then the endpoints against start and
                        // end, all before CommitOrRollBack keeps or discards the transaction based
                        // on the ledger.
                        StrictParameterWrite.Verify(_doc, writes, ledger);
                        StrictParameterWrite.VerifyEndpoints(ledger, conduit, start, end);

                        committed = StrictParameterWrite.CommitOrRollBack(transaction, ledger);
                    }
                    catch (Exception)
                    {
                        // The transaction may already be committed or rolled back at this point;
                        // RollBack is called only while it is still Started, so the original
                        // exception is the one rethrown.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        // The outer catch then reports the failure with transactionStarted true
                        // and committed false.
                        throw;
                    }
                }

                sw.Stop();
                var envelope = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionStarted, committed),
                    Ms = sw.ElapsedMilliseconds
                };
                if (committed) envelope.ElementIds.Add(producedId);
                envelope.AddWarnings(warnings);
                // The null-conditional covers failures before the transaction, when no collector
                // exists.
                envelope.AbsorbCaptured(collector?.All, 60);
                Result = envelope.Complete();
            }
            catch (Exception ex)
            {
                sw.Stop();
                var error = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionStarted, false),
                    Ms = sw.ElapsedMilliseconds,
                    Error = ex.Message
                };
                error.AddWarnings(warnings);
                error.AbsorbCaptured(collector?.All, 60);
                Result = error.Complete();
            }
            finally
            {
                // Every return and every exception passes through here, so a caller blocked in
                // WaitForCompletion is always released.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Conduit.Create(doc, ConduitTypeId, startXYZ, endXYZ, LevelId).
        /// Sets the geometry AND the host level in one call - the
        /// position is structural, not a parameter.
        /// </summary>
        private Conduit CreateConduit(ElementId conduitTypeId, XYZ start, XYZ end, ElementId levelId)
        {
            return Conduit.Create(_doc, conduitTypeId, start, end, levelId);
        }

        /// <summary>
        /// Size lengths for the dry-run plan, converted from millimetres to
        /// internal feet through ParameterUnitHelper.
        /// </summary>
        private static object BuildSizeParamsFeet(ConduitCreationInfo info)
        {
            // An absent diameter gives an empty object rather than null. Example: diameterMm 25
            // becomes about 0.082 feet, since 25 / 304.8 ≈ 0.082.
            if (info.DiameterMm == null) return new { };
            return new { diameter = ParameterUnitHelper.MillimetersToFeet(info.DiameterMm.Value) };
        }

        // ---- Resolution / candidates ---------------

        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // When an id is given, the name is never consulted.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Surrounding spaces are trimmed, but anything other than a whole number, such as
                // "7.5", throws.
                if (!int.TryParse(idStr.Trim(), out var idValue))
                    throw new ArgumentException(label + "Id '" + idStr + "' is not a valid integer element id. " + CandidateList<T>());
                // An element of another class at that id is reported as not found.
                var direct = _doc.GetElement(new ElementId(idValue)) as T;
                if (direct == null)
                    throw new ArgumentException("No " + label + " found with id '" + idStr + "'. " + CandidateList<T>());
                return direct.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                var typePart = nameStr.Trim();
                // Example: "Rigid : 20" gives family "Rigid" and type "20". A colon at index 0 is
                // not treated as a separator, and later colons remain in the type name.
                var colonIndex = nameStr.IndexOf(':');
                if (colonIndex > 0)
                {
                    familyPart = nameStr.Substring(0, colonIndex).Trim();
                    typePart = nameStr.Substring(colonIndex + 1).Trim();
                }

                // Matching ignores case and takes the first element the collector yields when
                // several share a name.
                var match = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase))
                            return false;
                        if (familyPart != null)
                        {
                            // A family part restricts matches to ElementType instances with an
                            // equal FamilyName.
                            return e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                        }
                        return true;
                    });

                if (match == null)
                    throw new ArgumentException("No " + label + " named '" + nameStr + "'. " + CandidateList<T>());
                return match.Id;
            }

            // Null tells the caller nothing was supplied, so the caller can throw its own message.
            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            // Entries use the "Family: Name" form that the name lookup accepts, with duplicates
            // removed and at most 20 kept.
            var names = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e => (e is ElementType et && !string.IsNullOrEmpty(et.FamilyName)) ? (et.FamilyName + ": " + e.Name) : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();
            return names.Count > 0
                ? "Available " + typeof(T).Name + " names (first " + names.Count + "): " + string.Join(", ", names)
                : "No " + typeof(T).Name + " elements exist in the document.";
        }

        /// <summary>
        /// False means the timeout passed first; Result may still be set later by Execute.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Conduit";
        }
    }
}
