/*
 * Numbers element marks in Revit on the external-event thread. A caller stores a request with
 * SetParameters, raises the event, then blocks in WaitForCompletion until Execute signals the
 * shared reset event. Execute checks the request, resolves ids to elements that have a position,
 * sorts them along the chosen axis and builds each mark in that order. It then looks for marks
 * already used by other family instances, and either returns the plan (dry run) or writes every
 * mark inside one named transaction. Every outcome, errors included, ends as an anonymous object
 * in Result, and the finally block sets the event so a waiter is released even when Execute
 * throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Services
{
    public class RenumberElementsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private UIApplication _uiApp;
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion reset it, the end of Execute sets
        /// it, and WaitForCompletion blocks on it, so it is the only handshake between the caller's
        /// thread and Revit's.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _resetEvent = new System.Threading.ManualResetEvent(false);
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// These read through _uiApp on every access, so they work only once Execute has stored the
        /// application.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public RenumberRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Call this before raising the event. Resetting here stops a waiter from seeing the
        /// previous run's signal as this run's completion.
        /// </summary>
        public void SetParameters(RenumberRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new System.Collections.Generic.List<string>();
            bool txnStarted = false;

            try
            {
                // A null request is replaced by a default instance so the checks below run against
                // it instead of dereferencing null.
                RenumberRequestInfo req = RequestData ?? new RenumberRequestInfo();

                if (string.IsNullOrWhiteSpace(req.SortBy))
                {
                    throw new ArgumentException("sortBy is required: \"x\", \"y\" or \"z\". It is deliberately not defaulted - a numbering direction that surprises the engineer is worth refusing over.");
                }
                // Trimming and lower-casing means " X " and "x" both select the X axis. The later
                // comparisons rely on the normalised value.
                string axis = req.SortBy.Trim().ToLowerInvariant();
                if (axis != "x" && axis != "y" && axis != "z")
                {
                    throw new ArgumentException("sortBy must be \"x\", \"y\" or \"z\" - got \"" + req.SortBy + "\". These are Revit's model axes, the same ones list_elements_advanced_filtered reports in XCoordinate/YCoordinate/ZCoordinate properties.");
                }
                if (req.ElementIds == null || req.ElementIds.Count == 0)
                {
                    throw new ArgumentException("elementIds is required and non-empty.");
                }

                // Defaults give marks like 01, 02, … when only sortBy and elementIds are sent.
                int start = req.StartNumber ?? 1;
                int pad = req.Pad ?? 2;
                if (pad < 0 || pad > 10)
                {
                    throw new ArgumentException("pad must be 0-10; got " + pad + ".");
                }
                string prefix = req.Prefix ?? "";

                // Resolve and capture location FIRST. Unlocatable elements are reported
                // and skipped rather than guessed at - numbering them at 0,0,0 would
                // put arbitrary marks in the middle of the real sequence.
                var located = new System.Collections.Generic.List<Tuple<Element, XYZ>>();
                var unresolved = new System.Collections.Generic.List<string>();
                var unlocatable = new System.Collections.Generic.List<string>();
                foreach (string raw in req.ElementIds)
                {
                    // Blank ids are dropped silently and appear in neither skip list.
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // An id such as "12a" fails to parse and is reported as not a number, while "
                    // 42 " parses after trimming.
                    if (!long.TryParse(raw.Trim(), out long iv))
                    {
                        unresolved.Add(raw + " (not a number)");
                        continue;
                    }
                    Element el = null;
                    // Any exception from the lookup is swallowed, so a bad id lands in unresolved
                    // instead of aborting the batch.
                    try { el = _doc.GetElement(ElementIdCompat.New(iv)); } catch { }
                    if (el == null)
                    {
                        unresolved.Add(raw.Trim());
                        continue;
                    }
                    XYZ p = LocationOf(el);
                    if (p == null)
                    {
                        unlocatable.Add(raw.Trim());
                        continue;
                    }
                    located.Add(Tuple.Create(el, p));
                }
                if (unresolved.Count > 0)
                {
                    // The count covers every skipped id, but only the first 15 are listed, to keep
                    // the message short.
                    warnings.Add(unresolved.Count + " id(s) did not resolve and were skipped: "
                        + string.Join(", ", System.Linq.Enumerable.Take(unresolved, 15)) + ".");
                }
                if (unlocatable.Count > 0)
                {
                    warnings.Add(unlocatable.Count + " element(s) have no location or bounding box to sort by and were skipped: "
                        + string.Join(", ", System.Linq.Enumerable.Take(unlocatable, 15)) + ".");
                }
                // No transaction has started yet, so this throw reaches the outer catch with txn
                // reported as null.
                if (located.Count == 0)
                {
                    throw new ArgumentException("No locatable element resolved - nothing to number.");
                }

                // Sort by the requested axis, in FEET internally; marks read in mm.
                System.Func<XYZ, double> key =
                    axis == "x" ? (XYZ p) => p.X :
                    axis == "y" ? (XYZ p) => p.Y :
                                  (XYZ p) => p.Z;
                // LINQ ordering is stable, so elements with equal coordinates keep the order they
                // had in elementIds.
                System.Collections.Generic.List<Tuple<Element, XYZ>> ordered = req.Descending
                    ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(located, t => key(t.Item2)))
                    : System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(located, t => key(t.Item2)));

                // The mapping is computed BEFORE the transaction opens: validation and
                // planning must be side-effect-free, or a dryRun would have already
                // mutated the document.
                var mapping = new System.Collections.Generic.List<Tuple<Element, string, XYZ>>();
                // With start 7, pad 3 and prefix "C-", the marks run C-007, C-008, …; with pad 2,
                // number 123 stays "123" because PadLeft never truncates.
                int n = start;
                foreach (Tuple<Element, XYZ> el in ordered)
                {
                    string mark = prefix + (pad > 0 ? n.ToString().PadLeft(pad, '0') : n.ToString());
                    mapping.Add(Tuple.Create(el.Item1, mark, el.Item2));
                    n++;
                }

                // Collision pre-flight: a computed mark that already exists on an
                // element OUTSIDE this batch means two elements will share a mark.
                // Revit accepts the write and warns nowhere; schedules then
                // double-count and keynote/number references silently hit the wrong
                // element. Warn - don't refuse: renumbering INTO an existing range
                // after deleting those elements is a legitimate re-run case.
                var computed = new System.Collections.Generic.HashSet<string>(
                    System.Linq.Enumerable.Select(mapping, m => m.Item2), System.StringComparer.Ordinal);
                // Elements in this batch are excluded because their current marks are about to be
                // overwritten, so matching them would be a false collision.
                var batchIds = new System.Collections.Generic.HashSet<long>(
                    System.Linq.Enumerable.Select(mapping, m => m.Item1.Id.GetValue()));
                var collisions = new System.Collections.Generic.List<string>();
                try
                {
                    // Only non-type family instances are scanned for existing marks.
                    var existing = new FilteredElementCollector(_doc)
                        .WhereElementIsNotElementType()
                        .WherePasses(new ElementClassFilter(typeof(FamilyInstance)));
                    foreach (Element e in existing)
                    {
                        if (batchIds.Contains(e.Id.GetValue())) continue;
                        Parameter pm = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (pm == null || !pm.HasValue) continue;
                        string v = pm.AsString();
                        if (string.IsNullOrEmpty(v)) continue;
                        // Stops recording after 20 matches, which is why the message reports the
                        // count with a "+". An element is listed once per matching mark it
                        // carries.
                        if (computed.Contains(v) && collisions.Count < 20)
                        {
                            collisions.Add(v + " (already on element " + e.Id.GetValue() + ")");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only downgrades to a warning; numbering still proceeds.
                    warnings.Add("Collision pre-flight could not complete: " + ex.Message);
                }
                if (collisions.Count > 0)
                {
                    warnings.Add("MARK COLLISIONS: " + collisions.Count + "+ of the marks about to be assigned already exist on other elements - Revit will warn per duplicate and schedules will double-count: "
                        + string.Join(", ", System.Linq.Enumerable.Take(collisions, 10)) + ". A different prefix or startNumber avoids this.");
                }

                // A dry run returns before any transaction exists, so the document is untouched
                // and txn is null.
                if (req.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        ok = true, dryRun = true, txn = (string)null, ms = sw.ElapsedMilliseconds,
                        warnings,
                        plan = new
                        {
                            count = mapping.Count,
                            sortBy = axis + (req.Descending ? " (descending)" : " (ascending)"),
                            mapping = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(mapping, m => (object)new
                            {
                                // Position is the sort key converted from feet to millimetres and
                                // rounded to 0.1. For example, 10 ft on the axis reads 3048.0.
                                elementId = m.Item1.Id.GetValue(),
                                mark = m.Item2,
                                position = Math.Round(key(m.Item3) * FeetToMm, 1),
                            }))
                        }
                    };
                    return;
                }

                var renumbered = new System.Collections.Generic.List<string>();
                var writeFailures = new System.Collections.Generic.List<string>();
                using (var txn = new Transaction(_doc, TxnName))
                {
                    txn.Start();
                    // Set before the writes so the error result can name the transaction that was
                    // attempted and rolled back.
                    txnStarted = true;
                    try
                    {
                        foreach (Tuple<Element, string, XYZ> m in mapping)
                        {
                            try
                            {
                                Parameter p = m.Item1.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                                // A missing or read-only Mark is recorded and skipped, so one
                                // locked element does not stop the rest.
                                if (p == null || p.IsReadOnly)
                                {
                                    writeFailures.Add("element " + m.Item1.Id.GetValue() + ": Mark " + (p == null ? "absent" : "read-only"));
                                    continue;
                                }
                                p.Set(m.Item2);
                                renumbered.Add(m.Item1.Id.GetValue().ToString());
                            }
                            catch (Exception ex)
                            {
                                writeFailures.Add("element " + m.Item1.Id.GetValue() + ": " + ex.Message);
                            }
                        }
                        // Throwing here routes through the catch below, so a batch where every
                        // write failed is rolled back. Partial success still commits.
                        if (renumbered.Count == 0)
                        {
                            throw new InvalidOperationException("No element's Mark could be written. Nothing was committed. First failures: "
                                + string.Join(" | ", System.Linq.Enumerable.Take(writeFailures, 3)));
                        }
                        txn.Commit();
                    }
                    catch (Exception)
                    {
                        // Rolls back on any exception, including the all-failed case above. The
                        // bare throw keeps the original exception for the outer catch.
                        txn.RollBack();
                        throw;
                    }
                }

                // Each failed element keeps its old mark while its planned number is still
                // consumed, so the written marks skip values.
                if (writeFailures.Count > 0)
                {
                    warnings.Add(writeFailures.Count + " element(s) kept their old mark - THE SEQUENCE HAS GAPS: "
                        + string.Join(" | ", System.Linq.Enumerable.Take(writeFailures, 10)) + ".");
                }

                sw.Stop();
                Result = new
                {
                    ok = true,
                    elementIds = renumbered.ToArray(),
                    txn = TxnName,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                    numbered = renumbered.Count,
                    failed = writeFailures.Count,
                    firstMark = mapping.Count > 0 ? mapping[0].Item2 : null,
                    lastMark = mapping.Count > 0 ? mapping[mapping.Count - 1].Item2 : null,
                };
            }
            catch (Exception ex)
            {
                // Every failure becomes ok = false with the message, plus any warnings gathered
                // before the throw.
                sw.Stop();
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    txn = txnStarted ? TxnName : null,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                };
            }
            finally
            {
                // Always signals, on success, dry run or error, so WaitForCompletion returns as
                // soon as Execute ends.
                _resetEvent.Set();
            }
        }

        // Location in FEET. Curve-hosted/line-based elements use the curve
        // midpoint - numbering a wall run "along x" by its endpoint would split a
        // long straight wall into two runs of marks.
        private static XYZ LocationOf(Element el)
        {
            // Any exception while reading location or bounds yields null, and the caller then
            // lists the element as unlocatable.
            try
            {
                if (el.Location is LocationPoint lp && lp.Point != null)
                {
                    return lp.Point;
                }
                if (el.Location is LocationCurve lc && lc.Curve != null)
                {
                    // The normalised parameter 0.5 evaluates the curve at its midpoint.
                    return lc.Curve.Evaluate(0.5, true);
                }
                BoundingBoxXYZ b = el.get_BoundingBox(null);
                if (b != null)
                {
                    // Falls back to the centre of the model bounding box, found by averaging its
                    // min and max corners.
                    return (b.Min + b.Max) / 2.0;
                }
            }
            catch { }
            return null;
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false on timeout. Result may then still be unset or hold an earlier run's
            // value.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Renumber Elements";
        }
        /// <summary>
        /// One foot is exactly 304.8 mm. This is used only to report positions in the dry-run plan.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Used both as the Revit transaction name and as the txn field in results.
        /// </summary>
        private const string TxnName = "MCP:renumber_elements";
    }
}
