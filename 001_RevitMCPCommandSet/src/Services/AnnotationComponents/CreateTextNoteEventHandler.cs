/*
 * Places one text note in a Revit view and reports the outcome as a result object that another
 * thread collects. A caller stores the request with SetParameters, Revit later runs Execute on its
 * own thread, and the caller blocks in WaitForCompletion until Execute signals the shared event.
 * Execute validates the request, resolves the view and the note type, and converts the position.
 * It then either returns a plan (dry run) or creates the note inside a named transaction. Result
 * is overwritten on every run, including failures, so it holds only the latest outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Annotation;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    /// <summary>
    /// Places a TextNote on the active (or supplied) view.
    ///
    /// Positions and widths arrive in millimetres and are converted to Revit's internal feet.
    /// The text note type is looked up by name (exact, then case-insensitive); when the requested
    /// one is missing, the error lists the available TextNoteType names. With no name, the
    /// document default is used, falling back to the first type found.
    ///
    /// View templates are refused. A dry run reports the plan without opening a transaction.
    /// </summary>
    public class CreateTextNoteEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. Execute sets it in its finally block, while SetParameters and
        /// ResetCompletion clear it. WaitForCompletion blocks on it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned only at the top of Execute. _uiDoc and _doc read through it, so the resolve
        /// helpers work only once Execute has run.
        /// </summary>
        private UIApplication _uiApp;

        /// <summary>
        /// Serves as both the transaction name and the "txn" value in results. A failure reports it
        /// only if the transaction had started.
        /// </summary>
        private const string TxnName = "MCP:create_text_note";

        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() => _resetEvent.Reset();

        public TextNoteRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(TextNoteRequestInfo data)
        {
            RequestData = data;
            // Clearing the event here stops a waiter from returning on the signal left over from
            // the previous run.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool transacted = false;

            try
            {
                // A missing request becomes an empty one. That fails the text check and produces
                // an ok=false result instead of a null dereference.
                TextNoteRequestInfo req = RequestData ?? new TextNoteRequestInfo();
                if (string.IsNullOrWhiteSpace(req.Text))
                    throw new ArgumentException("text is required and must not be blank.");
                // Exactly three components are required; a two-element [x, y] list is rejected.
                if (req.PositionMm == null || req.PositionMm.Count != 3)
                    throw new ArgumentException("positionMm is required as [x, y, z] in millimetres.");
                // Null means no wrapping width. Zero or a negative value is rejected, while any
                // positive value is converted later.
                if (req.WidthMm.HasValue && req.WidthMm.Value <= 0)
                    throw new ArgumentException("widthMm must be positive when given; got " + req.WidthMm.Value + ".");

                View view = ResolveView(req.ViewId);
                if (view.IsTemplate)
                    throw new ArgumentException("View '" + SafeName(view) + "' is a view TEMPLATE - a text note cannot be placed in one. Pass viewId for a real view.");

                TextNoteType type = ResolveType(req.TypeName, warnings);

                // Millimetres to internal feet.
                XYZ position = new XYZ(
                    ParameterUnitHelper.MillimetersToFeet(req.PositionMm[0]),
                    ParameterUnitHelper.MillimetersToFeet(req.PositionMm[1]),
                    ParameterUnitHelper.MillimetersToFeet(req.PositionMm[2]));

                // A dry run passes through the same validation and view/type lookups, so lookup
                // errors appear exactly as in a real run. It only skips the transaction and
                // reports txn as null.
                if (req.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        { "ok", true }, { "dryRun", true }, { "txn", null },
                        { "ms", sw.ElapsedMilliseconds }, { "warnings", warnings },
                        { "plan", new {
                            viewId = view.Id.GetValue(), viewName = SafeName(view),
                            typeName = SafeName(type), charCount = req.Text.Length,
                            wrapping = req.WidthMm.HasValue } } };
                    return;
                }

                TextNote note;
                using (var t = new Transaction(_doc, TxnName))
                {
                    t.Start();
                    // This is set immediately after Start, so an exception from TextNote.Create
                    // still reports the transaction name in the failure result.
                    transacted = true;
                    try
                    {
                        // With a width, the overload that takes a wrapping width in feet is used.
                        // Without one, the note is created unwrapped.
                        note = req.WidthMm.HasValue
                            ? TextNote.Create(_doc, view.Id, position, ParameterUnitHelper.MillimetersToFeet(req.WidthMm.Value), req.Text, type.Id)
                            : TextNote.Create(_doc, view.Id, position, req.Text, type.Id);
                        t.Commit();
                    }
                    catch (Exception)
                    {
                        // The rollback discards the partial change, and the rethrow lets the outer
                        // catch build the failure result.
                        t.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    { "ok", true },
                    { "elementIds", new[] { note.Id.GetValue().ToString() } },
                    { "txn", TxnName },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "note", new { id = note.Id.GetValue(), viewName = SafeName(view), typeName = SafeName(type) } }
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure result keeps any warnings gathered before the error, such as the
                // default-type notice.
                Result = new
                {
                    ok = false,
                    message = ex.Message,
                    txn = transacted ? TxnName : null,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // This runs on success, failure and the dry-run return alike, so a waiter is never
                // left blocked by an exception.
                _resetEvent.Set();
            }
        }

        private View ResolveView(string viewId)
        {
            if (string.IsNullOrWhiteSpace(viewId))
            {
                View active = _doc.ActiveView;
                if (active == null)
                    throw new InvalidOperationException("No viewId was given and there is no active view.");
                return active;
            }
            long v;
            // The id is trimmed first, so " 123 " parses, while "abc" is rejected.
            if (!long.TryParse(viewId.Trim(), out v))
                throw new ArgumentException("viewId '" + viewId + "' is not a number.");
            // An id that matches no element and an id that matches a non-view element both produce
            // the "is not a View" error.
            View view = _doc.GetElement(ElementIdCompat.New(v)) as View;
            if (view == null)
                throw new ArgumentException("Element " + v + " is not a View.");
            return view;
        }

        private TextNoteType ResolveType(string wantName, List<string> warnings)
        {
            List<TextNoteType> types = new FilteredElementCollector(_doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .ToList();
            if (types.Count == 0)
                throw new InvalidOperationException("This document has no TextNoteType at all - Revit cannot place a note without one. (Every stock template ships several; this is a stripped document.)");

            if (!string.IsNullOrWhiteSpace(wantName))
            {
                string want = wantName.Trim();
                // Exact first, then a case-insensitive fallback; an unknown type gets up to 20 names back.
                TextNoteType match =
                      types.FirstOrDefault(t => string.Equals(SafeName(t), want, StringComparison.Ordinal))
                   ?? types.FirstOrDefault(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    throw new ArgumentException("No text note type named '" + want + "'. Available: "
                        + string.Join(", ", types.Select(t => "'" + SafeName(t) + "'").Take(20)) + ".");
                return match;
            }

            // Document default before the first type found.
            try
            {
                // Any exception from the default lookup is swallowed by the empty catch below, and
                // the method falls back to the first collected type.
                ElementId defTypeId = _doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                // A null or invalid default id, or one that does not resolve to a TextNoteType,
                // falls through to the first-type fallback.
                if (defTypeId != null && defTypeId != ElementId.InvalidElementId)
                {
                    TextNoteType def = _doc.GetElement(defTypeId) as TextNoteType;
                    if (def != null)
                    {
                        warnings.Add("No typeName given - the document default '" + SafeName(def) + "' was used.");
                        return def;
                    }
                }
            }
            catch { }
            TextNoteType first = types[0];
            warnings.Add("No typeName given and no document default - '" + SafeName(first) + "' was used. Pass typeName to choose.");
            return first;
        }

        /// <summary>
        /// Returns null when reading Name throws, so names in results and error messages can be
        /// null or empty.
        /// </summary>
        private static string SafeName(Element el) { try { return el.Name; } catch { return null; } }

        /// <summary>
        /// Returns false on timeout. In that case Result may still hold the previous run's outcome,
        /// or nothing yet.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Text Note";
        }
    }
}
