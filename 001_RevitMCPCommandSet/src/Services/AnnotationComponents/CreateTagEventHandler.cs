/*
 * Creates one annotation tag on an existing Revit element from JSON request parameters.
 * SetParameters stores the request and calls ResetEvent. ExecuteCore then checks the element,
 * location, view, tag mode, orientation and optional tag type in that order, and stops at the
 * first problem with SetError. Only when every check passes does it open a transaction and call
 * IndependentTag.Create. It reports the new tag's id, or rolls back and reports the exception
 * message.
 */
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateTagEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Tag";
        private JObject _parameters;

        /// <summary>
        /// ExecuteCore reads only this stored object, so this must be called before each run;
        /// ResetEvent is called on every new request.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            // A missing elementId and an explicit 0 both end up as 0 and are rejected by the same
            // check.
            var elementId = _parameters["elementId"]?.Value<long>() ?? 0;
            if (elementId == 0) { SetError("elementId is required"); return; }

            var element = doc.GetElement(CreateElementId(elementId));
            if (element == null) { SetError($"Element {elementId} not found"); return; }

            var locationToken = _parameters["location"];
            if (locationToken == null) { SetError("location {x, y, z} is required"); return; }
            // Presence is checked before Value<double>() so a missing coordinate gets its own
            // message; per that message the values are expected in millimetres.
            if (locationToken["x"] == null || locationToken["y"] == null || locationToken["z"] == null)
            { SetError("location must contain numeric x, y, and z coordinates in mm"); return; }
            double locX = locationToken["x"].Value<double>();
            double locY = locationToken["y"].Value<double>();
            double locZ = locationToken["z"].Value<double>();
            if (double.IsNaN(locX) || double.IsInfinity(locX)
                || double.IsNaN(locY) || double.IsInfinity(locY)
                || double.IsNaN(locZ) || double.IsInfinity(locZ))
            { SetError("location coordinates must be finite numbers"); return; }
            var tagLocation = XyzFromMm(locX, locY, locZ);

            // A viewId that does not resolve to a View is an error, not a fallback; only an absent
            // viewId falls back to the active view.
            long? viewId = _parameters["viewId"]?.Value<long?>();
            View view = null;
            if (viewId.HasValue) view = doc.GetElement(CreateElementId(viewId.Value)) as View;
            if (viewId.HasValue && view == null) { SetError($"View {viewId.Value} not found"); return; }
            if (view == null) view = doc.ActiveView;
            if (!IsSupportedTagView(view))
            { SetError("Tags require a non-template plan, section, elevation, detail, or orthographic 3D view"); return; }

            // addLeader wins over hasLeader when both are given; with neither, a leader is added.
            bool addLeader = _parameters["addLeader"]?.Value<bool>() ?? _parameters["hasLeader"]?.Value<bool>() ?? true;
            var modeText = _parameters["tagMode"]?.ToString() ?? "TM_ADDBY_CATEGORY";
            var orientText = _parameters["tagOrientation"]?.ToString() ?? "Horizontal";
            var tagMode = TagMode.TM_ADDBY_CATEGORY;
            // tagMode also accepts shortcut words. For example, tagMode "Vertical" overrides
            // tagOrientation and keeps category mode, "Leader" forces a leader even when addLeader
            // is false, and "Auto" equals the default; text that matches nothing stays
            // TM_ADDBY_CATEGORY without error.
            if (modeText.Equals("Horizontal", StringComparison.OrdinalIgnoreCase) ||
                modeText.Equals("Vertical", StringComparison.OrdinalIgnoreCase))
            {
                orientText = modeText;
                tagMode = TagMode.TM_ADDBY_CATEGORY;
            }
            else if (modeText.Equals("Leader", StringComparison.OrdinalIgnoreCase))
            {
                addLeader = true;
                tagMode = TagMode.TM_ADDBY_CATEGORY;
            }
            else if (modeText.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                tagMode = TagMode.TM_ADDBY_CATEGORY;
            }
            else if (Enum.TryParse(modeText, true, out TagMode parsedMode))
            {
                tagMode = parsedMode;
            }
            if (tagMode == TagMode.TM_ADDBY_MATERIAL)
            {
                SetError("TM_ADDBY_MATERIAL is not supported because it requires a stable face reference");
                return;
            }

            var orientation = TagOrientation.Horizontal;
            // Unrecognised orientation text silently keeps Horizontal.
            if (Enum.TryParse(orientText, true, out TagOrientation parsedOrientation))
            {
                orientation = parsedOrientation;
            }

            var tagTypeIdValue = _parameters["tagTypeId"]?.Value<long?>();
            ElementId tagTypeId = null;
            // A zero or negative tagTypeId counts as absent, so the tagMode overload is used
            // below.
            if (tagTypeIdValue.HasValue && tagTypeIdValue.Value > 0)
                tagTypeId = CreateElementId(tagTypeIdValue.Value);

            // The reference is to the whole element, not to a face or edge.
            var reference = new Reference(element);

            using (var trans = new Transaction(doc, "Create Tag"))
            {
                trans.Start();
                try
                {
                    IndependentTag tag;
                    // With an explicit tag type the type-based overload is used and the resolved
                    // tagMode is ignored.
                    if (tagTypeId != null && tagTypeId != ElementId.InvalidElementId)
                    {
                        tag = IndependentTag.Create(doc, tagTypeId, view.Id, reference, addLeader, orientation, tagLocation);
                    }
                    else
                    {
                        tag = IndependentTag.Create(doc, view.Id, reference, addLeader, tagMode, orientation, tagLocation);
                    }
                    trans.Commit();
                    SetSuccess("Tag created", new
                    {
                        tagId = GetElementIdValue(tag)
                    });
                }
                catch (Exception ex)
                {
                    // Rolling back discards a partly created tag, so a failure leaves the document
                    // unchanged.
                    trans.RollBack();
                    SetError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns false for null and template views, allows 3D views only when not perspective,
        /// and otherwise accepts only the listed plan, section, elevation and detail view types;
        /// any other view type returns false.
        /// </summary>
        private static bool IsSupportedTagView(View view)
        {
            if (view == null || view.IsTemplate) return false;
            if (view is View3D threeDimensionalView) return !threeDimensionalView.IsPerspective;

            return view.ViewType == ViewType.FloorPlan
                || view.ViewType == ViewType.CeilingPlan
                || view.ViewType == ViewType.EngineeringPlan
                || view.ViewType == ViewType.AreaPlan
                || view.ViewType == ViewType.Section
                || view.ViewType == ViewType.Elevation
                || view.ViewType == ViewType.Detail;
        }
    }
}
