/*
 * Splits one curve-based element into two pieces at a point given in the request. The point is
 * passed through XyzFromMm, projected onto the element's location curve, and turned into a curve
 * parameter. That parameter cuts two bound clones of the curve. Inside one transaction the element
 * is copied in place, the original is shortened to the first piece, and each copy that has a
 * location curve gets the second piece. The ids of the elements that were reshaped are reported
 * through SetSuccess, and every failure goes through SetError.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    public class SplitElementEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Request payload stored by SetParameters and read by ExecuteCore, so SetParameters has to
        /// be called first.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Split Element";

        public void SetParameters(JObject parameters)
        {
            // The reference is kept as given and is not copied.
            _parameters = parameters;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null)
            {
                SetError("No parameters specified");
                return;
            }

            // A missing elementId reads as 0 and is rejected the same way as an explicit 0.
            long elementId = _parameters["elementId"]?.Value<long>() ?? 0;
            if (elementId == 0)
            {
                SetError("elementId is required");
                return;
            }

            JToken splitPointToken = _parameters["splitPoint"];
            if (splitPointToken == null)
            {
                SetError("splitPoint is required (x, y, z in mm)");
                return;
            }
            // Missing coordinates default to 0, so a point with only x and y lies at z = 0.
            double px = splitPointToken["x"]?.Value<double>() ?? 0;
            double py = splitPointToken["y"]?.Value<double>() ?? 0;
            double pz = splitPointToken["z"]?.Value<double>() ?? 0;
            XYZ splitPointInternal = XyzFromMm(px, py, pz);

            ElementId eid = CreateElementId(elementId);
            Element element = doc.GetElement(eid);
            if (element == null)
            {
                SetError("Element not found");
                return;
            }

            LocationCurve elementLoc = element.Location as LocationCurve;
            if (elementLoc == null || elementLoc.Curve == null)
            {
                SetError("Element does not have a location curve (walls, beams, etc.)");
                return;
            }

            Curve curve = elementLoc.Curve;
            // The point does not have to lie on the curve, because the nearest point on the curve
            // is used and its parameter decides where the cut falls.
            IntersectionResult projected = curve.Project(splitPointInternal);
            if (projected == null)
            {
                SetError("Split point could not be projected to element curve");
                return;
            }
            double splitParam = projected.Parameter;

            double startParam = curve.GetEndParameter(0);
            double endParam = curve.GetEndParameter(1);

            // The comparison is strict, so a projection that lands exactly on an end is rejected
            // because one piece would have no length. With ends at 0 and 10, a split at 4 passes.
            if (splitParam <= startParam || splitParam >= endParam)
            {
                SetError("Split point must be between curve endpoints");
                return;
            }

            // Create two new curves
            Curve curve1 = null;
            Curve curve2 = null;

            // Split the curve at the split point
            curve1 = curve.Clone();
            // Both pieces come from clones, so the element's own curve stays unchanged until it is
            // assigned inside the transaction. With ends at 0 and 10 and a split at 4, the pieces
            // are [0,4] and [4,10].
            curve1.MakeBound(startParam, splitParam);
            curve2 = curve.Clone();
            curve2.MakeBound(splitParam, endParam);

            if (curve1 == null || curve2 == null)
            {
                SetError("Could not create split curves");
                return;
            }

            List<long> newElementIds = new List<long>();

            // The copy and both curve assignments share one transaction, so a failure leaves
            // neither a stray copy nor a shortened original.
            using (Transaction trans = new Transaction(doc, "Split Element"))
            {
                trans.Start();

                try
                {
                    // Copy the element first
                    var copiedIds = ElementTransformUtils.CopyElement(doc, eid, XYZ.Zero);
                    // The copy is made with a zero offset before the original is shortened, so it
                    // starts as a full duplicate at the same place and only its curve changes
                    // afterwards.
                    if (copiedIds == null || copiedIds.Count == 0)
                    {
                        trans.RollBack();
                        SetError("Failed to copy element for split");
                        return;
                    }

                    // Modify original element to first part
                    elementLoc.Curve = curve1;
                    long originalId = GetElementIdLong(eid);
                    newElementIds.Add(originalId);

                    // Modify copy to second part
                    foreach (ElementId copyId in copiedIds)
                    {
                        // Every returned id that has a location curve receives the second piece
                        // and is listed, so the result can hold more than two ids if the copy
                        // returned several.
                        Element copiedElement = doc.GetElement(copyId);
                        LocationCurve copiedLoc = copiedElement?.Location as LocationCurve;
                        if (copiedLoc != null)
                        {
                            copiedLoc.Curve = curve2;
                            long copyElemId = GetElementIdLong(copyId);
                            newElementIds.Add(copyElemId);
                        }
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Rolling back here undoes the copy and any curve already reassigned.
                    trans.RollBack();
                    SetError($"Split failed: {ex.Message}");
                    return;
                }
            }

            // The original's id comes first in affectedElementIds, followed by the copies.
            SetSuccess($"Split element into 2 parts", new
            {
                success = true,
                actionExecuted = "split_element",
                affectedElementIds = newElementIds
            });
        }

        /// <summary>
        /// Reads the id's 64-bit Value so it can go into the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
