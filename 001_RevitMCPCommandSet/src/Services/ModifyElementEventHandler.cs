/*
 * Runs one element edit requested by a caller inside Revit's external-event context.
 * SetParameters, and SetChangeType for type changes, store the request; Revit then calls Execute
 * on its own thread, and WaitForCompletion lets the caller block until Execute's finally block
 * signals the shared ManualResetEvent. Execute parses and resolves ids, checks the chosen action's
 * own inputs, and then either returns a plan for a dry run or performs one ElementTransformUtils
 * call or pin loop inside a single named transaction. change_type goes to ExecuteChangeType, which
 * validates through ChangeTypeRules and a per-element IsValidType check before its transaction
 * opens, reads connectors before and after the change, and reports a per-element type read-back.
 * Every path ends by assigning Result, which always carries ok, txn, ms and warnings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// Wraps stock Revit placement operations behind one tool. Every one of these is a Revit method
    /// (ElementTransformUtils) - nothing is hand-derived.
    ///
    /// What "fidelity" means here: the element is where and what orientation the caller asked for.
    /// It does NOT mean the copied MEP elements still carry their connector topology - they do not,
    /// and the warning says so.
    /// </summary>
    public class ModifyElementEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Completion signal shared between Revit's thread, which sets it in Execute's finally, and
        /// the waiting caller. It starts unsignalled, so a wait made before any run blocks until it
        /// times out.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// Reset before each request: a wait that returns the PREVIOUS call's completion signal
        /// would report success for a call that never ran.
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Assigned at the top of every Execute. The two properties below read through it, so they
        /// only work once Execute has started.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Read once per Execute. A null request is treated as an empty one, which then fails the
        /// action check as an unknown action.
        /// </summary>
        public ModifyElementRequestInfo RequestData { get; private set; }
        /// <summary>
        /// Holds the last run's outcome: a dictionary on success or dry run, or an anonymous object
        /// with ok=false when anything threw. Read it only after WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        public void SetParameters(ModifyElementRequestInfo data)
        {
            RequestData = data;
            // Clearing the signal here as well as in ResetCompletion means a wait that starts
            // after the parameters are set cannot see the previous run's Set.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Millimetres per foot, Revit's internal length unit. It is used only to echo points back
        /// in mm, so 1.0 ft reads as 304.8.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Every transaction this handler opens gets this name, and the same name is echoed as txn
        /// in Result, so the undo history and the reply name the same thing.
        /// </summary>
        private const string TxnName = "MCP:modify_element";

        /// <summary>
        /// Order: validate the action and ids, dispatch change_type, validate the per-action
        /// inputs, exit early for a dry run, then run one transaction. Any exception becomes an
        /// ok=false reply, and the finally always signals completion, so a waiting caller is
        /// released even on failure.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Set to true only once a transaction has started, so the failure reply names the
            // transaction only when one was actually opened.
            bool txnStarted = false;
            try
            {
                var info = RequestData ?? new ModifyElementRequestInfo();
                // Normalised before the comparison, so ' Move ' matches move. A null action
                // becomes the empty string and fails the check below.
                string action = (info.Action ?? "").Trim().ToLowerInvariant();
                string[] valid = { "move", "rotate", "mirror", "copy", "pin", "unpin", "change_type" };
                if (!valid.Contains(action))
                    throw new ArgumentException(
                        "Unknown action '" + info.Action + "'. Valid: " + string.Join(", ", valid) + ".");

                if (info.ElementIds == null || info.ElementIds.Count == 0)
                    throw new ArgumentException("elementIds is required and non-empty.");

                var elements = new List<Element>();
                var unresolved = new List<string>();
                // Blank entries are skipped without a warning. Non-numeric entries and ids that
                // return no element are collected as unresolved and do not stop the run.
                foreach (var raw in info.ElementIds)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    long id;
                    if (!long.TryParse(raw.Trim(), out id))
                    {
                        unresolved.Add(raw + " (not a number)");
                        continue;
                    }
                    Element el = null;
                    // Failures from GetElement are swallowed and treated like a missing element,
                    // so the id lands in the unresolved list.
                    try { el = _doc.GetElement(ElementIdCompat.New(id)); } catch { }
                    if (el == null) unresolved.Add(raw.Trim());
                    else elements.Add(el);
                }
                // Only the first 15 unresolved ids are listed. With 20 unresolved, the warning
                // starts with 20, lists 15 ids and ends with ', ...'.
                if (unresolved.Count > 0)
                    warnings.Add(unresolved.Count + " id(s) did not resolve and were skipped: "
                        + string.Join(", ", unresolved.Take(15)) + (unresolved.Count > 15 ? ", ..." : "") + ".");
                // A partly resolved list goes ahead with the elements that were found; only a
                // request where nothing resolved is an error.
                if (elements.Count == 0)
                    throw new ArgumentException(
                        "No element id resolved - nothing to modify. An empty set succeeding would read as 'done'.");

                // The transform calls below take this id list, while pin and unpin iterate the
                // Element objects themselves.
                var ids = elements.Select(e => e.Id).ToList();

                // ---------------- change_type ----------------
                //
                // Handled in its own branch, because it does not fit the shape of the placement
                // actions below. `move` takes one vector; `rotate` and `mirror` take one centre.
                // `change_type` takes nothing shared at all - the new type is checked PER element
                // against Revit, and each element is reported against that judgement. So it gets
                // its own plan, its own validation, and its own fidelity read-back.
                if (action == "change_type")
                {
                    // ExecuteChangeType assigns Result itself and may set txnStarted through the
                    // ref, so the outer catch still names the transaction if its transaction
                    // failed. The finally still signals completion after this return.
                    ExecuteChangeType(info, elements, warnings, sw, ref txnStarted);
                    return;
                }

                // ---------------- validate the action's own inputs ------
                XYZ translationFt = null;
                // copy takes the same translation as move: the copies are placed offset from the
                // originals by this vector, converted from millimetres before any transform.
                if (action == "move" || action == "copy")
                {
                    // Exactly three components are required; a list of two is rejected rather than
                    // given a zero z.
                    if (info.TranslationMm == null || info.TranslationMm.Count != 3)
                        throw new ArgumentException(
                            action + " requires translationMm as [x, y, z] in millimetres.");
                    translationFt = new XYZ(
                        ParameterUnitHelper.MillimetersToFeet(info.TranslationMm[0]),
                        ParameterUnitHelper.MillimetersToFeet(info.TranslationMm[1]),
                        ParameterUnitHelper.MillimetersToFeet(info.TranslationMm[2]));
                }

                XYZ centerFt = null;
                bool centerDerived = false;
                // rotate and mirror share one centre. An explicit centerMm needs exactly three
                // values; a missing list, or one with any other count, falls through to a centre
                // derived from the selection's bounding boxes, which is then reported back.
                if (action == "rotate" || action == "mirror")
                {
                    if (info.CenterMm != null && info.CenterMm.Count == 3)
                    {
                        centerFt = new XYZ(
                            ParameterUnitHelper.MillimetersToFeet(info.CenterMm[0]),
                            ParameterUnitHelper.MillimetersToFeet(info.CenterMm[1]),
                            ParameterUnitHelper.MillimetersToFeet(info.CenterMm[2]));
                    }
                    else
                    {
                        // Echo the derived centre rather than defaulting to the world origin
                        // silently: rotating about the origin by accident moves things a long way
                        // and the caller would never know why.
                        centerFt = CombinedBboxCenter(elements);
                        // Recorded so the dry-run plan can say whether the centre came from the
                        // caller or from the bounding boxes.
                        centerDerived = true;
                        if (centerFt == null)
                            throw new ArgumentException(
                                "No centerMm was given and the selected elements have no bounding box to "
                                + "derive one from. Pass centerMm explicitly.");
                        warnings.Add(
                            "No centerMm given - using the combined bounding-box centre " + PointMm(centerFt)
                            + " (mm). Echoed so you can see what was used.");
                    }
                }

                // Only presence is checked. Any degree value, including zero or a negative one, is
                // passed on to RotateElements.
                if (action == "rotate")
                {
                    if (info.RotationDegrees == null)
                        throw new ArgumentException("rotate requires rotationDegrees.");
                }

                // Read for every action but enforced only for mirror. After trimming and lowering,
                // 'X' and ' y ' are both accepted.
                string axis = (info.MirrorAxis ?? "").Trim().ToLowerInvariant();
                if (action == "mirror" && axis != "x" && axis != "y")
                    throw new ArgumentException(
                        "mirror requires mirrorAxis \"x\" or \"y\". There is no default - a wrong guess "
                        + "flips the model the wrong way.");

                // Counted before the dry-run exit so the plan reports it too. With 3 MEP elements
                // among 5 copied, the warning starts '3 of 5 element(s)'.
                int mepInCopy = 0;
                if (action == "copy")
                {
                    mepInCopy = elements.Count(IsMepElement);
                    if (mepInCopy > 0)
                        warnings.Add(
                            mepInCopy + " of " + elements.Count + " element(s) being copied are MEP. "
                            + "COPIED MEP ELEMENTS HAVE NO CONNECTOR TOPOLOGY - geometry only (measured: a "
                            + "CopyElements clone of a whole duct network has zero physical connectivity). "
                            + "The copies will not traverse, not join a system, and not carry flow. If you "
                            + "need a working network, create it with the MEP creation tools instead.");
                }

                // Counted before the transaction, only for the 'already pinned/unpinned' warning.
                // An element whose Pinned read throws is not counted.
                int alreadyPinned = 0;
                if (action == "pin" || action == "unpin")
                {
                    bool target = action == "pin";
                    alreadyPinned = elements.Count(e =>
                    {
                        try { return e.Pinned == target; } catch { return false; }
                    });
                }

                // ---------------- dry run ------------------------------
                if (info.DryRun)
                {
                    // A dry run returns the fully validated plan without opening a transaction, so
                    // txn is null and the model is untouched. Every warning gathered so far is
                    // included, such as the derived centre and the MEP copy notice.
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        ["ok"] = true,
                        ["dryRun"] = true,
                        ["txn"] = null,
                        ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings,
                        ["plan"] = new Dictionary<string, object>
                        {
                            ["action"] = action,
                            ["elementCount"] = elements.Count,
                            ["translationMm"] = translationFt != null ? (object)PointMmObj(translationFt) : null,
                            ["rotationDegrees"] = info.RotationDegrees,
                            ["centerMm"] = centerFt != null ? (object)PointMmObj(centerFt) : null,
                            ["centerDerived"] = centerDerived,
                            ["mirrorAxis"] = action == "mirror" ? axis : null,
                            ["mepElementsInCopy"] = action == "copy" ? (object)mepInCopy : null
                        }
                    };
                    return;
                }

                // ---------------- the Revit operation ------------------
                List<string> newIds = new List<string>();
                // changed counts the ids passed to the transform for move, rotate and mirror, the
                // new ids for copy, and each successful Pinned set for pin and unpin.
                int changed = 0;

                // One transaction covers the whole edit, so a single undo reverts every element.
                // The using block disposes it after the commit or the rollback.
                using (Transaction tx = new Transaction(_doc, TxnName))
                {
                    tx.Start();
                    txnStarted = true;
                    try
                    {
                        switch (action)
                        {
                            case "move":
                                ElementTransformUtils.MoveElements(_doc, ids, translationFt);
                                changed = ids.Count;
                                break;

                            case "rotate":
                                // Degrees become radians, so 90 gives pi/2, about 1.5708. The axis
                                // is vertical through the centre, so the rotation happens in plan
                                // and z values stay the same.
                                double radians = info.RotationDegrees.Value * Math.PI / 180.0;
                                Line axisLine = Line.CreateUnbound(centerFt, XYZ.BasisZ);
                                ElementTransformUtils.RotateElements(_doc, ids, axisLine, radians);
                                changed = ids.Count;
                                break;

                            case "mirror":
                                // MirrorElements (not hand-derived). The plane passes through the
                                // centre and contains the chosen axis, so its normal is the other
                                // horizontal axis.
                                var normal = axis == "x" ? XYZ.BasisY : XYZ.BasisX;
                                // With axis x and centre (0, 5, 0) ft the plane is y = 5 with
                                // normal +Y, so a point at y = 7 lands at y = 3. The false
                                // argument mirrors the originals instead of making copies.
                                var plane = Plane.CreateByNormalAndOrigin(normal, centerFt);
                                ElementTransformUtils.MirrorElements(_doc, ids, plane, false);
                                changed = ids.Count;
                                break;

                            case "copy":
                                // CopyElements returns the ids of the new elements. The originals
                                // stay where they are, and only the new ids are returned, as both
                                // elementIds and createdIds.
                                var newElementIds = ElementTransformUtils.CopyElements(_doc, ids, translationFt);
                                newIds = newElementIds.Select(i => i.GetValue().ToString()).ToList();
                                changed = newIds.Count;
                                break;

                            case "pin":
                            case "unpin":
                                // Each element is set on its own: one that throws adds a warning
                                // naming it, and the rest still change inside the same
                                // transaction.
                                bool pin = action == "pin";
                                foreach (var el in elements)
                                {
                                    try
                                    {
                                        bool was = el.Pinned;
                                        el.Pinned = pin;
                                        if (was != pin) changed++;
                                    }
                                    catch (Exception pex)
                                    {
                                        warnings.Add("element " + el.Id.GetValue() + ": " + pex.Message);
                                    }
                                }
                                // alreadyPinned was counted before the change. Elements already in
                                // the target state are still set but are not counted in changed.
                                if (alreadyPinned > 0)
                                    warnings.Add(alreadyPinned + " element(s) were already "
                                        + (pin ? "pinned" : "unpinned") + ".");
                                break;
                        }
                        // Commit comes after the whole switch, so an exception from any transform
                        // reaches the catch while the transaction is still started.
                        var status = tx.Commit();
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "Revit did not commit the " + action + " (transaction status " + status
                                + "); nothing was changed.");
                    }
                    catch (Exception)
                    {
                        // RollBack explicitly, so a failure leaves no transaction open.
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                        // Rethrown so the outer catch turns it into the ok=false reply, with the
                        // transaction named.
                        throw;
                    }
                }

                sw.Stop();
                // For copy, elementIds are the new copies; for every other action they are the
                // originals' ids as strings.
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["elementIds"] = action == "copy" ? newIds.ToArray() : ids.Select(i => i.GetValue().ToString()).ToArray(),
                    ["txn"] = TxnName,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["action"] = action,
                    ["changed"] = changed,
                    ["createdIds"] = action == "copy" ? newIds : null
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure reply is an anonymous object, unlike the dictionaries above.
                // Warnings gathered before the throw, such as unresolved ids, are still returned.
                Result = new
                {
                    ok = false,
                    message = ex.Message,
                    txn = txnStarted ? TxnName : null,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Signalled on every path, including the early returns for change_type and dry
                // run, so WaitForCompletion is released once any run finishes.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// CHANGE_TYPE - give elements a different TYPE, keeping where they are and what
        /// connects to them. Validate everything (Decide + the per-element IsValidType) before the
        /// transaction opens; read each element's connectors before the commit and again after, so
        /// a lost connection is named.
        /// </summary>
        public ChangeTypeRequest ChangeTypeData { get; private set; }
        /// <summary>
        /// Stored apart from RequestData. ExecuteChangeType reads it, and a null value becomes an
        /// empty request that then fails the exactly-one-of check.
        /// </summary>
        public void SetChangeType(ChangeTypeRequest data) { ChangeTypeData = data; }

        /// <summary>
        /// Destination selector: exactly one of NewTypeId (a numeric element id) or NewTypeKey (a
        /// 'Family: Type' label) must be set. AllowCrossFamily is handed to ChangeTypeRules.Decide.
        /// </summary>
        public sealed class ChangeTypeRequest
        {
            public string NewTypeId { get; set; }
            public string NewTypeKey { get; set; }
            public bool AllowCrossFamily { get; set; }
        }

        /// <summary>
        /// Checks run in this order: selector, duplicates, one category, type resolution, Decide,
        /// then per-element IsValidType. All of them run before any transaction, so every rejection
        /// leaves the model untouched. Then come the dry-run exit, one transaction over every
        /// element to change, and a read-back of each element's type and connectors after the
        /// commit.
        /// </summary>
        private void ExecuteChangeType(
            ModifyElementRequestInfo info,
            List<Element> elements,
            List<string> warnings,
            Stopwatch sw,
            ref bool txnStarted)
        {
            var ct = ChangeTypeData ?? new ChangeTypeRequest();
            bool hasId = !string.IsNullOrWhiteSpace(ct.NewTypeId);
            bool hasKey = !string.IsNullOrWhiteSpace(ct.NewTypeKey);
            // Comparing hasId with hasKey catches both 'neither' and 'both', and the message says
            // which of the two happened.
            if (hasId == hasKey)
                throw new ArgumentException(
                    "change_type needs exactly one of newTypeId or newTypeKey ('Family: Type'); "
                    + (hasId ? "both were given." : "neither was given.") + " Nothing was changed.");

            // Drop the odd duplicate id silently: asking twice is not an error, changing twice is not harm.
            elements = elements.GroupBy(e => e.Id.GetValue()).Select(g => g.First()).ToList();

            // SubjectOf builds plain descriptions so ChangeTypeRules can judge category, family
            // and current type. A selection the category check rejects is refused with the rules'
            // own message.
            var subjects = elements.Select(SubjectOf).ToList();
            var mixed = ChangeTypeRules.CheckOneCategory(subjects);
            if (mixed != null) throw new ArgumentException(mixed.Message);

            // Resolve the destination type: by id (exact) or by the selector's own string.
            ElementType type = hasId ? TypeById(ct.NewTypeId)
                                     : TypeByKey(ct.NewTypeKey, elements[0]);
            // TypeByKey searches the first element's category first, and this runs only after the
            // single-category check has passed.
            var target = TargetOf(type);

            // Decide splits the requested ids into ToChange and AlreadyOfType, or refuses with a
            // message. Whether a change across families is allowed depends on AllowCrossFamily.
            var decision = ChangeTypeRules.Decide(subjects, target, ct.AllowCrossFamily);
            if (!decision.Ok) throw new ArgumentException(decision.Message);

            // Keyed by the same id string SubjectOf used, so every id Decide returns maps back to
            // its Element. Duplicates were removed above, so ToDictionary never meets the same key
            // twice.
            var byId = elements.ToDictionary(e => e.Id.GetValue().ToString(), e => e);
            var toChange = decision.ToChange.Select(id => byId[id]).ToList();

            // Revit's own answer, per element: a loadable type can still be invalid for a given
            // element. Ask before any transaction opens, so the caller hears WHICH element cannot
            // take the type and the model is untouched.
            var invalidFor = toChange
                .Where(e => !IsValidTypeFor(e, type.Id))
                .Select(e => e.Id.GetValue().ToString()).ToList();
            // IsValidTypeFor treats an exception as invalid, so an element that makes Revit throw
            // is named here as well.
            if (invalidFor.Count > 0)
                throw new ArgumentException(
                    ChangeTypeRules.NotValidMessage(target.Label, target.TypeId, invalidFor));

            // Elements already of the type are not an error. Up to 15 of their ids are listed in
            // the warning.
            if (decision.AlreadyOfType.Count > 0)
                warnings.Add(
                    decision.AlreadyOfType.Count + " element(s) are already type '" + target.Label
                    + "' and were left as they are: "
                    + string.Join(", ", decision.AlreadyOfType.Take(15))
                    + (decision.AlreadyOfType.Count > 15 ? ", ..." : "") + ".");
            // Only family instances whose current family name differs from the target's trigger
            // this note, using an ordinal compare with null read as empty. Setting
            // AllowCrossFamily to true is not enough on its own.
            if (ct.AllowCrossFamily
                && subjects.Any(s => s.IsFamilyInstance
                    && !string.Equals(s.FamilyName ?? "", target.FamilyName ?? "", StringComparison.Ordinal)))
                warnings.Add("allow_cross_family is true: element(s) change from another family to '"
                    + target.FamilyName + "'.");

            // MEP connections, read BEFORE the change - the after-read alone cannot name what was lost.
            var before = new Dictionary<string, List<ConnectorState>>();
            // Keyed by the old id. The value is null for elements without a ConnectorManager,
            // which later means those elements get no connection check.
            foreach (var el in toChange) before[el.Id.GetValue().ToString()] = ReadConnectors(el);
            // Counts connected connectors across all MEP elements. A pipe with two connected ends
            // plus a fitting with three gives 5.
            int connectedNow = before.Values.Where(v => v != null)
                .Sum(v => v.Count(c => c.IsConnected));

            // A dry run never calls ChangeTypeId, so it can only warn that connected connectors
            // exist. elementCount here is counted after duplicates were removed.
            if (info.DryRun)
            {
                if (connectedNow > 0)
                    warnings.Add(connectedNow + " connector(s) on these elements are connected now. "
                        + "A dry run cannot predict whether the new type's connectors still meet them: the "
                        + "real change reads every connector before and after and lists any loss in "
                        + "connections_lost.");
                sw.Stop();
                Result = new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new Dictionary<string, object>
                    {
                        ["action"] = "change_type",
                        ["elementCount"] = elements.Count,
                        ["wouldChange"] = toChange.Count,
                        ["alreadyOfType"] = decision.AlreadyOfType,
                        ["newTypeId"] = target.TypeId,
                        ["newTypeLabel"] = target.Label,
                        ["allowCrossFamily"] = ct.AllowCrossFamily,
                        ["mepElements"] = before.Values.Count(v => v != null),
                        ["connectedConnectors"] = connectedNow
                    }
                };
                return;
            }

            // Revit may replace an element; read back by the id that ChangeTypeId returns,
            // recorded inside the transaction.
            var newIdByElement = new Dictionary<string, ElementId>();
            // If every element already has the type, no transaction opens: committed is false, txn
            // is null, and the read-back loop over ToChange runs zero times.
            if (toChange.Count > 0)
            {
                using (Transaction tx = new Transaction(_doc, TxnName))
                {
                    tx.Start();
                    txnStarted = true;
                    try
                    {
                        foreach (var el in toChange)
                        {
                            var oldIdH = el.Id;
                            // The id ChangeTypeId returns is kept. A null or invalid result falls
                            // back to the old id, so the read-back always has an id to look up.
                            var newIdH = el.ChangeTypeId(type.Id);
                            newIdByElement[oldIdH.GetValue().ToString()] =
                                (newIdH != null && newIdH != ElementId.InvalidElementId) ? newIdH : oldIdH;
                        }
                        // A commit status other than Committed is turned into an exception, so a
                        // change Revit did not keep is never reported as done.
                        var status = tx.Commit();
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException(
                                "Revit did not commit the type change (transaction status " + status
                                + "); nothing was changed.");
                    }
                    catch (Exception)
                    {
                        // Rolled back only while the transaction is still Started, so a
                        // transaction that Commit has already ended is not rolled back a second
                        // time.
                        if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                        throw;
                    }
                }
            }

            // THE ANSWER: read every element back AFTER the commit and say what is actually true.
            var fidelity = new List<FidelityRow>();
            var lost = new List<ConnectionLoss>();
            var returnedIds = new List<string>();
            // Loops over Decide's ids rather than the Element objects, because an element may have
            // been replaced and must be found again by its recorded id.
            foreach (var oldKey in decision.ToChange)
            {
                var newId = newIdByElement[oldKey];
                string newKey = newId.GetValue().ToString();
                if (newKey != oldKey)
                    warnings.Add("element " + oldKey + " was replaced by element " + newKey
                        + " by the type change (Revit does this in rare cases).");
                returnedIds.Add(newKey);

                // An element that cannot be found reads as a null actual type, which makes its row
                // fail.
                var el = _doc.GetElement(newId);
                var actual = el != null ? el.GetTypeId() : null;
                // If an element reads back type id 12 when 34 was requested, its row has Ok=false
                // and later appears in READBACK_MISMATCH.
                fidelity.Add(new FidelityRow
                {
                    ElementId = newKey,
                    Field = "type_id",
                    Requested = target.TypeId,
                    Actual = actual != null ? actual.GetValue().ToString() : null,
                    Unit = null,
                    RawInternal = null,
                    Ok = actual != null && actual == type.Id
                });

                // Loss is judged against the before-read stored under the old key and an
                // after-read of the possibly new element. An element that cannot be found is
                // passed as null connectors.
                var wasConnected = before[oldKey];
                if (wasConnected != null)
                    lost.AddRange(ChangeTypeRules.ConnectionsLost(newKey, wasConnected,
                        el != null ? ReadConnectors(el) : null));
            }
            // The result is null when nothing was lost, and then no warning is added.
            string lostWarning = ChangeTypeRules.ConnectionsLostWarning(lost);
            if (lostWarning != null) warnings.Add(lostWarning);

            // ok in the reply is true only when every row matches. The change stays committed
            // either way, and changed counts only the rows that match.
            var mismatches = fidelity.Where(r => !r.Ok).ToList();
            sw.Stop();
            var result = new Dictionary<string, object>
            {
                ["ok"] = mismatches.Count == 0,
                ["committed"] = toChange.Count > 0,
                ["elementIds"] = returnedIds.ToArray(),
                ["txn"] = toChange.Count > 0 ? TxnName : null,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["action"] = "change_type",
                ["changed"] = fidelity.Count(r => r.Ok),
                ["newTypeId"] = target.TypeId,
                ["newTypeLabel"] = target.Label,
                ["alreadyOfType"] = decision.AlreadyOfType,
                ["fidelity"] = fidelity,
                ["connections_lost"] = lost
            };
            // Up to 10 mismatches are named. The message states that the commit happened, so a
            // caller checks the elements before trying again.
            if (mismatches.Count > 0)
                result["error"] = "READBACK_MISMATCH: " + mismatches.Count + " element(s) read back "
                    + "another type after the commit: "
                    + string.Join("; ", mismatches.Take(10).Select(r =>
                        "element " + r.ElementId + " reads type " + (r.Actual ?? "none")
                        + ", not " + r.Requested)) + ". The change committed; check these elements "
                    + "before any retry.";
            Result = result;
        }

        /// <summary>
        /// A GetTypeId failure leaves the type unknown. When the id is null or invalid, FamilyName
        /// is null, and CurrentTypeId still holds the string of an invalid id's value.
        /// </summary>
        private ChangeTypeSubject SubjectOf(Element el)
        {
            ElementId typeIdH = null;
            try { typeIdH = el.GetTypeId(); } catch { }
            var type = (typeIdH != null && typeIdH != ElementId.InvalidElementId)
                ? _doc.GetElement(typeIdH) as ElementType : null;
            return new ChangeTypeSubject
            {
                ElementId = el.Id.GetValue().ToString(),
                CategoryKey = CategoryKeyOf(el.Category),
                CategoryLabel = el.Category != null ? el.Category.Name : null,
                IsFamilyInstance = el is FamilyInstance,
                FamilyName = type != null ? type.FamilyName : null,
                CurrentTypeId = typeIdH != null ? typeIdH.GetValue().ToString() : null
            };
        }

        /// <summary>
        /// Builds the target with the same id and category-key formats as the subjects, so
        /// ChangeTypeRules can compare them as strings.
        /// </summary>
        private static ChangeTypeTarget TargetOf(ElementType type)
        {
            return new ChangeTypeTarget
            {
                TypeId = type.Id.GetValue().ToString(),
                CategoryKey = CategoryKeyOf(type.Category),
                CategoryLabel = type.Category != null ? type.Category.Name : null,
                FamilyName = type.FamilyName,
                TypeName = type.Name
            };
        }

        /// <summary>
        /// Comparable, locale-independent key for an element's category: the BuiltInCategory name
        /// when the id is a defined negative built-in category, otherwise the numeric id.
        /// </summary>
        private static string CategoryKeyOf(Category c)
        {
            // An element or type without a category gets the key "none", so two such items still
            // compare equal.
            if (c == null) return "none";
            long id = c.Id.GetValue();
            var enm = (BuiltInCategory)id;
            // Built-in categories have negative ids. A negative id that names a defined
            // BuiltInCategory member returns that member's name; a positive id, or an undefined
            // negative one, returns its digits, for example '12345'.
            return id < 0 && Enum.IsDefined(typeof(BuiltInCategory), enm) ? enm.ToString() : id.ToString();
        }

        /// <summary>
        /// Trims and parses the input. A non-number, an element missing from the model and an
        /// element that is not a type each get their own message, and the last one names the
        /// element's runtime class.
        /// </summary>
        private ElementType TypeById(string raw)
        {
            long id;
            if (!long.TryParse(raw.Trim(), out id))
                throw new ArgumentException(
                    "newTypeId '" + raw + "' is not a number. Nothing was changed.");
            var el = _doc.GetElement(ElementIdCompat.New(id));
            var type = el as ElementType;
            if (type == null)
                throw new ArgumentException(
                    "CHANGE_TYPE_TYPE_NOT_FOUND: element " + id + " is "
                    + (el == null ? "not in this model" : "not a type (it is a " + el.GetType().Name + ")")
                    + ". Nothing was changed.");
            return type;
        }

        private ElementType TypeByKey(string key, Element sample)
        {
            // The key's format is checked by ChangeTypeRules.IsTypeKey before any collector runs.
            if (!ChangeTypeRules.IsTypeKey(key))
                throw new ArgumentException("newTypeKey '" + key
                    + "' must read 'Family: Type' (as the type selector shows it). Nothing was changed.");
            // Same category first; only when nothing matches there is the whole model searched.
            var inCategory = sample.Category != null
                ? new FilteredElementCollector(_doc).WhereElementIsElementType()
                    .OfCategoryId(sample.Category.Id).Cast<ElementType>().ToList()
                : new List<ElementType>();
            // MatchTypeKey receives id and label pairs built by Pair, and returns the matching ids
            // as strings.
            var hits = ChangeTypeRules.MatchTypeKey(key,
                inCategory.Select(t => Pair(t)));
            // pool tracks which list the hits came from, so a single match is looked up in that
            // same list.
            var pool = inCategory;
            if (hits.Count == 0)
            {
                // The whole-model search covers a type from another category. That type's category
                // then goes to Decide along with the subjects.
                pool = new FilteredElementCollector(_doc).WhereElementIsElementType().Cast<ElementType>().ToList();
                hits = ChangeTypeRules.MatchTypeKey(key,
                    pool.Select(t => Pair(t)));
            }
            if (hits.Count == 1)
                return pool.First(t => t.Id.GetValue().ToString() == hits[0]);
            // More than one match is refused rather than picking one. Up to 15 ids are listed so
            // the caller can pass newTypeId instead.
            if (hits.Count > 1)
                throw new ArgumentException(
                    "CHANGE_TYPE_TYPE_AMBIGUOUS: '" + key + "' matches " + hits.Count + " types (ids "
                    + string.Join(", ", hits.Take(15)) + "). Pass newTypeId. Nothing was changed.");
            // The not-found message lists up to 25 labels from the sample's own category only,
            // even after the whole model was searched.
            throw new ArgumentException(
                "CHANGE_TYPE_TYPE_NOT_FOUND: no type named '" + key + "' in this model. "
                + (sample.Category != null ? sample.Category.Name : "This category") + " types: "
                + string.Join(", ", inCategory.Select(t => "'" + ChangeTypeRules.Label(t.FamilyName, t.Name) + "'")
                    .Take(25)) + (inCategory.Count > 25 ? ", ..." : "") + ". Nothing was changed.");
        }

        /// <summary>
        /// Pairs a type's id string with the same 'Family: Type' label that keys are matched
        /// against.
        /// </summary>
        private static KeyValuePair<string, string> Pair(ElementType t)
        {
            return new KeyValuePair<string, string>(
                t.Id.GetValue().ToString(), ChangeTypeRules.Label(t.FamilyName, t.Name));
        }

        /// <summary>
        /// If IsValidType throws, the result is 'not valid', so the element is named in the
        /// rejection instead of failing the run.
        /// </summary>
        private static bool IsValidTypeFor(Element el, ElementId typeId)
        {
            try { return el.IsValidType(typeId); }
            catch { return false; }
        }

        /// <summary>
        /// Every non-reference HVAC, piping or cable tray/conduit connector on an MEP curve or MEP
        /// family instance, with the elements across each joint. Elements without a
        /// ConnectorManager return null.
        /// </summary>
        private static List<ConnectorState> ReadConnectors(Element el)
        {
            // MEP curves expose a ConnectorManager directly, family instances only through
            // MEPModel. Anything else, or any throw, returns null rather than an empty list, and
            // callers treat that null as 'not MEP'.
            ConnectorManager cm = null;
            try
            {
                var mep = el as MEPCurve;
                if (mep != null) cm = mep.ConnectorManager;
                else
                {
                    var fi = el as FamilyInstance;
                    if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                }
            }
            catch { cm = null; }
            if (cm == null) return null;

            var list = new List<ConnectorState>();
            foreach (Connector c in cm.Connectors)
            {
                try
                {
                    // Reference connectors and every domain other than duct, pipe and cable
                    // tray/conduit are skipped, so only those joints are compared.
                    if (c.ConnectorType == ConnectorType.Reference) continue;
                    if (c.Domain != Domain.DomainHvac && c.Domain != Domain.DomainPiping
                        && c.Domain != Domain.DomainCableTrayConduit) continue;
                    var state = new ConnectorState { ConnectorId = c.Id, IsConnected = c.IsConnected };
                    // AllRefs can include the element's own connectors and the owning system. Both
                    // are skipped, so ConnectedTo lists only other physical elements, each id
                    // once.
                    foreach (Connector other in c.AllRefs)
                    {
                        if (other == null || other.Owner == null) continue;
                        if (other.Owner.Id == el.Id) continue;
                        if (other.Owner is MEPSystem) continue;
                        if (other.ConnectorType == ConnectorType.Reference) continue;
                        string key = other.Owner.Id.GetValue().ToString();
                        if (!state.ConnectedTo.Contains(key)) state.ConnectedTo.Add(key);
                    }
                    list.Add(state);
                }
                catch { }
            }
            // An MEP element with no qualifying connectors also returns null, the same as a
            // non-MEP element.
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Category check used only for the copy warning. Any category outside this fixed list, a
        /// missing category, or a throw counts as not MEP.
        /// </summary>
        private static bool IsMepElement(Element el)
        {
            try
            {
                if (el.Category == null) return false;
                var bic = (BuiltInCategory)el.Category.Id.GetValue();
                switch (bic)
                {
                    case BuiltInCategory.OST_DuctCurves:
                    case BuiltInCategory.OST_FlexDuctCurves:
                    case BuiltInCategory.OST_PipeCurves:
                    case BuiltInCategory.OST_FlexPipeCurves:
                    case BuiltInCategory.OST_DuctFitting:
                    case BuiltInCategory.OST_PipeFitting:
                    case BuiltInCategory.OST_DuctAccessory:
                    case BuiltInCategory.OST_PipeAccessory:
                    case BuiltInCategory.OST_CableTray:
                    case BuiltInCategory.OST_Conduit:
                    case BuiltInCategory.OST_DuctTerminal:
                    case BuiltInCategory.OST_MechanicalEquipment:
                    case BuiltInCategory.OST_PlumbingFixtures:
                        return true;
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Centre of the union of the elements' model bounding boxes. Returns null when no element
        /// has a bounding box.
        /// </summary>
        private static XYZ CombinedBboxCenter(List<Element> elements)
        {
            // Bounds start at extreme values so the first box sets every one of them. Boxes
            // (0,0,0)-(2,2,2) and (4,0,0)-(6,1,1) ft give min (0,0,0), max (6,2,2) and centre
            // (3,1,1).
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (var el in elements)
            {
                BoundingBoxXYZ bb = null;
                // A null view gives the model bounding box.
                try { bb = el.get_BoundingBox(null); } catch { }
                // Elements without a box are skipped; null is returned only when no element has
                // one.
                if (bb == null) continue;
                any = true;
                minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
            }
            if (!any) return null;
            return new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
        }

        /// <summary>
        /// Converts feet to mm, rounded to 0.1. For example (1, 0.5, 0) ft reads '[304.8, 152.4,
        /// 0]'.
        /// </summary>
        private static string PointMm(XYZ p)
        {
            return "[" + Math.Round(p.X * FeetToMm, 1) + ", " + Math.Round(p.Y * FeetToMm, 1) + ", "
                   + Math.Round(p.Z * FeetToMm, 1) + "]";
        }

        /// <summary>
        /// The same rounded mm values as PointMm, but as an object with x, y and z fields for the
        /// dry-run plan.
        /// </summary>
        private static object PointMmObj(XYZ p)
        {
            return new
            {
                x = Math.Round(p.X * FeetToMm, 1),
                y = Math.Round(p.Y * FeetToMm, 1),
                z = Math.Round(p.Z * FeetToMm, 1)
            };
        }

        /// <summary>
        /// Blocks the caller until Execute's finally sets the signal, or returns false after the
        /// timeout (10 s by default). On false, Result is not this run's answer.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Name this external event handler reports to Revit.
            return "Modify Element";
        }
    }
}
