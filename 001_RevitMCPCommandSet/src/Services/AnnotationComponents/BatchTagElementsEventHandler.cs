/*
 * Tags each listed element in one view inside a single transaction and returns the ids of the tags
 * created. Each tag sits at a caller-supplied point in millimetres or, without enough points, at
 * the element's location point or curve midpoint, and attaches to a reference from
 * GetTagReference. A positive tagTypeId selects that tag type; otherwise the tag mode chooses the
 * tag. Missing elements and those without a reference are skipped, but an exception from any tag
 * creation rolls back every tag.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class BatchTagElementsEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Batch Tag Elements";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            var elementIds = _parameters["elementIds"] as JArray;
            // The id list is validated before the view or any other option is read.
            if (elementIds == null || elementIds.Count == 0) { SetError("elementIds array is required"); return; }

            var viewId = _parameters["viewId"]?.Value<long?>();
            View targetView = null;
            // Falls back to the active view when viewId is absent or does not resolve to a View.
            if (viewId.HasValue)
                targetView = doc.GetElement(CreateElementId(viewId.Value)) as View;
            if (targetView == null)
                targetView = doc.ActiveView;

            // addLeader wins over hasLeader when both are present; with neither, tags get a
            // leader.
            var hasLeader = _parameters["addLeader"]?.Value<bool>() ?? _parameters["hasLeader"]?.Value<bool>() ?? true;
            var tagModeStr = _parameters["tagMode"]?.ToString() ?? "TM_ADDBY_CATEGORY";
            var tagMode = TagMode.TM_ADDBY_CATEGORY;
            // The name is matched case-insensitively; an unrecognised value leaves
            // TM_ADDBY_CATEGORY in place.
            if (Enum.TryParse<TagMode>(tagModeStr, true, out var parsedMode)) tagMode = parsedMode;

            var tagTypeId = _parameters["tagTypeId"]?.Value<long?>();
            // Zero or negative ids mean no explicit type, which selects the tag-mode overload
            // below.
            var typeElemId = (tagTypeId.HasValue && tagTypeId.Value > 0) ? CreateElementId(tagTypeId.Value) : null;

            var tagIds = new List<long>();

            // Optional user-supplied tag locations
            var locations = _parameters["locations"] as JArray;
            // Locations are all-or-nothing: with fewer entries than elementIds, none are used.
            // Entry i pairs with elementIds[i] by index, even when earlier ids are skipped.
            bool hasLocations = locations != null && locations.Count >= elementIds.Count;

            using (Transaction trans = new Transaction(doc, "Batch Tag Elements"))
            {
                trans.Start();
                try
                {
                    for (int i = 0; i < elementIds.Count; i++)
                    {
                        long id = elementIds[i].Value<long>();
                        // Zero ids and ids with no element are skipped and do not appear in the
                        // result.
                        if (id == 0) continue;
                        var element = doc.GetElement(CreateElementId(id));
                        if (element == null) continue;

                        XYZ tagPosition;
                        if (hasLocations)
                        {
                            var loc = locations[i];
                            // locations are in mm; convert to internal feet
                            tagPosition = XyzFromMm(
                                loc["x"]?.Value<double>() ?? 0,
                                loc["y"]?.Value<double>() ?? 0,
                                loc["z"]?.Value<double>() ?? 0);
                        }
                        else
                            tagPosition = GetElementLocation(element);

                        // A null face or curve reference from GetTagReference skips the element.
                        var refElement = GetTagReference(element, targetView);
                        if (refElement == null) continue;

                        IndependentTag tag = null;
                        // With an explicit tag type, tagMode is ignored.
                        if (typeElemId != null && typeElemId != ElementId.InvalidElementId)
                            tag = IndependentTag.Create(doc, typeElemId, targetView.Id, refElement, hasLeader, TagOrientation.Horizontal, tagPosition);
                        else
                            tag = IndependentTag.Create(doc, targetView.Id, refElement, hasLeader, tagMode, TagOrientation.Horizontal, tagPosition);

                        if (tag != null) tagIds.Add(GetElementIdValue(tag));
                    }
                    trans.Commit();
                    SetSuccess($"Created {tagIds.Count} tag(s)", new { createdTagIds = tagIds, totalCreated = tagIds.Count });
                }
                catch (Exception ex) { trans.RollBack(); SetError(ex.Message); }
            }
        }

        /// <summary>
        /// Returns the first usable reference in the element's view geometry: the first face of the
        /// first solid that has faces, or the reference of the first curve, whichever comes first.
        /// Otherwise, or on any exception, it returns a reference to the whole element.
        /// </summary>
        private Reference GetTagReference(Element element, View view)
        {
            try
            {
                Options opt = new Options { View = view, ComputeReferences = true };
                GeometryElement geom = element.get_Geometry(opt);
                if (geom != null)
                {
                    foreach (GeometryObject obj in geom)
                    {
                        var solid = obj as Solid;
                        if (solid != null && solid.Faces.Size > 0) return solid.Faces[0].Reference;
                        var curve = obj as Curve;
                        if (curve != null) return curve.Reference;
                    }
                }
                return new Reference(element);
            }
            catch { return new Reference(element); }
        }

        private XYZ GetElementLocation(Element el)
        {
            var lp = el.Location as LocationPoint;
            if (lp != null) return lp.Point;
            var lc = el.Location as LocationCurve;
            // The 0.5 is a normalized parameter, so this is the curve's midpoint by parameter;
            // elements with neither location kind get the origin.
            if (lc != null) return lc.Curve.Evaluate(0.5, true);
            return XYZ.Zero;
        }
    }
}
