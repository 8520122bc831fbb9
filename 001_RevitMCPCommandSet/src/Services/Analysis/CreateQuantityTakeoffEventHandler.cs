/*
 * Creates a schedule view for one category inside its own transaction and gives it the requested
 * name. If no category id is given, or the id is 0, the schedule is for walls. The transaction is
 * committed before the payload is built. An exception inside the transaction rolls it back and
 * reports an error, and an exception outside it also reports an error.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Analysis
{
    public class CreateQuantityTakeoffEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Quantity Takeoff";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            try
            {
                // Checked first because reading a key from a null JObject would throw.
                if (_parameters == null)
                {
                    SetError("No parameters specified");
                    return;
                }

                long? categoryIdVal = _parameters["categoryId"]?.Value<long?>();
                string scheduleName = _parameters["scheduleName"]?.Value<string>() ?? "Quantity Takeoff";
                var fields = _parameters["fields"]?.ToObject<List<string>>();

                // An absent category id, or an id of 0, means OST_Walls.
                ElementId categoryId = categoryIdVal.HasValue && categoryIdVal.Value != 0
                    ? CreateElementId(categoryIdVal.Value)
                    : new ElementId(BuiltInCategory.OST_Walls);

                using (var trans = new Transaction(doc, "Create Quantity Takeoff Schedule"))
                {
                    trans.Start();

                    try
                    {
                        ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, categoryId);
                        if (schedule == null)
                        {
                            // A null schedule rolls the transaction back so that no partial change
                            // is left in the document.
                            trans.RollBack();
                            SetError("Failed to create schedule for category.");
                            return;
                        }

                        // If the rename fails, the error is ignored and the schedule keeps Revit's
                        // default name, which the payload then reports.
                        try { schedule.Name = scheduleName; } catch { }

                        trans.Commit();

                        var payload = new
                        {
                            success = true,
                            operation = "create_quantity_takeoff",
                            scheduleId = GetElementIdValue(schedule),
                            scheduleName = schedule.Name,
                            categoryName = Category.GetCategory(doc, categoryId)?.Name ?? ""
                        };

                        SetSuccess($"Quantity takeoff schedule '{schedule.Name}' created", payload);
                    }
                    catch (Exception ex)
                    {
                        trans.RollBack();
                        SetError(HandlerName + " failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }
    }
}
