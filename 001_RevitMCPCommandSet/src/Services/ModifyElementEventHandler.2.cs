using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Revit external event handler that performs one geometric <em>edit</em> on an
    /// existing element set: <c>move</c>, <c>rotate</c>, <c>mirror</c>, <c>copy</c>,
    /// <c>pin</c> or <c>unpin</c>. Revit transaction name MCP:modify_element.
    ///
    /// Every call here is a documented RevitAPI method; the class is argument checking
    /// and bounding-box arithmetic around them:
    ///
    ///   ElementTransformUtils.MoveElements(doc, ids, translation)
    ///     -> the element's Location MOVES. Not the same operation as writing an
    ///        offset parameter, which leaves the location where it is.
    ///   ElementTransformUtils.RotateElements(doc, ids, axis, radians)
    ///   ElementTransformUtils.MirrorElements(doc, ids, plane, duplicate:false)
    ///   ElementTransformUtils.CopyElements(doc, ids, translation)
    ///        -> its return is ALREADY the new element ids; there is no need to
    ///           re-query to find what it made.
    ///   Element.Pinned
    ///
    /// Behaviour the caller can rely on:
    ///  - Ids that do not resolve are skipped and listed in the warnings; the call
    ///    fails only when none resolves.
    ///  - A mirror needs mirrorAxis "x" or "y"; there is no default axis.
    ///  - Without centerMm, rotate and mirror use the combined bounding-box centre
    ///    of the set and echo it back; a set with no bounding box is refused.
    ///  - Copying MEP elements produces geometry only, without connector topology;
    ///    the response says so whenever the copy set contains any MEP element.
    ///  - A failure inside the transaction rolls the whole edit back.
    /// </summary>
    public class ModifyElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>The model itself is feet; the caller thinks in millimetres.</summary>
        private const double FeetToMm = 304.8;

        private readonly System.Threading.ManualResetEvent _resetEvent = new System.Threading.ManualResetEvent(false);

        public void ResetCompletion() => _resetEvent.Reset();

        public ModifyElementRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(ModifyElementRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        // Each handler names its own distinct transaction, so each edit is its own
        // undo step. SURFACED VERBATIM in the success payload (`txn`) as well.
        private const string TxnName = "MCP:modify_element";

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            bool committed = false;
            try
            {
                var info = RequestData ?? new ModifyElementRequestInfo();
                string action = (info.Action ?? "").Trim().ToLowerInvariant();
                string[] valid = { "move", "rotate", "mirror", "copy", "pin", "unpin" };
                if (!valid.Contains(action))
                    throw new ArgumentException(
                        $"Unknown action '{info.Action}'. Valid: {string.Join(", ", valid)}.");

                if (info.ElementIds == null || info.ElementIds.Count == 0)
                    throw new ArgumentException("elementIds is required and non-empty.");

                // Resolve every id first. Ids that do not resolve are skipped and
                // reported; the call is refused only when none resolves.
                var elements = new List<Element>();
                var unresolved = new List<string>();
                foreach (var raw in info.ElementIds)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    if (!long.TryParse(raw.Trim(), out long num)) { unresolved.Add($"{raw} (not a number)"); continue; }
                    Element el = null;
                    try { el = _doc.GetElement(ElementIdCompat.New(num)); }
                    catch { }
                    if (el == null) unresolved.Add(raw.Trim());
                    else elements.Add(el);
                }
                if (unresolved.Count > 0)
                    warnings.Add($"{unresolved.Count} id(s) did not resolve and were skipped: " +
                                 $"{string.Join(", ", unresolved.Take(15))}" +
                                 (unresolved.Count > 15 ? ", ..." : "") + ".");
                if (elements.Count == 0)
                    throw new ArgumentException("No element id resolved - nothing to modify. " +
                                                "An empty set succeeding would read as 'done'.");

                var ids = elements.Select(e => e.Id).ToList();

                // Parse the action-dependent arguments up front, before anything runs.
                XYZ translation = null;
                if (action == "move" || action == "copy")
                {
                    if (info.TranslationMm == null || info.TranslationMm.Count != 3)
                        throw new ArgumentException(
                            $"{action} requires translationMm as [x, y, z] in millimetres.");
                    translation = new XYZ(
                        ParameterUnitHelper.MillimetersToFeet(info.TranslationMm[0]),
                        ParameterUnitHelper.MillimetersToFeet(info.TranslationMm[1]),
                        ParameterUnitHelper.MillimetersToFeet(info.TranslationMm[2]));
                }

                XYZ center = null;
                bool centerDerived = false;
                if (action == "rotate" || action == "mirror")
                {
                    if (info.CenterMm != null && info.CenterMm.Count == 3)
                        center = new XYZ(
                            ParameterUnitHelper.MillimetersToFeet(info.CenterMm[0]),
                            ParameterUnitHelper.MillimetersToFeet(info.CenterMm[1]),
                            ParameterUnitHelper.MillimetersToFeet(info.CenterMm[2]));
                    else
                    {
                        center = CombinedBboxCenter(elements);
                        centerDerived = true;
                        if (center == null)
                            throw new ArgumentException(
                                "No centerMm was given and the selected elements have no bounding " +
                                "box to derive one from. Pass centerMm explicitly.");
                        warnings.Add($"No centerMm given - using the combined bounding-box centre " +
                                     $"{PointMm(center)} (mm). Echoed so you can see what was used.");
                    }
                }
                if (action == "rotate")
                {
                    // Checked for presence, not `== 0`: a genuine 0.0 must not read as missing.
                    if (info.RotationDegrees == null)
                        throw new ArgumentException("rotate requires rotationDegrees.");
                }
                string axis = (info.MirrorAxis ?? "").Trim().ToLowerInvariant();
                if (action == "mirror" && axis != "x" && axis != "y")
                    throw new ArgumentException(
                        "mirror requires mirrorAxis \"x\" or \"y\". There is no default - a wrong " +
                        "guess flips the model the wrong way.");

                // MEP elements in a copy set are counted before anything runs, so the
                // warning also reaches a dry run.
                int mepInSet = 0;
                if (action == "copy")
                {
                    mepInSet = elements.Count(IsMepElement);
                    if (mepInSet > 0)
                    {
                        warnings.Add(
                            $"{mepInSet} of {elements.Count} element(s) being copied are MEP. COPIED MEP " +
                            "ELEMENTS HAVE NO CONNECTOR TOPOLOGY - geometry only (measured: a CopyElements " +
                            "clone of a whole duct network has zero physical connectivity). The copies will " +
                            "not traverse, not join a system, and not carry flow. If you need a working " +
                            "network, create it with the MEP creation tools instead.");
                    }
                }

                int pinChanged = 0;
                if (action == "pin" || action == "unpin")
                {
                    bool target = action == "pin";
                    pinChanged = elements.Count(e =>
                    { try { return e.Pinned == target; } catch { return false; } });
                }

                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true, ["dryRun"] = true, ["txn"] = null, ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings,
                        ["plan"] = new Dictionary<string, object>
                        {
                            ["action"] = action,
                            ["elementCount"] = elements.Count,
                            // Echoed in millimetres, the unit the caller used.
                            ["translationMm"] = translation != null ? PointMmObj(translation) : null,
                            ["rotationDegrees"] = info.RotationDegrees,
                            ["centerMm"] = center != null ? PointMmObj(center) : null,
                            ["centerDerived"] = centerDerived,
                            ["mirrorAxis"] = action == "mirror" ? axis : null,
                            ["mepElementsInCopy"] = action == "copy" ? (object)mepInSet : null,
                        },
                    };
                    return;
                }

                var createdIds = new List<string>();
                int changed = 0;

                using (var txn = new Transaction(_doc, TxnName))
                {
                    txn.Start();
                    committed = true;
                    try
                    {
                        switch (action)
                        {
                            case "move":
                                ElementTransformUtils.MoveElements(_doc, ids, translation);
                                changed = ids.Count;
                                break;

                            case "rotate":
                            {
                                // The caller gives degrees; the Revit API takes radians.
                                double radians = info.RotationDegrees.Value * Math.PI / 180.0;
                                var line = Line.CreateUnbound(center, XYZ.BasisZ);
                                ElementTransformUtils.RotateElements(_doc, ids, line, radians);
                                changed = ids.Count;
                                break;
                            }

                            case "mirror":
                            {
                                // axis "x" mirrors ACROSS the x axis, which is the plane y=const,
                                // so its NORMAL is +Y.
                                var normal = axis == "x" ? XYZ.BasisY : XYZ.BasisX;
                                var plane = Plane.CreateByNormalAndOrigin(normal, center);
                                ElementTransformUtils.MirrorElements(_doc, ids, plane, false);
                                changed = ids.Count;
                                break;
                            }

                            case "copy":
                            {
                                var newIds = ElementTransformUtils.CopyElements(_doc, ids, translation);
                                createdIds = newIds.Select(i => i.GetValue().ToString()).ToList();
                                changed = createdIds.Count;
                                break;
                            }

                            case "pin":
                            case "unpin":
                            {
                                bool target = action == "pin";
                                foreach (var el in elements)
                                {
                                    try { bool was = el.Pinned; el.Pinned = target; if (was != target) changed++; }
                                    catch (Exception ex) { warnings.Add($"element {el.Id.GetValue()}: {ex.Message}"); }
                                }
                                if (pinChanged > 0)
                                    warnings.Add($"{pinChanged} element(s) were already " +
                                                 $"{(target ? "pinned" : "unpinned")}.");
                                break;
                            }
                        }

                        var status = txn.Commit();
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "Revit did not commit the " + action + " (transaction status " + status
                                + "); nothing was changed.");
                    }
                    catch (Exception)
                    {
                        if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                        throw;
                    }
                }

                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true, ["elementIds"] = action == "copy" ? createdIds.ToArray()
                        : ids.Select(i => i.GetValue().ToString()).ToArray(),
                    ["txn"] = TxnName, ["ms"] = sw.ElapsedMilliseconds, ["warnings"] = warnings,
                    ["action"] = action, ["changed"] = changed,
                    ["createdIds"] = action == "copy" ? createdIds : null,
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // `committed` tells the caller whether the transaction was started.
                Result = new { ok = false, error = ex.Message, txn = committed ? TxnName : null, ms = sw.ElapsedMilliseconds, warnings = warnings };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// True when the element belongs to one of the duct, pipe, flex duct/pipe,
        /// fitting, accessory, terminal, cable tray, conduit, plumbing fixture or
        /// mechanical equipment categories.
        /// </summary>
        private static bool IsMepElement(Element el)
        {
            try
            {
                if (el.Category == null) return false;
                var bic = (BuiltInCategory)el.Category.Id.GetValue();
                return bic == BuiltInCategory.OST_Conduit || bic == BuiltInCategory.OST_CableTray
                    || bic == BuiltInCategory.OST_PipeAccessory || bic == BuiltInCategory.OST_FlexPipeCurves
                    || bic == BuiltInCategory.OST_PipeFitting || bic == BuiltInCategory.OST_PipeCurves
                    || bic == BuiltInCategory.OST_FlexDuctCurves || bic == BuiltInCategory.OST_DuctAccessory
                    || bic == BuiltInCategory.OST_DuctTerminal || bic == BuiltInCategory.OST_DuctFitting
                    || bic == BuiltInCategory.OST_DuctCurves || bic == BuiltInCategory.OST_PlumbingFixtures
                    || bic == BuiltInCategory.OST_MechanicalEquipment;
            }
            catch { return false; }
        }

        /// <summary>
        /// Union of all the set's bounding boxes, as the point at their centre. Used as
        /// the default rotate/mirror centre so "mirror these elements in place" needs
        /// no coordinates. Returns null when nothing in the set has a box - the caller
        /// then refuses rather than defaulting to the origin.
        /// </summary>
        private static XYZ CombinedBboxCenter(List<Element> elements)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (var el in elements)
            {
                BoundingBoxXYZ bb = null;
                try { bb = el.get_BoundingBox(null); } catch { }
                if (bb == null) continue;
                any = true;
                minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
            }
            if (!any) return null;
            return new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
        }

        private static string PointMm(XYZ p) =>
            $"[{Math.Round(p.X * FeetToMm, 1)}, {Math.Round(p.Y * FeetToMm, 1)}, {Math.Round(p.Z * FeetToMm, 1)}]";

        private static object PointMmObj(XYZ p) =>
            new { x = Math.Round(p.X * FeetToMm, 1), y = Math.Round(p.Y * FeetToMm, 1), z = Math.Round(p.Z * FeetToMm, 1) };

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        public string GetName() => "Modify Element";
    }
}
