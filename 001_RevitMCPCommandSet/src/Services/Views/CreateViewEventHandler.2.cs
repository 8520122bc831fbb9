using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// ExternalEventHandler for the create_view tool.
    /// Waitable event handler; DryRun reports the normalized inputs without creating anything;
    /// outer Try/Catch -> Result, finally -> _resetEvent.Set.
    /// </summary>
    public class CreateViewEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        private const string TransactionName = "MCP:create_view";

        // Bounds the available-type/family/level name candidate list surfaced on a not-found
        // error, so a huge document doesn't produce an unbounded error payload.
        private const int MaxCandidates = 20;

        /// <summary>Resets synchronization state before enqueueing a new task.</summary>
        public void ResetCompletion() => _resetEvent.Reset();

        /// <summary>Input parameters for the current task.</summary>
        public ViewCreationInfo ViewData { get; private set; }

        /// <summary>Execution result object (serialized later to the pending task).</summary>
        public object Result { get; private set; }

        /// <summary>Sets parameters for execution.</summary>
        public void SetParameters(ViewCreationInfo data)
        {
            ViewData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Revit external-event entrypoint.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool transactionCommitted = false;

            try
            {
                var data = ViewData ?? throw new ArgumentNullException("ViewData", "No view data provided");

                string kind = NormalizeKind(data.Kind);
                ViewFamily family = KindToViewFamily(kind);
                // Only plan and ceiling views are tied to a level.
                bool levelUsed = kind == "plan" || kind == "ceiling";

                // Resolve & validate every input up front, before opening a transaction — a missing/
                // invalid input must become a returned Result error, never a hang/crash.
                ElementId levelId = ElementId.InvalidElementId;
                if (levelUsed)
                {
                    var resolvedLevel = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level");
                    if (resolvedLevel == null)
                    {
                        throw new ArgumentException(
                            $"create_view kind:'{kind}' requires levelId or levelName - there is no default " +
                            $"level. {CandidateList<Level>()}");
                    }
                    levelId = resolvedLevel;
                }
                else if (!string.IsNullOrWhiteSpace(data.LevelId) || !string.IsNullOrWhiteSpace(data.LevelName))
                {
                    warnings.Add($"levelId/levelName was provided but kind:'{kind}' does not use a level; ignored.");
                }

                ElementId viewFamilyTypeId = ResolveViewFamilyType(
                    data.ViewFamilyTypeId, data.ViewFamilyTypeName, family, warnings);

                BoundingBoxXYZ sectionBox = null;
                if (kind == "section")
                {
                    if (data.SectionBoxMm == null || data.SectionBoxMm.Start == null || data.SectionBoxMm.End == null)
                    {
                        throw new ArgumentException(
                            "create_view kind:'section' requires sectionBoxMm {start, end, depthMm}.");
                    }
                    sectionBox = BuildSectionBoundingBox(data.SectionBoxMm, warnings);
                }
                else if (data.SectionBoxMm != null)
                {
                    warnings.Add($"sectionBoxMm was provided but kind:'{kind}' is not 'section'; ignored.");
                }

                if (data.DryRun == true)
                {
                    // Prediction-only: every constructor here (ViewPlan.Create / View3D.CreateIsometric /
                    // ViewDrafting.Create / ViewSection.CreateSection) allocates a new element, which
                    // would dirty the document. Compute NOTHING requiring Create; report the normalized
                    // inputs and the warning list we would have emitted.
                    stopwatch.Stop();
                    Result = new
                    {
                        Success = true,
                        DryRun = true,
                        Message = (string)null,
                        ExecutionTime = stopwatch.ElapsedMilliseconds,
                        Warnings = warnings,
                        NormalizedData = new
                        {
                            kind = kind,
                            levelId = levelUsed ? ElementIdExtensions.GetValue(levelId).ToString() : (string)null,
                            viewFamilyTypeId = ElementIdExtensions.GetValue(viewFamilyTypeId).ToString(),
                            name = string.IsNullOrWhiteSpace(data.Name) ? (string)null : data.Name,
                            sectionBoundingBoxMm = sectionBox == null ? (object)null : new
                            {
                                min = new { x = sectionBox.Min.X, y = sectionBox.Min.Y, z = sectionBox.Min.Z },
                                max = new { x = sectionBox.Max.X, y = sectionBox.Max.Y, z = sectionBox.Max.Z },
                                transformOrigin = new
                                {
                                    x = sectionBox.Transform.Origin.X,
                                    y = sectionBox.Transform.Origin.Y,
                                    z = sectionBox.Transform.Origin.Z
                                }
                            }
                        }
                    };
                    return;
                }

                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    transactionCommitted = true;
                    try
                    {
                        View newView;
                        switch (kind)
                        {
                            case "plan":
                            case "ceiling":
                                newView = ViewPlan.Create(_doc, viewFamilyTypeId, levelId);
                                break;
                            case "3d":
                                newView = View3D.CreateIsometric(_doc, viewFamilyTypeId);
                                break;
                            case "drafting":
                                newView = ViewDrafting.Create(_doc, viewFamilyTypeId);
                                break;
                            case "section":
                                newView = ViewSection.CreateSection(_doc, viewFamilyTypeId, sectionBox);
                                break;
                            default:
                                // Unreachable: NormalizeKind() already rejected anything outside
                                // this set (including 'elevation', which shouldn't reach here).
                                throw new InvalidOperationException(
                                    $"Unreachable: kind '{kind}' passed NormalizeKind() but has no create-dispatch case.");
                        }

                        if (newView == null)
                        {
                            throw new InvalidOperationException($"View creation returned null for kind '{kind}'.");
                        }

                        if (!string.IsNullOrWhiteSpace(data.Name))
                        {
                            try
                            {
                                newView.Name = data.Name;
                            }
                            catch (Exception ex)
                            {
                                throw new InvalidOperationException(
                                    $"View was created but renaming it to '{data.Name}' failed - a view named " +
                                    $"'{data.Name}' likely already exists in this document. Revit error: {ex.Message}");
                            }
                        }

                        t.Commit();
                        stopwatch.Stop();
                        Result = new
                        {
                            Success = true,
                            AffectedElementIds = new[] { ElementIdExtensions.GetValue(newView.Id).ToString() },
                            TransactionName = TransactionName,
                            ExecutionTime = stopwatch.ElapsedMilliseconds,
                            Warnings = warnings
                        };
                    }
                    catch (Exception)
                    {
                        t.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Result = new
                {
                    Success = false,
                    Message = ex.Message,
                    TransactionName = transactionCommitted ? TransactionName : (string)null,
                    ExecutionTime = stopwatch.ElapsedMilliseconds,
                    Warnings = warnings
                };
            }
            finally
            {
                // Always signal completion so upstream threads don't block
                _resetEvent.Set();
            }
        }

        // ---- Helpers -------------------------------------------------------------

        /// <summary>Validates kind; throws a friendly ArgumentException for anything unsupported
        /// (the deferred 'elevation' kind is called out explicitly).</summary>
        private static string NormalizeKind(string kind)
        {
            string normalized = kind?.Trim().ToLowerInvariant();
            if (normalized == "elevation")
            {
                throw new ArgumentException(
                    "kind:'elevation' is DEFERRED in create_view (m5.1-documentation-tier brief, 3 Aug 2026): " +
                    "ElevationMarker.CreateElevationMarker + .CreateElevation is the lowest-confidence " +
                    "Create signature in this slice (~75%) and was judged too risky to ship un-Ring-2-verified. " +
                    "Supported kinds: 'plan', 'ceiling', 'section', '3d', 'drafting'.");
            }
            if (normalized != "plan" && normalized != "ceiling" && normalized != "section" &&
                normalized != "3d" && normalized != "drafting")
            {
                throw new ArgumentException(
                    $"create_view requires kind to be one of 'plan', 'ceiling', 'section', '3d', 'drafting' " +
                    $"(got '{kind}'). 'elevation' is deferred in this slice - see this tool's description.");
            }
            return normalized;
        }

        /// <summary>Maps each supported kind to the ViewFamily its ViewFamilyType must have.</summary>
        private static ViewFamily KindToViewFamily(string kind)
        {
            switch (kind)
            {
                case "plan": return ViewFamily.FloorPlan;
                case "ceiling": return ViewFamily.CeilingPlan;
                case "section": return ViewFamily.Section;
                case "3d": return ViewFamily.ThreeDimensional;
                case "drafting": return ViewFamily.Drafting;
                default:
                    throw new InvalidOperationException($"Unreachable: kind '{kind}' has no ViewFamily mapping.");
            }
        }

        /// <summary>
        /// Resolves a ViewFamilyType, in precedence order: explicit id -> explicit name -> first
        /// ViewFamilyType whose ViewFamily matches the requested kind.
        /// </summary>
        private ElementId ResolveViewFamilyType(
            string idStr, string nameStr, ViewFamily fallbackFamily, List<string> warnings)
        {
            var resolved = ResolveByIdOrName<ViewFamilyType>(idStr, nameStr, "ViewFamilyType");
            if (resolved != null)
            {
                return resolved;
            }

            var candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .ToList();

            var match = candidates.FirstOrDefault(v => v.ViewFamily == fallbackFamily);
            if (match == null)
            {
                throw new ArgumentException(
                    $"No ViewFamilyType found for view family '{fallbackFamily}' and no viewFamilyTypeId/" +
                    $"viewFamilyTypeName was given. {CandidateViewFamilyTypeNames(candidates)}");
            }
            return match.Id;
        }

        private static string CandidateViewFamilyTypeNames(List<ViewFamilyType> candidates)
        {
            var names = candidates
                .Select(v => $"{v.Name} ({v.ViewFamily})")
                .Distinct()
                .Take(MaxCandidates)
                .ToList();

            if (names.Count == 0)
            {
                return "No ViewFamilyType elements exist in the document.";
            }
            return $"Available ViewFamilyType names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Builds the section view's bounding box from start/end/depthMm. The transform's X axis
        /// runs along the horizontal projection of the line from start to end, its Y axis is world up, and its Z axis (the view
        /// depth) is perpendicular to the line and horizontal. The box spans half the line's length
        /// to each side of the midpoint, extends half the line's length below the lower and above
        /// the higher endpoint, and is depthMm deep. A warning asks the caller to verify the
        /// resulting orientation.
        /// </summary>
        private BoundingBoxXYZ BuildSectionBoundingBox(SectionBoxInfo box, List<string> warnings)
        {
            XYZ start = JZPoint.ToXYZ(box.Start);
            XYZ end = JZPoint.ToXYZ(box.End);
            double depth = box.DepthMm / 304.8; // mm -> internal feet

            double lineLength = start.DistanceTo(end);
            if (lineLength < 1e-6)
            {
                throw new ArgumentException("create_view kind:'section' requires sectionBoxMm.start and .end to be distinct points.");
            }
            if (depth <= 0)
            {
                throw new ArgumentException("create_view kind:'section' requires sectionBoxMm.depthMm to be positive.");
            }

            XYZ inPlaneDir = new XYZ(end.X - start.X, end.Y - start.Y, 0);
            XYZ worldUp = XYZ.BasisZ;
            XYZ viewDir = inPlaneDir.CrossProduct(worldUp);
            if (viewDir.GetLength() < 1e-9)
            {
                throw new ArgumentException(
                    "create_view kind:'section' could not compute a section orientation - start/end define a " +
                    "perfectly vertical line, which is ambiguous for a horizontal crop-width axis.");
            }
            viewDir = viewDir.Normalize();
            inPlaneDir = inPlaneDir.Normalize();

            Transform transform = Transform.Identity;
            transform.Origin = (start + end) / 2;
            transform.BasisX = inPlaneDir;
            transform.BasisY = worldUp;
            transform.BasisZ = viewDir;

            double halfWidth = lineLength / 2;
            double halfHeight = lineLength / 2;
            double midZ = (start.Z + end.Z) / 2;
            double zMin = Math.Min(start.Z, end.Z) - midZ - halfHeight;
            double zMax = Math.Max(start.Z, end.Z) - midZ + halfHeight;

            var bbox = new BoundingBoxXYZ();
            bbox.Transform = transform;
            bbox.Min = new XYZ(-halfWidth, zMin, 0);
            bbox.Max = new XYZ(halfWidth, zMax, depth);

            warnings.Add(
                "section view bounding box orientation/depth-direction is a ~85% confidence, " +
                "un-Ring-2-verified construction (m5.1 brief API FACTS) - inspect the created section's " +
                "crop region in Revit and flip sectionBoxMm.start/end if the view direction looks backwards.");

            return bbox;
        }

        /// <summary>
        /// Resolves a single element by precedence: explicit id -> explicit name (case-insensitive)
        /// -> null when neither is given (caller decides whether null is itself fatal, e.g. a kind
        /// whose Create() needs this input, vs. a kind that doesn't require it). Throws
        /// ArgumentException (surfaced as Result{Success=false}) with a bounded candidate list for
        /// an explicit-but-missing/invalid reference - never returns null for a bad explicit ref.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                {
                    throw new ArgumentException(
                        $"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");
                }
                var byId = _doc.GetElement(new ElementId((long)idInt)) as T;
                if (byId == null)
                {
                    throw new ArgumentException($"No {label} found with id '{idStr}'. {CandidateList<T>()}");
                }
                return byId.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                var byName = new FilteredElementCollector(_doc).OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e => string.Equals(e.Name, nameStr, StringComparison.OrdinalIgnoreCase));
                if (byName == null)
                {
                    throw new ArgumentException($"No {label} named '{nameStr}'. {CandidateList<T>()}");
                }
                return byName.Id;
            }

            return null;
        }

        /// <summary>Produces a bounded (capped at <see cref="MaxCandidates"/>), distinct list of
        /// element names of type T for not-found error messages - so a caller (or LLM) can discover
        /// valid inputs without a second round-trip.</summary>
        private string CandidateList<T>() where T : Element
        {
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T))
                .Cast<T>()
                .Select(e => e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();

            if (names.Count == 0)
            {
                return $"No {typeof(T).Name} elements exist in the document.";
            }
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Waits until the Revit main thread finishes executing this handler.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>Human-readable name used in logs.</summary>
        public string GetName() => "Create View";
    }
}
