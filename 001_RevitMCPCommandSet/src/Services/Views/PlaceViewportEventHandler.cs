/*
 * Places an existing view onto a sheet as a viewport, at a point given in millimetres on the
 * sheet, inside one transaction. ExecuteCore checks the ids, the location, the element types and
 * Revit's CanAddViewToSheet before starting the transaction, so a refused request changes nothing.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Place a view on a sheet (Viewport).
    /// </summary>
    public class PlaceViewportEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Place Viewport";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            var sheetId = _parameters["sheetId"]?.Value<long>() ?? 0;
            var viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            // A missing id reads as 0, so either missing id stops the request before any lookup.
            if (sheetId == 0 || viewId == 0) { SetError("sheetId and viewId are required"); return; }

            var loc = _parameters["location"];
            if (loc == null) { SetError("location {x, y} on sheet is required (in mm, origin at sheet corner)"); return; }

            // location must exist, but its x and y each default to 0 when missing.
            double x = loc["x"]?.Value<double>() ?? 0;
            double y = loc["y"]?.Value<double>() ?? 0;

            // Convert from mm (coordinate on sheet) to feet
            var xFt = MmToFeet(x);
            var yFt = MmToFeet(y);

            var sheet = doc.GetElement(CreateElementId(sheetId)) as ViewSheet;
            if (sheet == null) { SetError("Sheet not found"); return; }

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            // Revit refuses cases such as a view already placed on another sheet; checking here
            // gives a clear error instead of an exception from Viewport.Create.
            if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
            {
                SetError("View cannot be placed on this sheet");
                return;
            }

            // z is 0 because points on a sheet are two-dimensional.
            var pt = new XYZ(xFt, yFt, 0);

            using (var t = new Transaction(doc, "Place Viewport"))
            {
                t.Start();
                try
                {
                    // Revit places the new viewport's centre at pt.
                    Viewport viewport = Viewport.Create(doc, sheet.Id, view.Id, pt);
                    t.Commit();
                    SetSuccess("Viewport placed", new { viewportId = GetElementIdValue(viewport), sheetId = GetElementIdValue(sheet), viewId = GetElementIdValue(view) });
                }
                catch (System.Exception ex)
                {
                    t.RollBack();
                    SetError(HandlerName + " failed: " + ex.Message);
                }
            }
        }
    }
}
