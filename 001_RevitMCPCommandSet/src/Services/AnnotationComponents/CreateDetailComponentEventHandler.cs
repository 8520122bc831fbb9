/*
 * Places a view-specific family instance in a view from JSON parameters. SetParameters stores the
 * request and calls ResetEvent. ExecuteCore then resolves the view, picks a family type by name,
 * and inserts, rotates and flips the instance in one transaction. SetParameters must run before
 * ExecuteCore, which otherwise reports an error. Every outcome is reported through SetError or
 * SetSuccess rather than a thrown exception.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateDetailComponentEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Detail Component";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }
            // A missing viewId becomes 0, which selects the active view below. A given id that is
            // not a View leaves view null, and the call ends with an error.
            var viewIdVal = (long?)_parameters["viewId"] ?? 0;
            var familyName = (string)_parameters["familyName"];
            var typeName = (string)_parameters["typeName"];
            if (string.IsNullOrEmpty(familyName)) { SetError("familyName is required"); return; }
            var locToken = _parameters["location"];
            if (locToken == null) { SetError("location {x, y, z} is required"); return; }
            double xMm = (double?)locToken["x"] ?? 0, yMm = (double?)locToken["y"] ?? 0, zMm = (double?)locToken["z"] ?? 0;
            var loc = XyzFromMm(xMm, yMm, zMm);
            double? rotationDeg = (double?)_parameters["rotation"];
            View view = viewIdVal > 0 ? doc.GetElement(CreateElementId(viewIdVal)) as View : doc.ActiveView;
            if (view == null) { SetError("No view found"); return; }
            FamilySymbol symbol = null;
            // Family names match case-insensitively, either exactly or as a substring, and exact
            // matches sort first because true orders above false. With familyName "Break", a
            // family "Break" comes before "Break Line". The query is lazy and reruns for each
            // FirstOrDefault.
            var matching = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(fs => fs.Family.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase) || fs.Family.Name.Contains(familyName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(fs => fs.Family.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(typeName))
                symbol = matching.FirstOrDefault(fs => fs.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            // A typeName that matches nothing falls back to the first matching type instead of
            // failing.
            if (symbol == null) symbol = matching.FirstOrDefault();
            if (symbol == null) { SetError($"Family '{familyName}' not found"); return; }
            using (var t = new Transaction(doc, "Create Detail Component"))
            {
                t.Start();
                try
                {
                    // An inactive type must be activated before an instance can be created from
                    // it.
                    if (!symbol.IsActive) symbol.Activate();
                    var inst = doc.Create.NewFamilyInstance(loc, symbol, view);
                    if (inst != null)
                    {
                        if (rotationDeg.HasValue && rotationDeg.Value != 0)
                        {
                            // Converts degrees to radians, so 90 gives π/2 ≈ 1.5708. The rotation
                            // is about a vertical axis through the insertion point.
                            double rad = rotationDeg.Value * Math.PI / 180.0;
                            var axis = XYZ.BasisZ;
                            var axisLine = Line.CreateBound(loc, loc + axis);
                            // A failed rotation or flip is ignored, so the instance is still
                            // committed, just unrotated or unflipped.
                            try { ElementTransformUtils.RotateElement(doc, inst.Id, axisLine, rad); } catch { }
                        }
                        bool flipH = (bool?)_parameters["flipHorizontal"] ?? false;
                        bool flipV = (bool?)_parameters["flipVertical"] ?? false;
                        if (flipH && inst.CanFlipHand) { try { inst.flipHand(); } catch { } }
                        if (flipV && inst.CanFlipFacing) { try { inst.flipFacing(); } catch { } }
                        t.Commit();
                        SetSuccess("Detail component created", new
                        {
                            elementId = GetElementIdValue(inst),
                            familyName = symbol.Family.Name,
                            typeName = symbol.Name
                        });
                    }
                    else { t.RollBack(); SetError("Failed to create detail component"); }
                }
                catch (Exception ex) { t.RollBack(); SetError("Create detail component failed: " + ex.Message); }
            }
        }
    }
}
