/*
 * Names the built-in Revit parameters that element reads use, as strings rather than enum values,
 * grouped by shape, elevation, flow, identity, domain, placement, electrical and fire protection.
 * All lists each of the 32 constants exactly once, in declaration order; it is an array literal,
 * so a new constant is missing from All until it is added there as well.
 */
using System.Collections.Generic;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The closed RBS_* vocabulary of built-in parameter names MEP fact reads use.
    /// </summary>
    public static class MepFactParams
    {
        // shapes
        public const string Width = "RBS_CURVE_WIDTH_PARAM";
        public const string Height = "RBS_CURVE_HEIGHT_PARAM";
        /// <summary>
        /// The generic curve diameter; pipes and conduits each have a separate diameter parameter
        /// below.
        /// </summary>
        public const string Diameter = "RBS_CURVE_DIAMETER_PARAM";

        // elevation
        public const string StartMiddleElevation = "RBS_START_OFFSET_PARAM";
        /// <summary>
        /// The constant names differ from the strings they hold: the end elevation is
        /// RBS_END_OFFSET_PARAM and the middle one is RBS_OFFSET_PARAM, so match on the string when
        /// comparing with Revit output.
        /// </summary>
        public const string EndMiddleElevation = "RBS_END_OFFSET_PARAM";
        public const string MiddleElevation = "RBS_OFFSET_PARAM";

        // performance
        public const string Flow = "RBS_DUCT_FLOW_PARAM";
        /// <summary>
        /// Unlike PipeVelocity, this string has no _PARAM suffix; each value follows Revit's own
        /// name rather than a pattern, so it must be copied exactly.
        /// </summary>
        public const string Velocity = "RBS_VELOCITY";

        // identity and connectivity
        public const string Mark = "ALL_MODEL_MARK";
        public const string SystemName = "RBS_SYSTEM_NAME_PARAM";
        /// <summary>
        /// The reference level is read from the start-level parameter.
        /// </summary>
        public const string ReferenceLevel = "RBS_START_LEVEL_PARAM";
        public const string SystemClassification = "RBS_SYSTEM_CLASSIFICATION_PARAM";

        // pipe domain
        public const string PipeDiameter = "RBS_PIPE_DIAMETER_PARAM";
        public const string PipeFlow = "RBS_PIPE_FLOW_PARAM";
        public const string PipeVelocity = "RBS_PIPE_VELOCITY_PARAM";
        /// <summary>
        /// Also without the _PARAM suffix, like Velocity.
        /// </summary>
        public const string PipeSlope = "RBS_PIPE_SLOPE";

        // conduit / cable tray
        public const string ConduitDiameter = "RBS_CONDUIT_DIAMETER_PARAM";
        public const string CableTrayWidth = "RBS_CABLETRAY_WIDTH_PARAM";
        public const string CableTrayHeight = "RBS_CABLETRAY_HEIGHT_PARAM";

        // placement
        public const string InstanceElevation = "INSTANCE_ELEVATION_PARAM";
        /// <summary>
        /// Like Mark and LampWattage, the placement names do not start with RBS_, so a prefix test
        /// on RBS_ would miss them.
        /// </summary>
        public const string HostOffset = "INSTANCE_FREE_HOST_OFFSET_PARAM";

        // electrical
        public const string PanelName = "RBS_ELEC_PANEL_NAME";
        public const string PanelMains = "RBS_ELEC_MAINS";
        public const string DistributionSystem = "RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM";
        public const string ElecVoltage = "RBS_ELEC_VOLTAGE";
        public const string ElecApparentLoad = "RBS_ELEC_APPARENT_LOAD";
        public const string ElecPoles = "RBS_ELEC_NUMBER_OF_POLES";
        public const string CircuitWireType = "RBS_ELEC_CIRCUIT_WIRE_TYPE_PARAM";
        public const string LampWattage = "LIGHTING_FIXTURE_WATTAGE";

        // fire protection
        public const string SprinklerKFactor = "RBS_FP_SPRINKLER_K_FACTOR_PARAM";
        public const string SprinklerTemperatureRating = "RBS_FP_SPRINKLER_TEMPERATURE_RATING_PARAM";
        public const string SprinklerResponse = "RBS_FP_SPRINKLER_RESPONSE_PARAM";

        /// <summary>The complete vocabulary, in a stable order.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Width, Height, Diameter,
            StartMiddleElevation, EndMiddleElevation, MiddleElevation,
            Flow, Velocity,
            Mark, SystemName, ReferenceLevel, SystemClassification,
            PipeDiameter, PipeFlow, PipeVelocity, PipeSlope,
            ConduitDiameter, CableTrayWidth, CableTrayHeight,
            InstanceElevation, HostOffset,
            PanelName, PanelMains, DistributionSystem,
            ElecVoltage, ElecApparentLoad, ElecPoles, CircuitWireType,
            LampWattage,
            SprinklerKFactor, SprinklerTemperatureRating, SprinklerResponse,
        };
    }
}
