// Stand-in for Revit's API: ForgeTypeId, specs, units and real unit conversions (internal units are feet-based).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public static ForgeTypeId Empty() => new ForgeTypeId("");

        internal string Key => TypeId.Contains('-') ? TypeId.Substring(0, TypeId.IndexOf('-')) : TypeId;

        public bool Equals(ForgeTypeId other) => other is object && (other.TypeId == TypeId || other.Key == Key);
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => Key.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class UnitTypeId
    {
        internal static ForgeTypeId U(string n) => new ForgeTypeId("autodesk.unit.unit:" + n + "-1.0.1");
        public static ForgeTypeId General { get; } = U("general");
        public static ForgeTypeId Feet { get; } = U("feet");
        public static ForgeTypeId Inches { get; } = U("inches");
        public static ForgeTypeId FeetFractionalInches { get; } = U("feetFractionalInches");
        public static ForgeTypeId FractionalInches { get; } = U("fractionalInches");
        public static ForgeTypeId Millimeters { get; } = U("millimeters");
        public static ForgeTypeId Centimeters { get; } = U("centimeters");
        public static ForgeTypeId Decimeters { get; } = U("decimeters");
        public static ForgeTypeId Meters { get; } = U("meters");
        public static ForgeTypeId SquareFeet { get; } = U("squareFeet");
        public static ForgeTypeId SquareMeters { get; } = U("squareMeters");
        public static ForgeTypeId CubicFeet { get; } = U("cubicFeet");
        public static ForgeTypeId CubicMeters { get; } = U("cubicMeters");
        public static ForgeTypeId Degrees { get; } = U("degrees");
        public static ForgeTypeId Radians { get; } = U("radians");
        public static ForgeTypeId CubicFeetPerMinute { get; } = U("cubicFeetPerMinute");
        public static ForgeTypeId CubicFeetPerSecond { get; } = U("cubicFeetPerSecond");
        public static ForgeTypeId LitersPerSecond { get; } = U("litersPerSecond");
        public static ForgeTypeId CubicMetersPerSecond { get; } = U("cubicMetersPerSecond");
        public static ForgeTypeId CubicMetersPerHour { get; } = U("cubicMetersPerHour");
        public static ForgeTypeId MetersPerSecond { get; } = U("metersPerSecond");
        public static ForgeTypeId FeetPerSecond { get; } = U("feetPerSecond");
        public static ForgeTypeId FeetPerMinute { get; } = U("feetPerMinute");
        public static ForgeTypeId Pascals { get; } = U("pascals");
        public static ForgeTypeId PascalsPerMeter { get; } = U("pascalsPerMeter");
        public static ForgeTypeId Amperes { get; } = U("amperes");
        public static ForgeTypeId Volts { get; } = U("volts");
        public static ForgeTypeId VoltAmperes { get; } = U("voltAmperes");
        public static ForgeTypeId Watts { get; } = U("watts");
        public static ForgeTypeId RiseDividedBy1000Millimeters { get; } = U("riseDividedBy1000Millimeters");
        public static ForgeTypeId Percentage { get; } = U("percentage");
        public static ForgeTypeId Fixed { get; } = U("fixed");
        public static ForgeTypeId Kilograms { get; } = U("kilograms");
        public static ForgeTypeId Celsius { get; } = U("celsius");
        public static ForgeTypeId Kelvin { get; } = U("kelvin");
        public static ForgeTypeId Kilonewtons { get; } = U("kilonewtons");
        public static ForgeTypeId KilonewtonMeters { get; } = U("kilonewtonMeters");
        public static ForgeTypeId KilonewtonsPerMeter { get; } = U("kilonewtonsPerMeter");
    }

    public static partial class SpecTypeId
    {
        internal static ForgeTypeId S(string n) => new ForgeTypeId("autodesk.spec.aec:" + n + "-2.0.0");
        internal static ForgeTypeId P(string g, string n) => new ForgeTypeId("autodesk.spec.aec." + g + ":" + n + "-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static ForgeTypeId Length { get; } = S("length");
        public static ForgeTypeId Area { get; } = S("area");
        public static ForgeTypeId Volume { get; } = S("volume");
        public static ForgeTypeId Angle { get; } = S("angle");
        public static ForgeTypeId Slope { get; } = S("slope");
        public static ForgeTypeId Mass { get; } = S("mass");
        public static ForgeTypeId Force { get; } = P("structural", "force");
        public static ForgeTypeId Moment { get; } = P("structural", "moment");
        public static ForgeTypeId LinearForce { get; } = P("structural", "linearForce");
        public static ForgeTypeId DuctSize { get; } = P("hvac", "ductSize");
        public static ForgeTypeId AirFlow { get; } = P("hvac", "airFlow");
        public static ForgeTypeId HvacVelocity { get; } = P("hvac", "velocity");
        public static ForgeTypeId HvacPressure { get; } = P("hvac", "pressure");
        public static ForgeTypeId HvacFriction { get; } = P("hvac", "friction");
        public static ForgeTypeId PipeSize { get; } = P("piping", "pipeSize");
        public static ForgeTypeId Flow { get; } = P("piping", "flow");
        public static ForgeTypeId PipingVelocity { get; } = P("piping", "velocity");
        public static ForgeTypeId PipingPressure { get; } = P("piping", "pressure");
        public static ForgeTypeId ConduitSize { get; } = P("electrical", "conduitSize");
        public static ForgeTypeId CableTraySize { get; } = P("electrical", "cableTraySize");
        public static ForgeTypeId Current { get; } = P("electrical", "current");
        public static ForgeTypeId ElectricalPotential { get; } = P("electrical", "electricalPotential");
        public static ForgeTypeId ApparentPower { get; } = P("electrical", "apparentPower");
        public static ForgeTypeId Wattage { get; } = P("electrical", "wattage");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0");
            public static ForgeTypeId MultilineText { get; } = new ForgeTypeId("autodesk.spec.string:multilineText-2.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-2.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        internal static ForgeTypeId G(string n) => new ForgeTypeId("autodesk.parameter.group:" + n + "-1.0.0");
        public static ForgeTypeId General { get; } = G("general");
        public static ForgeTypeId IdentityData { get; } = G("identityData");
        public static ForgeTypeId Geometry { get; } = G("geometry");
        public static ForgeTypeId Mechanical { get; } = G("mechanical");
        public static ForgeTypeId Plumbing { get; } = G("plumbing");
        public static ForgeTypeId Electrical { get; } = G("electrical");
        public static ForgeTypeId Text { get; } = G("text");
        public static ForgeTypeId Data { get; } = G("data");
        public static ForgeTypeId Materials { get; } = G("materials");
        public static ForgeTypeId Graphics { get; } = G("graphics");
        public static ForgeTypeId Dimensions { get; } = G("dimensions");
    }

    public static partial class UnitUtils
    {
        private sealed class UnitInfo { public ForgeTypeId Spec; public double Factor; public string Symbol; public string Label; }

        // Factor: internal units in one unit (internal: feet, square/cubic feet, radians, seconds, and kg-ft-s-A for electrical).
        private static readonly Dictionary<ForgeTypeId, UnitInfo> Info = new Dictionary<ForgeTypeId, UnitInfo>();
        private static readonly Dictionary<ForgeTypeId, ForgeTypeId[]> SpecUnits = new Dictionary<ForgeTypeId, ForgeTypeId[]>();

        static UnitUtils()
        {
            const double ft = 0.3048, ft2 = ft * ft, ft3 = ft2 * ft;
            void U(ForgeTypeId u, ForgeTypeId s, double f, string sym, string label) => Info[u] = new UnitInfo { Spec = s, Factor = f, Symbol = sym, Label = label };
            U(UnitTypeId.Feet, SpecTypeId.Length, 1, "'", "Feet");
            U(UnitTypeId.FeetFractionalInches, SpecTypeId.Length, 1, "", "Feet and fractional inches");
            U(UnitTypeId.Inches, SpecTypeId.Length, 1.0 / 12, "\"", "Inches");
            U(UnitTypeId.FractionalInches, SpecTypeId.Length, 1.0 / 12, "\"", "Fractional inches");
            U(UnitTypeId.Millimeters, SpecTypeId.Length, 0.001 / ft, "mm", "Millimeters");
            U(UnitTypeId.Centimeters, SpecTypeId.Length, 0.01 / ft, "cm", "Centimeters");
            U(UnitTypeId.Decimeters, SpecTypeId.Length, 0.1 / ft, "dm", "Decimeters");
            U(UnitTypeId.Meters, SpecTypeId.Length, 1 / ft, "m", "Meters");
            U(UnitTypeId.SquareFeet, SpecTypeId.Area, 1, "SF", "Square feet");
            U(UnitTypeId.SquareMeters, SpecTypeId.Area, 1 / ft2, "m²", "Square meters");
            U(UnitTypeId.CubicFeet, SpecTypeId.Volume, 1, "CF", "Cubic feet");
            U(UnitTypeId.CubicMeters, SpecTypeId.Volume, 1 / ft3, "m³", "Cubic meters");
            U(UnitTypeId.Degrees, SpecTypeId.Angle, Math.PI / 180, "°", "Degrees");
            U(UnitTypeId.Radians, SpecTypeId.Angle, 1, "rad", "Radians");
            U(UnitTypeId.CubicFeetPerMinute, SpecTypeId.AirFlow, 1.0 / 60, "CFM", "Cubic feet per minute");
            U(UnitTypeId.CubicFeetPerSecond, SpecTypeId.AirFlow, 1, "CFS", "Cubic feet per second");
            U(UnitTypeId.LitersPerSecond, SpecTypeId.AirFlow, 0.001 / ft3, "L/s", "Liters per second");
            U(UnitTypeId.CubicMetersPerSecond, SpecTypeId.AirFlow, 1 / ft3, "m³/s", "Cubic meters per second");
            U(UnitTypeId.CubicMetersPerHour, SpecTypeId.AirFlow, 1 / ft3 / 3600, "m³/h", "Cubic meters per hour");
            U(UnitTypeId.MetersPerSecond, SpecTypeId.HvacVelocity, 1 / ft, "m/s", "Meters per second");
            U(UnitTypeId.FeetPerSecond, SpecTypeId.HvacVelocity, 1, "FPS", "Feet per second");
            U(UnitTypeId.FeetPerMinute, SpecTypeId.HvacVelocity, 1.0 / 60, "FPM", "Feet per minute");
            U(UnitTypeId.Pascals, SpecTypeId.HvacPressure, ft, "Pa", "Pascals");
            U(UnitTypeId.PascalsPerMeter, SpecTypeId.HvacFriction, ft2, "Pa/m", "Pascals per meter");
            U(UnitTypeId.Amperes, SpecTypeId.Current, 1, "A", "Amperes");
            U(UnitTypeId.Volts, SpecTypeId.ElectricalPotential, 1 / ft2, "V", "Volts");
            U(UnitTypeId.VoltAmperes, SpecTypeId.ApparentPower, 1 / ft2, "VA", "Volt-amperes");
            U(UnitTypeId.Watts, SpecTypeId.Wattage, 1 / ft2, "W", "Watts");
            U(UnitTypeId.RiseDividedBy1000Millimeters, SpecTypeId.Slope, 0.001, "mm/m", "Rise / 1000 millimeters");
            U(UnitTypeId.Percentage, SpecTypeId.Slope, 0.01, "%", "Percentage");
            U(UnitTypeId.Kilograms, SpecTypeId.Mass, 1, "kg", "Kilograms");
            U(UnitTypeId.Kilonewtons, SpecTypeId.Force, 1000 / ft, "kN", "Kilonewtons");
            U(UnitTypeId.KilonewtonMeters, SpecTypeId.Moment, 1000 / ft2, "kN-m", "Kilonewton meters");
            U(UnitTypeId.KilonewtonsPerMeter, SpecTypeId.LinearForce, 1000, "kN/m", "Kilonewtons per meter");
            U(UnitTypeId.Fixed, SpecTypeId.Number, 1, "", "Fixed");
            U(UnitTypeId.General, SpecTypeId.Number, 1, "", "General");

            var lengthUnits = Info.Where(kv => kv.Value.Spec == SpecTypeId.Length).Select(kv => kv.Key).ToArray();
            var airflow = Info.Where(kv => kv.Value.Spec == SpecTypeId.AirFlow).Select(kv => kv.Key).ToArray();
            var velocity = Info.Where(kv => kv.Value.Spec == SpecTypeId.HvacVelocity).Select(kv => kv.Key).ToArray();
            foreach (var kv in Info) { if (!SpecUnits.ContainsKey(kv.Value.Spec)) SpecUnits[kv.Value.Spec] = Info.Where(x => x.Value.Spec == kv.Value.Spec).Select(x => x.Key).ToArray(); }
            foreach (var s in new[] { SpecTypeId.DuctSize, SpecTypeId.PipeSize, SpecTypeId.ConduitSize, SpecTypeId.CableTraySize }) SpecUnits[s] = lengthUnits;
            SpecUnits[SpecTypeId.Flow] = airflow;
            SpecUnits[SpecTypeId.PipingVelocity] = velocity;
            SpecUnits[SpecTypeId.PipingPressure] = new[] { UnitTypeId.Pascals };
            SpecUnits[SpecTypeId.Number] = new[] { UnitTypeId.General, UnitTypeId.Fixed, UnitTypeId.Percentage };
        }

        private static UnitInfo Get(ForgeTypeId unit) =>
            unit != null && Info.TryGetValue(unit, out var i) ? i
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The unit is not a valid unit: " + (unit?.TypeId ?? "null"));

        /// <summary>
        /// Conversion is a single multiplication or division by the table factor, with no offset.
        /// Celsius and Kelvin are defined in UnitTypeId but have no entry here, so converting them
        /// throws. Revit converts them, with its internal temperature unit being Kelvin and Celsius
        /// needing an offset.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Get(unitTypeId).Factor;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Get(unitTypeId).Factor;
        public static double Convert(double value, ForgeTypeId currentUnit, ForgeTypeId desiredUnit) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnit), desiredUnit);

        /// <summary>
        /// Gives false for units that UnitTypeId defines but the table lacks, such as Celsius and
        /// Kelvin, although Revit treats them as units.
        /// </summary>
        public static bool IsUnit(ForgeTypeId typeId) => typeId != null && Info.ContainsKey(typeId);
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => specTypeId != null && SpecUnits.ContainsKey(specTypeId) && specTypeId != SpecTypeId.Number;
        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) =>
            specTypeId != null && unitTypeId != null && SpecUnits.TryGetValue(specTypeId, out var us) && us.Contains(unitTypeId);
        public static IList<ForgeTypeId> GetAllMeasurableSpecs() => SpecUnits.Keys.Where(IsMeasurableSpec).ToList();

        internal static string SymbolOf(ForgeTypeId unit) => unit != null && Info.TryGetValue(unit, out var i) ? i.Symbol : "";
        internal static string LabelOf(ForgeTypeId unit) => unit != null && Info.TryGetValue(unit, out var i) ? i.Label : unit?.TypeId ?? "";
    }

    public static partial class LabelUtils
    {
        /// <summary>
        /// A null or unknown unit gives an empty string or the raw TypeId here, while Revit throws
        /// an ArgumentException for an identifier that is not a unit.
        /// </summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitUtils.LabelOf(unitTypeId);
        public static string GetLabelFor(BuiltInParameter parameter) => ParameterCatalog.Info(parameter).Name ?? ParameterCatalog.NameOf(parameter);
        public static string GetLabelFor(BuiltInCategory category) => Category.NameOf(category);
    }

    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            UnitSystem = unitSystem;
            bool m = unitSystem == UnitSystem.Metric;
            void D(ForgeTypeId spec, ForgeTypeId metric, ForgeTypeId imperial) => _options[spec] = new FormatOptions(m ? metric : imperial);
            D(SpecTypeId.Length, UnitTypeId.Millimeters, UnitTypeId.FeetFractionalInches);
            D(SpecTypeId.Area, UnitTypeId.SquareMeters, UnitTypeId.SquareFeet);
            D(SpecTypeId.Volume, UnitTypeId.CubicMeters, UnitTypeId.CubicFeet);
            D(SpecTypeId.Angle, UnitTypeId.Degrees, UnitTypeId.Degrees);
            D(SpecTypeId.Slope, UnitTypeId.RiseDividedBy1000Millimeters, UnitTypeId.Percentage);
            D(SpecTypeId.DuctSize, UnitTypeId.Millimeters, UnitTypeId.Inches);
            D(SpecTypeId.PipeSize, UnitTypeId.Millimeters, UnitTypeId.Inches);
            D(SpecTypeId.ConduitSize, UnitTypeId.Millimeters, UnitTypeId.Inches);
            D(SpecTypeId.CableTraySize, UnitTypeId.Millimeters, UnitTypeId.Inches);
            D(SpecTypeId.AirFlow, UnitTypeId.LitersPerSecond, UnitTypeId.CubicFeetPerMinute);
            D(SpecTypeId.Flow, UnitTypeId.LitersPerSecond, UnitTypeId.CubicFeetPerMinute);
            D(SpecTypeId.HvacVelocity, UnitTypeId.MetersPerSecond, UnitTypeId.FeetPerMinute);
            D(SpecTypeId.PipingVelocity, UnitTypeId.MetersPerSecond, UnitTypeId.FeetPerSecond);
            D(SpecTypeId.HvacPressure, UnitTypeId.Pascals, UnitTypeId.Pascals);
            D(SpecTypeId.PipingPressure, UnitTypeId.Pascals, UnitTypeId.Pascals);
            D(SpecTypeId.HvacFriction, UnitTypeId.PascalsPerMeter, UnitTypeId.PascalsPerMeter);
            D(SpecTypeId.Current, UnitTypeId.Amperes, UnitTypeId.Amperes);
            D(SpecTypeId.ElectricalPotential, UnitTypeId.Volts, UnitTypeId.Volts);
            D(SpecTypeId.ApparentPower, UnitTypeId.VoltAmperes, UnitTypeId.VoltAmperes);
            D(SpecTypeId.Wattage, UnitTypeId.Watts, UnitTypeId.Watts);
            D(SpecTypeId.Mass, UnitTypeId.Kilograms, UnitTypeId.Kilograms);
        }

        internal static Units MetricDefault() => new Units(UnitSystem.Metric);

        public UnitSystem UnitSystem { get; }

        /// <summary>
        /// A null, non-measurable or unlisted spec gets fresh General format options here. Revit
        /// instead throws an ArgumentException when the spec is not measurable.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            specTypeId != null && _options.TryGetValue(specTypeId, out var f) ? f : new FormatOptions(UnitTypeId.General);

    }



    public partial class FormatOptions
    {
        private ForgeTypeId _unit;

        public FormatOptions() { UseDefault = true; _unit = UnitTypeId.General; }
        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }
        public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { _unit = unitTypeId; SymbolTypeId = symbolTypeId; }

        public bool UseDefault { get; set; }
        /// <summary>
        /// The setter accepts any value without checks, while Revit's Accuracy setter throws when
        /// the accuracy is not valid for the current unit.
        /// </summary>
        public double Accuracy { get; set; } = 1;
        public bool SuppressTrailingZeros { get; set; }
        public bool SuppressLeadingZeros { get; set; }
        public bool SuppressSpaces { get; set; }
        public bool UseDigitGrouping { get; set; }
        public bool UsePlusPrefix { get; set; }
        public ForgeTypeId SymbolTypeId { get; private set; }

        public ForgeTypeId GetUnitTypeId() => _unit;
        public ForgeTypeId GetSymbolTypeId() => SymbolTypeId ?? new ForgeTypeId("");
    }
}
