/*
 * Opens the family of a chosen type in its own family document and reads each connector's shape,
 * size in millimetres, origin, facing direction, flow direction and whether its parameters are
 * tied to family parameters. It also reads the instance parameters that may set mounting height
 * and every type's stored parameter values. A caller stores the request with SetParameters, raises
 * the external event and then blocks in WaitForCompletion. Execute runs on the Revit thread,
 * builds Result and then signals the event. Type switching happens inside a transaction that is
 * always rolled back, and the family document is closed unsaved in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.Revit.DB;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// External event handler for the inspect_family MCP tool.
    /// 
    /// Connector elements live in the FAMILY document, not the project, so the family is
    /// opened with Document.EditFamily and read there.
    /// 
    /// Setting FamilyManager.CurrentType modifies the edited document, so that is done inside
    /// a transaction that is always rolled back, and the family document is closed unsaved.
    /// </summary>
    public class InspectFamilyEventHandler : Autodesk.Revit.UI.IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        #region Properties

        /// <summary>
        /// Set at the start of each Execute; _uiDoc and _doc read through it, so ResolveSymbol and
        /// the document checks only work during Execute.
        /// </summary>
        private Autodesk.Revit.UI.UIApplication _uiApp;
        /// <summary>
        /// One foot is 304.8 mm; Revit lengths arrive in feet and are multiplied by this, e.g. 0.5
        /// ft gives 152.4 mm.
        /// </summary>
        private const double FeetToMm = 304.8;
        /// <summary>
        /// Re-read on every access, so these follow whichever document is active when Execute runs.
        /// </summary>
        private Autodesk.Revit.UI.UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Input payload. SetParameters resets the event; the tool waits on it.
        /// </summary>
        public FamilyInspectInfo InspectData { get; private set; }

        /// <summary>
        /// Result object returned to the caller.
        /// </summary>
        public object Result { get; private set; }

        #endregion

        #region IWaitableExternalEventHandler

        /// <summary>
        /// Created unsignalled; SetParameters clears it and Execute's finally block sets it, so a
        /// waiter wakes on success and on failure alike.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Returns false if Execute has not finished within the timeout; Result is then not yet
        /// filled for this request.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 12500)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        /// <summary>
        /// Same reset as SetParameters but without replacing InspectData, for reusing the handler
        /// with its current input.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        #endregion

        /// <summary>
        /// Set the parameters for the external event.
        /// </summary>
        public void SetParameters(FamilyInspectInfo data)
        {
            InspectData = data;
            // Clearing here, before the event is raised, stops a waiter from returning on the
            // signal left over from the previous run.
            _resetEvent.Reset();
        }

        public string GetName()
        {
            return "Inspect Family";
        }

        /// <summary>
        /// Fills Result with either a success object or a failure object with the message; both
        /// carry the same warnings list, and the event is always set at the end.
        /// </summary>
        public void Execute(Autodesk.Revit.UI.UIApplication uiapp)
        {
            _uiApp = uiapp;
            var stopwatch = Stopwatch.StartNew();
            var warnings = new List<string>();
            Document familyDoc = null;

            try
            {
                // A missing payload goes to the catch block below like any other failure, so the
                // caller gets success = false instead of an exception.
                var info = InspectData ?? throw new ArgumentNullException("InspectData", "No inspect data provided");

                if (_doc.IsReadOnly)
                {
                    throw new InvalidOperationException(
                        "This document is read-only, and Document.EditFamily cannot open a family from it.");
                }
                if (_doc.IsModifiable)
                {
                    throw new InvalidOperationException(
                        "This document has an open transaction. Document.EditFamily refuses while a " +
                        "document is modifiable, and inspect_family deliberately opens none of its " +
                        "own - something else did.");
                }

                // Resolves by id first, else by name; resolution may add an ambiguity warning
                // before any family is opened.
                FamilySymbol symbol = ResolveSymbol(info, warnings);
                Family family = symbol.Family
                    ?? throw new InvalidOperationException("\"" + symbol.Name + "\" has no owning Family.");

                if (family.IsInPlace)
                {
                    throw new InvalidOperationException(
                        "\"" + family.Name + "\" is an IN-PLACE family. Document.EditFamily cannot open one, " +
                        "so its connectors cannot be read this way. Place an instance and inspect that instead.");
                }
                if (!family.IsEditable)
                {
                    throw new InvalidOperationException(
                        "\"" + family.Name + "\" is not editable (Family.IsEditable is false - typically a system " +
                        "family). API access to system family editing is not available.");
                }

                // EditFamily needs the family attached to THIS model. Every symbol we resolved
                // comes from _doc, so it is.
                familyDoc = _doc.EditFamily(family);

                // Only familyDoc set to non-null is closed in the finally block, so every earlier
                // throw leaves nothing to clean up.
                if (familyDoc == null)
                {
                    throw new InvalidOperationException(
                        "Document.EditFamily returned null for \"" + family.Name + "\".");
                }

                // May be null; every later use goes through null-conditional access, and the
                // per-type matrix then returns null.
                FamilyManager fm = familyDoc.FamilyManager;

                // ---- Connectors. Collected in the family document: these are FAMILY elements. ----
                var connectorElements = new FilteredElementCollector(familyDoc)
                    .OfClass(typeof(ConnectorElement))
                    .Cast<ConnectorElement>()
                    .ToList();

                // Only an empty direct result triggers the nested-instance count, so a family with
                // both direct and nested connectors gets no warning.
                if (connectorElements.Count == 0)
                {
                    // A family may carry its connectors in a nested family.
                    int nested = new FilteredElementCollector(familyDoc)
                        .OfClass(typeof(FamilyInstance))
                        .GetElementCount();
                    if (nested > 0)
                    {
                        warnings.Add(
                            "no ConnectorElement found directly in \"" + family.Name + "\", but it contains " +
                            nested + " nested family instance(s). The connectors may live inside one of " +
                            "those; this tool does not recurse into nested families, so this is NOT evidence " +
                            "the family has no connectors.");
                    }
                    else
                    {
                        warnings.Add("\"" + family.Name + "\" contains no MEP connectors at all.");
                    }
                }

                // ---- Set the requested type, read connectors and height drivers, then ROLL BACK. ----
                FamilyType requestedType = fm?.Types
                    ?.Cast<FamilyType>()
                    .FirstOrDefault(t => string.Equals(t.Name, symbol.Name, StringComparison.Ordinal));

                // Captured before the transaction; if the type is switched below it is
                // overwritten, so the currentType reported is the one actually read.
                string currentTypeBefore = fm?.CurrentType?.Name;

                var connectorResults = new List<object>();
                object heightDrivers = null;
                {
                    // Switching CurrentType edits the family document, so it needs an open
                    // transaction; the rollback in finally undoes the switch even if reading
                    // throws.
                    using (Transaction tx = new Transaction(familyDoc, "MCP:inspect_family"))
                    {
                        tx.Start();
                        try
                        {
                            // With no matching type, reading still goes ahead on whatever type was
                            // current; only the warning marks the sizes as belonging to another
                            // type.
                            if (requestedType == null)
                            {
                                warnings.Add(
                                    "type \"" + symbol.Name + "\" was not found among the family document's types, " +
                                    "so connector sizes are those of \"" + currentTypeBefore + "\", not of the " +
                                    "requested type.");
                            }
                            else if (!string.Equals(currentTypeBefore, requestedType.Name, StringComparison.Ordinal))
                            {
                                // Regenerate makes connector sizes and dimensions reflect the new
                                // type's values before they are read.
                                fm.CurrentType = requestedType;
                                familyDoc.Regenerate();
                                currentTypeBefore = fm.CurrentType?.Name;
                            }

                            // Index follows collector order and is the same number used in that
                            // connector's warnings, so warnings can be matched to entries in
                            // connectors.
                            int index = 0;
                            foreach (ConnectorElement ce in connectorElements)
                            {
                                connectorResults.Add(DescribeConnector(ce, fm, index++, warnings));
                            }

                            // ---- Height drivers, read on the requested type. ----
                            heightDrivers = DescribeHeightDrivers(familyDoc, fm, connectorElements, warnings);
                        }
                        finally
                        {
                            // Runs after connectors and height drivers are read, so both see the
                            // requested type while nothing is kept in the family document.
                            tx.RollBack();
                        }
                    }
                }

                // ---- Type value matrix. ----
                object typeValues = null;
                // A missing flag counts as true, so the matrix is included unless the request sets
                // it to false.
                if (info.IncludeTypeValues ?? true)
                {
                    typeValues = DescribeTypeValues(fm, warnings);
                }

                stopwatch.Stop();

                // warnings is stored by reference, so warnings added later by the finally block
                // while closing the family document still appear in this result.
                Result = new
                {
                    success = true,
                    executionTimeMs = stopwatch.ElapsedMilliseconds,
                    warnings,

                    family = new
                    {
                        name = family.Name,
                        typeName = symbol.Name,
                        categoryName = family.FamilyCategory?.Name,
                        isEditable = family.IsEditable,
                        isInPlace = family.IsInPlace,
                        typeCount = fm?.Types?.Size ?? 0
                    },
                    connectorCount = connectorResults.Count,
                    currentType = currentTypeBefore,
                    connectors = connectorResults,

                    heightDrivers,
                    typeValues
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Partial connector data is dropped on failure; only the message, timing and
                // warnings collected so far are returned.
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    executionTimeMs = stopwatch.ElapsedMilliseconds,
                    warnings
                };
            }
            finally
            {
                // Close(false) discards the rolled-back document without saving; a failed or
                // throwing close becomes a warning instead of replacing Result.
                if (familyDoc != null)
                {
                    try
                    {
                        // No save, no sync. saveModified: false discards anything that leaked.
                        if (!familyDoc.Close(false))
                        {
                            // A failed close leaves the family held as being edited, which later
                            // EditFamily calls on the same family run into.
                            warnings.Add("the family document did not close; further inspects of this family " +
                                "may fail with \"already being edited\" until Revit restarts.");
                        }
                    }
                    catch (Exception ex)
                    {
                        warnings.Add("closing the family document threw: " + ex.Message);
                    }
                }

                // Set last, after closing, so a caller woken here sees the final Result and
                // warnings.
                _resetEvent.Set();
            }
        }

        // ------------------------------------------------------------------
        // Per-connector reading
        // ------------------------------------------------------------------

        private object DescribeConnector(
            ConnectorElement ce,
            FamilyManager fm,
            int index,
            List<string> warnings)
        {
            // ConnectorProfileType: Round = 0, Rectangular = 1, Oval = 2, Invalid = -1.
            string shape;
            // Only the three known profiles get a size below; any other value is labelled invalid
            // and leaves all size fields null.
            switch (ce.Shape)
            {
                case ConnectorProfileType.Round: shape = "round"; break;
                case ConnectorProfileType.Rectangular: shape = "rect"; break;
                case ConnectorProfileType.Oval: shape = "oval"; break;
                default: shape = "invalid"; break;
            }

            // Size properties can throw on a connector of another shape, so read them defensively.
            double? diameterMm = null, widthMm = null, heightMm = null;

            // Exactly one size branch runs per shape: round fills only the diameter, rect fills
            // width and height, oval fills nothing.
            if (shape == "round")
            {
                // On a throw SafeRadius returns -1, doubled to -2, which FeetToMmOrNull turns into
                // null; a radius of 0.25 ft gives 0.5 ft, i.e. 152.4 mm.
                diameterMm = FeetToMmOrNull(SafeRadius(ce) * 2.0);
            }
            else if (shape == "rect")
            {
                widthMm = FeetToMmOrNull(SafeWidth(ce));
                heightMm = FeetToMmOrNull(SafeHeight(ce));
            }
            else if (shape == "oval")
            {
                warnings.Add(
                    "connector[" + index + "] is OVAL; Revit reports -1 for every size field on an oval " +
                    "connector, so no size is available. Reported as null rather than guessed.");
            }

            // ---- Flow direction: 0 = Bidirectional, 1 = In, 2 = Out. ----
            int? systemClassificationInt = null;
            string flowParamType = null;
            // The first built-in id is tried and the second is used only when the first is absent;
            // a non-integer parameter leaves both flow fields null.
            Parameter flowParam = ce.get_Parameter((BuiltInParameter)(-1140219))
                ?? ce.get_Parameter((BuiltInParameter)(-1140248));
            // An integer outside 0 to 2 is still returned in systemClassificationInt, while
            // flowDirection stays null.
            if (flowParam != null && flowParam.StorageType == StorageType.Integer)
            {
                systemClassificationInt = flowParam.AsInteger();
                flowParamType = systemClassificationInt switch
                {
                    0 => "Bidirectional",
                    1 => "In",
                    2 => "Out",
                    _ => null
                };
            }

            // ---- Association state of every known connector parameter. ----
            // Literal means GetAssociatedFamilyParameter returned null while
            // CanElementParameterBeAssociated was true. Both conditions are required: a
            // parameter that cannot be associated at all is not reported as a literal.
            var assoc = new List<object>();
            // Parameters the connector does not carry are skipped, so a round connector usually
            // lists no width or height entry.
            foreach (var (bip, label) in AssociationChecks)
            {
                Parameter p = ce.get_Parameter(bip);
                if (p == null)
                {
                    continue;
                }

                bool canAssociate = false;
                FamilyParameter associated = null;
                try
                {
                    // Both calls share one try, so if the first throws, associated stays null and
                    // the entry is still added with isAssociated false.
                    canAssociate = fm != null && fm.CanElementParameterBeAssociated(p);
                    associated = fm?.GetAssociatedFamilyParameter(p);
                }
                catch (Exception ex)
                {
                    warnings.Add($"connector[{index}] {label}: association check threw: {ex.Message}");
                }

                // The details of the associated family parameter are null when it is not
                // associated; currentValue is the formatted display string, not a raw number.
                assoc.Add(new
                {
                    parameter = label,
                    isAssociated = associated != null,
                    canBeAssociated = canAssociate,
                    associatedName = associated?.Definition?.Name,
                    isInstance = associated?.IsInstance,
                    isShared = associated?.IsShared,
                    formula = associated?.Formula,
                    isDeterminedByFormula = associated?.IsDeterminedByFormula,
                    currentValue = SafeValueString(p)
                });

                // Only the entries labelled duct flow and pipe flow raise this warning; the other
                // checked parameters are reported but not warned about.
                if (associated == null && canAssociate &&
                    (bip == (BuiltInParameter)(-1013405) ||
                     bip == (BuiltInParameter)(-1140213)))
                {
                    warnings.Add(
                        "connector[" + index + "]: " + label + " is NOT associated to any family parameter. It is a " +
                        "literal typed into the family, so no type drives it and it contributes nothing to a system. " +
                        "This family will read plausibly and behave as if it has no flow.");
                }
            }

            // Sizes and origin are in millimetres and unrounded; normal is the unitless Z axis of
            // the connector's coordinate system.
            return new
            {
                index,
                shape,
                domain = ce.Domain.ToString(),
                systemClassification = SafeSystemClassification(ce),
                isPrimary = SafeIsPrimary(ce),
                flowDirection = flowParamType,
                systemClassificationInt,

                diameterMm,
                widthMm,
                heightMm,

                origin = SafeOriginMm(ce),
                normal = SafeNormal(ce),

                parameterAssociations = assoc
            };
        }

        // ------------------------------------------------------------------
        // Height drivers
        // ------------------------------------------------------------------

        /// <summary>
        /// Length-type instance parameters that plausibly set an instance's height, and whether a
        /// dimension drives them. Such a parameter plus a connector origin that is not at z = 0
        /// means an instance's offset is not its connector height.
        /// </summary>
        private static object DescribeHeightDrivers(
            Document famDoc,
            FamilyManager fm,
            List<ConnectorElement> connectorElements,
            List<string> warnings)
        {
            // Read from the family's own element; a missing or non-length parameter leaves it null
            // instead of zero.
            double? defaultElevationMm = null;
            try
            {
                Parameter oe = famDoc.OwnerFamily?.get_Parameter((BuiltInParameter)(-1154647));
                if (oe != null && oe.StorageType == StorageType.Double)
                {
                    // Rounded to one decimal, e.g. 0.5 ft gives 152.4 mm.
                    defaultElevationMm = Math.Round(oe.AsDouble() * FeetToMm, 1);
                }
            }
            catch (Exception ex)
            {
                warnings.Add("default elevation could not be read: " + ex.Message);
            }

            // Names of family parameters that label a dimension.
            var dimensioned = new HashSet<string>(StringComparer.Ordinal);
            // Dimensions are matched to parameters by label name only, so any labelled dimension
            // anywhere in the family counts.
            foreach (Dimension dim in new FilteredElementCollector(famDoc).OfClass(typeof(Dimension)).Cast<Dimension>())
            {
                try
                {
                    string label = dim.FamilyLabel?.Definition?.Name;
                    if (label != null)
                    {
                        dimensioned.Add(label);
                    }
                }
                catch (Exception)
                {
                    // Dimensions whose label cannot be read are skipped.
                }
            }

            // Starts at zero, so an empty connector list, or one whose origins all throw, gives 0
            // and no mounting-height warning.
            double maxAbsConnectorZMm = 0.0;
            foreach (ConnectorElement ce in connectorElements)
            {
                try
                {
                    // Uses the absolute value, so a connector below z = 0 counts as off the ground
                    // just like one above it.
                    maxAbsConnectorZMm = Math.Max(maxAbsConnectorZMm, Math.Abs(ce.Origin.Z * FeetToMm));
                }
                catch (Exception)
                {
                }
            }

            // Threshold is 1 mm; e.g. a connector origin at Z = 0.5 ft gives 152.4 mm, which is
            // off the ground.
            bool connectorsOffGround = maxAbsConnectorZMm > 1.0;
            var candidates = new List<object>();

            if (fm != null)
            {
                // A parameter becomes a candidate only if it is per instance, of length spec and
                // its name matches HeightName; type parameters never appear here.
                foreach (FamilyParameter p in fm.Parameters)
                {
                    try
                    {
                        if (!p.IsInstance || p.Definition == null)
                        {
                            continue;
                        }
                        if (p.Definition.GetDataType() != SpecTypeId.Length)
                        {
                            continue;
                        }
                        if (!HeightName.IsMatch(p.Definition.Name))
                        {
                            continue;
                        }

                        bool isDimensioned = dimensioned.Contains(p.Definition.Name);
                        double? currentMm = null;

                        // This is still inside the transaction in Execute, so the current type is
                        // the requested one when it was found.
                        FamilyType ct = fm.CurrentType;
                        if (ct != null && ct.HasValue(p))
                        {
                            // Value is in feet; e.g. 3.0 ft is stored as 914.4 mm after rounding
                            // to one decimal.
                            double? feetValue = ct.AsDouble(p);
                            if (feetValue.HasValue)
                            {
                                currentMm = Math.Round(feetValue.Value * FeetToMm, 1);
                            }
                        }

                        candidates.Add(new
                        {
                            name = p.Definition.Name,
                            currentValueMm = currentMm,
                            dimensioned = isDimensioned,
                            formula = p.Formula
                        });

                        // The warning needs both a dimension labelled by this parameter and a
                        // connector more than 1 mm from z = 0; one warning is added per such
                        // parameter.
                        if (isDimensioned && connectorsOffGround)
                        {
                            warnings.Add(
                                "mounting-height trap: instance parameter \"" + p.Definition.Name +
                                "\" (" + (currentMm == null ? "no value" : currentMm + " mm") +
                                ") labels a dimension, and a " + "connector sits " + Math.Round(maxAbsConnectorZMm, 1) +
                                " mm off the family's z = 0. A placed " +
                                "instance's offset is then not its connector height: set this parameter, and " +
                                "read the connector back after placing.");
                        }
                    }
                    catch (Exception ex)
                    {
                        warnings.Add("height-driver check of a family parameter threw: " + ex.Message);
                    }
                }
            }

            // maxAbsConnectorZMm is rounded here only; the comparison above used the unrounded
            // value.
            return new
            {
                defaultElevationMm,
                maxAbsConnectorZMm = Math.Round(maxAbsConnectorZMm, 1),
                candidates
            };
        }

        // ------------------------------------------------------------------
        // Type value matrix
        // ------------------------------------------------------------------

        /// <summary>
        /// Every parameter's value on every family type.
        /// </summary>
        private static object DescribeTypeValues(FamilyManager fm, List<string> warnings)
        {
            // Called after the rollback; values read from a FamilyType do not depend on which type
            // is current, so the order does not change the matrix.
            if (fm == null)
            {
                return null;
            }

            try
            {
                var types = new List<object>();
                // Any throw drops the whole matrix to null with one warning, not just the failing
                // type.
                foreach (FamilyType t in fm.Types)
                {
                    var values = new List<object>();
                    foreach (FamilyParameter p in fm.Parameters)
                    {
                        // Parameters with no value on a type are left out, so different types can
                        // list different parameters.
                        if (!t.HasValue(p))
                        {
                            continue;
                        }

                        // Doubles are raw internal units, e.g. lengths in feet, while valueString
                        // holds the formatted display text; other storage types such as element
                        // ids map to null and are skipped.
                        object value = p.StorageType switch
                        {
                            StorageType.Double => t.AsDouble(p),
                            StorageType.Integer => t.AsInteger(p),
                            StorageType.String => t.AsString(p),
                            _ => null
                        };
                        if (value == null)
                        {
                            continue;
                        }

                        values.Add(new
                        {
                            parameter = p.Definition?.Name,
                            storageType = p.StorageType.ToString(),
                            isInstance = p.IsInstance,
                            value,
                            valueString = t.AsValueString(p)
                        });
                    }
                    types.Add(new { typeName = t.Name, values });
                }
                return types;
            }
            catch (Exception ex)
            {
                warnings.Add("per-type values unavailable: " + ex.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Type resolution
        // ------------------------------------------------------------------

        private FamilySymbol ResolveSymbol(FamilyInspectInfo info, List<string> warnings)
        {
            // An id, when given, wins and the name is ignored; it must parse as an integer after
            // trimming, e.g. " 12345 " works.
            if (!string.IsNullOrWhiteSpace(info.FamilyTypeId))
            {
                if (!int.TryParse(info.FamilyTypeId.Trim(), out int idInt))
                {
                    throw new ArgumentException(
                        $"familyTypeId '{info.FamilyTypeId}' is not a valid integer element id.");
                }
                // An id that exists but is not a FamilySymbol fails the same way as a missing one.
                if (_doc.GetElement(new ElementId(idInt)) is FamilySymbol byId)
                {
                    return byId;
                }
                throw new ArgumentException($"No FamilySymbol with id '{info.FamilyTypeId}'.");
            }

            if (string.IsNullOrWhiteSpace(info.FamilyTypeName))
            {
                throw new ArgumentException("inspect_family requires familyTypeId or familyTypeName.");
            }

            // Accept "Family: Type" or a bare type name. Bare type names can repeat across families.
            string wanted = info.FamilyTypeName.Trim();
            string familyPart = null;
            string typePart = wanted;
            // Splits at the first colon only, e.g. "Mech: Type A" gives family "Mech" and type
            // "Type A"; a leading colon gives index 0 and leaves the whole text as the type name.
            int colon = wanted.IndexOf(':');
            if (colon > 0)
            {
                familyPart = wanted.Substring(0, colon).Trim();
                typePart = wanted.Substring(colon + 1).Trim();
            }

            // Both parts are compared case-insensitively and whole, not as substrings.
            var candidates = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s => string.Equals(s.Name, typePart, StringComparison.OrdinalIgnoreCase))
                .Where(s => familyPart == null ||
                            string.Equals(s.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (candidates.Count == 0)
            {
                throw new ArgumentException(
                    $"No FamilySymbol named '{wanted}'. Pass \"Family: Type\" - type names repeat across families.");
            }
            // With duplicates the first symbol in collector order is inspected and the warning
            // names it, so the result is still produced.
            if (candidates.Count > 1)
            {
                warnings.Add(
                    $"{candidates.Count} family types are named \"{typePart}\"; inspected " +
                    $"\"{candidates[0].FamilyName}: {candidates[0].Name}\". Pass \"Family: Type\" to choose.");
            }
            // Only the names were filtered, so the symbol comes from the active document, which
            // EditFamily needs.
            return candidates[0];
        }

        // ------------------------------------------------------------------
        // Defensive value extraction
        // ------------------------------------------------------------------

        private static double SafeRadius(ConnectorElement ce) { try { return ce.Radius; } catch { return -1.0; } }
        /// <summary>
        /// Each of these returns -1 on any throw, a negative that FeetToMmOrNull reports as null,
        /// the same as a real negative size.
        /// </summary>
        private static double SafeWidth(ConnectorElement ce) { try { return ce.Width; } catch { return -1.0; } }
        private static double SafeHeight(ConnectorElement ce) { try { return ce.Height; } catch { return -1.0; } }

        /// <summary>
        /// Negative input means unavailable; zero and positive values are converted, e.g. 0.1 ft
        /// becomes 30.48 mm.
        /// </summary>
        private static double? FeetToMmOrNull(double feet) => feet < 0.0 ? (double?)null : feet * FeetToMm;

        /// <summary>
        /// Catching every failure turns one unreadable value into a null field instead of a failed
        /// inspection.
        /// </summary>
        private static string SafeValueString(Parameter p) { try { return p.AsValueString(); } catch { return null; } }
        private static string SafeSystemClassification(ConnectorElement ce) { try { return ce.SystemClassification.ToString(); } catch { return null; } }
        private static bool? SafeIsPrimary(ConnectorElement ce) { try { return ce.IsPrimary; } catch { return null; } }

        /// <summary>
        /// Each coordinate is converted from feet to millimetres without rounding; any throw or a
        /// null origin gives null.
        /// </summary>
        private static object SafeOriginMm(ConnectorElement ce)
        {
            try
            {
                XYZ o = ce.Origin;
                return o == null ? null : new { x = o.X * FeetToMm, y = o.Y * FeetToMm, z = o.Z * FeetToMm };
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives the direction the connector faces as a unit-length vector with no conversion; a
        /// missing coordinate system gives null.
        /// </summary>
        private static object SafeNormal(ConnectorElement ce)
        {
            try
            {
                XYZ b = ce.CoordinateSystem?.BasisZ;
                return b == null ? null : new { x = b.X, y = b.Y, z = b.Z };
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // Association probe parameters
        // ------------------------------------------------------------------

        // Flow, then pressure drop and loss coefficient, then the size per shape. Each is a
        // connector parameter that a family either routes through a family parameter or
        // leaves as a literal.
        static readonly (BuiltInParameter Bip, string Label)[] AssociationChecks = new[]
        {
            ((BuiltInParameter)(-1013405), "duct flow"),
            ((BuiltInParameter)(-1140213), "pipe flow"),
            ((BuiltInParameter)(-1114108), "pressure drop"),
            ((BuiltInParameter)(-1114124), "loss coefficient"),
            ((BuiltInParameter)(-1133401), "radius"),
            ((BuiltInParameter)(-1133403), "width"),
            ((BuiltInParameter)(-1133404), "height")
        };

        /// <summary>
        /// Matches anywhere in the name and ignores case, so "Mounting Height", "Elevation" or
        /// "Offset Top" all qualify.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex HeightName =
            new System.Text.RegularExpressions.Regex(
                "mount|elev|height|offset",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
