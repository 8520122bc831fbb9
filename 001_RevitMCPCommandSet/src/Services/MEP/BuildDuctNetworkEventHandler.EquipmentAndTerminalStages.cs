/*
 * Places air terminals on a level, turns and nudges each one so its connector meets a free
 * connector on its duct, joins them, and in fix mode returns unjoined terminals to their first
 * pose. It also rechecks equipment joins once the transaction has been committed and describes
 * every equipment connector. RunTerminalStage drives the terminal work in a fixed order: place,
 * regenerate, align, mirror, verify, record pose, PreSnapTerminals, then join and flow. The
 * methods share the document, the ledger, the _assumed list of anonymous assumption records, and
 * the caller's warnings list. Failures that end the stage are raised as StageFailureException with
 * the stage name and the index of the terminal.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitMCPCommandSet.Services.MEP
{
    public partial class BuildDuctNetworkEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Works in two passes. The first re-reads each join that was reported as made and clears
        /// it if Revit no longer shows it. The second builds one record per placed equipment spec,
        /// listing its connectors.
        /// </summary>
        private List<object> ReadBackEquipment(List<EquipmentSpec> equipment, Level level, List<EquipmentConnectionResult> connections, List<string> warnings)
        {
            List<object> list = new List<object>();
            // Equipment ids must be unique under ordinal comparison, or ToDictionary throws; "A"
            // and "a" count as different specs.
            Dictionary<string, EquipmentSpec> dictionary = equipment.ToDictionary((EquipmentSpec e) => e.Id, StringComparer.Ordinal);
            foreach (EquipmentConnectionResult connection in connections)
            {
                // Only joins that claim success and carry both a connector index and a connector
                // id are rechecked.
                if (!connection.Connected || !connection.ConnectorIndex.HasValue || !connection.ConnectorId.HasValue)
                {
                    continue;
                }
                FamilyInstance familyInstance = _doc.GetElement(dictionary[connection.EquipmentId].InstanceId) as FamilyInstance;
                int value = connection.ConnectorIndex.Value;
                bool flag;
                try
                {
                    // Any null link in the chain (missing element, model, manager or connector)
                    // yields null, which GetValueOrDefault turns into false, so a vanished
                    // connector counts as not joined.
                    flag = (familyInstance?.MEPModel?.ConnectorManager?.Lookup(connection.ConnectorId.Value)?.IsConnected).GetValueOrDefault();
                }
                catch (Exception)
                {
                    flag = false;
                }
                if (!flag)
                {
                    // The shared result object is changed in place, so anything that reads
                    // connections later sees the state after commit.
                    connection.Connected = false;
                    AddWarning(warnings, string.Format("equipment '{0}' connector {1} (id {2}) to segment '{3}': connected inside the ", connection.EquipmentId, value, connection.ConnectorId.Value, connection.SegmentId) + "transaction but NOT connected after Commit - Revit dropped it when it re-solved the system.");
                }
            }
            foreach (EquipmentSpec spec in equipment)
            {
                // Specs that were never placed, or whose element is no longer a FamilyInstance,
                // are left out of the output.
                FamilyInstance inst = ((spec.InstanceId == null) ? null : (_doc.GetElement(spec.InstanceId) as FamilyInstance));
                if (inst == null)
                {
                    continue;
                }
                Transform transform = null;
                try
                {
                    // The inverse transform maps world points into the family's own frame; if it
                    // cannot be had, local_origin_mm is reported as null rather than failing the
                    // read.
                    transform = inst.GetTransform().Inverse;
                }
                catch (Exception)
                {
                }
                List<Connector> list2 = ConnectorsOf(inst);
                List<object> list3 = new List<object>();
                // i is the position in the list ConnectorsOf returns, which is how connector_index
                // values elsewhere are matched to connectors.
                for (int i = 0; i < list2.Count; i++)
                {
                    Connector c = list2[i];
                    try
                    {
                        XYZ origin = c.Origin;
                        XYZ xYZ = transform?.OfPoint(origin);
                        list3.Add(new
                        {
                            index = i,
                            id = c.Id,
                            origin_mm = new
                            {
                                x = Mm(origin.X),
                                y = Mm(origin.Y),
                                z = Mm(origin.Z)
                            },
                            height_above_level_mm = Mm(origin.Z - LevelDatum.LevelFeet(level)),
                            local_origin_mm = ((xYZ == null) ? null : new
                            {
                                x = Mm(xYZ.X),
                                y = Mm(xYZ.Y),
                                z = Mm(xYZ.Z)
                            }),
                            domain = c.Domain.ToString(),
                            system_type = SystemTypeOf(c),
                            connector_type = c.Shape.ToString(),
                            is_connected = c.IsConnected
                        });
                    }
                    catch (Exception ex3)
                    {
                        // A connector that cannot be read is reported and skipped, and the rest of
                        // that instance is still described.
                        AddWarning(warnings, string.Format("equipment '{0}': could not describe connector {1}: {2}", spec.Id, i, ex3.Message));
                    }
                }
                list.Add(new
                {
                    spec_id = spec.Id,
                    element_id = inst.Id.GetValue().ToString(),
                    connectors = list3
                });
            }
            return list;
        }

        /// <summary>
        /// Callers always get a list: an empty one when the instance, its manager or its connector
        /// set is missing, or when reading them throws.
        /// </summary>
        private static List<Connector> ConnectorsOf(FamilyInstance instance)
        {
            try
            {
                ConnectorSet connectorSet = instance?.MEPModel?.ConnectorManager?.Connectors;
                return (connectorSet == null) ? new List<Connector>() : connectorSet.Cast<Connector>().ById((Connector c) => c.Id);
            }
            catch (Exception)
            {
                return new List<Connector>();
            }
        }

        /// <summary>
        /// Joins the spec id and connector index with a NUL separator, e.g. "ahu1" and 2 give
        /// "ahu1\02", so each spec connector gets one key.
        /// </summary>
        private static string ClaimKey(EquipmentSpec eq, int connectorIndex)
        {
            return eq.Id + "\0" + connectorIndex;
        }

        /// <summary>
        /// Rounded to two decimals for reporting.
        /// </summary>
        private static double Mm(double feet)
        {
            return Math.Round(MmOf(feet), 2);
        }

        /// <summary>
        /// x and y are absolute, while z is given above the level, each to one decimal place.
        /// </summary>
        private static string DescribeMm(XYZ p, Level level)
        {
            return $"(x {MmOf(p.X):F1}, y {MmOf(p.Y):F1}, z {MmOf(p.Z - LevelDatum.LevelFeet(level)):F1} above level) mm";
        }

        /// <summary>
        /// Returns the system type that matches the connector's domain, or null for any other
        /// domain or when reading the property throws.
        /// </summary>
        private static string SystemTypeOf(Connector c)
        {
            try
            {
                Domain domain = c.Domain;
                switch (domain)
                {
                case Domain.DomainPiping: return c.PipeSystemType.ToString();
                case Domain.DomainElectrical: return c.ElectricalSystemType.ToString();
                default:
                    if (domain != Domain.DomainHvac)
                        return null;
                    { DuctSystemType ductSystemType = c.DuctSystemType;
                    return ductSystemType.ToString(); }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// terminalsConnected is written only when the whole stage finishes; an empty list or any
        /// thrown failure leaves the caller's value as it was.
        /// </summary>
        private void RunTerminalStage(List<TerminalSpec> terminals, Level level, List<string> terminalIds, List<string> warnings, ref int terminalsConnected)
        {
            if (terminals.Count == 0)
            {
                return;
            }
            int num = 0;
            try
            {
                List<Tuple<FamilyInstance, TerminalSpec, int>> list = new List<Tuple<FamilyInstance, TerminalSpec, int>>();
                // Regenerates before run-end probes are placed, so they read up-to-date geometry
                // from the work already done in the transaction.
                if (terminals.Any((TerminalSpec t) => t.HostsOnRunEnd))
                {
                    _doc.Regenerate();
                }
                for (int i = 0; i < terminals.Count; i++)
                {
                    TerminalSpec terminalSpec = terminals[i];

                    FamilyInstance familyInstance;
                    try
                    {
                        // A non-null refusal message is thrown and then wrapped below, so an
                        // unplaceable type stops the stage at this index.
                        string text = MepPlacement.Refusal(terminalSpec.Symbol);
                        if (text != null)
                            throw new InvalidOperationException(text);
                        if (!terminalSpec.Symbol.IsActive)
                        {
                            // A family symbol must be active before Revit will create instances of
                            // it.
                            terminalSpec.Symbol.Activate();
                        }
                        familyInstance = (terminalSpec.HostsOnRunEnd ? PlaceRunEndProbe(terminalSpec, level, warnings) : MepPlacement.Place(_doc, terminalSpec.Symbol, level, terminalSpec.AtMm, warnings, false));
                    }
                    catch (Exception ex)
                    {
                        // Every placement error becomes a StageFailureException tagged "terminals"
                        // with this index, which ends the stage.
                        throw new StageFailureException("terminals", i, string.Format("NewFamilyInstance failed for network.terminals[{0}] ", i) + "(family type '" + terminalSpec.Symbol?.Name + "'): " + ex.Message);
                    }
                    if (familyInstance == null)
                    {
                        throw new StageFailureException("terminals", i, $"doc.Create.NewFamilyInstance returned null for network.terminals[{i}] " + "(family type '" + terminalSpec.Symbol?.Name + "').");
                    }
                    terminalIds.Add(familyInstance.Id.GetValue().ToString());
                    // InstanceId ties the spec to its element for the later steps that look it up
                    // again.
                    terminalSpec.InstanceId = familyInstance.Id;
                    // NeckWritten records whether neck sizes were written, so only those writes
                    // are verified after regeneration.
                    terminalSpec.NeckWritten = MepPlacement.ApplyNeckSize(_ledger, familyInstance, terminalSpec.NeckWidthMm, terminalSpec.NeckHeightMm, terminalSpec.NeckDiameterMm, $"network.terminals[{i}].neck");
                    list.Add(Tuple.Create(familyInstance, terminalSpec, i));
                }
                // One regeneration after all placements, so alignment, mirroring and the checks
                // see the new instances and neck sizes.
                _doc.Regenerate();
                AlignRunEndTerminals(list, terminalIds, level, warnings);
                MirrorTerminals(list);
                // Checks run after aligning and mirroring, so they test final positions; an
                // InvalidOperationException from a check becomes a stage failure for that
                // terminal.
                foreach (Tuple<FamilyInstance, TerminalSpec, int> t in list)
                {
                    try
                    {
                        if (t.Item2.HostsOnRunEnd)
                        {
                            MepPlacement.VerifyRunEndLevel(t.Item1, level);
                        }
                        else
                        {
                            MepPlacement.VerifyHeight(t.Item1, level, t.Item2.AtMm);
                        }
                    }
                    catch (InvalidOperationException ex2)
                    {
                        throw new StageFailureException("terminals", t.Item3, $"network.terminals[{t.Item3}]: {ex2.Message}");
                    }
                    if (t.Item2.NeckWritten)
                    {
                        MepPlacement.VerifyNeckSize(_ledger, t.Item1, t.Item2.NeckWidthMm, t.Item2.NeckHeightMm, t.Item2.NeckDiameterMm, $"network.terminals[{t.Item3}].neck");
                    }
                }
                // Captures each pose before any turn or nudge. Run-end terminals get no PlacedAt,
                // so RestorePlacement later leaves them alone.
                foreach (Tuple<FamilyInstance, TerminalSpec, int> tuple2 in list)
                {
                    if (!tuple2.Item2.HostsOnRunEnd && tuple2.Item1.Location is LocationPoint locationPoint)
                    {
                        tuple2.Item2.PlacedAt = locationPoint.Point;
                        tuple2.Item2.PlacedRotation = locationPoint.Rotation;
                    }
                }
                PreSnapTerminals(list, warnings);
                foreach (Tuple<FamilyInstance, TerminalSpec, int> tuple3 in list)
                {
                    FamilyInstance item = tuple3.Item1;
                    TerminalSpec item2 = tuple3.Item2;
                    int item3 = tuple3.Item3;
                    // A terminal with no segment is warned about, still gets its flow, and is not
                    // counted as joined.
                    if (item2.ConnectSegment == null)
                    {
                        AddWarning(warnings, $"network.terminals[{item3}]: placed unconnected (no connect_to_segment_id).");
                        ApplyTerminalFlow(item, item2, item3, warnings);
                        continue;
                    }
                    // Marks the warnings length, so the join failure reason is exactly the
                    // warnings TryConnectTerminal added, joined with spaces.
                    int count = warnings.Count;
                    if (TryConnectTerminal(item, item2, item3, warnings))
                    {
                        num++;
                    }
                    else
                    {
                        item2.JoinReason = string.Join(" ", warnings.Skip(count));
                        if (FixMode)
                        {
                            RestorePlacement(item, item2, item3, warnings);
                        }
                    }
                    // Flow is applied whether or not the join succeeded.
                    ApplyTerminalFlow(item, item2, item3, warnings);
                }
            }
            catch (Exception)
            {
                throw;
            }
            terminalsConnected = num;
        }

        /// <summary>
        /// Works in two passes: first turn eligible terminals to face their duct, regenerating once
        /// if any turned, then nudge each onto the nearest free duct connector. Terminals with a z
        /// offset, run-end hosting or OnDuct are skipped in both passes.
        /// </summary>
        private void PreSnapTerminals(List<Tuple<FamilyInstance, TerminalSpec, int>> placed, List<string> warnings)
        {
            int num = 0;
            foreach (Tuple<FamilyInstance, TerminalSpec, int> tuple in placed)
            {
                if (tuple.Item2.ConnectSegment != null && !tuple.Item2.ZOffsetMm.HasValue && !tuple.Item2.HostsOnRunEnd && !tuple.Item2.OnDuct && TryTurnToFace(tuple.Item1, tuple.Item2, tuple.Item3, warnings))
                {
                    num++;
                }
            }
            if (num > 0)
            {
                _doc.Regenerate();
            }
            // Holds "ownerId:connectorId" for duct connectors already used in this pass, so two
            // terminals are never moved onto the same duct end.
            HashSet<string> exhausted = new HashSet<string>();
            int num2 = 0;
            foreach (Tuple<FamilyInstance, TerminalSpec, int> tuple2 in placed)
            {
                FamilyInstance instance = tuple2.Item1;
                TerminalSpec item = tuple2.Item2;
                if (item.ConnectSegment == null || item.ZOffsetMm.HasValue || item.HostsOnRunEnd || item.OnDuct)
                {
                    continue;
                }
                List<Connector> list;
                List<Connector> list2;
                try
                {
                    list = instance.MEPModel?.ConnectorManager?.Connectors?.Cast<Connector>().ToList();
                    // Only duct connectors not yet joined are candidates.
                    list2 = ResolveDuct(item.ConnectSegment)?.ConnectorManager?.Connectors?.Cast<Connector>().Where((Connector c) => !c.IsConnected).ToList();
                }
                catch
                {
                    // If connectors cannot be read, that terminal is skipped with no warning.
                    continue;
                }
                if (list == null || list.Count == 0 || list2 == null || list2.Count == 0)
                {
                    continue;
                }
                Connector connector = null;
                Connector connector2 = null;
                double num3 = double.MaxValue;
                foreach (Connector connector3 in list)
                {
                    foreach (Connector connector4 in list2)
                    {
                        // Only connectors of the same domain can pair, e.g. an HVAC terminal
                        // connector is never matched to a piping connector.
                        if (connector3.Domain != connector4.Domain)
                        {
                            continue;
                        }
                        string item2 = connector4.Owner.Id.GetValue().ToString() + ":" + connector4.Id;
                        if (!exhausted.Contains(item2))
                        {
                            double num4 = connector3.Origin.DistanceTo(connector4.Origin);
                            if (num4 < num3)
                            {
                                num3 = num4;
                                connector = connector3;
                                connector2 = connector4;
                            }
                        }
                    }
                }
                // No move when the closest pair already coincides within tolerance or is farther
                // apart than SnapMaxFeet.
                if (connector == null || num3 <= CoincidenceToleranceFeet || num3 > SnapMaxFeet)
                {
                    continue;
                }
                try
                {
                    // Moves the whole instance by the gap vector, e.g. a terminal connector at
                    // (10, 5, 9) and a duct connector at (10, 5.2, 9) give a move of (0, 0.2, 0).
                    ElementTransformUtils.MoveElement(_doc, instance.Id, connector2.Origin - connector.Origin);
                    // A duct connector is marked used only after the move succeeds.
                    exhausted.Add(connector2.Owner.Id.GetValue().ToString() + ":" + connector2.Id);
                    num2++;
                    RecordSnap(instance, tuple2.Item3, num3);
                }
                catch (Exception ex)
                {
                    AddWarning(warnings, $"network.terminals[{tuple2.Item3}]: could not nudge the terminal onto the duct " + $"connector ({MmOf(num3):F3}mm away): {ex.Message}. " + "Leaving it where it was placed.");
                }
            }
            // One regeneration covers all the nudges.
            if (num2 > 0)
            {
                _doc.Regenerate();
            }
        }

        /// <summary>
        /// Puts a terminal whose join failed back at the pose captured before turning and nudging,
        /// then records in the ledger whether it got there.
        /// </summary>
        private void RestorePlacement(FamilyInstance instance, TerminalSpec term, int index, List<string> warnings)
        {
            if (term.PlacedAt == null || !(instance.Location is LocationPoint locationPoint))
            {
                return;
            }
            string elementId = StrictParameterWrite.IdOf(instance);
            string readBackPath = $"terminals[{index}]";
            bool changedPlacement = false;
            try
            {
                // Rotations are in radians and Turn takes degrees, e.g. placed at 0 and now at π/2
                // gives a turn of −90 degrees about the current point.
                double num = term.PlacedRotation - locationPoint.Rotation;
                if (Math.Abs(num) > 1E-09)
                {
                    string text = MepPlacement.Turn(_doc, instance, UnitUtils.ConvertFromInternalUnits(num, UnitTypeId.Degrees), locationPoint.Point);
                    if (text != null)
                    {
                        warnings.Add($"network.terminals[{index}]: R100: the terminal could not be turned back to its IR rotation ({text}).");
                    }
                    else
                    {
                        changedPlacement = true;
                    }
                }
                // Location is read again after the turn, so the move vector runs from the current
                // point to the recorded one.
                XYZ vector = term.PlacedAt - ((LocationPoint)instance.Location).Point;
                if (!vector.IsZeroLength())
                {
                    ElementTransformUtils.MoveElement(_doc, instance.Id, vector);
                    changedPlacement = true;
                }
                // When nothing had to change, the method returns here without writing a ledger row
                // or dropping any assumptions.
                if (!changedPlacement && Math.Abs(num) <= 1E-09)
                {
                    return;
                }
                _doc.Regenerate();
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                warnings.Add($"network.terminals[{index}]: R100: the terminal could not be put back at its IR position ({ex.Message}).");
            }
            // Drops the turn and snap assumptions for this element, found by reflection on the
            // anonymous records, because the element no longer has that pose.
            _assumed.RemoveAll((object a) => a?.GetType().GetProperty("elementId")?.GetValue(a) as string == elementId && ((a?.GetType().GetProperty("kind")?.GetValue(a) as string == "terminal_snap") || a?.GetType().GetProperty("kind")?.GetValue(a) as string == "terminal_turn"));
            LocationPoint locationPoint2 = instance.Location as LocationPoint;
            // Distance from the recorded point in millimetres, or NaN when the element has no
            // point location.
            double num2 = ((locationPoint2 == null) ? double.NaN : MmOf(locationPoint2.Point.DistanceTo(term.PlacedAt)));
            // Counts as restored only if WriteFidelity judges the distance equal to 0 and the
            // rotation is within 1e-6 radians of the recorded one.
            bool flag = locationPoint2 != null && WriteFidelity.Compare(FidelityQuantity.Length, 0.0, num2, null) == 0 && Math.Abs(locationPoint2.Rotation - term.PlacedRotation) <= 1E-06;
            // The ledger row expects 0 and stores the measured distance, or null when it was NaN.
            _ledger.AddRow(elementId, "location.restored", 0.0, (double.IsNaN(num2) ? ((double?)null) : new double?(num2)), "mm", null, flag);
            if (!flag)
            {
                _ledger.Raise("READBACK_MISMATCH", readBackPath + ": R100: the terminal's join was not made and it could not be put back where it was placed (it is " + WriteFidelity.Invariant(num2) + " mm away), so it is not at its IR position.", elementId, readBackPath, "location.restored", 0.0, num2, "mm", 0.01, null);
            }
            else
            {
                AddWarning(warnings, $"network.terminals[{index}]: R100: its join was not made, so it was put back at its IR position and turn (kept, TERMINAL_NOT_JOINED).");
            }
        }

        /// <summary>
        /// Turns a terminal that has exactly one free HVAC connector so that it faces the nearest
        /// free end connector of its duct. Returns true only when a turn was made, and records that
        /// turn as an assumption.
        /// </summary>
        private bool TryTurnToFace(FamilyInstance instance, TerminalSpec term, int terminalIndex, List<string> warnings)
        {
            List<Connector> list;
            List<Connector> list2;
            XYZ xYZ;
            try
            {
                list = instance.MEPModel?.ConnectorManager?.Connectors?.Cast<Connector>().Where((Connector c) => c.Domain == Domain.DomainHvac && !c.IsConnected).ToList();
                list2 = ResolveDuct(term.ConnectSegment)?.ConnectorManager?.Connectors?.Cast<Connector>().Where((Connector c) => c.Domain == Domain.DomainHvac && !c.IsConnected && c.ConnectorType == ConnectorType.End).ToList();
                xYZ = (instance.Location as LocationPoint)?.Point;
            }
            catch (Exception ex) when (IsRevitRefusal(ex))
            {
                return false;
            }
            if (list == null || list.Count != 1 || list2 == null || list2.Count == 0 || xYZ == null)
            {
                return false;
            }
            Connector source = list[0];
            // Picks the duct end nearest the terminal's placement point, e.g. ends 0.3 ft and 12
            // ft away give the 0.3 ft end.
            Connector facing = list2.OrderBy((Connector c) => c.Origin.DistanceTo(xYZ)).First();
            XYZ basisZ = source.CoordinateSystem?.BasisZ;
            XYZ basisZ2 = facing.CoordinateSystem?.BasisZ;
            if (basisZ == null || basisZ2 == null)
            {
                return false;
            }
            // The angle comes from both connectors' Z axes; a null result or a turn under 0.01
            // degrees is treated as no turn needed.
            double? num = TerminalFacingRules.TurnToFaceDeg(basisZ.X, basisZ.Y, basisZ.Z, basisZ2.X, basisZ2.Y, basisZ2.Z);
            if (!num.HasValue || Math.Abs(num.Value) < 0.01)
            {
                return false;
            }
            string text = MepPlacement.Turn(_doc, instance, num.Value, xYZ);
            if (text != null)
            {
                // A refused turn is only a warning; the terminal stays as placed and the caller
                // may still try to join it.
                AddWarning(warnings, $"network.terminals[{terminalIndex}]: could not turn the terminal {num.Value:F1} degrees to face segment " + "'" + term.ConnectSegment.Id + "' (" + text + "); it is not connected unless its connector already faces the duct.");
                return false;
            }
            _assumed.Add(new
            {
                kind = "terminal_turn",
                elementId = instance.Id.GetValue().ToString(),
                terminal = terminalIndex,
                value = Math.Round(num.Value, 3),
                unit = "deg",
                note = "the IR gives no facing for this terminal; its connector is horizontal, so it was turned about the vertical through its placement point until the connector points against the end of the segment it joins (a face-to-face join is the only one Revit keeps)"
            });
            return true;
        }

        /// <summary>
        /// Logs a nudge in millimetres, rounded to three places, as an assumption for the element;
        /// -1 marks a nudge not tied to a terminal index.
        /// </summary>
        private void RecordSnap(FamilyInstance instance, int terminalIndex, double distanceFeet)
        {
            _assumed.Add(new
            {
                kind = "terminal_snap",
                elementId = instance.Id.GetValue().ToString(),
                terminal = terminalIndex,
                value = Math.Round(MmOf(distanceFeet), 3),
                unit = "mm",
                note = "the terminal family's connector sits at a fixed offset from its placement point, so the instance was moved that far to make its connector meet the duct connector"
            });
        }

        /// <summary>
        /// Nudges a single terminal onto its nearest same-domain duct connector without using any
        /// exhausted set. It regenerates right after the move and records the nudge with index -1.
        /// </summary>
        private void SnapTerminalToDuct(FamilyInstance instance, List<Connector> terminalConnectors, List<Connector> ductFree, string prefix, List<string> warnings)
        {
            // Any null input returns silently and no move is made.
            if (instance == null || terminalConnectors == null || ductFree == null)
            {
                return;
            }
            Connector source = null;
            Connector free = null;
            double num = double.MaxValue;
            foreach (Connector c in terminalConnectors)
            {
                foreach (Connector c2 in ductFree)
                {
                    if (c.Domain == c2.Domain)
                    {
                        double num2 = c.Origin.DistanceTo(c2.Origin);
                        if (num2 < num)
                        {
                            num = num2;
                            source = c;
                            free = c2;
                        }
                    }
                }
            }
            // As in PreSnapTerminals, no move is made when the pair already coincides or is
            // farther apart than SnapMaxFeet.
            if (source == null || num <= CoincidenceToleranceFeet || num > SnapMaxFeet)
            {
                return;
            }
            try
            {
                ElementTransformUtils.MoveElement(_doc, instance.Id, free.Origin - source.Origin);
                RecordSnap(instance, -1, num);
                _doc.Regenerate();
            }
            catch (Exception ex)
            {
                // A failed move leaves the terminal where it was and reports the gap, prefixed
                // with the caller's text.
                AddWarning(warnings, prefix + $"could not nudge the terminal onto the duct connector ({MmOf(num):F3}mm away): " + ex.Message + ". Leaving it where it was placed.");
            }
        }
    }
}
