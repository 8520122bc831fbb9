/*
 * Creates piping systems in the Revit document from a JSON request. Each system joins a free
 * piping connector on a base equipment element to free piping connectors on other equipment.
 * SetParameters stores the request, and ExecuteCore later reads it, turns it into a list of system
 * specs, picks a piping system type for each spec and creates every system inside one transaction.
 * GetPipingSystemType and GetUnusedPipeConnector are the lookups it relies on. A spec that fails
 * adds an error entry and the loop moves on, so the results keep one entry per spec in input
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    public class CreatePlumbingSystemEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Holds the request stored by SetParameters. ExecuteCore reads it without a null check, so
        /// SetParameters must run before execution.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Create Plumbing System";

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
                var systems = _parameters["systems"] as JArray;
                if (systems == null)
                {
                    // The shorthand form is used only when "systems" is absent and both top-level
                    // baseEquipmentId and equipmentIds are present. It is wrapped into a
                    // one-element systems array so the loop below handles both forms the same way.
                    var baseId = _parameters["baseEquipmentId"]?.Value<long?>();
                    var equipmentIds = _parameters["equipmentIds"] as JArray;
                    if (baseId.HasValue && equipmentIds != null)
                    {
                        systems = new JArray(new JObject { ["baseEquipmentId"] = baseId.Value, ["equipmentIds"] = equipmentIds });
                    }
                }

                if (systems == null)
                {
                    SetError("No systems specified. Provide 'systems' array or baseEquipmentId + equipmentIds.");
                    return;
                }

                var pipingSystemTypes = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
                // The first collected type backs any spec whose named type is not found. The whole
                // command stops early if the project has no piping system type.
                var defaultPst = pipingSystemTypes.FirstOrDefault();
                if (defaultPst == null)
                {
                    SetError("No piping system type found in project.");
                    return;
                }

                using (var trans = new Transaction(doc, "Create Plumbing Systems"))
                {
                    trans.Start();
                    foreach (var s in systems)
                    {
                        try
                        {
                            // A missing base id becomes 0 and is still looked up. A missing
                            // equipmentIds becomes an empty array, which ends at the
                            // connector-count check below.
                            var baseEquipId = s["baseEquipmentId"]?.Value<long>() ?? 0;
                            var equipmentIds = s["equipmentIds"] as JArray ?? new JArray();
                            var sysTypeName = s["pipeSystemType"]?.Value<string>() ?? "Sanitary";
                            // Type names are matched without regard to case, so "sanitary" finds a
                            // type named "Sanitary". A name with no match quietly uses defaultPst.
                            var pipingSystemType = GetPipingSystemType(sysTypeName) ?? defaultPst;

                            var baseElement = doc.GetElement(CreateElementId(baseEquipId));
                            if (baseElement == null) { results.Add(new { error = "Base equipment not found" }); continue; }

                            var startConnector = GetUnusedPipeConnector(baseElement);
                            if (startConnector == null) { results.Add(new { error = "No unused connector on base equipment" }); continue; }

                            var connectorSet = new ConnectorSet();
                            foreach (var eid in equipmentIds)
                            {
                                var eidVal = eid.Value<long>();
                                // Ids of zero or less are skipped. Elements that are not found, or
                                // that have no free piping connector, are dropped without an error
                                // entry.
                                if (eidVal <= 0) continue;
                                var elem = doc.GetElement(CreateElementId(eidVal));
                                if (elem != null)
                                {
                                    var conn = GetUnusedPipeConnector(elem);
                                    if (conn != null) connectorSet.Insert(conn);
                                }
                            }

                            if (connectorSet.Size < 1) { results.Add(new { error = "Need at least one other element with unused connector" }); continue; }

                            // The system is made of the requested type's classification, then given that very type.
                            var pipeSystemType = Enum.TryParse(pipingSystemType.SystemClassification.ToString(), out PipeSystemType classification) ? classification : PipeSystemType.DomesticHotWater;
                            // If the classification's name has no PipeSystemType member with the
                            // same name, the system is created as DomesticHotWater and then
                            // changed to the requested type.
                            var pipingSys = doc.Create.NewPipingSystem(startConnector, connectorSet, pipeSystemType);
                            if (pipingSys != null)
                            {
                                pipingSys.ChangeTypeId(pipingSystemType.Id);
                                created++;
                                results.Add(new { id = GetElementIdValue(pipingSys), name = pipingSystemType.Name });
                            }
                            else
                                results.Add(new { error = "Failed to create piping system" });
                        }
                        catch (Exception ex)
                        {
                            results.Add(new { error = ex.Message });
                        }
                    }
                    // The transaction is committed even when some specs failed, so systems created
                    // for the other specs are kept.
                    trans.Commit();
                }
                if (created == 0)
                {
                    // When nothing was created, the error message carries the per-spec results
                    // serialised as JSON, so callers can still see why each spec failed.
                    SetError("No plumbing systems were created: " + JArray.FromObject(results).ToString());
                    return;
                }
                SetSuccess($"Created {created} plumbing system(s)", results);
            }
            catch (Exception ex)
            {
                SetError(HandlerName + " failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Collects the types again on every call. Returns null for a null or empty name, and
        /// otherwise the first type whose name matches without regard to case.
        /// </summary>
        private PipingSystemType GetPipingSystemType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var types = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>();
            return types.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only FamilyInstances with an MEP model and a connector manager can qualify. It returns
        /// the first connector, in the manager's enumeration order, that is unconnected and in the
        /// piping domain, and null if there is none.
        /// </summary>
        private Connector GetUnusedPipeConnector(Element element)
        {
            var mep = element as FamilyInstance;
            var cm = mep?.MEPModel?.ConnectorManager;
            if (cm == null) return null;
            foreach (Connector c in cm.Connectors)
            {
                if (!c.IsConnected && c.Domain == Domain.DomainPiping)
                    return c;
            }
            return null;
        }
    }
}
