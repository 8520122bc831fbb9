/*
 * Turns a caller's flow input into the value written to an air terminal's RBS_DUCT_FLOW_PARAM,
 * then checks it after commit, recording each outcome on a FidelityLedger. Resolve takes exactly
 * one source: flowValueAsPrinted with flowUnit, flowLps, or flowCfm. It converts that to internal
 * ft³/s and keeps an L/s figure for reporting; conflicting inputs are raised on the ledger and
 * give null. Write sets the parameter and, on success, appends a PendingFlow to the caller's list.
 * VerifyAfterCommit then reads each pending value back and requires ledger rows for them.
 * ReadAssumedDefault records the family's own flow when none is sent.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The write half of air terminal flow: one field (RBS_DUCT_FLOW_PARAM),
    /// resolved from the flow inputs with flowLps ruling and flowCfm deprecated.
    /// </summary>
    internal sealed class RequestedFlow
    {
        /// <summary>Internal flow units, ft^3/s — the only number the write passes.</summary>
        public double InternalFt3PerS;

        /// <summary>The value in L/s.</summary>
        public double Lps;

        /// <summary>flowValueAsPrinted, flowLps or flowCfm — which input supplied the value.</summary>
        public string Reference;
    }

    /// <summary>
    /// Appended only by Write after a successful Set, and consumed by VerifyAfterCommit.
    /// </summary>
    internal sealed class PendingFlow
    {
        public FamilyInstance Instance;
        public RequestedFlow Requested;
    }

    internal static class AirTerminalFlow
    {
        /// <summary>
        /// The single parameter that this class writes, reads back and reports as a default.
        /// </summary>
        public const BuiltInParameter FlowParameter = BuiltInParameter.RBS_DUCT_FLOW_PARAM;

        /// <summary>Field name as the parameter's enum name.</summary>
        public static readonly string Field = BuiltInParameter.RBS_DUCT_FLOW_PARAM.ToString();

        public static RequestedFlow Resolve(FidelityLedger ledger, double? flowLps, double? flowCfm)
        {
            // Delegates to the full overload with both flowValueAsPrinted and flowUnit null.
            return Resolve(ledger, flowLps, flowCfm, null, null);
        }

        /// <summary>The Revit unit for a flow unit spelling; any other spelling is refused.</summary>
        public static ForgeTypeId UnitFor(string unit)
        {
            // An exact, case-sensitive match: "l/s" or a null unit falls to the default and
            // throws.
            switch (unit)
            {
                case "L/s":
                    return UnitTypeId.LitersPerSecond;
                case "CFM":
                    return UnitTypeId.CubicFeetPerMinute;
                case "m3/s":
                    return UnitTypeId.CubicMetersPerSecond;
                case "m3/h":
                    return UnitTypeId.CubicMetersPerHour;
                default:
                    throw new ArgumentException($"flowUnit '{unit}' is not one of {string.Join(", ", FlowUnits.All)} (exact spellings).");
            }
        }

        /// <summary>
        /// One flow, one unit: flowValueAsPrinted + flowUnit rule when given
        /// (together with flowLps/flowCfm is the FLOW_UNIT_CONFLICT refusal).
        /// flowLps/flowCfm otherwise: either one alone, both together is FLOW_UNIT_CONFLICT.
        /// </summary>
        public static RequestedFlow Resolve(FidelityLedger ledger, double? flowLps, double? flowCfm,
            double? flowValueAsPrinted, string flowUnit)
        {
            // Any problem text from the value/unit pair check is thrown before the other inputs
            // are considered.
            var flowProblem = FlowUnits.PairProblem(flowValueAsPrinted, flowUnit, "flow");
            if (flowProblem != null)
                throw new ArgumentException(flowProblem);

            if (flowValueAsPrinted.HasValue)
            {
                // When both flowLps and flowCfm are also present, the message names flowLps.
                if (flowLps.HasValue || flowCfm.HasValue)
                {
                    ledger.Raise("FLOW_UNIT_CONFLICT", "flowValueAsPrinted was given together with " +
                        (flowLps.HasValue ? "flowLps" : "flowCfm") + ". One flow in one unit only; no flow was written.",
                        null, "flowValueAsPrinted", Field, flowValueAsPrinted.Value, null, flowUnit);
                    return null;
                }
                // Example: 100 in "CFM" becomes about 1.6667 ft³/s internally, which is about
                // 47.19 L/s.
                var internalFt3PerS = UnitUtils.ConvertToInternalUnits(flowValueAsPrinted.Value, UnitFor(flowUnit));
                return new RequestedFlow
                {
                    InternalFt3PerS = internalFt3PerS,
                    Lps = UnitUtils.ConvertFromInternalUnits(internalFt3PerS, UnitTypeId.LitersPerSecond),
                    Reference = "flowValueAsPrinted",
                };
            }

            // The conflict is raised with the flowLps value in L/s. Neither value is written.
            if (flowLps.HasValue && flowCfm.HasValue)
            {
                ledger.Raise("FLOW_UNIT_CONFLICT",
                    "flowLps and flowCfm were both given. Send flowLps (L/s) or the deprecated flowCfm, not both; no flow was written.",
                    null, "flowCfm", Field, flowLps.Value, null, "L/s");
                return null;
            }
            if (flowLps.HasValue)
            {
                // Throws for NaN, infinite or negative values; zero is accepted.
                Require(flowLps.Value, "flowLps");
                return new RequestedFlow
                {
                    InternalFt3PerS = UnitUtils.ConvertToInternalUnits(flowLps.Value, UnitTypeId.LitersPerSecond),
                    Lps = flowLps.Value,
                    Reference = "flowLps",
                };
            }
            if (flowCfm.HasValue)
            {
                Require(flowCfm.Value, "flowCfm");
                // The L/s figure is derived through the internal value: 100 CFM gives about 1.6667
                // ft³/s and about 47.19 L/s.
                var internalFt3PerS = UnitUtils.ConvertToInternalUnits(flowCfm.Value, UnitTypeId.CubicFeetPerMinute);
                return new RequestedFlow
                {
                    InternalFt3PerS = internalFt3PerS,
                    Lps = UnitUtils.ConvertFromInternalUnits(internalFt3PerS, UnitTypeId.LitersPerSecond),
                    Reference = "flowCfm",
                };
            }
            // With no flow input, the result is null and nothing is raised on the ledger.
            return null;
        }

        private static void Require(double value, string name)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new ArgumentException($"{name} must be a finite number of zero or more (got {value.ToString(System.Globalization.CultureInfo.InvariantCulture)}).");
        }

        /// <summary>
        /// Returns true when the flow was written and queued for verification;
        /// false when the field refused it.
        /// </summary>
        public static bool Write(FidelityLedger ledger, List<PendingFlow> pending, FamilyInstance instance, RequestedFlow flow)
        {
            var id = StrictParameterWrite.IdOf(instance);
            // Checks run in order: missing, then read-only, then not Double. Each failure records
            // a row and a code through NotWritten.
            var parameter = instance.get_Parameter(FlowParameter);
            if (parameter == null)
                return NotWritten(ledger, "PARAM_MISSING", id, flow, $"{Field} does not exist on this family instance, so {flow.Reference} cannot be written.");
            if (parameter.IsReadOnly)
                return NotWritten(ledger, "PARAM_READ_ONLY", id, flow,
                    $"{Field} is read-only on this instance (its Flow Configuration is probably not Preset, or the family does not map flow to an instance parameter), so {flow.Reference} cannot be written.");
            // A non-Double storage type is reported under the PARAM_MISSING code.
            if (parameter.StorageType != StorageType.Double)
                return NotWritten(ledger, "PARAM_MISSING", id, flow, $"{Field} is not a Double parameter ({parameter.StorageType.ToString()}), so {flow.Reference} cannot be written.");
            bool set;
            try
            {
                set = parameter.Set(flow.InternalFt3PerS);
            }
            catch (Exception exception)
            {
                // An ArgumentException from either .NET or Revit is reported as SET_RETURNED_FALSE
                // ("threw"); any other exception is reported as PARAM_READ_ONLY ("refused").
                var threw = exception is ArgumentException || exception is Autodesk.Revit.Exceptions.ArgumentException;
                return NotWritten(ledger, threw ? "SET_RETURNED_FALSE" : "PARAM_READ_ONLY", id, flow, $"{Field}: Parameter.Set {(threw ? "threw" : "refused")} ({exception.Message}).");
            }
            if (!set)
                return NotWritten(ledger, "SET_RETURNED_FALSE", id, flow, $"Parameter.Set returned false: {Field} was not written (requested {WriteFidelity.Invariant(flow.Lps)} L/s).");
            // The only place a write is queued; its value is checked later by VerifyAfterCommit.
            pending.Add(new PendingFlow { Instance = instance, Requested = flow });
            return true;
        }

        private static bool NotWritten(FidelityLedger ledger, string code, string id, RequestedFlow flow, string message)
        {
            // Adds a row for the requested L/s with no read value, then raises the code. It always
            // returns false, so Write can return its result directly.
            ledger.AddRow(id, Field, flow.Lps, null, "L/s", null, false);
            ledger.Raise(code, message, id, flow.Reference, Field, flow.Lps, null, "L/s");
            return false;
        }

        /// <summary>
        /// One ledger row per pending write, after Commit: the committed value
        /// read back from the element.
        /// </summary>
        public static void VerifyAfterCommit(FidelityLedger ledger, IReadOnlyList<PendingFlow> pending)
        {
            foreach (var write in pending)
            {
                var id = StrictParameterWrite.IdOf(write.Instance);
                // A deleted or invalid instance is treated the same as a missing parameter.
                var parameter = write.Instance.IsValidObject ? write.Instance.get_Parameter(FlowParameter) : null;
                if (parameter == null)
                {
                    ledger.AddRow(id, Field, write.Requested.Lps, null, "L/s", null, false);
                    ledger.Raise("READBACK_MISMATCH", $"{Field} cannot be read back after Commit (the instance or parameter is gone).", id, write.Requested.Reference, Field, write.Requested.Lps, null, "L/s");
                    continue;
                }
                var committedInternal = parameter.AsDouble();
                // The requested L/s is compared with the committed value converted to L/s, and the
                // raw internal value is passed alongside.
                ledger.CheckNumber(id, Field, write.Requested.Lps,
                    UnitUtils.ConvertFromInternalUnits(committedInternal, UnitTypeId.LitersPerSecond), committedInternal,
                    "L/s", FidelityQuantity.Other, null, write.Requested.Reference);
            }
            // Every pending (id, field) pair is passed on, including those that took the read-back
            // failure path above.
            ledger.RequireRows(pending.Select(w => (StrictParameterWrite.IdOf(w.Instance), Field)));
        }

        /// <summary>
        /// strict:false with flow omitted: the family's own value stays, and the
        /// model carries no design airflow — stated as an assumed default.
        /// </summary>
        public static void ReadAssumedDefault(FidelityLedger ledger, FamilyInstance instance)
        {
            var id = StrictParameterWrite.IdOf(instance);
            var parameter = instance.IsValidObject ? instance.get_Parameter(FlowParameter) : null;
            // The default is null when the parameter is missing or not Double; the message then
            // omits the number.
            double? dflt = parameter != null && parameter.StorageType == StorageType.Double
                ? (double?)UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), UnitTypeId.LitersPerSecond) : null;
            ledger.AssumedDefault(id, Field, dflt, "L/s",
                "flowLps was not given (strict:false): the family type's own flow" +
                (dflt.HasValue ? $" {WriteFidelity.Invariant(dflt.Value)} L/s" : "") +
                " stays on the terminal, so the model carries no design airflow.",
                "flowLps");
        }
    }

    public sealed class StepOutcome
    {
        public int Step { get; set; }
        public string Tool { get; set; }
        public bool Committed { get; set; }
        /// <summary>
        /// The lists here and in StepRecord, and CommittedIds in RunVerdict, start empty rather
        /// than null.
        /// </summary>
        public List<string> ElementIds { get; set; } = new List<string>();

        public bool Ok { get; set; }

        public string Error { get; set; }

        public string FirstFlagCode { get; set; }
    }

    public sealed class StepRecord
    {
        public int Step { get; set; }
        public string Tool { get; set; }
        public Newtonsoft.Json.Linq.JObject Parameters { get; set; }
        public Newtonsoft.Json.Linq.JObject Reply { get; set; }
        public IList<string> IrRefs { get; set; } = new List<string>();
        public IList<System.Collections.Generic.KeyValuePair<string, string>> Items { get; set; } = new List<System.Collections.Generic.KeyValuePair<string, string>>();
    }

    public sealed class RunVerdict
    {
        public bool Commit { get; set; }
        public int FailedStep { get; set; }
        public string FailedTool { get; set; }
        public string FailedCode { get; set; }
        public string FailedError { get; set; }
        public List<string> CommittedIds { get; set; } = new List<string>();
    }
}
