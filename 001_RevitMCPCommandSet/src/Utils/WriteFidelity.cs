/*
 * Turns the outcome of writes to the model into flags, verification rows and one response
 * envelope. A command creates a FidelityLedger with its strict setting and reports each value
 * through CheckNumber, CheckString, CheckUnchanged and the other helpers. Those helpers add rows
 * and call Raise, where SeverityFor settles refuse, fix or flag per code. A FidelityEnvelope wraps
 * that ledger, shares its Flags and Rows lists, and absorbs captured Revit failures and warning
 * scopes. Complete is called last to clear ids and build the error text, and Ok is recomputed from
 * commit state, flags, fix items and error each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace RevitMCPCommandSet.Utils
{
    // The write-fidelity layer (docs/48_WRITE_FIDELITY.md). Every mutating command accepts a
    // `strict` flag (default true) and returns the same two fields this file defines:
    // `flags` (the ledger) and `fidelity` (the per-field verification result).

    /// <summary>
    /// Every Phase 1 flag code, with the only sanctioned reading of each (docs/48 section 2).
    /// The set is closed: adding a code without adding its row there is a bug.
    /// </summary>
    public static class FidelityCodes
    {
        /// <summary>
        /// Raise accepts only codes listed in All, so a constant added here without also being
        /// added to All makes raising it throw.
        /// </summary>
        public const string ValueRequired = "VALUE_REQUIRED";
        public const string AssumedTypeDefault = "ASSUMED_TYPE_DEFAULT";
        public const string SetReturnedFalse = "SET_RETURNED_FALSE";
        public const string ParamReadOnly = "PARAM_READ_ONLY";
        public const string ParamMissing = "PARAM_MISSING";
        public const string Snapped = "SNAPPED";
        public const string ReadbackMismatch = "READBACK_MISMATCH";
        public const string CommitRolledBack = "COMMIT_ROLLED_BACK";
        public const string RevitFailure = "REVIT_FAILURE";
        public const string FittingNotInserted = "FITTING_NOT_INSERTED";
        public const string DerivedWithoutRule = "DERIVED_WITHOUT_RULE";
        public const string DuplicateMark = "DUPLICATE_MARK";
        public const string FlowUnitConflict = "FLOW_UNIT_CONFLICT";
        public const string SpecNotMeasurable = "SPEC_NOT_MEASURABLE";
        public const string UnitNotDeclared = "UNIT_NOT_DECLARED";
        public const string UnitInvalidForSpec = "UNIT_INVALID_FOR_SPEC";
        public const string TypeParameterFallback = "TYPE_PARAMETER_FALLBACK";
        public const string SystemNameMismatch = "SYSTEM_NAME_MISMATCH";
        public const string PanelNotSelected = "PANEL_NOT_SELECTED";
        public const string PlacementLevelUnset = "PLACEMENT_LEVEL_UNSET";
        public const string WarningsTruncated = "WARNINGS_TRUNCATED";

        // Added in Phase 2 (docs/48 section 4). Each entry is the only sanctioned reading of
        // the code; the severity contract is the same table as Phase 1 (section 3).
        public const string ProvenanceNotBound = "PROVENANCE_NOT_BOUND";
        public const string ProvenanceInvalid = "PROVENANCE_INVALID";
        public const string JoinNotMade = "JOIN_NOT_MADE";
        public const string TerminalNotJoined = "TERMINAL_NOT_JOINED";
        public const string BaseNotSet = "BASE_NOT_SET";
        public const string SystemNotCreated = "SYSTEM_NOT_CREATED";
        public const string ElementRefused = "ELEMENT_REFUSED";
        public const string FlowNotWritten = "FLOW_NOT_WRITTEN";
        public const string FlowNotComputed = "FLOW_NOT_COMPUTED";
        public const string FamilyNotFound = "FAMILY_NOT_FOUND";
        public const string FamilyAmbiguous = "FAMILY_AMBIGUOUS";
        // A placed accessory that hung in space certifies nothing, so it refuses even on a
        // default call; `strict:false` downgrades it to an honest flag (the same contract as
        // FITTING_NOT_INSERTED, which it mirrors).
        public const string AccessoryNotInserted = "ACCESSORY_NOT_INSERTED";
        // A duct terminal referenced from a system that does not actually contain it is a
        // phantom reference; refusing beats "attaching" to nothing.
        public const string DuctPieceNotInSystem = "DUCT_PIECE_NOT_IN_SYSTEM";

        /// <summary>All of them, for the drift test that pairs each code with its row.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            ValueRequired, AssumedTypeDefault, SetReturnedFalse, ParamReadOnly,
            ParamMissing, Snapped, ReadbackMismatch, CommitRolledBack, RevitFailure,
            FittingNotInserted, DerivedWithoutRule, DuplicateMark, FlowUnitConflict,
            SpecNotMeasurable, UnitNotDeclared, UnitInvalidForSpec, TypeParameterFallback,
            SystemNameMismatch, PanelNotSelected, PlacementLevelUnset, WarningsTruncated,
            ProvenanceNotBound, ProvenanceInvalid, JoinNotMade, TerminalNotJoined,
            BaseNotSet, SystemNotCreated, ElementRefused, FlowNotWritten,
            FlowNotComputed, FamilyNotFound, FamilyAmbiguous, AccessoryNotInserted,
            DuctPieceNotInSystem
        };

        /// <summary>
        /// A linear search over All with ordinal string equality; null is never known.
        /// </summary>
        public static bool IsKnown(string? code) => code != null && All.Contains(code);
    }

    /// <summary>One row of a command's `flags` array (wire shape, docs/48 section 2).</summary>
    public sealed class FidelityFlag
    {
        /// <summary>
        /// Code, severity and message are always serialised; every other field is left off the JSON
        /// when null.
        /// </summary>
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("severity")] public string Severity { get; set; }
        [JsonProperty("elementId", NullValueHandling = NullValueHandling.Ignore)] public string? ElementId { get; set; }
        [JsonProperty("ref", NullValueHandling = NullValueHandling.Ignore)] public string? Ref { get; set; }
        [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)] public string? Field { get; set; }
        [JsonProperty("requested", NullValueHandling = NullValueHandling.Ignore)] public object? Requested { get; set; }
        [JsonProperty("actual", NullValueHandling = NullValueHandling.Ignore)] public object? Actual { get; set; }
        [JsonProperty("unit", NullValueHandling = NullValueHandling.Ignore)] public string? Unit { get; set; }
        [JsonProperty("tolerance", NullValueHandling = NullValueHandling.Ignore)] public double? Tolerance { get; set; }
        [JsonProperty("ruleId", NullValueHandling = NullValueHandling.Ignore)] public string? RuleId { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    /// <summary>One row of a command's `fidelity` array (wire shape, docs/48 section 3).</summary>
    public sealed class FidelityRow
    {
        /// <summary>
        /// Every property is serialised, nulls included, so each row carries the same keys.
        /// </summary>
        [JsonProperty("elementId")] public string ElementId { get; set; }
        [JsonProperty("field")] public string Field { get; set; }
        [JsonProperty("requested")] public object? Requested { get; set; }
        [JsonProperty("actual")] public object? Actual { get; set; }
        [JsonProperty("unit")] public string? Unit { get; set; }
        [JsonProperty("rawInternal")] public double? RawInternal { get; set; }
        [JsonProperty("ok")] public bool Ok { get; set; }
    }

    /// <summary>
    /// One captured FailureMessage, copied out of Revit while it still had its API state and
    /// turned into plain data, so the ledger can be built later, outside the transaction.
    /// </summary>
    public sealed class CapturedFailure
    {
        /// <summary>"error" / "warning" / "info" (FailureSeverity, lower-cased).</summary>
        public string Severity { get; set; }
        /// <summary>WithDescriptionActiveDocument, the sanctioned markup-safe rendering.</summary>
        public string Description { get; set; }
        /// <summary>DefinitionId.Guid as text, verbatim.</summary>
        public string DefinitionId { get; set; }
        /// <summary>True when <see cref="Severity"/> is "error".</summary>
        public bool IsError => string.Equals(Severity, "error", StringComparison.Ordinal);
        /// <summary>
        /// Both lists start empty so AbsorbCaptured can read Count and join them without a null
        /// check; only the first failing id becomes a flag's elementId.
        /// </summary>
        public List<string> ElementIds { get; set; } = new List<string>();
        public List<string> AdditionalElementIds { get; set; } = new List<string>();
        /// <summary>True when the failure reports a duplicate "Mark" value.</summary>
        public bool IsDuplicateMark { get; set; }
    }

    /// <summary>
    /// The verification numbers of docs/48_WRITE_FIDELITY.md, in one place so every command and
    /// the ledger agree to the unit.
    /// </summary>
    public static class WriteFidelity
    {
        /// <summary>Lengths are compared in millimetres; tolerance 0.01 mm (docs/48 section 1.1).</summary>
        public const double LengthToleranceMm = 0.01;
        /// <summary>Multipliers, pressures, dimensionless values: relative 1e-6.</summary>
        public const double RelativeTolerance = 1e-06;
        /// <summary>Slopes are declared in mm/m; there the displayed rounding is the contract.</summary>
        public const double SlopeToleranceMmPerM = 0.1;
        /// <summary>Host offsets round to whole millimetres (docs/48 section 1.3, item 3).</summary>
        public const double HostOffsetToleranceMm = 1.0;
        /// <summary>Node elevations round to millimetres; migrated enforced slopes, 1 mm.</summary>
        public const double NodeOffsetToleranceMm = 1.0;
        /// <summary>How many Revit warnings a response lists before the rest are counted.</summary>
        public const int MaxWarnings = 60;

        /// <summary>
        /// The tolerance the given quantity is compared within (docs/48 section 1.1). Exposed so a
        /// flag can report the number it judged by instead of the generic relative one.
        /// </summary>
        public static double Tolerance(FidelityQuantity quantity, double requested)
        {
            // Measured quantities get a fixed absolute tolerance in their own unit; anything else
            // is relative, so requested 2.0 allows 2e-6 and a requested zero demands an exact
            // match.
            switch (quantity)
            {
                case FidelityQuantity.Length: return LengthToleranceMm;
                case FidelityQuantity.Slope: return SlopeToleranceMmPerM;
                case FidelityQuantity.HostOffset: return HostOffsetToleranceMm;
                case FidelityQuantity.NodeOffset: return NodeOffsetToleranceMm;
                default: return RelativeTolerance * Math.Abs(requested);
            }
        }

        /// <summary>
        /// Classify one requested-vs-actual pair (docs/48_WRITE_FIDELITY.md section 1.1), compared
        /// in the sanctioned unit of the quantity: mm for a length, mm/m for a slope.
        /// <paramref name="catalogue"/> is the type's discrete size list in the same unit; landing
        /// on one of its entries is <see cref="CompareOutcome.Snapped"/>, never a success.
        /// </summary>
        public static CompareOutcome Compare(FidelityQuantity quantity, double requested, double actual,
            IEnumerable<double>? catalogue = null)
        {
            // Without this guard an infinite request would get an infinite relative tolerance and
            // accept any finite actual as a Match.
            if (double.IsNaN(requested) || double.IsInfinity(requested)
                || double.IsNaN(actual) || double.IsInfinity(actual))
                return CompareOutcome.Mismatch;
            double tol = Tolerance(quantity, requested);
            // Example: a length of 300 requested and 300.004 read is a Match; 315 read with
            // catalogue {250, 315} is Snapped; 312 with the same catalogue is a Mismatch, since
            // the catalogue is tested against the actual value with the same tolerance.
            if (Math.Abs(actual - requested) <= tol) return CompareOutcome.Match;
            if (catalogue != null && catalogue.Any(c => Math.Abs(c - actual) <= tol))
                return CompareOutcome.Snapped;
            return CompareOutcome.Mismatch;
        }

        /// <summary>
        /// Slope in mm/m from a rise over a horizontal run in millimetres (docs/48 item 11):
        /// <c>(endZ − startZ) × 1000 / horizontalRun</c>.
        /// </summary>
        public static double SlopeMmPerM(double startZMm, double endZMm, double horizontalRunMm)
        {
            // The negated comparison rejects a NaN run as well as zero and negative ones. Example:
            // start 0, end 10, run 5000 mm gives 10 / 5 = 2 mm/m; a falling run gives a negative
            // slope.
            if (!(horizontalRunMm > 0.0))
                throw new ArgumentException("A slope needs a horizontal run greater than zero.");
            return (endZMm - startZMm) / (horizontalRunMm / 1000.0);
        }

        /// <summary>Absolute difference between the declared slope and the one the geometry built.</summary>
        public static double SlopeErrorMmPerM(double declaredMmPerM,
            double startZMm, double endZMm, double horizontalRunMm) =>
            Math.Abs(SlopeMmPerM(startZMm, endZMm, horizontalRunMm) - declaredMmPerM);

        /// <summary>
        /// True for the flags no <c>strict</c> value ever refuses. Codes are read off the
        /// constants in one place, not compared as scattered string literals, so a rename breaks
        /// compilation.
        /// </summary>
        public static bool NeverRefuses(string code) =>
            code == FidelityCodes.DuplicateMark || code == FidelityCodes.WarningsTruncated;

        /// <summary>
        /// True for the flags whose outcome is decided by what actually happened rather than by
        /// intent: a commit that rolled back, a Revit failure, an ambiguous match. No `strict`
        /// value converts these into committed work.
        /// </summary>
        public static bool AlwaysRefuses(string code) =>
            code == FidelityCodes.CommitRolledBack || code == FidelityCodes.RevitFailure
            || code == FidelityCodes.FamilyNotFound || code == FidelityCodes.FamilyAmbiguous
            || code == FidelityCodes.ElementRefused;

        /// <summary>
        /// True for the flags no value of `strict` converts into a silent pass: the model has a
        /// problem the tool cannot act on. <see cref="FixListRules.FixOnlyCodes"/> is the single
        /// table this reads.
        /// </summary>
        public static bool AlwaysFix(string code) =>
            FixListRules.FixOnlyCodes.Contains(code);

        /// <summary>A value in Revit's internal units, converted to the given display unit.</summary>
        public static double FeetToUnit(double internalValue, Autodesk.Revit.DB.ForgeTypeId unit) =>
            Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(internalValue, unit);

        /// <summary>Culture-stable number text for flag messages.</summary>
        public static string Invariant(this double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The single authority of the lying-output invariants (docs/48 sections 2 and 8.2): a flag
    /// is raised with exactly one severity, ok is false whenever a fix-list flag or an item is
    /// present, and unit-less data always carries its unit. Commands never construct a
    /// <see cref="FidelityFlag"/> directly and never decide ok themselves.
    /// </summary>
    public sealed class FidelityLedger
    {
        /// <summary>
        /// Appended to the field of a row about an element the call references but did not
        /// create, so its caller can tell it from a new one.
        /// </summary>
        public const string ExistingElementSuffix = " (existing element, unchanged by this call)";

        /// <summary>
        /// The envelope serialises these same list instances, so anything raised or added after it
        /// is built still appears in its output.
        /// </summary>
        public List<FidelityFlag> Flags { get; } = new List<FidelityFlag>();
        public List<FidelityRow> Rows { get; } = new List<FidelityRow>();

        /// <summary>
        /// Strict defaults to true, so a ledger built without an argument refuses on every code
        /// that follows the strict setting.
        /// </summary>
        public FidelityLedger(bool strict = true) { Strict = strict; }

        /// <summary>
        /// Whether the caller asked for refusal. Not locked at construction: some commands only
        /// learn it after parsing a value that is itself bad input (isStructural:"maybe"), and a
        /// flag raised for a bad value is judged by the caller's actual intent.
        /// </summary>
        public bool Strict { get; set; }
        /// <summary>
        /// Severity is compared as the literal strings SeverityFor produces.
        /// </summary>
        public bool HasRefusal => Flags.Any(f => f.Severity == "refuse");
        public bool HasFix => Flags.Any(f => f.Severity == "fix");
        /// <summary>
        /// When set, Raise hands every new flag to <see cref="FixListRules.Reclassify"/> before it
        /// is recorded (docs/48 section 4.2c).
        /// </summary>
        public bool JoinFailuresAreFixes { get; set; }

        /// <summary>The severity a flag of this code gets under the ledger's <c>strict</c> setting.</summary>
        public string SeverityFor(string code)
        {
            // The order settles overlaps: a never-refuse code is a flag even if listed elsewhere,
            // then always-refuse, then fix-only codes, and only the rest follow Strict. Strict is
            // read when the flag is raised, so changing it later leaves earlier flags as they
            // were.
            if (WriteFidelity.NeverRefuses(code)) return "flag";
            if (WriteFidelity.AlwaysRefuses(code)) return "refuse";
            if (WriteFidelity.AlwaysFix(code)) return "fix";
            return Strict ? "refuse" : "flag";
        }

        public FidelityFlag Raise(string code, string message, string? elementId = null, string? reference = null,
            string? field = null, object? requested = null, object? actual = null,
            string? unit = null, double? tolerance = null, string? ruleId = null,
            string? id = null, object? want = null, string? kind = null, object? value = null,
            string? profile = null, object? requestedValue = null, string? fieldName = null,
            string? target = null, string? parameter = null, string? path = null, string? check = null,
            object? expected = null, object? received = null, object? applied = null, string? builtIn = null)
        {
            // Callers name the same slots in their own words (id, want, kind, profile, path...);
            // each spelling lands in the one slot it names.
            elementId ??= id;
            reference ??= target ?? path;
            field ??= fieldName ?? parameter ?? check ?? profile;
            requested ??= want ?? value ?? requestedValue ?? expected ?? received;
            actual ??= applied;
            field ??= builtIn;
            unit ??= kind;
            // The code is checked before anything is built, so an unknown code throws and leaves
            // the ledger unchanged.
            if (!FidelityCodes.IsKnown(code))
                throw new ArgumentException($"'{code}' is not a Phase 1 flag code (docs/48 section 2: the set is closed).");
            var flag = new FidelityFlag
            {
                Code = code,
                Severity = SeverityFor(code),
                ElementId = elementId,
                Ref = reference,
                Field = field,
                Requested = requested,
                Actual = actual,
                Unit = unit,
                Tolerance = tolerance,
                RuleId = ruleId,
                Message = message
            };
            // Reclassify receives the flag after its severity is computed and before it is added,
            // so the ledger keeps whatever state the flag has after that call.
            if (JoinFailuresAreFixes) FixListRules.Reclassify(flag);
            Flags.Add(flag);
            return flag;
        }

        /// <summary>
        /// Stores exactly what it is given: the caller decides ok, and no flag is raised here.
        /// </summary>
        public FidelityRow AddRow(string elementId, string field, object? requested, object? actual,
            string? unit = null, double? rawInternal = null, bool ok = false, bool? match = null, string? kind = null)
        {
            // A row without an actual is not ok unless the caller says so (ok, or match).
            ok = ok || match == true;
            unit ??= kind;
            var row = new FidelityRow
            {
                ElementId = elementId,
                Field = field,
                Requested = requested,
                Actual = actual,
                Unit = unit,
                RawInternal = rawInternal,
                Ok = ok
            };
            Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Verify one number the call asked for (docs/48 section 1.1): a row always, a flag when
        /// the value read back is not the value written. `rawInternal` is the Revit-internal
        /// double, kept verbatim.
        /// </summary>
        public CompareOutcome CheckNumber(string elementId, string field, double requested, double actual,
            double? rawInternal = null, string? unit = null, FidelityQuantity quantity = FidelityQuantity.Other,
            IEnumerable<double>? catalogue = null, string? reference = null, string? kind = null, double? rawValue = null)
        {
            unit ??= kind;
            rawInternal ??= rawValue;
            // There is one row per call whatever the outcome; the row is ok only on Match, so a
            // Snapped value is both flagged and recorded as not ok.
            var outcome = WriteFidelity.Compare(quantity, requested, actual, catalogue);
            AddRow(elementId, field, requested, actual, unit, rawInternal, outcome == CompareOutcome.Match);
            if (outcome == CompareOutcome.Match) return outcome;
            // The flag reports the tolerance Compare actually used, recomputed from the same
            // quantity and requested value.
            double tol = WriteFidelity.Tolerance(quantity, requested);
            // "X unit requested, Y unit read back", one shape for every number message.
            string readback = $"{WriteFidelity.Invariant(requested)} {unit} requested, "
                + $"{WriteFidelity.Invariant(actual)} {unit} read back";
            // Example: 300 mm requested landing on catalogue size 315 gives a SNAPPED message
            // containing "300 mm requested, 315 mm read back"; numbers pass through Invariant, so
            // they show at most four decimals.
            if (outcome == CompareOutcome.Snapped)
                Raise(FidelityCodes.Snapped, $"{field}: Revit moved the value to a catalogue size ({readback}); "
                    + "the requested value cannot be written exactly.", elementId, reference, field,
                    requested, actual, unit, tol);
            else
                Raise(FidelityCodes.ReadbackMismatch, $"{field}: the value read back is not the value written ({readback}).",
                    elementId, reference, field, requested, actual, unit, tol);
            return outcome;
        }

        /// <summary>
        /// Verify a text value the call asked for (a mark, a name): exact comparison, since there
        /// is no tolerance on a label. Same flag as a number that did not round-trip.
        /// </summary>
        public bool CheckString(string elementId, string field, string requested, string? actual,
            string? reference = null)
        {
            // The comparison is ordinal, so differences in case or whitespace and a null actual
            // all count as a mismatch; the row carries no unit or raw value.
            bool ok = string.Equals(requested, actual, StringComparison.Ordinal);
            AddRow(elementId, field, requested, actual, null, null, ok);
            if (!ok)
                Raise(FidelityCodes.ReadbackMismatch,
                    $"{field}: the text read back ('{actual}') is not the text written ('{requested}').",
                    elementId, reference, field, requested, actual);
            return ok;
        }

        /// <summary>
        /// Every (elementId, field) pair the call wrote but whose verification row is missing
        /// becomes a flag rather than a silent gap, so a lost row is loud (docs/48 section 1.1).
        /// </summary>
        public void RequireRows(IEnumerable<(string ElementId, string Field)>? expected)
        {
            // A null list raises nothing. Call this after all checks, since a row added later does
            // not withdraw a flag already raised. Fields must match exactly, so a row from
            // CheckUnchanged, which carries ExistingElementSuffix, satisfies only an expected
            // field that includes that suffix.
            if (expected == null) return;
            foreach (var (id, field) in expected)
                if (!Rows.Any(r => r.ElementId == id && r.Field == field))
                    Raise(FidelityCodes.ReadbackMismatch,
                        $"{field}: written on element {id} but never read back, so it is not verified "
                        + $"(no fidelity row).", id, field: field);
        }

        /// <summary>
        /// A read-only fact about an element the call did NOT author and must not change: its
        /// measured size read back unequal to its size before (docs/48 item 16). This is what
        /// turns "no unintended model change" from a hope into a checked row.
        /// </summary>
        public bool CheckUnchanged(string elementId, string field, double wasMm, double? nowMm, double? nowRaw)
        {
            // The row field carries the suffix while the flag's field stays plain: the row is kept
            // apart from rows about new elements, and the flag still names the parameter.
            string rowField = field + ExistingElementSuffix;
            // A parameter that can no longer be read counts as a failure, not a pass: the row
            // keeps the before value with no actual and ok false.
            if (nowMm == null)
            {
                AddRow(elementId, rowField, wasMm, null, "mm", null, false);
                Raise(FidelityCodes.ReadbackMismatch,
                    $"{field}: existing element {elementId} lost this parameter while connecting, so its size "
                    + $"({WriteFidelity.Invariant(wasMm)} mm before) can no longer be verified.", elementId,
                    field: field, requested: wasMm, actual: null, unit: "mm",
                    tolerance: WriteFidelity.LengthToleranceMm);
                return false;
            }
            // The sizes are compared as a length within 0.01 mm: 200 before and 200.005 after
            // passes, while 200 to 250 raises.
            bool ok = WriteFidelity.Compare(FidelityQuantity.Length, wasMm, nowMm.Value) == CompareOutcome.Match;
            AddRow(elementId, rowField, wasMm, nowMm.Value, "mm", nowRaw, ok);
            if (!ok)
                Raise(FidelityCodes.ReadbackMismatch,
                    $"{field}: connecting changed the size of existing element {elementId} from "
                    + $"{WriteFidelity.Invariant(wasMm)} mm to {WriteFidelity.Invariant(nowMm.Value)} mm.", elementId,
                    field: field, requested: wasMm, actual: nowMm.Value, unit: "mm",
                    tolerance: WriteFidelity.LengthToleranceMm);
            return ok;
        }

        /// <summary>
        /// Revit removed the element the call was handed, or detached it from its host, while
        /// connecting (docs/48 section 4.2c): a flag, and an ok:false row.
        /// </summary>
        public void ExistingElementLost(string elementId)
        {
            // Requested and actual are the fixed texts "present" and "deleted", not numbers, and
            // the row is always not ok.
            AddRow(elementId, "element" + ExistingElementSuffix, "present", "deleted", null, null, false);
            Raise(FidelityCodes.ReadbackMismatch,
                $"Existing element {elementId} was deleted or replaced while connecting; the call changed "
                + "something it was not asked to change.", elementId,
                field: "element");
        }

        /// <summary>
        /// A value that had to be supplied but could not be derived: VALUE_REQUIRED on a strict
        /// call, nothing on a lax one.
        /// </summary>
        public void Missing(string field, string? reference, string message)
        {
            // A lax call records neither a flag nor a row, so the missing value leaves no trace in
            // the ledger.
            if (Strict)
                Raise(FidelityCodes.ValueRequired, message, null, reference, field);
        }

        /// <summary>
        /// A default the call applied because no value was supplied: always an
        /// ASSUMED_TYPE_DEFAULT flag carrying the substituted actual, and a row that is not ok.
        /// </summary>
        public void AssumedDefault(string elementId, string field, double? actual, string unit,
            string message, string? reference = null)
        {
            // The flag is raised before the row is added; its severity comes from SeverityFor like
            // any other code, and the row has no requested value and ok false.
            Raise(FidelityCodes.AssumedTypeDefault, message, elementId, reference, field,
                actual: actual, unit: unit);
            AddRow(elementId, field, null, actual, unit, null, false);
        }
    }

    /// <summary>
    /// The response envelope shared by every mutating command (docs/48 section 8.2): the
    /// command's own payload fields plus ok, committed, strict, dryRun, txn, ms, warnings,
    /// flags and fidelity. A failure path still returns this shape, not a bare error object.
    /// </summary>
    public sealed class FidelityEnvelope
    {
        // Warnings accumulate here; the truncation entry ("... N more warnings truncated") is
        // tracked and kept exactly once, last, so a command that merges failures and then reads
        // its scope report cannot end up with two of them.
        private int _omitted;
        /// <summary>
        /// _omitted is the running total shown in the truncation entry, and _truncationFlagged
        /// ensures WARNINGS_TRUNCATED is raised at most once per envelope.
        /// </summary>
        private bool _truncationFlagged;
        // Whether the `error` string is one this class made up from the flags (Complete), not a
        // Revit API message: only then may Complete overwrite it when later writes repair the
        // model.
        private bool _errorIsGenerated;
        /// <summary>
        /// The truncation entry is prefix, running count, then suffix, for example "... 5 more
        /// warnings truncated".
        /// </summary>
        private const string TruncatedPrefix = "... ";
        private const string TruncatedSuffix = " more warnings truncated";

        /// <summary>Ids of the elements the command reports; emptied when nothing committed.</summary>
        [JsonProperty("elementIds")] public List<string> ElementIds { get; set; } = new List<string>();

        /// <summary>The command's own payload fields, serialised alongside the envelope's.</summary>
        [JsonExtensionData] public IDictionary<string, object?> Extras { get; set; } = new Dictionary<string, object?>();

        /// <summary>
        /// A null ledger throws here, so Ok, Strict, Flags and Fidelity read it without guards.
        /// </summary>
        public FidelityEnvelope(FidelityLedger ledger)
        {
            Ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        }

        [JsonIgnore] public FidelityLedger Ledger { get; }

        /// <summary>
        /// Always computed, never stored (docs/48 section 8.2): true exactly when the change
        /// committed or was a dry run, the flags and fix items allow it, and no error is set.
        /// </summary>
        [JsonProperty("ok")] public bool Ok =>
            FixListRules.OkOf(DryRun || Committed, Ledger.Flags, FixItemCount) && Error == null;

        /// <summary>
        /// The number of fix items the command says it cannot complete safely (docs/48 section 5.2),
        /// set by the final accounting of that command before any envelope is built.
        /// </summary>
        [JsonIgnore] public int FixItemCount { get; set; }

        /// <summary>
        /// True when something in the model changed. Always present on the wire: no failure path
        /// may omit it.
        /// </summary>
        [JsonProperty("committed")] public bool Committed { get; set; }

        /// <summary>The caller's strict setting, echoed back so a caller can tell a refusal from a flag.</summary>
        [JsonProperty("strict")] public bool Strict => Ledger.Strict;

        /// <summary>True when the caller set dryRun, so an empty elementIds is unambiguous.</summary>
        [JsonProperty("dryRun", NullValueHandling = NullValueHandling.Ignore)]
        public bool? DryRunWire => DryRun ? true : (bool?)null;

        /// <summary>
        /// Not serialised itself: DryRunWire emits true or omits the key, and Ok and Complete treat
        /// a dry run like a commit.
        /// </summary>
        [JsonIgnore] public bool DryRun { get; set; }

        /// <summary>Name of the Revit transaction the call opened, null when none was opened.</summary>
        [JsonProperty("txn")] public string? Txn { get; set; }

        [JsonProperty("ms")] public long Ms { get; set; }

        /// <summary>
        /// Warnings Revit suppressed, each <c>[failureId: &lt;guid&gt;]</c>-tagged. Past the cap a
        /// following "... N more warnings truncated".
        /// </summary>
        [JsonProperty("warnings")] public IReadOnlyList<string> Warnings => _warnings;

        /// <summary>
        /// Any non-null error makes Ok false; Complete replaces only an error it generated itself,
        /// and one set by the command stays.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)] public string? Error { get; set; }

        [JsonProperty("flags")] public List<FidelityFlag> Flags => Ledger.Flags;
        [JsonProperty("fidelity")] public List<FidelityRow> Fidelity => Ledger.Rows;

        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// The `txn` value for a transaction: null when none was started, so the echo does not
        /// claim an open that did not happen; a started one that did not commit gets the
        /// rollback suffix.
        /// </summary>
        public static string? TxnLabel(string name, bool started, bool committed) =>
            started ? (committed ? name : name + " (rolled back)") : null;

        /// <summary>The truncation entry, once present, is always the last list entry.</summary>
        private bool HasNotice => _omitted > 0;

        public void AddWarning(string? text)
        {
            if (text == null) return;
            // While a truncation entry exists it must stay last, so new warnings are inserted just
            // before it; null texts are dropped.
            if (HasNotice) _warnings.Insert(_warnings.Count - 1, text);
            else _warnings.Add(text);
        }

        public void AddWarnings(IEnumerable<string>? texts)
        {
            // A null list does nothing; each item goes through AddWarning, so nulls inside are
            // skipped and the truncation entry stays last.
            if (texts == null) return;
            foreach (var t in texts) AddWarning(t);
        }

        /// <summary>
        /// Entries the cap left out (docs/48 section 1.2): counted once into the single truncation
        /// entry, and raised as WARNINGS_TRUNCATED so the cap is never silent. May be called more
        /// than once per command: additions accumulate, the one entry is refreshed in place.
        /// </summary>
        public void AddOmitted(int count)
        {
            // Non-positive counts do nothing, so callers may pass zero freely. Example:
            // AddOmitted(3) appends "... 3 more warnings truncated", a later AddWarning slots in
            // before it, and AddOmitted(2) replaces it with "... 5 more warnings truncated".
            if (count <= 0) return;
            if (HasNotice) _warnings.RemoveAt(_warnings.Count - 1);
            _omitted += count;
            _warnings.Add(TruncatedPrefix + _omitted + TruncatedSuffix);
            // Later calls rewrite the message of the first WARNINGS_TRUNCATED flag in the ledger
            // with the new total instead of raising a second flag.
            if (!_truncationFlagged)
            {
                _truncationFlagged = true;
                Ledger.Raise(FidelityCodes.WarningsTruncated,
                    "warnings[] lists only part of what Revit reported; the rest is counted in its last entry.");
            }
            else
                Ledger.Flags.First(x => x.Code == FidelityCodes.WarningsTruncated).Message =
                    $"warnings[] lists only part of what Revit reported ({_omitted} omitted); the rest is counted "
                    + "in its last entry.";
        }

        /// <summary>
        /// Fold captured transaction failures into the envelope (docs/48 section 1.2): error
        /// severity becomes REVIT_FAILURE, a duplicate "Mark" value becomes DUPLICATE_MARK, every
        /// other failure a warnings[] entry, never silence. Pure data in, plain data out.
        /// </summary>
        public void AbsorbCaptured(IEnumerable<CapturedFailure>? failures, int maxWarnings = 60, int? cap = null)
        {
            if (failures == null) return;
            maxWarnings = cap ?? maxWarnings;
            // kept and omitted count this batch only: the cap ignores warnings already in the
            // envelope and applies to plain warnings, never to errors or duplicate marks.
            int kept = 0, omitted = 0;
            foreach (var f in failures)
            {
                if (f == null) continue;
                // Only the ids the failure names, never a guessed one.
                string at = f.ElementIds.Count == 0
                    ? ""
                    : " [failing: " + string.Join(", ", f.ElementIds) + "]";
                // Example: failing ids 12 and 34 with an additional id 56 render as " [failing:
                // 12, 34] [also: 56]".
                if (f.AdditionalElementIds.Count > 0)
                    at += " [also: " + string.Join(", ", f.AdditionalElementIds) + "]";
                string tag = $" [failureId: {f.DefinitionId}]";
                string text = (f.Description ?? "").Trim();
                // The failing id, on the row itself, so a caller reads which element broke without
                // parsing the message text; null when the failure names none.
                string? failingId = f.ElementIds.Count > 0 ? f.ElementIds[0] : null;
                // Error severity is tested first, so an error-severity duplicate mark becomes
                // REVIT_FAILURE, not DUPLICATE_MARK; a duplicate-mark warning is flagged without
                // its failureId tag.
                if (f.IsError)
                    Ledger.Raise(FidelityCodes.RevitFailure,
                        "Revit error: " + text + at + tag, elementId: failingId);
                else if (f.IsDuplicateMark)
                    Ledger.Raise(FidelityCodes.DuplicateMark, "Revit: " + text + at,
                        elementId: failingId, field: "mark");
                else if (kept < maxWarnings)
                {
                    AddWarning("Revit warning (dialog suppressed; model issue NOT repaired): " + text + at + tag);
                    kept++;
                }
                else omitted++;
            }
            // Called even when omitted is zero, which AddOmitted ignores.
            AddOmitted(omitted);
        }

        /// <summary>
        /// Apply a command that wrapped its calls in a document scope (<c>UseWarningScope</c>,
        /// item 11): its captured warnings merge like any other failure batch, a captured error
        /// becomes a REVIT_FAILURE, and an error that rolled the whole scope back overrides an
        /// already-committed result the same way the transaction path does.
        /// </summary>
        public void AbsorbScope(bool hadErrors, IEnumerable<string>? errorTexts,
            IEnumerable<string>? scopeWarnings, int omitted)
        {
            // Scope warnings are appended without a cap of their own, and the count the scope
            // already dropped goes straight into the truncation entry.
            AddWarnings(scopeWarnings);
            AddOmitted(omitted);
            // Without an error in the scope, neither a failure flag nor any change to the commit
            // state follows.
            if (!hadErrors) return;
            // A REVIT_FAILURE already raised says it; the texts below would only repeat it.
            if (!Ledger.Flags.Any(f => f.Code == FidelityCodes.RevitFailure))
            {
                // Each error text becomes its own REVIT_FAILURE; a null or empty list still yields
                // one generic REVIT_FAILURE, so the error is never silent.
                bool anyText = false;
                foreach (string t in errorTexts ?? Enumerable.Empty<string>())
                {
                    Ledger.Raise(FidelityCodes.RevitFailure, t);
                    anyText = true;
                }
                if (!anyText) Ledger.Raise(FidelityCodes.RevitFailure,
                    "Revit recorded an error-severity failure during this call.");
            }
            // A dry run is left alone. Otherwise the call flips to not committed, its reported ids
            // are dropped, and the txn label gains the rollback suffix. COMMIT_ROLLED_BACK, which
            // always refuses, is then raised.
            if (Committed && !DryRun)
            {
                Committed = false;
                ElementIds.Clear();
                // The suffix test keeps a label that TxnLabel already marked as rolled back from
                // getting the suffix twice.
                if (Txn != null && !Txn.EndsWith(" (rolled back)", StringComparison.Ordinal))
                    Txn += " (rolled back)";
                Ledger.Raise(FidelityCodes.CommitRolledBack,
                    "Revit recorded an error while this call ran; the call is reported as NOT committed. "
                    + "Read the model before trusting it.");
            }
        }

        /// <summary>
        /// Close the envelope: when nothing committed the id list is emptied (docs/48 section
        /// 2.3), and a call that did not commit and has no error yet gets one built from its
        /// refusing flags, or from all flags when none refuses.
        /// </summary>
        public FidelityEnvelope Complete()
        {
            // An error this class generated earlier is dropped and rebuilt from the current flags
            // (a Revit-originated error stays).
            if (_errorIsGenerated) { Error = null; _errorIsGenerated = false; }
            // Ids are cleared only when the call neither committed nor was a dry run, so Complete
            // may be called again without losing ids from a commit.
            if (!Committed && !DryRun) ElementIds.Clear();
            // Seeds the `error` string only when none is set yet: a Revit-produced message is
            // more specific than the flags' own text.
            if (!Committed && !DryRun && Error == null && Ledger.Flags.Count > 0)
            {
                // Example: strict, with COMMIT_ROLLED_BACK (refuse) and DUPLICATE_MARK (flag)
                // gives "Refused (strict): nothing was written. COMMIT_ROLLED_BACK: …"; with only
                // DUPLICATE_MARK present, every flag would be listed instead.
                var refusal = Ledger.Flags.Where(f => f.Severity == "refuse");
                if (!refusal.Any()) refusal = Ledger.Flags;
                // The prefix follows the ledger's Strict setting at the time Complete runs.
                string why = Ledger.Strict ? "Refused (strict): nothing was written. " : "Not committed. ";
                Error = why + string.Join(" | ", refusal.Select(f => f.Code + ": " + f.Message));
                _errorIsGenerated = true;
            }
            return this;
        }
    }
}
