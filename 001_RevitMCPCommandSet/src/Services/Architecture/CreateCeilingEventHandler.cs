/*
 * Creates ceilings from a JSON "ceilings" array, where each entry gives a boundary of millimetre
 * points and an optional level, ceiling type and height offset. A default ceiling type and level
 * are resolved once before the loop, and the whole request fails if the document has neither. All
 * ceilings are created in one transaction, which carries a failure preprocessor that deletes
 * warnings and turns any error into a rollback. If no entry succeeds, the transaction is rolled
 * back and the error text lists every per-entry result. Otherwise the commit status is checked,
 * because a commit can still end in rollback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateCeilingEventHandler : BaseEventHandler<List<object>>
    {
        /// <summary>
        /// Request JSON set by SetParameters and read by ExecuteCore.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Create Ceiling";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var ceilings = _parameters["ceilings"]?.ToObject<JArray>();

            // A missing or empty array is rejected before the document is queried.
            if (ceilings == null || ceilings.Count == 0)
            {
                SetError("No ceilings specified");
                return;
            }

            // Find any valid ceiling type in the document first
            var defaultCeilingType = new FilteredElementCollector(doc)
                .OfClass(typeof(CeilingType))
                .Cast<CeilingType>()
                .FirstOrDefault();

            // Without any CeilingType there is nothing to fall back on for entries lacking a valid
            // ceilingTypeId, so the request stops here.
            if (defaultCeilingType == null)
            {
                SetError("No ceiling types found in project");
                return;
            }

            // Find any valid level in the document
            var defaultLevel = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault();

            // The default level is the fallback for every entry whose levelId is missing or
            // invalid, so the document must have at least one level.
            if (defaultLevel == null)
            {
                SetError("No levels found in project");
                return;
            }

            // Counts created ceilings; it decides later whether to commit or roll back.
            int successCount = 0;

            using (var trans = new Transaction(doc, "Create Ceilings"))
            {
                trans.Start();

                // Configure failure handling - only auto-dismiss warnings, not errors
                FailureHandlingOptions failureOptions = trans.GetFailureHandlingOptions();
                // Attaching the preprocessor to the transaction means it runs on the failures
                // raised during commit.
                failureOptions.SetFailuresPreprocessor(new CeilingCreationFailuresPreprocessor());
                // Failure messages are cleared after a rollback so that they are not posted once
                // the transaction has been undone.
                failureOptions.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(failureOptions);

                foreach (var ceilingInfo in ceilings)
                {
                    try
                    {
                        // A missing levelId becomes 0, which resolves to no Level, so the default
                        // level is used.
                        var levelId = ceilingInfo["levelId"]?.Value<long>() ?? 0;
                        var level = doc.GetElement(CreateElementId(levelId)) as Level ?? defaultLevel;
                        
                        var boundaryPoints = ParseBoundaryPoints(ceilingInfo["boundary"]);
                        
                        // A null result means the boundary shape was not recognised; the error
                        // message shows the accepted point-array form.
                        if (boundaryPoints == null)
                        {
                            results.Add(new { error = "Invalid boundary format. Expected either an array of points [{x, y}, ...] or an object with 'outerLoop' property. Example: [{\"x\": 0, \"y\": 0}, {\"x\": 5000, \"y\": 0}, {\"x\": 5000, \"y\": 4000}, {\"x\": 0, \"y\": 4000}]" });
                            continue;
                        }
                        
                        if (boundaryPoints.Count < 3)
                        {
                            results.Add(new { error = $"Boundary must have at least 3 points to form a closed loop (got {boundaryPoints.Count} points). A ceiling requires a minimum of 3 points." });
                            continue;
                        }

                        var curveLoop = new CurveLoop();
                        // Every point is placed at z = 0 and the modulo joins the last point back
                        // to the first, closing the loop.
                        for (int i = 0; i < boundaryPoints.Count; i++)
                        {
                            var p1 = boundaryPoints[i];
                            var p2 = boundaryPoints[(i + 1) % boundaryPoints.Count];
                            
                            var pt1 = XyzFromMm(p1["x"].Value<double>(), p1["y"].Value<double>(), 0);
                            var pt2 = XyzFromMm(p2["x"].Value<double>(), p2["y"].Value<double>(), 0);
                            
                            curveLoop.Append(Line.CreateBound(pt1, pt2));
                        }

                        // The default type stays in use unless ceilingTypeId resolves to an actual
                        // CeilingType.
                        var ceilingType = defaultCeilingType;
                        var ceilingTypeId = ceilingInfo["ceilingTypeId"]?.Value<long?>();
                        if (ceilingTypeId.HasValue)
                        {
                            var ceilingTypeElement = doc.GetElement(CreateElementId(ceilingTypeId.Value)) as CeilingType;
                            if (ceilingTypeElement != null)
                            {
                                ceilingType = ceilingTypeElement;
                            }
                        }

                        var ceiling = Ceiling.Create(doc, new List<CurveLoop> { curveLoop }, ceilingType.Id, level.Id);

                        // The offset is taken in millimetres and converted with MmToFeet; when it
                        // is 0, the parameter is left as the new ceiling already has it.
                        var heightOffset = ceilingInfo["heightOffset"]?.Value<double>() ?? 0;
                        if (heightOffset != 0)
                        {
                            var offsetParam = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                            if (offsetParam != null)
                            {
                                offsetParam.Set(MmToFeet(heightOffset));
                            }
                        }

                        // The entry is counted only after creation and the optional offset both
                        // succeed without throwing.
                        successCount++;
                        results.Add(new { success = true, elementId = GetElementIdValue(ceiling), ceilingType = ceilingType.Name });
                    }
                    catch (Exception ex)
                    {
                        // Entries that fail are recorded with success = false, and the loop goes
                        // on.
                        results.Add(new { success = false, error = ex.Message });
                    }
                }

                // When nothing succeeded, the transaction is rolled back instead of committed, and
                // each anonymous result's ToString output is joined with "; " into the error text.
                if (successCount == 0)
                {
                    trans.RollBack();
                    SetError($"No ceilings could be created. {string.Join("; ", results.Select(result => result.ToString()))}");
                    return;
                }

                // Commit can still return a status other than Committed, for example when the
                // preprocessor returns ProceedWithRollBack; the ceilings counted above are then
                // all lost.
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    SetError("Ceiling creation was rolled back due to errors during commit");
                    return;
                }
            }

            SetSuccess($"Created {successCount} ceiling(s)", results);
        }

        /// <summary>
        /// Custom failure preprocessor for ceiling creation that auto-removes warnings
        /// but properly handles and reports errors/critical failures.
        /// This ensures ceilings report success but we catch actual failures.
        /// </summary>
        private class CeilingCreationFailuresPreprocessor : IFailuresPreprocessor
        {
            /// <summary>
            /// Each warning is deleted individually, while any non-warning severity only sets a
            /// flag, so a single error rolls back the entire transaction rather than being
            /// resolved.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                IList<FailureMessageAccessor> failures = failuresAccessor.GetFailureMessages();
                bool hasErrors = false;
                
                foreach (FailureMessageAccessor failure in failures)
                {
                    FailureSeverity severity = failure.GetSeverity();
                    
                    if (severity == FailureSeverity.Warning)
                    {
                        // Auto-dismiss warnings to allow ceiling to be created
                        failuresAccessor.DeleteWarning(failure);
                    }
                    else
                    {
                        // Mark that we have an error/critical failure
                        hasErrors = true;
                    }
                }
                
                if (hasErrors)
                {
                    // Rollback if there are actual errors (not just warnings)
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                
                // With only warnings present, which have all been deleted by now, Continue lets
                // the commit go ahead.
                return FailureProcessingResult.Continue;
            }
        }
    }
}
