/*
 * Adds a fixed set of text provenance parameters to the open model as instance parameters on up to
 * 21 built-in categories. Execute first drops categories that are missing or cannot take bound
 * parameters. It then refuses name, data-type or type-binding conflicts and classifies each
 * parameter, all before any change, so a refusal leaves the model untouched. A dry run reports
 * that plan and stops; otherwise one transaction creates definitions through a temporary
 * shared-parameter file, inserts or re-inserts the bindings, restores the application's
 * shared-parameter filename, reads every binding back into the ledger and lets the ledger decide
 * commit or rollback. The caller sets parameters, raises the external event and waits on the reset
 * event, which Execute always signals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.Parameters;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.Parameters
{
    /// <summary>
    /// Creates the Gardetec provenance shared parameters and binds them as instance
    /// parameters to their target categories. The decisions (what to bind to,
    /// which conflicts to refuse) come from <see cref="SharedParameterBindingRules"/>.
    /// Here is only the Revit call sequence: register a throwaway shared-parameter
    /// file (the only way to get an <see cref="ExternalDefinition"/> carrying a
    /// fixed GUID), create the definitions, merge the binding, verify by re-read,
    /// and put the client's shared-parameter file selection back.
    /// </summary>
    public class BindSharedParametersEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used both to open the transaction and to build the transaction label in the success and
        /// error envelopes.
        /// </summary>
        private const string TransactionName = "MCP:bind_shared_parameters";

        /// <summary>The 21 target categories, in one place.</summary>
        internal static readonly BuiltInCategory[] RequiredCategories = new[]
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Railings,
            BuiltInCategory.OST_Roofs, BuiltInCategory.OST_StairsRailing,
            BuiltInCategory.OST_Parking, BuiltInCategory.OST_Areas,
            BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_ShaftOpening, BuiltInCategory.OST_CurtaWallPanels,
            BuiltInCategory.OST_GenericModel,
        };

        /// <summary>
        /// Starts unsignalled; SetParameters and ResetCompletion clear it, and Execute sets it in
        /// its finally block so a waiting caller is released even after a failure.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() { _resetEvent.Reset(); }

        /// <summary>
        /// Read once per Execute; when null, a default-constructed info object is used instead.
        /// </summary>
        public BindSharedParametersInfo BindData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(BindSharedParametersInfo data)
        {
            BindData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            // Stored first because _uiDoc and _doc read the active document through it.
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            // The ledger collects every read-back check; its Strict flag is taken from the request
            // before any check is recorded.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector collector = null;
            bool transactionWasStarted = false;
            bool committed = false;
            var committedIds = new List<string>();
            var skipped = new List<object>();   // {category, reason}
            // Stays true on paths that never change the shared-parameter filename, such as a dry
            // run or a run needing no new definitions.
            bool restoredFilename = true;

            try
            {
                var p = BindData ?? new BindSharedParametersInfo();
                ledger.Strict = p.Strict;

                var doc = _doc;
                var app = uiapp.Application;
                // ---- which of the target categories exist / may carry object data ----
                var categories = new List<Category>();
                // Each target category is resolved independently, so one failure only adds a
                // skipped entry and a warning rather than stopping the run.
                foreach (var bic in RequiredCategories)
                {
                    Category c;
                    try { c = Category.GetCategory(doc, bic); }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is ArgumentException || ex is InvalidOperationException)
                    {
                        // Skip it visibly; binding the rest is still worthwhile.
                        skipped.Add(new { category = bic.ToString(), reason = $"Category.GetCategory failed: {ex.Message}" });
                        warnings.Add($"{bic}: skipped, Category.GetCategory failed ({ex.Message}).");
                        continue;
                    }
                    if (c == null)
                    {
                        skipped.Add(new { category = bic.ToString(), reason = "this document has no such category" });
                        warnings.Add($"{bic}: skipped, this document has no such category.");
                        continue;
                    }
                    if (!c.AllowsBoundParameters)
                    {
                        skipped.Add(new { category = bic.ToString(), reason = "Category.AllowsBoundParameters is false" });
                        warnings.Add($"{bic}: skipped, Category.AllowsBoundParameters is false; provenance cannot be written to its elements.");
                        continue;
                    }
                    categories.Add(c);
                }
                // This throw lands in the outer catch before any transaction exists, so the error
                // envelope reports no transaction and only the skipped list.
                if (categories.Count == 0)
                    throw new InvalidOperationException("None of the target categories accepts bound parameters in this document; nothing can be bound.");

                // Category ids are compared as long values from here on: requiredIds drives the
                // decisions and the read-back, and byId turns ids back into names for reports.
                var requiredIds = categories.Select(c => c.Id.GetValue()).ToList();
                var byId = categories.ToDictionary(c => c.Id.GetValue());

                // ---- refuse a same-NAME but differently-KEYED project ----
                // A project already carrying a parameter of the same name with some OTHER
                // GUID must not get a second definition of that name.
                RefuseNameConflicts(doc);

                // ---- analyse each parameter (no mutation yet) ----
                var plan = new List<ParamPlan>();
                // Every parameter is analysed before anything is written, so a type or data-type
                // conflict on any one of them aborts the whole run with nothing changed.
                foreach (var cp in GardetecParameterGuids.All)
                    plan.Add(Analyse(doc, cp, requiredIds, byId));

                // ===== dry run: no Transaction at all, no client state touched =====
                if (p.DryRun)
                {
                    stopwatch.Stop();
                    var dry = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = stopwatch.ElapsedMilliseconds,
                    };
                    dry.AddWarnings(warnings);
                    // The plan reports, per parameter, the chosen action and the required
                    // categories it still lacks; wouldWrite is true when any parameter needs an
                    // action other than NoChange.
                    dry.Extras["plan"] = new
                    {
                        parameters = plan.Select(pl => (object)new
                        {
                            name = pl.Parameter.Name,
                            guid = pl.Parameter.Guid.ToString(),
                            action = pl.Decision.Action.ToString(),
                            missingCategories = pl.Decision.MissingCategoryIds.Select(id => byId[id].Name).ToList(),
                            existingElementId = pl.Existing == null ? null : pl.Existing.Id.GetValue().ToString(),
                        }).ToList(),
                        categories = categories.Select(c => c.Name).ToList(),
                        skippedCategories = skipped,
                        wouldWrite = plan.Any(pl => pl.Decision.Action != BindAction.NoChange),
                    };
                    Result = dry.Complete();
                    return;                   // a dry run is never committed true
                }

                // ================= the ONLY Revit mutation: one Transaction =================
                using (var t = new Transaction(doc, TransactionName))
                {
                    t.Start();
                    transactionWasStarted = true;
                    // Collect warnings from the first call, not just annotate a failure on the way out.
                    collector = FidelityFailureCollector.Install(t);

                    try
                    {
                        // Captured before any change so the finally block can put it back and the
                        // comparison afterwards can prove it was restored.
                        var originalSharedFilename = app.SharedParametersFilename;
                        string tempFile = null;
                        string restoreError = null;
                        string finalSharedFilename;
                        try
                        {
                            // Only Create and BindExisting insert a fresh definition; Widen
                            // re-inserts the definition already in the model and NoChange does
                            // nothing, so a run with only those never touches the shared-parameter
                            // file setting.
                            bool needsDefinitions = plan.Any(pl =>
                                pl.Decision.Action == BindAction.Create ||
                                pl.Decision.Action == BindAction.BindExisting);
                            if (needsDefinitions)
                            {
                                var tempDir = Path.GetTempPath();
                                var tempPrefix = "gardetec-shared-params-";
                                // A new GUID in the name keeps concurrent or leftover temporary
                                // files from colliding.
                                tempFile = Path.Combine(tempDir, tempPrefix + Guid.NewGuid().ToString("N") + ".txt");
                                File.WriteAllText(tempFile, SharedParameterBindingRules.EmptySharedParameterFileText(), Encoding.ASCII);
                                app.SharedParametersFilename = tempFile;
                                // Revit reads the definitions from the file the application
                                // setting points at, which is why the setting is switched to the
                                // temporary file before opening it.
                                var sfile = app.OpenSharedParameterFile()
                                    ?? throw new InvalidOperationException(
                                        $"Revit could not open the temporary shared-parameter file '{tempFile}' (OpenSharedParameterFile returned null); nothing was bound.");
                                var sgroup = sfile.Groups.Create("Gardetec");
                                foreach (var pl in plan)
                                {
                                    if (pl.Decision.Action == BindAction.Create ||
                                        pl.Decision.Action == BindAction.BindExisting)
                                        pl.NewDefinition = CreateExternalDefinition(sgroup, pl.Parameter);
                                }
                            }
                            // Runs for every plan entry; ApplyBinding returns at once for
                            // NoChange.
                            foreach (var pl in plan)
                                ApplyBinding(app, doc, pl);
                        }
                        finally
                        {
                            // Put the client's shared-parameter-file selection back BEFORE deleting the
                            // temp file. A restore throw is recorded, never masks the original outcome.
                            try
                            {
                                // tempFile is non-null only once the temporary-file path was
                                // reached, so the setting is restored only when it may have been
                                // switched.
                                if (tempFile != null)
                                    app.SharedParametersFilename = originalSharedFilename;
                            }
                            catch (Exception ex) { restoreError = ex.Message; }
                            try
                            {
                                if (tempFile != null && File.Exists(tempFile)) File.Delete(tempFile);
                            }
                            catch (Exception ex)
                            {
                                warnings.Add($"The temporary shared-parameter file '{tempFile}' could not be deleted: {ex.Message}");
                            }
                        }

                        // Re-read rather than trusted: null and empty count as equal, the
                        // comparison is ordinal, and the ledger records any difference so it can
                        // weigh on the commit decision.
                        finalSharedFilename = app.SharedParametersFilename;
                        restoredFilename = string.Equals(
                            originalSharedFilename ?? "", finalSharedFilename ?? "", StringComparison.Ordinal);
                        ledger.CheckString("application", "Application.SharedParametersFilename",
                            originalSharedFilename ?? "", finalSharedFilename ?? "", "sharedParametersFilename");
                        if (restoreError != null)
                            warnings.Add($"Restoring the shared-parameter filename threw: {restoreError}");

                        // ---- verify the outcome, then decide commit/roll back ----
                        doc.Regenerate();
                        // After Regenerate each parameter is looked up again by GUID; only
                        // parameters that were acted on and now exist are listed as written ids.
                        foreach (var pl in plan)
                        {
                            VerifyBinding(doc, pl, requiredIds, byId, ledger);
                            var se = SharedParameterElement.Lookup(doc, pl.Parameter.Guid);
                            if (se != null && pl.Decision.Action != BindAction.NoChange)
                                committedIds.Add(se.Id.GetValue().ToString());
                        }
                        // The ledger's checks decide whether the transaction commits or rolls
                        // back; the returned flag is what the envelope reports.
                        committed = StrictParameterWrite.CommitOrRollBack(t, ledger);
                    }
                    catch (Exception)
                    {
                        // Rolls back only if the transaction is still open, then rethrows so the
                        // outer catch builds the error envelope.
                        if (t.GetStatus() == TransactionStatus.Started) t.RollBack();
                        throw;
                    }
                }

                stopwatch.Stop();
                var env = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionWasStarted, committed),
                    Ms = stopwatch.ElapsedMilliseconds,
                };
                // Written ids are reported only when the transaction actually committed.
                if (committed) env.ElementIds.AddRange(committedIds);
                env.AddWarnings(warnings);
                // The collector is null when the transaction never started, so the
                // null-conditional passes null in that case.
                env.AbsorbCaptured(collector?.All, 60);

                env.Extras["parameters"] = plan.Select(pl => (object)new
                {
                    name = pl.Parameter.Name,
                    guid = pl.Parameter.Guid.ToString(),
                    action = pl.Decision.Action.ToString(),
                    missingCategories = pl.Decision.MissingCategoryIds.Select(id => byId[id].Name).ToList(),
                    existingElementId = pl.Existing == null ? null : pl.Existing.Id.GetValue().ToString(),
                }).ToList();
                env.Extras["categories"] = categories.Select(c => c.Name).ToList();
                env.Extras["skippedCategories"] = skipped;
                env.Extras["sharedParametersFilenameRestored"] = restoredFilename;
                Result = env.Complete();
            }
            catch (Exception ex)
            {
                // The error envelope omits the plan and category lists because failure can happen
                // before they exist; the skipped categories found so far are still reported.
                stopwatch.Stop();
                var env = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionWasStarted, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = ex.Message,
                };
                env.AddWarnings(warnings);
                env.AbsorbCaptured(collector?.All, 60);
                env.Extras["skippedCategories"] = skipped;
                Result = env.Complete();
            }
            finally
            {
                // Signalled on every path, including dry runs and exceptions, so WaitForCompletion
                // never waits out its timeout because of an early return.
                _resetEvent.Set();
            }
        }

        /// <summary>Refuse instead of binding the same named parameter twice under another key.</summary>
        private static void RefuseNameConflicts(Document doc)
        {
            // All conflicts are gathered first and reported in one exception, so the user sees
            // every clash at once.
            var conflicts = new List<string>();
            foreach (ParameterElement pe in new FilteredElementCollector(doc).OfClass(typeof(ParameterElement)))
            {
                var cp = GardetecParameterGuids.ByName(pe.Name);
                // A parameter element whose name is not in the provenance set is ignored whatever
                // its kind.
                if (cp == null) continue;                        // not one of ours — leave it be
                var shared = pe as SharedParameterElement;
                // Same name with the matching GUID is the parameter itself and is reused; same
                // name as a plain project parameter or with another GUID counts as a conflict.
                if (shared != null && shared.GuidValue == cp.Guid) continue; // the right one — reused
                conflicts.Add($"'{pe.Name}' (element {pe.Id.GetValue()}, " +
                              (pe is SharedParameterElement s
                                  ? $"shared parameter GUID {s.GuidValue}"
                                  : "not a shared parameter") + ")");
            }
            if (conflicts.Count > 0)
                throw new InvalidOperationException(
                    $"This project already has parameter(s) named like the Gardetec provenance parameters but not with their fixed GUIDs: "
                    + string.Join("; ", conflicts)
                    + ". Rename or delete them in Manage > Project Parameters, then run bind_shared_parameters again. Nothing was changed.");
        }

        /// <summary>Classify one Gardetec parameter against the document: reuse, create, extend or refuse.</summary>
        private static ParamPlan Analyse(Document doc, GardetecParameter p,
            List<long> requiredIds, Dictionary<long, Category> requiredById)
        {
            // Looked up by fixed GUID, not by name, so a renamed copy is still found; if it exists
            // it must hold text or the run aborts.
            var existing = SharedParameterElement.Lookup(doc, p.Guid);
            var def = existing?.GetDefinition();
            if (def != null && def.GetDataType() != SpecTypeId.String.Text)
                throw new InvalidOperationException(
                    $"{p.Name} exists in this project with data type '{def.GetDataType()?.TypeId}', not text; it cannot be reused. Nothing was changed.");
            var kind = ExistingBindingKind.None;
            var existingIds = new List<long>();
            // Starts as a copy of the target categories and gains every category the parameter is
            // already bound to, so ApplyBinding can resolve merged ids that lie outside the target
            // set.
            var known = new Dictionary<long, Category>(requiredById);
            if (def != null)
            {
                // Only an instance or type binding sets the kind; any element binding contributes
                // its current categories to the decision.
                Binding b = doc.ParameterBindings[def];
                if (b is InstanceBinding) kind = ExistingBindingKind.InstanceBinding;
                else if (b is TypeBinding) kind = ExistingBindingKind.TypeBinding;
                if (b is ElementBinding eb && eb.Categories != null)
                    foreach (Category c in eb.Categories)
                    {
                        existingIds.Add(c.Id.GetValue());
                        known[c.Id.GetValue()] = c;
                    }
            }
            // The rules class picks the action from existence, binding kind, existing categories
            // and required categories; a Conflict result aborts the run with nothing changed.
            var decision = SharedParameterBindingRules.Decide(existing != null, kind, existingIds, requiredIds);
            if (decision.Action == BindAction.Conflict)
                throw new InvalidOperationException(
                    $"{p.Name} is bound as a TYPE parameter in this project; the provenance parameters must be instance parameters. Remove that binding (Manage > Project Parameters) and run bind_shared_parameters again. Nothing was changed.");
            return new ParamPlan { Parameter = p, Existing = existing, ExistingDefinition = def, Decision = decision, Known = known };
        }

        /// <summary>Create one definition through a shared-parameter file — the only way to get an ExternalDefinition carrying a chosen GUID.</summary>
        private static Definition CreateExternalDefinition(DefinitionGroup group, GardetecParameter p)
        {
            // The definition is text, carries the fixed GUID, is visible and cannot be edited by
            // users.
            var opts = new ExternalDefinitionCreationOptions(p.Name, SpecTypeId.String.Text)
            {
                GUID = p.Guid,
                UserModifiable = false,
                Visible = true,
                Description = p.Description,
            };
            return group.Definitions.Create(opts)
                   ?? throw new InvalidOperationException($"Definitions.Create returned null for {p.Name}; nothing was bound.");
        }

        /// <summary>Register one parameter as an instance binding, merging with any existing one.</summary>
        private static void ApplyBinding(Autodesk.Revit.ApplicationServices.Application app, Document doc, ParamPlan pl)
        {
            if (pl.Decision.Action == BindAction.NoChange) return;   // already exists, already right
            // The category set holds the merged ids resolved through Known, so categories already
            // bound are kept rather than dropped when the binding is replaced.
            var set = app.Create.NewCategorySet();
            foreach (var id in pl.Decision.MergedCategoryIds) set.Insert(pl.Known[id]);
            var binding = app.Create.NewInstanceBinding(set);
            var group = GroupTypeId.IdentityData;
            // Widen replaces the binding on the existing definition with ReInsert; Create and
            // BindExisting insert the newly created definition. Both use the Identity Data group,
            // and a false result throws so the transaction rolls back.
            bool ok = pl.Decision.Action == BindAction.Widen
                ? doc.ParameterBindings.ReInsert(pl.ExistingDefinition, binding, group)
                : doc.ParameterBindings.Insert(pl.NewDefinition, binding, group);
            if (!ok)
                throw new InvalidOperationException(
                    $"BindingMap.{(pl.Decision.Action == BindAction.Widen ? "ReInsert" : "Insert")} returned false for {pl.Parameter.Name}; nothing was bound.");
        }

        /// <summary>Re-read the parameter by its GUID and prove it does what was asked.</summary>
        private static void VerifyBinding(Document doc, ParamPlan pl,
            List<long> requiredIds, Dictionary<long, Category> byId,
            FidelityLedger ledger)
        {
            var name = pl.Parameter.Name;
            // Checks in order: exactly one element with the GUID, text data type, an instance
            // binding, and zero required categories missing; extra bound categories are not
            // flagged.
            var se = SharedParameterElement.Lookup(doc, pl.Parameter.Guid);
            var subject = se == null ? "none" : se.Id.GetValue().ToString();
            // When the element is missing, only the existence check is recorded, since the other
            // checks need its definition.
            ledger.CheckNumber(subject, $"{name}.exists", 1, se != null ? 1 : 0, null, "count", FidelityQuantity.Other, null, "parameters");
            if (se == null) return;
            var def = se.GetDefinition();
            // The shared parameter must hold text.
            ledger.CheckString(subject, $"{name}.dataType",
                SpecTypeId.String.Text.TypeId, def?.GetDataType()?.TypeId, "parameters");
            Binding b = def == null ? null : doc.ParameterBindings[def];
            ledger.CheckString(subject, $"{name}.binding", "InstanceBinding",
                b is InstanceBinding ? "InstanceBinding" : (b == null ? "none" : b.GetType().Name),
                "parameters");
            var have = new List<long>();
            if (b is ElementBinding eb && eb.Categories != null)
                foreach (Category c in eb.Categories) have.Add(c.Id.GetValue());
            var missing = requiredIds.Where(r => !have.Contains(r)).ToList();
            ledger.CheckNumber(subject, $"{name}.missingCategories", 0, missing.Count, null, "count", FidelityQuantity.Other, null, "categories");
            // The mismatch names each missing category, falling back to its raw id when the name
            // cannot be found.
            if (missing.Count > 0)
                ledger.Raise("READBACK_MISMATCH", $"{name} is not bound to: {string.Join(", ", missing.Select(m => byId.TryGetValue(m, out var c) ? c.Name : m.ToString()))}.", subject, "categories", $"{name}.missingCategories");
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, which defaults to ten
        /// seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Bind Shared Parameters";
        }

        /// <summary>One Gardetec parameter mid-task: decisions and captured subobjects.</summary>
        private sealed class ParamPlan
        {
            public GardetecParameter Parameter;
            public SharedParameterElement Existing;
            public Definition ExistingDefinition;
            public BindDecision Decision;
            public Definition NewDefinition;
            public Dictionary<long, Category> Known;
        }
    }
}
