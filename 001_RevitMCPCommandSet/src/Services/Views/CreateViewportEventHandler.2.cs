using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// External-event handler that places an existing view onto an existing sheet
    /// as a Viewport — the MCP counterpart to Revit's manual sheet-view drag.
    /// </summary>
    public class CreateViewportEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private const string TransactionName = "MCP:place_viewport";
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private const int MaxCandidates = 20;

        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// ICompletionReset implementation: return the handler to a reusable state.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Parsed viewport parameters set by the command class before Raise.
        /// </summary>
        public ViewportCreationInfo ViewportData { get; private set; }

        /// <summary>
        /// Execution result consumed by the command.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Set the parameters for the next execution and reset the completion signal.
        /// </summary>
        /// <param name="data">The parsed viewport data.</param>
        public void SetParameters(ViewportCreationInfo data)
        {
            ViewportData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// External-event entry point — runs Viewport.Create inside a transaction.
        /// </summary>
        /// <param name="uiapp">The Revit UI application.</param>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var executionLog = new List<string>();
            bool transactionStarted = false;

            try
            {
                ViewportCreationInfo data = ViewportData ?? throw new ArgumentNullException(nameof(ViewportData), "No viewport data provided");

                if (data.Center == null)
                    throw new ArgumentException("place_viewport requires center.");

                // Resolve sheet and view ids BEFORE the transaction (pure id-validity checks) so an
                // invalid id fails fast with a descriptive message.
                ElementId sheetId = ResolveExistingElementId<ViewSheet>(data.SheetId, "sheetId");
                ElementId viewId = ResolveExistingElementId<View>(data.ViewId, "viewId");
                XYZ center = data.Center.ToXYZ();

                // dry_run must perform NO document mutation, not even inside a transaction that
                // would be rolled back — short-circuit before opening one.
                if (data.DryRun)
                {
                    if (!Viewport.CanAddViewToSheet(_doc, sheetId, viewId))
                        throw new InvalidOperationException(DescribeViewportFailure(sheetId, viewId, null));

                    stopwatch.Stop();
                    Result = new
                    {
                        success = true,
                        placed = new string[0],
                        message = (string)null,
                        durationMs = stopwatch.ElapsedMilliseconds,
                        executionLog = executionLog,
                        data = new
                        {
                            sheetId = sheetId.GetValue().ToString(),
                            viewId = viewId.GetValue().ToString(),
                            center = new { x = center.X, y = center.Y, z = center.Z }
                        }
                    };

                    return;
                }

                using (Transaction trans = new Transaction(_doc, TransactionName))
                {
                    trans.Start();
                    transactionStarted = true;

                    try
                    {
                        Viewport viewport = CreateViewportOrThrow(sheetId, viewId, center);

                        trans.Commit();
                        stopwatch.Stop();

                        Result = new
                        {
                            success = true,
                            placed = new[] { viewport.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            durationMs = stopwatch.ElapsedMilliseconds,
                            executionLog = executionLog
                        };
                    }
                    catch (Exception)
                    {
                        trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    transactionName = transactionStarted ? TransactionName : null,
                    durationMs = stopwatch.ElapsedMilliseconds,
                    executionLog = executionLog
                };
            }
            finally
            {
                // Signal that the execution is complete.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Call Viewport.Create, converting Revit's null return (silent failure) into a real
        /// InvalidOperationException carrying a distinguishing message — Viewport.Create does not
        /// throw for common placement failures (non-placeable view type like legends/schedules,
        /// duplicate-on-sheet view, key-schedule incompatibility).
        /// </summary>
        private Viewport CreateViewportOrThrow(ElementId sheetId, ElementId viewId, XYZ center)
        {
            Viewport viewport = null;
            Exception thrown = null;

            try
            {
                viewport = Viewport.Create(_doc, sheetId, viewId, center);
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            if (viewport != null)
                return viewport;

            throw new InvalidOperationException(DescribeViewportFailure(sheetId, viewId, thrown));
        }

        /// <summary>
        /// Build a message that distinguishes the common placement-failure causes:
        /// a view already placed on a sheet; a schedule (schedules use
        /// ScheduleSheetInstance, not Viewport); a view type/template that can't host a viewport.
        /// </summary>
        private string DescribeViewportFailure(ElementId sheetId, ElementId viewId, Exception thrown)
        {
            string catchNote = thrown == null ? "returned null" : "threw " + thrown.GetType().Name;

            View view = _doc.GetElement(viewId) as View;

            if (view is ViewSchedule)
            {
                return $"Viewport.Create(sheetId={sheetId.GetValue()}, viewId={viewId.GetValue()}) {catchNote}: " +
                       $"the target view '{view.Name}' is a SCHEDULE, which cannot be placed with Viewport.Create " +
                       $"at all - schedules use their own sheet-instance mechanism (ScheduleSheetInstance.Create). " +
                       $"place_viewport does not support schedules.";
            }

            bool alreadyPlaced = new FilteredElementCollector(_doc)
                .OfClass(typeof(Viewport)).Cast<Viewport>()
                .Any(v => v.ViewId == viewId);

            string reason = alreadyPlaced
                ? "the target view is already placed in a Viewport on some sheet - a view can only be placed once"
                : "the view could not be placed on this sheet - common causes are a non-placeable view type " +
                  "(e.g. legends and schedules use their own sheet-instance mechanism, not Viewport), a view " +
                  "template or type that forbids sheet placement, or the sheet/view combination being otherwise invalid";

            string thrownSuffix = thrown == null ? "" : " Underlying Revit error: " + thrown.Message;

            return $"Viewport.Create(sheetId={sheetId.GetValue()}, viewId={viewId.GetValue()}) {catchNote}: {reason}.{thrownSuffix}";
        }

        private ElementId ResolveExistingElementId<T>(string idStr, string fieldLabel) where T : Element
        {
            if (string.IsNullOrWhiteSpace(idStr))
                throw new ArgumentException($"place_viewport requires {fieldLabel}.");

            if (!int.TryParse(idStr.Trim(), out int idInt))
                throw new ArgumentException($"{fieldLabel} '{idStr}' is not a valid integer element id. {CandidateIds<T>()}");

            Element element = _doc.GetElement(new ElementId((long)idInt)) as T;
            if (element == null)
                throw new ArgumentException($"No {typeof(T).Name} found with id '{idStr}'. {CandidateIds<T>()}");

            return element.Id;
        }

        private string CandidateIds<T>() where T : Element
        {
            var candidateIds = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e => e.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();

            if (candidateIds.Count == 0)
                return $"No {typeof(T).Name} elements exist in the document.";

            return $"Available {typeof(T).Name} element ids (first {candidateIds.Count}): {string.Join(", ", candidateIds)}";
        }

        /// <summary>
        /// Wait for the handler to complete execution.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Get the handler name for Revit's external-event registry.
        /// </summary>
        /// <returns>The handler name.</returns>
        public string GetName()
        {
            return "Place Viewport";
        }
    }
}
