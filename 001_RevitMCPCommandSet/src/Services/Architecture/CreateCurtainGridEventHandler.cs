/*
 * Adds U and V grid lines to a curtain wall identified by "wallId". The wall, its curtain grid and
 * at least one non-empty grid list are checked before a transaction opens. U lines are positioned
 * from the midpoint of the wall's location curve, raised by each offset, and V lines are
 * positioned along the wall direction from its start point. Any exception rolls back every line
 * added in the request.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateCurtainGridEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Curtain Grid";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            // A missing wallId becomes 0, which resolves to no Wall and ends the request as not
            // found.
            var wallId = _parameters["wallId"]?.Value<long>() ?? 0;
            
            var wall = doc.GetElement(CreateElementId(wallId)) as Wall;
            if (wall == null)
            {
                SetError("Curtain wall not found");
                return;
            }

            // Walls that are not curtain walls return a null CurtainGrid, so they are rejected
            // here.
            if (wall.CurtainGrid == null)
            {
                SetError("Wall is not a curtain wall");
                return;
            }

            var grid = wall.CurtainGrid;

            var uGridLines = _parameters["uGridLines"]?.ToObject<JArray>();
            var vGridLines = _parameters["vGridLines"]?.ToObject<JArray>();

            // At least one of the two lists has to contain an entry; either one alone is enough.
            if ((uGridLines == null || uGridLines.Count == 0) &&
                (vGridLines == null || vGridLines.Count == 0))
            {
                SetError("uGridLines or vGridLines required");
                return;
            }

            using (var trans = new Transaction(doc, "Create Curtain Grid Lines"))
            {
                trans.Start();

                try
                {
                    var locationCurve = wall.Location as LocationCurve;
                    if (locationCurve == null)
                    {
                        SetError("Wall has no location curve");
                        trans.RollBack();
                        return;
                    }

                    var line = locationCurve.Curve;
                    var startPoint = line.GetEndPoint(0);
                    // The direction is the unit vector from the curve's start point to its end
                    // point.
                    var direction = (line.GetEndPoint(1) - startPoint).Normalize();

                    if (uGridLines != null)
                    {
                        foreach (var gridInfo in uGridLines)
                        {
                            var offset = gridInfo["offset"]?.Value<double>() ?? 0;
                            var offsetFeet = MmToFeet(offset);
                            
                            // Evaluate(0.5, true) gives the normalized midpoint of the curve, and
                            // the offset lifts it vertically, so offset 0 places the U line at the
                            // curve's own elevation.
                            var gridPoint = line.Evaluate(0.5, true) + (XYZ.BasisZ * offsetFeet);
                            // The first argument selects a U line, and false for the last one
                            // makes the line span every segment rather than a single one.
                            var gridLine = grid.AddGridLine(true, gridPoint, false);
                            
                            if (gridLine != null)
                            {
                                // The reported offset is the converted value, not the millimetre
                                // input.
                                results.Add(new { elementId = GetElementIdValue(gridLine), gridType = "U", offset = offsetFeet });
                            }
                        }
                    }

                    if (vGridLines != null)
                    {
                        foreach (var gridInfo in vGridLines)
                        {
                            var offset = gridInfo["offset"]?.Value<double>() ?? 0;
                            var offsetFeet = MmToFeet(offset);
                            
                            // The V line position is measured from the start point: an offset of
                            // 1500 places it 1500 mm, converted by MmToFeet, along the wall.
                            var gridPoint = startPoint + (direction * offsetFeet);
                            var gridLine = grid.AddGridLine(false, gridPoint, false);
                            
                            if (gridLine != null)
                            {
                                results.Add(new { elementId = GetElementIdValue(gridLine), gridType = "V", offset = offsetFeet });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error anywhere discards all grid lines from this request, including ones
                    // already added, and the results collected so far are not returned.
                    SetError(ex.Message);
                    trans.RollBack();
                    return;
                }

                trans.Commit();
            }

            SetSuccess($"Added {results.Count} curtain grid line(s)", results);
        }
    }
}
