/*
 * Turns a create_mep_system request into a Revit MEP system on the Revit API thread. A caller
 * stores the request with SetParameters, raises the external event, then blocks in
 * WaitForCompletion. Execute runs inside Revit, writes an anonymous result object to Result, and
 * signals the shared ManualResetEvent on every exit. Mechanical and piping requests resolve each
 * element id, gather its free connectors of the required domain into a ConnectorSet, optionally
 * pick a base connector on base equipment, and call NewMechanicalSystem or NewPipingSystem.
 * Electrical requests skip connectors, pass the element ids to ElectricalSystem.Create and
 * optionally attach a panel; a dry run does all validation and resolution but returns a preview
 * without opening a transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using MechanicalSystemTypes = Autodesk.Revit.DB.Mechanical.DuctSystemType;
using PipingSystemTypes = Autodesk.Revit.DB.Plumbing.PipeSystemType;
using NetworkSystemTypes = Autodesk.Revit.DB.Domain;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// External Event handler for <c>create_mep_system</c>: given equipment/terminal element ids that expose MEP
    /// connectors, harvest matching free connectors and call <c>Document.Create.NewMechanicalSystem</c> /
    /// <c>Document.Create.NewPipingSystem</c>, or create an electrical circuit with <c>ElectricalSystem.Create</c>.
    /// </summary>
    /// <remarks>
    /// The wire value <c>system_type</c> maps to <c>Autodesk.Revit.DB.Mechanical.DuctSystemType</c> or
    /// <c>Autodesk.Revit.DB.Plumbing.PipeSystemType</c>, not to the project-level <c>MechanicalSystemType</c>/
    /// <c>PipingSystemType</c> elements. The Domain is determined by which Create.NewXxxSystem overload is called.
    /// </remarks>
    public class CreateMepSystemEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        public CreateMepSystemEventHandler()
        {
        }

        /// <summary>
        /// Name of the transaction opened for creation. It is echoed as transactionName on success,
        /// and on failure only when a mechanical or piping transaction had already been started.
        /// </summary>
        private const string TransactionName = "MCP:create_mep_system";
        /// <summary>
        /// Caps every diagnostic list so error messages stay bounded on large models: candidate ids
        /// in ResolveElement errors, connector samples in harvest errors, and base-connector
        /// samples in the DuctSystemType mismatch error.
        /// </summary>
        private const int MaxCandidates = 20;

        /// <summary>Endpoint-facing wire value `system_type` -> Autodesk.Revit.DB.Mechanical.DuctSystemType. Case-insensitive.</summary>
        private static readonly Dictionary<string, MechanicalSystemTypes> MechanicalSystemTypeMap =
            new Dictionary<string, MechanicalSystemTypes>(StringComparer.OrdinalIgnoreCase)
            {
                { "supply_air", MechanicalSystemTypes.SupplyAir },
                { "return_air", MechanicalSystemTypes.ReturnAir },
                { "exhaust_air", MechanicalSystemTypes.ExhaustAir },
            };

        /// <summary>Endpoint-facing wire value `system_type` -> Autodesk.Revit.DB.Plumbing.PipeSystemType. Case-insensitive.</summary>
        private static readonly Dictionary<string, PipingSystemTypes> PipingSystemTypeMap =
            new Dictionary<string, PipingSystemTypes>(StringComparer.OrdinalIgnoreCase)
            {
                { "hydronic_supply", PipingSystemTypes.SupplyHydronic },
                { "hydronic_return", PipingSystemTypes.ReturnHydronic },
                { "sanitary", PipingSystemTypes.Sanitary },
            };

        /// <summary>Endpoint-facing wire value `system_type` -> Autodesk.Revit.DB.Electrical.ElectricalSystemType
        /// for the electrical domain. Case-insensitive. Revit's `UndefinedSystemType` is deliberately omitted.
        /// </summary>
        private static readonly Dictionary<string, ElectricalSystemType> ElectricalSystemTypeMap =
            new Dictionary<string, ElectricalSystemType>(StringComparer.OrdinalIgnoreCase)
            {
                { "power_circuit", ElectricalSystemType.PowerCircuit },
                { "power_balanced", ElectricalSystemType.PowerBalanced },
                { "power_unbalanced", ElectricalSystemType.PowerUnBalanced },
                { "data", ElectricalSystemType.Data },
                { "telephone", ElectricalSystemType.Telephone },
                { "security", ElectricalSystemType.Security },
                { "fire_alarm", ElectricalSystemType.FireAlarm },
                { "communication", ElectricalSystemType.Communication },
                { "controls", ElectricalSystemType.Controls },
                { "nurse_call", ElectricalSystemType.NurseCall },
            };

        /// <summary>
        /// Starts unsignaled. Execute sets it in its finally block, so WaitForCompletion returns
        /// true after success and after failure alike. ResetCompletion and SetParameters rearm it
        /// for the next request.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Rearms the wait without touching SystemData or Result. The previous run's Result stays
        /// readable until the next Execute overwrites it.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>Set before triggering the event.</summary>
        public MepSystemCreationInfo SystemData { get; private set; }
        /// <summary>Populated by Execute; read by the command after WaitForCompletion.</summary>
        public object Result { get; private set; }

        /// <summary>Set the parameters to pass into the Revit-thread Execute</summary>
        public void SetParameters(MepSystemCreationInfo data)
        {
            // Execute copies this into a local once at its start, so a later call here does not
            // change a run that is already past that point.
            SystemData = data;
            // Clears the signal left by the previous run, so a following WaitForCompletion blocks
            // until this request's Execute finishes.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Captured at the start of each Execute. _uiDoc and _doc re-read ActiveUIDocument on every
        /// access, so the helpers that touch _doc only work after Execute has set this, and they
        /// act on whichever document is active at that moment.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Runs on Revit's API thread. Every validation or Revit failure is thrown and then turned
        /// by the outer catch into a success=false Result, so the waiting caller reads the outcome
        /// from Result and never receives the exception.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            // Covers resolution plus the dry run or transaction. It is stopped just before each
            // Result assignment, so durationMs measures the whole request.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Set only on the mechanical/piping path, right after its transaction starts. The
            // electrical path never sets it, so electrical failures report transactionName as
            // null.
            bool appliedTransaction = false;

            try
            {
                var info = SystemData;
                // A missing payload still yields a failure Result and signals the waiter, instead
                // of leaving the caller to time out.
                if (info == null)
                    throw new ArgumentNullException(nameof(SystemData), "No MEP system data provided");

                // Domain is checked before element_ids, so a bad domain is reported even when
                // element_ids is also empty.
                var domain = NormalizeDomain(info.Domain);

                if (info.ElementIds == null || info.ElementIds.Count == 0)
                    throw new ArgumentException("create_mep_system requires at least one element in element_ids.");

                // The electrical domain does not go through the connector harvest below; ElectricalSystem.Create takes
                // the element ids directly.
                if (domain == "electrical")
                {
                    RunElectrical(info, warnings, sw);
                    return;
                }

                // Connector domain used to filter connectors: mechanical becomes DomainHvac and
                // piping becomes DomainPiping. NormalizeDomain allows only three values and
                // electrical has already returned, so anything not mechanical here is piping.
                var networkDomain = domain == "mechanical" ? NetworkSystemTypes.DomainHvac : NetworkSystemTypes.DomainPiping;

                // Both enums are held so that a single CreateSystem call can take both. Only the
                // one matching the domain is read; the other stays at its default.
                MechanicalSystemTypes mechanicalSystemType = default;
                PipingSystemTypes pipingSystemType = default;
                string resolvedSystemType;
                if (domain == "mechanical")
                {
                    mechanicalSystemType = MapMechanicalSystemType(info.SystemType);
                    // The reported value is the enum name, e.g. "supply_air" gives "SupplyAir". It
                    // appears only in the dry-run preview.
                    resolvedSystemType = mechanicalSystemType.ToString();
                }
                else
                {
                    pipingSystemType = MapPipingSystemType(info.SystemType);
                    resolvedSystemType = pipingSystemType.ToString();
                }

                // One pass fills three collections: the set passed to Revit, a per-connector
                // reference for the preview, and connector origins for the base-selection
                // centroid.
                var connectorSet = new ConnectorSet();
                var resolvedConnectors = new List<object>();
                var candidateCentroidSource = new List<XYZ>();

                // Each id must resolve and contribute at least one free connector of the domain,
                // or the whole request fails. A repeated id is resolved again and its connectors
                // are listed twice in resolvedConnectors.
                foreach (var idStr in info.ElementIds)
                {
                    var element = ResolveElement(idStr, "element_ids entry");

                    List<Connector> allConnectorsForElement;
                    var matchingFree = HarvestFreeMatchingConnectors(element, idStr, networkDomain, out allConnectorsForElement);

                    foreach (var connector in matchingFree)
                    {
                        connectorSet.Insert(connector);
                        // connectorIndex is the position among all of the element's connectors,
                        // not among the free matching ones. For connectors [connected, free], the
                        // free one is reported as index 1.
                        resolvedConnectors.Add(new { elementId = idStr, connectorIndex = allConnectorsForElement.IndexOf(connector) });
                        candidateCentroidSource.Add(connector.Origin);
                    }
                }

                // --- Base connector: optional explicit pick, else auto-select/warn ------
                Connector baseConnector = null;
                object resolvedBaseRef = null;

                // Base equipment is resolved and harvested exactly like element_ids entries, so it
                // too must have a free connector of the domain or the request fails here. Nothing
                // requires it to also appear in element_ids.
                if (!string.IsNullOrWhiteSpace(info.BaseEquipmentId))
                {
                    var baseEquipment = ResolveElement(info.BaseEquipmentId, "base_equipment_id");

                    List<Connector> baseAllConnectors;
                    var baseMatchingFree = HarvestFreeMatchingConnectors(baseEquipment, info.BaseEquipmentId, networkDomain, out baseAllConnectors);

                    // The direction preference narrows the choice only if at least one connector
                    // survives it. For example, supply_air on equipment with only In connectors
                    // keeps all free connectors instead of failing.
                    var preferredDirection = GetPreferredBaseDirection(domain, info.SystemType);
                    var preferred = preferredDirection.HasValue
                        ? baseMatchingFree.Where(c => c.Direction == preferredDirection.Value).ToList()
                        : new List<Connector>();
                    var effectiveCandidates = preferred.Count > 0 ? preferred : baseMatchingFree;

                    if (domain == "mechanical")
                    {
                        // Reading DuctSystemType can throw on some connectors. Those connectors
                        // count as non-matching instead of aborting the request.
                        var exactSystemType = effectiveCandidates
                            .Where(c =>
                            {
                                try { return c.DuctSystemType == mechanicalSystemType; }
                                catch (Exception) { return false; }
                            })
                            .ToList();

                        // Revit requires the base connector's DuctSystemType to match the requested system type, not just its
                        // Domain.
                        if (exactSystemType.Count > 0)
                        {
                            effectiveCandidates = exactSystemType;
                        }
                        else if (effectiveCandidates.Count > 0)
                        {
                            // Reached only when no candidate has the requested DuctSystemType. It
                            // lists up to MaxCandidates of all free domain connectors, not just
                            // the direction-filtered ones, with each one's system type and
                            // direction.
                            var sampleCandidates = string.Join(
                                ", ",
                                baseMatchingFree
                                .Select(c =>
                                {
                                    string typeLabel;
                                    try { typeLabel = c.DuctSystemType.ToString(); }
                                    catch (Exception) { typeLabel = "n/a"; }
                                    return $"(systemType={typeLabel}, direction={c.Direction})";
                                })
                                .Take(MaxCandidates));
                            throw new InvalidOperationException(
                                $"base_equipment_id '{info.BaseEquipmentId}' has no free connector whose " +
                                $"DuctSystemType is '{mechanicalSystemType}' (needed for system_type " +
                                $"'{info.SystemType}'). Revit requires the base connector to match the " +
                                "system type, not merely the domain and flow direction. Available free connectors on this equipment: " +
                                $"{sampleCandidates}. Pick equipment that has a " +
                                $"'{mechanicalSystemType}' connector, or create a system of the matching type instead.");
                        }
                    }

                    // A single candidate is taken as the base connector without any warning.
                    if (effectiveCandidates.Count == 1)
                    {
                        baseConnector = effectiveCandidates[0];
                    }
                    else
                    {
                        // effectiveCandidates.Count > 1 is guaranteed here: the 0-candidate case throws inside
                        // HarvestFreeMatchingConnectors above, the preferred-direction filter can't zero it out without
                        // falling back to baseMatchingFree (itself >= 1 per that same throw), and Count == 1 is the branch above.
                        var unifiedCentroid = ComputeCentroid(candidateCentroidSource);
                        baseConnector = effectiveCandidates
                            .OrderBy(c => c.Origin.DistanceTo(unifiedCentroid))
                            .First();

                        // Reports the chosen connector's index in the base element's full
                        // connector list, so the automatic pick can be checked in Revit.
                        warnings.Add(
                            $"base_equipment_id '{info.BaseEquipmentId}' has {effectiveCandidates.Count} free " +
                            $"connectors matching domain '{networkDomain}'" +
                            (preferredDirection.HasValue ? $" and direction '{preferredDirection.Value}'" : "") +
                            (domain == "mechanical" ? $" and systemType '{mechanicalSystemType}'" : "") +
                            $"; chose connectorIndex {baseAllConnectors.IndexOf(baseConnector)} (nearest the " +
                            "harvested network's connector centroid). Verify this is the intended connection point in Revit.");
                    }

                    // Used only in the dry-run preview; it stays null when no base equipment is
                    // given.
                    resolvedBaseRef = new { elementId = info.BaseEquipmentId, connectorIndex = baseAllConnectors.IndexOf(baseConnector) };
                }
                else
                {
                    // With no base equipment, baseConnector stays null and is passed as null to
                    // the creation call. CreateSystem adds a hint about base_equipment_id if that
                    // call then fails.
                    warnings.Add(BuildNullBaseWarning(domain));
                }

                // The dry run returns after all resolution and base selection. It therefore raises
                // the same errors and warnings as a real run, but opens no transaction and leaves
                // the document unchanged.
                if (info.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        dryRun = true,
                        transactionName = (string)null,
                        durationMs = sw.ElapsedMilliseconds,
                        warnings,
                        preview = new
                        {
                            domain,
                            resolvedSystemType,
                            resolvedConnectors,
                            resolvedBaseConnector = resolvedBaseRef,
                        },
                    };
                    return;
                }

                using (var t = new Transaction(_doc, TransactionName))
                {
                    t.Start();
                    // Set right after Start, so a failure inside the transaction is reported
                    // together with the transaction name.
                    appliedTransaction = true;

                    try
                    {
                        var systemElement = CreateSystem(domain, baseConnector, connectorSet, mechanicalSystemType, pipingSystemType);
                        // The name is applied inside the same transaction. A rejected name only
                        // adds a warning, and the system is still committed.
                        if (!string.IsNullOrWhiteSpace(info.Name))
                        {
                            try
                            {
                                systemElement.Name = info.Name;
                            }
                            catch (Exception nameEx)
                            {
                                warnings.Add(
                                    $"System created but failed to set Name to '{info.Name}': {nameEx.Message}. " +
                                    "The system keeps whatever default name Revit assigned.");
                            }
                        }
                        t.Commit();

                        sw.Stop();
                        // createdElementIds holds the single new system's id as a string.
                        Result = new
                        {
                            success = true,
                            createdElementIds = new[] { systemElement.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            durationMs = sw.ElapsedMilliseconds,
                            warnings,
                        };
                    }
                    catch (Exception)
                    {
                        // Undoes any partial creation, then rethrows so the outer catch builds the
                        // failure Result.
                        t.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Warnings gathered before the failure are returned together with the error
                // message.
                Result = new
                {
                    success = false,
                    error = ex.Message,
                    transactionName = appliedTransaction ? TransactionName : (string)null,
                    durationMs = sw.ElapsedMilliseconds,
                    warnings,
                };
            }
            finally
            {
                // Signals on every path, including the electrical and dry-run early returns,
                // because those return from inside the try.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Trims the value and matches it case-insensitively. Null or unknown values throw with the
        /// list of supported keys.
        /// </summary>
        private static ElectricalSystemType MapElectricalSystemType(string systemType)
        {
            var key = systemType?.Trim();
            if (key != null && ElectricalSystemTypeMap.TryGetValue(key, out var mapped))
                return mapped;
            throw new ArgumentException(
                $"system_type '{systemType}' is not valid for domain 'electrical'. Supported: " +
                $"{string.Join(", ", ElectricalSystemTypeMap.Keys)}. (Revit's UndefinedSystemType is deliberately not offered - a circuit that classifies as nothing is not a useful result.)");
        }

        /// <summary>
        /// The electrical domain's control flow: the element ids are passed straight to
        /// `ElectricalSystem.Create(Document, IList&lt;ElementId&gt;, ElectricalSystemType)` instead of being resolved to
        /// connectors, and the optional panel is assigned with `SelectPanel`.
        /// </summary>
        private void RunElectrical(MepSystemCreationInfo info, List<string> warnings, System.Diagnostics.Stopwatch sw)
        {
            // The system type is validated before any element lookup, so an invalid type fails
            // even when the ids are also bad.
            var systemType = MapElectricalSystemType(info.SystemType);

            var resolvedElementIds = new List<ElementId>();
            foreach (var idStr in info.ElementIds)
            {
                // Here elements are only checked to exist. Unlike the mechanical/piping path,
                // there is no connector or MEPCurve check, and ElectricalSystem.Create decides
                // whether the elements are suitable.
                var element = ResolveElement(idStr, "element_ids");
                resolvedElementIds.Add(element.Id);
            }

            FamilyInstance panel = null;
            if (!string.IsNullOrWhiteSpace(info.PanelId))
            {
                var panelElement = ResolveElement(info.PanelId, "panel_id");
                // The panel must be a FamilyInstance. Otherwise the error names the element's
                // actual runtime type, name and category.
                panel = panelElement as FamilyInstance;
                if (panel == null)
                {
                    throw new ArgumentException(
                        $"panel_id '{info.PanelId}' resolves to a {panelElement.GetType().Name} " +
                        $"('{panelElement.Name}', category " +
                        $"'{panelElement.Category?.Name ?? "none"}'), not a FamilyInstance. " +
                        "ElectricalSystem.SelectPanel requires the panel family instance.");
                }
            }
            else
            {
                warnings.Add(
                    "panel_id not provided: the circuit is created but assigned to NO panel, so it carries its load nowhere and powers nothing. Revit does not flag this later. Pass panel_id (the panel element) to assign it.");
            }

            // The preview carries resolved ids and the panel id. Nothing is created and no
            // transaction is opened.
            if (info.DryRun)
            {
                sw.Stop();
                Result = new
                {
                    success = true,
                    dryRun = true,
                    transactionName = (string)null,
                    durationMs = sw.ElapsedMilliseconds,
                    warnings,
                    preview = new
                    {
                        domain = "electrical",
                        resolvedSystemType = systemType.ToString(),
                        resolvedElementIds = resolvedElementIds.ConvertAll(i => i.GetValue().ToString()),
                        resolvedPanelId = panel != null ? panel.Id.GetValue().ToString() : null,
                    },
                };
                return;
            }

            using (var t = new Transaction(_doc, TransactionName))
            {
                t.Start();
                try
                {
                    // The circuit is created before panel and name are applied. A failure in
                    // either of those leaves the circuit in place with a warning, while a null
                    // from Create, or any other exception, rolls everything back.
                    var system = ElectricalSystem.Create(_doc, resolvedElementIds, systemType);
                    if (system == null)
                    {
                        throw new InvalidOperationException(
                            "ElectricalSystem.Create returned null for system_type " +
                            $"'{info.SystemType}' over {resolvedElementIds.Count} element(s).");
                    }

                    if (panel != null)
                    {
                        try
                        {
                            system.SelectPanel(panel);
                        }
                        catch (Exception panelEx)
                        {
                            // Kept a warning rather than a hard failure: the circuit is still created without a panel.
                            warnings.Add(
                                $"Circuit created but SelectPanel failed for panel_id '{info.PanelId}': {panelEx.Message}. The circuit exists and is assigned to NO panel.");
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(info.Name))
                    {
                        try
                        {
                            system.Name = info.Name;
                        }
                        catch (Exception nameEx)
                        {
                            warnings.Add(
                                $"Circuit created but failed to set Name to '{info.Name}': {nameEx.Message}. It keeps whatever default name Revit assigned.");
                        }
                    }

                    t.Commit();

                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        createdElementIds = new[] { system.Id.GetValue().ToString() },
                        transactionName = TransactionName,
                        durationMs = sw.ElapsedMilliseconds,
                        warnings,
                    };
                    // Returning here disposes the committed transaction. Execute's finally still
                    // signals completion.
                    return;
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }
        }

        private static string NormalizeDomain(string domain)
        {
            // Trimmed and lower-cased, so " Piping " becomes "piping". Null stays null, fails the
            // check, and is reported as got ''.
            var normalized = domain?.Trim().ToLowerInvariant();
            if (normalized != "mechanical" && normalized != "piping" && normalized != "electrical")
                throw new ArgumentException($"create_mep_system requires domain to be 'mechanical', 'piping' or 'electrical' (got '{domain}').");
            return normalized;
        }

        private static MechanicalSystemTypes MapMechanicalSystemType(string systemType)
        {
            var key = systemType?.Trim();
            if (key != null && MechanicalSystemTypeMap.TryGetValue(key, out var mapped))
                return mapped;
            throw new ArgumentException(
                $"create_mep_system requires system_type to be one of supply_air|return_air|exhaust_air for domain 'mechanical' (got '{systemType}'). These map to the Autodesk.Revit.DB.Mechanical.DuctSystemType enum consumed by doc.Create.NewMechanicalSystem, NOT to any MechanicalSystemType element in the project (create_duct's systemTypeId/systemTypeName is the tool for that - see this method's remarks for the full claim-1-vs-claim-6 distinction).");
        }

        /// <summary>
        /// Optional soft base-connector direction preference (mechanical only): supply_air prefers an outflow
        /// connector, return_air an inflow connector. Prefer, never hard-fail.
        /// </summary>
        private static FlowDirectionType? GetPreferredBaseDirection(string domain, string systemTypeWireValue)
        {
            // Only mechanical requests get a preference. exhaust_air and every piping type return
            // null, which means no direction filtering.
            if (domain != "mechanical") return null;
            var key = systemTypeWireValue?.Trim().ToLowerInvariant();
            if (key == "supply_air") return FlowDirectionType.Out;
            if (key == "return_air") return FlowDirectionType.In;
            return null;
        }

        private static PipingSystemTypes MapPipingSystemType(string systemType)
        {
            // Same lookup as the other maps: trimmed and case-insensitive, so "Sanitary " resolves
            // to Sanitary.
            var key = systemType?.Trim();
            if (key != null && PipingSystemTypeMap.TryGetValue(key, out var mapped))
                return mapped;
            throw new ArgumentException(
                $"create_mep_system requires system_type to be one of hydronic_supply|hydronic_return|sanitary for domain 'piping' (got '{systemType}'). Other real Revit piping system types (domestic hot/cold water, vent, fire protection, etc.) are not supported in this slice - see docs/03 §1's create_mep_system entry.");
        }

        /// <summary>Bare integer id -> Document.GetElement - never pre-filtered to MEP-connector-owning elements.</summary>
        private Element ResolveElement(string idStr, string label)
        {
            // Blank ids are rejected before parsing, with the label naming which input was empty.
            if (string.IsNullOrWhiteSpace(idStr))
                throw new ArgumentException($"create_mep_system requires a non-empty {label}.");
            // Accepts only values that fit a 32-bit int after trimming: " 123 " passes, while
            // "123.0" or ids above int.MaxValue fail. The parsed value is widened to long for the
            // ElementId constructor.
            if (!int.TryParse(idStr.Trim(), out var intId))
                throw new ArgumentException($"{label} '{idStr}' is not a valid integer element id. {CandidateMepElementIds()}");

            // Any element kind is returned here. Connector suitability is checked later by the
            // harvest on the mechanical/piping path, and by ElectricalSystem.Create on the
            // electrical path.
            var element = _doc.GetElement(new ElementId((long)intId));
            if (element == null)
                throw new ArgumentException($"No element found with id '{idStr}' ({label}). {CandidateMepElementIds()}");
            return element;
        }

        private string CandidateMepElementIds()
        {
            // Scans non-type elements and stops after MaxCandidates matches, so the list holds the
            // first ids in collector order, not a ranking.
            var candidates = new FilteredElementCollector(_doc)
                .WhereElementIsNotElementType()
                .Where(e => e is MEPCurve || (e is FamilyInstance fi && fi.MEPModel != null))
                .Select(e => e.Id.GetValue().ToString())
                .Take(MaxCandidates)
                .ToList();

            if (candidates.Count == 0)
                return "No elements with MEP connectors (MEPCurve, or FamilyInstance with a non-null MEPModel) exist in the document.";
            return $"Elements with MEP connectors in the document (first {candidates.Count}): {string.Join(", ", candidates)}";
        }

        /// <summary>
        /// Returns the element's connector manager from <c>MEPCurve.ConnectorManager</c> or
        /// <c>FamilyInstance.MEPModel.ConnectorManager</c>, throwing when neither is available.
        /// </summary>
        private ConnectorManager ResolveConnectorManager(Element element, string elementId)
        {
            // MEPCurve is tried first, then a FamilyInstance's MEPModel. Any other element, or a
            // FamilyInstance without an MEPModel, gives null and throws.
            var manager = (element as MEPCurve)?.ConnectorManager
                          ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            if (manager == null)
            {
                throw new ArgumentException(
                    $"Element '{elementId}' exposes no MEP connectors - tried (element as MEPCurve)?.ConnectorManager and (element as FamilyInstance)?.MEPModel?.ConnectorManager, both null (M2.1 REPORT claim 10's connector-source premise, ~90%). create_mep_system requires elements with Revit MEP connectors (ducts, pipes, cable trays, or MEP equipment/terminal FamilyInstances).");
            }
            return manager;
        }

        /// <summary>
        /// Harvest the matching-domain, unconnected (free) connectors off a resolved element's ConnectorManager, throwing a bounded-list error
        /// when the element contributes zero matches.
        /// </summary>
        private List<Connector> HarvestFreeMatchingConnectors(Element element, string elementId, NetworkSystemTypes requiredConnectorDomain, out List<Connector> allConnectors)
        {
            // Ducts/pipes (MEPCurve) are rejected up front; only equipment or terminal owners are accepted.
            if (element is MEPCurve)
            {
                throw new InvalidOperationException(
                    $"Element '{elementId}' is a duct/pipe (MEPCurve) - create_mep_system's connectors set only accepts mechanical equipment or air terminal owners (confirmed against Revit API documentation, docs/07 D17). Ducts/pipes join a system via their own systemTypeId at creation (create_duct's/create_pipe's systemTypeId/systemTypeName) or through physical connectivity - pass air terminals and/or equipment element ids here instead.");
            }

            var connectorManager = ResolveConnectorManager(element, elementId);
            // A null Connectors collection is treated as empty, which then fails the zero-match
            // check below.
            allConnectors = connectorManager.Connectors?.Cast<Connector>().ToList() ?? new List<Connector>();

            // Free means IsConnected is false. Connectors of another domain, such as an electrical
            // connector on a mechanical unit, are ignored rather than rejected.
            var matchingFree = allConnectors
                .Where(c => c.IsConnected == false && c.Domain == requiredConnectorDomain)
                .ToList();

            if (matchingFree.Count == 0)
            {
                // The diagnostic covers every connector, not only free ones, with its index,
                // domain and connection state, capped at MaxCandidates and serialized as JSON.
                var sampleConnectors = allConnectors
                    .Select((c, idx) => new { index = idx, domain = c.Domain.ToString(), isConnected = c.IsConnected })
                    .Take(MaxCandidates)
                    .ToList();
                throw new InvalidOperationException(
                    $"Element '{elementId}' contributed zero free (unconnected) connectors matching domain " +
                    $"'{requiredConnectorDomain}' (M2.1 REPORT claim 10, ~90%: mechanical=DomainHvac, " +
                    $"piping=DomainPiping). Its connectors (bounded to {MaxCandidates}): " +
                    JsonConvert.SerializeObject(sampleConnectors));
            }

            return matchingFree;
        }

        private static XYZ ComputeCentroid(List<XYZ> points)
        {
            // Empty input gives the origin instead of averaging nothing. For base selection the
            // list is never empty, since each element_ids entry contributed at least one
            // connector. Example: (0,0,0) and (2,4,6) average to (1,2,3).
            if (points == null || points.Count == 0) return XYZ.Zero;
            var x = points.Average(p => p.X);
            var y = points.Average(p => p.Y);
            var z = points.Average(p => p.Z);
            return new XYZ(x, y, z);
        }

        private static string BuildNullBaseWarning(string domain)
        {
            // Only the method name in the message depends on the domain; the text is otherwise
            // fixed.
            var createMethod = domain == "mechanical" ? "NewMechanicalSystem" : "NewPipingSystem";
            return "base_equipment_id not provided; passing null as the base connector to doc.Create." + createMethod + " (M2.1 REPORT claim 6 confirms the call's existence at ~85%, but whether a null base connector is accepted at runtime is " +
                   "~70% training-memory, unconfirmed - Ring-2 verify). If Revit rejects a null base connector, the error will instruct providing base_equipment_id (the system's equipment, e.g. the AHU).";
        }

        /// <remarks>
        /// `baseConnector` may be null when no base_equipment_id was given; a failure in that case is reported with a
        /// hint to provide base_equipment_id.
        /// </remarks>
        private Element CreateSystem(string domain, Connector baseConnector, ConnectorSet connectorSet, MechanicalSystemTypes ductSystemType, PipingSystemTypes pipeSystemType)
        {
            Element system;
            try
            {
                system = domain == "mechanical"
                    ? _doc.Create.NewMechanicalSystem(baseConnector, connectorSet, ductSystemType)
                    : _doc.Create.NewPipingSystem(baseConnector, connectorSet, pipeSystemType);
            }
            catch (Exception ex)
            {
                // Only a failure with a null base connector is rewrapped, adding the
                // base_equipment_id hint and Revit's message. With a real base connector, the
                // original exception propagates unchanged.
                if (baseConnector == null)
                {
                    var createMethod = domain == "mechanical" ? "NewMechanicalSystem" : "NewPipingSystem";
                    throw new InvalidOperationException(
                        "doc.Create." + createMethod + " failed with no base_equipment_id provided (baseConnector was " +
                        "passed as null - M2.1 REPORT claim 6 confirms the call itself exists at ~85%, but whether it accepts a null base " +
                        "connector at runtime is ~70% training-memory, unconfirmed). If this failure is caused by the null " +
                        "base connector, provide base_equipment_id (the system's equipment, e.g. the AHU) and retry. Underlying Revit error: " + ex.Message);
                }
                throw;
            }

            // A null result is turned into an exception, so the caller's catch rolls back the
            // transaction and reports a failure.
            if (system == null)
            {
                var createMethod = domain == "mechanical" ? "NewMechanicalSystem" : "NewPipingSystem";
                throw new InvalidOperationException("doc.Create." + createMethod + " returned null.");
            }
            return system;
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false on timeout, default 10 seconds. Execute may still be running then, and
            // may later overwrite Result.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Fixed display name returned for this external event handler.
            return "Create MEP System";
        }
    }
}
