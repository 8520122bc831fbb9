using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

using RevitMCPCommandSet.Utils;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// ExternalEvent handler for place_mep_equipment - places a single mechanical or electrical
    /// EQUIPMENT FamilyInstance from an Equipment-category FamilySymbol at a given point
    /// (with optional rotation about Z) on a given level.
    ///
    ///   handler -> reads:
    ///                data.xyzPoint        (JZPoint) - placement point  [REQUIRED]
    ///                data.familyTypeId    (optional) - exact FamilySymbol element id
    ///                data.familyTypeName  (optional) - FamilySymbol name in the equipment
    ///                                     category (used when familyTypeId is absent)
    ///                data.rotationDeg     (optional double, degrees about vertical axis)
    ///                data.levelId / data.levelName (Level: id, else name)
    ///                data.category        (optional "mechanical" | "electrical", default mechanical)
    ///                data.dryRun          (bool)
    ///   returns      -> { ok, component_transaction_ids:[string], transactionName, ms, warnings }
    ///                  failure -> { ok:false, error, transactionName, ms, warnings }
    ///                  dryRun returns { ok:true, dryRun:true, ..., params_:{ familyTypeId,
    ///                  levelId, xyz:{x,y,z} }}.
    ///
    /// Equipment is placed with StructuralType.NonStructural.
    /// </summary>
    public class PlaceMepEquipmentEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        private const string TransactionName = "MCP:place_mep_equipment";
        private const int MaxCandidates = 20;

        public void ResetCompletion() => _resetEvent.Reset();

        public EquipmentCreationInfo EquipmentData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(EquipmentCreationInfo data)
        {
            EquipmentData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            string txnStarted = null;

            try
            {
                var info = EquipmentData
                           ?? throw new ArgumentNullException(nameof(EquipmentData), "No equipment data provided");
                if (info.XyzPoint == null)
                {
                    throw new ArgumentException("place_mep_equipment requires xyzPoint.");
                }

                // ---- Resolve the FamilySymbol: familyTypeId first, then familyTypeName.
                var symbol = ResolveEquipmentSymbol(info.FamilyTypeId, info.FamilyTypeName, info.Category);

                // ---- Resolve level: levelId, then levelName - NO default level.
                var levelId = ResolveByIdOrName<Level>(info.LevelId, info.LevelName, "Level");
                if (levelId == null)
                {
                    throw new ArgumentException(
                        $"place_mep_equipment requires levelId or levelName - there is no default level. {CandidateList<Level>()}");
                }
                var level = _doc.GetElement(levelId) as Level;
                if (level == null)
                {
                    throw new InvalidOperationException($"Resolved levelId '{levelId.GetValue()}' did not resolve back to a Level.");
                }

                XYZ placementXYZ = JZPoint.ToXYZ(info.XyzPoint);

                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        ok = true,
                        dryRun = true,
                        transactionName = (string)null,
                        ms = sw.ElapsedMilliseconds,
                        warnings,
                        params_ = new
                        {
                            familyTypeId = symbol.Id.GetValue().ToString(),
                            levelId = levelId.GetValue().ToString(),
                            xyz = new { x = placementXYZ.X, y = placementXYZ.Y, z = placementXYZ.Z }
                        }
                    };
                    return;
                }

                using (var txn = new Transaction(_doc, TransactionName))
                {
                    txn.Start();
                    txnStarted = TransactionName;

                    try
                    {
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                        }

                        var instance = _doc.Create.NewFamilyInstance(
                            placementXYZ, symbol, level, StructuralType.NonStructural);
                        if (instance == null)
                        {
                            throw new InvalidOperationException("doc.Create.NewFamilyInstance returned null.");
                        }

                        ApplyRotation(instance, info.RotationDeg, placementXYZ, warnings);
                        ReportUnconnectedConnectors(instance, warnings);

                        txn.Commit();
                        sw.Stop();
                        Result = new
                        {
                            ok = true,
                            component_transaction_ids = new[] { instance.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            ms = sw.ElapsedMilliseconds,
                            warnings
                        };
                    }
                    catch (Exception)
                    {
                        txn.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    transactionName = txnStarted != null ? TransactionName : null,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        // ---------- resolution helpers ----------

        /// <summary>
        /// Resolves an equipment FamilySymbol (the FamilyInstance placement type) by exact
        /// element id when provided, otherwise by name (case-insensitive) within the requested
        /// equipment category. A supplied-but-wrong id never silently falls back to another symbol.
        /// </summary>
        private FamilySymbol ResolveEquipmentSymbol(string idStr, string nameStr, string categoryWord)
        {
            var builtIn = ResolveEquipmentCategory(categoryWord, out var categoryLabel);

            var candidates = new FilteredElementCollector(_doc)
                .OfCategory(builtIn)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                {
                    throw new ArgumentException(
                        $"familyTypeId '{idStr}' is not a valid integer element id. {CandidateSymbolNames(candidates, categoryLabel)}");
                }
                var target = new ElementId((long)idInt);
                var match = candidates.FirstOrDefault(s => s.Id == target);
                if (match == null)
                {
                    throw new ArgumentException(
                        $"No equipment FamilySymbol (category {categoryLabel}) found with id '{idStr}'. {CandidateSymbolNames(candidates, categoryLabel)}");
                }
                return match;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                var match = candidates.FirstOrDefault(
                    s => string.Equals(s.Name, nameStr, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    throw new ArgumentException(
                        $"No equipment FamilySymbol named '{nameStr}' (category {categoryLabel}). {CandidateSymbolNames(candidates, categoryLabel)}");
                }
                return match;
            }

            throw new ArgumentException(
                $"place_mep_equipment requires familyTypeId or familyTypeName - there is no default equipment family type. {CandidateSymbolNames(candidates, categoryLabel)}");
        }

        private static string CandidateSymbolNames(List<FamilySymbol> candidates, string categoryLabel)
        {
            var names = candidates
                .Select(s => s.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            if (names.Count == 0)
            {
                return $"No FamilySymbol elements exist under category {categoryLabel} in the document.";
            }
            return $"Available equipment ({categoryLabel}) FamilySymbol names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Resolves an element (e.g. Level) by id when idStr is provided, otherwise by
        /// name (case-insensitive). Returns null with idStr and nameStr both empty.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out var idInt))
                {
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");
                }
                var target = new ElementId((long)idInt);
                var elem = _doc.GetElement(target) as T;
                if (elem == null)
                {
                    throw new ArgumentException($"No {label} found with id '{idStr}'. {CandidateList<T>()}");
                }
                return elem.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                var elem = new FilteredElementCollector(_doc)
                    .OfClass(typeof(T))
                    .Cast<T>()
                    .FirstOrDefault(e => string.Equals(e.Name, nameStr, StringComparison.OrdinalIgnoreCase));
                if (elem == null)
                {
                    throw new ArgumentException($"No {label} named '{nameStr}'. {CandidateList<T>()}");
                }
                return elem.Id;
            }

            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            var names = new FilteredElementCollector(_doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Select(e =>
                {
                    // Prefer "FamilyName: Name" for family-backed elements (families etc.) so two
                    // different families that share a generic display name (e.g. "Diffuser -
                    // Round") stay distinguishable in the error message. Level is not an
                    // ElementType (no FamilyName) and falls back to plain .Name.
                    var type = e as ElementType;
                    if (type != null && !string.IsNullOrEmpty(type.FamilyName))
                    {
                        return type.FamilyName + ": " + e.Name;
                    }
                    return e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(MaxCandidates)
                .ToList();
            if (names.Count == 0)
            {
                return "No " + typeof(T).Name + " elements exist in the document.";
            }
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// The tool's categoryWord enum ("mechanical" | "electrical", default mechanical)
        /// mapped to the element category this handler searches.
        /// </summary>
        private static BuiltInCategory ResolveEquipmentCategory(string categoryWord, out string label)
        {
            var normalized = (categoryWord ?? "mechanical").Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "mechanical":
                    label = "OST_MechanicalEquipment";
                    return BuiltInCategory.OST_MechanicalEquipment;
                case "electrical":
                    label = "OST_ElectricalEquipment";
                    return BuiltInCategory.OST_ElectricalEquipment;
                default:
                    throw new ArgumentException(
                        $"category '{categoryWord}' is not recognised. Supported: mechanical (default), electrical.");
            }
        }

        // ---------- element configuration helpers ----------

        /// <summary>
        /// Rotates the placed instance about the vertical axis through its placement point
        /// using ElementTransformUtils.RotateElement. A failure is reported as a warning.
        /// </summary>
        private void ApplyRotation(
            FamilyInstance instance,
            double? rotationDeg,
            XYZ placementXYZ,
            List<string> warnings)
        {
            if (rotationDeg == null || rotationDeg.Value == 0.0)
            {
                return;
            }

            try
            {
                var axis = Line.CreateBound(placementXYZ, placementXYZ + XYZ.BasisZ);
                double radians = rotationDeg.Value * Math.PI / 180.0;
                ElementTransformUtils.RotateElement(_doc, instance.Id, axis, radians);
            }
            catch (Exception ex)
            {
                warnings.Add($"Failed to apply rotationDeg {rotationDeg.Value}: {ex.Message}. Equipment placed at the requested location with its default (unrotated) orientation.");
            }
        }

        /// <summary>
        /// Equipment is normally wired to its circuit/system AFTER placement, so a non-zero
        /// unconnected connector count is expected and informational, not an error - it is
        /// reported as a warning.
        /// </summary>
        private void ReportUnconnectedConnectors(FamilyInstance instance, List<string> warnings)
        {
            List<Connector> connectors;
            try
            {
                connectors = instance.MEPModel?.ConnectorManager?.Connectors?.Cast<Connector>().ToList();
            }
            catch (Exception)
            {
                return;
            }
            if (connectors == null || connectors.Count == 0)
            {
                return;
            }
            int unconnected = connectors.Count(c => !c.IsConnected);
            if (unconnected > 0)
            {
                warnings.Add($"equipment has {unconnected} unconnected connectors");
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);

        public string GetName() => "Place MEP Equipment";
    }
}
