/*
 * Builds mechanical duct systems that join one base equipment connector to a set of terminal
 * connectors, all inside one transaction. Requests give a systems array, or a single
 * baseEquipmentId with terminalIds that is wrapped into a one-entry array. For each entry,
 * GetUnusedConnector picks a free HVAC or undefined-domain connector on the equipment and on each
 * terminal. GetDuctSystemType resolves the type name, falling back to SupplyAir. Entries lacking a
 * base connector or any terminal connector become error rows, and the others are committed
 * together.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Models.MEP;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Creates mechanical systems (supply/return/exhaust) from terminals.
    /// </summary>
    public class CreateMechanicalSystemEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Mechanical System";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            try
            {
                var results = new List<object>();
                int created = 0;
                // A systems array takes precedence. The flat form needs both baseEquipmentId and
                // terminalIds; with only one of them nothing is built and the call fails below.
                var systems = _parameters["systems"] as JArray;
                if (systems == null)
                {
                    var baseId = (long?)_parameters["baseEquipmentId"];
                    var terminalIds = _parameters["terminalIds"] as JArray;
                    if (baseId.HasValue && terminalIds != null)
                    {
                        systems = new JArray(new JObject
                        {
                            ["baseEquipmentId"] = baseId.Value,
                            ["terminalIds"] = terminalIds
                        });
                    }
                }

                if (systems == null)
                {
                    SetError("No systems specified. Provide 'systems' array or baseEquipmentId + terminalIds.");
                    return;
                }

                // Used when the requested type name is missing, unknown or UndefinedSystemType.
                const DuctSystemType defaultType = DuctSystemType.SupplyAir;
                using (var trans = new Transaction(doc, "Create Mechanical Systems"))
                {
                    trans.Start();
                    foreach (var sys in systems)
                    {
                        try
                        {
                            // A missing base id becomes 0 and goes through the same lookup as any
                            // other id.
                            var baseId = (long?)sys["baseEquipmentId"] ?? 0;
                            var terminalIds = sys["terminalIds"] as JArray ?? new JArray();
                            var ductSystemTypeStr = sys["ductSystemType"]?.Value<string>() ?? "SupplyAir";

                            // Unknown names and an explicit "UndefinedSystemType" both come back
                            // as UndefinedSystemType and are replaced by SupplyAir.
                            DuctSystemType ductSystemType = GetDuctSystemType(ductSystemTypeStr);
                            if (ductSystemType == DuctSystemType.UndefinedSystemType)
                                ductSystemType = defaultType;

                            var baseEquipment = doc.GetElement(CreateElementId(baseId));
                            if (baseEquipment == null)
                            {
                                results.Add(new { error = "Base equipment not found" });
                                continue;
                            }

                            // Takes the first free HVAC or undefined-domain connector. Equipment
                            // whose matching connectors are all connected gets an error row.
                            Connector baseConnector = GetUnusedConnector(baseEquipment);
                            if (baseConnector == null)
                            {
                                results.Add(new { error = "No unused connector on base equipment" });
                                continue;
                            }

                            var terminalConnectors = new ConnectorSet();
                            // Terminals that are non-positive, missing or without a free connector
                            // are dropped silently. For terminalIds [10, 0, 11] where 11 has every
                            // connector in use, only 10's connector joins the system.
                            foreach (var t in terminalIds)
                            {
                                long tid = t.Value<long>();
                                if (tid <= 0) continue;
                                var term = doc.GetElement(CreateElementId(tid));
                                var conn = term != null ? GetUnusedConnector(term) : null;
                                if (conn != null)
                                    terminalConnectors.Insert(conn);
                            }

                            // The system is only attempted when at least one terminal connector
                            // remains.
                            if (terminalConnectors.Size < 1)
                            {
                                results.Add(new { error = "Need at least one terminal with unused connector" });
                                continue;
                            }

                            // Runs inside the single transaction opened above, so every system in
                            // the request is committed together.
                            var mechSystem = doc.Create.NewMechanicalSystem(baseConnector, terminalConnectors, ductSystemType);
                            if (mechSystem != null)
                            {
                                created++;
                                results.Add(new
                                {
                                    elementId = GetElementIdValue(mechSystem),
                                    ductSystemType = ductSystemType.ToString()
                                });
                            }
                            else
                            {
                                results.Add(new { error = "Failed to create mechanical system" });
                            }
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    // Committed even if some entries produced error rows, keeping the systems that
                    // were made.
                    trans.Commit();
                }

                SetSuccess($"Created {created} mechanical system(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive enum lookup; null, empty or unrecognised names map to
        /// UndefinedSystemType, which the caller treats as "use the default".
        /// </summary>
        private DuctSystemType GetDuctSystemType(string name)
        {
            if (string.IsNullOrEmpty(name)) return DuctSystemType.UndefinedSystemType;
            return Enum.TryParse<DuctSystemType>(name, true, out var t) ? t : DuctSystemType.UndefinedSystemType;
        }

        /// <summary>
        /// Returns the first connector, in the connector manager's enumeration order, that is
        /// unconnected and in the HVAC or undefined domain. Elements that are not family instances,
        /// and instances lacking an MEP model or connector manager, return null, as do elements
        /// with no matching connector.
        /// </summary>
        private Connector GetUnusedConnector(Element element)
        {
            var mep = (element as FamilyInstance)?.MEPModel;
            var connectorManager = mep?.ConnectorManager;
            if (connectorManager == null) return null;

            foreach (Connector c in connectorManager.Connectors)
            {
                if (!c.IsConnected && (c.Domain == Domain.DomainHvac || c.Domain == Domain.DomainUndefined))
                    return c;
            }
            return null;
        }
    }
}
