/*
 * Places a view or a schedule on a sheet so that its centre lands on a requested point, working
 * inside Revit's external-event callback. SetParameters stores the request and Execute runs it
 * later. Execute checks the input, resolves the sheet and view ids, and picks the viewport path or
 * the schedule-instance path. It then writes inside one transaction, reads back the centre, and
 * rolls everything back when the ledger refuses the result. Each outcome, including a dry-run
 * preview, ends up in Result. A manual-reset event lets the caller block in WaitForCompletion
 * until Execute has finished, whether or not it succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using RevitMCPSDK.API.Interfaces;

using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Event-handler side of place_viewport. Places a view on a sheet, centred at a point.
    ///
    /// Accepts EITHER a View or a ViewSchedule as the target view. The two have different placement
    /// mechanisms in Revit:
    ///
    ///   - A Viewport places a plan/section/elevation/3D view on a sheet (Viewport.Create).
    ///   - A ScheduleSheetInstance places a schedule on a sheet (ScheduleSheetInstance.Create) — schedules
    ///     use a different mechanism and return an instance rather than a viewport.
    ///
    /// place_viewport auto-detects which by checking whether the target view is a ViewSchedule, so
    /// the caller never needs to know which is which. A schedule is placed at the sheet point and is
    /// re-centred exactly via its bounding box (see CreateScheduleInstanceCentred for the arithmetic).
    /// </summary>
    public class CreateViewportEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        // The single write transaction's name, also returned in the result.
        private const string TransactionName = "MCP:place_viewport";
        // Maximum candidate ids to list back to the caller when a lookup misses.
        private const int MaxCandidates = 20;

        /// <summary>
        /// Starts unsignalled, so a waiter blocks until Execute reaches its finally block and sets
        /// it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        /// <summary>
        /// These are looked up through _uiApp on every access, so they only work after Execute has
        /// stored the application.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        public ViewportCreationInfo ViewportData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Resets the completion signal together with the new request, so a later wait cannot pass
        /// on the previous run's signal.
        /// </summary>
        public void SetParameters(ViewportCreationInfo data)
        {
            ViewportData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            // Every helper below reads _doc through this field, so it must be stored before any
            // lookup happens.
            _uiApp = uiapp;

            Stopwatch timer = Stopwatch.StartNew();
            List<string> warnings = new List<string>();

            // Set once the write transaction starts, so the outcome echoes the actual Revit transaction name.
            bool transactionOpened = false;

            try
            {
                ViewportCreationInfo data = this.ViewportData
                    ?? throw new ArgumentNullException(nameof(ViewportData), "No viewport data provided");

                // All validation up to the dry-run return throws before any transaction exists, so
                // a failure here reports a null transactionName.
                if (data.Center == null)
                {
                    throw new ArgumentException("place_viewport requires center.");
                }

                // Sheet identification — by id OR by sheet number, never both.
                bool hasSheetNumber = !string.IsNullOrWhiteSpace(data.SheetNumber);
                bool hasSheetId = !string.IsNullOrWhiteSpace(data.SheetId);
                // When both are missing, hasSheetNumber is false and the id path runs;
                // ResolveExistingElementId then throws "requires sheetId" for the blank string.
                if (hasSheetNumber && hasSheetId)
                {
                    throw new ArgumentException("place_viewport takes sheetId or sheetNumber, not both.");
                }

                // The id path has already checked that the element is a ViewSheet, so the cast
                // below holds for it.
                ElementId sheetId = hasSheetNumber
                    ? SheetLookup.ByNumber(_doc, data.SheetNumber).Id
                    : ResolveExistingElementId<ViewSheet>(data.SheetId, "sheetId");

                ElementId viewId = ResolveExistingElementId<View>(data.ViewId, "viewId");

                var sheet = (ViewSheet)_doc.GetElement(sheetId);
                // ViewSchedule derives from View, so a schedule id gets past the View check above
                // and is then told apart here by the type test.
                var schedule = _doc.GetElement(viewId) as ViewSchedule;
                string kind = schedule != null ? "schedule_instance" : "viewport";
                if (schedule != null)
                {
                    // Known unplaceable schedules are rejected before any write, so they never
                    // have to be rolled back.
                    RefuseUnplaceableSchedule(sheet, schedule);
                }

                XYZ mmCenter = data.Center.ToXYZ();

                // The preview returns before any transaction is created, so a dry run leaves the
                // document untouched and reports no transaction name.
                if (data.DryRun)
                {
                    if (schedule == null && !Viewport.CanAddViewToSheet(_doc, sheetId, viewId))
                        throw new System.InvalidOperationException(DescribeViewportFailure(sheetId, viewId, null));

                    timer.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        transactionName = (string)null,
                        elapsedMs = timer.ElapsedMilliseconds,
                        warnings,
                        preview = new
                        {
                            kind,
                            sheetId = sheetId.GetValue().ToString(),
                            viewId = viewId.GetValue().ToString(),
                            center = new { x = data.Center.X, y = data.Center.Y, z = data.Center.Z }
                        }
                    };
                    return;
                }

                // The single write in this command: one transaction, nothing optional inside it.
                // Viewport.Create places the view centred on the given point; a ScheduleSheetInstance is
                // placed at the point and then re-centred exactly via its bounding box.
                using (Transaction trans = new Transaction(_doc, TransactionName))
                {
                    trans.Start();
                    // From here on, any failure report names the transaction, because a rollback
                    // of that write really took place.
                    transactionOpened = true;

                    try
                    {
                        Element placed;
                        XYZ centreRead;
                        if (schedule != null)
                        {
                            placed = CreateScheduleInstanceCentred(sheet, schedule, mmCenter, out centreRead);
                        }
                        else
                        {
                            Viewport viewport = CreateViewportOrThrow(sheetId, viewId, mmCenter);
                            // Regenerate before reading back, so GetBoxCenter reports the placed
                            // viewport's current geometry.
                            _doc.Regenerate();
                            centreRead = viewport.GetBoxCenter();
                            placed = viewport;
                        }

                        string placedId = placed.Id.GetValue().ToString();
                        // The read-back centre is in internal units; converting it to millimetres
                        // lets it be compared with the requested Center values, which the ledger
                        // receives in mm together with the raw internal value. Only X and Y are
                        // checked.
                        double readMmX = UnitUtils.ConvertFromInternalUnits(centreRead.X, UnitTypeId.Millimeters);
                        double readMmY = UnitUtils.ConvertFromInternalUnits(centreRead.Y, UnitTypeId.Millimeters);

                        // Centre readback: asked vs read-back. For a schedule the asked centre is set by the
                        // relocation move; the read-back then confirms it landed where it was asked.
                        FidelityLedger ledger = new FidelityLedger(true);
                        ledger.CheckNumber(placedId, "Center.x", data.Center.X, readMmX, centreRead.X, "mm", FidelityQuantity.Length);
                        ledger.CheckNumber(placedId, "Center.y", data.Center.Y, readMmY, centreRead.Y, "mm", FidelityQuantity.Length);

                        // Fail-closed gate: a committed write whose centre could not be read back exactly would
                        // report success while placing the viewport wrongly. Roll it back.
                        if (ledger.HasRefusal)
                        {
                            throw new System.InvalidOperationException(
                                "READBACK_MISMATCH: " +
                                string.Join("; ", ledger.Flags.Select(f => f.Message)) +
                                " The whole place_viewport call was rolled back.");
                        }

                        // The commit is reached only after both axes have passed the ledger check.
                        trans.Commit();

                        timer.Stop();
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { placedId },
                            transactionName = TransactionName,
                            elapsedMs = timer.ElapsedMilliseconds,
                            warnings,
                            kind,
                            center = new { x = readMmX, y = readMmY },
                            fidelity = ledger.Rows
                        };
                    }
                    catch (Exception)
                    {
                        // Rolls back whatever was created, then rethrows so that the single outer
                        // catch builds the failure result.
                        trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                timer.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    transactionName = transactionOpened ? TransactionName : null,
                    elapsedMs = timer.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Runs on every path, including the dry run and any failure, so WaitForCompletion
                // never waits out its timeout just because Execute threw.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Viewport.Create can fail by throwing or by returning null. Both cases are gathered here
        /// and turned into one InvalidOperationException with a diagnostic message.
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
            {
                return viewport;
            }

            throw new System.InvalidOperationException(DescribeViewportFailure(sheetId, viewId, thrown));
        }

        /// <summary>
        /// Each check throws an ArgumentException that names the schedule, so the caller learns why
        /// it cannot go on the sheet. The first check that matches wins.
        /// </summary>
        private void RefuseUnplaceableSchedule(ViewSheet sheet, ViewSchedule schedule)
        {
            string describe = $"schedule {schedule.Id.GetValue()} '{schedule.Name}'";

            if (sheet.IsPlaceholder)
            {
                throw new ArgumentException(
                    $"sheet {sheet.Id.GetValue()} '{sheet.SheetNumber}' is a placeholder sheet; {describe} cannot be placed on it.");
            }
            if (schedule.IsTemplate)
            {
                throw new ArgumentException(
                    $"{describe} is a schedule template; place a schedule, not a template.");
            }
            if (schedule.IsTitleblockRevisionSchedule)
            {
                throw new ArgumentException(
                    $"{describe} is a title-block revision schedule; it lives in the title block, not on a sheet by itself.");
            }
            if (schedule.IsInternalKeynoteSchedule)
            {
                throw new ArgumentException(
                    $"{describe} is Revit's internal keynote schedule (used to filter keynotes by sheet); it cannot be placed on a sheet. Place the keynote legend itself.");
            }
        }

        /// <summary>
        /// Places the schedule at the requested point, measures where its bounding box actually
        /// sits, and moves it by the difference. centreRead returns the box centre measured after
        /// any move.
        /// </summary>
        private ScheduleSheetInstance CreateScheduleInstanceCentred(
            ViewSheet sheet,
            ViewSchedule schedule,
            XYZ centre,
            out XYZ centreRead)
        {
            ScheduleSheetInstance instance = ScheduleSheetInstance.Create(
                _doc, sheet.Id, schedule.Id, centre);

            if (instance == null)
            {
                throw new System.InvalidOperationException(
                    $"ScheduleSheetInstance.Create(sheetId={sheet.Id.GetValue()}, " +
                    $"scheduleId={schedule.Id.GetValue()}) returned null.");
            }

            // The bounding box is read straight after creation, so the document is regenerated
            // first to make that box current.
            _doc.Regenerate();

            BoundingBoxXYZ box = instance.get_BoundingBox(sheet);
            if (box == null)
            {
                throw new System.InvalidOperationException(
                    $"schedule_box_unreadable: the placed schedule's box on sheet {sheet.Id.GetValue()} did not read, so its centre cannot be " +
                    "verified; nothing was placed.");
            }

            // For example, a box from (0.9, 0.3) to (1.3, 0.5) in internal units has its centre at
            // (1.1, 0.4).
            XYZ placedCentre = (box.Min + box.Max) / 2.0;

            // With a requested centre of (1.0, 0.5), the correction is (-0.1, 0.1). Z is kept at
            // zero, so the move stays in the sheet plane.
            XYZ correction = new XYZ(centre.X - placedCentre.X, centre.Y - placedCentre.Y, 0.0);
            // The move is skipped when the box is already centred to within 1e-9, so the box read
            // at creation is reused.
            if (correction.GetLength() > 1e-9)
            {
                ElementTransformUtils.MoveElement(_doc, instance.Id, correction);
                _doc.Regenerate();

                // The box is read again after the move, so the value returned is the measured
                // position and not the computed target.
                box = instance.get_BoundingBox(sheet);
                if (box == null)
                {
                    throw new System.InvalidOperationException(
                        $"schedule_box_unreadable: the schedule's box on sheet {sheet.Id.GetValue()} did not read after centring it; nothing was placed.");
                }
            }

            centreRead = (box.Min + box.Max) / 2.0;
            return instance;
        }

        private string DescribeViewportFailure(ElementId sheetId, ElementId viewId, Exception thrown)
        {
            // "how" records whether Viewport.Create returned null or threw, and reports the
            // exception type when it threw.
            string how = thrown == null ? "returned null" : $"threw {thrown.GetType().Name}";

            if (_doc.GetElement(viewId) is View view)
            {
                if (view is ViewSchedule)
                {
                    return $"Viewport.Create(sheetId={sheetId.GetValue()}, viewId={viewId.GetValue()}) {how}: " +
                           $"the target view '{view.Name}' is a SCHEDULE, which Viewport.Create cannot place " +
                           "(schedules use ScheduleSheetInstance.Create).";
                }
            }

            // Scans every Viewport in the document for this view id, to tell the "already placed
            // on some sheet" case apart from other causes.
            bool alreadyPlaced = new FilteredElementCollector(_doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Any(v => v.ViewId == viewId);

            string likely = alreadyPlaced
                ? "the target view is already placed in a Viewport on some sheet - a view can only be placed once"
                : "the view could not be placed on this sheet - common causes are a non-placeable view type " +
                  "(e.g. legends and schedules use their own sheet-instance mechanism, not Viewport), a view " +
                  "template or type that forbids sheet placement, or the sheet/view combination being otherwise invalid";

            // The Revit exception message is added only when there was an exception; a null return
            // adds nothing.
            string detail = thrown == null ? "" : $" Underlying Revit error: {thrown.Message}";
            return $"Viewport.Create(sheetId={sheetId.GetValue()}, viewId={viewId.GetValue()}) {how}: {likely}.{detail}";
        }

        /// <summary>
        /// Resolves an id-string to an existing element of type T. Throws ArgumentException with a helpful
        /// candidate list when the id is malformed or doesn't resolve, so the caller can pick a real element id.
        /// </summary>
        private ElementId ResolveExistingElementId<T>(string idStr, string fieldLabel) where T : Element
        {
            if (string.IsNullOrWhiteSpace(idStr))
            {
                throw new ArgumentException($"place_viewport requires {fieldLabel}.");
            }

            // The input is trimmed, so " 123 " parses as 123. Non-numeric text, or a number
            // outside the int range, fails here and the message lists candidate ids.
            if (!int.TryParse(idStr.Trim(), out int numericId))
            {
                throw new ArgumentException(
                    $"{fieldLabel} '{idStr}' is not a valid integer element id. " +
                    CandidateIds<T>());
            }

            // The "as T" cast treats an existing element of the wrong type the same as a missing
            // one. For example, a wall id given as sheetId gives "No ViewSheet found".
            var el = _doc.GetElement(new ElementId(numericId)) as T;
            if (el == null)
            {
                throw new ArgumentException(
                    $"No {typeof(T).Name} found with id '{idStr}'. " + CandidateIds<T>());
            }

            return el.Id;
        }

        /// <summary>
        /// Builds a candidate-id list for the given element type, capped at MaxCandidates, joined for a readable
        /// error message.
        /// </summary>
        private string CandidateIds<T>() where T : Element
        {
            // Take caps the list at MaxCandidates. With 35 sheets, the first 20 ids are listed and
            // the message says "first 20".
            var candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e => e.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();

            if (candidates.Count == 0)
            {
                return $"No {typeof(T).Name} elements exist in the document.";
            }

            return $"Available {typeof(T).Name} element ids (first {candidates.Count}): {string.Join(", ", candidates)}";
        }

        /// <summary>
        /// Waits for this event handler to complete execution.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false if Execute has not signalled within the timeout, which is 10000 ms by
            // default. Result should only be read after this returns true.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Place Viewport";
        }
    }
}
