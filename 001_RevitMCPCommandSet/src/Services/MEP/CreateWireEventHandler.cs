/*
 * Draws one electrical wire in a floor plan or reflected ceiling plan view. The request names the
 * view, wire type, wiring type, two endpoints and optional middle vertices. Execute first resolves
 * and checks everything: it converts millimetre inputs to feet and flattens all points onto the
 * elevation of the view's level. It then either returns a dry-run resolution or calls Wire.Create
 * inside one transaction. Each endpoint is either an electrical connector on a family instance,
 * handed to Wire.Create as a connector, or a free point, handed over as a vertex. SetParameters
 * must store the request before Revit runs Execute, which always signals the wait handle so
 * WaitForCompletion returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Create electrical wires (Autodesk.Revit.DB.Electrical.Wire) -
    ///<c>Wire.Create(Document, ElementId, ElementId, WiringType, IList&lt;XYZ&gt;,
    /// Connector, Connector)</c>.
    ///<para>
    /// Only floor plan and reflected ceiling plan views are accepted. Every point is placed
    /// at the elevation of the view's <c>GenLevel</c>, so all vertices lie on one plane.
    /// Each endpoint is either an electrical connector of a family instance or a free
    /// point in millimetres.
    /// </para>
    /// </summary>
    public class CreateWireEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Re-arms the completion handle without replacing WireData.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }
        private const string TransactionName = "MCP:create_wire";
        // 1 foot = 304.8 mm.
        private const double FeetToMm = 304.8;
        // Two vertices/connectors closer than 1mm in X/Y are treated as the same point.
        private const double CoincidenceToleranceFeet = 1.0 / 304.8;

        /// <summary>
        /// Starts unsignalled and is set only in Execute's finally block.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public WireCreationInfo WireData { get; private set; }
        public object Result { get; private set; }

        /// <summary>
        /// The reset ensures that a wait begun after this call is not satisfied by the previous
        /// request's signal.
        /// </summary>
        public void SetParameters(WireCreationInfo data)
        {
            WireData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// Assigned at the start of Execute; the two properties below are usable only after that.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Becomes true when the transaction starts, so the failure result names the
            // transaction only if one was opened.
            bool committed = false;

            try
            {
                var info = WireData ?? throw new ArgumentNullException("WireData", "No wire data provided");
                if (info.Start == null || info.End == null)
                    throw new ArgumentException("create_wire requires both start and end.");

                // ---- Wiring type: exactly two values, no default.
                var wiringType = ParseWiringType(info.WiringType);

                // ---- View: required, no "current default" fallback.
                var viewId = ResolveByIdOrName<View>(info.ViewId, info.ViewName, "View")
                    ?? throw new ArgumentException(
                        "create_wire requires viewId or viewName - there is no default view. "
                        + CandidateList<View>());

                // ResolveByIdOrName returns only an id, so the element is fetched again to read
                // its ViewType and name.
                var view = _doc.GetElement(viewId) as View
                    ?? throw new ArgumentException(
                        $"Resolved view id '{viewId.GetValue()}' is not a View.");

                // Checked before the wire type and endpoints, so a section or 3D view fails before
                // any other resolution runs.
                if (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.CeilingPlan)
                    throw new ArgumentException(
                        $"create_wire requires a floor plan or reflected ceiling plan view; resolved view " +
                        $"'{view.Name}' has ViewType '{view.ViewType}'.");

                // FloorPlan/CeilingPlan views are ViewPlans, whose GenLevel gives the plane
                // every point is placed on.
                var viewPlan = view as ViewPlan;
                if (view is not ViewPlan)
                    throw new ArgumentException(
                        $"Resolved view '{view.Name}' has ViewType '{view.ViewType}' but is not a ViewPlan " +
                        "instance - create_wire cannot read its GenLevel.");

                // Supplies the elevation used for every point; a plan view without a level cannot
                // place the wire.
                var hostLevel = viewPlan.GenLevel;
                if (hostLevel == null)
                    throw new ArgumentException(
                        $"Resolved view '{view.Name}' has no associated level (GenLevel is null) - create_wire " +
                        "cannot place a wire on it.");

                // Every point below is folded onto the level's elevation so all of them
                // share one plane.
                var wireZ = hostLevel.Elevation;

                // ---- Wire type: required, no default.
                var wireTypeId = ResolveByIdOrName<WireType>(info.WireTypeId, info.WireTypeName, "WireType")
                    ?? throw new ArgumentException(
                        "create_wire requires wireTypeId or wireTypeName - there is no default WireType. "
                        + CandidateList<WireType>());

                // ---- Endpoints: each is either an element connector
                // (elementId + connectorIndex) or a free mm point.
                Connector startConnectorTo = ResolveEndpoint(info.Start, "start", out var startXFeet, out var startYFeet);
                // Both endpoints are resolved before any vertex is built. A connector gives its
                // origin's X/Y, and a free point divides millimetres by 304.8, e.g. [3048, 0]
                // becomes (10, 0) feet.
                Connector endConnectorTo = ResolveEndpoint(info.End, "end", out var endXFeet, out var endYFeet);

                // ---- Vertices: start, then every given middle vertex, then end. Any two
                // points closer than the tolerance in X/Y are rejected.
                var vertexPoints = new List<XYZ>
                {
                    new XYZ(startXFeet, startYFeet, wireZ)
                };
                // Null means a straight start-to-end run. Each given entry must be [x, y] in mm,
                // and a malformed entry stops the call, reporting its index.
                if (info.VertexPointsMm != null)
                {
                    for (var i = 0; i < info.VertexPointsMm.Count; i++)
                    {
                        var vp = info.VertexPointsMm[i];
                        if (vp == null || vp.Length != 2)
                            throw new ArgumentException(
                                $"vertexPointsMm[{i}] must have exactly 2 entries [x, y]; got " +
                                $"{(vp == null ? "null" : vp.Length.ToString())}.");
                        vertexPoints.Add(new XYZ(vp[0] / FeetToMm, vp[1] / FeetToMm, wireZ));
                    }
                }
                // The end point is appended last, so the list runs start, then middle vertices,
                // then end.
                vertexPoints.Add(new XYZ(endXFeet, endYFeet, wireZ));

                // Every pair is compared, not only neighbours, so a path that returns to an
                // earlier point is also rejected. All Z values equal wireZ, so DistanceTo measures
                // X/Y only; five points mean ten comparisons.
                for (var i = 0; i < vertexPoints.Count; i++)
                    for (var j = i + 1; j < vertexPoints.Count; j++)
                        if (vertexPoints[i].DistanceTo(vertexPoints[j]) <= CoincidenceToleranceFeet)
                            throw new ArgumentException(
                                $"create_wire's vertex points {i} and {j} are coincident in X/Y " +
                                $"(tolerance {CoincidenceToleranceFeet * FeetToMm:F3}mm) - Wire.Create " +
                                "requires distinct points.");

                // An endpoint supplied as a connector is left out of the vertex list passed
                // to Wire.Create; the connector is passed instead.
                var wireVertexPoints = new List<XYZ>();
                // Example: a connector start, one middle vertex and a free end give vertexPoints
                // [start, mid, end] but wireVertexPoints [mid, end]. Connector origins still took
                // part in the coincidence check above.
                if (startConnectorTo == null) wireVertexPoints.Add(vertexPoints[0]);
                for (var i = 1; i < vertexPoints.Count - 1; i++) wireVertexPoints.Add(vertexPoints[i]);
                if (endConnectorTo == null) wireVertexPoints.Add(vertexPoints[vertexPoints.Count - 1]);
                // Two connector ends and no middle vertex would leave the list empty; Wire.Create
                // needs points, so both ends' projected origins are passed then.
                if (wireVertexPoints.Count == 0) wireVertexPoints.AddRange(vertexPoints);

                // ---- Dry run: every mapping/validation step above has already run for real
                // - nothing is created.
                if (info.DryRun)
                {
                    sw.Stop();
                    // VertexPointCount counts connector endpoints too, so it is the length before
                    // connector ends are dropped.
                    Result = new
                    {
                        Success = true,
                        ElementIds = new string[0],
                        TransactionName = (string)null,
                        ElapsedMs = sw.ElapsedMilliseconds,
                        Warnings = warnings,
                        Resolution = new
                        {
                            ViewId = viewId.GetValue().ToString(),
                            ViewType = view.ViewType.ToString(),
                            WireTypeId = wireTypeId.GetValue().ToString(),
                            WiringType = wiringType.ToString(),
                            VertexPointCount = vertexPoints.Count,
                            StartUsedConnector = startConnectorTo != null,
                            EndUsedConnector = endConnectorTo != null,
                        }
                    };
                    return;
                }

                using (var trans = new Transaction(_doc, TransactionName))
                {
                    trans.Start();
                    committed = true;
                    // Any exception from Wire.Create or from the null check rolls the transaction
                    // back and is rethrown to the outer catch.
                    try
                    {
                        var createdWire = CreateWire(wireTypeId, viewId, wiringType, wireVertexPoints,
                                                     startConnectorTo, endConnectorTo);
                        if (createdWire == null)
                            throw new InvalidOperationException("Wire.Create returned null.");

                        trans.Commit();
                        sw.Stop();
                        Result = new
                        {
                            Success = true,
                            ElementIds = new[] { createdWire.Id.GetValue().ToString() },
                            TransactionName = TransactionName,
                            ElapsedMs = sw.ElapsedMilliseconds,
                            Warnings = warnings
                        };
                    }
                    catch (Exception)
                    {
                        trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Keeps the warnings gathered before the failure; ElementIds is always empty here.
                sw.Stop();
                Result = new
                {
                    Success = false,
                    Error = ex.Message,
                    ElementIds = new string[0],
                    TransactionName = committed ? TransactionName : null,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Warnings = warnings
                };
            }
            finally
            {
                // Signalled on every path, so a waiter is released even after an exception.
                _resetEvent.Set();
            }
        }

        // ------------------------------------------------------------------------------
        // The single creation site
        // ------------------------------------------------------------------------------

        /// <summary>The only place the
        /// <see cref="Wire.Create(Document, ElementId, ElementId, WiringType, IList{XYZ}, Connector, Connector)"/>
        /// call is made.</summary>
        private Wire CreateWire(ElementId wireTypeId, ElementId viewId, WiringType wiringType,
                                IList<XYZ> vertexPoints, Connector startConnectorTo, Connector endConnectorTo)
        {
            // The vertex list excludes an endpoint given as a connector unless both ends are
            // connectors with no middle vertex; a null connector argument means that end is a
            // free vertex in the list.
            return Wire.Create(_doc, wireTypeId, viewId, wiringType, vertexPoints,
                              startConnectorTo, endConnectorTo);
        }

        // ------------------------------------------------------------------------------
        // Wiring type parsing
        // ------------------------------------------------------------------------------

        private static WiringType ParseWiringType(string raw)
        {
            // Input is trimmed and lower-cased before matching, so " ARC " selects WiringType.Arc.
            // Empty input is an error rather than a default.
            if (string.IsNullOrWhiteSpace(raw))
                throw new ArgumentException(
                    "create_wire requires wiringType ('arc' or 'chamfer').");

            switch (raw.Trim().ToLowerInvariant())
            {
                case "arc":      return WiringType.Arc;
                case "chamfer":  return WiringType.Chamfer;
                default:
                    throw new ArgumentException(
                        $"create_wire's wiringType '{raw}' is not valid - only 'arc' and 'chamfer' exist " +
                        "(Autodesk.Revit.DB.Electrical.WiringType has exactly two members).");
            }
        }

        // ------------------------------------------------------------------------------
        // Endpoint resolution
        // ------------------------------------------------------------------------------

        /// <summary>Resolves one wire endpoint to either a real Connector or a free mm
        /// point. When both are supplied the connector wins, since the element branch is
        /// checked first.</summary>
        private Connector ResolveEndpoint(WireEndpointInfo ep, string label, out double xFeet, out double yFeet)
        {
            // pointMm is considered only when elementId is blank.
            if (!string.IsNullOrWhiteSpace(ep.ElementId))
            {
                if (ep.ConnectorIndex == null)
                    throw new ArgumentException(
                        $"create_wire's {label}.elementId was given without {label}.connectorIndex.");

                var element = ResolveElementById(ep.ElementId!, $"{label}.elementId");
                // Requires a FamilyInstance whose MEPModel and ConnectorManager both exist; any
                // other element is an argument error.
                if (!(element is FamilyInstance fi) || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    throw new ArgumentException(
                        $"create_wire's {label}.elementId '{ep.ElementId}' is not a family instance with an " +
                        "MEPModel/ConnectorManager - only electrical family instances have connectors.");

                // Iterate in id order so connectorIndex refers to a stable connector.
                var connectors = ConnectorOrdering.ById(
                    fi.MEPModel.ConnectorManager.Connectors.Cast<Connector>(), x => x.Id).ToList();
                // The electrical subset only feeds the error message; connectorIndex indexes the
                // full id-ordered list. With [non-electrical, electrical], index 0 fails with "1
                // electrical connector(s) of 2 total" and index 1 succeeds.
                var electrical = connectors.Where(IsElectrical).ToList();
                var idx = ep.ConnectorIndex.Value;
                // An out-of-range index yields null instead of throwing, so one message covers
                // both range and domain failures.
                var resolved = idx >= 0 && idx < connectors.Count ? connectors[idx] : null;
                if (resolved == null || !IsElectrical(resolved))
                    throw new ArgumentException(
                        $"create_wire's {label}.connectorIndex {idx} on element '{ep.ElementId}' is out of " +
                        $"range or not an electrical connector (element has {electrical.Count} electrical " +
                        $"connector(s) of {connectors.Count} total).");

                // The origin's Z is discarded here, and the vertex is later placed at wireZ.
                xFeet = resolved.Origin.X;
                yFeet = resolved.Origin.Y;
                return resolved;
            }

            if (ep.PointMm != null)
            {
                // Exactly two values, X then Y in millimetres; a third coordinate is an error, not
                // ignored.
                if (ep.PointMm.Length != 2)
                    throw new ArgumentException(
                        $"create_wire's {label}.pointMm must have exactly 2 entries [x, y]; got {ep.PointMm.Length}.");
                xFeet = ep.PointMm[0] / FeetToMm;
                yFeet = ep.PointMm[1] / FeetToMm;
                return null;
            }

            // Reached only when neither an elementId nor a pointMm is supplied.
            throw new ArgumentException(
                $"create_wire's {label} must supply either elementId+connectorIndex or pointMm.");
        }

        private static bool IsElectrical(Connector c)
        {
            // A connector whose Domain cannot be read counts as not electrical instead of failing
            // the call.
            try { return c.Domain == Domain.DomainElectrical; }
            catch { return false; }
        }

        // ------------------------------------------------------------------------------
        // Resolution helpers
        // ------------------------------------------------------------------------------

        private Element ResolveElementById(string idStr, string label)
        {
            // int.TryParse rejects non-numeric text and any id outside the 32-bit range.
            if (!int.TryParse(idStr.Trim(), out var id))
                throw new ArgumentException(
                    $"{label} '{idStr}' is not a valid integer element id.");
            var element = _doc.GetElement(ElementIdCompat.New(id));
            if (element == null)
                throw new ArgumentException($"No element found with id '{idStr}' for {label}.");
            return element;
        }

        /// <summary>Resolves by numeric id, then by case-insensitive exact name (with the
        /// optional Family.Name:Type.Name qualified form), or returns null when neither is
        /// supplied.</summary>
        private ElementId ResolveByIdOrName<T>(string idStr, string nameStr, string label) where T : Element
        {
            if (!string.IsNullOrWhiteSpace(idStr))
            {
                // An id wins over a name when both are given; an id that belongs to an element of
                // another type is reported as not found.
                if (!int.TryParse(idStr.Trim(), out var id))
                    throw new ArgumentException(
                        $"{label}Id '{idStr}' is not a valid integer element id. " + CandidateList<T>());
                var element = _doc.GetElement(new ElementId(id)) as T;
                if (element == null)
                    throw new ArgumentException(
                        $"No {label} found with id '{idStr}'. " + CandidateList<T>());
                return element.Id;
            }

            if (!string.IsNullOrWhiteSpace(nameStr))
            {
                string familyPart = null;
                string typePart = nameStr.Trim();
                // Example: "Wire Types: THHN" splits at the first colon into family "Wire Types"
                // and type "THHN". With no colon, or a colon at index 0, the whole trimmed text is
                // the type name.
                var colon = nameStr.IndexOf(':');
                if (colon > 0)
                {
                    familyPart = nameStr.Substring(0, colon).Trim();
                    typePart = nameStr.Substring(colon + 1).Trim();
                }

                // With a family part, only ElementTypes whose FamilyName also matches qualify; the
                // first match in collector order is returned.
                var hit = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .FirstOrDefault(e =>
                        string.Equals(e.Name, typePart, StringComparison.OrdinalIgnoreCase)
                        && (familyPart == null
                            || (e is ElementType et
                                && string.Equals(et.FamilyName, familyPart, StringComparison.OrdinalIgnoreCase))));

                if (hit == null)
                    throw new ArgumentException(
                        $"No {label} named '{nameStr}'. " + CandidateList<T>());
                return hit.Id;
            }

            // Null tells the caller that nothing was supplied, and the caller then throws its own
            // no-default error.
            return null;
        }

        private string CandidateList<T>() where T : Element
        {
            // Lists at most 20 distinct names. ElementTypes with a family name appear as "Family:
            // Type", the same form the name parser above accepts.
            var names = new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                .Select(e => e is ElementType et && !string.IsNullOrEmpty(et.FamilyName)
                    ? et.FamilyName + ": " + e.Name
                    : e.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .Take(20)
                .ToList();

            return names.Count > 0
                ? $"Available {typeof(T).Name} names (first {names.Count}): " + string.Join(", ", names)
                : $"No {typeof(T).Name} elements exist in the document.";
        }

        /// <summary>
        /// Returns false when Execute has not finished within the timeout, which defaults to 10
        /// seconds.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000) => _resetEvent.WaitOne(timeoutMilliseconds);


        public string GetName()
        {
            return "Create Wire";
        }
    }
}
