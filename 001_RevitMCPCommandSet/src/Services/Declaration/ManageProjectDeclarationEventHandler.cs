/*
 * Runs one manage_project_declaration request when Revit raises the external event. The caller
 * sets the request with SetParameters, raises the event and blocks on WaitForCompletion, and
 * Execute always signals completion in its finally block. Execute checks the action and the
 * declaration through DeclarationStorePolicy, refuses a family or absent document, then hands get,
 * validate and diff to read-only helpers that return plain dictionaries. For set it works out the
 * plan values, then either returns them as a dry run or writes inside one transaction. In that
 * transaction it reads the stored text back, checks its hash and schema version in a
 * FidelityLedger, and lets StrictParameterWrite commit or roll back from that ledger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Declaration;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Declaration
{
    /// <summary>
    /// Backs the manage_project_declaration tool. Actions:
    ///   get      → the stored declaration, its DataStorage element and schema identity,
    ///              the text parsed into the reply as `declaration`, with its canonical
    ///              SHA-256. No DataStorage element → found false.
    ///   set      → store the declaration, replacing whatever is stored. One transaction:
    ///              write, read the entity back and check it, commit or roll back.
    ///              With DryRun, nothing is written and the reply carries the plan.
    ///   validate → accept one JSON object of at most MaxDeclarationChars characters;
    ///              the rule shape itself is the server's job.
    ///   diff     → path-based diff of the stored declaration against a candidate;
    ///              at most MaxDiffEntries entries listed.
    /// All actions are read-only except set; failures return an ordinary failure reply.
    /// </summary>
    public class ManageProjectDeclarationEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// This name labels the Revit transaction and is also passed to TxnLabel for the reply's
        /// Txn field.
        /// </summary>
        private const string TransactionName = "MCP:manage_project_declaration";

        /// <summary>
        /// The event starts unsignaled. Execute sets it when finished, and SetParameters and
        /// ResetCompletion clear it before the next run.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// The application is captured at the start of each Execute; _uiDoc and _doc read through
        /// it on every use.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc?.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>The request data.</summary>
        public ManageProjectDeclarationInfo RequestData { get; private set; }

        /// <summary>The result: a plain reply dictionary, or a FidelityEnvelope completion for set.</summary>
        public object Result { get; private set; }

        /// <summary>Called before each raise.</summary>
        public void SetParameters(ManageProjectDeclarationInfo data)
        {
            RequestData = data;
            // Clearing the event here stops a Set left over from the previous run from letting the
            // next wait return at once.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Returns false if Execute has not finished within the timeout; the default is 10 seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Manage Project Declaration";

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;

            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            string action = null;

            // The ledger and failure collector are created before the try so the catch block can
            // build a failure envelope from whatever was recorded.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector processor = null;
            // These flags outlive the transaction's using block, so both the success envelope and
            // the catch can label what happened to it.
            bool transactionOpened = false;
            bool transactionCommitted = false;

            try
            {
                ManageProjectDeclarationInfo request = RequestData
                    ?? throw new ArgumentNullException("RequestData", "No declaration request provided");

                // Arguments are checked before the document, so a bad action or declaration fails
                // the same way with or without an open project. For get, given is null.
                action = DeclarationStorePolicy.NormalizeAction(request.Action);
                string given = DeclarationStorePolicy.DeclarationText(action, request.Declaration);

                if (_doc == null)
                    throw new InvalidOperationException("No active project document.");
                if (_doc.IsFamilyDocument)
                    throw new InvalidOperationException(
                        "The project rule declaration belongs to a project; the active document is a family.");

                // get, validate and diff each set Result and return; only set falls through to the
                // code below.
                switch (action)
                {
                    case DeclarationStorePolicy.ActionGet:
                        Result = Get(sw, warnings);
                        return;
                    case DeclarationStorePolicy.ActionValidate:
                        Result = Validate(sw, given);
                        return;
                    case DeclarationStorePolicy.ActionDiff:
                        Result = Diff(sw, warnings, given);
                        return;
                }

                // ---------------------------------------------------------------- set -------

                List<StoredDeclaration> all = ProjectDeclarationStore.FindAll(_doc, warnings);
                // When several elements hold a declaration, the first in FindAll's order is the
                // one compared, replaced and reported.
                StoredDeclaration stored = all.FirstOrDefault();
                if (all.Count > 1)
                    warnings.Add(all.Count + " DataStorage elements hold a declaration ("
                        + string.Join(", ", all.Select(f => f.Storage.Id.GetValue())) + "); the first ("
                        + stored.Storage.Id.GetValue() + ") is read and written. Delete the others once the right one is confirmed.");

                // A checkout check is only needed when an element already exists in a workshared
                // model; creating a new element skips it.
                if (stored != null && _doc.IsWorkshared
                    && WorksharingUtils.GetCheckoutStatus(_doc, stored.Storage.Id) == CheckoutStatus.OwnedByOtherUser)
                    throw new InvalidOperationException("The declaration's DataStorage element "
                        + stored.Storage.Id.GetValue() + " is checked out by another user; ask them to relinquish it, then set again.");

                // Both identities and the set kind are computed before writing, so the dry run and
                // the real write report the same plan. TryId gives null for a stored body that
                // does not parse.
                string declarationId = DeclarationStorePolicy.DeclarationId(given);
                string setKind = DeclarationStorePolicy.SetKind(stored?.Json, given);
                string previousId = stored?.Json == null ? null : TryId(stored.Json);

                // A dry run opens no transaction, which is why Txn is null.
                if (request.DryRun)
                {
                    sw.Stop();
                    var plan = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = sw.ElapsedMilliseconds,
                    };
                    plan.AddWarnings(warnings);
                    plan.Extras["action"] = action;
                    plan.Extras["plan"] = new Dictionary<string, object>
                    {
                        ["setKind"] = setKind,
                        ["declarationId"] = declarationId,
                        ["previousDeclarationId"] = previousId,
                        ["storageElementId"] = stored != null ? stored.Storage.Id.GetValue().ToString() : null,
                        ["willCreateStorage"] = stored == null,
                        ["chars"] = given.Length,
                        ["schemaGuid"] = DeclarationStorePolicy.SchemaGuid,
                    };
                    Result = plan.Complete();
                    return;
                }

                // storageId stays null if Write throws, and the envelope then lists no element.
                string storageId = null;
                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionOpened = true;
                    // The collector is installed right after Start so it gathers the failures
                    // raised while this transaction is active.
                    processor = FidelityFailureCollector.Install(transaction);
                    try
                    {
                        // Passes the existing element, or null when none was found, and gets back
                        // the element that now holds the text.
                        DataStorage written = ProjectDeclarationStore.Write(_doc, stored?.Storage, given);
                        storageId = written.Id.GetValue().ToString();
                        // The read-back happens inside the still-open transaction, before any
                        // commit, so a mismatch can still prevent the commit.
                        StoredDeclaration readBack = ProjectDeclarationStore.ReadBack(written);
                        // A null read-back means no entity of the declaration schema was found.
                        // The expected hash is recorded with no actual value and READBACK_MISMATCH
                        // is raised into the ledger that CommitOrRollBack receives.
                        if (readBack == null)
                        {
                            ledger.AddRow(storageId, "DeclarationJson.sha256", DeclarationStorePolicy.Sha256Hex(given), null, null, null, false);
                            ledger.Raise("READBACK_MISMATCH",
                                "DeclarationJson: no entity of the declaration schema could be read back from element " + storageId + ".",
                                storageId, null, "DeclarationJson", null, null, null, null, null);
                        }
                        else
                        {
                            // The hashes are over the raw texts, not the canonical forms, so the
                            // stored compact text must come back character for character.
                            ledger.CheckString(storageId, "DeclarationJson.sha256",
                                DeclarationStorePolicy.Sha256Hex(given), DeclarationStorePolicy.Sha256Hex(readBack.Json), null);
                            ledger.CheckNumber(storageId, "SchemaVersion", DeclarationStorePolicy.SchemaVersion, readBack.SchemaVersion,
                                null, "count", FidelityQuantity.Other, null, null);
                        }
                        // The commit decision rests with CommitOrRollBack and the ledger, and its
                        // result decides Committed and storageElementId below.
                        transactionCommitted = StrictParameterWrite.CommitOrRollBack(transaction, ledger);
                    }
                    catch (Exception)
                    {
                        // Rolls back only if the transaction is still open, then rethrows so the
                        // outer catch builds the failure envelope.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                var envelope = new FidelityEnvelope(ledger)
                {
                    Committed = transactionCommitted,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionOpened, transactionCommitted),
                    Ms = sw.ElapsedMilliseconds,
                };
                // The element id is listed only when the write was committed.
                if (transactionCommitted && storageId != null)
                    envelope.ElementIds.Add(storageId);
                envelope.AddWarnings(warnings);
                envelope.AbsorbCaptured(processor?.All, 60);
                envelope.Extras["action"] = action;
                envelope.Extras["setKind"] = setKind;
                envelope.Extras["declarationId"] = declarationId;
                envelope.Extras["previousDeclarationId"] = previousId;
                // A rolled-back write reports no storage element id even though storageId was
                // assigned.
                envelope.Extras["storageElementId"] = transactionCommitted ? storageId : null;
                envelope.Extras["schemaGuid"] = DeclarationStorePolicy.SchemaGuid;
                Result = envelope.Complete();
            }
            catch (Exception ex)
            {
                // manage_project_declaration mutates only on "set"; a failed set (or any
                // action that opened a transaction) reports through the fidelity envelope.
                sw.Stop();
                // A failed set reports through a fidelity envelope even when it failed before any
                // transaction, such as on a checkout conflict. Other actions get a plain
                // dictionary, and their action is null when NormalizeAction itself threw.
                if (action == DeclarationStorePolicy.ActionSet || transactionOpened)
                {
                    var failed = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionOpened, false),
                        Ms = sw.ElapsedMilliseconds,
                        Error = ex.Message,
                    };
                    failed.AddWarnings(warnings);
                    failed.AbsorbCaptured(processor?.All, 60);
                    failed.Extras["action"] = action;
                    Result = failed.Complete();
                }
                else
                {
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["action"] = action,
                        ["error"] = ex.Message,
                        ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings
                    };
                }
            }
            finally
            {
                // Signalling in finally releases the waiting caller on success, on failure and on
                // each early return.
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------- get -------

        private object Get(Stopwatch sw, List<string> warnings)
        {
            // Get reads through the same FindAll as set, so both act on the same first element.
            List<StoredDeclaration> all = ProjectDeclarationStore.FindAll(_doc, warnings);
            StoredDeclaration stored = all.FirstOrDefault();
            if (all.Count > 1)
                warnings.Add(all.Count + " DataStorage elements hold a declaration ("
                    + string.Join(", ", all.Select(f => f.Storage.Id.GetValue())) + "); the first ("
                    + stored.Storage.Id.GetValue() + ") is returned.");

            sw.Stop();
            // A missing declaration still gives ok true with found false, storageElementCount 0
            // and the schema GUID this handler writes.
            var reply = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["action"] = DeclarationStorePolicy.ActionGet,
                ["found"] = stored != null,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["schemaGuid"] = stored?.SchemaGuid ?? DeclarationStorePolicy.SchemaGuid,
                ["storageElementCount"] = all.Count
            };
            if (stored == null) return reply;

            reply["storageElementId"] = stored.Storage.Id.GetValue().ToString();
            reply["schemaVersion"] = stored.SchemaVersion;
            reply["declarationJson"] = stored.Json;
            // A stored body that does not parse is still returned as raw text in declarationJson;
            // declaration is set to null and canonicalSha256 is left out.
            try
            {
                reply["declaration"] = DeclarationStorePolicy.ParseStrict(stored.Json);
                reply["canonicalSha256"] = DeclarationStorePolicy.DeclarationId(stored.Json);
            }
            catch (Exception ex)
            {
                reply["declaration"] = null;
                warnings.Add("The stored DeclarationJson is not parseable JSON (" + ex.Message
                    + "); it is returned verbatim in declarationJson.");
            }
            return reply;
        }

        // ---------------------------------------------------------------- validate --

        private object Validate(Stopwatch sw, string given)
        {
            // Pure policy: the shape was checked by DeclarationText (a JSON object, within
            // the size limit); the rule itself is the server's.
            sw.Stop();
            // given is never null here, because DeclarationText throws for validate without a
            // declaration. chars is the length of the compact text that set would store.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["action"] = DeclarationStorePolicy.ActionValidate,
                ["valid"] = true,
                ["checked"] = "one JSON object within the size limit; the schema check is the server's",
                ["canonicalSha256"] = DeclarationStorePolicy.DeclarationId(given),
                ["chars"] = given.Length,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = new List<string>()
            };
        }

        // ---------------------------------------------------------------- diff ------

        private object Diff(Stopwatch sw, List<string> warnings, string given)
        {
            var all = ProjectDeclarationStore.FindAll(_doc, warnings);
            var stored = all.FirstOrDefault();
            // The stopwatch stops before the comparison runs, so ms leaves out the diff time.
            sw.Stop();
            var reply = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["action"] = DeclarationStorePolicy.ActionDiff,
                ["stored"] = stored != null,
                ["givenCanonicalSha256"] = DeclarationStorePolicy.DeclarationId(given),
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings
            };
            // With nothing stored, identical is false and the differences list is empty, rather
            // than every path being listed as added.
            if (stored == null)
            {
                reply["identical"] = false;
                reply["differences"] = new List<object>();
                reply["differenceCount"] = 0;
                warnings.Add("No declaration is stored in this model; nothing to compare with. Use action 'set' to store one.");
                return reply;
            }
            if (all.Count > 1)
                warnings.Add(all.Count + " DataStorage elements hold a declaration; the first ("
                    + stored.Storage.Id.GetValue() + ") is compared.");

            // TryId gives null here for a corrupt stored body, and the Diff call below then fails
            // on the same text.
            reply["storedCanonicalSha256"] = TryId(stored.Json);
            int total;
            List<DeclarationStorePolicy.DiffEntry> entries;
            // given has already parsed once in DeclarationText, so a failure here comes from the
            // stored text.
            try { entries = DeclarationStorePolicy.Diff(stored.Json, given, out total); }
            catch (Exception ex)
            {
                reply["identical"] = false;
                reply["differences"] = new List<object>();
                reply["differenceCount"] = 0;
                warnings.Add("The stored DeclarationJson is not parseable JSON (" + ex.Message
                    + "), so it cannot be compared path by path.");
                return reply;
            }
            // identical means no path differs, which is the same as both canonical texts being
            // equal.
            reply["identical"] = total == 0;
            reply["differenceCount"] = total;
            reply["differences"] = entries.Select(e => e.ToDictionary()).ToList();
            // With 250 differences, 200 are listed and the warning reports 50 more.
            if (total > entries.Count)
                warnings.Add((total - entries.Count) + " more difference(s) not listed (the list holds "
                    + DeclarationStorePolicy.MaxDiffEntries + ").");
            return reply;
        }

        // ---------------------------------------------------------------- internals -

        /// <summary>DeclarationId of a stored body that may be corrupt — null rather than a failure.</summary>
        private static string TryId(string json)
        {
            // Any parse or hashing failure yields null, so a corrupt stored body leaves only the
            // identity field empty instead of failing the request.
            try { return DeclarationStorePolicy.DeclarationId(json); }
            catch (Exception) { return null; }
        }

    }
}
