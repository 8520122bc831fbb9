/*
 * Handles requests to make a view active in the open Revit document, or to list the views that can
 * be opened. The caller first calls SetParameters, then raises the external event, then waits on
 * WaitForCompletion. If Execute leaves NeedsProbe true with a null Result, the caller calls
 * PrepareProbe and raises the event again. That second Execute runs Probe, which checks whether
 * the posted RequestViewChange took effect. The request, the target and previous view ids, the
 * setter error and the stopwatch live in fields so they carry across the two turns; every turn
 * signals the reset event when it ends.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Makes a view the active one: switches to a named view, a view by id, or the
    /// view a sheet shows. Touches nothing in the model, but still runs on the
    /// Revit main thread.
    ///
    /// The handler first sets <c>UIDocument.ActiveView</c> and, only when that does not
    /// take, posts the switch with <c>RequestViewChange</c> and probes afterwards,
    /// because the posted switch happens on the idle loop, not inside Execute.
    /// The probe runs as a second turn of this same handler (<see cref="PrepareProbe"/>).
    /// </summary>
    public class OpenViewEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>Cap on the ambiguous / not-found candidate lists.</summary>
        private const int MaxCandidates = 20;
        /// <summary>How many near-miss names a not_found reply suggests.</summary>
        private const int NearCandidates = 8;
        /// <summary>Cap on a list result; past this the total is still reported.</summary>
        private const int MaxList = 200;

        /// <summary>
        /// Set in the finally block of every Execute and Probe turn. SetParameters, PrepareProbe
        /// and ResetCompletion clear it before a turn, so a waiter never wakes on an older turn's
        /// signal.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Restarted only at the start of a first turn, never in a probe turn. A probe result's
        /// "ms" therefore covers both turns. Success, Refuse, ListViews and the error paths stop
        /// it.
        /// </summary>
        private readonly Stopwatch _sw = new Stopwatch();

        /// <summary>viewType strings the list filter accepts, with the Revit types each means.</summary>
        private static readonly Dictionary<string, ViewType[]> ListTypes = new Dictionary<string, ViewType[]>
        {
            { "plan", new[] { ViewType.FloorPlan, ViewType.CeilingPlan } },
            { "floorPlan", new[] { ViewType.FloorPlan } },
            { "ceilingPlan", new[] { ViewType.CeilingPlan } },
            { "3dView", new[] { ViewType.ThreeD } },
            { "section", new[] { ViewType.Section } },
            { "elevation", new[] { ViewType.Elevation } },
            { "callout", new[] { ViewType.Detail } },
            { "drafting", new[] { ViewType.DraftingView } },
            { "legend", new[] { ViewType.Legend } },
            { "schedule", new[] { ViewType.Schedule } },
            { "rendering", new[] { ViewType.Rendering } },
            { "sheet", new[] { ViewType.DrawingSheet } }
        };

        private UIApplication _uiApp;
        private OpenViewInfo _info;
        /// <summary>
        /// When true, the next Execute runs Probe instead of a new request. Probe clears it in its
        /// finally block.
        /// </summary>
        private bool _probe;
        /// <summary>Id of the view the setter targeted (long).</summary>
        private long _targetId;
        /// <summary>
        /// -1 when no view was active. It is kept across the probe turn so the probe's Success
        /// result still reports the view that was active before the switch.
        /// </summary>
        private long _previousId;
        private string _previousName;
        /// <summary>
        /// Holds the exception text from a failed direct ActiveView set. It is read in the probe
        /// turn as a warning and as part of the failure message.
        /// </summary>
        private string _setterError;

        /// <summary>
        /// Read fresh on every access, so after a switch these return the current state. _doc
        /// dereferences _uiDoc, so the null check in Execute must come before any _doc use.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public object Result { get; private set; }

        /// <summary>True when this operation must be probed in a second idle turn.</summary>
        public bool NeedsProbe { get; private set; }

        /// <summary>
        /// Clears the completion signal without touching the request or probe state.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Starts a new request. It clears the probe flag and setter error left by a previous one,
        /// so the next Execute resolves from scratch.
        /// </summary>
        public void SetParameters(OpenViewInfo info)
        {
            _info = info;
            _probe = false;
            NeedsProbe = false;
            _setterError = null;
            _resetEvent.Reset();
        }

        /// <summary>Runs the probe that checks whether the requested view is now active.</summary>
        public void PrepareProbe()
        {
            // Keeps _info, _targetId, _previous* and _setterError from the first turn. Probe needs
            // all of them.
            _probe = true;
            NeedsProbe = false;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Request turn order: validate, list or resolve, check openability, record the previous
        /// and target views, then dry run, already active, or switch. Any exception becomes an
        /// ok=false result with the message.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var warnings = new List<string>();

            try
            {
                // The probe branch returns before _sw.Restart, so the elapsed time keeps running
                // from the first turn.
                if (_probe) { Probe(warnings); return; }

                _sw.Restart();
                var info = _info ?? throw new ArgumentException("No open_view data provided.");
                if (_uiDoc == null) throw new InvalidOperationException("No document is open in Revit.");

                // List mode ignores target resolution entirely; ListViews rejects any target
                // fields given alongside it.
                if (info.List)
                {
                    Result = ListViews(info, warnings);
                    return;
                }

                object refusal;
                var view = Resolve(info, out refusal);
                // A null view always comes with a refusal object from Resolve, which becomes the
                // result as is.
                if (view == null) { Result = refusal; return; }

                var reason = NotOpenableReason(view);
                if (reason != null) { Result = Refuse("view_not_openable", reason); return; }

                var current = _uiDoc.ActiveView;
                _previousId = current != null ? current.Id.GetValue() : -1;
                _previousName = current?.Name;
                _targetId = view.Id.GetValue();
                // Ids are compared, not names, since names can repeat.
                var alreadyActive = current != null && current.Id == view.Id;

                // A dry run reports what would happen, with no switch and no transaction-state or
                // read-only check.
                if (info.DryRun)
                {
                    _sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "dryRun", true },
                        { "txn", null },
                        { "ms", _sw.ElapsedMilliseconds },
                        { "warnings", warnings },
                        { "plan", new { viewId = _targetId, viewName = view.Name, viewType = view.ViewType.ToString(), alreadyActive = alreadyActive, previousViewId = _previousId, previousViewName = _previousName }}
                    };
                    return;
                }

                // Checked before the transaction and read-only guards, so an already-active target
                // still succeeds while the document is modifiable or read-only.
                if (alreadyActive)
                {
                    Result = Success(view, "none", true, warnings);
                    return;
                }
                if (_doc.IsModifiable)
                    throw new InvalidOperationException("The document is in a transaction; the active view cannot change now. Retry when Revit is idle.");
                if (_doc.IsReadOnly)
                    throw new InvalidOperationException("The document is read-only; Revit does not allow changing its active view.");

                // The exception is captured, not thrown, so the code can still fall back to
                // RequestViewChange below.
                try { _uiDoc.ActiveView = view; }
                catch (Exception ex) { _setterError = ex.GetType().Name + ": " + ex.Message; }

                // The direct setter sometimes lands at once; verify directly rather than through
                // a second turn, so the common case settles in this one turn.
                var after = _uiApp.ActiveUIDocument?.ActiveView;
                // Matching ids here means the direct setter switched views at once; "method"
                // records which path worked.
                if (after != null && after.Id.GetValue() == _targetId)
                {
                    Result = Success(after, "ActiveView", false, warnings);
                    return;
                }

                // The posted switch only happens on Revit's idle loop. Result is set to null and
                // NeedsProbe raised; the finally block still signals, so the waiter wakes and must
                // schedule the probe turn.
                _uiDoc.RequestViewChange(view);
                NeedsProbe = true;
                Result = null;
            }
            catch (Exception ex)
            {
                _sw.Stop();
                // Uses the same ok, error, txn, ms and warnings keys as the other results, but has
                // no "refused" code.
                Result = new { ok = false, error = ex.Message, txn = (string)null, ms = _sw.ElapsedMilliseconds, warnings = warnings };
            }
            finally
            {
                // Runs on every path, including the early returns, so a waiter is never left
                // blocked by this turn.
                _resetEvent.Set();
            }
        }

        /// <summary>Second turn after RequestViewChange: did the posted switch take?</summary>
        private void Probe(List<string> warnings)
        {
            try
            {
                var after = _uiApp.ActiveUIDocument?.ActiveView;
                // The warning is added on success too, so the caller learns the direct set failed
                // even when the posted switch worked.
                if (_setterError != null)
                    warnings.Add("Setting the active view directly failed (" + _setterError + "); the switch was posted with RequestViewChange.");

                // The result is a success only if the active view id now equals the target; any
                // other view, or none, is a failure.
                if (after != null && after.Id.GetValue() == _targetId)
                {
                    Result = Success(after, "RequestViewChange", false, warnings);
                    return;
                }

                _sw.Stop();
                Result = new
                {
                    ok = false,
                    error = "view_not_activated: Revit did not switch to view " + _targetId + "; the active view is still " +
                            (after == null ? "(none)" : after.Id.GetValue() + " '" + after.Name + "'") + "." +
                            (_setterError != null ? " The direct switch failed with " + _setterError + "." : ""),
                    txn = (string)null,
                    ms = _sw.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                // Cleared here so a later Execute without PrepareProbe is handled as a new
                // request, not a repeat probe.
                _probe = false;
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// sheetNumber is null unless the view is a ViewSheet. previousViewId and previousViewName
        /// come from the fields set in the first turn.
        /// </summary>
        private object Success(View view, string method, bool alreadyActive, List<string> warnings)
        {
            _sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "txn", null },
                { "ms", _sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "viewId", view.Id.GetValue() },
                { "viewName", view.Name },
                { "viewType", view.ViewType.ToString() },
                { "sheetNumber", (view as ViewSheet)?.SheetNumber },
                { "previousViewId", _previousId },
                { "previousViewName", _previousName },
                { "alreadyActive", alreadyActive },
                { "method", method }
            };
        }

        /// <summary>
        /// "warnings" is always a new empty list here. The "candidates" key appears only when a
        /// list is passed, even an empty one.
        /// </summary>
        private object Refuse(string code, string message, List<object> candidates = null)
        {
            _sw.Stop();
            var r = new Dictionary<string, object>
            {
                { "ok", false },
                { "refused", code },
                { "error", code + ": " + message },
                { "txn", null },
                { "ms", _sw.ElapsedMilliseconds },
                { "warnings", new List<string>() }
            };
            if (candidates != null) r["candidates"] = candidates;
            return r;
        }

        private static object Candidate(View v)
        {
            return new { viewId = v.Id.GetValue(), viewName = v.Name, viewType = v.ViewType.ToString() };
        }

        /// <summary>
        /// Resolves exactly one target. Names match exactly, then ignoring case; a name
        /// matching more than one view is refused (<c>view_ambiguous</c>) rather than
        /// opened arbitrarily. A miss is refused with the nearest open-able names.
        /// </summary>
        private View Resolve(OpenViewInfo info, out object refusal)
        {
            // Exactly one of viewId, viewName and sheetNumber must be non-blank; whitespace-only
            // counts as not given. For example, viewId "12" with viewName "A" gives given=2 and an
            // ArgumentException, which Execute turns into ok=false.
            refusal = null;
            var given = 0;
            if (!string.IsNullOrWhiteSpace(info.ViewId)) given++;
            if (!string.IsNullOrWhiteSpace(info.ViewName)) given++;
            if (!string.IsNullOrWhiteSpace(info.SheetNumber)) given++;
            if (given != 1)
                throw new ArgumentException("open_view takes exactly one of viewId, viewName, sheetNumber.");

            // Sheet numbers are resolved by SheetLookup.ByNumber; its answer is returned as is.
            if (!string.IsNullOrWhiteSpace(info.SheetNumber))
                return SheetLookup.ByNumber(_doc, info.SheetNumber);

            if (!string.IsNullOrWhiteSpace(info.ViewId))
            {
                long id;
                // The id is trimmed before parsing, so " 12345 " parses as 12345; "abc" throws.
                if (!long.TryParse(info.ViewId.Trim(), out id))
                    throw new ArgumentException("viewId '" + info.ViewId + "' is not an element id (a number).");
                // An id that names an element that is not a View also casts to null and gets
                // view_not_found.
                var byId = _doc.GetElement(ElementIdCompat.New(id)) as View;
                if (byId == null) { refusal = Refuse("view_not_found", "no view has id " + id + "."); return null; }
                return byId;
            }

            var want = info.ViewName.Trim();
            // Templates are dropped before matching, so a template never counts toward a name
            // clash.
            var nonTemplate = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();

            // The case-insensitive, trimmed pass runs only when no name matches exactly. With
            // views "Level 1" and "level 1", asking for "Level 1" opens the first, but "LEVEL 1"
            // finds both and is refused as ambiguous.
            var exact = nonTemplate.Where(v => string.Equals(v.Name, want, StringComparison.Ordinal)).ToList();
            if (exact.Count == 0)
                exact = nonTemplate.Where(v => string.Equals((v.Name ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)).ToList();

            if (exact.Count == 1) return exact[0];
            // Only the first MaxCandidates (20) clashes are listed; the message still gives the
            // full count.
            if (exact.Count > 1)
            {
                refusal = Refuse("view_ambiguous",
                    exact.Count + " views are named '" + want + "'; call open_view again with view_id set to the id of the one meant.",
                    exact.Take(MaxCandidates).Select(Candidate).ToList());
                return null;
            }

            // Rank returns indexes into the name list it gets, which are mapped back to views in
            // openable. At most NearCandidates (8) are returned.
            var openable = nonTemplate.Where(v => NotOpenableReason(v) == null).ToList();
            var ranked = ViewNameMatch.Rank(openable.Select(v => v.Name).ToList(), want, NearCandidates)
                .Select(i => openable[i]).ToList();
            // The candidate list may be empty; the hint about the closest names is added only when
            // there are some.
            refusal = Refuse("view_not_found",
                "no view is named '" + want + "'." + (ranked.Count > 0 ? " The closest names are listed as candidates; call open_view again with view_id set to the id of the one meant." : "") +
                " open_view with list:true lists the views.",
                ranked.Select(Candidate).ToList());
            return null;
        }

        private object ListViews(OpenViewInfo info, List<string> warnings)
        {
            if (!string.IsNullOrWhiteSpace(info.ViewId) || !string.IsNullOrWhiteSpace(info.ViewName) || !string.IsNullOrWhiteSpace(info.SheetNumber))
                throw new ArgumentException("list takes no viewId, viewName or sheetNumber; filter with viewType and nameContains.");

            ViewType[] types = null;
            // Keys are matched after trimming with the dictionary's default case-sensitive
            // comparison, so "Plan" is rejected while "plan" is accepted.
            if (!string.IsNullOrWhiteSpace(info.ViewType) && !ListTypes.TryGetValue(info.ViewType.Trim(), out types))
                throw new ArgumentException("viewType '" + info.ViewType + "' is not one of " + string.Join(", ", ListTypes.Keys) + ".");

            var contains = string.IsNullOrWhiteSpace(info.NameContains) ? null : info.NameContains.Trim();

            // Templates and non-graphical types are dropped by NotOpenableReason. Results are
            // ordered by ViewType name (ordinal), then by view name ignoring case.
            var views = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => NotOpenableReason(v) == null)
                // Titleblock revision and internal keynote schedules are left out.
                .Where(v => !(v is ViewSchedule s) || (!s.IsTitleblockRevisionSchedule && !s.IsInternalKeynoteSchedule))
                .Where(v => types == null || types.Contains(v.ViewType))
                .Where(v => contains == null || (v.Name ?? "").IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(v => v.ViewType.ToString(), StringComparer.Ordinal)
                .ThenBy(v => v.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            var items = new List<object>();
            // Only the first MaxList (200) sorted views become items; "total" still counts every
            // match.
            foreach (var v in views.Take(MaxList))
            {
                var item = new Dictionary<string, object>
                {
                    { "id", v.Id.GetValue() },
                    { "name", v.Name },
                    { "viewType", v.ViewType.ToString() }
                };
                string level = null;
                // Any exception reading the level is swallowed, and the "level" key is then left
                // out, as it is for an empty name.
                try { level = v.GenLevel?.Name; } catch { }
                if (!string.IsNullOrEmpty(level)) item["level"] = level;
                if (v is ViewSheet sh) item["sheetNumber"] = sh.SheetNumber;
                items.Add(item);
            }
            // For example, 350 matches gives 200 items, total 350, truncated true, and this
            // warning.
            if (views.Count > MaxList)
                warnings.Add(views.Count + " views match; the first " + MaxList + " are listed. Narrow with viewType or nameContains.");

            _sw.Stop();
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "list", true },
                { "txn", null },
                { "ms", _sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "total", views.Count },
                { "returned", items.Count },
                { "truncated", views.Count > MaxList },
                { "activeViewId", _uiDoc.ActiveView?.Id.GetValue() },
                { "views", items }
            };
        }

        /// <summary>Why a view cannot be opened and made active, or <c>null</c> if it can.</summary>
        private static string NotOpenableReason(View v)
        {
            // Templates are checked first, so the message names the template case even for a
            // template whose type is also excluded.
            if (v.IsTemplate) return "'" + v.Name + "' is a view template, which cannot be opened.";
            switch (v.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.Internal:
                case ViewType.SystemBrowser:
                case ViewType.ProjectBrowser:
                    return "'" + v.Name + "' (" + v.ViewType + ") is not a graphical view.";
                default: return null;
            }
        }

        /// <summary>
        /// Returns false on timeout without cancelling the turn. Result then holds whatever the
        /// last finished turn left, or null while a probe is pending.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Open View";
        }
    }
}
