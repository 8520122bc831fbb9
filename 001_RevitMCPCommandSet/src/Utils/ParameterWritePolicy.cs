/*
 * Turns caller-supplied unit spellings into unit member names and decides whether a numeric write
 * may go ahead. When a number's unit is missing, unknown or wrong for the parameter, it returns a
 * refusal code and message instead of writing the number. Unit lookup uses one alias dictionary,
 * built when the type loads from ShortLabels plus extra spellings. Both the keys and every query
 * pass through Squash, so the two sides are always compared in the same form. The class also holds
 * checks for the CSV import (scope, row count, orphan millimetre columns, unchanged cells) and for
 * the blank-fill sweep (which parameters to skip), plus small numeric parsers. Apart from its
 * read-only tables, it keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Result of DecideUnit. A refusal carries RefusalCode and Message. An acceptance carries
    /// UnitLabel, which is a UnitTypeId member name, a full unit identifier or the caller's trimmed
    /// text.
    /// </summary>
    public sealed class UnitDecision
    {
        public string RefusalCode { get; set; }
        public string Message { get; set; }
        public string UnitLabel { get; set; }
        public bool LengthDefaultedToMm { get; set; }

        /// <summary>
        /// Allowed depends only on RefusalCode, so every refusal must set a non-null code; a
        /// Message on its own does not block a write.
        /// </summary>
        public bool Allowed { get { return RefusalCode == null; } }
    }

    public static class ParameterWritePolicy
    {
        public const string MillimetersMember = "Millimeters";
        public const string MillimetersLabel = "mm";
        /// <summary>
        /// IsUnitTypeId compares against this prefix ignoring case, and a unit that starts with it
        /// is kept verbatim by DecideUnit instead of going through alias lookup.
        /// </summary>
        public const string UnitTypeIdPrefix = "autodesk.unit.unit:";

        // Name prefix of the provenance parameters.
        public const string ProvenancePrefix = "Gardetec_";

        // CSV export header convention: a column for a distance carries its unit
        // in the HEADER, so the number in a cell never has to be reinterpreted.
        public const string MmColumnSuffix = " (mm)";

        // One authoritative map: short label and UnitTypeId member. Matching is
        // done on a squashed form so spelling differences in case, spaces,
        // hyphens and the degree sign do not defeat it: "deg C", "degC" and
        // "DEGREES_CELSIUS" are the same unit.
        public static readonly IReadOnlyList<KeyValuePair<string, string>> ShortLabels
            = new[]
            {
                Pair("mm", "Millimeters"),
                Pair("cm", "Centimeters"),
                Pair("m", "Meters"),
                Pair("in", "Inches"),
                Pair("ft", "Feet"),
                Pair("mm2", "SquareMillimeters"),
                Pair("m2", "SquareMeters"),
                Pair("ft2", "SquareFeet"),
                Pair("m3", "CubicMeters"),
                Pair("ft3", "CubicFeet"),
                Pair("l", "Liters"),
                Pair("l/s", "LitersPerSecond"),
                Pair("m3/s", "CubicMetersPerSecond"),
                Pair("m3/h", "CubicMetersPerHour"),
                Pair("cfm", "CubicFeetPerMinute"),
                Pair("m/s", "MetersPerSecond"),
                Pair("ft/min", "FeetPerMinute"),
                Pair("pa", "Pascals"),
                Pair("kpa", "Kilopascals"),
                Pair("pa/m", "PascalsPerMeter"),
                Pair("w", "Watts"),
                Pair("kw", "Kilowatts"),
                Pair("w/m2", "WattsPerSquareMeter"),
                Pair("v", "Volts"),
                Pair("a", "Amperes"),
                Pair("ka", "Kiloamperes"),
                Pair("va", "VoltAmperes"),
                Pair("kva", "KilovoltAmperes"),
                Pair("celsius", "Celsius"),
                Pair("celsius_interval", "CelsiusInterval"),
                Pair("kelvin", "Kelvin"),
                Pair("kelvin_interval", "KelvinInterval"),
                Pair("fahrenheit", "Fahrenheit"),
                Pair("deg", "Degrees"),
                Pair("rad", "Radians"),
                Pair("lux", "Lux"),
                Pair("kg", "Kilograms"),
                Pair("hz", "Hertz"),
                Pair("percent", "Percentage"),
                Pair("general", "General"),
            };

        private static KeyValuePair<string, string> Pair(string label, string member)
        {
            return new KeyValuePair<string, string>(label, member);
        }

        // Built once. Every short label and every member name maps to its
        // member; the extra spellings below map to the member they name.
        private static Dictionary<string, string> BuildAliases()
        {
            // Ordinal comparison is enough because every key is squashed, and therefore
            // lower-cased, both when it is inserted and when it is looked up.
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each row registers two squashed keys, its label and its member name, so "l/s" and
            // "literspersecond" both map to LitersPerSecond. A later write to the same key
            // overwrites an earlier one.
            foreach (var pair in ShortLabels)
            {
                map[Squash(pair.Key)] = pair.Value;
                map[Squash(pair.Value)] = pair.Value;
            }

            // The extra spellings are added after the table rows, so if one ever squashes to the
            // same key as a table entry, the member given here wins.
            Alias(MillimetersMember, "millimeter", "millimetre", "millimetres");
            Alias("Centimeters", "centimeter", "centimetre", "centimetres");
            Alias("Meters", "meter", "metre", "metres");
            Alias("Inches", "inch");
            Alias("Feet", "foot");
            Alias("SquareMillimeters", "sqmm", "mm^2");
            Alias("SquareMeters", "sqm", "m^2", "squaremetres");
            Alias("CubicMeters", "m^3", "cubicmetres");
            Alias("SquareFeet", "sqft", "ft^2");
            Alias("CubicFeet", "cuft", "ft^3");
            Alias("Liters", "liter", "litre", "litres");
            Alias("LitersPerSecond", "lps", "ls", "litrespersecond");
            Alias("CubicMetersPerSecond", "cms", "m^3/s");
            Alias("CubicMetersPerHour", "cmh", "m3/hr", "m^3/h");
            Alias("CubicFeetPerMinute", "ft3/min");
            Alias("MetersPerSecond", "mps", "metrespersecond");
            Alias("FeetPerMinute", "fpm");
            Alias("Pascals", "pascal");
            Alias("Kilopascals", "kilopascal");
            Alias("Watts", "watt");
            Alias("Kilowatts", "kilowatt");
            Alias("WattsPerSquareMeter", "w/m^2");
            Alias("Volts", "volt");
            Alias("Amperes", "amp", "amps", "ampere");
            Alias("Kiloamperes", "kiloamp", "kiloamps", "kiloampere");
            Alias("VoltAmperes", "voltampere");
            Alias("KilovoltAmperes", "kilovoltampere");
            Alias("Celsius", "degc", "degreec", "degreescelsius");
            Alias("CelsiusInterval", "deltac", "degcinterval", "degcdelta", "deltacelsius");
            // After lower-casing, a bare "K" resolves to Kelvin; it is not read as a kilo prefix.
            Alias("Kelvin", "k");
            Alias("KelvinInterval", "deltak");
            Alias("Fahrenheit", "degf", "degreef", "degreesfahrenheit");
            Alias("Degrees", "degree");
            Alias("Radians", "radian");
            Alias("Lux", "lx");
            Alias("Kilograms", "kilogram");
            Alias("Percentage", "%");

            // Alias is a local function that writes into map through capture, so all the Alias
            // calls above have already filled the map by the time it is returned.
            return map;

            void Alias(string member, params string[] spellings)
            {
                foreach (var spelling in spellings)
                    map[Squash(spelling)] = member;
            }
        }

        /// <summary>
        /// Static initialisers run in textual order. ShortLabels is declared above this field, so
        /// the table is already built when BuildAliases reads it; moving this field above the table
        /// would make BuildAliases iterate a null list.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = BuildAliases();

        /// <summary>
        /// Builds the lookup key. The text is trimmed and lower-cased with invariant rules, and the
        /// degree, delta and superscript signs are spelled out. Then spaces, underscores, hyphens
        /// and dots are removed. For example, " °C " becomes "degc", "DEGREES_CELSIUS" becomes
        /// "degreescelsius" and "m³/h" becomes "m3/h". Slashes, carets and percent signs are kept,
        /// so "L/s" and "Ls" are different keys.
        /// </summary>
        private static string Squash(string raw)
        {
            if (raw == null) return "";
            var text = raw.Trim().ToLowerInvariant()
                .Replace("°", "deg")     // °C -> degc, °F -> degf
                .Replace("∆", "delta")   // ∆C -> deltac
                .Replace("δ", "delta")
                .Replace("²", "2")       // m² -> m2
                .Replace("³", "3");      // m³ -> m3
            return new string(text.Where(ch =>
                ch != ' ' && ch != '_' && ch != '-' && ch != '.').ToArray());
        }

        /// <summary>
        /// Map a caller-supplied unit to its UnitTypeId member name. Accepts a
        /// member name ("LitersPerSecond") or a short label ("L/s") in any
        /// spelling the squashed form tolerates. An uncatalogued bare identifier
        /// is returned as it stands; anything else returns null.
        /// </summary>
        public static string UnitMemberName(string raw)
        {
            // Null, empty or whitespace-only input has no member.
            if (string.IsNullOrWhiteSpace(raw)) return null;

            string member;
            // A squashed hit returns the canonical member name, so "KW", "kilowatt" and
            // "Kilowatts" all return "Kilowatts".
            if (Aliases.TryGetValue(Squash(raw), out member)) return member;

            // Anything left is a bare identifier we have not catalogued. Accept it
            // as a member name only if it is a single identifier with no path or
            // whitespace, so an arbitrary string cannot ride through unvalidated.
            var trimmed = raw.Trim();
            // Only letters, digits and underscores pass. "Btu", which is not in the map, comes
            // back exactly as written, case included, while "ft/s" fails this test and returns
            // null. Nothing here checks that a passing identifier really is a member.
            if (trimmed.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                return trimmed;

            return null;
        }

        public static bool IsUnitTypeId(string raw)
        {
            // Only the prefix is checked; the text after it is not validated here.
            return raw != null && raw.Trim().StartsWith(
                UnitTypeIdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decide what unit-of-measure decision a numeric write requires.
        ///
        /// A measurement is only accepted in a known unit, and the unit must agree
        /// with the parameter. A bare number outside a length parameter, a unit
        /// nobody recognised, or a unit that contradicts the spec all REFUSE
        /// rather than being written at face value, because e.g. an inch written
        /// into a millimetre field is 25x wrong with nothing to flag it afterwards.
        ///
        /// `unitResolved` is whether the caller's unit was recognised at all
        /// (its validity could not be evaluated when it was not, which is why
        /// that is a separate flag). `unitValidForSpec` is only meaningful when
        /// `unitResolved`.
        /// </summary>
        public static UnitDecision DecideUnit(
            WriteSpecClass specClass,
            string declaredUnit,
            bool unitResolved,
            bool unitValidForSpec,
            string specDescription,
            string parameterName,
            string validUnitsHint = null)
        {
            // The checks run in a fixed order and the first one that fails decides. A
            // non-measurable spec is refused even when a unit was given. A missing unit is judged
            // before recognition, and recognition before fit to the spec.
            var what = string.IsNullOrEmpty(specDescription)
                ? "no data type"
                : specDescription;
            // This is the subject phrase used in messages. The invalid-unit message lower-cases
            // its first letter so it reads mid-sentence, for example "parameter 'Width'".
            var name = string.IsNullOrEmpty(parameterName) ? "This parameter" : "Parameter '" + parameterName + "'";

            // A whitespace-only unit counts as not given. On a length parameter it therefore takes
            // the millimetre default instead of being refused as unrecognised.
            var unit = string.IsNullOrWhiteSpace(declaredUnit) ? null : declaredUnit.Trim();

            if (specClass == WriteSpecClass.NotMeasurable)
            {
                return new UnitDecision
                {
                    RefusalCode = "SPEC_NOT_MEASURABLE",
                    Message = name + " holds a number but its data type (" + what +
                              ") is not a measurable quantity, so no unit can be applied to it; " +
                              "refusing to write a raw number into it."
                };
            }

            if (unit == null)
            {
                // A LENGTH parameter defaults to millimetres. Every other
                // measurable quantity has no safe default, so a declared unit
                // stays required there and the refusal names the parameter, its
                // data type and the units that would be valid.
                if (specClass == WriteSpecClass.Length)
                    return new UnitDecision { UnitLabel = MillimetersMember, LengthDefaultedToMm = true };
                // Only measurable non-length specs reach here without a unit. For example, a Power
                // parameter with no unit is refused with UNIT_NOT_DECLARED, and the message
                // includes the valid-units hint when one is supplied.
                return new UnitDecision
                {
                    RefusalCode = "UNIT_NOT_DECLARED",
                    Message = name + " is a measurable quantity (" + what +
                              ") and the request gave no unit; refusing to write a " +
                              "raw number. Declare the unit the value is in." +
                              HintSuffix(validUnitsHint),
                };
            }

            // unitResolved is the caller's verdict and is not recomputed here. An unrecognised
            // unit and a mismatched unit share the code UNIT_INVALID_FOR_SPEC and differ only in
            // their message.
            if (!unitResolved)
            {
                return new UnitDecision
                {
                    RefusalCode = "UNIT_INVALID_FOR_SPEC",
                    Message = "Unit '" + unit + "' is not a Revit unit (a UnitTypeId member such " +
                              "as LitersPerSecond or Kilowatts, a short label such as L/s or kW, or a " +
                              "full identifier beginning 'autodesk.unit.unit:')." + HintSuffix(validUnitsHint)
                };
            }

            if (!unitValidForSpec)
            {
                return new UnitDecision
                {
                    RefusalCode = "UNIT_INVALID_FOR_SPEC",
                    Message = "Unit '" + unit + "' is not valid for " + name.Substring(0, 1).ToLowerInvariant() +
                              name.Substring(1) + " (data type " + what +
                              "); refusing rather than converting with the wrong unit." +
                              HintSuffix(validUnitsHint),
                };
            }

            // The accepted label keeps a full unit identifier verbatim; otherwise it becomes the
            // canonical member name, so "L/s" yields "LitersPerSecond". If no member can be
            // derived, the trimmed text is kept.
            return new UnitDecision { UnitLabel = IsUnitTypeId(unit) ? unit : (UnitMemberName(unit) ?? unit) };
        }

        /// <summary>
        /// With no hint the suffix adds nothing, so the message ends at its own full stop.
        /// </summary>
        private static string HintSuffix(string validUnitsHint)
        {
            return string.IsNullOrEmpty(validUnitsHint)
                ? ""
                : " Valid for this parameter: " + validUnitsHint + ".";
        }

        /// <summary>
        /// Parse an invariant-culture number, refusing anything that is not finite.
        /// </summary>
        public static bool TryParseNumber(string text, out double value)
        {
            // value is zeroed first, so every false return leaves it at 0.
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // NumberStyles.Float covers plain decimals AND exponent notation
            // (1E+09). A non-finite result must not reach the parameter.
            double parsed;
            // With invariant culture the decimal separator is always a dot. Float style does not
            // allow thousands separators, so "1,5" fails outright instead of taking a
            // locale-dependent meaning.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
            // Any NaN or infinite result is refused, so a true return always carries a finite
            // value.
            if (double.IsNaN(parsed) || double.IsInfinity(parsed)) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// True when the value is a whole number that fits in an Int32. An
        /// integer parameter cannot hold 2.5.
        /// </summary>
        public static bool TryWholeNumber(double value, out int whole)
        {
            whole = 0;
            if (double.IsNaN(value) || double.IsInfinity(value)) return false;
            // For example, 3.0 equals its floor and passes, while 2.5 and -2.5 (whose floor is -3)
            // do not.
            var rounded = Math.Floor(value);
            if (value != rounded) return false;
            // Range is checked after wholeness. 3e10 is whole but exceeds int.MaxValue and is
            // refused, so the cast below never overflows.
            if (value < int.MinValue || value > int.MaxValue) return false;
            whole = (int)value;
            return true;
        }

        /// <summary>
        /// A null value is a request to CLEAR a parameter. It is only meaningful
        /// for a string or an element reference; clearing a measurable or a
        /// yes/no is refused, because there is no honest "empty" for it.
        /// </summary>
        public static bool ClearIsMeaningful(bool isDouble, bool isInteger)
        {
            // Only the two storage flags decide. Any caller that passes both as false gets a clear
            // allowed, whatever the parameter's data type.
            return !isDouble && !isInteger;
        }

        // --- catalogue type fallback --------------------------------------
        // A type resolved by name may fall back to another type of the stated
        // family; a caller who asked for a strict match gets no fallback.
        public static bool TypeFallbackProceeds(bool strict)
        {
            // Strict means no fallback, so the result is just the negation of the flag.
            return !strict;
        }

        // --- provenance -----------------------------------------------------
        // A provenance value of PRESERVED, ignoring case and surrounding blanks.
        public static bool IsPreserved(string provenanceValue)
        {
            // Null is not preserved, while " PRESERVED " and "preserved" both are.
            return provenanceValue != null &&
                   string.Equals(provenanceValue.Trim(), "PRESERVED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any non-zero count throws ArgumentException, so an import given an element or parameter
        /// list is refused outright instead of writing every CSV row.
        /// </summary>
        public static void RequireNoImportScope(int elementIdCount, int parameterNameCount)
        {
            if (elementIdCount > 0 || parameterNameCount > 0)
            {
                throw new ArgumentException(
                    "sync_parameters_csv: elementIds and parameterNames apply to " +
                    "op:export only; an import is driven by the CSV's elementId " +
                    "column and header row, so a list here would be ignored and " +
                    "every CSV row written. Remove them from the call, or delete " +
                    "the rows and columns you do not want from the file.");
            }
        }

        /// <summary>
        /// Indexes of the first occurrence of each identity key, in order, so a
        /// repeated report of one element is acted on only once.
        /// </summary>
        public static List<int> DistinctIdentityIndexes(IList<string> identityKeys)
        {
            var acted = new List<int>();
            // A null list yields an empty result instead of throwing.
            if (identityKeys == null) return acted;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Keys are compared ordinally, so "A" and "a" are distinct. For example, the keys
            // ["a","b","a",null,null] give [0,1,3,4]: the second "a" is dropped and every null is
            // kept.
            for (var i = 0; i < identityKeys.Count; i++)
            {
                var key = identityKeys[i];
                if (key == null)
                {
                    // No identity to speak of cannot be repeated, and must not be
                    // merged with another unidentifiable instance.
                    acted.Add(i);
                    continue;
                }
                if (seen.Add(key)) acted.Add(i);
            }
            return acted;
        }

        /// <summary>
        /// Why the blank-fill sweep must not write a parameter.
        /// </summary>
        public enum SweepExclusion { None, Mark, Identity, Provenance, Positional }

        /// <summary>
        /// The tests run in priority order and the first match names the reason: Mark, then IFC
        /// identity, then provenance, then position. A parameter that fits several, such as a
        /// provenance-prefixed name containing "Offset", reports Provenance.
        /// </summary>
        public static SweepExclusion SweepExclusionOf(
            string builtInName, string displayName, Guid? sharedGuid)
        {
            // The built-in name is compared exactly. The display name ignores case but is not
            // trimmed, so " Mark " does not match here, unlike the identity check below, which
            // trims.
            if (builtInName == "ALL_MODEL_MARK" ||
                string.Equals(displayName, "Mark", StringComparison.OrdinalIgnoreCase))
            {
                return SweepExclusion.Mark;
            }

            if ((builtInName != null && IdentityBuiltIns.Contains(builtInName)) ||
                (displayName != null && IdentityNames.Contains(displayName.Trim())))
            {
                return SweepExclusion.Identity;
            }

            // Either signal is enough: a display name that starts with the provenance prefix after
            // leading blanks, or a shared GUID found in the provenance GUID catalogue. The GUID
            // test works whatever the display name is.
            if ((displayName != null &&
                 displayName.TrimStart().StartsWith(ProvenancePrefix,
                     StringComparison.OrdinalIgnoreCase)) ||
                (sharedGuid != null &&
                 GardetecParameterGuids.All.Any(c => c.Guid == sharedGuid.Value)))
            {
                return SweepExclusion.Provenance;
            }

            // Built-in names are checked against the fixed list and also word by word, so
            // "INSTANCE_ELEVATION_PARAM" matches through ELEVATION. Display names are checked by
            // words only.
            if ((builtInName != null &&
                 (PositionalBuiltIns.Contains(builtInName) || HasPositionalWord(builtInName))) ||
                (displayName != null && HasPositionalWord(displayName)))
            {
                return SweepExclusion.Positional;
            }

            return SweepExclusion.None;
        }

        private static readonly HashSet<string> IdentityBuiltIns =
            new HashSet<string>(StringComparer.Ordinal) { "IFC_GUID", "IFC_TYPE_GUID" };

        private static readonly HashSet<string> IdentityNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "IfcGUID" };

        /// <summary>
        /// None of these built-in names contains a positional word, so they would pass the word
        /// test; listing them by name is what excludes them.
        /// </summary>
        private static readonly HashSet<string> PositionalBuiltIns =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "INSTANCE_SILL_HEIGHT_PARAM",
                "INSTANCE_HEAD_HEIGHT_PARAM",
                "WALL_BASE_CONSTRAINT",
                "WALL_HEIGHT_TYPE",
            };

        // Words that mark a parameter as positional, matched as whole words.
        private static readonly string[] PositionalWords = { "ELEVATION", "OFFSET", "LEVEL", "HOST", "HOSTED" };

        /// <summary>
        /// Splits the text at every non-letter and compares each run of letters with the word list,
        /// ignoring case. For example, "Base Offset" yields "Base" and "Offset" and matches.
        /// "BaseOffset" is a single word and does not match. "Offset2" splits at the digit and
        /// matches.
        /// </summary>
        private static bool HasPositionalWord(string text)
        {
            var word = new System.Text.StringBuilder();
            // The loop runs one step past the end, so the last word is also checked when the text
            // ends in a letter.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && char.IsLetter(text[i]))
                {
                    word.Append(text[i]);
                    continue;
                }
                if (word.Length == 0) continue;
                // Any non-letter (underscore, digit, blank) ends a word.
                var w = word.ToString();
                word.Clear();
                if (PositionalWords.Any(p => string.Equals(p, w, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Indexes of the parameters the blank-fill sweep may write: every one
        /// not flagged in <paramref name="holdsPreservedMark"/>.
        /// </summary>
        public static List<int> WritableIndexes(IList<bool> holdsPreservedMark)
        {
            var writable = new List<int>();
            if (holdsPreservedMark == null) return writable;

            // Returned indexes line up with the caller's list: a flagged entry is skipped and
            // every other entry is writable. A null list means nothing is writable.
            for (int i = 0; i < holdsPreservedMark.Count; i++)
            {
                if (holdsPreservedMark[i]) continue;
                writable.Add(i);
            }
            return writable;
        }

        /// <summary>
        /// Base names and indexes of 'X (mm)' columns that have no bare 'X'
        /// column beside them.
        /// </summary>
        public static List<KeyValuePair<string, int>> OrphanMmColumns(IList<string> headers)
        {
            var orphans = new List<KeyValuePair<string, int>>();
            if (headers == null) return orphans;

            for (int i = 0; i < headers.Count; i++)
            {
                var h = headers[i]?.Trim();
                if (string.IsNullOrEmpty(h)) continue;
                // Headers are trimmed before the suffix test, and the suffix needs its leading
                // space, so "Width(mm)" is not a millimetre column.
                if (!h.EndsWith(MmColumnSuffix, StringComparison.OrdinalIgnoreCase)) continue;

                var baseName = h.Substring(0, h.Length - MmColumnSuffix.Length).Trim();
                if (baseName.Length == 0) continue;

                // The base name is matched against every trimmed header ignoring case. For
                // example, ["Width (mm)", "width", "Height (mm)"] gives one orphan, ("Height", 2).
                bool baseExists = headers.Any(x =>
                    string.Equals(x?.Trim(), baseName, StringComparison.OrdinalIgnoreCase));
                if (!baseExists) orphans.Add(new KeyValuePair<string, int>(baseName, i));
            }
            return orphans;
        }

        /// <summary>
        /// A cell equal to the current display value, ignoring case and
        /// surrounding blanks, is a no-change round trip.
        /// </summary>
        public static bool IsUnchangedDisplayCell(string cell, string currentDisplay)
        {
            // A blank cell never counts as unchanged, even against a blank display value, and a
            // null display value never matches.
            if (string.IsNullOrWhiteSpace(cell) || currentDisplay == null) return false;
            return string.Equals(cell.Trim(), currentDisplay.Trim(),
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Refuses an import with more data rows than one call may carry.
        /// </summary>
        public static void RequireImportRowCount(int dataRows, int maxRows)
        {
            // A count equal to maxRows is allowed; only a strictly larger count throws.
            if (dataRows > maxRows)
            {
                throw new ArgumentException(
                    "sync_parameters_csv: " + dataRows + " data rows, more than " + maxRows +
                    " per call; split the file.");
            }
        }
    }
}
