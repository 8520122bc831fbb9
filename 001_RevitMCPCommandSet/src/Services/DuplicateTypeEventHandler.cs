/*
 * Duplicates a Revit element type inside one transaction when Revit calls this external event
 * handler, and reports the outcome through Result. SetParameters stores the request and resets the
 * wait handle. Execute runs in Revit's API context and always sets the handle in its finally
 * block, so WaitForCompletion returns after success, failure or a dry run alike. Execute finds the
 * source type by id or by name and rejects a name already used in the same family. It then either
 * returns a plan without touching the document, or duplicates the type and applies each parameter
 * override through TryApplyOverride, rolling everything back when every override fails.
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
using DB = Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Services
{
    /// <summary>
    /// duplicate_type - "Family: Type" -> "Family: Name".
    ///
    /// Revit's native primitive is ElementType.Duplicate(newName): type-only, inherits
    /// the family shell and every parameter. Optional per-name parameter overrides are
    /// then applied to the new type in the same transaction.
    /// </summary>
    public class DuplicateTypeEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unset. SetParameters and ResetCompletion clear it, and Execute's finally block
        /// sets it, so one wait matches one run.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned only in Execute, so _uiDoc and _doc can be used only during or after a run.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Used both as the transaction's undo name and as the "txn" field of every result that got
        /// as far as starting the transaction.
        /// </summary>
        private const string TxnName = "MCP:duplicate_type";

        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() { _resetEvent.Reset(); }

        public DuplicateTypeRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Resetting here means a later WaitForCompletion waits for the next Execute instead of
        /// returning on the previous run's signal.
        /// </summary>
        public void SetParameters(DuplicateTypeRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            var txnCommitted = false;

            try
            {
                // A null request is replaced by a fresh object, so the checks below run against it
                // instead of dereferencing null.
                var info = RequestData ?? new DuplicateTypeRequestInfo();
                if (string.IsNullOrWhiteSpace(info.NewName))
                    throw new ArgumentException("newName is required.");
                // The trimmed name is used for both the clash check and the duplicate, so " Door A
                // " and "Door A" count as the same name.
                var newName = info.NewName.Trim();

                // ResolveSource reports every failure as an ArgumentException, which the outer
                // catch turns into ok=false. The clash check that follows is case-insensitive, so
                // "door a" collides with "Door A".
                var source = ResolveSource(info);

                // Catch a name clash here with an actionable sentence.
                if (SiblingTypes(source).Any(t =>
                        string.Equals(SafeName(t), newName, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException(
                        "A type named '" + newName + "' already exists in family '" +
                        FamilyNameOf(source) +
                        "'. Pick another name - Revit refuses duplicates within a family.");

                // Returns before any transaction is opened, so the document is never modified and
                // "txn" is null.
                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "dryRun", true },
                        { "txn", null },
                        { "ms", sw.ElapsedMilliseconds },
                        { "warnings", warnings },
                        { "plan", new Dictionary<string, object>
                            {
                                { "sourceId", source.Id.GetValue() },
                                { "sourceLabel", LabelOf(source) },
                                { "newName", newName },
                                { "overrideCount", info.ParameterOverrides?.Count ?? 0 },
                                { "note", "dry_run validates the source and the name only. Override names/types " +
                                          "are checked against the DUPLICATE, which does not exist yet - a " +
                                          "wrong parameter name surfaces on the real run, per-parameter, " +
                                          "without failing the duplicate." }
                            }
                        }
                    };
                    return;
                }

                // Always assigned inside the try below. Every failure there rethrows, so reaching
                // the result means a duplicate exists.
                ElementType newType;
                var applied = new List<string>();
                var notApplied = new List<string>();

                using (var txn = new Transaction(_doc, TxnName))
                {
                    txn.Start();
                    // From here on, any failure reports the transaction name in the error result,
                    // including one that ends in rollback.
                    txnCommitted = true; // mark BEFORE Commit
                    try
                    {
                        // The native primitive. Everything else is validation.
                        newType = source.Duplicate(newName);

                        // Overrides are applied independently in dictionary order, and one failure
                        // does not stop the rest. With three overrides and one failing, the
                        // transaction commits with a warning. With all three failing, it throws.
                        if (info.ParameterOverrides != null)
                        {
                            foreach (var kvp in info.ParameterOverrides)
                            {
                                if (TryApplyOverride(newType, kvp.Key, kvp.Value, out var why))
                                    applied.Add(kvp.Key);
                                else
                                    notApplied.Add(kvp.Key + ": " + why);
                            }
                            // EVERY override failing means the "new" type is a twin of its
                            // source wearing a different name. Some failing is a warning;
                            // all failing rolls back.
                            if (info.ParameterOverrides.Count > 0 && applied.Count == 0)
                                throw new InvalidOperationException(
                                    "NONE of the " + info.ParameterOverrides.Count +
                                    " override(s) could be applied, so the duplicate would be " +
                                    "identical to its source under a name claiming otherwise. " +
                                    "Rolled back. Failures: " +
                                    string.Join(" | ", notApplied.Take(5)));
                        }

                        // Commit is reached only after the duplicate and all override attempts
                        // succeed or fail without throwing out of the loop.
                        txn.Commit();
                    }
                    catch (Exception)
                    {
                        // Rolling back also undoes Duplicate, so no orphan type is left behind.
                        // The rethrow hands the message to the outer catch.
                        txn.RollBack();
                        throw;
                    }
                }

                // The count covers every failure, but the text shows at most ten. With twelve
                // failures the warning reads "12 override(s)" and lists ten of them.
                if (notApplied.Count > 0)
                    warnings.Add(notApplied.Count + " override(s) were NOT applied - the new type carries " +
                                 "the SOURCE's value for each: " + string.Join(" | ", notApplied.Take(10)) + ".");

                sw.Stop();
                // elementIds carries the new id as a string, while newType.id keeps it numeric.
                // notApplied here is only a count, and its details are in warnings.
                Result = new Dictionary<string, object>
                {
                    { "ok", true },
                    { "elementIds", new[] { newType.Id.GetValue().ToString() } },
                    { "txn", TxnName },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "newType", new
                        {
                            id        = newType.Id.GetValue(),
                            label     = LabelOf(newType),
                            applied   = applied,
                            notApplied = notApplied.Count
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The error shape is an anonymous object rather than a dictionary, and it carries
                // any warnings gathered so far.
                Result = new { ok = false, error = ex.Message, txn = txnCommitted ? TxnName : null,
                               ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Signalled on every path, so a waiting caller is never left blocked until its
                // timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// One per-name parameter set. Values are in MILLIMETRES for lengths and are
        /// converted to Revit's internal feet before writing.
        /// </summary>
        private bool TryApplyOverride(ElementType type, string paramName, object value, out string why)
        {
            if (string.IsNullOrWhiteSpace(paramName)) { why = "empty parameter name"; return false; }
            DB.Parameter p = null;
            // A lookup that throws is treated the same as a missing parameter.
            try { p = type.LookupParameter(paramName.Trim()); } catch { }
            if (p == null) { why = "no parameter with this name on the new type"; return false; }
            if (p.IsReadOnly) { why = "read-only"; return false; }

            try
            {
                // Each branch reports success through the return value and a failure reason
                // through why. It never throws to the caller.
                switch (p.StorageType)
                {
                    case StorageType.Double:
                        if (!TryToDouble(value, out var d)) { why = "value is not numeric"; return false; }
                        // Only Unknown is refused. For Millimeters, 300 goes through
                        // MillimetersToFeet before Set. Any other kind is written as given, so 300
                        // stays 300.
                        var kind = ParameterUnitHelper.DetectLength(p, out var dt);
                        if (kind == ParameterUnitHelper.LengthKind.Unknown)
                        {
                            // Refuse rather than guess the unit.
                            why = "parameter data type could not be determined (" + dt +
                                  ") - refusing rather than guessing whether the value is mm";
                            return false;
                        }
                        // Millimetres in, internal feet out.
                        p.Set(kind == ParameterUnitHelper.LengthKind.Millimeters
                            ? ParameterUnitHelper.MillimetersToFeet(d)
                            : d);
                        why = null; return true;
                    case StorageType.Integer:
                        if (!TryToDouble(value, out var i)) { why = "value is not numeric"; return false; }
                        // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5
                        // becomes 4. A boolean true converts to 1.
                        p.Set((int)Math.Round(i));
                        why = null; return true;
                    case StorageType.String:
                        // A null value writes an empty string, and anything else is written
                        // through ToString.
                        p.Set(value?.ToString() ?? "");
                        why = null; return true;
                    case StorageType.ElementId:
                        // ElementId-typed parameters are refused on purpose: accepting a
                        // guessed id would point the type at the wrong element.
                        why = "ElementId-typed - refused by design (setting relationships by guessed id is how a type ends up pointing at the wrong material)";
                        return false;
                    default:
                        why = "unsupported storage type " + p.StorageType;
                        return false;
                }
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        private static bool TryToDouble(object v, out double d)
        {
            d = 0;
            if (v == null) return false;
            try { d = Convert.ToDouble(v); return true; }
            catch { return false; }
        }

        // ---- Resolution -----

        private ElementType ResolveSource(DuplicateTypeRequestInfo info)
        {
            // An id takes precedence. When one is given, sourceTypeName is ignored entirely.
            if (!string.IsNullOrWhiteSpace(info.SourceTypeId))
            {
                if (!long.TryParse(info.SourceTypeId.Trim(), out var sid))
                    throw new ArgumentException("sourceTypeId '" + info.SourceTypeId + "' is not a number.");
                // A missing id and an id of an element that is not a type both end with the same
                // "not an ElementType" message.
                var byId = _doc.GetElement(ElementIdCompat.New(sid)) as ElementType;
                if (byId == null)
                    throw new ArgumentException("Element " + sid + " is not an ElementType - nothing to duplicate.");
                return byId;
            }

            if (string.IsNullOrWhiteSpace(info.SourceTypeName))
                throw new ArgumentException(
                    "One of sourceTypeId / sourceTypeName is required. get_available_family_types lists what exists.");

            // Two-step: the qualified "Family: Type" label first, then the bare type name.
            var want = info.SourceTypeName.Trim();
            var allTypes = new FilteredElementCollector(_doc).WhereElementIsElementType().Cast<ElementType>().ToList();

            // Exactly one match on the full label wins. Zero or several matches fall through to
            // the bare type name.
            var qualified = allTypes.Where(t => string.Equals(LabelOf(t), want, StringComparison.OrdinalIgnoreCase)).ToList();
            if (qualified.Count == 1) return qualified[0];

            // If "900" exists as a type in two families, the error lists up to ten qualified
            // labels so the caller can choose one.
            var byType = allTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byType.Count == 1) return byType[0];
            if (byType.Count > 1)
                throw new ArgumentException(
                    byType.Count + " types are named '" + want + "' across different families. Use the " +
                    "qualified \"Family: Type\" form: " +
                    string.Join(", ", byType.Take(10).Select(t => "'" + LabelOf(t) + "'")) + ".");

            throw new ArgumentException(
                "No type matches '" + want + "' (tried \"Family: Type\" and bare type name). " +
                "get_available_family_types lists what exists.");
        }

        /// <summary>
        /// The "already exists" check runs over the whole FAMILY.
        /// </summary>
        private List<ElementType> SiblingTypes(ElementType source)
        {
            // Family names are compared case-sensitively here, unlike type names. If the source's
            // family name cannot be read, every type with an unreadable family name counts as a
            // sibling.
            var fam = FamilyNameOf(source);
            return new FilteredElementCollector(_doc).WhereElementIsElementType().Cast<ElementType>()
                   .Where(t => string.Equals(FamilyNameOf(t), fam, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Returns null instead of propagating an exception from FamilyName.
        /// </summary>
        private static string FamilyNameOf(ElementType t) { try { return t.FamilyName; } catch { return null; } }

        /// <summary>
        /// Produces "Door: 900" from family "Door" and type "900". When there is no family name, it
        /// falls back to the bare type name.
        /// </summary>
        private static string LabelOf(ElementType t)
        {
            var fam = FamilyNameOf(t);
            var typ = SafeName(t);
            return string.IsNullOrEmpty(fam) ? typ : fam + ": " + typ;
        }

        /// <summary>
        /// A null name never equals a non-empty new name, so types whose name cannot be read never
        /// cause a clash.
        /// </summary>
        private static string SafeName(Element el) { try { return el.Name; } catch { return null; } }

        /// <summary>
        /// True when Execute signalled within the timeout, false otherwise. The default timeout is
        /// ten seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        public string GetName() => "Duplicate Type";
    }
}
