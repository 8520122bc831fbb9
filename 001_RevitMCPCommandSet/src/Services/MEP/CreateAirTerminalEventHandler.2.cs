/*
 * Places one air terminal family instance at a requested point and level, then optionally links
 * one of its connectors to a free connector on a chosen duct. A caller stores the request with
 * SetParameters, and Revit later runs Execute on its own thread while the caller blocks in
 * WaitForCompletion on a shared ManualResetEvent. Execute validates and resolves everything
 * (connect mode, family type, level, duct) before any transaction, so bad input fails with a
 * candidate list and leaves the model untouched. Inside a single transaction it places, offsets,
 * rotates and connects. Soft problems are collected as warnings, and every outcome is written to
 * Result as an anonymous object before the event is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using JZPoint = RevitMCPCommandSet.Models.Common.JZPoint;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// EXTERNAL EVENT HANDLER: create_air_terminal - place a Mechanical Duct Terminal (air terminal) and optionally
    /// connect it to a duct.
    ///
    /// ALGORITHM (connect:'direct'):
    ///   1. resolve the level and the air terminal family type by name or id, with candidates listed in the
    ///      error - NEVER a silent default.
    ///   2. resolve the target duct by connectToDuctId; if absent or not found, error out before ANY transaction opens.
    ///   3. After placement, read the placed instance's ConnectorManager and match each of its connectors against
    ///      each of the duct's FREE connectors by Domain, then by closest-origin distance.
    ///   4. If a pair is within ~1mm, call terminalConnector.ConnectTo(ductConnector) inside the same transaction.
    ///      This is a LOGICAL connection only; no physical fitting geometry is placed.
    ///   5. If NO pair is within tolerance, DO NOT connect - return success with a `warnings` entry naming the
    ///      closest-pair distance found. The terminal placement itself still commits, unconnected.
    ///   6. connect:"flex" is rejected with a clear "deferred" error rather than silently ignored.
    /// </summary>
    public class CreateAirTerminalEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Clears the completion signal so a following WaitForCompletion blocks until the next
        /// Execute sets it again.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// The pending request, written by SetParameters and read by Execute; a null value makes
        /// Execute fail with an ArgumentNullException message.
        /// </summary>
        public AirTerminalCreationInfo TerminalData { get; private set; }
        /// <summary>
        /// Anonymous result object that Execute builds on every path: success, dry-run preview or
        /// failure, each carrying executionTimeMs and warnings.
        /// </summary>
        public object Result { get; private set; }

        private const string TransactionName = "MCP:create_air_terminal";

        // Revit's internal length unit is decimal feet; the MCP contract is millimetres.
        private const double FeetToMm = 304.8;
        // Tolerance for "coincident" connector endpoints: 1mm expressed in feet.
        private const double CoincidenceToleranceFeet = 1.0 / FeetToMm;
        // Candidate-list cap for "did you mean:" error messages.
        private const int MaxCandidates = 20;

        /// <summary>
        /// Set at the start of Execute; _uiDoc and _doc read through it, so the resolution and
        /// placement helpers only work once Execute has run.
        /// </summary>
        private UIApplication _uiApp;
        /// <summary>
        /// Starts unsignalled; it is reset by SetParameters and ResetCompletion and set in
        /// Execute's finally block, which releases the waiting caller.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Re-evaluated on every access, so each helper sees whichever document is active while
        /// Execute runs.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Stores the request and clears the signal; it must be called before the external event is
        /// raised, or WaitForCompletion may return at once on a stale signal.
        /// </summary>
        public void SetParameters(AirTerminalCreationInfo data)
        {
            TerminalData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Validation and resolution run first and may throw before any transaction, so such
        /// failures report a null transactionName. Only the placement steps run inside the
        /// transaction.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Lets the failure result report the transaction name only when a transaction was
            // actually started.
            bool transactionOpened = false;
            try
            {
                var data = TerminalData ?? throw new ArgumentNullException(nameof(TerminalData), "No air terminal data provided");
                if (data.XyzPoint == null)
                {
                    throw new ArgumentException("create_air_terminal requires xyzPoint.");
                }

                // Throws for 'flex' or any unknown value. It does this before the family type or
                // level is resolved, so an invalid mode is reported first.
                string connectMode = NormalizeConnect(data.Connect);
                if (connectMode == "direct" && string.IsNullOrWhiteSpace(data.ConnectToDuctId))
                {
                    throw new ArgumentException("create_air_terminal requires connectToDuctId when connect is 'direct'.");
                }

                // The family type is resolved before the level, so when both are bad the caller
                // sees the family-type error.
                var familySymbol = ResolveAirTerminalSymbol(data.FamilyTypeId, data.FamilyTypeName);
                // Returns null only when neither levelId nor levelName is given. An id or name
                // that does not match throws inside the resolver with its own candidate list.
                var levelId = ResolveByIdOrName<Level>(data.LevelId, data.LevelName, "Level");
                if (levelId == null)
                {
                    throw new ArgumentException("create_air_terminal requires levelId or levelName - there is no default level. " + CandidateList<Level>());
                }
                // The resolver already returned an id for a Level, so this cast guards against an
                // id that no longer maps back to a Level element.
                var level = _doc.GetElement(levelId) as Level
                    ?? throw new InvalidOperationException($"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");

                // ResolveConnectDuct throws cleanly (with a candidate list) before any transaction opens if the
                // duct id is bad.
                DuctConnectInfo ductInfo = connectMode == "direct"
                    ? ResolveConnectDuct(data.ConnectToDuctId)
                    : null;

                // The placement point is computed before the dry-run branch so the preview can
                // report the same coordinates a real run would use.
                var xyz = JZPoint.ToXYZ(data.XyzPoint);

                // A dry run has already passed every resolution step, so a successful preview
                // means the real call would get past validation. No transaction is opened and
                // nothing is written to the model.
                if (data.DryRun)
                {
                    sw.Stop();
                    // In the preview, connectMode is a boolean that is true only for 'direct'.
                    // wouldConnectToDuctId is null for 'none', because ductInfo stays null in that
                    // case.
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        error = (string)null,
                        executionTimeMs = sw.ElapsedMilliseconds,
                        warnings,
                        preview = new
                        {
                            wouldUseFamilySymbolId = familySymbol.Id.GetValue().ToString(),
                            wouldUseLevelId = levelId.GetValue().ToString(),
                            wouldConnectToDuctId = ductInfo?.DuctId,
                            placementPoint = new { x = xyz.X, y = xyz.Y, z = xyz.Z },
                            connectMode = connectMode == "direct"
                        }
                    };
                    return;
                }

                using (Transaction tx = new Transaction(_doc, TransactionName))
                {
                    tx.Start();
                    // Set right after Start, so any exception from this point on reports the
                    // transaction name in the failure result.
                    transactionOpened = true;
                    try
                    {
                        // An inactive family type cannot be placed as an instance; activating it
                        // inside the transaction makes it usable.
                        if (!familySymbol.IsActive)
                        {
                            familySymbol.Activate();
                        }

                        FamilyInstance newInstance = _doc.Create.NewFamilyInstance(xyz, familySymbol, level, StructuralType.NonStructural);
                        if (newInstance == null)
                        {
                            throw new InvalidOperationException("doc.Create.NewFamilyInstance returned null.");
                        }

                        // Regenerate BEFORE elevation/rotation/connect logic runs: everything this tool does after
                        // placement depends on the element actually existing as a fully-computed instance.
                        _doc.Regenerate();

                        // Elevation is written through instance parameters rather than the
                        // placement point. It has to run on the regenerated instance, so its
                        // parameters exist.
                        ApplyElevation(newInstance, data.XyzPoint, warnings);

                        // This second regeneration makes the new offset take effect before
                        // rotation and connector matching, which read connector origins in model
                        // coordinates.
                        _doc.Regenerate();

                        // Rotation runs after the elevation is settled. The axis is vertical
                        // through xyz, so changing the height does not move the axis.
                        ApplyRotation(newInstance, data.RotationDeg, xyz, warnings);

                        // A failed connection never throws. It only adds a warning, so the placed
                        // terminal still commits unconnected.
                        if (connectMode == "direct")
                        {
                            TryConnectToDuct(newInstance, ductInfo, warnings);
                        }
                        else
                        {
                            warnings.Add("placed unconnected (connect:'none').");
                        }

                        // Commit is checked explicitly because a non-Committed status returns
                        // normally rather than throwing.
                        TransactionStatus commitStatus = tx.Commit();
                        if (commitStatus != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(
                                $"Transaction '{TransactionName}' did not commit (status: {commitStatus}); the air terminal was not placed.");
                        }

                        sw.Stop();
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { newInstance.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            executionTimeMs = sw.ElapsedMilliseconds,
                            warnings
                        };
                    }
                    catch
                    {
                        // After a failed Commit the status is no longer Started, so no rollback is
                        // attempted. Any exception thrown earlier in the block finds the
                        // transaction still Started and rolls it back.
                        if (tx.GetStatus() == TransactionStatus.Started)
                        {
                            tx.RollBack();
                        }
                        // Rethrowing hands the exception to the outer catch, which builds the
                        // failure result; the placement is then not in the model.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Warnings gathered before the failure, such as an elevation or rotation warning,
                // are returned alongside the error.
                Result = new
                {
                    success = false,
                    error = ex.Message,
                    transactionName = transactionOpened ? TransactionName : (string)null,
                    executionTimeMs = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Runs on every path, including dry run and failure, so a caller waiting in
                // WaitForCompletion is always released.
                _resetEvent.Set();
            }
        }

        // =============================================================================
        // Resolution
        // =============================================================================

        /// <summary>
        /// Supported values are 'direct' and 'none' (the default when empty); 'flex' is rejected as deferred.
        /// 'none' places the terminal with no connection attempted at all.
        /// </summary>
        private static string NormalizeConnect(string connect)
        {
            // Empty or whitespace input means 'none'. Other input is trimmed and lower-cased, so "
            // Direct " becomes "direct".
            string normalized = string.IsNullOrWhiteSpace(connect) ? "none" : connect.Trim().ToLowerInvariant();
            // 'flex' gets its own message and is checked before the generic supported-values
            // check.
            if (normalized == "flex")
            {
                throw new ArgumentException(
                    "connect:'flex' is DEFERRED in create_air_terminal - docs/03 §1's M2.4 AMENDED block (19 Jul 2026): "
                    + "create_flex_duct does not exist yet (M2.1 REPORT claim 4, ~78%, the lowest-confidence Create "
                    + "signature in the whole MEP verdict table). Supported values: 'direct', 'none'.");
            }
            // Only 'direct' and 'none' pass; the error echoes the caller's original, unnormalized
            // value.
            if (normalized != "direct" && normalized != "none")
            {
                throw new ArgumentException(
                    $"create_air_terminal requires connect to be 'direct' or 'none' (got '{connect}'). "
                    + "'flex' is deferred - see docs/03 §1's M2.4 AMENDED block.");
            }
            return normalized;
        }

        /// <summary>
        /// Air terminals are FamilySymbols under BuiltInCategory.OST_DuctTerminal.
        ///
        /// Resolution: by id if given; otherwise by type name, then by "Family: Type", then by bare family name.
        /// A family name with more than one loaded type is ambiguous and is reported as an error rather than guessed.
        /// </summary>
        private FamilySymbol ResolveAirTerminalSymbol(string idStr, string nameStr)
        {
            // The duct-terminal types are collected once and used both for matching and for the
            // candidate list in every error below.
            List<FamilySymbol> candidates = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_DuctTerminal)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // The id must parse as a 32-bit integer. A non-numeric value fails here rather
                // than at the element lookup.
                if (!int.TryParse(idStr.Trim(), out int idInt))
                {
                    throw new ArgumentException(
                        $"familyTypeId '{idStr}' is not a valid integer element id. {CandidateSymbolNames(candidates)}");
                }
                // The lookup runs only within the collected duct-terminal types, so an id that
                // points at a valid element of another category is still reported as not found.
                var fs = candidates.FirstOrDefault(s => s.Id == new ElementId((long)idInt));
                if (fs == null)
                {
                    throw new ArgumentException(
                        $"No air terminal FamilySymbol (category OST_DuctTerminal) found with id '{idStr}'. {CandidateSymbolNames(candidates)}");
                }
                return fs;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string wanted = nameStr.Trim();
                // Match order: an exact type name first (case-insensitive), then "Family: Type",
                // then a bare family name. When several families share a type name, the first in
                // collector order wins. For example, "Supply Diffuser: 600x600" misses the first
                // test and matches the second.
                var exactType = candidates.FirstOrDefault(s =>
                    string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase));
                if (exactType != null)
                {
                    return exactType;
                }
                var exactFamilyAndType = candidates.FirstOrDefault(s =>
                    string.Equals($"{s.FamilyName}: {s.Name}", wanted, StringComparison.OrdinalIgnoreCase));
                if (exactFamilyAndType != null)
                {
                    return exactFamilyAndType;
                }
                // A family name is accepted only when exactly one of its types is loaded, which
                // avoids an arbitrary pick among sizes.
                var familyMatches = candidates
                    .Where(s => string.Equals(s.FamilyName, wanted, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (familyMatches.Count == 1)
                {
                    return familyMatches[0];
                }
                // The message lists at most MaxCandidates type names of that family, so the caller
                // can retry with an exact type.
                if (familyMatches.Count > 1)
                {
                    throw new ArgumentException(
                        $"familyTypeName '{wanted}' is a FAMILY name with {familyMatches.Count} loaded types, so it "
                        + $"is ambiguous and this tool will not pick one. Pass one of these type names, or "
                        + $"\"{wanted}: <type>\": " + string.Join(", ", familyMatches.Select(s => s.Name).Take(MaxCandidates)));
                }
                throw new ArgumentException(
                    $"No air terminal FamilySymbol matches '{wanted}' by type name, by \"Family: Type\", or by family "
                    + $"name (category OST_DuctTerminal). {CandidateSymbolNames(candidates)}");
            }

            // Reached only when both id and name are blank: there is deliberately no fallback
            // type.
            throw new ArgumentException(
                "create_air_terminal requires familyTypeId or familyTypeName - there is no default air terminal "
                + "family type. " + CandidateSymbolNames(candidates));
        }

        /// <summary>
        /// Builds a suffix for error messages in the "Family: Type" form, which the name resolver
        /// accepts verbatim at its second match stage.
        /// </summary>
        private static string CandidateSymbolNames(List<FamilySymbol> candidates)
        {
            // Unnamed types are skipped and duplicates removed. The cap of 20 is applied after
            // de-duplication, so "first N" counts distinct entries.
            var names = candidates
                .Where(s => !string.IsNullOrEmpty(s.Name))
                .Select(s => $"{s.FamilyName}: {s.Name}")
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            if (names.Count <= 0)
            {
                return "No FamilySymbol elements exist under category OST_DuctTerminal in the document.";
            }
            return $"Available air terminal (OST_DuctTerminal) types as \"Family: Type\" (first {names.Count}), "
                + $"any of which is accepted verbatim: {string.Join(" | ", names)}";
        }

        /// <summary>
        /// Shared resolver by id or by name ("Family: Type" or bare name); neither given = return null (the caller
        /// decides whether "absent" is an error).
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            // Shared by any Element type T. The id path checks only that the element casts to T.
            // The name path returns the first element of type T whose name matches.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out int idInt))
                {
                    throw new ArgumentException(label + $"Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                }
                // The `as T` cast turns an element of the wrong class into null, so it is reported
                // the same way as an id that does not exist.
                var element = _doc.GetElement(new ElementId((long)idInt)) as T;
                if (element == null)
                {
                    throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
                }
                return element.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                // A colon at position 1 or later splits the name into a family part and a type
                // part. A leading colon leaves the whole trimmed string as the type part.
                string familyPart = null;
                string typePart = nameStr.Trim();
                int sep = nameStr.IndexOf(':');
                if (sep > 0)
                {
                    familyPart = nameStr.Substring(0, sep).Trim();
                    typePart = nameStr.Substring(sep + 1).Trim();
                }
                // With a family part, only ElementType instances can match, because the FamilyName
                // check needs them. Without one, the element's Name alone must match, ignoring
                // case.
                var match = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e =>
                        string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)
                        && (familyPart == null
                            || (e is ElementType et
                                && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));
                if (match == null)
                {
                    throw new ArgumentException(
                        $"No {label} named '{nameStr}'. " + CandidateList<T>());
                }
                return match.Id;
            }

            // Returning null instead of throwing lets each caller decide whether a missing value
            // is an error; Execute treats a missing level as one.
            return null;
        }

        /// <summary>
        /// Element types show as "Family: Type" and other elements by bare name. Empty names are
        /// dropped and the list is capped at MaxCandidates after de-duplication.
        /// </summary>
        private string CandidateList<T>() where T : Element
        {
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e =>
                {
                    var et = e as ElementType;
                    return (et != null && !string.IsNullOrEmpty(et.FamilyName)) ? $"{et.FamilyName}: {e.Name}" : e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            if (names.Count <= 0)
            {
                return $"No {typeof(T).Name} elements exist in the document.";
            }
            return $"Available {typeof(T).Name} names (first {names.Count}): " + string.Join(", ", names);
        }

        /// <summary>
        /// Carries the resolved duct out of the pre-transaction validation, together with the
        /// caller's id string for warning messages.
        /// </summary>
        private class DuctConnectInfo
        {
            public string DuctId;
            public Duct Duct;
        }

        /// <summary>
        /// Repeats the blank-id check that Execute already makes, so the resolver also stands on
        /// its own.
        /// </summary>
        private DuctConnectInfo ResolveConnectDuct(string ductId)
        {
            if (string.IsNullOrWhiteSpace(ductId))
            {
                throw new ArgumentException("create_air_terminal requires connectToDuctId when connect is 'direct'.");
            }
            if (!int.TryParse(ductId.Trim(), out int idInt))
            {
                throw new ArgumentException(
                    $"connectToDuctId '{ductId}' is not a valid integer element id. " + CandidateDuctIds());
            }
            // A non-Duct element with this id casts to null and is reported as missing, with the
            // available duct ids.
            var duct = _doc.GetElement(new ElementId((long)idInt)) as Duct;
            if (duct == null)
            {
                throw new ArgumentException($"No Duct element found with id '{ductId}'. " + CandidateDuctIds());
            }
            return new DuctConnectInfo { DuctId = ductId, Duct = duct };
        }

        private string CandidateDuctIds()
        {
            // Lists up to MaxCandidates duct ids in collector order; it is used only to build
            // error text.
            var ids = new FilteredElementCollector(_doc).OfClass(typeof(Duct)).Cast<Duct>()
                .Select(d => d.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();
            if (ids.Count <= 0)
            {
                return "No Duct elements exist in the document.";
            }
            return $"Available Duct element ids (first {ids.Count}): " + string.Join(", ", ids);
        }

        // =============================================================================
        // Placement adjustments
        // =============================================================================

        /// <summary>
        /// xyzPoint.z is an offset in millimetres ABOVE the resolved level. It is applied after placement by writing
        /// the instance's free-host-offset or elevation parameter (converted to feet). If neither parameter accepts
        /// the value, the instance stays at its family's default offset and a warning is returned instead of
        /// throwing.
        /// </summary>
        private void ApplyElevation(FamilyInstance instance, JZPoint xyzPointMm, List<string> warnings)
        {
            // Execute rejects a null XyzPoint earlier, so this guard only matters for another
            // caller.
            if (xyzPointMm == null)
            {
                return;
            }
            // Converts the millimetre offset to Revit's internal feet, e.g. 2700mm / 304.8 ≈ 8.858
            // ft.
            double zFeet = xyzPointMm.Z / FeetToMm;
            // Tries the free-host offset first, then the elevation parameter. It stops at the
            // first one that accepts the value, so at most one is written.
            foreach (BuiltInParameter bip in new[]
                     {
                         BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM,
                         BuiltInParameter.INSTANCE_ELEVATION_PARAM
                     })
            {
                Parameter p = instance.get_Parameter(bip);
                if (p != null && !p.IsReadOnly)
                {
                    try
                    {
                        // Set returning false or throwing falls through to the next candidate
                        // parameter instead of aborting placement.
                        if (p.Set(zFeet))
                        {
                            return;
                        }
                    }
                    catch
                    {
                        // try the next candidate parameter
                    }
                }
            }
            // Reached only if no candidate parameter was writable and accepted the value. The
            // level name falls back to "?" when the instance has no valid level.
            warnings.Add(
                $"Could not set the terminal's elevation to {xyzPointMm.Z}mm above level "
                + $"'{(instance.LevelId != ElementId.InvalidElementId && _doc.GetElement(instance.LevelId) != null ? _doc.GetElement(instance.LevelId).Name : "?")}' "
                + "(neither INSTANCE_FREE_HOST_OFFSET_PARAM nor INSTANCE_ELEVATION_PARAM was writable). The terminal "
                + "is placed at its family's DEFAULT offset instead, which is very likely NOT the height you asked "
                + "for - check it in Revit before relying on any connection to it.");
        }

        /// <summary>
        /// Rotates the placed instance about the vertical axis through its placement point. A failure is reported
        /// as a warning and the terminal keeps its default orientation.
        /// </summary>
        private void ApplyRotation(FamilyInstance instance, double? rotationDeg, XYZ placementXYZ, List<string> warnings)
        {
            // Null and exactly zero both skip the rotation, so no rotation is ever applied for 0
            // degrees.
            if (!rotationDeg.HasValue || rotationDeg.Value == 0)
            {
                return;
            }
            try
            {
                // A unit-length vertical line through the placement point; RotateElement uses it
                // as the axis, so the terminal turns in place.
                Line axis = Line.CreateBound(placementXYZ, placementXYZ + XYZ.BasisZ);
                // Degrees to radians, e.g. 90 → π/2 ≈ 1.5708. A positive value rotates
                // counter-clockwise seen from above.
                double rotationRad = rotationDeg.Value * Math.PI / 180.0;
                ElementTransformUtils.RotateElement(_doc, instance.Id, axis, rotationRad);
            }
            catch (Exception ex)
            {
                warnings.Add($"Failed to apply rotationDeg {rotationDeg.Value}: {ex.Message}. Terminal placed at the "
                    + "requested location with its default (unrotated) orientation.");
            }
        }

        // =============================================================================
        // Connection
        // =============================================================================

        /// <summary>
        /// Pairs the terminal's connectors with the duct's free connectors of the same Domain and picks the closest
        /// pair. The pair is connected with Connector.ConnectTo only if it is within CoincidenceToleranceFeet;
        /// otherwise the terminal is left unconnected and a warning explains why. Any failure here is reported as a
        /// warning, never thrown.
        ///
        /// This is a LOGICAL connection only: no physical fitting geometry is created. A warning is added when the
        /// connected connectors do not face each other, so a needed physical junction (create_duct_fitting
        /// kind:"tap") is visible to the caller.
        /// </summary>
        private void TryConnectToDuct(FamilyInstance terminal, DuctConnectInfo ductInfo, List<string> warnings)
        {
            List<Connector> terminalConnectors;
            try
            {
                // Any null link in the chain yields a null list, which is handled below as "no
                // connectors" rather than as an exception.
                terminalConnectors = terminal.MEPModel?.ConnectorManager?.Connectors?.Cast<Connector>().ToList();
            }
            catch (Exception ex)
            {
                warnings.Add($"connect:'direct' requested but reading the placed terminal's MEPModel/ConnectorManager threw ({ex.Message}); placed unconnected.");
                return;
            }

            // A family without connectors cannot be connected, so the terminal stays placed and
            // unconnected.
            if (terminalConnectors == null || terminalConnectors.Count == 0)
            {
                warnings.Add("connect:'direct' requested but the placed FamilyInstance has no MEPModel/ConnectorManager "
                    + "connectors (this family may not be a connector-based MEP air terminal family, M2.1 REPORT claim 5 "
                    + "~80-90%); placed unconnected.");
                return;
            }

            // Only duct connectors that are not yet connected are candidates. A duct whose ends
            // are both already joined therefore gives an empty list.
            List<Connector> ductConnectors = ductInfo.Duct.ConnectorManager?.Connectors?
                .Cast<Connector>().Where(c => !c.IsConnected).ToList() ?? new List<Connector>();
            if (ductConnectors.Count == 0)
            {
                warnings.Add($"connect:'direct' requested but duct '{ductInfo.DuctId}' has no free (unconnected) "
                    + "connectors; placed unconnected - route with create_duct_fitting kind:'tap' or move the terminal.");
                return;
            }

            Connector bestTerminalConnector = null;
            Connector bestDuctConnector = null;
            // Starting at double.MaxValue means any same-Domain pair becomes the first best. If no
            // pair shares a Domain, the best pair stays null.
            const double closestSearchInit = double.MaxValue;
            double bestDistance = closestSearchInit;

            foreach (Connector tc in terminalConnectors)
            {
                foreach (Connector dc in ductConnectors)
                {
                    if (tc.Domain != dc.Domain)
                    {
                        continue;
                    }
                    double distance = tc.Origin.DistanceTo(dc.Origin);
                    // The comparison is strictly less-than, so on a tie the first pair found in
                    // enumeration order is kept.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestTerminalConnector = tc;
                        bestDuctConnector = dc;
                    }
                }
            }

            // The tolerance is 1/304.8 ≈ 0.00328 ft. A best distance of 0.01 ft (3.048mm) exceeds
            // it and leaves the terminal unconnected with a warning.
            if (bestTerminalConnector == null || bestDistance > CoincidenceToleranceFeet)
            {
                // When no pair was found, bestDistance is still double.MaxValue. The resulting
                // number is not shown, because distanceText uses the "no same-Domain" branch
                // instead.
                double distanceMm = bestDistance * FeetToMm;
                string distanceText = bestTerminalConnector == null
                    ? "no same-Domain free connector exists on the target duct"
                    : $"the closest terminal/duct connector pair is {distanceMm:F3}mm apart "
                      + $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F3}mm) - not coincident";
                string hint;
                if (bestTerminalConnector == null)
                {
                    hint = "route with create_duct_fitting kind:'tap', or target a duct that has a free connector";
                }
                else if (distanceMm > 100)
                {
                    hint = "a gap this large is a PLACEMENT error, not a tolerance one - check that the terminal's "
                        + "xyzPoint.z (an offset in mm ABOVE the resolved level) actually puts it at the duct, and "
                        + "that the duct is on the level you think it is";
                }
                else
                {
                    hint = "the terminal's connector sits at a fractional offset from its placement point that comes "
                        + "from the family's own geometry, so a whole-millimetre placement may not land exactly on the "
                        + "duct connector - move the terminal or the duct, or route with create_duct_fitting kind:'tap'";
                }
                warnings.Add(
                    $"terminal connector not coincident with a free duct connector on '{ductInfo.DuctId}' "
                    + $"({distanceText}); placed unconnected - {hint}.");
                return;
            }

            try
            {
                // ConnectTo links the two connectors logically within the open transaction. It is
                // undone along with the placement if the commit fails.
                bestTerminalConnector.ConnectTo(bestDuctConnector);
            }
            catch (Exception ex)
            {
                warnings.Add(
                    $"terminal connector was coincident with duct '{ductInfo.DuctId}''s free connector but "
                    + $"ConnectorManager.ConnectTo threw ({ex.Message}); placed unconnected.");
                return;
            }

            // This check is only a diagnostic after a call that did not throw; it never rolls back
            // or retries.
            if (!bestTerminalConnector.IsConnected)
            {
                warnings.Add("ConnectTo(duct) completed without throwing but the terminal connector still reports "
                    + "IsConnected==false; verify the connection in Revit.");
            }

            // LOGICAL connection only - report orientation disagreement so a possible need for a physical
            // junction is a visible diagnostic, not a silent assumption.
            try
            {
                // BasisZ of a connector's coordinate system is its facing direction. A missing
                // coordinate system on either side skips the check.
                XYZ terminalFacing = bestTerminalConnector.CoordinateSystem?.BasisZ;
                XYZ ductFacing = bestDuctConnector.CoordinateSystem?.BasisZ;
                if (terminalFacing != null && ductFacing != null)
                {
                    double angleDeg = terminalFacing.AngleTo(ductFacing) * 180.0 / Math.PI;
                    // AngleTo gives 0 to 180 degrees, and face-to-face connectors give about 180.
                    // For example, 175 degrees (gap 5) passes silently, while 90 degrees (gap 90)
                    // adds a warning.
                    if (Math.Abs(180.0 - angleDeg) > 10.0)
                    {
                        warnings.Add($"Connected to duct '{ductInfo.DuctId}' via a LOGICAL ConnectorManager.ConnectTo "
                            + "(M2.1 REPORT claim 5, ~80-90%) - no physical fitting geometry was inserted. The "
                            + $"connector directions are ~{angleDeg:F1} degrees apart (expected ~180 degrees for "
                            + "a clean face-to-face connection), which may indicate a mismatched orientation; verify "
                            + "placement in Revit and consider create_duct_fitting kind:'tap' if a physical junction "
                            + "is actually needed.");
                    }
                }
            }
            catch
            {
                // orientation diagnostic is best-effort only; never fail the placement over it
            }
        }

        // =============================================================================
        // Boilerplate
        // =============================================================================

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false if Execute has not set the signal within the timeout (10 seconds by
            // default). In that case Result may still be unset or stale.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Display name reported by GetName for this handler.
            return "Create Air Terminal";
        }
    }
}
