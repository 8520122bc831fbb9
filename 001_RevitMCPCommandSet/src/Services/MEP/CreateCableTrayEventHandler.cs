/*
 * Creates one cable tray between two level-relative points inside a Revit external event and
 * leaves a result envelope for a caller that is waiting on it. SetParameters stores the request
 * and clears the completion signal. Execute resolves the type and level by id or name, converts
 * the points and records missing sizes in a ledger. It then either describes a plan, reports a
 * refusal, or creates the tray in a transaction, writes and verifies sizes, mark and provenance,
 * and commits or rolls back. Every path, exceptions included, sets Result and then signals, so
 * WaitForCompletion wakes when Execute ends.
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
    public class CreateCableTrayEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Names both the transaction and the Txn label in the envelope, so the reported label
        /// matches the entry Revit shows for the change.
        /// </summary>
        private const string TransactionName = "MCP:create_cable_tray";

        /// <summary>
        /// Clears only the signal and leaves TrayData and Result as they are, so a following
        /// WaitForCompletion blocks until the next Execute finishes.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public CableTrayCreationInfo TrayData { get; private set; }

        /// <summary>
        /// Starts unsignalled; only the finally block of Execute sets it, and SetParameters and
        /// ResetCompletion clear it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public object Result { get; private set; }

        private UIApplication _uiApp;
        /// <summary>
        /// _uiApp is assigned only at the start of Execute, so these properties and the lookup
        /// helpers that read them throw NullReferenceException if used before the first Execute.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Resetting here stops a wait that begins after this call from being satisfied by the
        /// previous run's signal.
        /// </summary>
        public void SetParameters(CableTrayCreationInfo data)
        {
            TrayData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;

            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // The ledger is built with true before the request is read, and Strict is overwritten
            // from the request straight after. The constructor value therefore only survives when
            // TrayData is null and the error envelope is built.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector collector = null;
            var transactionStarted = false;
            var committed = false;
            // Declared outside the transaction block so the success envelope can still report the
            // new id after the using block has disposed the transaction.
            string producedId = null;

            try
            {
                var info = TrayData ?? throw new ArgumentNullException("TrayData", "No cable tray data provided");
                ledger.Strict = info.Strict;

                // A cable tray is a 2-point linear element, so the start/end
                // position is required up front.
                if (info.StartPoint == null || info.EndPoint == null)
                    throw new ArgumentException("create_cable_tray requires both startPoint and endPoint.");

                // An id wins over a name. A supplied id or name that cannot be resolved throws
                // with a list of candidates, while null means neither was supplied.
                var trayTypeId = ResolveByIdOrName<CableTrayType>(info.TrayTypeId, info.TrayTypeName, "CableTrayType");
                if (trayTypeId == null)
                    throw new ArgumentException("create_cable_tray requires trayTypeId or trayTypeName - there is no default CableTrayType. " + CandidateList<CableTrayType>());

                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException("create_cable_tray requires levelId or levelName - there is no default level. " + CandidateList<Level>());

                // Points arrive level-relative in millimetres and are resolved
                // against the level the tray is hosted on, before any geometry
                // is created.
                var trayLevel = _doc.GetElement(levelId) as Level;
                // The cast cannot yield null here, because ResolveByIdOrName<Level> only returns
                // ids of Level elements.
                var start = LevelDatum.ToProjectFeet(info.StartPoint, trayLevel);
                var end = LevelDatum.ToProjectFeet(info.EndPoint, trayLevel);

                // Both sizes are recorded as missing whatever strict is set to. Whether that
                // blocks creation is read back through HasRefusal below, and ApplyLength still
                // receives the null value later.
                if (info.WidthMm == null)
                    ledger.Missing(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM.ToString(), "widthMm", "widthMm is required: with strict:true a size is never defaulted (docs/48 section 1.2).");
                if (info.HeightMm == null)
                    ledger.Missing(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM.ToString(), "heightMm", "heightMm is required: with strict:true a size is never defaulted (docs/48 section 1.2).");

                var provenancePlan = new ProvenanceWriter(_doc, ledger).Prepare(info.Provenance, "provenance");

                // Returns before any transaction opens, so the model is untouched. Because this
                // branch runs ahead of the refusal check, a dry run reports its plan even when
                // sizes are missing.
                if (info.DryRun)
                {
                    // In strict mode the Missing entries alone describe the gap; the type-default
                    // notice is raised only for non-strict plans.
                    if (!ledger.Strict)
                    {
                        if (info.WidthMm == null)
                            ledger.Raise("ASSUMED_TYPE_DEFAULT", "widthMm was not given: with strict:false the real call would use the type default.", null, "widthMm", BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM.ToString());
                        if (info.HeightMm == null)
                            ledger.Raise("ASSUMED_TYPE_DEFAULT", "heightMm was not given: with strict:false the real call would use the type default.", null, "heightMm", BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM.ToString());
                    }

                    sw.Stop();
                    var dry = new FidelityEnvelope(ledger) { DryRun = true, Txn = null, Ms = sw.ElapsedMilliseconds };
                    dry.AddWarnings(warnings);
                    // Reports the resolved ids as strings and the converted points in project
                    // feet, which are the same values the real path passes to CableTray.Create.
                    dry.Extras["plan"] = new
                    {
                        trayType = trayTypeId.GetValue().ToString(),
                        level = levelId.GetValue().ToString(),
                        start = new { x = start.X, y = start.Y, z = start.Z },
                        end = new { x = end.X, y = end.Y, z = end.Z },
                        size = BuildSizeParamsFeet(info)
                    };
                    // Provenance is added only when Prepare planned at least one value.
                    if (provenancePlan.Count > 0)
                        dry.Extras["provenance"] = provenancePlan.Values.ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = dry.Complete();
                    return;
                }

                // Checked only on the real path and after all validation that can throw, so a
                // refusal never opens a transaction.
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
                    // Installed straight after Start so that failures raised during creation and
                    // the parameter writes are captured for both the success and the error
                    // envelopes.
                    collector = FidelityFailureCollector.Install(transaction);
                    try
                    {
                        var tray = CreateCableTray(trayTypeId, start, end, levelId);
                        if (tray == null)
                            throw new InvalidOperationException("CableTray.Create returned null.");

                        // The id is taken before the writes but reported only after a successful
                        // commit, since a rolled-back tray no longer exists.
                        producedId = StrictParameterWrite.IdOf(tray);

                        // Gathers every write so that Verify can read them all back while the
                        // transaction is still open.
                        var writes = new StrictWriteSet();
                        StrictParameterWrite.ApplyLength(writes, ledger, tray,
                            BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, "widthMm", info.WidthMm);
                        StrictParameterWrite.ApplyLength(writes, ledger, tray,
                            BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, "heightMm", info.HeightMm);
                        StrictParameterWrite.SetMark(writes, ledger, tray, info.Mark);
                        provenancePlan.Apply(writes, tray);

                        // Size, mark and provenance are read back first, then the endpoints are
                        // checked against the requested start and end. Only after that does
                        // CommitOrRollBack choose from the ledger whether the changes are kept.
                        StrictParameterWrite.Verify(_doc, writes, ledger);
                        StrictParameterWrite.VerifyEndpoints(ledger, tray, start, end);

                        committed = StrictParameterWrite.CommitOrRollBack(transaction, ledger);
                    }
                    catch (Exception)
                    {
                        // CommitOrRollBack may already have ended the transaction. Rolling back
                        // only while it is still Started avoids calling RollBack on a finished
                        // transaction, which would replace the original exception.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        // Rethrown so the outer catch builds the error envelope with
                        // transactionStarted already true.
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
                // collector stays null when no transaction was started, and the null-conditional
                // then passes null on.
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
                // Runs on every path, including the dry-run and refusal returns and any exception,
                // so a waiting caller is always released.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// CableTray.Create(doc, CableTrayTypeId, startXYZ, endXYZ, LevelId).
        /// Sets the geometry AND the host level in one call - the
        /// position is structural, not a parameter.
        /// </summary>
        private CableTray CreateCableTray(ElementId trayTypeId, XYZ start, XYZ end, ElementId levelId)
        {
            return CableTray.Create(_doc, trayTypeId, start, end, levelId);
        }

        /// <summary>
        /// Size lengths for the dry-run plan, converted from millimetres to
        /// internal feet through ParameterUnitHelper.
        /// </summary>
        private static object BuildSizeParamsFeet(CableTrayCreationInfo info)
        {
            // Example: widthMm 300 with heightMm null gives { width ≈ 0.984 }, because 300 / 304.8
            // feet is about 0.984. With both null the size is an empty object rather than null.
            double? w = info.WidthMm == null ? (double?)null : ParameterUnitHelper.MillimetersToFeet(info.WidthMm.Value);
            double? h = info.HeightMm == null ? (double?)null : ParameterUnitHelper.MillimetersToFeet(info.HeightMm.Value);
            if (w.HasValue && h.HasValue) return new { width = w, height = h };
            if (w.HasValue) return new { width = w };
            if (h.HasValue) return new { height = h };
            return new { };
        }

        // ---- Resolution / candidates ---------------

        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // A non-blank id takes precedence, and the name is then ignored even if it would have
            // matched.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Only whole-number ids are accepted: " 42 " is trimmed and parses, but "42.0"
                // throws.
                if (!int.TryParse(idStr.Trim(), out var idValue))
                    throw new ArgumentException(label + "Id '" + idStr + "' is not a valid integer element id. " + CandidateList<T>());
                // The as-cast treats an id that exists but belongs to another class the same way
                // as an id that is not found.
                var direct = _doc.GetElement(new ElementId(idValue)) as T;
                if (direct == null)
                    throw new ArgumentException("No " + label + " found with id '" + idStr + "'. " + CandidateList<T>());
                return direct.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                var typePart = nameStr.Trim();
                // Splits at the first colon only when it is not the first character. Example:
                // "Ladder : Heavy" gives family "Ladder" and type "Heavy". Text with a leading
                // colon is compared whole, colon included, and any later colons stay in the type
                // part.
                var colonIndex = nameStr.IndexOf(':');
                if (colonIndex > 0)
                {
                    familyPart = nameStr.Substring(0, colonIndex).Trim();
                    typePart = nameStr.Substring(colonIndex + 1).Trim();
                }

                // Names are compared case-insensitively, and among duplicates the first element
                // the collector returns wins.
                var match = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase))
                            return false;
                        if (familyPart != null)
                        {
                            // When a family part is given, only ElementType instances whose
                            // FamilyName also matches can be chosen.
                            return e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                        }
                        return true;
                    });

                if (match == null)
                    throw new ArgumentException("No " + label + " named '" + nameStr + "'. " + CandidateList<T>());
                return match.Id;
            }

            // Returns null instead of throwing, so each caller can report its own required-field
            // message.
            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            // Types are listed as "Family: Name", the shape the name lookup splits, so a listed
            // entry can be sent back as a name. The list is made distinct and capped at the first
            // 20 entries in collector order.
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
        /// Returns false on timeout, and Execute may still finish and set Result afterwards.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Cable Tray";
        }
    }
}
