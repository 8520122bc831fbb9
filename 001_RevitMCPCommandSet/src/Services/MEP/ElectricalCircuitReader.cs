/*
 * Reads one ElectricalSystem into a string-keyed dictionary whose keys are always all present.
 * Each value is read through its own guard, so a failing property nulls only that key and appends
 * "name: null - ExceptionType: message" to the caller's list. Electrical quantities are converted
 * from Revit internal units to volts, volt-amperes, amperes and millimetres. Ids are boxed as long
 * and the pole count as int, and ElecFactsReader's type patterns rely on those boxed types.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    // Builds the payload for one electrical circuit. Each property is read on its own; a value
    // that cannot be read is null and the reason is added to the warnings list.
    public static class ElectricalCircuitReader
    {
        public static Dictionary<string, object> Read(ElectricalSystem es, List<string> warnings)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();

            d["id"]         = Field(warnings, "id",         () => (object)es.Id.GetValue());
            d["name"]       = Field(warnings, "name",       () => (object)es.Name);
            d["systemType"] = Field(warnings, "systemType", () => (object)es.SystemType.ToString());

            d["panelName"] = Field(warnings, "panelName", () => (object)es.PanelName);
            d["panelId"]   = Field(warnings, "panelId", () =>
            {
                Element panel = ((MEPSystem)es).BaseEquipment;                        // the MEPSystem member
                // A circuit with no base equipment gives a null panelId without a warning, since
                // nothing threw.
                return panel != null ? (object)panel.Id.GetValue() : null;
            });

            d["circuitNumber"] = Field(warnings, "circuitNumber", () => (object)es.CircuitNumber);

            d["voltageV"]          = Field(warnings, "voltageV",          () => (object)UnitUtils.ConvertFromInternalUnits(es.Voltage,         UnitTypeId.Volts));
            d["poles"]             = Field(warnings, "poles",             () => (object)es.PolesNumber);
            d["apparentLoadVA"]    = Field(warnings, "apparentLoadVA",    () => (object)UnitUtils.ConvertFromInternalUnits(es.ApparentLoad,    UnitTypeId.VoltAmperes));
            d["apparentCurrentA"]  = Field(warnings, "apparentCurrentA",  () => (object)UnitUtils.ConvertFromInternalUnits(es.ApparentCurrent, UnitTypeId.Amperes));
            d["ratingA"]           = Field(warnings, "ratingA", () =>
            {
                return (object)UnitUtils.ConvertFromInternalUnits(
                    es.Rating,
                    UnitTypeId.Amperes);
            });

            // Length goes from internal feet to millimetres, e.g. 10 ft becomes 3048 mm.
            d["lengthMm"]          = Field(warnings, "lengthMm",          () => (object)UnitUtils.ConvertFromInternalUnits(es.Length,          UnitTypeId.Millimeters));
            d["voltageDropV"]      = Field(warnings, "voltageDropV",      () => (object)UnitUtils.ConvertFromInternalUnits(es.VoltageDrop,     UnitTypeId.Volts));

            d["wireSize"] = Field(warnings, "wireSize", () => (object)es.WireSizeString);

            // The count comes from the same Elements set that ElecFactsReader walks for member
            // ids.
            d["elementCount"] = Field(warnings, "elementCount", () => (object)((MEPSystem)es).Elements.Size);

            // Assigned explicitly, never left to the initializer: these values are not available
            // before Revit 2026, and the warning says so without an exception being involved.
            d["cableType"] = null;
            d["cableSize"] = null;
            // This warning is added on every call, whatever the circuit.
            warnings.Add("cableType/cableSize: not available before Revit 2026.");

            return d;
        }

        private static object Field(List<string> warnings, string name, Func<object> read)
        {
            // Catches every exception type, not only Revit ones, so nothing thrown by a getter
            // escapes Read.
            try { return read(); }
            catch (Exception ex) { warnings.Add(name + ": null - " + ex.GetType().Name + ": " + ex.Message); return null; }
        }
    }
}
