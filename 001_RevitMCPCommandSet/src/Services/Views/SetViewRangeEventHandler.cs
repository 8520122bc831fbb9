/*
 * Changes the view range of a plan view from JSON parameters. ExecuteCore requires a viewId that
 * resolves to a ViewPlan with a view range and a generating level. It then reads optional level
 * ids and offsets for the top, cut and bottom planes. Inside one transaction it edits the range
 * object it read from the view and writes it back with SetViewRange, so planes the caller leaves
 * out keep their current settings. Any exception rolls back the transaction and reports the
 * handler name with the message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Views
{
    public class SetViewRangeEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Set View Range";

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

            // A missing viewId falls back to 0 and is rejected as absent.
            long viewId = _parameters["viewId"]?.Value<long>() ?? 0;

            if (viewId == 0)
            {
                SetError("viewId is required");
                return;
            }

            // The cast returns null both for a missing element and for any view that is not a
            // plan, so the two cases give the same error.
            ViewPlan viewPlan = doc.GetElement(CreateElementId(viewId)) as ViewPlan;
            if (viewPlan == null)
            {
                SetError("View not found or is not a plan view");
                return;
            }

            PlanViewRange range = viewPlan.GetViewRange();
            if (range == null)
            {
                SetError("View does not support view range");
                return;
            }

            Level viewLevel = viewPlan.GenLevel;
            // A plan with no generating level is rejected before anything is changed.
            if (viewLevel == null)
            {
                SetError("View has no associated level");
                return;
            }

            // Each of the six values is optional. A missing key gives null, and only supplied
            // values change the range.
            long? topLevelId = _parameters["topLevelId"]?.Value<long?>();
            long? cutLevelId = _parameters["cutLevelId"]?.Value<long?>();
            long? bottomLevelId = _parameters["bottomLevelId"]?.Value<long?>();
            double? topOffset = _parameters["topOffset"]?.Value<double?>();
            double? cutOffset = _parameters["cutOffset"]?.Value<double?>();
            double? bottomOffset = _parameters["bottomOffset"]?.Value<double?>();

            using (Transaction trans = new Transaction(doc, "Set View Range"))
            {
                trans.Start();
                try
                {
                    // A level id of zero or less counts as not supplied.
                    if (topLevelId.HasValue && topLevelId.Value > 0)
                    {
                        range.SetLevelId(PlanViewPlane.TopClipPlane, CreateElementId(topLevelId.Value));
                    }
                    else
                    {
                        range.SetLevelId(PlanViewPlane.TopClipPlane, range.GetLevelId(PlanViewPlane.TopClipPlane));
                    }

                    if (cutLevelId.HasValue && cutLevelId.Value > 0)
                    {
                        range.SetLevelId(PlanViewPlane.CutPlane, CreateElementId(cutLevelId.Value));
                    }
                    else
                    {
                        range.SetLevelId(PlanViewPlane.CutPlane, range.GetLevelId(PlanViewPlane.CutPlane));
                    }

                    if (bottomLevelId.HasValue && bottomLevelId.Value > 0)
                    {
                        range.SetLevelId(PlanViewPlane.BottomClipPlane, CreateElementId(bottomLevelId.Value));
                    }
                    else
                    {
                        range.SetLevelId(PlanViewPlane.BottomClipPlane, range.GetLevelId(PlanViewPlane.BottomClipPlane));
                    }

                    // Offsets pass through MmToFeet, so they are taken as millimetres. Unlike
                    // level ids, an offset of 0 is applied and places that plane on its level.
                    if (topOffset.HasValue)
                        range.SetOffset(PlanViewPlane.TopClipPlane, MmToFeet(topOffset.Value));
                    if (cutOffset.HasValue)
                        range.SetOffset(PlanViewPlane.CutPlane, MmToFeet(cutOffset.Value));
                    if (bottomOffset.HasValue)
                        range.SetOffset(PlanViewPlane.BottomClipPlane, MmToFeet(bottomOffset.Value));

                    // The edits above change only the local PlanViewRange. Nothing reaches the
                    // view until the range is passed back here, inside the open transaction.
                    viewPlan.SetViewRange(range);
                    trans.Commit();
                    SetSuccess("View range updated", new { viewId = GetElementIdValue(viewPlan) });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError($"{HandlerName} failed: {ex.Message}");
                }
            }
        }
    }
}
