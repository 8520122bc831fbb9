/*
 * Runs as a Revit external event that reads the project's electrical settings and leaves a
 * JSON-ready result for a caller waiting on another thread. SetParameters and ResetCompletion
 * clear the wait handle. Execute fills Result and always sets the handle in finally, and
 * WaitForCompletion blocks until then or until its timeout. Each voltage type and distribution
 * system becomes a dictionary whose fields are read through guards, so a failing getter nulls one
 * field and adds a warning. Any failure outside those guards replaces the whole result with
 * ok=false and the warnings gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class GetElectricalSettingsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication _uiApp;
        /// <summary>
        /// _uiApp is assigned only at the start of Execute, so these properties give a document
        /// only from inside Execute.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        /// <summary>
        /// Created unsignaled, so a wait started before the first Execute blocks until that Execute
        /// finishes.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        public void ResetCompletion() { _resetEvent.Reset(); }
        public ElectricalSettingsRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }
        /// <summary>
        /// Resetting here makes the next wait block for this request instead of returning on the
        /// previous signal.
        /// </summary>
        public void SetParameters(ElectricalSettingsRequestInfo data) { RequestData = data; _resetEvent.Reset(); }

        // Voltage values are returned both as the API gave them (*Raw) and converted from internal
        // units with UnitTypeId.Volts (*V); which of the two is right is not confirmed, so the
        // result always carries an unconditional warning saying so.
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            Stopwatch sw = Stopwatch.StartNew();
            List<string> warnings = new List<string>();
            try
            {
                ElectricalSetting settings = ElectricalSetting.GetElectricalSettings(_doc);

                List<object> voltageTypes = new List<object>();
                foreach (VoltageType v in settings.VoltageTypes)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["id"] = Field(warnings, "voltageType.id", () => (object)v.Id.GetValue());
                    item["name"] = Field(warnings, "voltageType.name", () => (object)v.Name);
                    // Each voltage field produces two keys, name + "Raw" and name + "V", e.g.
                    // actualValueRaw and actualValueV.
                    AddVoltage(item, warnings, "actualValue", () => v.ActualValue);
                    AddVoltage(item, warnings, "minValue", () => v.MinValue);
                    AddVoltage(item, warnings, "maxValue", () => v.MaxValue);
                    voltageTypes.Add(item);
                }

                List<object> distributionSystems = new List<object>();
                foreach (DistributionSysType ds in settings.DistributionSysTypes)
                {
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item["id"] = Field(warnings, "distributionSystem.id", () => (object)ds.Id.GetValue());
                    item["name"] = Field(warnings, "distributionSystem.name", () => (object)ds.Name);
                    // Enum values are reported by their ToString names.
                    item["phase"] = Field(warnings, "distributionSystem.phase", () => (object)ds.ElectricalPhase.ToString());
                    item["configuration"] = Field(warnings, "distributionSystem.configuration", () => (object)ds.ElectricalPhaseConfiguration.ToString());
                    item["numWires"] = Field(warnings, "distributionSystem.numWires", () => (object)ds.NumWires);
                    // VoltageRef returns null for an unset voltage; if any read inside it throws,
                    // the whole reference becomes null through Field, with one warning.
                    item["voltageLineToLine"] = Field(warnings, "distributionSystem.voltageLineToLine", () => VoltageRef(ds.VoltageLineToLine));
                    item["voltageLineToGround"] = Field(warnings, "distributionSystem.voltageLineToGround", () => VoltageRef(ds.VoltageLineToGround));
                    distributionSystems.Add(item);
                }

                // Added on every successful run, after both loops, so it is always the last
                // warning.
                warnings.Add("UNVERIFIED UNIT: RevitAPI.xml says voltage values are in volts, but that is not confirmed on a live model. *Raw is what the API returned; *V is that value converted from Revit internal units with UnitTypeId.Volts. Compare against Project > MEP Settings > Electrical Settings: whichever of the two matches the dialog is the right one. Do not size anything from either until Ring 2 has settled it.");

                sw.Stop();
                // The elapsed time covers reading the settings and both loops.
                Result = new Dictionary<string, object>
                {
                    { "ok", true },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "voltageUnit", "unverified" },
                    { "voltageTypes", voltageTypes },
                    { "distributionSystems", distributionSystems },
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // On failure the result is an anonymous object; its warnings list holds whatever
                // was recorded before the exception.
                Result = new { ok = false, message = ex.Message, ms = sw.ElapsedMilliseconds, warnings };
            }
            finally
            {
                // Being in finally, this releases a waiting caller on success and failure alike;
                // without it WaitForCompletion would run to its timeout.
                _resetEvent.Set();
            }
        }

        private static object VoltageRef(VoltageType v)
        {
            if (v == null) return null;
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["id"] = (object)v.Id.GetValue();
            r["name"] = (object)v.Name;
            double raw = v.ActualValue;
            r["actualValueRaw"] = (object)raw;        // API double - as returned
            r["actualValueV"] = (object)UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Volts);   // converted to Volts (UNVERIFIED)
            return r;
        }

        private static void AddVoltage(Dictionary<string, object> item, List<string> warnings, string name, Func<double> read)
        {
            double raw;
            try { raw = read(); }
            catch (Exception ex) { warnings.Add("voltageType." + name + ": null - " + ex.GetType().Name + ": " + ex.Message); item[name + "Raw"] = null; item[name + "V"] = null; return; }
            item[name + "Raw"] = (object)raw;         // API double - as returned
            item[name + "V"] = (object)UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.Volts);   // converted to Volts (UNVERIFIED)
        }

        private static object Field(List<string> warnings, string name, Func<object> read)
        {
            try { return read(); }
            catch (Exception ex) { warnings.Add(name + ": null - " + ex.GetType().Name + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns false if the timeout passes first, by default after 10000 ms; Result may then
        /// still hold an earlier run's value or null.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) { return _resetEvent.WaitOne(timeoutMilliseconds); }
        public string GetName() { return "Get Electrical Settings"; }
    }
}
