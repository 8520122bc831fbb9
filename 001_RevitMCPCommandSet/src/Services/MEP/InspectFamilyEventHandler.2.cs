using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Open a placed family type read-only and report its MEP connectors:
    /// shape, size, flow direction, classification, and whether each
    /// connector's properties are associated to the family parameters that
    /// a type drives.
    /// </summary>
    public class InspectFamilyEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public bool WaitForCompletion(int timeoutMilliseconds = 12500)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public FamilyInspectInfo InspectData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(FamilyInspectInfo data)
        {
            InspectData = data;
            _resetEvent.Reset();
        }

        public string GetName() => "Inspect Family";

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            Document famDoc = null;

            try
            {
                var info = InspectData ?? throw new ArgumentNullException(nameof(InspectData), "No inspect data provided");

                // EditFamily requires a non-modifiable, non-read-only document and throws
                // if the project already has an open transaction. Refusing here gives a
                // specific message; Revit's own would not name the cause.
                if (_doc.IsReadOnly)
                {
                    throw new InvalidOperationException(
                        "This document is read-only, and Document.EditFamily cannot open a " +
                        "family from it.");
                }
                if (_doc.IsModifiable)
                {
                    throw new InvalidOperationException(
                        "This document has an open transaction. Document.EditFamily refuses " +
                        "while a document is modifiable, and inspect_family deliberately opens " +
                        "none of its own - something else did.");
                }

                var symbol = ResolveSymbol(info, warnings);
                var family = symbol.Family ?? throw new InvalidOperationException(
                    $"\"{symbol.Name}\" has no owning Family.");

                // Check these before EditFamily: on an in-place or system family it
                // would otherwise fail ambiguously, mid-inspect.
                if (family.IsInPlace)
                {
                    throw new InvalidOperationException(
                        $"\"{family.Name}\" is an IN-PLACE family. Document.EditFamily cannot " +
                        "open one, so its connectors cannot be read this way. Place an instance " +
                        "and inspect that instead.");
                }
                if (!family.IsEditable)
                {
                    throw new InvalidOperationException(
                        $"\"{family.Name}\" is not editable (Family.IsEditable is false - " +
                        "typically a system family). API access to system family editing is not " +
                        "available.");
                }

                famDoc = _doc.EditFamily(family);
                if (famDoc == null)
                {
                    throw new InvalidOperationException(
                        $"Document.EditFamily returned null for \"{family.Name}\".");
                }

                // No transaction is started on the family document: these reads
                // do not need one, and leaving the document unmodified is why
                // Close(saveModified:false) is honoured without asking.
                var fm = famDoc.FamilyManager;
                var connectors = new FilteredElementCollector(famDoc)
                    .OfClass(typeof(ConnectorElement))
                    .Cast<ConnectorElement>()
                    .ToList();

                // Distinguish "genuinely none" from "none found here". A family
                // whose connectors are nested inside another family would
                // otherwise report "no connectors", which is a wrong,
                // high-confidence reading.
                if (connectors.Count == 0)
                {
                    var nestedCount = new FilteredElementCollector(famDoc)
                        .OfClass(typeof(FamilyInstance))
                        .GetElementCount();
                    if (nestedCount > 0)
                    {
                        warnings.Add(
                            $"no ConnectorElement found directly in \"{family.Name}\", but it " +
                            $"contains {nestedCount} nested family instance(s). The connectors " +
                            "may live inside one of those; this tool does not recurse into " +
                            "nested families, so this is NOT evidence the family has no " +
                            "connectors.");
                    }
                    else
                    {
                        warnings.Add(
                            $"\"{family.Name}\" contains no MEP connectors at all.");
                    }
                }

                var described = new List<object>();
                var index = 0;
                foreach (var ce in connectors)
                {
                    described.Add(DescribeConnector(ce, fm, index++, warnings));
                }

                object typeValues = null;
                if (info.IncludeTypeValues ?? true)
                {
                    typeValues = DescribeTypeValues(fm, warnings);
                }

                sw.Stop();
                Result = new
                {
                    success = true,
                    timing = sw.ElapsedMilliseconds,
                    warnings = warnings,
                    familyType = new
                    {
                        familyName = family.Name,
                        typeName = symbol.Name,
                        category = family.FamilyCategory?.Name,
                        isEditable = family.IsEditable,
                        isInPlace = family.IsInPlace,
                        typeCount = fm?.Types?.Size ?? 0
                    },
                    connectorCount = described.Count,
                    connectors = described,
                    typeValues = typeValues
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    success = false,
                    message = ex.Message,
                    timing = sw.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                if (famDoc != null)
                {
                    try
                    {
                        if (!famDoc.Close(saveModified: false))
                        {
                            warnings.Add(
                                "the family document did not close; further inspects of this " +
                                "family may fail with \"already being edited\" until Revit " +
                                "restarts.");
                        }
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(
                            $"closing the family document threw: {ex.Message}");
                    }
                }
                _resetEvent.Set();
            }
        }

        private const BuiltInParameter DuctFlowParameter = (BuiltInParameter)(-1013405);
        private const BuiltInParameter PipeFlowParameter = (BuiltInParameter)(-1140213);
        private const BuiltInParameter PressureDropParameter = (BuiltInParameter)(-1114108);
        private const BuiltInParameter LossCoefficientParameter = (BuiltInParameter)(-1114124);
        private const BuiltInParameter RadiusParameter = (BuiltInParameter)(-1133401);
        private const BuiltInParameter WidthParameter = (BuiltInParameter)(-1133403);
        private const BuiltInParameter HeightParameter = (BuiltInParameter)(-1133404);
        private const BuiltInParameter FlowDirectionParameter = (BuiltInParameter)(-1140219);
        private const BuiltInParameter SharedFlowDirectionParameter = (BuiltInParameter)(-1140248);

        /// <summary>
        /// The built-in parameters whose association state changes what the connector
        /// means. Flagging the first two - and only where they are UNASSOCIATED - is the
        /// point of this tool: an associated flow is driven by a type, while a literal one
        /// looks fine in a screenshot and does nothing in a simulation.
        /// </summary>
        private static readonly (BuiltInParameter bip, string label)[] AssociationChecks =
        {
            (DuctFlowParameter, "duct flow"),
            (PipeFlowParameter, "pipe flow"),
            (PressureDropParameter, "pressure drop"),
            (LossCoefficientParameter, "loss coefficient"),
            (RadiusParameter, "radius"),
            (WidthParameter, "width"),
            (HeightParameter, "height"),
        };

        /// <summary>
        /// One connector. Sizes are reported only for the shapes that carry them,
        /// and a connector that cannot be read is recorded as a warning rather than
        /// failing the whole inspect - a family with three gettable connectors and
        /// one oval one is still three quarters true.
        /// </summary>
        private object DescribeConnector(ConnectorElement ce, FamilyManager fm, int index,
            List<string> warnings)
        {
            var shape = ce.Shape;
            string shapeName;
            switch (shape)
            {
                case ConnectorProfileType.Round: shapeName = "round"; break;
                case ConnectorProfileType.Rectangular: shapeName = "rect"; break;
                case ConnectorProfileType.Oval: shapeName = "oval"; break;
                default: shapeName = "invalid"; break;
            }

            double? dimMm = null, widthMm = null, heightMm = null;
            if (shapeName == "round")
            {
                dimMm = FeetToMmOrNull(SafeRadius(ce) * 2.0);
            }
            else if (shapeName == "rect")
            {
                widthMm = FeetToMmOrNull(SafeWidth(ce));
                heightMm = FeetToMmOrNull(SafeHeight(ce));
            }
            else if (shapeName == "oval")
            {
                // Revit reports -1 for all three on an oval connector, so a size here
                // would be the sentinel, not a measurement. Say so instead of guessing.
                warnings.Add(
                    $"connector[{index}] is OVAL; Revit reports -1 for every size field on an " +
                    "oval connector, so no size is available. Reported as null rather than " +
                    "guessed.");
            }

            // Try the connector's own flow-direction parameter first, then the shared one.
            int? directionValue = null;
            string direction = null;
            var dirParam = ce.get_Parameter(FlowDirectionParameter)
                ?? ce.get_Parameter(SharedFlowDirectionParameter);
            if (dirParam != null && dirParam.StorageType == StorageType.Integer)
            {
                directionValue = dirParam.AsInteger();
                switch (directionValue.Value)
                {
                    case 0: direction = "Bidirectional"; break;
                    case 1: direction = "In"; break;
                    case 2: direction = "Out"; break;
                    default: direction = null; break;
                }
            }

            var associations = new List<object>();
            foreach (var (bip, label) in AssociationChecks)
            {
                var p = ce.get_Parameter(bip);
                if (p == null) continue;

                var canBe = false;
                FamilyParameter assoc = null;
                try
                {
                    canBe = fm != null && fm.CanElementParameterBeAssociated(p);
                    assoc = fm?.GetAssociatedFamilyParameter(p);
                }
                catch (Exception ex)
                {
                    warnings.Add($"connector[{index}] {label}: association check threw: {ex.Message}");
                }

                associations.Add(new
                {
                    parameter = label,
                    associated = assoc != null,
                    canBeAssociated = canBe,
                    drivenBy = assoc?.Definition?.Name,
                    isInstance = assoc?.IsInstance,
                    isShared = assoc?.IsShared,
                    formula = assoc?.Formula,
                    isDeterminedByFormula = assoc?.IsDeterminedByFormula,
                    value = SafeValueString(p)
                });

                // The loud case: the value that drives a system is a literal.
                // Only for the two that do - an unassociated radius is normal.
                if (assoc == null && canBe
                    && (bip == DuctFlowParameter
                        || bip == PipeFlowParameter))
                {
                    warnings.Add(
                        $"connector[{index}]: {label} is NOT associated to any family parameter. " +
                        "It is a literal typed into the family, so no type drives it and it " +
                        "contributes nothing to a system. This family will read plausibly and " +
                        "behave as if it has no flow.");
                }
            }

            return new
            {
                index = index,
                shape = shapeName,
                domain = ce.Domain.ToString(),
                systemClassification = SafeSystemClassification(ce),
                isPrimary = SafeIsPrimary(ce),
                diameterMm = dimMm,
                widthMm = widthMm,
                heightMm = heightMm,
                location = SafeOriginMm(ce),
                basisZ = SafeNormal(ce),
                flowDirection = direction,
                flowDirectionValue = directionValue,
                associations = associations
            };
        }

        /// <summary>
        /// The family's type catalogue, with each type's resolved values. Distinct
        /// from get_family_types, which only lists names: this is what makes a
        /// light fan's discrete flow levels (44/70/350 CFM) visible without
        /// opening the family in the Family Editor.
        /// </summary>
        private static object DescribeTypeValues(FamilyManager fm, List<string> warnings)
        {
            if (fm == null) return null;

            try
            {
                var types = new List<object>();
                foreach (FamilyType t in fm.Types)
                {
                    var values = new List<object>();
                    foreach (FamilyParameter p in fm.Parameters)
                    {
                        if (!t.HasValue(p)) continue;

                        object val;
                        switch (p.StorageType)
                        {
                            case StorageType.Double: val = t.AsDouble(p); break;
                            case StorageType.Integer: val = t.AsInteger(p); break;
                            case StorageType.String: val = t.AsString(p); break;
                            default: val = null; break;
                        }
                        if (val == null) continue;

                        values.Add(new
                        {
                            parameter = p.Definition?.Name,
                            storageType = p.StorageType.ToString(),
                            isInstance = p.IsInstance,
                            value = val,
                            display = t.AsValueString(p)
                        });
                    }
                    types.Add(new { name = t.Name, values = values });
                }
                return types;
            }
            catch (Exception ex)
            {
                warnings.Add($"per-type values unavailable: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Resolve one FamilySymbol by id, or by name in "Family: Type" form.
        /// Type names repeat across families, so a name that matches several
        /// types picks the first and records a warning naming the one inspected.
        /// </summary>
        private FamilySymbol ResolveSymbol(FamilyInspectInfo info, List<string> warnings)
        {
            if (!string.IsNullOrWhiteSpace(info.FamilyTypeId))
            {
                if (!int.TryParse(info.FamilyTypeId.Trim(), out var idInt))
                {
                    throw new ArgumentException(
                        $"familyTypeId '{info.FamilyTypeId}' is not a valid integer element id.");
                }
                var byId = _doc.GetElement(new ElementId((long)idInt)) as FamilySymbol;
                if (byId != null) return byId;

                throw new ArgumentException(
                    $"No FamilySymbol with id '{info.FamilyTypeId}'.");
            }

            if (string.IsNullOrWhiteSpace(info.FamilyTypeName))
            {
                throw new ArgumentException(
                    "inspect_family requires familyTypeId or familyTypeName.");
            }

            var wanted = info.FamilyTypeName.Trim();
            string familyPart = null;
            var typePart = wanted;

            var colon = wanted.IndexOf(':');
            if (colon > 0)
            {
                familyPart = wanted.Substring(0, colon).Trim();
                typePart = wanted.Substring(colon + 1).Trim();
            }

            var matches = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .Where(s => string.Equals(s.Name, typePart, StringComparison.OrdinalIgnoreCase))
                .Where(s => familyPart == null
                    || string.Equals(s.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count == 0)
            {
                throw new ArgumentException(
                    $"No FamilySymbol named '{wanted}'. Pass \"Family: Type\" - type names repeat across families.");
            }
            if (matches.Count > 1)
            {
                warnings.Add(
                    $"{matches.Count} family types are named \"{typePart}\"; inspected " +
                    $"\"{matches[0].FamilyName}: {matches[0].Name}\". Pass \"Family: Type\" to choose.");
            }
            return matches[0];
        }

        private static double SafeRadius(ConnectorElement ce)
        {
            try { return ce.Radius; } catch { return -1d; }
        }
        private static double SafeWidth(ConnectorElement ce)
        {
            try { return ce.Width; } catch { return -1d; }
        }
        private static double SafeHeight(ConnectorElement ce)
        {
            try { return ce.Height; } catch { return -1d; }
        }

        /// <summary>
        /// Feet to millimetres, with Revit's "could not determine" sentinel (-1)
        /// reported as null. -1 converted naively reads as a negative size, which
        /// is worse than an absent one because it looks deliberate.
        /// </summary>
        private static double? FeetToMmOrNull(double feet)
        {
            return feet < 0d ? (double?)null : feet * 304.8;
        }

        private static string SafeValueString(Parameter p)
        {
            try { return p.AsValueString(); } catch { return null; }
        }

        private static string SafeSystemClassification(ConnectorElement ce)
        {
            try { return ce.SystemClassification.ToString(); } catch { return null; }
        }
        private static bool? SafeIsPrimary(ConnectorElement ce)
        {
            try { return ce.IsPrimary; } catch { return null; }
        }
        // The connector's origin (DB.XYZ in feet), reported in millimetres.
        private static object SafeOriginMm(ConnectorElement ce)
        {
            try
            {
                var o = ce.Origin;
                return o == null
                    ? null
                    : new { x = o.X * 304.8, y = o.Y * 304.8, z = o.Z * 304.8 };
            }
            catch { return null; }
        }
        // BasisZ is the connector's normal, in unit-less DB.XYZ space.
        private static object SafeNormal(ConnectorElement ce)
        {
            try
            {
                var n = ce.CoordinateSystem?.BasisZ;
                return n == null ? null : new { x = n.X, y = n.Y, z = n.Z };
            }
            catch { return null; }
        }
    }
}
