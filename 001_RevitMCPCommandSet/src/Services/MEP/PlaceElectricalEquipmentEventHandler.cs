/*
 * Places electrical equipment family instances from a JSON "equipment" array, each at a given
 * point and level with an optional rotation. All placements happen inside one transaction, which
 * is committed even when some entries fail. Each failing entry adds an error item. The success
 * message counts only entries whose result has no error property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class PlaceElectricalEquipmentEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Place Electrical Equipment";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var equipmentArray = _parameters["equipment"]?.ToObject<JArray>();
            if (equipmentArray == null) { SetError("No equipment specified"); return; }
            using (var trans = new Transaction(doc, "Place Electrical Equipment"))
            {
                trans.Start();
                foreach (var eq in equipmentArray)
                {
                    try
                    {
                        var ftId = eq["familySymbolId"]?.Value<long>() ?? 0;
                        var ft = doc.GetElement(CreateElementId(ftId)) as FamilySymbol;
                        if (ft == null) { results.Add(new { error = "Family symbol not found" }); continue; }
                        // Inactive symbols are activated before placement.
                        if (!ft.IsActive) ft.Activate();
                        var location = eq["location"];
                        // z defaults to 0 when absent. A missing location, x or y throws and
                        // becomes that entry's error.
                        var p = XyzFromMm(location["x"].Value<double>(), location["y"].Value<double>(), location["z"]?.Value<double>() ?? 0);
                        var levelId = eq["levelId"]?.Value<long?>();
                        Level level = null;
                        if (levelId.HasValue) level = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                        // The level falls back first to the active view's associated level, then
                        // to the first level collected.
                        if (level == null) level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        var inst = doc.Create.NewFamilyInstance(p, ft, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        var rotation = eq["rotation"]?.Value<double?>();
                        if (rotation.HasValue && inst != null)
                        {
                            var loc = inst.Location as LocationPoint;
                            // Degrees become radians, so 90 gives π/2 ≈ 1.571. The rotation axis
                            // is vertical and passes through the placement point.
                            if (loc != null) { var angle = rotation.Value * Math.PI / 180.0; loc.Rotate(Line.CreateBound(p, p + XYZ.BasisZ), angle); }
                        }
                        results.Add(new { id = GetElementIdValue(inst), type = ft.FamilyName, name = ft.Name });
                    }
                    catch (Exception ex) { results.Add(new { error = ex.Message }); }
                }
                trans.Commit();
            }
            // Results are counted by reflection. Success items are anonymous objects with no error
            // property, so only error items are left out of the count.
            SetSuccess($"Placed {results.Count(r => r.GetType().GetProperty("error") == null)} electrical equipment", results);
        }
    }
}
