/*
 * Runs on Revit's external-event thread to build a read-only health report of the active document.
 * The report covers warnings grouped by description text, worksharing and phase facts, counts of
 * elements that writes can disturb, and sheet and viewport counts. A caller calls SetParameters,
 * which clears the completion signal, then raises the event so Revit runs Execute, then blocks in
 * WaitForCompletion until Execute signals from its finally block. Result then holds either the
 * report dictionary or an anonymous error object with ok false. Most collectors have their own try
 * block or go through CountSafe, so one failing query adds a line to the shared warnings list
 * instead of aborting the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// External event handler for Check Model Health.
    /// 
    /// CORRECTNESS MODE. Every figure this returns is a fact a write tool is forbidden to compute for
    /// itself. An exception escaping to Revit's command loop is a hang, so every collector that can
    /// throw (CAD imports, design options, phases on an odd model) is isolated: one failure cannot cost
    /// the caller the worksharing or phase answer it came for.
    /// </summary>
    public class CheckModelHealthEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Completion signal shared by the Revit thread and the waiting caller. It starts
        /// unsignalled, is cleared by SetParameters or ResetCompletion, and is set only in
        /// Execute's finally, so a waiter wakes whether the report succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Assigned only at the start of Execute, so the two properties below resolve against
        /// whichever document is active when the event runs; reading them before any Execute
        /// dereferences null.
        /// </summary>
        private UIApplication _uiApp;

        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Reset the completion so the same instance can be reused. <see cref="ICompletionReset"/>.
        /// </summary>
        public void ResetCompletion() => _resetEvent.Reset();

        public ModelHealthRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Holds either a string-keyed dictionary report or an anonymous error object, so consumers
        /// must branch on the ok member.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Set the parameters for the external event.
        /// </summary>
        /// <param name="data">The request data.</param>
        public void SetParameters(ModelHealthRequestInfo data)
        {
            RequestData = data;
            // Clearing here keeps a signal left over from a previous run from making the next
            // WaitForCompletion return at once.
            _resetEvent.Reset();
        }

        /// <summary>
        /// These bound how many distinct warning types are listed, not how many warnings are
        /// counted.
        /// </summary>
        private const int DefaultMaxWarnings = 100;
        private const int MaxMaxWarnings = 1000;

        /// <summary>
        /// The external event entry point from the Revit UI thread.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();

            try
            {
                // A missing request is treated as an all-defaults request instead of failing.
                var data = RequestData ?? new ModelHealthRequestInfo();
                var maxWarnings = data.MaxWarnings ?? DefaultMaxWarnings;
                // A value of 0 or below silently becomes 100, while 5000 becomes 1000 and leaves a
                // note explaining the cap.
                if (maxWarnings <= 0) maxWarnings = DefaultMaxWarnings;
                if (maxWarnings > MaxMaxWarnings)
                {
                    warnings.Add($"maxWarnings {maxWarnings} exceeds the handler cap; using {MaxMaxWarnings}.");
                    maxWarnings = MaxMaxWarnings;
                }
                // The flag is nullable, so only an explicit true turns on element ID collection.
                bool withIds = data.IncludeFailingElementIds == true;

                // ---------------- model warnings -------------------------------------
                IList<FailureMessage> all;
                try
                {
                    all = _doc.GetWarnings();
                }
                catch (Exception ex)
                {
                    // An empty list lets the grouping and totals below run with zero, while the
                    // note keeps an unreadable model from passing as clean.
                    all = new List<FailureMessage>();
                    warnings.Add(
                        $"Document.GetWarnings() failed: {ex.Message}. The warning section below is EMPTY because it could not be read, NOT because the model is clean.");
                }
                int totalWarnings = all.Count;

                // Ordinal keys keep descriptions that differ only in case as separate groups.
                var byDescription = new Dictionary<string, GroupAcc>(StringComparer.Ordinal);
                foreach (var fm in all)
                {
                    string description;
                    try { description = fm.GetDescriptionText(); }
                    catch { description = "(description unavailable)"; }
                    // All blank descriptions share one bucket under a fixed label.
                    if (string.IsNullOrWhiteSpace(description)) description = "(empty description)";

                    if (!byDescription.TryGetValue(description, out var acc))
                    {
                        acc = new GroupAcc();
                        // Severity comes from the first message seen for a description; later
                        // messages with the same text never change it.
                        try { acc.Severity = fm.GetSeverity().ToString(); } catch { acc.Severity = null; }
                        byDescription[description] = acc;
                    }
                    acc.Count++;

                    // The outer check skips messages once a group is full and the inner break
                    // stops partway through one. With three messages of 30 elements each, the
                    // first adds 30, the second adds 20 and stops, and the third is skipped.
                    // Repeats across messages are not removed.
                    if (withIds && acc.ElementIds.Count < MaxIdsPerType)
                    {
                        try
                        {
                            foreach (var id in fm.GetFailingElements())
                            {
                                if (acc.ElementIds.Count >= MaxIdsPerType) break;
                                acc.ElementIds.Add(id.GetValue());
                            }
                        }
                        catch { /* some messages cannot list their elements */ }
                    }
                }

                // Groups are ranked by count, largest first, and cut to maxWarnings. The
                // failingElementIds key is always present and is null when IDs were not requested.
                var byType = byDescription
                    .OrderByDescending(kv => kv.Value.Count)
                    .Take(maxWarnings)
                    .Select(kv => (object)new Dictionary<string, object>
                    {
                        ["description"] = kv.Key,
                        ["count"] = kv.Value.Count,
                        ["severity"] = kv.Value.Severity,
                        ["failingElementIds"] = withIds ? kv.Value.ElementIds : null
                    })
                    .ToList();

                // The note appears only when types were dropped; the total still counts every
                // warning.
                if (byDescription.Count > maxWarnings)
                    warnings.Add(
                        $"{byDescription.Count} DISTINCT warning types exist; the {maxWarnings} most numerous are listed. totalWarnings ({totalWarnings}) is the true total and is NOT truncated.");

                // ---------------- worksharing + phases: the both-wrong-either-way traps ----
                bool isWorkshared = false;
                // If the flag cannot be read, the model is treated as not workshared, which also
                // skips the workset listing and its warning.
                try { isWorkshared = _doc.IsWorkshared; } catch { isWorkshared = false; }

                var worksetNames = new List<string>();
                if (isWorkshared)
                {
                    try
                    {
                        // Only user worksets are listed, sorted by name; system and view worksets
                        // are excluded.
                        worksetNames = new FilteredWorksetCollector(_doc)
                            .OfKind(WorksetKind.UserWorkset)
                            .ToWorksets()
                            .Select(w => w.Name)
                            .OrderBy(n => n)
                            .ToList();
                    }
                    catch (Exception ex) { warnings.Add($"Worksets could not be listed: {ex.Message}"); }

                    // This warning is added for any workshared model, even when the workset names
                    // could not be listed.
                    warnings.Add(
                        "This model is WORKSHARED. Elements created by any write tool land in the ACTIVE workset, which is whatever the " +
                        "user last selected - not a workset we choose. Confirm the active workset before a bulk create, or the new work " +
                        "ends up somewhere the team does not expect.");
                }

                var phaseNames = new List<string>();
                try { foreach (Phase p in _doc.Phases) phaseNames.Add(p.Name); }
                catch (Exception ex) { warnings.Add($"Phases could not be listed: {ex.Message}"); }

                // A model with one phase gets no phase warning.
                if (phaseNames.Count > 1)
                    warnings.Add(
                        $"This model has {phaseNames.Count} phases ({string.Join(", ", phaseNames)}). A retrofit IS a phasing exercise: new work " +
                        "created on the wrong phase will not appear on the right drawings. No tool in this catalog sets phase today - it is " +
                        "inherited from the active view.");

                // ---------------- composition: what the tools could easily disturb -----
                int inPlaceFamilies = CountSafe(() => new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Count(fi => fi.Symbol?.Family != null && fi.Symbol.Family.IsInPlace), "in-place families", warnings);

                // On failure both figures become -1 together, so neither can be read as zero;
                // imports are whatever is not linked.
                int cadImports = 0, cadLinks = 0;
                try
                {
                    var imports = new FilteredElementCollector(_doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
                    cadLinks = imports.Count(i => i.IsLinked);
                    cadImports = imports.Count - cadLinks;
                }
                catch (Exception ex)
                {
                    cadImports = -1; cadLinks = -1;
                    warnings.Add($"CAD imports could not be counted: {ex.Message}. Both CAD figures are reported as -1, which means UNKNOWN, not zero.");
                }

                // A -1 from a failed count does not trigger this warning.
                if (cadImports > 0)
                    warnings.Add(
                        $"{cadImports} CAD file(s) are IMPORTED (not linked). Imported CAD is exploded geometry inside the project and is a " +
                        "common source of both warnings and slow regeneration.");

                // Counts Group elements, reported under groupInstances, or -1 if the collector
                // throws.
                int groups = CountSafe(() => new FilteredElementCollector(_doc).OfClass(typeof(Group)).GetElementCount(), "groups", warnings);

                int designOptions = CountSafe(() => new FilteredElementCollector(_doc).OfClass(typeof(DesignOption)).GetElementCount(), "design options", warnings);
                // As with CAD, a -1 here is not greater than zero, so an unreadable count raises
                // no design-option warning.
                if (designOptions > 0)
                    warnings.Add(
                        $"{designOptions} design option(s) exist. Elements in a non-primary option are invisible to most queries, so both " +
                        "a read and a write may be seeing only part of the model.");

                int revitLinks = CountSafe(() => new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(), "Revit links", warnings);

                // ---------------- documentation ----------------------------------------
                int viewportsOnSheets = 0;
                // Counts Viewport elements, which is what the report calls views placed on sheets.
                try { viewportsOnSheets = new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).GetElementCount(); }
                catch (Exception ex) { warnings.Add($"Viewports could not be counted: {ex.Message}"); }

                int sheets = CountSafe(
                    () => new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).GetElementCount(),
                    "sheets", warnings);

                // Stopped before the result is assembled, so ms covers the collection work only.
                sw.Stop();
                // lastCommandDiagnostics is parsed from a JSON string held by another class, so it
                // is nested as structured data rather than embedded as a string.
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["documentTitle"] = SafeTitle(),
                    ["lastCommandDiagnostics"] = Newtonsoft.Json.JsonConvert.DeserializeObject(RevitMCPCommandSet.Utils.HeadlessCommandHandler.LastReportJson),
                    ["modelWarnings"] = new Dictionary<string, object>
                    {
                        ["total"] = totalWarnings,
                        ["distinctTypes"] = byDescription.Count,
                        ["returnedTypes"] = byType.Count,
                        ["byType"] = byType
                    },
                    ["writeSafety"] = new Dictionary<string, object>
                    {
                        ["isWorkshared"] = isWorkshared,
                        ["worksets"] = worksetNames,
                        ["phases"] = phaseNames,
                        ["designOptionCount"] = designOptions
                    },
                    ["composition"] = new Dictionary<string, object>
                    {
                        ["inPlaceFamilyInstances"] = inPlaceFamilies,
                        ["cadImports"] = cadImports,
                        ["cadLinks"] = cadLinks,
                        ["revitLinkInstances"] = revitLinks,
                        ["groupInstances"] = groups
                    },
                    ["documentation"] = new Dictionary<string, object>
                    {
                        ["sheets"] = sheets,
                        // Views placed on sheets. The rest of the views in the model may be ANYTHING,
                        // so this is deliberately not described as "unplaced views".
                        ["viewsPlacedOnSheets"] = viewportsOnSheets
                    }
                };
            }
            catch (Exception ex)
            {
                // Revit gives no error surface for an unhandled exception in this handler; it just
                // stops and leaves the caller waiting. Catch everything and hand back a structured
                // error instead.
                sw.Stop();
                // The warnings gathered before the exception are kept, so partial diagnostics
                // still reach the caller.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Setting in finally wakes the waiter on both the success and the error path.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Run one collector in isolation. A count that cannot be read is reported -1, which means
        /// UNKNOWN. Reporting 0 there would be the very false negative this tool exists to prevent.
        /// </summary>
        private static int CountSafe(Func<int> f, string label, List<string> warnings)
        {
            // Deferred LINQ enumeration runs inside f, so exceptions thrown while iterating a
            // collector are caught here too.
            try { return f(); }
            catch (Exception ex)
            {
                warnings.Add($"Could not count {label}: {ex.Message}. That figure is reported as -1, which means UNKNOWN, not zero.");
                return -1;
            }
        }

        /// <summary>
        /// Each warning group keeps at most this many failing element IDs.
        /// </summary>
        private const int MaxIdsPerType = 50;

        private string SafeTitle()
        {
            // An unreadable title becomes null rather than failing the whole report.
            try { return _doc.Title; } catch { return null; }
        }

        /// <summary>Per-warning-type accumulator.</summary>
        private class GroupAcc
        {
            /// <summary>
            /// Number of warnings with this description.
            /// </summary>
            public int Count;
            /// <summary>
            /// Severity name of the first message seen, or null if it could not be read.
            /// </summary>
            public string Severity;
            /// <summary>
            /// Raw ID values of failing elements, capped at MaxIdsPerType and filled only when IDs
            /// were requested.
            /// </summary>
            public readonly List<long> ElementIds = new List<long>();
        }

        /// <summary>
        /// Block until the external event has executed; returns whether it completed within the timeout.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false on timeout. SetParameters does not clear Result, so after a false
            // return Result may still hold an earlier run's value.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Get the name of the event handler.
        /// </summary>
        public string GetName()
        {
            // Display name Revit reports for this external event.
            return "Check Model Health";
        }
    }
}
