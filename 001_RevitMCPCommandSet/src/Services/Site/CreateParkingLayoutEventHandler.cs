/*
 * Lays out a grid of family instances on a level from JSON parameters, for use as parking spaces.
 * SetParameters stores the request and calls ResetEvent. ExecuteCore later reads the request,
 * checks the symbol and level ids, builds a start point and a unit direction in plan, and places
 * rows × count instances inside one transaction. A failure to place one instance is recorded and
 * skipped, so the others still commit. Any other exception rolls the whole transaction back and
 * reports an error.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Site
{
    public class CreateParkingLayoutEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// SetParameters sets this and ExecuteCore reads it; it stays null until the first request,
        /// and ExecuteCore reports that case as an error.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Create Parking Layout";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null)
            {
                SetError("No parameters specified");
                return;
            }

            // A missing id falls back to 0, and the check below treats 0 as absent.
            long symbolId = _parameters["symbolId"]?.Value<long>() ?? 0;
            long levelId = _parameters["levelId"]?.Value<long>() ?? 0;

            if (symbolId == 0 || levelId == 0)
            {
                SetError("symbolId and levelId are required");
                return;
            }

            FamilySymbol symbol = doc.GetElement(CreateElementId(symbolId)) as FamilySymbol;
            Level level = doc.GetElement(CreateElementId(levelId)) as Level;
            if (symbol == null || level == null)
            {
                SetError("Symbol or level not found");
                return;
            }

            double startX = _parameters["startX"]?.Value<double>() ?? 0;
            double startY = _parameters["startY"]?.Value<double>() ?? 0;
            double startZ = _parameters["startZ"]?.Value<double>() ?? 0;
            XYZ startPoint = XyzFromMm(startX, startY, startZ);

            double dirX = _parameters["directionX"]?.Value<double>() ?? 1.0;
            double dirY = _parameters["directionY"]?.Value<double>() ?? 0.0;
            XYZ direction = new XYZ(dirX, dirY, 0);
            // A zero-length direction, such as directionX = directionY = 0, cannot be normalized,
            // so it falls back to the X axis.
            if (direction.GetLength() < 0.000000001) direction = XYZ.BasisX;
            direction = direction.Normalize();

            // The defaults give one row of five spaces 2700 apart, with rows 6000 apart when more
            // are requested. A count or rows of zero or less skips the loops and commits with
            // nothing created.
            double spacingMm = _parameters["spacingMm"]?.Value<double>() ?? 2700;
            int count = _parameters["count"]?.Value<int>() ?? 5;
            int rows = _parameters["rows"]?.Value<int>() ?? 1;
            double rowSpacingMm = _parameters["rowSpacingMm"]?.Value<double>() ?? 6000;

            var createdIds = new List<long>();
            var failures = new List<string>();

            using (Transaction trans = new Transaction(doc, "Create Parking Layout"))
            {
                trans.Start();
                try
                {
                    // An inactive symbol must be activated, and the document regenerated, before
                    // instances of it can be placed.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        doc.Regenerate();
                    }

                    double spacingFt = MmToFeet(spacingMm);
                    double rowSpacingFt = MmToFeet(rowSpacingMm);
                    // Rotating direction by 90° in plan gives the axis along which rows step. For
                    // direction (0.6, 0.8) it is (-0.8, 0.6), so rows step to the left of the run.
                    XYZ perpendicular = new XYZ(-direction.Y, direction.X, 0);

                    for (int row = 0; row < rows; row++)
                    {
                        XYZ rowStart = startPoint + (perpendicular * (row * rowSpacingFt));
                        for (int col = 0; col < count; col++)
                        {
                            // Example: with the default spacing and a start at the origin, col 3
                            // of row 0 lies 3 × 2700 = 8100 along direction, measured in the units
                            // given to MmToFeet.
                            XYZ pt = rowStart + (direction * (col * spacingFt));
                            // Catching each space on its own keeps one bad location from stopping
                            // the others. The failure text records the row and column index.
                            try
                            {
                                var fi = doc.Create.NewFamilyInstance(pt, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                                if (fi != null)
                                    createdIds.Add(GetElementIdValue(fi));
                            }
                            catch (Exception ex)
                            {
                                failures.Add($"Row {row}, space {col}: {ex.Message}");
                            }
                        }
                    }

                    // The transaction commits even when some spaces failed, so the partial layout
                    // is kept and listed in the result.
                    trans.Commit();
                    SetSuccess($"Created parking layout with {createdIds.Count} space(s), {failures.Count} failed", new
                    {
                        success = true,
                        action = "create_parking_layout",
                        createdCount = createdIds.Count,
                        created = createdIds,
                        failedCount = failures.Count,
                        failures = failures
                    });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError("Create parking layout failed: " + ex.Message);
                }
            }
        }
    }
}
