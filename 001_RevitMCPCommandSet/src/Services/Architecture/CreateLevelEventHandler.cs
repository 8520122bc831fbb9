/*
 * Creates levels from a list of names and elevations (millimetres) in one transaction, or only
 * checks them on a dry run. A blank name, a non-finite elevation, a name used twice in the call
 * or one the model already has is refused before anything is written. Result is the fidelity
 * envelope with the new level ids; each level's name and elevation are read back after the
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Architecture;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Architecture
{
    /// <summary>Creates levels (create_level step of an MEP IR run).</summary>
    public class CreateLevelEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// The same name labels the transaction and is passed to TxnLabel in both the success
        /// envelope and the error envelope, so both report the same transaction.
        /// </summary>
        private const string TransactionName = "MCP:create_level";
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// This starts as an empty list, and SetParameters swaps a null argument for an empty one.
        /// An Execute with no levels therefore fails the Count check with a clear message instead
        /// of a null dereference.
        /// </summary>
        private List<LevelInfo> _levels = new List<LevelInfo>();
        private bool _dryRun;
        /// <summary>
        /// Strict mode stays on until SetParameters sets it; the flag only reaches the
        /// FidelityLedger built in Execute.
        /// </summary>
        private bool _strict = true;

        /// <summary>The envelope, set by Execute.</summary>
        public object Result { get; private set; }

        /// <summary>
        /// Only the completion signal is cleared; the stored levels, flags and Result are left as
        /// they are.
        /// </summary>
        public void ResetCompletion() => _resetEvent.Reset();

        public void SetParameters(List<LevelInfo> levels, bool dryRun, bool strict)
        {
            _levels = levels ?? new List<LevelInfo>();
            _dryRun = dryRun;
            _strict = strict;
            // Clearing the signal here makes a later WaitForCompletion block until this run's
            // Execute sets it again.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var ledger = new FidelityLedger(_strict);
            // These flags record how far the transaction got, so the error envelope can report
            // whether one was opened before the failure.
            bool started = false, committed = false;
            var ids = new List<string>();
            try
            {
                Document doc = uiapp.ActiveUIDocument.Document;
                if (_levels.Count == 0) throw new ArgumentException("create_level needs at least one level in data[].");
                // Existing level names are compared ignoring case, so a request for "level 1"
                // clashes with a model level named "Level 1".
                var existing = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every entry is validated before any transaction starts, so one bad entry means
                // nothing is written. A dry run raises the same errors as a real run.
                for (int i = 0; i < _levels.Count; i++)
                {
                    var l = _levels[i];
                    // The name is trimmed before every check, so " L2 " and "L2" count as the same
                    // name.
                    string name = l?.Name?.Trim();
                    if (string.IsNullOrEmpty(name)) throw new ArgumentException($"data[{i}].name is required.");
                    if (double.IsNaN(l.Elevation) || double.IsInfinity(l.Elevation))
                        throw new ArgumentException($"data[{i}].elevation must be a finite number (mm).");
                    // HashSet.Add returns false for a name already seen in this call, which
                    // catches duplicates within the request.
                    if (!seen.Add(name)) throw new ArgumentException($"data[{i}].name '{name}' is given twice in this call.");
                    if (existing.Contains(name)) throw new ArgumentException($"data[{i}].name '{name}': the model already has a level of that name.");
                }

                // A dry run skips creation, so its envelope carries no ids and Committed stays
                // false.
                if (!_dryRun)
                {
                    var created = new List<(Level level, LevelInfo info)>();
                    using (var t = new Transaction(doc, TransactionName))
                    {
                        t.Start();
                        started = true;
                        foreach (var l in _levels)
                        {
                            // Elevations arrive in millimetres and are converted for Level.Create;
                            // the name is set after creation.
                            Level level = Level.Create(doc, ParameterUnitHelper.MillimetersToFeet(l.Elevation));
                            level.Name = l.Name.Trim();
                            created.Add((level, l));
                        }
                        // If Commit returns any status other than Committed, the read-back below
                        // is skipped and no ids are reported.
                        committed = t.Commit() == TransactionStatus.Committed;
                    }
                    // Read-back runs only after commit, so the ledger compares each requested
                    // value with what the model actually kept.
                    if (committed)
                        foreach (var (level, info) in created)
                        {
                            string id = StrictParameterWrite.IdOf(level);
                            ids.Add(id);
                            ledger.CheckString(id, "name", info.Name.Trim(), level.Name);
                            // Elevation is compared in millimetres, and the raw value in feet is
                            // passed alongside.
                            ledger.CheckNumber(id, "elevation", info.Elevation,
                                ParameterUnitHelper.FeetToMillimeters(level.Elevation), level.Elevation, "mm", FidelityQuantity.Length);
                        }
                }

                var envelope = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    DryRun = _dryRun,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, started, committed),
                    Ms = stopwatch.ElapsedMilliseconds
                };
                envelope.ElementIds.AddRange(ids);
                Result = envelope.Complete();
            }
            catch (Exception ex)
            {
                // The error envelope reuses the same ledger, so any rows recorded before the
                // exception are kept; DryRun is not set on this path.
                var error = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, started, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = ex.Message
                };
                Result = error.Complete();
            }
            finally
            {
                // Setting the signal in finally releases a waiting caller whether Execute succeeds
                // or throws.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// This returns false if Execute has not signalled within the timeout.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Create Level";
    }
}
