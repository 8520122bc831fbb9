/*
 * Validates one provenance declaration and turns it into the parameter values to stamp, without
 * touching any Revit type. Plan checks the kind and every given field, raising each problem on the
 * ledger. If it raised anything, it returns an empty list, so a faulty declaration writes nothing
 * rather than part of itself. Otherwise it returns the Provenance value followed by each optional
 * field that was given. MissingBindings then names the planned parameters the project does not
 * bind, so the writer can refuse the whole plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One provenance parameter to stamp: its GardetecParameterGuids binding and the value.
    /// </summary>
    public sealed class ProvenanceValue
    {
        public ProvenanceValue(GardetecParameter parameter, string value)
        {
            Parameter = parameter;
            Value = value;
        }

        public GardetecParameter Parameter { get; }
        public string Value { get; }
    }

    /// <summary>
    /// The three kinds of declared value.
    /// </summary>
    public static class ProvenanceKinds
    {
        public const string Preserved = "PRESERVED";
        public const string Derived = "DERIVED";
        public const string Assumed = "ASSUMED";

        /// <summary>
        /// Plan checks a kind against this list with exact, case-sensitive equality, so "preserved"
        /// in lower case is rejected.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Preserved, Derived, Assumed };
    }

    /// <summary>
    /// Which provenance parameters a declaration writes, and what is wrong with it.
    /// No Revit type is used here.
    /// </summary>
    public static class ProvenanceRules
    {
        /// <summary>
        /// The values a declared value writes. Empty when none is written: declare
        /// nothing rather than guess.
        /// </summary>
        public static IReadOnlyList<ProvenanceValue> Plan(
            FidelityLedger ledger,
            RevitMCPCommandSet.Models.Common.ProvenanceInfo info,
            string reference)
        {
            // A null ledger is a caller error. A null info only means nothing was declared, and
            // yields an empty plan with no flag.
            if (ledger == null) throw new ArgumentNullException(nameof(ledger));

            var values = new List<ProvenanceValue>();
            if (info == null) return values;

            // This snapshot of the flag count is what the final gate compares against, so only the
            // flags raised by this call decide whether anything is written.
            int before = ledger.Flags.Count;
            string kind = info.Provenance;

            // A missing or unknown kind stops here, before any field is checked, so it produces
            // exactly one flag.
            if (string.IsNullOrEmpty(kind) || !ProvenanceKinds.All.Contains(kind))
            {
                ledger.Raise("PROVENANCE_INVALID",
                    "provenance must be exactly PRESERVED, DERIVED or ASSUMED"
                    + " (got " + (kind == null ? "nothing" : "'" + kind + "'")
                    + "); nothing was written for this element.", reference: reference,
                    field: "Gardetec_Provenance", value: kind);
                return values;
            }

            // A field that is given but blank is an error.
            BlankIsInvalid(ledger, reference, "sourceRef", "Gardetec_SourceRef",
                info.SourceRef);
            // A blank ruleId on a DERIVED value is reported below as a missing rule.
            if (kind != ProvenanceKinds.Derived)
                BlankIsInvalid(ledger, reference, "ruleId", "Gardetec_RuleId",
                    info.RuleId);
            BlankIsInvalid(ledger, reference, "declarationId", "Gardetec_DeclarationId",
                info.DeclarationId);
            BlankIsInvalid(ledger, reference, "baselineRef", "Gardetec_BaselineRef",
                info.BaselineRef);
            BlankIsInvalid(ledger, reference, "assumptionReason", "Gardetec_AssumptionReason",
                info.AssumptionReason);

            bool sourceRefGiven = !string.IsNullOrWhiteSpace(info.SourceRef);
            bool ruleIdGiven = !string.IsNullOrWhiteSpace(info.RuleId);

            bool reasonGiven = !string.IsNullOrWhiteSpace(info.AssumptionReason);

            // This fires only when sourceRef is absent. A blank sourceRef was already flagged by
            // BlankIsInvalid, and the extra null test keeps the same field from being flagged
            // twice.
            if (kind == ProvenanceKinds.Preserved && !sourceRefGiven && info.SourceRef == null)
                ledger.Raise("PROVENANCE_INVALID",
                    "PRESERVED requires sourceRef (the JSON of where the value was read): "
                    + "a PRESERVED value with no source is a deviation (CONTRACT C3).", reference: reference,
                    field: "Gardetec_SourceRef");

            // There is no null test here: BlankIsInvalid skipped ruleId for DERIVED, so this one
            // flag covers both an absent and a blank rule.
            if (kind == ProvenanceKinds.Derived && !ruleIdGiven)
                ledger.Raise("DERIVED_WITHOUT_RULE",
                    "DERIVED requires ruleId: a derived value must name the rule that produced it "
                    + "(CONTRACT section 2).", reference: reference,
                    field: "Gardetec_RuleId");

            // A drafting decision without its reason is an error.
            if (kind == ProvenanceKinds.Assumed && !reasonGiven && info.AssumptionReason == null)
                ledger.Raise("PROVENANCE_INVALID",
                    "ASSUMED requires assumptionReason: a drafting decision is recorded with its reason "
                    + "(CONTRACT section 2).", reference: reference,
                    field: "Gardetec_AssumptionReason");

            // A reason on an element that cannot hold one is an error, not a quiet drop.
            if (kind != ProvenanceKinds.Assumed && info.AssumptionReason != null)
                ledger.Raise("PROVENANCE_INVALID",
                    "assumptionReason applies to " + ProvenanceKinds.Assumed + " only; it would be "
                    + "dropped on a " + kind + " element.", reference: reference,
                    field: "Gardetec_AssumptionReason");

            // Any flag raised since the snapshot empties the plan. A declaration with several
            // faults reports all of them but writes nothing.
            if (ledger.Flags.Count != before) return values;

            // Provenance always comes first. The optional fields follow in a fixed order, each
            // added only when it was given, and by this point any given field is known to hold
            // text.
            var planned = new List<ProvenanceValue>
            {
                new ProvenanceValue(GardetecParameterGuids.Provenance, kind),
            };
            if (info.SourceRef != null)
                planned.Add(new ProvenanceValue(GardetecParameterGuids.SourceRef, info.SourceRef));
            if (info.RuleId != null)
                planned.Add(new ProvenanceValue(GardetecParameterGuids.RuleId, info.RuleId));
            if (info.DeclarationId != null)
                planned.Add(new ProvenanceValue(GardetecParameterGuids.DeclarationId, info.DeclarationId));
            if (info.BaselineRef != null)
                planned.Add(new ProvenanceValue(GardetecParameterGuids.BaselineRef, info.BaselineRef));
            // The reason is added only for ASSUMED, where the checks above guarantee it is present
            // and not blank. A reason given on any other kind would already have emptied the plan.
            if (kind == ProvenanceKinds.Assumed)
                planned.Add(new ProvenanceValue(GardetecParameterGuids.AssumptionReason, info.AssumptionReason));
            return planned;
        }

        /// <summary>
        /// The values in a plan that the project does not bind, named once, in plan
        /// order. <paramref name="boundByName"/> maps a parameter name to whether the
        /// project binds it.
        /// </summary>
        public static string[] MissingBindings(
            IReadOnlyList<ProvenanceValue> values,
            IReadOnlyDictionary<string, bool> boundByName)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            // Duplicate names collapse to one. A name that is absent from the map, a name mapped
            // to false, and every name when the map is null all count as unbound. Example: a plan
            // of Provenance and SourceRef, checked against a map that binds only Provenance,
            // returns just the SourceRef name.
            return values
                .Select(v => v.Parameter.Name)
                .Distinct()
                .Where(name => !(boundByName != null
                    && boundByName.TryGetValue(name, out bool bound) && bound))
                .ToArray();
        }

        private static void BlankIsInvalid(FidelityLedger ledger, string reference,
            string input, string field, string value)
        {
            // Null means the field was omitted, which is allowed; only a value that is present but
            // whitespace-only is flagged.
            if (value != null && string.IsNullOrWhiteSpace(value))
                ledger.Raise("PROVENANCE_INVALID",
                    input + " was given but is blank; omit it, or give text. Nothing is written for this element.",
                    reference: reference, field: field);
        }
    }
}
