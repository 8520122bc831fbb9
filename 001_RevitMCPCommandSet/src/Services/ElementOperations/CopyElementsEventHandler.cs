/*
 * Copies Revit elements inside one transaction in one of three modes chosen by copyMode:
 * BetweenLevels shifts copies vertically by level elevation differences, ToPoint moves them by the
 * vector from a base point to a destination point, and any other value, including a missing one,
 * falls back to Translation, which lays out numberOfCopies copies at growing multiples of a
 * vector. SetParameters stores the JObject that ExecuteCore later reads. A failure to copy one
 * element is recorded and the loop continues. A missing mode-specific parameter, or an exception
 * outside the per-element catches, rolls back the whole transaction. The result reports the IDs of
 * all new elements and the list of failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// 复制元素 EventHandler，对齐上游 copy_elements（复制到相邻楼层等）
    /// </summary>
    public class CopyElementsEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Copy Elements";

        /// <summary>
        /// Request payload stored by SetParameters; ExecuteCore reads every option from it and
        /// stops with an error when it is null.
        /// </summary>
        private JObject _parameters;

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

            // elementIds may be a JSON array or a single number; each entry is read as a long and
            // turned into an ElementId here without checking that the element exists.
            var idsToken = _parameters["elementIds"];
            if (idsToken == null)
            {
                SetError("elementIds is required");
                return;
            }

            var ids = new List<ElementId>();
            if (idsToken is JArray arr)
            {
                ids.AddRange(arr.Select(t => CreateElementId(t.Value<long>())));
            }
            else
            {
                ids.Add(CreateElementId(idsToken.Value<long>()));
            }

            // Only an empty JSON array can reach this check, because the scalar branch always adds
            // exactly one ID.
            if (ids.Count == 0)
            {
                SetError("At least one element ID is required");
                return;
            }

            // An unrecognized or missing copyMode ends in the Translation branch. numberOfCopies
            // is read for every mode but only Translation uses it; values below 1, such as 0 or
            // -2, are raised to 1.
            var copyMode = _parameters["copyMode"]?.Value<string>() ?? "Translation";
            var numberOfCopies = _parameters["numberOfCopies"]?.Value<int>() ?? 1;
            if (numberOfCopies < 1) numberOfCopies = 1;

            // createdIds gathers every new ID across all elements and copies, and failed gathers
            // per-element errors; both are returned in the result.
            var createdIds = new List<long>();
            var failed = new List<object>();
            var copied = new List<object>();

            // All copies share one transaction, so an exception escaping the mode branches undoes
            // every copy made so far, while the per-element catches let the remaining elements
            // continue.
            using (var t = new Transaction(doc, "Copy Elements"))
            {
                t.Start();
                try
                {
                    if (copyMode.Equals("BetweenLevels", StringComparison.OrdinalIgnoreCase))
                    {
                        var destLevels = _parameters["destinationLevelIds"]?.ToObject<JArray>();
                        long? sourceLeveId = _parameters["sourceLevelId"]?.Value<long?>();
                        // The transaction is already started before this validation runs, so each
                        // early exit rolls it back explicitly before reporting the error.
                        if (destLevels == null || destLevels.Count == 0)
                        {
                            t.RollBack();
                            SetError("destinationLevelIds is required for BetweenLevels mode");
                            return;
                        }

                        // Determine source level
                        Level sourceLevel = null;
                        if (sourceLeveId.HasValue)
                        {
                            sourceLevel = doc.GetElement(CreateElementId(sourceLeveId.Value)) as Level;
                        }
                        // Falls back to the level of the first element when sourceLeveId is
                        // missing or does not name a Level; if that element has no Level either,
                        // sourceLevel stays null.
                        if (sourceLevel == null)
                        {
                            var firstEl = doc.GetElement(ids[0]);
                            if (firstEl != null)
                                sourceLevel = doc.GetElement(firstEl.LevelId) as Level;
                        }

                        foreach (var destToken in destLevels)
                        {
                            var destLeveId = destToken.Value<long>();
                            var destLevel = doc.GetElement(CreateElementId(destLeveId)) as Level;
                            // Destination IDs that do not resolve to a Level are skipped silently,
                            // with no entry added to failed.
                            if (destLevel == null) continue;

                            // The offset is the elevation difference in document units, e.g.
                            // source at 10.0 and destination at 13.0 give (0, 0, 3.0); with no
                            // source level the destination's own elevation is used as the whole
                            // offset.
                            double heightDiff = sourceLevel != null
                                ? destLevel.Elevation - sourceLevel.Elevation
                                : destLevel.Elevation;

                            XYZ offset = new XYZ(0, 0, heightDiff);

                            // Each element is copied once per destination level, so 2 elements and
                            // 3 levels make 6 copy calls.
                            foreach (var id in ids)
                            {
                                try
                                {
                                    // CopyElement returns a collection because one copy can
                                    // produce several new elements; all of them go into
                                    // createdIds.
                                    var newIds = ElementTransformUtils.CopyElement(doc, id, offset);
                                    foreach (var nid in newIds)
                                        createdIds.Add(GetElementIdLong(nid));
                                    copied.Add(new
                                    {
                                        originalId = GetElementIdLong(id),
                                        destinationLevelId = destLeveId,
                                        newElementIds = newIds.Select(e => GetElementIdLong(e)).ToList()
                                    });
                                }
                                catch (Exception ex)
                                {
                                    // The error is recorded with the original ID only, not the
                                    // destination level, and the loop moves on to the next
                                    // element.
                                    failed.Add(new
                                    {
                                        originalId = GetElementIdLong(id),
                                        error = ex.Message
                                    });
                                }
                            }
                        }
                    }
                    else if (copyMode.Equals("ToPoint", StringComparison.OrdinalIgnoreCase))
                    {
                        // Copy to point
                        var basePoint = _parameters["basePoint"];
                        // Both point objects are required, but any x, y or z missing inside them
                        // defaults to 0.
                        var destPoint = _parameters["destinationPoint"];
                        if (basePoint == null || destPoint == null)
                        {
                            t.RollBack();
                            SetError("basePoint and destinationPoint are required for ToPoint mode");
                            return;
                        }

                        var bpx = basePoint["x"]?.Value<double>() ?? 0;
                        var bpy = basePoint["y"]?.Value<double>() ?? 0;
                        var bpz = basePoint["z"]?.Value<double>() ?? 0;
                        // Both points go through the same XyzFromMm conversion, so their
                        // difference is expressed in consistent units.
                        var srcBase = XyzFromMm(bpx, bpy, bpz);

                        var dpx = destPoint["x"]?.Value<double>() ?? 0;
                        var dpy = destPoint["y"]?.Value<double>() ?? 0;
                        var dpz = destPoint["z"]?.Value<double>() ?? 0;
                        var dstBase = XyzFromMm(dpx, dpy, dpz);

                        // Only the difference matters: base (100, 0, 0) with destination (600, 0,
                        // 0) gives the same copy as base (0, 0, 0) with destination (500, 0, 0).
                        var translation = dstBase - srcBase;

                        // ToPoint makes exactly one copy of each element, whatever numberOfCopies
                        // says.
                        foreach (var id in ids)
                        {
                            try
                            {
                                var newIds = ElementTransformUtils.CopyElement(doc, id, translation);
                                foreach (var nid in newIds)
                                    createdIds.Add(GetElementIdLong(nid));
                                copied.Add(new
                                {
                                    originalId = GetElementIdLong(id),
                                    newElementIds = newIds.Select(e => GetElementIdLong(e)).ToList()
                                });
                            }
                            catch (Exception ex)
                            {
                                failed.Add(new
                                {
                                    originalId = GetElementIdLong(id),
                                    error = ex.Message
                                });
                            }
                        }
                    }
                    else
                    {
                        // Translation mode
                        var translationToken = _parameters["translation"];
                        if (translationToken == null)
                        {
                            t.RollBack();
                            SetError("translation {x, y, z} is required for Translation mode");
                            return;
                        }
                        // Missing components default to 0, so a translation of {x: 1000} copies
                        // along X only.
                        var mmV = translationToken["x"]?.Value<double>() ?? 0;
                        var mmV1 = translationToken["y"]?.Value<double>() ?? 0;
                        var mmV2 = translationToken["z"]?.Value<double>() ?? 0;
                        var translation = XyzFromMm(mmV, mmV1, mmV2);

                        // Copy i+1 is offset by (i+1) times the vector, so the copies are spaced
                        // evenly rather than stacked: a vector of (1000, 0, 0) with 3 copies
                        // places them at 1000, 2000 and 3000 from the original.
                        for (int i = 0; i < numberOfCopies; i++)
                        {
                            var thisTranslation = new XYZ(
                                translation.X * (i + 1),
                                translation.Y * (i + 1),
                                translation.Z * (i + 1));

                            foreach (var id in ids)
                            {
                                // Unlike the other modes, this one checks that the element exists
                                // before copying and records "Element not found"; a missing
                                // element is reported once in every copy round.
                                var elem = doc.GetElement(id);
                                if (elem == null)
                                {
                                    failed.Add(new { originalId = GetElementIdLong(id), error = "Element not found" });
                                    continue;
                                }

                                try
                                {
                                    var newIds = ElementTransformUtils.CopyElement(doc, id, thisTranslation);
                                    foreach (var nid in newIds)
                                        createdIds.Add(GetElementIdLong(nid));
                                    copied.Add(new
                                    {
                                        originalId = GetElementIdLong(id),
                                        copyNumber = i + 1,
                                        newElementIds = newIds.Select(e => GetElementIdLong(e)).ToList()
                                    });
                                }
                                catch (Exception ex)
                                {
                                    failed.Add(new
                                    {
                                        originalId = GetElementIdLong(id),
                                        error = ex.Message
                                    });
                                }
                            }
                        }
                    }

                    // The commit also runs when some or all elements failed, so whatever was
                    // copied is kept.
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    SetError($"Copy failed: {ex.Message}");
                    return;
                }
            }

            // The message counts the requested IDs, not the successful ones; failures appear only
            // in failedToCopy, next to the flat list of created IDs.
            SetSuccess(
                $"Copied {ids.Count} element(s), created {createdIds.Count} new element(s)",
                new
                {
                    success = true,
                    message = "copy_elements",
                    newElementIds = createdIds,
                    failedToCopy = failed
                }
            );
        }

        /// <summary>
        /// Converts an ElementId to its long Value for the JSON result.
        /// </summary>
        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
