using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System.Diagnostics;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// External event handler for the manage_circuit command. Mutates an
    /// EXISTING ElectricalSystem in place — membership (AddToCircuit /
    /// RemoveFromCircuit), panel assignment (SelectPanel) or panel detachment
    /// (DisconnectPanel) — inside a single Revit Transaction (MCP:manage_circuit)
    /// that rolls back on any exception.
    ///
    /// SCOPE — this handler never creates or deletes a circuit.
    /// </summary>
    public class ManageCircuitEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private const string TransactionName = "MCP:manage_circuit";

        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Resets the completion signal.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>Validated circuit-manage request to execute.</summary>
        public CircuitManageInfo CircuitData { get; private set; }

        /// <summary>Outcome of the last execution — read back by the UI command.</summary>
        public object Result { get; private set; }

        /// <summary>
        /// Sets the manage-circuit request for the next execution.
        /// </summary>
        /// <param name="data">Circuit manage request.</param>
        public void SetParameters(CircuitManageInfo data)
        {
            CircuitData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Executes the requested circuit mutation.
        /// </summary>
        /// <param name="uiapp">Revit UI application.</param>
        /// <remarks>
        /// Every branch resolves and validates its references before the
        /// Transaction starts, so dry runs and validation failures never open
        /// one.
        /// </remarks>
        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool transactionStarted = false;

            try
            {
                CircuitManageInfo data = CircuitData ?? throw new ArgumentNullException(nameof(CircuitData), "No circuit data provided");
                string action = (data.Action ?? string.Empty).Trim().ToLowerInvariant();
                if (action != "add" && action != "remove"
                    && action != "assign_panel" && action != "disconnect_panel")
                {
                    throw new ArgumentException(
                        "manage_circuit action '" + data.Action + "' is not recognised. " +
                        "Supported: add, remove, assign_panel, disconnect_panel.");
                }

                Element circuitElement = ResolveElement(data.CircuitId, "circuit_id");
                if (!(circuitElement is ElectricalSystem circuit))
                {
                    throw new ArgumentException(
                        "circuit_id '" + data.CircuitId + "' resolves to a " +
                        circuitElement.GetType().Name + " ('" + circuitElement.Name +
                        "', category '" + (circuitElement.Category?.Name ?? "none") + "'), " +
                        "not an ElectricalSystem. Create a circuit with create_mep_system " +
                        "{domain:\"electrical\"} and use the id it returns.");
                }

                // AddToCircuit/RemoveFromCircuit take an ElementSet, so the
                // (possibly single) id list is resolved into plain Elements.
                var members = new List<Element>();
                if (action == "add" || action == "remove")
                {
                    if (data.ElementIds == null || data.ElementIds.Count == 0)
                    {
                        throw new ArgumentException(
                            "manage_circuit action '" + action +
                            "' requires element_ids.");
                    }
                    foreach (string idStr in data.ElementIds)
                    {
                        members.Add(ResolveElement(idStr, "element_ids"));
                    }
                }

                FamilyInstance panel = null;
                if (action == "assign_panel")
                {
                    Element panelElement = ResolveElement(data.PanelId, "panel_id");
                    panel = panelElement as FamilyInstance;
                    if (panel == null)
                    {
                        throw new ArgumentException(
                            "panel_id '" + data.PanelId + "' resolves to a " +
                            panelElement.GetType().Name + " ('" + panelElement.Name +
                            "', category " + "'" + (panelElement.Category?.Name ?? "none") + "'), not a " +
                            "FamilyInstance. ElectricalSystem.SelectPanel requires the " +
                            "panel family instance.");
                    }
                }

                string panelBeforeChange = SafePanelName(circuit);
                if (data.DryRun)
                {
                    stopwatch.Stop();
                    Result = new
                    {
                        validated = true,
                        dry_run = true,
                        failure_reason = (string)null,
                        elapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                        warnings,
                        details = new
                        {
                            action,
                            circuit_id = circuit.Id.GetValue().ToString(),
                            circuit_name = SafeName(circuit),
                            panel_before = panelBeforeChange,
                            element_ids_resolved = members.ConvertAll(e => e.Id.GetValue().ToString()),
                            panel_id_resolved = panel != null ? panel.Id.GetValue().ToString() : (string)null
                        }
                    };
                    return;
                }

                using (Transaction trans = new Transaction(_doc, TransactionName))
                {
                    trans.Start();
                    transactionStarted = true;
                    try
                    {
                        switch (action)
                        {
                            case "add":
                                circuit.AddToCircuit(ToElementSet(members));
                                break;
                            case "remove":
                                circuit.RemoveFromCircuit(ToElementSet(members));
                                break;
                            case "assign_panel":
                                circuit.SelectPanel(panel);
                                break;
                            default: // disconnect_panel
                                circuit.DisconnectPanel();
                                break;
                        }

                        TransactionStatus commitStatus = trans.Commit();
                        if (commitStatus != TransactionStatus.Committed)
                        {
                            throw new InvalidOperationException(
                                "Transaction '" + TransactionName + "' did not commit (status " +
                                commitStatus + "); the change was not applied.");
                        }

                        string panelAfter = SafePanelName(circuit);
                        if (action == "assign_panel" && string.IsNullOrWhiteSpace(panelAfter))
                        {
                            warnings.Add(
                                "SelectPanel committed but the circuit reports no panel afterwards " +
                                "— verify in Revit before relying on this circuit.");
                        }
                        if (action == "disconnect_panel" && !string.IsNullOrWhiteSpace(panelAfter))
                        {
                            warnings.Add(
                                "DisconnectPanel committed but the circuit still reports panel '" +
                                panelAfter + "'.");
                        }

                        stopwatch.Stop();
                        Result = new
                        {
                            success = true,
                            elementIds = new[] { circuit.Id.GetValue().ToString() },
                            transactionName = TransactionName,
                            elapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                            warnings,
                            details = new
                            {
                                circuit_id = circuit.Id.GetValue().ToString(),
                                circuit_name = SafeName(circuit),
                                panel_before = panelBeforeChange,
                                panel_after = panelAfter,
                                element_count = SafeElementCount(circuit)
                            }
                        };
                    }
                    catch (Exception)
                    {
                        if (trans.GetStatus() == TransactionStatus.Started)
                        {
                            trans.RollBack();
                        }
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
                    elementIds = new string[0],
                    transactionName = transactionStarted ? TransactionName : (string)null,
                    elapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                    warnings,
                    failure_reason = ex.Message
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Builds the non-owning ElementSet Revit's AddToCircuit/RemoveFromCircuit
        /// take from a list of resolved elements.
        /// </summary>
        private static ElementSet ToElementSet(List<Element> elements)
        {
            var set = new ElementSet();
            foreach (Element element in elements) set.Insert(element);
            return set;
        }

        /// <summary>Tolerant element name read for details/logging paths.</summary>
        private static string SafeName(Element e)
        {
            try { return e?.Name; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Tolerant read of the circuit's current panel name; null when it
        /// cannot be read.
        /// </summary>
        private static string SafePanelName(ElectricalSystem circuit)
        {
            try { return circuit?.PanelName; } catch (Exception) { return null; }
        }

        /// <summary>
        /// Tolerant element count for details — -1 when it cannot be read.
        /// </summary>
        private static int SafeElementCount(ElectricalSystem circuit)
        {
            try { return circuit?.Elements?.Size ?? -1; } catch (Exception) { return -1; }
        }

        /// <summary>
        /// Resolves a string element id to a live Element. Non-int and unknown
        /// ids are argument errors; <paramref name="label"/>
        /// names the parameter ("circuit_id", "element_ids", "panel_id") in the
        /// message.
        /// </summary>
        private Element ResolveElement(string idStr, string label)
        {
            if (string.IsNullOrWhiteSpace(idStr))
            {
                throw new ArgumentException("manage_circuit requires a non-empty " + label + ".");
            }
            if (!int.TryParse(idStr.Trim(), out int id))
            {
                throw new ArgumentException(label + " '" + idStr
                    + "' is not a valid integer element id.");
            }
            Element element = _doc.GetElement(new ElementId((long)id));
            if (element == null)
            {
                throw new ArgumentException(label + " '" + idStr
                    + "' matches no element in this document.");
            }
            return element;
        }

        /// <summary>
        /// Wait for Revit to finish processing the mutation.
        /// </summary>
        /// <param name="timeoutMilliseconds">Maximum wait time.</param>
        /// <returns>True when completion was signalled before the timeout.</returns>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Get the name of this external event handler.
        /// </summary>
        /// <returns>The name of this external event handler.</returns>
        public string GetName()
        {
            return "Manage Circuit";
        }
    }
}
