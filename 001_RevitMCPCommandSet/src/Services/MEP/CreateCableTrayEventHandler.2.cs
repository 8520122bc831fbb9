/*
 * Handles one cable-tray creation request through Revit's external-event mechanism. A caller
 * stores a CableTrayCreationInfo with SetParameters, raises the event, and blocks in
 * WaitForCompletion until Execute signals the shared ManualResetEvent. Execute checks the points
 * and resolves the tray type and the level by id or name through ResolveByIdOrName. It converts
 * both points with LevelDatum, then either reports the resolved values for a dry run or creates
 * and sizes the tray inside one named transaction. Every outcome, failures included, is written to
 * Result with success, elapsedMs and a warnings list that sizing appends to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Creates a single CableTray from start/end points on a level, with optional width and height.
    /// Points are converted from level-relative coordinates to project feet.
    /// </summary>
    public class CreateCableTrayEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Used as the Revit transaction name and returned in Result, so a caller can match the
        /// response to the undo entry it created.
        /// </summary>
        private const string TransactionName = "MCP:create_cable_tray";
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion clear it before a request, Execute
        /// sets it when it finishes, and WaitForCompletion blocks on it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Captured at the start of Execute. _uiDoc and _doc read through it, so they only work
        /// once Execute has run.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Re-arms the wait without replacing TrayData.
        /// </summary>
        public void ResetCompletion() { _resetEvent.Reset(); }

        public CableTrayCreationInfo TrayData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(CableTrayCreationInfo data)
        {
            TrayData = data;
            // Clearing the event here makes a later WaitForCompletion wait for the Execute that
            // uses this data, rather than returning at once on the previous run's signal.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Set as soon as the transaction starts, so a failure after that point still reports
            // the transaction name in the error Result even though its changes were rolled back.
            var transactionCommitted = false;
            try
            {
                // A missing TrayData throws like every other validation error, and the outer catch
                // turns it into a success=false Result.
                var info = TrayData ?? throw new ArgumentNullException(nameof(TrayData), "No cable tray data provided");
                if (info.StartPoint == null || info.EndPoint == null)
                {
                    throw new ArgumentException("create_cable_tray requires both startPoint and endPoint.");
                }

                // Strict: no silent fallback.
                var typeId = ResolveByIdOrName<CableTrayType>(
                    info.TrayTypeId, info.TrayTypeName, "CableTrayType");
                // Null here means both the id and the name were blank. A bad id or an unknown name
                // has already thrown with its own message and candidate list.
                if (typeId == null)
                {
                    throw new ArgumentException("create_cable_tray requires trayTypeId or trayTypeName - there is no default CableTrayType. " +
                        CandidateList<CableTrayType>());
                }

                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                {
                    throw new ArgumentException("create_cable_tray requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());
                }

                // Coordinates are level-relative.
                var level = _doc.GetElement(levelId) as Level;
                // Conversion happens before the dry-run branch, so a dry run reports the same
                // project-feet points a real run would pass to CableTray.Create.
                var start = LevelDatum.ToProjectFeet(info.StartPoint, level);
                var end = LevelDatum.ToProjectFeet(info.EndPoint, level);

                // A dry run ends after resolution. No transaction is opened, transactionName is
                // null, and the size that would be applied is reported in feet.
                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        transactionName = (string)null,
                        elapsedMs = sw.ElapsedMilliseconds,
                        warnings,
                        resolved = new
                        {
                            trayTypeId = typeId.GetValue().ToString(),
                            levelId = levelId.GetValue().ToString(),
                            startPoint = new { x = start.X, y = start.Y, z = start.Z },
                            endPoint = new { x = end.X, y = end.Y, z = end.Z },
                            sizeParamsFeet = BuildSizeParamsFeet(info, warnings)
                        }
                    };
                    return;
                }

                // The inner catch rolls back explicitly before rethrowing, so the outer catch
                // builds the failure Result with nothing committed.
                using (Transaction tx = new Transaction(_doc, TransactionName))
                {
                    tx.Start();
                    transactionCommitted = true;
                    try
                    {
                        CableTray tray = CreateCableTray(typeId, start, end, levelId);
                        if (tray == null)
                        {
                            throw new InvalidOperationException("CableTray.Create returned null.");
                        }

                        // Sizing runs in the same transaction after creation. Its problems become
                        // warnings, not exceptions, so a tray whose size could not be applied is
                        // still committed.
                        ApplySizing(tray, info, warnings);

                        tx.Commit();
                        sw.Stop();
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { tray.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            elapsedMs = sw.ElapsedMilliseconds,
                            warnings
                        };
                    }
                    catch (Exception)
                    {
                        tx.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    transactionName = transactionCommitted ? TransactionName : (string)null,
                    elapsedMs = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Signalled on success, dry run and failure alike, so an exception in Execute
                // never leaves WaitForCompletion waiting out its timeout.
                _resetEvent.Set();
            }
        }

        private CableTray CreateCableTray(ElementId trayTypeId, XYZ start, XYZ end, ElementId levelId)
        {
            return CableTray.Create(_doc, trayTypeId, start, end, levelId);
        }

        /// <summary>
        /// Applies the cable tray's width/height (project feet) after creation.
        /// Adds a warning for each parameter that is missing, read-only or fails to set,
        /// and a "size left at the type default" warning when no size was provided.
        /// </summary>
        private void ApplySizing(CableTray tray, CableTrayCreationInfo info, List<string> warnings)
        {
            // Records whether either size parameter was actually written.
            var set = false;

            if (info.WidthMm.HasValue)
            {
                try
                {
                    // RBS_CABLETRAY_WIDTH_PARAM
                    var widthParam = tray.get_Parameter((BuiltInParameter)(-1140122L));
                    if (widthParam != null && !widthParam.IsReadOnly)
                    {
                        // Input is in millimetres and the parameter takes feet. For example, 300
                        // mm / 304.8 ≈ 0.984 ft.
                        widthParam.Set(info.WidthMm.Value / 304.8);
                        set = true;
                    }
                    else
                    {
                        warnings.Add("RBS_CABLETRAY_WIDTH_PARAM not found or read-only on the new cable tray.");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add($"Failed to set cable tray width parameter: {ex.Message}");
                }
            }

            if (info.HeightMm.HasValue)
            {
                try
                {
                    // RBS_CABLETRAY_HEIGHT_PARAM
                    var heightParam = tray.get_Parameter((BuiltInParameter)(-1140121L));
                    if (heightParam != null && !heightParam.IsReadOnly)
                    {
                        heightParam.Set(info.HeightMm.Value / 304.8);
                        set = true;
                    }
                    else
                    {
                        warnings.Add("RBS_CABLETRAY_HEIGHT_PARAM not found or read-only on the new cable tray.");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add($"Failed to set cable tray height parameter: {ex.Message}");
                }
            }

            // The default-size warning appears only when neither width nor height was requested. A
            // size that was requested but not applied already has its own warning above.
            if (!set && !info.WidthMm.HasValue && !info.HeightMm.HasValue)
            {
                warnings.Add("Cable tray created but widthMm/heightMm were not provided; size left at the type default.");
            }
        }

        /// <summary>
        /// Dry-run counterpart of ApplySizing that computes feet values without touching any
        /// element. For example, widthMm 600 gives widthFeet ≈ 1.969, and heightFeet is null when
        /// heightMm is absent.
        /// </summary>
        private static object BuildSizeParamsFeet(CableTrayCreationInfo info, List<string> warnings)
        {
            bool provided = info.WidthMm.HasValue || info.HeightMm.HasValue;
            if (!provided)
            {
                warnings.Add("widthMm/heightMm were not provided; no size would be set.");
                // An empty object keeps sizeParamsFeet present in the dry-run Result even when no
                // size was given.
                return new { };
            }
            return new
            {
                widthFeet = info.WidthMm.HasValue ? (double?)(info.WidthMm.Value / 304.8) : null,
                heightFeet = info.HeightMm.HasValue ? (double?)(info.HeightMm.Value / 304.8) : null
            };
        }

        /// <summary>
        /// A non-blank id takes priority over the name. Unparseable ids, ids of missing or
        /// wrong-class elements, and unmatched names all throw with CandidateList&lt;T&gt;
        /// appended, and null is returned only when both inputs are blank.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Only int-sized ids parse. The value is then widened to long for the ElementId
                // constructor.
                if (!int.TryParse(idStr.Trim(), out int id))
                {
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                }
                // The as-cast means an element that exists but is not a T counts as not found.
                var element = _doc.GetElement(new ElementId((long)id)) as T;
                if (element == null)
                {
                    throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
                }
                return element.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();
                // A colon after the first character splits "Family: Type". For example, "Ladder:
                // Tray 1" gives familyPart "Ladder" and typePart "Tray 1", while no colon or a
                // leading colon keeps the whole trimmed string as the type name.
                int colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                // Comparison ignores case and the first element in collector order wins. With a
                // family part, only ElementType instances whose FamilyName also matches qualify,
                // so a family-qualified name never matches a Level.
                var match = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e =>
                    {
                        if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                        if (familyPart != null)
                        {
                            return e is ElementType et && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                        }
                        return true;
                    });

                if (match == null)
                {
                    throw new ArgumentException($"No {label} named '{nameStr}'. " + CandidateList<T>());
                }
                return match.Id;
            }

            return null;
        }

        /// <summary>
        /// Builds the hint added to resolution errors: up to 20 distinct names, prefixed with
        /// "FamilyName: " for types that have one, which is the same form the name parser accepts.
        /// </summary>
        private string CandidateList<T>() where T : Element
        {
            var candidates = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName) ? $"{et.FamilyName}: {e.Name}" : e.Name)
                .Where(n => !string.IsNullOrEmpty(n)).Distinct().Take(20).ToList();

            if (candidates.Count == 0)
            {
                return $"No {typeof(T).Name} elements exist in the document.";
            }
            return $"Available {typeof(T).Name} names (first {candidates.Count}): {string.Join(", ", candidates)}";
        }

        /// <summary>
        /// Returns false if Execute has not signalled within the timeout, 10 s by default. Result
        /// is not cleared between runs, so it may still hold an earlier request's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Cable Tray";
        }
    }
}
