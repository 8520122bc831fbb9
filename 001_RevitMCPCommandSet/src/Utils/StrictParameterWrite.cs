/*
 * Writes declared lengths, marks, shared-parameter text and element-id references into Revit
 * parameters inside an open transaction. Every refusal goes into the FidelityLedger, and accepted
 * length and text writes are queued in a StrictWriteSet. Verify then regenerates once and reads
 * each queued value back against its request, while WriteBuiltInText regenerates and checks on its
 * own. Snapshot before an operation and VerifyUnchanged after it compare existing sizes, and
 * VerifyEndpoints and VerifySlope compare a location curve with the requested geometry.
 * CommitOrRollBack comes last. ConnectorOrdering orders items by integer id without Revit types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Strict parameter writing and read-back. A modeler stages each declared size or text in a
    /// <see cref="StrictWriteSet"/>. After the one Regenerate it hands the set here, and the live elements are
    /// checked against the request. Every refusal or disagreement is written into the <see cref="FidelityLedger"/>.
    /// </summary>
    internal static class StrictParameterWrite
    {
        /// <summary>
        /// The size parameters that <see cref="Snapshot"/> and <see cref="VerifyUnchanged"/> compare.
        /// </summary>
        private static readonly BuiltInParameter[] SizeParameters = new[]
        {
            BuiltInParameter.RBS_CURVE_WIDTH_PARAM,
            BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
            BuiltInParameter.RBS_CURVE_DIAMETER_PARAM,
            BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,
            BuiltInParameter.RBS_PIPE_INNER_DIAM_PARAM,
            BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM,
            BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM,
            BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM
        };

        /// <summary>The element's id as the ledger keys it.</summary>
        public static string IdOf(Element element) => element.Id.GetValue().ToString();

        /// <summary>
        /// Writes a declared length (mm) into a built-in Double parameter and queues it for verification.
        /// A missing, read-only or non-Double parameter is refused in the ledger
        /// (<c>PARAM_MISSING</c>/<c>PARAM_READ_ONLY</c>), and so is a refused or failed
        /// <c>Parameter.Set</c>. Such a write is never silently skipped.
        /// </summary>
        public static bool SetLengthMm(StrictWriteSet set, FidelityLedger ledger, Element element,
            BuiltInParameter bip, string reference, double mm)
        {
            // The id string is computed once and used as the ledger key for every row and raise
            // this call makes, so a refusal here and a later read-back of the same element share
            // one key.
            string id = IdOf(element);
            string field = bip.ToString();
            // get_Parameter gives null when the element lacks this built-in parameter. The checks
            // run in the order missing, read-only, storage type, so a read-only parameter that is
            // not Double is reported as PARAM_READ_ONLY.
            Parameter parameter = element.get_Parameter(bip);
            if (parameter == null)
            {
                return NotWritten(ledger, "PARAM_MISSING", id, reference, field, mm,
                    field + " does not exist on this element, so " + reference + " cannot be written.");
            }

            if (parameter.IsReadOnly)
            {
                return NotWritten(ledger, "PARAM_READ_ONLY", id, reference, field, mm,
                    field + " is read-only on this element, so " + reference + " cannot be written.");
            }

            // A parameter stored as Integer, String or ElementId ends here and is reported as
            // PARAM_MISSING, because a length can only go into a Double.
            if (parameter.StorageType != StorageType.Double)
            {
                return NotWritten(ledger, "PARAM_MISSING", id, reference, field, mm,
                    field + " is not a Double parameter (" + parameter.StorageType + "), so " + reference +
                    " cannot be written.");
            }

            bool set_ok;
            try
            {
                // The requested millimetres are converted to internal feet before Set, while the
                // ledger keeps the request in mm. Only the two exception families below are
                // caught; any other exception propagates to the caller with nothing ledgered.
                set_ok = parameter.Set(ParameterUnitHelper.MillimetersToFeet(mm));
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException || ex is System.InvalidOperationException)
            {
                // Revit refused the write itself. The ledger records why no size was set.
                return NotWritten(ledger, "PARAM_READ_ONLY", id, reference, field, mm,
                    field + ": Parameter.Set refused (" + ex.Message + ").");
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException || ex is System.ArgumentException)
            {
                // An argument exception from Set is ledgered under the same code as a false
                // return, so both kinds of rejection by Set carry one code.
                return NotWritten(ledger, "SET_RETURNED_FALSE", id, reference, field, mm,
                    field + ": Parameter.Set threw (" + ex.Message + ").");
            }

            if (!set_ok)
            {
                return NotWritten(ledger, "SET_RETURNED_FALSE", id, reference, field, mm,
                    "Parameter.Set returned false: " + field + " was not written (requested " +
                    WriteFidelity.Invariant(mm) + " mm).");
            }

            // Only an accepted write is queued, so Verify reads back just these. Every refused
            // path above has already added its own row with no actual value.
            set.Lengths.Add(new PendingLength { Element = element, Parameter = bip, Reference = reference, RequestedMm = mm });
            return true;
        }

        /// <summary>
        /// Writes the declared length when one is given. Otherwise the length is recorded as missing, and
        /// outside strict mode the element's current value is queued to be reported as an assumed default.
        /// </summary>
        public static void ApplyLength(StrictWriteSet set, FidelityLedger ledger, Element element,
            BuiltInParameter bip, string reference, double? mm)
        {
            // A given value is written as it stands, even zero or negative. Whether Revit accepts
            // it is decided by Parameter.Set and the later read-back.
            if (mm.HasValue)
            {
                // The result is dropped because SetLengthMm has already ledgered any refusal.
                SetLengthMm(set, ledger, element, bip, reference, mm.Value);
                return;
            }

            // The missing size is recorded in both modes. Strict mode only decides whether the
            // element's current value is later reported.
            ledger.Missing(bip.ToString(), reference,
                reference + " is required: with strict:true a size is never defaulted (docs/48 section 1.2).");
            if (!ledger.Strict)
            {
                // In strict mode nothing is queued, so Verify reports no assumed value for this
                // size and only the missing entry remains.
                set.Defaults.Add(new PendingDefault { Element = element, Parameter = bip, Reference = reference });
            }
        }

        /// <summary>
        /// Writes and queues a Mark. A null mark is left unset and a blank one is rejected. When
        /// ALL_MODEL_MARK is absent, read-only or not text, or the write is refused, the ledger records it
        /// as PARAM_MISSING, PARAM_READ_ONLY or SET_RETURNED_FALSE.
        /// </summary>
        public static void SetMark(StrictWriteSet set, FidelityLedger ledger, Element element, string mark)
        {
            // A null mark means none was requested: nothing is written, queued or ledgered.
            if (mark == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(mark))
            {
                // The mark is thrown out rather than ledgered, so a blank mark stops the caller
                // before any parameter is touched. The handlers below do not catch this exception.
                throw new ArgumentException("mark is blank. Give a non-empty Mark, or omit mark to leave it unset.");
            }

            string id = IdOf(element);
            const BuiltInParameter markParam = BuiltInParameter.ALL_MODEL_MARK;
            Parameter parameter = element.get_Parameter(markParam);
            // One test covers three cases. PARAM_READ_ONLY is chosen only for an existing,
            // read-only text parameter, and a missing or non-text one becomes PARAM_MISSING. For
            // example, a mark stored as Integer is PARAM_MISSING.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
            {
                ledger.AddRow(id, markParam.ToString(), mark, actual: null);
                ledger.Raise(
                    parameter == null || parameter.StorageType != StorageType.String
                        ? "PARAM_MISSING"
                        : "PARAM_READ_ONLY",
                    "Mark cannot be written: " + markParam + " is missing, read-only or not text on this element.",
                    id: id, reference: "mark", field: markParam.ToString(), want: mark);
                return;
            }

            bool ok;
            try
            {
                // Exceptions are split as in SetLengthMm. An invalid-operation exception becomes
                // PARAM_READ_ONLY, an argument exception becomes SET_RETURNED_FALSE, and any other
                // type propagates.
                ok = parameter.Set(mark);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException || ex is System.InvalidOperationException)
            {
                ledger.AddRow(id, markParam.ToString(), mark, actual: null);
                ledger.Raise("PARAM_READ_ONLY", "Mark: Parameter.Set refused (" + ex.Message + ").",
                    id: id, reference: "mark", field: markParam.ToString(), want: mark);
                return;
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException || ex is System.ArgumentException)
            {
                ledger.AddRow(id, markParam.ToString(), mark, actual: null);
                ledger.Raise("SET_RETURNED_FALSE", "Mark: Parameter.Set threw (" + ex.Message + ").",
                    id: id, reference: "mark", field: markParam.ToString(), want: mark);
                return;
            }

            if (!ok)
            {
                ledger.AddRow(id, markParam.ToString(), mark, actual: null);
                ledger.Raise("SET_RETURNED_FALSE", "Parameter.Set returned false: Mark was not written.",
                    id: id, reference: "mark", field: markParam.ToString(), want: mark);
                return;
            }

            // The mark is queued under the reference "mark" with the built-in parameter, so Verify
            // compares the read-back text exactly with the requested string.
            set.Texts.Add(new PendingText { Element = element, Parameter = markParam, Reference = "mark", Requested = mark });
        }

        /// <summary>
        /// Writes a text parameter found by its shared GUID and queues it for verification. Returns whether
        /// the write was accepted. A parameter that is not bound or not text is ledgered as
        /// <c>PARAM_MISSING</c>. A refused write is ledgered as <c>PARAM_READ_ONLY</c> or
        /// <c>SET_RETURNED_FALSE</c>, and the element is left unwritten.
        /// </summary>
        public static bool SetTextByGuid(StrictWriteSet set, FidelityLedger ledger, Element element,
            Guid guid, string name, string reference, string value)
        {
            string id = IdOf(element);
            // The lookup uses the shared-parameter GUID, so it does not depend on the display
            // name. The name serves only as the ledger field and in messages.
            Parameter parameter = element.get_Parameter(guid);
            // Read-only state is not tested before Set here. A read-only parameter reaches Set,
            // and whatever Set does with it is ledgered by the branches below.
            if (parameter == null || parameter.StorageType != StorageType.String)
            {
                ledger.AddRow(id, name, value, actual: null);
                ledger.Raise("PARAM_MISSING", name + " is " +
                        (parameter != null ? "not a text parameter (" + parameter.StorageType + ")" : "not bound to this element's category (run bind_shared_parameters)") +
                        ", so " + reference + " cannot be written.",
                    id: id, reference: reference, field: name, want: value);
                // False tells the caller that nothing was queued. The row and the raise are
                // already in the ledger.
                return false;
            }

            bool ok;
            try
            {
                ok = parameter.Set(value);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException || ex is System.InvalidOperationException)
            {
                ledger.AddRow(id, name, value, actual: null);
                ledger.Raise("PARAM_READ_ONLY", name + ": Parameter.Set refused (" + ex.Message + ").",
                    id: id, reference: reference, field: name, want: value);
                return false;
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException || ex is System.ArgumentException)
            {
                ledger.AddRow(id, name, value, actual: null);
                ledger.Raise("SET_RETURNED_FALSE", name + ": Parameter.Set threw (" + ex.Message + ").",
                    id: id, reference: reference, field: name, want: value);
                return false;
            }

            if (!ok)
            {
                ledger.AddRow(id, name, value, actual: null);
                ledger.Raise("SET_RETURNED_FALSE", "Parameter.Set returned false: " + name + " was not written.",
                    id: id, reference: reference, field: name, want: value);
                return false;
            }

            // Both the GUID and the name are stored in the pending entry, and Verify later
            // resolves the parameter through that entry.
            set.Texts.Add(new PendingText { Element = element, ParameterGuid = guid, Name = name,
                Reference = reference, Requested = value });
            return true;
        }

        /// <summary>
        /// Writes a built-in text parameter and verifies it at once. A parameter that is missing, not text
        /// or read-only is ledgered and never written, and a refused <c>Parameter.Set</c> is ledgered with
        /// its message. After a successful write the document is regenerated and the actual value is read
        /// back. It is then compared exactly with the request, and a difference is raised with
        /// <paramref name="mismatchCode"/>.
        ///
        /// <para><paramref name="actual"/> returns the value read back, or null when nothing was written.</para>
        /// </summary>
        public static bool WriteBuiltInText(Document doc, FidelityLedger ledger, Element element,
            BuiltInParameter bip, string reference, string value, string mismatchCode, out string actual)
        {
            // The out value is cleared up front because it must be assigned on every path,
            // including the early refusals.
            actual = null;
            string id = IdOf(element);
            string name = bip.ToString();
            Parameter parameter = element.get_Parameter(bip);
            // A missing parameter and a non-text one share PARAM_MISSING, and only the message
            // wording tells them apart.
            if (parameter == null || parameter.StorageType != StorageType.String)
            {
                ledger.AddRow(id, name, value, actual: null);
                ledger.Raise("PARAM_MISSING", name + " is " +
                    (parameter == null ? "missing from" : "not a text parameter on") +
                    " this element, so " + reference + " cannot be written.",
                    id: id, reference: reference, field: name, want: value);
                return false;
            }

            if (parameter.IsReadOnly)
            {
                // Unlike the other refusal rows, this one records the current text as the actual
                // value, since a read-only parameter can still be read.
                ledger.AddRow(id, name, value, actual: parameter.AsString());
                ledger.Raise("PARAM_READ_ONLY", name + " is read-only on this element, so " + reference +
                    " cannot be written.", id: id, reference: reference, field: name, want: value);
                return false;
            }

            bool set;
            // refusal keeps the exception message so that a single branch below can ledger both a
            // thrown Set and a false one as SET_RETURNED_FALSE. All four exception types land
            // here, unlike the split in SetLengthMm.
            string refusal = null;
            try
            {
                set = parameter.Set(value);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException ||
                                       ex is Autodesk.Revit.Exceptions.ArgumentException ||
                                       ex is System.InvalidOperationException || ex is System.ArgumentException)
            {
                // Revit refused the value. The refusal is ledgered with Revit's message.
                refusal = ex.Message;
                set = false;
            }

            if (!set)
            {
                ledger.AddRow(id, name, value, actual: null);
                ledger.Raise("SET_RETURNED_FALSE", refusal != null
                        ? name + ": Parameter.Set threw (" + refusal + ")."
                        : "Parameter.Set returned false: " + name + " was not written.",
                    id: id, reference: reference, field: name, want: value);
                return false;
            }

            // The document is regenerated so that the read-back reflects the document after
            // regeneration, not just the value passed to Set. Each call costs one regeneration of
            // the whole document.
            doc.Regenerate();
            // Regeneration can leave the element invalid. An invalid element or a vanished
            // parameter yields a null actual, which never equals a non-null request and so raises
            // mismatchCode.
            actual = element.IsValidObject ? element.get_Parameter(bip)?.AsString() : null;
            // The comparison is ordinal and case-sensitive: requesting "L01" and reading back
            // "l01" counts as a mismatch.
            bool matches = string.Equals(value, actual, StringComparison.Ordinal);
            // The row is added whether or not the values agree, carrying the match flag, and the
            // raise follows only for a difference.
            ledger.AddRow(id, name, value, actual, null, null, matches);
            if (!matches)
            {
                ledger.Raise(mismatchCode,
                    reference + ": '" + value + "' was written to " + name + " and Revit kept '" + actual + "'.",
                    id: id, reference: reference, field: name, want: value, actual: actual);
            }

            // True therefore means the value was both accepted by Set and read back identical
            // after regeneration.
            return matches;
        }

        /// <summary>
        /// Regenerates, re-reads every queued length and text, and checks each against its request in the
        /// ledger. It then requires a ledger row for every queued write. Last, it records each queued default
        /// as an assumed default with the value the element now holds.
        /// </summary>
        public static void Verify(Document doc, StrictWriteSet set, FidelityLedger ledger)
        {
            // The document is regenerated once before any read-back, so every queued value is read
            // in its regenerated state. Entries queued after Verify runs are not checked by this
            // call.
            doc.Regenerate();

            foreach (PendingLength w in set.Lengths)
            {
                string id = IdOf(w.Element);
                string field = w.Parameter.ToString();
                // An element that is no longer valid is not queried. Like a missing parameter, it
                // produces a row with no actual and a READBACK_MISMATCH.
                Parameter p = w.Element.IsValidObject ? w.Element.get_Parameter(w.Parameter) : null;
                if (p == null)
                {
                    ledger.AddRow(id, field, w.RequestedMm, null, "mm");
                    ledger.Raise("READBACK_MISMATCH",
                        field + " cannot be read back after Regenerate (the element or parameter is gone).",
                        id: id, reference: w.Reference, field: field, want: w.RequestedMm, kind: "mm");
                    continue;
                }

                // AsDouble returns internal feet. The ledger receives both the converted
                // millimetres and the raw feet, and compares them with the mm request as a Length
                // quantity.
                double actualFt = p.AsDouble();
                ledger.CheckNumber(id, field, w.RequestedMm, ParameterUnitHelper.FeetToMillimeters(actualFt),
                    actualFt, "mm", FidelityQuantity.Length, reference: w.Reference);
            }

            foreach (PendingText w in set.Texts)
            {
                string id = IdOf(w.Element);
                string field = w.Field;
                // p is null when the entry can no longer resolve its parameter, and CheckString
                // then receives a null actual.
                Parameter p = w.Find();
                ledger.CheckString(id, field, w.Requested, p?.AsString(), reference: w.Reference);
            }

            // Every queued write must have a row in the ledger.
            ledger.RequireRows(set.Lengths.Select(w => (IdOf(w.Element), w.Parameter.ToString()))
                .Concat(set.Texts.Select(w => (IdOf(w.Element), w.Field))));

            // Defaults are handled after RequireRows, so they are not in the required set. Each
            // one reports whatever value the element holds after the regeneration above.
            foreach (PendingDefault w in set.Defaults)
            {
                string id = IdOf(w.Element);
                string field = w.Parameter.ToString();
                Parameter p = w.Element.IsValidObject ? w.Element.get_Parameter(w.Parameter) : null;
                // When the parameter is absent or not stored as Double, the value stays null and
                // the message names no number. Otherwise it includes the current value in mm,
                // formatted by WriteFidelity.Invariant.
                double? mm = p != null && p.StorageType == StorageType.Double
                    ? ParameterUnitHelper.FeetToMillimeters(p.AsDouble())
                    : (double?)null;
                ledger.AssumedDefault(id, field, mm, "mm",
                    w.Reference + " was not given (strict:false): the resolved type's default" +
                    (mm != null ? " " + WriteFidelity.Invariant(mm.Value) + " mm" : "") + " was used.",
                    reference: w.Reference);
            }
        }

        /// <summary>
        /// Reads an element's location curve back and checks its ends against the requested start and end,
        /// coordinate by coordinate in mm. An element without a location curve is a READBACK_MISMATCH.
        /// </summary>
        public static void VerifyEndpoints(FidelityLedger ledger, Element element, XYZ requestedStartFt, XYZ requestedEndFt)
        {
            string id = IdOf(element);
            // The "as" cast yields null for an element located by a point or with no location, so
            // both cases fall into the branch below.
            Curve curve = (element.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                // The row uses the fixed field "location" with want "curve" and no reference, so
                // this failure is keyed per element rather than per endpoint.
                ledger.AddRow(id, "location", "curve", actual: null);
                ledger.Raise("READBACK_MISMATCH", "The element has no location curve to read the endpoints from.",
                    id: id, reference: null, field: "location", want: null);
                return;
            }

            // End points 0 and 1 are the curve's stored ends, which need not follow the requested
            // direction.
            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            // Pair the stored ends with the requested ones whichever way round is nearer.
            bool reversed = p0.DistanceTo(requestedEndFt) + p1.DistanceTo(requestedStartFt)
                          < p0.DistanceTo(requestedStartFt) + p1.DistanceTo(requestedEndFt);
            // For example, take a requested start (0,0,0) and end (10,0,0), with stored
            // p0=(10,0,0) and p1=(0,0,0). The swapped sum is 0 and the straight sum is 20, so
            // reversed is true and start is checked against p1. A tie keeps the stored order.
            Endpoint(ledger, id, "start", requestedStartFt, reversed ? p1 : p0);
            Endpoint(ledger, id, "end", requestedEndFt, reversed ? p0 : p1);
        }

        private static void Endpoint(FidelityLedger ledger, string id, string which, XYZ requested, XYZ actual)
        {
            // Each axis becomes its own ledger row, named like "start.x", so drift on one axis is
            // reported without hiding agreement on the others.
            Coordinate(ledger, id, which + ".x", requested.X, actual.X);
            Coordinate(ledger, id, which + ".y", requested.Y, actual.Y);
            Coordinate(ledger, id, which + ".z", requested.Z, actual.Z);
        }

        private static void Coordinate(FidelityLedger ledger, string id, string field, double requestedFt, double actualFt)
        {
            // Both the requested and the actual coordinate are converted to mm for the comparison,
            // and the raw feet of the actual value are kept. No reference is passed, so these rows
            // carry only the id and the field.
            ledger.CheckNumber(id, field, ParameterUnitHelper.FeetToMillimeters(requestedFt),
                ParameterUnitHelper.FeetToMillimeters(actualFt), actualFt, "mm", FidelityQuantity.Length);
        }

        /// <summary>
        /// Computes an element's actual slope (mm/m) from its location curve and checks it against the
        /// declared slope.
        /// </summary>
        public static void VerifySlope(FidelityLedger ledger, Element element, double declaredMmPerM,
            XYZ requestedStartFt, XYZ requestedEndFt)
        {
            string id = IdOf(element);
            Curve curve = (element.Location as LocationCurve)?.Curve;
            if (curve == null)
            {
                // Without a location curve the method returns without adding any row or raise.
                return;
            }

            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            // The same nearest-pairing rule as VerifyEndpoints is used, so start and end here
            // match the endpoint rows even when the curve is stored reversed, and the rise is
            // measured in the requested direction.
            bool reversed = p0.DistanceTo(requestedEndFt) + p1.DistanceTo(requestedStartFt)
                          < p0.DistanceTo(requestedStartFt) + p1.DistanceTo(requestedEndFt);
            XYZ start = reversed ? p1 : p0;
            XYZ end = reversed ? p0 : p1;
            // Only X and Y enter the run, which gives the plan distance, and the elevations are
            // passed separately. For example, plan offsets of 3000 mm and 4000 mm give a lengthMm
            // of 5000.
            double horizontalMm = ParameterUnitHelper.FeetToMillimeters(end.X - start.X);
            double topMm = ParameterUnitHelper.FeetToMillimeters(end.Y - start.Y);
            double lengthMm = Math.Sqrt((horizontalMm * horizontalMm) + (topMm * topMm));
            // A vertical or zero-length element has no plan run, so no slope is computed and the
            // method returns without a row.
            if (lengthMm <= 0)
            {
                return;
            }

            // The start and end elevations in mm and the plan run go to WriteFidelity.SlopeMmPerM,
            // and the result is compared as a Slope quantity rather than a Length.
            double actual = WriteFidelity.SlopeMmPerM(
                ParameterUnitHelper.FeetToMillimeters(start.Z), ParameterUnitHelper.FeetToMillimeters(end.Z), lengthMm);
            ledger.CheckNumber(id, "slope", declaredMmPerM, actual, kind: "mm/m",
                quantity: FidelityQuantity.Slope, reference: "slopeMmPerM");
        }

        /// <summary>
        /// Records the raw Double value of every size parameter the element carries, to be compared later by
        /// <see cref="VerifyUnchanged"/>.
        /// </summary>
        public static SizeSnapshot Snapshot(Element element)
        {
            // The element itself is kept so that VerifyUnchanged can test its validity and re-read
            // the same instance later.
            var snapshot = new SizeSnapshot { Element = element, Id = IdOf(element) };
            foreach (BuiltInParameter bip in SizeParameters)
            {
                Parameter parameter = element.get_Parameter(bip);
                // Only parameters that exist and are stored as Double are captured, so the
                // snapshot holds just the size parameters this element actually carries.
                if (parameter != null && parameter.StorageType == StorageType.Double)
                {
                    // Raw internal feet are stored, and conversion to mm happens only when
                    // VerifyUnchanged compares.
                    snapshot.Raw.Add(new KeyValuePair<BuiltInParameter, double>(bip, parameter.AsDouble()));
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Re-reads every size parameter in the snapshot and hands the before and after values to the
        /// ledger's unchanged check. An element that no longer exists is recorded as lost.
        /// </summary>
        public static void VerifyUnchanged(FidelityLedger ledger, SizeSnapshot before)
        {
            // A null snapshot returns at once with nothing ledgered.
            if (before == null)
            {
                return;
            }

            // A deleted element is recorded once as lost, and none of its parameters are compared,
            // since it can no longer be read.
            if (!before.Element.IsValidObject)
            {
                ledger.ExistingElementLost(before.Id);
                return;
            }

            foreach (KeyValuePair<BuiltInParameter, double> prior in before.Raw)
            {
                Parameter p = before.Element.get_Parameter(prior.Key);
                double beforeMm = ParameterUnitHelper.FeetToMillimeters(prior.Value);
                string field = prior.Key.ToString();
                // A parameter that has disappeared or changed storage type is passed with null
                // after-values, and the ledger decides how that counts.
                if (p == null || p.StorageType != StorageType.Double)
                {
                    ledger.CheckUnchanged(before.Id, field, beforeMm, null, null);
                    continue;
                }

                // The before value comes from the snapshot's feet and the after value from the
                // live feet, and both pass through the same conversion to mm.
                double afterFt = p.AsDouble();
                ledger.CheckUnchanged(before.Id, field, beforeMm, ParameterUnitHelper.FeetToMillimeters(afterFt), afterFt);
            }
        }

        /// <summary>
        /// Rolls back when the ledger holds a refusal and commits otherwise. Returns whether the transaction
        /// committed. A commit that Revit did not complete is raised as COMMIT_ROLLED_BACK.
        /// </summary>
        public static bool CommitOrRollBack(Transaction tx, FidelityLedger ledger)
        {
            // Any refusal already in the ledger rolls the whole transaction back, so the accepted
            // writes of the same request are undone too. No new ledger entry is added on this
            // path.
            if (ledger.HasRefusal)
            {
                tx.RollBack();
                return false;
            }

            // Any status other than Committed is raised, so writes that passed every check but
            // were not kept still show up in the ledger.
            TransactionStatus status = tx.Commit();
            if (status != TransactionStatus.Committed)
            {
                ledger.Raise("COMMIT_ROLLED_BACK", "Revit did not commit (transaction status " +
                    status + "); nothing was written.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes an <c>ElementId</c> parameter, such as a level reference. A missing, read-only or
        /// non-ElementId parameter is refused in the ledger, and so is a refused or failed
        /// <c>Parameter.Set</c>. Returns whether the value was written.
        /// </summary>
        public static bool SetElementId(FidelityLedger ledger, Element element, BuiltInParameter bip,
            string reference, ElementId value)
        {
            string id = IdOf(element);
            string field = bip.ToString();
            // The requested id is rendered with the invariant culture, so an id of 12345 gives
            // "12345". That string is the want value in every refusal row.
            string want = value.GetValue().ToString(CultureInfo.InvariantCulture);
            Parameter parameter = element.get_Parameter(bip);
            if (parameter == null)
            {
                return IdNotWritten(ledger, "PARAM_MISSING", id, reference, field, want,
                    field + " does not exist on this element, so " + reference + " cannot be written.");
            }

            if (parameter.IsReadOnly)
            {
                return IdNotWritten(ledger, "PARAM_READ_ONLY", id, reference, field, want,
                    field + " is read-only on this element, so " + reference + " cannot be written.");
            }

            // As in SetLengthMm, a wrong storage type is reported as PARAM_MISSING, and only after
            // the read-only check.
            if (parameter.StorageType != StorageType.ElementId)
            {
                return IdNotWritten(ledger, "PARAM_MISSING", id, reference, field, want,
                    field + " is not an ElementId parameter (" + parameter.StorageType + "), so " + reference +
                    " cannot be written.");
            }

            bool set;
            try
            {
                set = parameter.Set(value);
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.InvalidOperationException ||
                                       ex is System.InvalidOperationException)
            {
                return IdNotWritten(ledger, "PARAM_READ_ONLY", id, reference, field, want,
                    field + ": Parameter.Set refused (" + ex.Message + ").");
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException ||
                                       ex is System.ArgumentException)
            {
                return IdNotWritten(ledger, "SET_RETURNED_FALSE", id, reference, field, want,
                    field + ": Parameter.Set threw (" + ex.Message + ").");
            }

            if (!set)
            {
                return IdNotWritten(ledger, "SET_RETURNED_FALSE", id, reference, field, want,
                    "Parameter.Set returned false: " + field + " was not written (requested element " + want + ").");
            }

            // Unlike the length and text writers, nothing is queued for read-back, so true means
            // only that Set accepted the value.
            return true;
        }

        private static bool IdNotWritten(FidelityLedger ledger, string code, string id, string reference,
            string field, string want, string message)
        {
            // This has the same shape as NotWritten, but the want is the id string and no unit
            // kind is given.
            ledger.AddRow(id, field, want, actual: null);
            ledger.Raise(code, message, id: id, reference: reference, field: field, want: want);
            return false;
        }

        private static bool NotWritten(FidelityLedger ledger, string code, string id, string reference,
            string field, double mm, string message)
        {
            // Every refused length gets both a row with no actual and a raise, both tagged "mm",
            // so refused writes still appear among the ledger's rows.
            ledger.AddRow(id, field, mm, actual: null, kind: "mm");
            ledger.Raise(code, message, id: id, reference: reference, field: field, want: mm,
                kind: "mm");
            return false;
        }
    }

    /// <summary>
    /// Deterministic ordering by element id, kept free of Revit types so that it can be tested alone.
    /// </summary>
    public static class ConnectorOrdering
    {
        /// <summary>The items ordered by id.</summary>
        public static List<T> ById<T>(this IEnumerable<T> items, Func<T, int> idOf)
        {
            // A null sequence yields an empty list before idOf is checked, so null items with a
            // null selector do not throw.
            if (items == null)
            {
                return new List<T>();
            }

            if (idOf == null)
            {
                throw new ArgumentNullException(nameof(idOf));
            }

            // OrderBy sorts ascending by the int id and is stable, so items with equal ids keep
            // their input order. The result is a new list.
            return items.OrderBy(idOf).ToList();
        }

        /// <summary>The index of the first item whose id is <paramref name="id"/>, or <c>-1</c> when none is.</summary>
        public static int IndexOfId<T>(IReadOnlyList<T> ordered, Func<T, int> idOf, int id)
        {
            // Null inputs are treated as not found rather than throwing.
            if (ordered == null || idOf == null)
            {
                return -1;
            }

            // The scan is linear from the start, so with duplicate ids the earliest position wins,
            // and the list need not actually be sorted.
            for (int i = 0; i < ordered.Count; i++)
            {
                if (idOf(ordered[i]) == id)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
