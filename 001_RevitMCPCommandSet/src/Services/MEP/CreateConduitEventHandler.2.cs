/*
 * Handles one conduit creation request through Revit's external-event mechanism, following the
 * same pattern as the cable-tray handler. SetParameters stores a ConduitCreationInfo and clears
 * the completion event. Execute resolves the conduit type and level, converts the level-relative
 * points to project feet, and either describes the planned conduit for a dry run or creates it and
 * sets its diameter in one transaction. The outcome always lands in Result, and the event is set
 * in a finally block so a waiting caller is released whether the run succeeded or threw.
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
    /// Creates a single Conduit from start/end points on a level, with an optional diameter.
    /// Points are converted from level-relative coordinates to project feet.
    /// </summary>
    public class CreateConduitEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Returned in Result on success and on failures after the transaction started, so the
        /// caller can tie the response to the Revit undo entry.
        /// </summary>
        private const string TransactionName = "MCP:create_conduit";
        /// <summary>
        /// Unsignalled between SetParameters and the end of Execute. WaitForCompletion returns true
        /// only after Execute's finally block sets it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Only assigned inside Execute. The _uiDoc and _doc accessors depend on it and would fail
        /// if a helper ran before Execute.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion() { _resetEvent.Reset(); }

        public ConduitCreationInfo ConduitData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(ConduitCreationInfo data)
        {
            ConduitData = data;
            // Resetting alongside storing the data keeps a stale signal from a previous request
            // from satisfying the next wait.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Becomes true right after tx.Start, before creation, so a failed Create still reports
            // transactionName even though the rollback undid everything.
            var transactionCommitted = false;
            try
            {
                // The null check is inside the try, so missing data produces a normal failure
                // Result and still releases the waiter.
                var info = ConduitData ?? throw new ArgumentNullException(nameof(ConduitData), "No conduit data provided");
                if (info.StartPoint == null || info.EndPoint == null)
                {
                    throw new ArgumentException("create_conduit requires both startPoint and endPoint.");
                }

                // Strict: no silent fallback.
                var typeId = ResolveByIdOrName<ConduitType>(
                    info.ConduitTypeId, info.ConduitTypeName, "ConduitType");
                // Both ConduitTypeId and ConduitTypeName were blank, because any bad value already
                // threw inside ResolveByIdOrName.
                if (typeId == null)
                {
                    throw new ArgumentException("create_conduit requires conduitTypeId or conduitTypeName - there is no default ConduitType. " +
                        CandidateList<ConduitType>());
                }

                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                {
                    throw new ArgumentException("create_conduit requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());
                }

                // The level was resolved as a Level, so the cast succeeds and the same level is
                // used for both points and for Conduit.Create.
                var level = _doc.GetElement(levelId) as Level;
                var start = LevelDatum.ToProjectFeet(info.StartPoint, level);
                var end = LevelDatum.ToProjectFeet(info.EndPoint, level);

                // The dry-run branch returns before any transaction, so the model is untouched and
                // sizeParamsFeet shows the diameter that would be set.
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
                            conduitTypeId = typeId.GetValue().ToString(),
                            levelId = levelId.GetValue().ToString(),
                            startPoint = new { x = start.X, y = start.Y, z = start.Z },
                            endPoint = new { x = end.X, y = end.Y, z = end.Z },
                            sizeParamsFeet = BuildSizeParamsFeet(info, warnings)
                        }
                    };
                    return;
                }

                // Creation and sizing share one transaction. The explicit RollBack before rethrow
                // leaves the document unchanged when either step throws.
                using (Transaction tx = new Transaction(_doc, TransactionName))
                {
                    tx.Start();
                    transactionCommitted = true;
                    try
                    {
                        Conduit conduit = CreateConduit(typeId, start, end, levelId);
                        if (conduit == null)
                        {
                            throw new InvalidOperationException("Conduit.Create returned null.");
                        }

                        // Diameter problems are reported as warnings and do not stop the commit,
                        // so the conduit can exist at its type's default size.
                        ApplySizing(conduit, info, warnings);

                        tx.Commit();
                        sw.Stop();
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { conduit.Id.GetValue().ToString() },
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
                // Runs after every path, including the dry-run return, so WaitForCompletion always
                // returns once Execute ends.
                _resetEvent.Set();
            }
        }

        private Conduit CreateConduit(ElementId conduitTypeId, XYZ start, XYZ end, ElementId levelId)
        {
            return Conduit.Create(_doc, conduitTypeId, start, end, levelId);
        }

        /// <summary>
        /// Applies the conduit's diameter (project feet) after creation by setting
        /// RBS_CONDUIT_DIAMETER_PARAM. Appends a "size not set" warning when the param is
        /// missing/read-only or when no diameter was requested.
        /// </summary>
        private void ApplySizing(Conduit conduit, ConduitCreationInfo info, List<string> warnings)
        {
            // Without a requested diameter the method returns before looking up any parameter,
            // leaving the size at the type default.
            if (!info.DiameterMm.HasValue)
            {
                warnings.Add("Conduit created but diameterMm was not provided; size left at the type default.");
                return;
            }

            try
            {
                // RBS_CONDUIT_DIAMETER_PARAM
                var diameterParam = conduit.get_Parameter((BuiltInParameter)(-1140123L));
                // A missing or read-only parameter is a warning, not an error, so the created
                // conduit is still committed.
                if (diameterParam == null || diameterParam.IsReadOnly)
                {
                    warnings.Add("RBS_CONDUIT_DIAMETER_PARAM not found or read-only on the new conduit; size left at the type default.");
                    return;
                }

                // Millimetres to feet. For example, 25 mm / 304.8 ≈ 0.082 ft.
                diameterParam.Set(info.DiameterMm.Value / 304.8);
            }
            catch (Exception ex)
            {
                warnings.Add($"Failed to set conduit diameter parameter: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirrors ApplySizing for dry runs without an element. It adds the same kind of
        /// missing-size warning and returns an empty object when diameterMm is absent.
        /// </summary>
        private static object BuildSizeParamsFeet(ConduitCreationInfo info, List<string> warnings)
        {
            if (!info.DiameterMm.HasValue)
            {
                warnings.Add("diameterMm was not provided; no size would be set.");
                return new { };
            }
            return new
            {
                diameterFeet = info.DiameterMm.Value / 304.8
            };
        }

        /// <summary>
        /// Same resolution rules as in the cable-tray handler. The id is tried first, then the
        /// name, and null is returned only when both are blank, so callers must treat null as
        /// "nothing given".
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Parsing uses int, so an id outside int range is rejected here before any
                // document lookup.
                if (!int.TryParse(idStr.Trim(), out int id))
                {
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                }
                // An id that exists but belongs to another class yields null from the as-cast and
                // is reported as not found.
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
                // The split needs a colon after index 0. For example, "EMT: Standard" gives
                // familyPart "EMT" and typePart "Standard".
                int colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                // Case-insensitive match on the element name, with the first hit in collector
                // order winning. A family part additionally requires an ElementType with that
                // FamilyName.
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
        /// Lists at most 20 distinct names in the same "Family: Type" form the resolver accepts, or
        /// says that none exist, so error messages show the caller valid inputs.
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
        /// False means the timeout elapsed before Execute finished. Result then may still hold the
        /// previous run's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Conduit";
        }
    }
}
