/*
 * Maps value-type names to fixed strings naming the parameters where each label fact lives; some
 * strings join two names with '|' or '+', and two carry a "computed:" prefix. ByValueType, with
 * ordinal and therefore case-sensitive keys, is the one lookup table and is built from these
 * constants, so each of the seventeen strings is defined once and appears exactly once as a value.
 * The class only stores these strings and does not parse them.
 */
using System.Collections.Generic;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Parameter homes for label facts, and their lookup by value type.
    /// </summary>
    public static class PeFactHomes
    {
        /// <summary>
        /// Gardetec_SizeLabel is the '|' alternative shared by PipeSize, ConduitSize and
        /// CableTraySize.
        /// </summary>
        public const string PipeSize = "RBS_PIPE_DIAMETER_PARAM|Gardetec_SizeLabel";
        /// <summary>
        /// These two carry the "computed:" prefix and, unlike the size and grade homes, have no '|'
        /// alternative.
        /// </summary>
        public const string PipeFlow = "computed:RBS_PIPE_FLOW_PARAM";
        public const string PipeVelocity = "computed:RBS_PIPE_VELOCITY_PARAM";
        public const string Grade = "RBS_PIPE_SLOPE|Gardetec_GradeLabel";

        // Electrical labels:
        public const string PanelName = "RBS_ELEC_PANEL_NAME";
        /// <summary>
        /// The electrical homes are single parameter names with no '|' alternative.
        /// </summary>
        public const string CircuitNumber = "RBS_ELEC_CIRCUIT_NUMBER";
        public const string CircuitRating = "RBS_ELEC_CIRCUIT_RATING_PARAM";
        public const string Voltage = "RBS_ELEC_VOLTAGE";
        public const string ApparentLoad = "RBS_ELEC_APPARENT_LOAD";
        public const string LoadName = "RBS_ELEC_CIRCUIT_NAME";
        public const string Poles = "RBS_ELEC_NUMBER_OF_POLES";

        // Device/fire-protection labels:
        public const string LampWattage = "LIGHTING_FIXTURE_WATTAGE";
        /// <summary>
        /// K factor and temperature rating carry a '|' alternative; SprinklerResponse below does
        /// not.
        /// </summary>
        public const string KFactor = "RBS_FP_SPRINKLER_K_FACTOR_PARAM|Gardetec_KLabel";
        public const string TemperatureRating = "RBS_FP_SPRINKLER_TEMPERATURE_RATING_PARAM|Gardetec_TempLabel";
        public const string SprinklerResponse = "RBS_FP_SPRINKLER_RESPONSE_PARAM";

        // Conduit and cable tray sizes:
        public const string ConduitSize = "RBS_CONDUIT_DIAMETER_PARAM|Gardetec_SizeLabel";
        /// <summary>
        /// Joins the width and height parameter names with '+' before the '|' alternative, unlike
        /// the single-parameter homes above.
        /// </summary>
        public const string CableTraySize = "RBS_CABLETRAY_WIDTH_PARAM+RBS_CABLETRAY_HEIGHT_PARAM|Gardetec_SizeLabel";

        // Homes keyed by value type name:
        public static readonly IReadOnlyDictionary<string, string> ByValueType =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["pipe_size"] = PipeSize, ["pipe_flow"] = PipeFlow,
                ["pipe_velocity"] = PipeVelocity, ["grade"] = Grade,
                ["panel_name"] = PanelName, ["circuit_number"] = CircuitNumber,
                ["circuit_rating"] = CircuitRating, ["voltage"] = Voltage,
                ["apparent_load"] = ApparentLoad, ["load_name"] = LoadName,
                ["poles"] = Poles, ["lamp_wattage_label"] = LampWattage,
                ["k_factor"] = KFactor, ["temperature_rating"] = TemperatureRating,
                ["sprinkler_response"] = SprinklerResponse,
                ["conduit_size"] = ConduitSize, ["cable_tray_size"] = CableTraySize,
            };

        /// <summary>
        /// Both entries are also keys in ByValueType; this list holds the value-type names only,
        /// not their parameter strings.
        /// </summary>
        public static readonly IReadOnlyList<string> PendingRows =
            new[] { "conduit_size", "cable_tray_size" };
    }
}
