/*
 * Creates one duct in the active Revit document from a request object, either as a dry-run plan or
 * as a real write. SetParameters stores the request and resets the wait handle. Execute then runs
 * on Revit's main thread and resolves the system type, duct type and level, converts the
 * endpoints, and records shape and size checks in a ledger before any change to the document. The
 * real write runs inside one transaction: it creates the duct, sizes it by its actual connector
 * shape, writes mark, provenance and labels, verifies them, then commits or rolls back. Every
 * outcome, exceptions included, becomes an envelope stored in Result, and WaitForCompletion blocks
 * until Execute signals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Handles external events for creating ducts in Revit.
    ///
    /// <para>The duct type and the level are required (by id or by name). The system type
    /// is optional; without one the duct is created with no MEP system assignment. The
    /// shape and the size parameters matching it are required; with <c>strict: false</c>
    /// a missing size is reported as left at the type default. Explicit endpoints are
    /// level-relative.</para>
    ///
    /// <para><b>Atomicity</b>: everything posted in one Execute is written in one
    /// transaction by <see cref="StrictParameterWrite.CommitOrRollBack"/>, and a refusal
    /// found before the transaction stops the call without any write.</para>
    /// </summary>
    public class CreateDuctEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. ResetCompletion and SetParameters clear it and only Execute's
        /// finally block sets it, so a waiter is released once per Execute whether the call
        /// succeeds, refuses or throws.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Used both as the transaction's name and as the input to the Txn label in every envelope
        /// that reports a transaction.
        /// </summary>
        private const string TransactionName = "MCP:create_duct";

        // The application handle captured at Execute entry.
        private UIApplication _uiApp;

        /// <summary>
        /// Read through _uiApp on each access, so _uiDoc, _doc and every helper that uses them
        /// (name resolution, candidate lists) only work after Execute has stored the application
        /// handle.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Resets the completion event before a new request.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Input data for duct creation.
        /// </summary>
        public DuctCreationInfo DuctData { get; private set; }

        /// <summary>
        /// The command result, set by Execute.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Sets the input parameters and resets the wait handle. The response is not
        /// collected here; <see cref="Result"/> is set by Execute, which runs on Revit's
        /// main thread.
        /// </summary>
        public void SetParameters(DuctCreationInfo data)
        {
            // Result is not touched here; it keeps its earlier value until the next Execute
            // replaces it.
            DuctData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// The actual Revit API call for creating a duct.
        /// Executed on Revit's main thread via ExternalEvent.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Must come first: every later _doc access, including inside the resolvers, goes
            // through this handle.
            _uiApp = uiapp;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // The ledger and the flags live outside the try so the catch block can still build an
            // error envelope from whatever was recorded before a failure.
            var ledger = new FidelityLedger(true);
            FidelityFailureCollector collector = null;
            bool transactionCreated = false;
            bool committed = false;
            string newId = null;

            try
            {
                // A null request throws into the outer catch, which still produces an error
                // envelope and signals the wait handle.
                DuctCreationInfo info = DuctData ?? throw new ArgumentNullException(nameof(DuctData), "No duct data provided");

                // The ledger is built before the request is known, so strictness is applied here,
                // before any check records into it.
                ledger.Strict = info.Strict;

                // ---- Pre-flight (no document mutation) ----

                if (info.StartPoint == null || info.EndPoint == null)
                {
                    // Both endpoints are checked before any lookup, so a request missing a point
                    // fails without resolving any element.
                    throw new ArgumentException(
                        "create_duct requires both startPoint and endPoint.");
                }

                // System type: optional type-or-id resolver; no assignment is legal.
                bool systemTypeProvided = !string.IsNullOrWhiteSpace(info.SystemTypeId)
                    || !string.IsNullOrWhiteSpace(info.SystemTypeName);
                // InvalidElementId is what Duct.Create receives when no system type was named,
                // matching the warning below.
                ElementId systemTypeId = ElementId.InvalidElementId;
                if (systemTypeProvided)
                {
                    // An id or name that matches nothing makes the resolver throw, so a named but
                    // unknown system type fails the whole call instead of falling back to no
                    // assignment.
                    systemTypeId = ResolveByIdOrName<MechanicalSystemType>(
                        info.SystemTypeId, info.SystemTypeName, "MechanicalSystemType");
                }
                else
                {
                    warnings.Add("No systemTypeId/systemTypeName provided; duct will be created " +
                                 "without a MEP system assignment (ElementId.InvalidElementId).");
                }

                // Duct type: no default, explicit or refused.
                ElementId ductTypeId = ResolveByIdOrName<DuctType>(
                    info.DuctTypeId, info.DuctTypeName, "DuctType");
                // The resolver returns null only when neither id nor name was given; an
                // unresolvable value has already thrown with a candidate list.
                if (ductTypeId == null)
                {
                    throw new ArgumentException(
                        "create_duct requires ductTypeId or ductTypeName - there is no default " +
                        "DuctType. " + CandidateList<DuctType>());
                }

                // Level: required, explicit or refused.
                ElementId levelId = ResolveByIdOrName<Level>(
                    info.LevelId, info.LevelName, "Level");
                // Same rule as the duct type: null means nothing was supplied, since a bad id or
                // name has already thrown.
                if (levelId == null)
                {
                    throw new ArgumentException(
                        "create_duct requires levelId or levelName - there is no default level. " +
                        CandidateList<Level>());
                }
                // The resolver already checked that this element is a Level, so the cast yields
                // the level for a resolved id.
                var level = _doc.GetElement(levelId) as Level;

                // Start and end translate to project feet as level-relative offsets.
                XYZ startXYZ = LevelDatum.ToProjectFeet(info.StartPoint, level);
                XYZ endXYZ = LevelDatum.ToProjectFeet(info.EndPoint, level);

                // The declared shape decides the size parameters: a round duct is sized
                // by diameter, a rectangular one by width and height.
                string shape = NormalizeShape(info.Shape);
                // NormalizeShape maps unknown spellings to null too, so "rectangular" or "oval" is
                // recorded as a missing shape just like an absent one.
                if (shape == null)
                {
                    ledger.Missing("shape", "shape",
                        "shape ('round' or 'rect') is required: the size parameters to write " +
                        "depend on it.");
                }

                // With a null shape this list is empty, so an absent shape produces only the
                // single shape entry above; shape "rect" with only widthMm given yields one
                // heightMm entry.
                List<(BuiltInParameter param, string schema)> missingSizes = MissingSizes(info, shape);
                foreach (var (param, schema) in missingSizes)
                {
                    ledger.Missing(param.ToString(), schema,
                        schema + " is required for a " + shape + " duct: with strict:true a " +
                        "size is never defaulted (docs/48 section 1.2).");
                }

                var provenancePlan = new ProvenanceWriter(_doc, ledger)
                    .Prepare(info.Provenance, "provenance");
                var labelPlan = new LabelWriter(_doc, ledger).Prepare(info.Labels, "labels");

                // ---- Dry run: the plan, nothing committed ----
                if (info.DryRun)
                {
                    // Only lenient requests get ASSUMED_TYPE_DEFAULT notes, one per missing size,
                    // describing what the real call would do; strict plans carry only the Missing
                    // entries.
                    if (!ledger.Strict)
                    {
                        foreach (var (param, schema) in missingSizes)
                        {
                            ledger.Raise("ASSUMED_TYPE_DEFAULT",
                                schema + " was not given: with strict:false the real call " +
                                "would use the type default.", null, schema,
                                param.ToString());
                        }
                    }

                    stopwatch.Stop();
                    // The dry run returns before the refusal check below, so a plan is produced
                    // even when the ledger already holds a refusal.
                    var dryPlan = new FidelityEnvelope(ledger)
                    {
                        DryRun = true,
                        Txn = null,
                        Ms = stopwatch.ElapsedMilliseconds
                    };
                    dryPlan.AddWarnings(warnings);
                    // The ids are the resolved ones and the points are the converted
                    // level-relative positions in project feet, so the plan shows what Duct.Create
                    // would receive.
                    dryPlan.Extras["plan"] = new
                    {
                        systemTypeId = systemTypeProvided
                            ? systemTypeId.GetValue().ToString()
                            : (string)null,
                        ductTypeId = ductTypeId.GetValue().ToString(),
                        levelId = levelId.GetValue().ToString(),
                        startPoint = new { x = startXYZ.X, y = startXYZ.Y, z = startXYZ.Z },
                        endPoint = new { x = endXYZ.X, y = endXYZ.Y, z = endXYZ.Z },
                        size = BuildSizeParamsFeet(info, shape)
                    };
                    // Provenance and label sections appear in the plan only when their prepared
                    // plans have entries.
                    if (provenancePlan.Count > 0)
                        dryPlan.Extras["provenance"] = provenancePlan.Values
                            .ToDictionary(kv => kv.Key, kv => kv.Value);
                    if (labelPlan.Count > 0)
                        dryPlan.Extras["labels"] = labelPlan.Values
                            .ToDictionary(kv => kv.Key, kv => kv.Value);
                    Result = dryPlan.Complete();
                    return;
                }

                // A refusal stops the real call before the transaction.
                if (ledger.HasRefusal)
                {
                    // Any refusal recorded so far ends the call here with Txn null, so no
                    // transaction is ever started for a refused request.
                    stopwatch.Stop();
                    var refused = new FidelityEnvelope(ledger)
                    {
                        Committed = false,
                        Txn = null,
                        Ms = stopwatch.ElapsedMilliseconds
                    };
                    refused.AddWarnings(warnings);
                    Result = refused.Complete();
                    return;
                }

                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    // transactionCreated is set only after Start succeeds, so TxnLabel in either
                    // envelope reflects whether a transaction actually ran.
                    transaction.Start();
                    transactionCreated = true;
                    // The collector is attached before any change, so failures raised while the
                    // duct is created and edited are captured and later absorbed into the
                    // envelope.
                    collector = FidelityFailureCollector.Install(transaction);

                    try
                    {
                        Duct createdDuct = Duct.Create(_doc, systemTypeId, ductTypeId, levelId, startXYZ, endXYZ);
                        if (createdDuct == null)
                        {
                            throw new InvalidOperationException("Duct.Create returned null.");
                        }
                        // The id is taken right after creation, so readback rows, ledger entries
                        // and the final ElementIds all refer to the same element.
                        newId = StrictParameterWrite.IdOf(createdDuct);

                        var writes = new StrictWriteSet();
                        // All writes go into one set, and verification runs only after all of
                        // them, so Verify checks every queued write together.
                        ApplySizing(createdDuct, info, shape, writes, ledger, warnings);
                        StrictParameterWrite.SetMark(writes, ledger, createdDuct, info.Mark);
                        provenancePlan.Apply(writes, createdDuct);
                        labelPlan.Apply(writes, createdDuct);

                        // Verification and the endpoint comparison run while the transaction is
                        // still open, so CommitOrRollBack can use their ledger entries to decide
                        // whether to keep or discard the duct.
                        StrictParameterWrite.Verify(_doc, writes, ledger);
                        StrictParameterWrite.VerifyEndpoints(
                            ledger, createdDuct, startXYZ, endXYZ);
                        committed = StrictParameterWrite.CommitOrRollBack(transaction, ledger);
                    }
                    catch (Exception)
                    {
                        // Only a transaction still in the Started state is rolled back, so one
                        // already ended by CommitOrRollBack is not touched again. The exception is
                        // then rethrown to the outer catch, which builds the error envelope.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                        {
                            transaction.RollBack();
                        }
                        throw;
                    }
                }

                stopwatch.Stop();
                var result = new FidelityEnvelope(ledger)
                {
                    Committed = committed,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionCreated, committed),
                    Ms = stopwatch.ElapsedMilliseconds
                };

                // A rolled-back duct no longer exists, so its id is reported only after a commit.
                if (committed)
                {
                    result.ElementIds.Add(newId);
                }
                result.AddWarnings(warnings);
                // The collector is null when no transaction was started, and the null-conditional
                // passes null on in that case.
                result.AbsorbCaptured(collector?.All, 60);
                Result = result.Complete();
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Built from the same ledger, so entries recorded before the exception still
                // appear next to the error message.
                var error = new FidelityEnvelope(ledger)
                {
                    Committed = false,
                    Txn = FidelityEnvelope.TxnLabel(TransactionName, transactionCreated, false),
                    Ms = stopwatch.ElapsedMilliseconds,
                    Error = ex.Message
                };
                error.AddWarnings(warnings);
                error.AbsorbCaptured(collector?.All, 60);
                Result = error.Complete();
            }
            finally
            {
                // Runs on every path, including the dry-run and refusal returns, so a waiter is
                // released as soon as Execute ends instead of running out its timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// The size parameters a strict request must supply for the declared shape, each
        /// paired with its schema name.
        /// </summary>
        private static List<(BuiltInParameter param, string schema)> MissingSizes(
            DuctCreationInfo info, string shape)
        {
            var missing = new List<(BuiltInParameter, string)>();
            // Any shape other than the two normalized values, null included, yields an empty list.
            if (shape == "round")
            {
                if (!info.DiameterMm.HasValue)
                {
                    missing.Add((BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "diameterMm"));
                }
            }
            else if (shape == "rect")
            {
                if (!info.WidthMm.HasValue)
                {
                    missing.Add((BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "widthMm"));
                }
                if (!info.HeightMm.HasValue)
                {
                    missing.Add((BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "heightMm"));
                }
            }
            return missing;
        }

        /// <summary>
        /// The shape the created duct actually resolved to, as a normalized 'round' or
        /// 'rect', read from its first connector; null when it cannot be read, in which
        /// case the declared shape stands.
        /// </summary>
        private static string DetectShape(Duct duct, List<string> warnings)
        {
            try
            {
                // The null-conditionals and FirstOrDefault turn a duct with no connector manager
                // or no connectors into a null result instead of an exception.
                var connectors = duct.ConnectorManager?.Connectors;
                Connector conn = connectors?.Cast<Connector>().FirstOrDefault();
                if (conn == null) return null;
                // Only the first connector is read. Profiles other than round and rectangular,
                // such as oval, give null, so the declared shape is used.
                switch (conn.Shape)
                {
                    case ConnectorProfileType.Round:
                        return "round";
                    case ConnectorProfileType.Rectangular:
                        return "rect";
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                // The exception becomes a warning, so a failed read never aborts the open
                // transaction.
                warnings.Add("Could not read the new duct's connector shape; falling back to " +
                             "the declared shape. (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Sizes the created duct by its own connector shape, which overrules the declared
        /// shape when they disagree; the disagreement is recorded as a readback mismatch.
        /// Falls back to the declared shape when the new duct's shape cannot be read.
        /// </summary>
        private static void ApplySizing(Duct duct, DuctCreationInfo info, string declaredShape,
            StrictWriteSet writes, FidelityLedger ledger, List<string> warnings)
        {
            string ductId = StrictParameterWrite.IdOf(duct);
            string detected = DetectShape(duct, warnings);
            // A mismatch is flagged only when both shapes are known. For example, declared 'rect'
            // on a type whose connector is round records a shape row of rect versus round and
            // raises READBACK_MISMATCH, then sizing continues as round using diameterMm.
            if (detected != null && declaredShape != null
                && detected != declaredShape)
            {
                ledger.AddRow(ductId, "shape", declaredShape, detected, null, null, false);
                ledger.Raise("READBACK_MISMATCH",
                    "Declared shape '" + info.Shape + "' does not match the resolved DuctType's " +
                    "actual connector shape '" + detected + "'; the declared size cannot be " +
                    "written to this duct.", ductId, "shape", "shape",
                    declaredShape, detected);
            }

            // The detected shape wins; the declared one is used only when the connector could not
            // be read.
            string shape = detected ?? declaredShape;
            if (shape == "round")
            {
                StrictParameterWrite.ApplyLength(writes, ledger, duct,
                    BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, "diameterMm", info.DiameterMm);
            }
            else if (shape == "rect")
            {
                StrictParameterWrite.ApplyLength(writes, ledger, duct,
                    BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "widthMm", info.WidthMm);
                StrictParameterWrite.ApplyLength(writes, ledger, duct,
                    BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "heightMm", info.HeightMm);
            }
            else
            {
                // Unreadable shape and no declared one: same refusal as a missing declared shape.
                ledger.Missing("shape", "shape",
                    "The duct's shape could not be determined, so no size can be written.");
                // The Missing entry is recorded in every case; lenient requests also get the note
                // that the size stays at the type default.
                if (!ledger.Strict)
                {
                    ledger.Raise("ASSUMED_TYPE_DEFAULT",
                        "The duct's shape could not be determined; its size was left at the " +
                        "type default.", ductId, "shape", "shape");
                }
            }
        }

        /// <summary>
        /// The planned size object for the requested values, in decimal feet (the
        /// Revit-internal unit).
        /// </summary>
        private static object BuildSizeParamsFeet(DuctCreationInfo info, string shape)
        {
            // The keys keep their request names while the values are in feet; a diameter of 304.8
            // mm plans as 1.0.
            if (shape == "round" && info.DiameterMm.HasValue)
            {
                return new { diameterMm = ParameterUnitHelper.MillimetersToFeet(info.DiameterMm.Value) };
            }
            // Rectangular sizes are planned only as a pair; with width or height missing, the plan
            // shows an empty size object.
            if (shape == "rect" && info.WidthMm.HasValue && info.HeightMm.HasValue)
            {
                return new
                {
                    widthMm = ParameterUnitHelper.MillimetersToFeet(info.WidthMm.Value),
                    heightMm = ParameterUnitHelper.MillimetersToFeet(info.HeightMm.Value)
                };
            }
            return new { };
        }

        /// <summary>
        /// Normalizes the requested shape to 'round' or 'rect'; null for an empty or
        /// unknown value.
        /// </summary>
        private static string NormalizeShape(string shape)
        {
            // Trimming and lowercasing accept " Round " and "RECT". A null input stays null
            // through the null-conditional and falls to the default case.
            switch (shape?.Trim().ToLowerInvariant())
            {
                case "round":
                    return "round";
                case "rect":
                    return "rect";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves an element reference (by ElementId or by name) to the matching
        /// element's ElementId.
        /// <para>
        /// Name resolution matches the element name exactly, case-insensitive, across all
        /// instances of the given class T; a "Family: Type" name also requires the family
        /// name to match.
        /// </para>
        /// <para>
        /// Returns the resolved ElementId, or null when neither idStr nor nameStr was provided (so
        /// the caller can decide whether a null result is an error).
        /// </para>
        /// Throws ArgumentException when a provided id/name cannot be resolved.
        /// </summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label)
            where T : Element
        {
            // An id takes precedence: when both an id and a name are given, the name is ignored.
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // Ids are parsed as 32-bit integers; a value such as "12a" fails here with the
                // candidate list appended.
                if (!int.TryParse(idStr.Trim(), out int parsedId))
                {
                    throw new ArgumentException(
                        $"{label}Id '{idStr}' is not a valid integer element id. {CandidateList<T>()}");
                }
                // The type check also rejects an existing element of another class, such as a
                // level id passed as a duct type, with the same not-found message.
                if (!(_doc.GetElement(new ElementId(parsedId)) is T found))
                {
                    throw new ArgumentException(
                        $"No {label} found with id '{idStr}'. {CandidateList<T>()}");
                }
                return found.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                // Accept either the bare type name or the "Family: Type" format.
                string familyPart = null;
                string typePart = nameStr.Trim();
                // The colon must come after the first character. "Rectangular Duct: Radius Elbows"
                // splits into family "Rectangular Duct" and type "Radius Elbows", while a leading
                // colon leaves the whole trimmed string as the type name.
                int colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                var collector = new FilteredElementCollector(_doc).OfClass(typeof(T));
                // FirstOrDefault takes the first match in collector order, so with duplicate names
                // the earliest element collected is used.
                T found = collector.Cast<T>().FirstOrDefault(e =>
                {
                    if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase))
                        return false;
                    if (familyPart != null)
                    {
                        // Only ElementType subclasses carry FamilyName.
                        return e is ElementType et
                            && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                    }
                    return true;
                });

                if (found == null)
                {
                    throw new ArgumentException(
                        $"No {label} named '{nameStr}'. {CandidateList<T>()}");
                }
                return found.Id;
            }

            // Returning null instead of throwing lets each caller decide whether the reference is
            // optional or required.
            return null;
        }

        /// <summary>
        /// Lists available names of type T in the document so a failed resolution's error
        /// message is self-diagnosing. Capped at 20 names; element types are shown in the
        /// "Family: Type" form when a family name is available.
        /// </summary>
        private string CandidateList<T>() where T : Element
        {
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(T));
            var names = collector.Cast<T>()
                .Select(e =>
                {
                    // Names are formatted before Distinct, so types sharing a name in different
                    // families stay separate entries.
                    if (e is ElementType et && !string.IsNullOrEmpty(et.FamilyName))
                        return $"{et.FamilyName}: {e.Name}";
                    return e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();

            // The count shown is the number listed, at most 20, not the total in the document.
            if (names.Count == 0)
                return $"No {typeof(T).Name} elements exist in the document.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        /// <summary>
        /// Wait for the operation to complete.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false when the timeout, ten seconds by default, passes before Execute
            // signals.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Name of the external event.
        /// </summary>
        public string GetName()
        {
            return "Create Duct";
        }
    }
}
