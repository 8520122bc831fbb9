/*
 * Places a batch of mechanical equipment instances described by a JSON request. SetParameters
 * stores the request and resets the handler's event. ExecuteCore later reads the stored array and
 * creates every instance inside one transaction. Each entry is resolved to an active family
 * symbol, a point and a level, placed level-based, and optionally rotated. An entry that fails
 * adds an error object to the results and the rest of the batch continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class PlaceMechanicalEquipmentEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Place Mechanical Equipment";

        /// <summary>
        /// Must run before the event fires, because ExecuteCore reads _parameters without checking
        /// it for null.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                // Either key is accepted, and "equipment" wins when both hold arrays; a value that
                // is not an array counts as absent.
                var equipment = _parameters["equipment"] as JArray ?? _parameters["fixtures"] as JArray;
                if (equipment == null) { SetError("No equipment specified. Provide 'equipment' array."); return; }

                using (var trans = new Transaction(doc, "Place Mechanical Equipment"))
                {
                    trans.Start();
                    foreach (var e in equipment)
                    {
                        try
                        {
                            // A missing familySymbolId becomes 0 and is looked up like any other
                            // id; anything that does not resolve to a FamilySymbol is reported as
                            // not found.
                            long typeId = e["familySymbolId"]?.Value<long>() ?? 0;
                            var symType = doc.GetElement(CreateElementId(typeId)) as FamilySymbol;
                            if (symType == null) { results.Add(new { error = "Family symbol not found" }); continue; }
                            // Activation happens inside the open transaction, before
                            // NewFamilyInstance uses the symbol.
                            if (!symType.IsActive) symType.Activate();

                            var loc = e["location"];
                            if (loc == null) { results.Add(new { error = "location (x, y, z) required" }); continue; }
                            // x and y are required: a missing one throws, and the per-entry catch
                            // records the message. z defaults to 0.
                            double x = loc["x"].Value<double>(), y = loc["y"].Value<double>(), z = loc["z"]?.Value<double>() ?? 0;
                            var xyz = XyzFromMm(x, y, z);

                            // Use level-based placement (mechanical equipment is typically floor/vertical)
                            long? levelId = e["levelId"]?.Value<long?>();
                            Level level = null;
                            if (levelId.HasValue) level = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                            // The level is the given levelId if it names a Level, otherwise the
                            // active view's level, otherwise the first Level the collector
                            // returns, which is not sorted by elevation.
                            if (level == null) level = doc.ActiveView?.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                            if (level == null) { results.Add(new { error = "No level found" }); continue; }

                            var inst = doc.Create.NewFamilyInstance(xyz, symType, level, StructuralType.NonStructural);

                            double? rotation = e["rotation"]?.Value<double?>();
                            if (rotation.HasValue && inst != null)
                            {
                                var locCurve = inst.Location as LocationPoint;
                                // Rotation is read in degrees and applied in radians about a
                                // vertical axis through the insertion point, e.g. 90 becomes π/2
                                // (about 1.5708).
                                if (locCurve != null) locCurve.Rotate(Line.CreateBound(xyz, xyz + XYZ.BasisZ), rotation.Value * Math.PI / 180.0);
                            }

                            results.Add(new {
                                elementId = GetElementIdValue(inst),
                                familyName = symType.FamilyName,
                                typeName = symType.Name
                            });
                        }
                        catch (Exception ex) { results.Add(new { error = ex.Message }); }
                    }
                    // The transaction is committed even when some entries failed, so the
                    // successful placements are kept.
                    trans.Commit();
                }
                // Only error objects have an "error" property, so reflection counts the successes:
                // 3 entries with 1 failure report "Placed 2".
                SetSuccess($"Placed {results.Count(r => r.GetType().GetProperty("error") == null)} mechanical equipment", results);
            }
            catch (Exception ex) { SetError(HandlerName + " failed: " + ex.Message); }
        }
    }
}
