/*
 * Carries conversion delegates from Revit's internal units into the units the facts output uses,
 * so code holding an instance can convert without touching Revit types. The three duct conversions
 * are required at construction. The pipe and electrical ones are set later through WithPe, which
 * changes this same instance and returns it for chaining.
 */
using System;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Unit conversions the MEP facts pipeline needs, passed in so the pipeline can emit
    /// mm / L·s⁻¹ / m·s⁻¹ without referencing Revit.DB itself.
    /// </summary>
    public sealed class MepFactsUnits
    {
        public MepFactsUnits(
            Func<double, double> feetToMillimetres,
            Func<double, double> cubicFeetPerSecondToLitresPerSecond,
            Func<double, double> feetPerSecondToMetresPerSecond)
        {
            // Each required conversion is null-checked here, so no instance exists without them;
            // the WithPe properties get no such check and stay null until WithPe runs.
            FeetToMm = feetToMillimetres ?? throw new ArgumentNullException(nameof(feetToMillimetres));
            CfsToLps = cubicFeetPerSecondToLitresPerSecond ?? throw new ArgumentNullException(nameof(cubicFeetPerSecondToLitresPerSecond));
            FpsToMps = feetPerSecondToMetresPerSecond ?? throw new ArgumentNullException(nameof(feetPerSecondToMetresPerSecond));
        }

        public Func<double, double> FeetToMm { get; }
        public Func<double, double> CfsToLps { get; }
        public Func<double, double> FpsToMps { get; }

        // Conversions only the pipe / electrical domains need, set through WithPe.
        public Func<double, double> SlopeToMmPerM { get; private set; }
        public Func<double, double> RadiansToDegrees { get; private set; }
        public Func<double, double> ToVolts { get; private set; }
        public Func<double, double> ToVoltAmperes { get; private set; }
        public Func<double, double> ToAmperes { get; private set; }

        public MepFactsUnits WithPe(
            Func<double, double> slopeToMmPerM,
            Func<double, double> radiansToDegrees,
            Func<double, double> toVolts,
            Func<double, double> toVoltAmperes,
            Func<double, double> toAmperes)
        {
            // Nulls are stored as given, and a second WithPe call overwrites all five conversions
            // at once.
            SlopeToMmPerM = slopeToMmPerM;
            RadiansToDegrees = radiansToDegrees;
            ToVolts = toVolts;
            ToVoltAmperes = toVoltAmperes;
            ToAmperes = toAmperes;
            return this;
        }
    }
}
