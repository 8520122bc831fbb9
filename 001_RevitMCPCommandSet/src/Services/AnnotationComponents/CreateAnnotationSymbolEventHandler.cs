/*
 * Places one instance of an annotation family symbol in a view at a point given in millimetres,
 * activating the symbol if needed. The instance can optionally be rotated about a vertical axis
 * through that point. All of this runs in one transaction that is rolled back on failure, and the
 * new instance id is returned.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.Creation;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateAnnotationSymbolEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Annotation Symbol";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }

            var symbolId = _parameters["familySymbolId"]?.Value<long>() ?? 0;
            // Missing and zero ids are both rejected.
            if (symbolId == 0) { SetError("familySymbolId is required"); return; }

            var symbol = doc.GetElement(CreateElementId(symbolId)) as FamilySymbol;
            if (symbol == null) { SetError("Family symbol not found"); return; }

            var locObj = _parameters["location"];
            // The location object itself is required, but a missing x, y or z defaults to 0.
            if (locObj == null) { SetError("location {x, y, z} is required"); return; }
            var lx = locObj["x"]?.Value<double>() ?? 0;
            var ly = locObj["y"]?.Value<double>() ?? 0;
            var lz = locObj["z"]?.Value<double>() ?? 0;
            var loc = XyzFromMm(lx, ly, lz);

            var viewId = _parameters["viewId"]?.Value<long?>();
            // Falls back to the active view when viewId is absent or does not resolve to a View.
            View view = null;
            if (viewId.HasValue)
                view = doc.GetElement(CreateElementId(viewId.Value)) as View;
            if (view == null)
                view = doc.ActiveView;

            var rotationDeg = _parameters["rotation"]?.Value<double?>();

            using (Transaction trans = new Transaction(doc, "Create Annotation Symbol"))
            {
                trans.Start();
                try
                {
                    // Activation changes the document, so it has to run after the transaction has
                    // started.
                    if (!symbol.IsActive) symbol.Activate();

                    FamilyInstance instance = doc.Create.NewFamilyInstance(loc, symbol, view);
                    if (instance == null) { trans.RollBack(); SetError("Failed to create annotation symbol"); return; }

                    // Apply rotation if specified
                    if (rotationDeg.HasValue && rotationDeg.Value != 0)
                    {
                        // Rotation is skipped when absent or zero, and applies only to instances
                        // with a point location.
                        var locPoint = instance.Location as LocationPoint;
                        if (locPoint != null)
                        {
                            // Degrees become radians, e.g. 90 gives π/2 ≈ 1.571. The axis runs
                            // from loc along +Z, so positive angles turn counter-clockwise seen
                            // from above.
                            var angle = rotationDeg.Value * Math.PI / 180.0;
                            locPoint.Rotate(Line.CreateBound(loc, loc + XYZ.BasisZ), angle);
                        }
                    }

                    trans.Commit();
                    SetSuccess("Annotation symbol created", new { instanceId = GetElementIdValue(instance) });
                }
                catch (Exception ex) { trans.RollBack(); SetError(ex.Message); }
            }
        }
    }
}
