/*
 * Handles HVAC zone requests: listing zones, creating a zone on a level and phase, and adding
 * spaces to an existing zone. The caller stores a request with SetParameters and Revit later runs
 * Execute on its API thread. Execute routes the normalized action to ListZones, Create or
 * AddSpaces, stores the returned object in Result, and signals the wait handle in its finally
 * block so WaitForCompletion can return. Create and AddSpaces resolve every id to a Level, Zone or
 * Space before opening their named transaction, and a dry run stops there without changing the
 * document. Any exception becomes an ok=false result that names the transaction if one had
 * started.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// ExternalEvent handler for managing HVAC Zones (Revit's HVAC System Zone abstraction).
    /// A Zone groups Spaces on a level within a phase and is consumed as the input to duct/pipe
    /// sizing. Actions: create, add_spaces, list.
    ///
    ///   result JSON:
    ///     create     -> { ok, id, name, levelId, phaseName, spaceIds, transactionName, ms, warnings }
    ///     add_spaces -> { ok, zoneId, spaceIds, transactionName, ms, warnings }
    ///     list       -> { ok, ms, warnings, count, zones:[{ id, name, phaseId, phaseName,
    ///                      spaceIds, area }] }
    ///   create defaults to the last phase of the document when phaseName is not given;
    ///   add_spaces ignores phaseName. Id resolution rejects non-Zone/non-Level elements.
    /// </summary>
    public class ManageZoneEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion clear it, Execute's finally sets
        /// it, and WaitForCompletion blocks on it.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Assigned at the start of each Execute. The _uiDoc and _doc properties dereference it on
        /// every access, so they work only after Execute has stored the application.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// These names label the undo-stack entries and are echoed back as transactionName in
        /// results.
        /// </summary>
        private const string TxnCreate = "MCP:manage_zone/create";
        private const string TxnAddSpaces = "MCP:manage_zone/add_spaces";

        private const string Unsupported2027Message =
            "Revit 2027 removed Document.NewZone and most of Mechanical.Zone (docs/20 §2). " +
            "A replacement surface exists — Analysis.GenericZone.CreateSpaceBased via " +
            "Mechanical.SystemZoneElementType (docs/25 §6.1) — but it is not wired here: its " +
            "behavioural equivalence to the pre-2027 Zone workflow is unconfirmed at Ring 2, so this " +
            "refuses rather than guess. 'list' still works via the read-only Zone surface that " +
            "survives in 2027.";

        /// <summary>
        /// Clears the signal without replacing RequestData, so a later wait blocks until the next
        /// Execute finishes.
        /// </summary>
        public void ResetCompletion() => _resetEvent.Reset();

        public ZoneRequestInfo RequestData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// Resetting here means a following WaitForCompletion waits for this request instead of
        /// returning at once on the previous request's signal.
        /// </summary>
        public void SetParameters(ZoneRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Create and AddSpaces set this by ref only after Transaction.Start succeeds. It stays
            // null for list, for dry runs and for validation failures, so the error result reports
            // a transaction only when one was opened.
            string txnStarted = null;
            try
            {
                // A missing request is replaced with a new ZoneRequestInfo so dispatch still runs.
                // A null Action becomes an empty string, which matches no case.
                var info = RequestData ?? new ZoneRequestInfo();
                // Trimming and lowercasing let input such as " Create " match "create".
                var action = (info.Action ?? "").Trim().ToLowerInvariant();
                switch (action)
                {
                    case "list":
                        Result = ListZones(sw, warnings);
                        break;
                    case "create":
                        Result = Create(info, sw, warnings, ref txnStarted);
                        break;
                    case "add_spaces":
                        Result = AddSpaces(info, sw, warnings, ref txnStarted);
                        break;
                    default:
                        // The message quotes the raw Action text, not the normalized one.
                        throw new System.ArgumentException(
                            $"Unknown action '{info.Action}'. Valid: create, add_spaces, list.");
                }
            }
            catch (Exception ex)
            {
                // Every exception, including argument errors raised during resolution, ends here
                // and replaces Result with a failure object. Warnings gathered before the failure
                // stay in it.
                sw.Stop();
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    transactionName = txnStarted,
                    ms = sw.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // The handle is set even on failure, so a waiting caller is released instead of
                // waiting out its timeout.
                _resetEvent.Set();
            }
        }

        // ---------- list (read-only) ----------

        private object ListZones(Stopwatch sw, List<string> warnings)
        {
            // Properties used: Name, Phase (nullable Phase), Spaces (nullable SpaceSet), Area (read-only).
            var zones = new FilteredElementCollector(_doc)
                .OfClass(typeof(Zone))
                .Cast<Zone>();
            // Each zone property is read inside its own try/catch. A property that throws leaves
            // only that field null or empty, and the zone and the rest of the list are still
            // returned.
            var items = new List<object>();
            foreach (var z in zones)
            {
                string phaseId = null; string phaseName = null;
                try
                {
                    var phase = z.Phase;
                    if (phase != null)
                    {
                        phaseId = phase.Id.GetValue().ToString();
                        phaseName = SafeName(phase);
                    }
                }
                catch { }
                // When reading Spaces throws partway through, the ids collected before the throw
                // are kept.
                var spaceIds = new List<string>();
                try
                {
                    foreach (Space sp in z.Spaces)
                    {
                        spaceIds.Add(sp.Id.GetValue().ToString());
                    }
                }
                catch { }
                double? area = null;
                try
                {
                    // Rounds to four decimals in Revit internal units, e.g. 123.456789 becomes
                    // 123.4568. The value stays null if reading Area throws.
                    area = System.Math.Round(z.Area, 4);
                }
                catch { }

                // id holds the raw GetValue result, while phaseId and spaceIds are converted to
                // strings.
                items.Add(new Dictionary<string, object>
                {
                    ["id"] = z.Id.GetValue(),
                    ["name"] = SafeName(z),
                    ["phaseId"] = phaseId,
                    ["phaseName"] = phaseName,
                    ["spaceIds"] = spaceIds.ToArray(),
                    ["area"] = area
                });
            }
            // ListZones adds nothing to warnings, so the list is returned as it was passed in.
            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["count"] = items.Count,
                ["zones"] = items
            };
        }

        // ---------- create ----------

        private object Create(ZoneRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            // Validation runs in this order: level, then name, then phase, then spaces. A request
            // with both a bad levelId and no name reports only the level error. All of these run
            // before any transaction, so failing here leaves the document untouched.
            var level = ResolveLevel(info.LevelId);
            if (string.IsNullOrWhiteSpace(info.Name))
            {
                throw new System.ArgumentException("name is required for create.");
            }
            // With no phaseName, ResolvePhase adds a warning about the phase it chose by default.
            var phase = ResolvePhase(info.PhaseName, warnings);

            // Spaces are optional at creation but resolved up-front so a mistyped id fails honestly
            // before the Revit call; unresolved ids are warned, not fatal.
            var spaces = ResolveSpaces(info.SpaceIds, warnings, out var resolvedSpaceIds);

            // The dry run returns only after all resolution has run, so it reports the same errors
            // and warnings a real run would, without opening a transaction.
            if (info.DryRun)
            {
                sw.Stop();
                return new
                {
                    ok = true,
                    dryRun = true,
                    transactionName = (string)null,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                    params_ = new
                    {
                        name = info.Name,
                        levelId = level.Id.GetValue().ToString(),
                        phaseName = SafeName(phase),
                        spaceIds = resolvedSpaceIds.ToArray()
                    }
                };
            }

            // Use an explicit Transaction (not TransactionGroup) so this command leaves an atomic
            // per-call boundary on the ribbon undo stack.
            using (var txn = new Transaction(_doc, TxnCreate))
            {
                // txnStarted is assigned after Start, so if Start itself throws, the failure
                // result carries a null transactionName.
                txn.Start();
                txnStarted = TxnCreate;
                try
                {
                    // NewZone takes only the level and phase, so the name and members are applied
                    // in the steps below.
                    var zone = _doc.Create.NewZone(level, phase);
                    if (zone == null)
                    {
                        throw new System.InvalidOperationException(
                            $"Document.NewZone returned null for level '{level.Name}' / phase '{SafeName(phase)}'.");
                    }

                    // NewZone does not take a name; set it explicitly.
                    zone.Name = info.Name;

                    // With no resolved spaces, AddSpaces is skipped and the committed zone has no
                    // members.
                    if (spaces.Count > 0)
                    {
                        var spaceSet = new SpaceSet();
                        foreach (var s in spaces)
                        {
                            spaceSet.Insert(s);
                        }
                        // AddSpaces is the authoritative membership call; it is separate from the
                        // initial creation because NewZone alone yields a member-less zone.
                        if (!zone.AddSpaces(spaceSet))
                        {
                            // A false return from AddSpaces is recorded as a warning only; the
                            // transaction still commits, so the zone is kept.
                            warnings.Add(
                                "Zone.AddSpaces reported failure while adding the initial spaces " +
                                "(no exception was thrown) - the zone was created but may not carry " +
                                "all requested spaces; verify with a follow-up list/add_spaces call.");
                        }
                    }

                    // The id is captured before Commit and returned as a string.
                    var newId = zone.Id.GetValue().ToString();
                    txn.Commit();
                    sw.Stop();
                    return new
                    {
                        ok = true,
                        id = newId,
                        name = info.Name,
                        levelId = level.Id.GetValue().ToString(),
                        phaseName = SafeName(phase),
                        spaceIds = resolvedSpaceIds.ToArray(),
                        transactionName = TxnCreate,
                        ms = sw.ElapsedMilliseconds,
                        warnings
                    };
                }
                catch (System.Exception)
                {
                    // Any exception inside the transaction rolls back the zone creation. The
                    // rethrow reaches Execute's catch, which reports TxnCreate as the transaction
                    // name.
                    txn.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// The zone is resolved before spaceIds are checked, so a bad zoneId is reported first.
        /// </summary>
        private object AddSpaces(ZoneRequestInfo info, Stopwatch sw, List<string> warnings, ref string txnStarted)
        {
            var zone = ResolveZone(info.ZoneId);
            // This check rejects a missing or empty request list. The check after resolution
            // rejects a list in which nothing resolved.
            if (info.SpaceIds == null || info.SpaceIds.Count == 0)
            {
                throw new System.ArgumentException("spaceIds is required and must be non-empty for add_spaces.");
            }

            var spaces = ResolveSpaces(info.SpaceIds, warnings, out var resolvedSpaceIds);
            // Example: spaceIds ["abc", "999"], where no element 999 exists. Both entries are
            // skipped with a warning, and this throws. Execute's catch returns the failure
            // together with that warning.
            if (spaces.Count == 0)
            {
                throw new System.ArgumentException(
                    "No spaceId resolved to a Space - nothing to add.");
            }

            if (info.DryRun)
            {
                sw.Stop();
                return new
                {
                    ok = true,
                    dryRun = true,
                    transactionName = (string)null,
                    ms = sw.ElapsedMilliseconds,
                    warnings,
                    params_ = new
                    {
                        zoneId = zone.Id.GetValue().ToString(),
                        spaceIds = resolvedSpaceIds.ToArray()
                    }
                };
            }

            using (var txn = new Transaction(_doc, TxnAddSpaces))
            {
                txn.Start();
                txnStarted = TxnAddSpaces;
                try
                {
                    var spaceSet = new SpaceSet();
                    foreach (var s in spaces)
                    {
                        spaceSet.Insert(s);
                    }
                    // As in Create, a false return only adds a warning and the transaction still
                    // commits.
                    if (!zone.AddSpaces(spaceSet))
                    {
                        warnings.Add(
                            "Zone.AddSpaces reported failure (no exception was thrown) - some or " +
                            "all spaces may not have been added; verify with a follow-up list call.");
                    }

                    txn.Commit();
                    sw.Stop();
                    return new
                    {
                        ok = true,
                        zoneId = zone.Id.GetValue().ToString(),
                        spaceIds = resolvedSpaceIds.ToArray(),
                        transactionName = TxnAddSpaces,
                        ms = sw.ElapsedMilliseconds,
                        warnings
                    };
                }
                catch (System.Exception)
                {
                    // The rollback undoes any partial membership change before Execute's catch
                    // reports TxnAddSpaces.
                    txn.RollBack();
                    throw;
                }
            }
        }

        // ---------- resolution helpers ----------

        private Phase ResolvePhase(string phaseName, List<string> warnings)
        {
            // A Zone needs a phase, so a document with no phases fails before any lookup.
            var phases = _doc.Phases;
            if (phases == null || phases.Size == 0)
            {
                throw new System.InvalidOperationException(
                    "This document has no phases - a Zone cannot be created without one.");
            }

            if (!string.IsNullOrWhiteSpace(phaseName))
            {
                // The input is trimmed and compared case-insensitively against each phase name in
                // PhaseArray order, and the first match wins. A phase whose name cannot be read
                // (null) never matches.
                var want = phaseName.Trim();
                for (int i = 0; i < phases.Size; i++)
                {
                    var p = phases[i];
                    if (string.Equals(SafeName(p), want, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }
                }
                // When nothing matches, the error lists every phase name so the caller can retry
                // with a valid one.
                var names = new List<string>();
                for (int i = 0; i < phases.Size; i++)
                {
                    names.Add(SafeName(phases[i]));
                }
                throw new System.ArgumentException(
                    $"No phase named '{want}'. Available: {string.Join(", ", names)}.");
            }

            // PhaseArray's last entry is the highest-index / current phase in a standard project.
            var current = phases[phases.Size - 1];
            // Example: with phases "Existing" and "New Construction", the default is "New
            // Construction". The warning tells the caller which phase was used.
            warnings.Add(
                $"phaseName was not given; defaulted to the last/current phase '{SafeName(current)}'. Pass phaseName to choose explicitly.");
            return current;
        }

        /// <summary>
        /// The text is trimmed and parsed as a long, looked up, then type-checked. Each failure has
        /// its own message: missing, not numeric, no element, or wrong class.
        /// </summary>
        private Level ResolveLevel(string levelIdText)
        {
            if (string.IsNullOrWhiteSpace(levelIdText))
            {
                throw new System.ArgumentException("levelId is required for create.");
            }
            if (!long.TryParse(levelIdText.Trim(), out var idInt))
            {
                throw new System.ArgumentException($"levelId '{levelIdText}' is not a valid element id.");
            }

            var elem = _doc.GetElement(ElementIdCompat.New(idInt));
            if (elem == null)
            {
                throw new System.ArgumentException($"No element with id {idInt} (levelId).");
            }
            // An id that exists but is not a Level, such as a wall, is rejected with the element's
            // runtime type name.
            if (!(elem is Level level))
            {
                throw new System.ArgumentException(
                    $"Element {idInt} (levelId) is a {elem.GetType().Name}, not a Level.");
            }
            return level;
        }

        /// <summary>
        /// Follows the same checks as ResolveLevel but requires a Zone. It is used only by
        /// add_spaces.
        /// </summary>
        private Zone ResolveZone(string zoneIdText)
        {
            if (string.IsNullOrWhiteSpace(zoneIdText))
            {
                throw new System.ArgumentException("zoneId is required for add_spaces.");
            }
            if (!long.TryParse(zoneIdText.Trim(), out var idInt))
            {
                throw new System.ArgumentException($"zoneId '{zoneIdText}' is not a valid element id.");
            }

            var elem = _doc.GetElement(ElementIdCompat.New(idInt));
            if (elem == null)
            {
                throw new System.ArgumentException($"No element with id {idInt} (zoneId).");
            }
            if (!(elem is Zone zone))
            {
                throw new System.ArgumentException(
                    $"Element {idInt} (zoneId) is a {elem.GetType().Name}, not a Zone.");
            }
            return zone;
        }

        /// <summary>
        /// Resolves space id strings to Mechanical.Space elements (Mechanical.Space here is the
        /// HVAC Space element class, per the Revit API, not the Document.Create.NewSpace overload).
        /// Unresolved ids are warned and skipped rather than failing the whole batch.
        /// </summary>
        private List<Space> ResolveSpaces(
            List<string> spaceIds,
            List<string> warnings,
            out List<string> resolvedIds)
        {
            // A null list returns an empty list and empty resolvedIds without a warning. Blank
            // entries are skipped silently, and duplicate ids are not collapsed, so each
            // occurrence is added again.
            var spaces = new List<Space>();
            resolvedIds = new List<string>();
            if (spaceIds == null)
            {
                return spaces;
            }

            var missing = new List<string>();
            foreach (var raw in spaceIds)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }
                if (!long.TryParse(raw.Trim(), out var idInt))
                {
                    missing.Add(raw + " (not a number)");
                    continue;
                }

                // A lookup that throws is treated like a missing element and reported as "(not
                // found)".
                Element elem = null;
                try
                {
                    elem = _doc.GetElement(ElementIdCompat.New(idInt));
                }
                catch { }

                if (!(elem is Space space))
                {
                    // The reason label tells the caller whether the id matched nothing or matched
                    // some other kind of element.
                    missing.Add(raw.Trim() + (elem != null ? " (not a Space)" : " (not found)"));
                    continue;
                }

                spaces.Add(space);
                resolvedIds.Add(space.Id.GetValue().ToString());
            }

            // The count covers every skipped id, but at most 15 are listed. For example, 20 bad
            // ids give "20 spaceId(s)..." followed by 15 entries.
            if (missing.Count > 0)
            {
                warnings.Add(
                    $"{missing.Count} spaceId(s) did not resolve to a Space and were skipped: " +
                    $"{string.Join(", ", missing.Take(15))}.");
            }
            return spaces;
        }

        /// <summary>
        /// Returns null for a null element or when reading Name throws, so names can be built into
        /// messages and results without extra guards.
        /// </summary>
        private static string SafeName(Element el)
        {
            try { return el?.Name; }
            catch { return null; }
        }

        /// <summary>
        /// Returns false if the handle is not set within the timeout (10 seconds by default).
        /// Result may then still hold an earlier request's value.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);
        /// <summary>
        /// This is the display name the event framework reports for this handler.
        /// </summary>
        public string GetName() => "Manage Zone";
    }
}
