/*
 * Builds the dictionary row that parameter-reading tools return. Every row has the fixed name,
 * value, storageType and isReadOnly entries. It also holds exactly one of two things: a rounded
 * converted quantity under the key that Key gives, or the unconverted raw value. Build calls both
 * Key and Round, so key naming and rounding stay in one place.
 */
using System;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// One parameter's return row, shared by every tool that returns
    /// parameters.
    ///
    /// The row holds the RAW Revit number under "raw" and NOTHING SI-shaped -
    /// UNLESS the caller names a quantity and supplies a finite converted
    /// value, in which case that value is written under the quantity's key.
    ///
    /// <para>
    /// Keys are SINGULAR ("value_mm"), one per quantity, in the write-side
    /// "_mm" convention - so a quantity is only ever written one way.
    /// </para>
    /// </summary>
    public static class ParameterRows
    {
        /// <summary>Which physical quantity a caller asked to be converted as.</summary>
        public enum Si { None, Length, Area, Volume, Flow, Velocity }

        /// <summary>
        /// The ONE key for a quantity, singular and exactly like the
        /// established write-side "_mm" convention. Null for Si.None.
        /// </summary>
        public static string Key(Si si)
        {
            // Each quantity maps to one fixed key. Si.None, or any unlisted value, falls through
            // to null, which makes Build write raw.
            switch (si)
            {
                case Si.Length:   return "value_mm";
                case Si.Area:     return "value_m2";
                case Si.Volume:   return "value_m3";
                case Si.Flow:     return "value_L_s";
                case Si.Velocity: return "value_m_s";
                default:          return null;
            }
        }

        /// <summary>
        /// Rounded per quantity - length to 1 dp, area and volume to 4, the
        /// rest to 2 - so IEEE noise (102.96000000000001 m2) never reaches the
        /// caller.
        /// </summary>
        public static double Round(Si si, double value)
            => si == Si.Length ? Math.Round(value, 1)
             : si == Si.Area || si == Si.Volume ? Math.Round(value, 4)
             : Math.Round(value, 2);

        /// <summary>
        /// Example: Si.Length with siValue 1234.5678 gives value_mm = 1234.6 and no raw entry.
        /// Si.None, a null siValue, NaN or infinity give raw instead.
        /// </summary>
        public static Dictionary<string, object> Build(
            string name, string value, string storageType, bool isReadOnly,
            object raw, Si si, double? siValue)
        {
            var row = new Dictionary<string, object>
            {
                ["name"]        = name,
                ["value"]       = value,
                ["storageType"] = storageType,
                ["isReadOnly"]  = isReadOnly,
            };

            string key = Key(si);
            // Round uses Math.Round's default midpoint rule, which rounds to even.
            if (key != null && siValue.HasValue && !double.IsNaN(siValue.Value) && !double.IsInfinity(siValue.Value))
                row[key] = Round(si, siValue.Value);
            else
                // No quantity key without a finite converted value; the raw
                // number is returned instead.
                row["raw"] = raw;

            return row;
        }
    }
}
