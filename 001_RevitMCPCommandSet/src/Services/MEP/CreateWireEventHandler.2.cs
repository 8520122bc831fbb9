using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// External event handler that creates a Wire (electrical circuit conductor) via the
    /// STATIC Autodesk.Revit.DB.Electrical.Wire.Create overload in a single Transaction.
    ///
    /// Inputs: the view (viewId | viewName, a floor plan or reflected ceiling plan), the wire
    /// type (wireTypeId | wireTypeName, optionally "Family: Type"), wiringType ('arc' or
    /// 'chamfer'), start and end (elementId + connectorIndex, or pointMm [x, y]), optional
    /// vertexPointsMm, and dryRun.
    ///
    /// COORDINATE CONTRACT: Wire.Create's vertexPoints take feet. Millimetre inputs are
    /// converted here by dividing by 304.8, and every vertex is placed at the elevation of the
    /// view's level. Vertices coincident within 1mm are rejected before Wire.Create is called.
    /// Execute() always signals completion in its finally block, so the caller never hangs.
    /// </summary>
    public class CreateWireEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private const string TransactionName = "MCP:create_wire";
        private const double FeetToMm = 304.8;
        private const double CoincidenceToleranceFeet = 1.0 / FeetToMm;
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public WireCreationInfo WireData { get; private set; }
        public object Result { get; private set; }

        public void SetParameters(WireCreationInfo data)
        {
            WireData = data;
            _resetEvent.Reset();
        }

        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            bool transactionCommitted = false;

            try
            {
                var wireData = WireData ?? throw new ArgumentNullException("WireData", "No wire data provided");

                if (wireData.Start == null || wireData.End == null)
                    throw new ArgumentException("create_wire requires both start and end.");

                var wiringType = ParseWiringType(wireData.WiringType);

                // --- View resolution: NO DEFAULT ---
                // A wire is visible only on the plan it was drawn on - guessing a default view
                // would silently draw the conductor somewhere unintended.
                var viewId = ResolveByIdOrName<Autodesk.Revit.DB.View>(
                    wireData.ViewId, wireData.ViewName, "View");
                if (viewId == null)
                    throw new ArgumentException(
                        "create_wire requires viewId or viewName - there is no default view. " + CandidateList<Autodesk.Revit.DB.View>());
                var viewElement = _doc.GetElement(viewId) as Autodesk.Revit.DB.View;
                if (viewElement == null)
                    throw new ArgumentException($"Resolved view id '{viewId.GetValue()}' is not a View.");
                // Floor plans and reflected ceiling plans are both ViewPlans with a GenLevel;
                // any other view type is rejected.
                if (viewElement.ViewType != ViewType.FloorPlan && viewElement.ViewType != ViewType.CeilingPlan)
                    throw new ArgumentException(
                        $"create_wire requires a floor plan or reflected ceiling plan view; resolved view " +
                        $"'{viewElement.Name}' has ViewType '{viewElement.ViewType}'.");
                // GenLevel is defined on ViewPlan, not on the base View. Every vertex this wire
                // gets is pinned to this level's elevation below.
                if (!(viewElement is Autodesk.Revit.DB.ViewPlan viewPlan))
                    throw new ArgumentException(
                        $"Resolved view '{viewElement.Name}' has ViewType '{viewElement.ViewType}' but is not a ViewPlan " +
                        $"instance - create_wire cannot read its GenLevel.");
                var viewLevel = viewPlan.GenLevel;
                if (viewLevel == null)
                    throw new ArgumentException(
                        $"Resolved view '{viewElement.Name}' has no associated level (GenLevel is null) - " +
                        $"create_wire cannot place a wire on it.");
                double levelElevationFeet = viewLevel.Elevation;

                var wireTypeId = ResolveByIdOrName<Autodesk.Revit.DB.Electrical.WireType>(
                    wireData.WireTypeId, wireData.WireTypeName, "WireType");
                if (wireTypeId == null)
                    throw new ArgumentException(
                        "create_wire requires wireTypeId or wireTypeName - there is no default WireType. " + CandidateList<Autodesk.Revit.DB.Electrical.WireType>());

                // --- Endpoint resolution (connector preferred, pointMm fallback) ---
                // Only X/Y are taken from either branch; Z is ALWAYS grounded to the resolved
                // view's level below.
                var startConnector = ResolveEndpoint(wireData.Start, "start", out double startXFeet, out double startYFeet);
                var endConnector = ResolveEndpoint(wireData.End, "end", out double endXFeet, out double endYFeet);

                // Assembled in placement order: start, the optional intermediate vertices, end -
                // every vertex pinned to the resolved view's level.
                var allPoints = new List<XYZ> { new XYZ(startXFeet, startYFeet, levelElevationFeet) };
                if (wireData.VertexPointsMm != null)
                {
                    for (int i = 0; i < wireData.VertexPointsMm.Count; i++)
                    {
                        var v = wireData.VertexPointsMm[i];
                        if (v == null || v.Length != 2)
                            throw new ArgumentException(
                                $"vertexPointsMm[{i}] must have exactly 2 entries [x, y]; got " +
                                (v == null ? "null" : v.Length.ToString()) + ".");
                        allPoints.Add(new XYZ(v[0] / FeetToMm, v[1] / FeetToMm, levelElevationFeet));   // mm -> feet
                    }
                }
                allPoints.Add(new XYZ(endXFeet, endYFeet, levelElevationFeet));

                // Wire.Create requires distinct vertex points - checked here once, within 1mm.
                for (int i = 0; i < allPoints.Count; i++)
                {
                    for (int j = i + 1; j < allPoints.Count; j++)
                    {
                        double dxy = allPoints[i].DistanceTo(allPoints[j]);
                        if (dxy <= CoincidenceToleranceFeet)
                            throw new ArgumentException(
                                $"create_wire's vertex points {i} and {j} are coincident in X/Y " +
                                $"(tolerance {1.0:F3}mm) - Wire.Create requires distinct points.");
                    }
                }

                // --- Vertex points handed to Wire.Create ---
                // An endpoint that is a connector is passed as startConnectorTo/endConnectorTo,
                // so its own point is left out unless fewer than two vertices would remain; the
                // intermediate vertices are always kept.
                var wirePoints = new List<XYZ>();
                if (startConnector == null)
                    wirePoints.Add(allPoints[0]);
                for (int i = 1; i < allPoints.Count - 1; i++)
                    wirePoints.Add(allPoints[i]);
                if (endConnector == null)
                    wirePoints.Add(allPoints[allPoints.Count - 1]);
                if (wirePoints.Count < 2)
                    wirePoints = allPoints;

                if (wireData.DryRun)
                {
                    sw.Stop();
                    Result = new
                    {
                        success = true,
                        elementIds = new string[0],
                        transaction = (string)null,
                        elapsedMs = sw.ElapsedMilliseconds,
                        warnings,
                        validation = new
                        {
                            viewId = viewId.GetValue().ToString(),
                            viewType = viewElement.ViewType.ToString(),
                            wireTypeId = wireTypeId.GetValue().ToString(),
                            wiringType = wiringType.ToString(),
                            vertexCount = allPoints.Count,
                            startConnectorResolved = startConnector != null,
                            endConnectorResolved = endConnector != null,
                        },
                    };
                    return;
                }

                using (var transaction = new Transaction(_doc, TransactionName))
                {
                    transaction.Start();
                    transactionCommitted = true;
                    try
                    {
                        var wire = CreateWire(wireTypeId, viewId, wiringType, wirePoints, startConnector, endConnector);
                        if (wire == null)
                            throw new InvalidOperationException("Wire.Create returned null.");

                        transaction.Commit();
                        sw.Stop();

                        Result = new
                        {
                            success = true,
                            elementIds = new[] { wire.Id.GetValue().ToString() },
                            transaction = TransactionName,
                            elapsedMs = sw.ElapsedMilliseconds,
                            warnings,
                        };
                    }
                    catch
                    {
                        // RollBack so a Wire.Create throw never leaves the transaction open; the
                        // outer catch reports the error.
                        transaction.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                Result = new
                {
                    success = false,
                    error = ex.Message,
                    elementIds = new string[0],
                    transaction = transactionCommitted ? TransactionName : null,
                    elapsedMs = sw.ElapsedMilliseconds,
                    warnings,
                };
            }
            finally
            {
                _resetEvent.Set(); // ALWAYS signal so the caller never hangs
            }
        }

        // Wire.Create is STATIC; its arguments are passed positionally. startConnectorTo and
        // endConnectorTo may each be null.
        private Wire CreateWire(ElementId wireTypeId, ElementId viewId, WiringType wiringType,
            IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            return Wire.Create(_doc, wireTypeId, viewId, wiringType, vertexPoints,
                startConnectorTo, endConnectorTo);
        }

        // ---- Validation helpers ----

        private static WiringType ParseWiringType(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                throw new ArgumentException("create_wire requires wiringType ('arc' or 'chamfer').");
            switch (raw.Trim().ToLowerInvariant())
            {
                case "arc": return WiringType.Arc;
                case "chamfer": return WiringType.Chamfer;
                default: throw new ArgumentException(
                    $"create_wire's wiringType '{raw}' is not valid - only 'arc' and 'chamfer' exist " +
                    $"(Autodesk.Revit.DB.Electrical.WiringType has exactly two members).");
            }
        }

        private Connector ResolveEndpoint(WireEndpointInfo ep, string label, out double xFeet, out double yFeet)
        {
            if (!string.IsNullOrWhiteSpace(ep.ElementId))
            {
                if (ep.ConnectorIndex == null)
                    throw new ArgumentException($"create_wire's {label}.elementId was given without {label}.connectorIndex.");
                var element = ResolveElementById(ep.ElementId, label + ".elementId");
                if (!(element is FamilyInstance fi) || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    throw new ArgumentException($"create_wire's {label}.elementId '{ep.ElementId}' is not a family instance with an " +
                        $"MEPModel/ConnectorManager - only electrical family instances have connectors.");
                var connectors = fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
                var electrical = connectors.Where(IsElectrical).ToList();
                int idx = ep.ConnectorIndex.Value;
                var conn = (idx >= 0 && idx < connectors.Count) ? connectors[idx] : null;
                if (conn == null || !IsElectrical(conn))
                    throw new ArgumentException($"create_wire's {label}.connectorIndex {idx} on element '{ep.ElementId}' is out of " +
                        $"range or not an electrical connector (element has {electrical.Count} electrical " +
                        $"connector(s) of {connectors.Count} total).");
                xFeet = conn.Origin.X;   // INTERNAL FEET - no conversion needed
                yFeet = conn.Origin.Y;
                return conn;
            }

            if (ep.PointMm != null)
            {
                if (ep.PointMm.Length != 2)
                    throw new ArgumentException($"create_wire's {label}.pointMm must have exactly 2 entries [x, y]; got {ep.PointMm.Length}.");
                xFeet = ep.PointMm[0] / FeetToMm;   // mm -> feet
                yFeet = ep.PointMm[1] / FeetToMm;
                return null;
            }

            throw new ArgumentException($"create_wire's {label} must supply either elementId+connectorIndex or pointMm.");
        }

        private static bool IsElectrical(Connector c)
        {
            try { return c.Domain == Domain.DomainElectrical; }
            catch { return false; }
        }

        private Element ResolveElementById(string idStr, string label)
        {
            if (!int.TryParse(idStr.Trim(), out int idValue))
                throw new ArgumentException($"{label} '{idStr}' is not a valid integer element id.");
            var elementId = ElementIdCompat.New(idValue);
            var element = _doc.GetElement(elementId);
            if (element == null)
                throw new ArgumentException($"No element found with id '{idStr}' for {label}.");
            return element;
        }

        // Case-insensitive lookup by id or by name; a "Family: Type" name additionally matches
        // the element type's family name.
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Autodesk.Revit.DB.Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                if (!int.TryParse(idStr.Trim(), out int idValue))
                    throw new ArgumentException($"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                var elementId = new ElementId((long)idValue);
                var element = _doc.GetElement(elementId) as T;
                if (element == null)
                    throw new ArgumentException($"No {label} found with id '{idStr}'. " + CandidateList<T>());
                return element.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();
                int colonIdx = nameStr.IndexOf(':');
                if (colonIdx > 0)
                {
                    familyPart = nameStr.Substring(0, colonIdx).Trim();
                    typePart = nameStr.Substring(colonIdx + 1).Trim();
                }

                var hit = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>().FirstOrDefault(e =>
                {
                    if (!string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)) return false;
                    if (familyPart != null)
                    {
                        // FamilyName lives on Autodesk.Revit.DB.ElementType.
                        var et = e as Autodesk.Revit.DB.ElementType;
                        return et != null && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase);
                    }
                    return true;
                });
                if (hit == null)
                    throw new ArgumentException($"No {label} named '{nameStr}'. " + CandidateList<T>());
                return hit.Id;
            }

            return null;
        }

        private string CandidateList<T>() where T : Autodesk.Revit.DB.Element
        {
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e =>
                {
                    // FamilyName exists only on element types.
                    var et = e as Autodesk.Revit.DB.ElementType;
                    if (et != null && !string.IsNullOrEmpty(et.FamilyName))
                        return et.FamilyName + ": " + e.Name;
                    return e.Name;
                })
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();
            if (names.Count == 0) return "No " + typeof(T).Name + " elements exist in the document.";
            return $"Available {typeof(T).Name} names (first {names.Count}): {string.Join(", ", names)}";
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Create Wire";
        }
    }
}
