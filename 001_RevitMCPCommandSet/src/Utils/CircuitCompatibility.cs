/*
 * Checks whether a panel's distribution system can serve electrical loads, from each load's
 * voltage and pole count. Misfit compares one member against one system and either stays silent or
 * returns a reason. MisfitUnderBothReadings applies Misfit to two versions of the same system's
 * ranges and refuses only when both fail. RefusalMessage gathers the reasons of all failing
 * members into one message that starts with the refusal code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The distribution system's facts in volts. <see cref="LineToGroundMinV"/>/<see cref="LineToGroundMaxV"/>
    /// are null when the system defines no line-to-ground range.
    /// </summary>
    public sealed class DistributionFacts
    {
        public string Name { get; set; }
        public int Phases { get; set; }
        public int Wires { get; set; }
        /// <summary>
        /// A bound counts only when both its minimum and its maximum are present; a range with one
        /// side missing is treated as undefined.
        /// </summary>
        public double? LineToGroundMinV { get; set; }
        public double? LineToGroundMaxV { get; set; }
        public double? LineToLineMinV { get; set; }
        public double? LineToLineMaxV { get; set; }
    }

    /// <summary>One member's engineered electrical facts: display label and the two Gardetec values.</summary>
    public sealed class MemberElectricalFacts
    {
        public string ElementId { get; set; }
        public string Label { get; set; }
        /// <summary>Engineered load voltage in volts.</summary>
        public double? VoltageV { get; set; }
        /// <summary>Engineered pole count: 1, 2 or 3.</summary>
        public int? Poles { get; set; }
    }

    /// <summary>
    /// The voltage-and-poles compatibility decision: does a distribution system's voltage
    /// system serve a load of a given pole count at a given voltage. Silent when either
    /// engineered value is absent.
    /// </summary>
    public static class CircuitCompatibilityRules
    {
        /// <summary>The code of the refusal: a closed vocabulary returned verbatim, prefix included.</summary>
        public const string Refusal = "voltage_poles_incompatible";

        /// <summary>
        /// The voltage honoured to within six decimal places of a volt: a round trip through
        /// unit conversion can land a whisker outside a bound that holds the same voltage exactly.
        /// </summary>
        public const double VoltSlack = 1e-06;

        /// <summary>
        /// The verdict on one member held against one distribution system: null when the
        /// system serves it, otherwise the reason. For 2 or 3 poles the line-to-line range
        /// applies; for 1 pole, the line-to-ground range, or the line-to-line range of a
        /// single-phase two-wire system when no line-to-ground range is defined. No range
        /// widening is applied: a range that does not hold the voltage is a misfit.
        /// </summary>
        public static string Misfit(MemberElectricalFacts member, DistributionFacts ds)
        {
            // A null member or system yields no verdict rather than a refusal.
            if (member == null || ds == null)
            {
                return null;
            }
            if (!member.Poles.HasValue || !member.VoltageV.HasValue)
            {
                return null; // fewer than both Gardetec parameters stays silent
            }

            int poles = member.Poles.Value;
            double v = member.VoltageV.Value;
            // Example: 208 V and 2 poles give "208 V, 2 poles"; the voltage is rounded by Volts.
            string load = Volts(v) + " V, " + poles + (poles == 1 ? " pole" : " poles");

            // An out-of-range pole count is refused before the system is looked at at all.
            if (poles < 1 || poles > 3)
            {
                return load + ": a load has 1, 2 or 3 poles";
            }
            if (poles == 3 && ds.Phases == 1)
            {
                return load + ": a 3-pole load needs a three-phase distribution system and '" +
                    ds.Name + "' is single-phase";
            }

            double? min;
            double? max;
            string reading;
            // A single-pole load uses the line-to-ground range when it is fully defined. Otherwise
            // it falls back to the line-to-line range, but only on a single-phase two-wire system.
            // In any other case Misfit gives no verdict rather than refusing.
            if (poles == 1)
            {
                if (ds.LineToGroundMinV.HasValue && ds.LineToGroundMaxV.HasValue)
                {
                    min = ds.LineToGroundMinV;
                    max = ds.LineToGroundMaxV;
                    reading = "line-to-ground";
                }
                else if (ds.Phases == 1 && ds.Wires == 2 &&
                    ds.LineToLineMinV.HasValue && ds.LineToLineMaxV.HasValue)
                {
                    min = ds.LineToLineMinV;
                    max = ds.LineToLineMaxV;
                    reading = "line-to-line (single-phase 2-wire)";
                }
                else
                {
                    // no range holds this system's single-pole voltage
                    return null;
                }
            }
            else
            {
                // A two- or three-pole load with no complete line-to-line range is refused
                // outright.
                if (!ds.LineToLineMinV.HasValue || !ds.LineToLineMaxV.HasValue)
                {
                    return load + ": a " + poles + "-pole load is served by a line-to-line " +
                        "voltage and '" + ds.Name + "' defines none";
                }
                min = ds.LineToLineMinV;
                max = ds.LineToLineMaxV;
                reading = "line-to-line";
            }

            // Both bounds are inclusive and widened by VoltSlack. For example, with a minimum of
            // 120, a load of 119.9999995 V passes and one of 119.99 V fails.
            if (v < min.Value - VoltSlack || v > max.Value + VoltSlack)
            {
                return load + ": outside the " + reading + " voltage range " +
                    Volts(min.Value) + "-" + Volts(max.Value) + " V of '" + ds.Name + "'";
            }
            return null;
        }

        /// <summary>
        /// The misfit of a member held against the system under two readings of its ranges:
        /// the refusal fires only when the misfit holds under both, and the reason given is
        /// the one of the first reading. Null when either reading fits.
        /// </summary>
        public static string MisfitUnderBothReadings(
            MemberElectricalFacts member, DistributionFacts asVolts, DistributionFacts asInternal)
        {
            // The second system is read only when the first one misfits, and the returned reason
            // always comes from the first. For example, a misfit under asVolts and a fit under
            // asInternal returns null.
            string atVolts = Misfit(member, asVolts);
            if (atVolts == null)
            {
                return null;
            }
            string atInternal = Misfit(member, asInternal);
            return atInternal != null ? atVolts : null;
        }

        /// <summary>
        /// The refusal given when a bundle has misfits: the code verbatim, then every member's
        /// element id, label and the reason. Null when there are no misfits.
        /// </summary>
        public static string RefusalMessage(
            string panelLabel, IList<KeyValuePair<MemberElectricalFacts, string>> misfits)
        {
            if (misfits == null || misfits.Count == 0)
            {
                return null;
            }
            List<string> parts = new List<string>();
            foreach (var misfit in misfits)
            {
                // The member label is quoted only when present; the reason follows as Misfit
                // produced it.
                parts.Add("element " + misfit.Key.ElementId +
                    (string.IsNullOrEmpty(misfit.Key.Label) ? "" : " ('" + misfit.Key.Label + "')") +
                    " " + misfit.Value);
            }
            return Refusal + ": " + misfits.Count + " member(s) cannot be served by panel " +
                panelLabel + ": " + string.Join("; ", parts) +
                ". Nothing was opened. Choose a panel whose distribution system serves them, " +
                "or leave these members out.";
        }

        private static string Volts(double v)
        {
            // Rounds to three decimals and drops trailing zeros, using the invariant culture so
            // the decimal point never depends on the machine. For example, 277.12345 gives
            // "277.123" and 120.0 gives "120".
            return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
