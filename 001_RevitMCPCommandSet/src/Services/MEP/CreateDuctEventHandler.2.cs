/*
 * Creates one straight duct between two points in the active Revit document, then sizes it. A
 * caller stores the request with SetParameters. Revit then calls Execute, and another thread
 * blocks in WaitForCompletion until Execute signals the shared ManualResetEvent in its finally
 * block, whether the run succeeded or failed. Execute resolves the system type, duct type and
 * level by id or name, and converts the endpoints with LevelDatum. It then either returns a
 * dry-run preview or creates the duct inside one transaction and applies sizing. Every outcome,
 * including errors and accumulated warnings, is published through Result as an anonymous object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>Places a straight rectangular/round air duct between two points, with size applied afterwards (Duct.Create takes none).</summary>
    public class CreateDuctEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignaled; SetParameters and ResetCompletion reset it, and only the finally
        /// block in Execute sets it, so each wait matches one Execute pass.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        /// <summary>
        /// These re-read the active document through _uiApp on every access, so they only work once
        /// Execute has assigned _uiApp.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        private const string TransactionName = "MCP:create_duct";

        public void ResetCompletion() => _resetEvent.Reset();
        public DuctCreationInfo DuctData { get; private set; }
        /// <summary>
        /// Holds an anonymous object whose shape differs between dry-run success, committed success
        /// and failure; callers read it after WaitForCompletion returns true.
        /// </summary>
        public object Result { get; private set; }

        public void SetParameters(DuctCreationInfo data)
        {
            // The request is only stored here; nothing is validated until Execute runs on Revit's
            // API thread.
            DuctData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Records whether Start was reached, so the failure result names the transaction only
            // when one was actually opened.
            bool transactionOpened = false;

            try
            {
                var data = DuctData ?? throw new ArgumentNullException(nameof(DuctData), "No duct data provided");

                // Checks run BEFORE any transaction: a failed precondition should not open+rollback a transaction.
                if (data.StartPoint == null || data.EndPoint == null)
                    throw new ArgumentException("create_duct requires both startPoint and endPoint.");

                // A system is considered supplied when either the id or the name is non-blank; an
                // id takes precedence in ResolveByIdOrName.
                bool systemSupplied = !string.IsNullOrWhiteSpace(data.SystemTypeId) || !string.IsNullOrWhiteSpace(data.SystemTypeName);
                ElementId systemTypeId = ElementId.InvalidElementId;
                if (systemSupplied)
                {
                    // A supplied but unresolvable value throws rather than returning null, so
                    // systemTypeId is a real element id on this branch.
                    systemTypeId = ResolveByIdOrName<MechanicalSystemType>(data.SystemTypeId, data.SystemTypeName, "MechanicalSystemType");
                }
                else
                {
                    // No system given: create the duct without a MEP system assignment rather than refusing to create it.
                    warnings.Add("No systemTypeId/systemTypeName provided; duct will be created without a MEP system assignment (ElementId.InvalidElementId).");
                }

                // Unlike the system type, duct type and level have no fallback: null means neither
                // id nor name was given, and the error lists up to 20 existing choices.
                var ductTypeId = ResolveByIdOrName<DuctType>(data.DuctTypeId, data.DuctTypeName, "DuctType");
                if (ductTypeId == null)
                    throw new ArgumentException("create_duct requires ductTypeId or ductTypeName - there is no default DuctType. " + CandidateList<DuctType>());

                var levelId = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level");
                if (levelId == null)
                    throw new ArgumentException("create_duct requires levelId or levelName - there is no default level. " + CandidateList<Level>());

                // The resolved level is passed to LevelDatum so both endpoints are converted
                // against the same level before creation.
                var level = _doc.GetElement(levelId) as Level;
                var start = LevelDatum.ToProjectFeet(data.StartPoint, level);
                var end = LevelDatum.ToProjectFeet(data.EndPoint, level);

                // Dry run stops after resolution and conversion: no transaction is opened and the
                // document is not changed, but the same ids, converted coordinates and intended
                // sizes are reported.
                if (data.DryRun)
                {
                    stopwatch.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        error = (string)null,
                        executionTimeMs = stopwatch.ElapsedMilliseconds,
                        warnings,
                        data = new
                        {
                            systemTypeId = systemSupplied ? systemTypeId.GetValue().ToString() : null,
                            ductTypeId = ductTypeId.GetValue().ToString(),
                            levelId = levelId.GetValue().ToString(),
                            startFeet = new { x = start.X, y = start.Y, z = start.Z },
                            endFeet = new { x = end.X, y = end.Y, z = end.Z },
                            sizeParams = BuildSizeParamsFeet(data, warnings),
                        }
                    };
                    return;
                }

                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionOpened = true;

                    try
                    {
                        // systemTypeId is still InvalidElementId here when no system was supplied,
                        // which creates the duct without a system assignment.
                        var duct = Duct.Create(_doc, systemTypeId, ductTypeId, levelId, start, end);
                        if (duct == null)
                            throw new InvalidOperationException("Duct.Create returned null.");

                        // ApplySizing catches its own exceptions and turns them into warnings, so
                        // a sizing problem does not roll back the created duct.
                        ApplySizing(duct, data, warnings);

                        transaction.Commit();
                        stopwatch.Stop();
                        Result = new
                        {
                            success = true,
                            data = new[] { duct.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            executionTimeMs = stopwatch.ElapsedMilliseconds,
                            warnings
                        };
                    }
                    catch (Exception)
                    {
                        // Undoes the partially created duct before rethrowing, so the outer catch
                        // builds the failure result for an unchanged document.
                        transaction.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    transactionName = transactionOpened ? TransactionName : null,
                    executionTimeMs = stopwatch.ElapsedMilliseconds,
                    warnings,
                };
            }
            finally
            {
                // Set in finally so a waiting caller is released even when validation, creation or
                // commit throws.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Applies the requested size to a freshly created duct whose size parameters start at the type default.
        /// Shape is inferred from the duct's OWN connector profile (post-DuctType), falling back to the declared
        /// <see cref="DuctCreationInfo.Shape"/> when the connector cannot be read.
        /// </summary>
        private void ApplySizing(Duct duct, DuctCreationInfo info, List<string> warnings)
        {
            // (1) Resolved shape, read off the created duct's own connector - authoritative over the declared shape.
            string resolvedShape = null;
            try
            {
                // Only the first connector is read; oval or other profiles map to null and fall
                // back to the declared shape.
                var connector = duct.ConnectorManager?.Connectors?.Cast<Connector>().FirstOrDefault();
                if (connector != null)
                    resolvedShape = connector.Shape switch
                    {
                        ConnectorProfileType.Round => "round",
                        ConnectorProfileType.Rectangular => "rect",
                        _ => null
                    };
            }
            catch (Exception ex)
            {
                warnings.Add("Could not read the new duct's connector shape; falling back to the declared shape. (" + ex.Message + ")");
            }

            var declaredShape = NormalizeShape(info.Shape);
            // A mismatch only produces a warning when both shapes are known; sizing always follows
            // the connector when it could be read.
            if (resolvedShape != null && declaredShape != null && resolvedShape != declaredShape)
                warnings.Add($"Declared shape '{info.Shape}' does not match the resolved DuctType's actual connector shape '{resolvedShape}'; sizing follows the actual shape.");

            // Example: declared "rect" with a round duct type gives resolvedShape "round", so the
            // diameter is used and any width and height are ignored.
            var shape = resolvedShape ?? declaredShape;

            try
            {
                if (shape == "round")
                {
                    // Only RBS_CURVE_DIAMETER applies here; no width/height probing for a genuinely round duct.
                    if (!info.DiameterMm.HasValue)
                    {
                        warnings.Add("Duct created but diameterMm was not provided for a round shape; size left at the type default.");
                        return;
                    }

                    var diameterParam = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                    if (diameterParam == null || diameterParam.IsReadOnly)
                        warnings.Add("RBS_CURVE_DIAMETER_PARAM not found or read-only on the new duct; size left at the type default.");
                    else
                        diameterParam.Set(info.DiameterMm.Value / 304.8);
                }
                else if (shape == "rect")
                {
                    // Width and height are applied independently; either one alone still counts as applied.
                    bool appliedAny = false;

                    // Width and height are each set only when present and writable; a failure on
                    // one does not stop the other.
                    if (info.WidthMm.HasValue)
                    {
                        var widthParam = duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                        if (widthParam != null && !widthParam.IsReadOnly)
                        {
                            widthParam.Set(info.WidthMm.Value / 304.8);
                            appliedAny = true;
                        }
                        else
                            warnings.Add("RBS_CURVE_WIDTH_PARAM not found or read-only on the new duct.");
                    }

                    if (info.HeightMm.HasValue)
                    {
                        var heightParam = duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                        if (heightParam != null && !heightParam.IsReadOnly)
                        {
                            heightParam.Set(info.HeightMm.Value / 304.8);
                            appliedAny = true;
                        }
                        else
                            warnings.Add("RBS_CURVE_HEIGHT_PARAM not found or read-only on the new duct.");
                    }

                    // The type-default warning appears only when neither dimension was set,
                    // whether they were missing or not writable.
                    if (!appliedAny)
                        warnings.Add("Duct created but widthMm/heightMm were not both provided for a rect shape; size left at the type default.");
                }
                else
                {
                    warnings.Add($"Could not determine round/rect shape for sizing (declared '{info.Shape}'); size left at the type default.");
                }
            }
            catch (Exception ex)
            {
                // Catches failures from Set, such as a value the duct type rejects, and keeps the
                // duct at whatever size it has reached.
                warnings.Add("Failed to set duct size parameters: " + ex.Message);
            }
        }

        /// <summary>Dry-run copy of the size that WOULD be applied, based on the declared shape only
        /// (no connector to read yet in dry-run; rect needs both width and height).</summary>
        private static object BuildSizeParamsFeet(DuctCreationInfo info, List<string> warnings)
        {
            // Unlike ApplySizing, the preview requires both width and height for rect; with only
            // one given it reports an empty size.
            var shape = NormalizeShape(info.Shape);
            if (shape == "round")
            {
                if (!info.DiameterMm.HasValue)
                {
                    warnings.Add("shape=round but diameterMm was not provided; no size would be set.");
                    return new { };
                }
                return new { diameter = info.DiameterMm.Value / 304.8 };
            }

            if (shape == "rect")
            {
                if (!info.WidthMm.HasValue || !info.HeightMm.HasValue)
                {
                    warnings.Add("shape=rect but widthMm/heightMm were not both provided; no size would be set.");
                    return new { };
                }
                // Example: 600 mm by 400 mm gives a width of about 1.9685 ft and a height of about
                // 1.3123 ft.
                var w = info.WidthMm.Value / 304.8;
                var h = info.HeightMm.Value / 304.8;
                return new { width = w, height = h };
            }

            // This also covers a null or blank shape, since NormalizeShape returns null for
            // anything but the two accepted words.
            warnings.Add($"shape '{info.Shape}' is neither 'round' nor 'rect'; sizing would be skipped.");
            return new { };
        }

        private static string NormalizeShape(string shape)
        {
            // Trimming and lowercasing accept inputs like " Round "; anything else, such as
            // "oval", becomes null.
            var s = shape?.Trim().ToLowerInvariant();
            return s == "round" || s == "rect" ? s : null;
        }

        /// <summary>Resolve an element by integer id or `Family: Type`/`Type` name. Throws if a provided value does not resolve; returns null only when neither was provided.</summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // An id wins over a name when both are given, and the name is then not checked at all.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // The id must parse as a 32-bit integer before it is widened to long for
                // ElementId.
                if (!int.TryParse(idStr.Trim(), out var id))
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");

                // The "as T" cast means an id that exists but belongs to another class is rejected
                // the same way as a missing id.
                var byId = _doc.GetElement(new ElementId((long)id)) as T;
                if (byId == null)
                    throw new ArgumentException($"No {label} found with id '{idStr}'. {CandidateList<T>()}");
                return byId.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();
                // Splits at the first colon only when it is not the first character. For example,
                // "Round Duct: Standard" gives family "Round Duct" and type "Standard", while
                // ":Standard" is matched whole as a type name.
                int colonIdx = nameStr.IndexOf(':');
                if (colonIdx > 0)
                {
                    familyPart = nameStr.Substring(0, colonIdx).Trim();
                    typePart = nameStr.Substring(colonIdx + 1).Trim();
                }

                var match = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        // Names compare case-insensitively, and the first element in collector
                        // order that matches wins if several share a name.
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)) return false;
                        if (familyPart != null)
                            return e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                        return true;
                    });

                if (match == null)
                    throw new ArgumentException($"No {label} named '{nameStr}'. {CandidateList<T>()}");
                return match.Id;
            }

            // Null is returned only when both inputs are blank; callers decide whether that is
            // allowed.
            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            // Types are shown as "Family: Type" so they can be pasted back as nameStr, and the
            // list is capped at 20 distinct entries to keep error messages short.
            var candidates = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => (e is ElementType et && !string.IsNullOrEmpty(et.FamilyName)) ? $"{et.FamilyName}: {e.Name}" : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();

            if (candidates.Count == 0)
                return $"No {typeof(T).Name} elements exist in the document.";
            return $"Available {typeof(T).Name} names (first {candidates.Count}): {string.Join(", ", candidates)}";
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false if Execute has not signaled within the timeout, which defaults to 10
            // seconds.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Duct";
        }
    }
}
