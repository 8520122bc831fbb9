/*
 * Answers one read-only details request inside Revit. A caller stores the request with
 * SetParameters, which also resets the completion event, then raises the external event and blocks
 * in WaitForCompletion. Revit later runs Execute on its API thread. Execute checks the id list,
 * describes each id through DescribeElement and stores an anonymous Result object. It then always
 * sets the event so the waiter wakes. DescribeElement fills each section (type, level, location,
 * bounding box, parameters, connectors) in its own try, so a failure only empties that field and
 * adds a text to the shared warnings list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Handler for the targeted get_element_details query. Given up to
    /// <see cref="MaxElementIds"/> element ids, returns a bounded, structured
    /// description of each element: category, type, level, location/geometry,
    /// all parameters (including shared parameters) and, for duct / pipe / MEP
    /// family elements, the connector positions with system, flow and
    /// electrical values.
    ///
    /// A single element can carry tens of parameters and connectors, so the
    /// element cap keeps the response frame bounded.
    ///
    /// Read-only: never modifies the model.
    /// </summary>
    public class GetElementDetailsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Upper bound on <c>elementIds</c> per call. Parameter rows dominate
        /// the frame size, so the batch is capped.
        /// </summary>
        public const int MaxElementIds = 50;

        /// <summary>
        /// ManualResetEvent for waiting for execution completion
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        // UI components
        private UIApplication _uiApp;
        /// <summary>
        /// Computed on every access from _uiApp, which is only assigned in Execute, so these
        /// resolve to the active document only during or after an Execute call; before that,
        /// reading them throws NullReferenceException.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Reset the completion signal before executing another command.
        /// Allows handler instances to be reused across multiple calls.
        /// </summary>
        public void ResetCompletion()
        {
            // Must run before each new request, just as SetParameters does; if the event stayed
            // set from the previous call, WaitForCompletion would return true at once while Result
            // still held the previous answer.
            _resetEvent.Reset();
        }

        /// <summary>
        /// Request data
        /// </summary>
        public ElementDetailsRequestInfo RequestData { get; private set; }

        /// <summary>
        /// Execution result
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Set query parameters
        /// </summary>
        /// <param name="data">Target element ids</param>
        public void SetParameters(ElementDetailsRequestInfo data)
        {
            // The reset here pairs with the Set in Execute's finally block, so each request gets
            // one completion signal.
            RequestData = data;
            _resetEvent.Reset();
        }

        /// <summary>
        /// The entry point for the external event
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // Kept so the _uiDoc and _doc properties read the document that is active for this
            // call.
            _uiApp = uiapp;
            // Timing spans validation and every element description, and is reported in both the
            // success and the failure result.
            var totalStopwatch = Stopwatch.StartNew();
            // One list shared by all elements and connectors of this call; it is returned even
            // when the call fails, holding whatever was added before the failure.
            var warnings = new List<string>();

            try
            {
                // A null RequestData throws ArgumentNullException, which the catch below turns
                // into success = false; a null ElementIds list is treated as empty and so fails
                // the next check.
                var ids = (RequestData ?? throw new ArgumentNullException("RequestData", "No element id data provided")).ElementIds ?? new List<string>();
                if (ids.Count == 0)
                {
                    throw new ArgumentException("get_element_details requires at least one id in elementIds.");
                }
                // The cap is checked before any element is read, so 51 ids fail the whole call
                // with nothing described.
                if (ids.Count > MaxElementIds)
                {
                    throw new ArgumentException(
                        $"get_element_details supports at most {MaxElementIds} element ids per call (got {ids.Count}) - " +
                        "split the request into multiple calls (PROTOCOL.md §12e frame-size bound).");
                }

                // ToList forces every description to run inside this try. Duplicate ids are each
                // described again and appear twice, in request order.
                var elements = ids.Select(id => DescribeElement(id, warnings)).ToList();

                totalStopwatch.Stop();

                // Per-element problems never reach the catch, because DescribeElement returns
                // not-found rows and adds warnings instead, so success = true can still carry
                // entries with found = false.
                Result = new
                {
                    success = true,
                    executionTimeMs = totalStopwatch.ElapsedMilliseconds,
                    warnings = warnings,
                    elements = elements
                };
            }
            catch (Exception ex)
            {
                totalStopwatch.Stop();

                Result = new
                {
                    success = false,
                    message = ex.Message,
                    executionTimeMs = totalStopwatch.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                // Set in finally so the waiting caller is released on both success and failure;
                // without it WaitForCompletion would only return at its timeout.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Describe one element by id string. A bad / unknown id yields
        /// { id, found:false, message } rather than failing the whole batch.
        /// </summary>
        private object DescribeElement(string idStr, List<string> warnings)
        {
            // Trim allows " 123 " to parse as 123; "abc" or a null id fails TryParse and yields a
            // not-found row whose id echoes the input as given.
            if (!long.TryParse(idStr?.Trim(), out long id))
            {
                return new { id = idStr, found = false, message = $"'{idStr}' is not a valid integer element id." };
            }

            Element element;
            try
            {
                element = _doc.GetElement(new ElementId(id));
            }
            catch (Exception ex)
            {
                // Any exception from the lookup becomes a not-found row for this id only, and the
                // rest of the batch goes on.
                return new { id = idStr, found = false, message = $"GetElement threw for id '{idStr}': {ex.Message}" };
            }

            if (element == null)
            {
                return new { id = idStr, found = false, message = $"No element found with id '{idStr}'." };
            }

            // Type.
            string typeName = null;
            // typeId and typeName stay null for elements whose type id is invalid; typeName can
            // also be null on its own when the type lookup returns nothing.
            string typeId = null;
            try
            {
                var typeElementId = element.GetTypeId();
                if (typeElementId != null && typeElementId != ElementId.InvalidElementId)
                {
                    typeId = typeElementId.GetValue().ToString();
                    typeName = _doc.GetElement(typeElementId)?.Name;
                }
            }
            catch (Exception ex)
            {
                // A type failure leaves both type fields null; the element is still reported with
                // found = true.
                warnings.Add($"get_element_details: could not resolve type for element '{idStr}': {ex.Message}");
            }

            // Level.
            object level = null;
            try
            {
                // A null level here means no candidate was chosen or the chosen id did not resolve
                // to a Level, not that an error occurred; errors show up as a warning.
                level = DescribeLevel(element);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not resolve level for element '{idStr}': {ex.Message}");
            }

            // Location point / curve.
            object location = null;
            try
            {
                location = DescribeLocation(element);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read location for element '{idStr}': {ex.Message}");
            }

            // Bounding box (world extent), converted to mm.
            object boundingBoxMm = null;
            try
            {
                // Passing null instead of a view asks for the model-space box. Elements with no
                // geometry return null, and boundingBoxMm is then left null with no warning.
                var bb = element.get_BoundingBox(null);
                if (bb != null)
                {
                    // Both corners go through the same helper as the location points, so location
                    // and bounding box share the helper's units.
                    var mn = GeometryUtils.ConvertToJZPoint(bb.Min);
                    var mx = GeometryUtils.ConvertToJZPoint(bb.Max);
                    boundingBoxMm = new
                    {
                        min = new { x = mn.X, y = mn.Y, z = mn.Z },
                        max = new { x = mx.X, y = mx.Y, z = mx.Z }
                    };
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read bounding box for element '{idStr}': {ex.Message}");
            }

            // Parameters (all, including shared parameters).
            var parameters = new List<object>();
            try
            {
                // Only a throw from enumerating the collection lands in this catch; single bad
                // parameters are already dropped inside DescribeParameters without a warning.
                parameters = DescribeParameters(element);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read parameters for element '{idStr}': {ex.Message}");
            }

            // Connectors (MEP elements only) - system / position / flow / electrical.
            List<object> connectors = null;
            try
            {
                // The helper itself returns null for elements that are not MEP curves or MEP
                // family instances, which is why null and an empty list mean different things
                // below.
                connectors = DescribeConnectors(element, warnings, idStr);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read connectors for element '{idStr}': {ex.Message}");
            }

            // A dictionary is used instead of an anonymous type so the connectors key can be added
            // only when present.
            var result = new Dictionary<string, object>
            {
                ["id"] = idStr, // echo the requested (string) id
                ["found"] = true,
                ["category"] = element.Category?.Name,
                ["name"] = element.Name,
                ["typeId"] = typeId,
                ["typeName"] = typeName,
                ["level"] = level,
                ["location"] = location,
                ["boundingBoxMm"] = boundingBoxMm,
                ["parameters"] = parameters
            };
            // Non-MEP elements and connector-read failures both leave the key out. An MEP element
            // whose connectors all failed still gets an empty list.
            if (connectors != null)
            {
                result["connectors"] = connectors;
            }
            return result;
        }

        // --------------------------------------------------------------
        // Level: level_id / host level / schedule level candidates
        // --------------------------------------------------------------
        private object DescribeLevel(Element element)
        {
            // Each candidate is recorded under a named key; look-up order is
            // fixed inside ElementReadRules.PickLevel (no dictionary order).
            var candidates = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            // Always recorded, even when invalid; IdText below turns an invalid id into null text
            // for PickLevel.
            candidates["level_id"] = element.LevelId;

            // A family instance that also carries a host reference and / or a
            // schedule-level parameter exposes those alongside level_id.
            if (element is FamilyInstance fi)
            {
                // Only family instances add host and schedule-level candidates; other elements
                // offer level_id alone.
                var host = fi.Host;
                if (host is Level hostLevel)
                {
                    // A Level host is offered as its own id under host_level, while any other host
                    // offers that host's LevelId under host_element_level.
                    candidates["host_level"] = hostLevel.Id;
                }
                else if (host != null)
                {
                    // Non-level host (e.g. wall): expose its own level as a
                    // candidate rather than discarding it.
                    candidates["host_element_level"] = host.LevelId;
                }

                // Taken only when the parameter exists, stores an ElementId and has a value, so
                // unset schedule levels are not offered.
                var scheduleParam = fi.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
                if (scheduleParam != null && scheduleParam.StorageType == StorageType.ElementId && scheduleParam.HasValue)
                {
                    candidates["schedule_level"] = scheduleParam.AsElementId();
                }
            }

            // PickLevel sees only key-to-text pairs. The ElementId is looked up again from
            // candidates by the chosen key, so keys must be identical in both dictionaries, which
            // the shared ordinal comparer keeps.
            var picked = ElementReadRules.PickLevel(
                candidates.ToDictionary(kv => kv.Key, kv => IdText(kv.Value), StringComparer.Ordinal));
            if (picked == null)
            {
                return null;
            }

            var pickedLevelId = candidates[picked.Value.Key];
            // Even a chosen candidate yields null when its id resolves to nothing or to a
            // non-Level element.
            if (!(_doc.GetElement(pickedLevelId) is Level resolvedLevel))
            {
                return null;
            }

            // id is the text PickLevel returned and source names the candidate key it came from,
            // e.g. "host_element_level" for an instance hosted on a wall.
            return new
            {
                id = picked.Value.Value,
                name = resolvedLevel.Name,
                source = picked.Value.Key
            };
        }

        /// <summary>String id for an ElementId, or null.</summary>
        private static string IdText(ElementId id)
        {
            // Both null and InvalidElementId map to null, so PickLevel never sees a text id for an
            // unset level.
            return id != null && id != ElementId.InvalidElementId ? id.GetValue().ToString() : null;
        }

        // --------------------------------------------------------------
        // Location: LocationPoint / LocationCurve / Grid.Curve
        // --------------------------------------------------------------
        private static object DescribeLocation(Element element)
        {
            var location = element.Location;
            // The Grid check is separate because the grid's line is read from Grid.Curve rather
            // than from its Location.
            var grid = element as Grid;

            // LocationKind gets three flags and returns a string kind. Any kind other than the
            // three handled cases falls through to the null return.
            switch (ElementReadRules.LocationKind(
                location is LocationPoint, location is LocationCurve, grid != null))
            {
                case "point":
                    // The cast depends on "point" being chosen only when location is a
                    // LocationPoint; a LocationPoint reports only its point here, with no
                    // rotation.
                    var point = GeometryUtils.ConvertToJZPoint(((LocationPoint)location).Point);
                    return new
                    {
                        type = "point",
                        xyz = new { x = point.X, y = point.Y, z = point.Z }
                    };
                case "curve":
                    return DescribeCurve(((LocationCurve)location).Curve, null);
                case "grid_curve":
                    // A grid whose Curve is null breaks out and returns null rather than an empty
                    // curve.
                    if (grid.Curve != null)
                    {
                        return DescribeCurve(grid.Curve, "Grid.Curve");
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Only the two endpoints are reported, so arcs and other non-straight curves lose their
        /// shape. A null source leaves the source key out entirely instead of emitting a null.
        /// </summary>
        private static object DescribeCurve(Curve curve, string source)
        {
            var start = GeometryUtils.ConvertToJZPoint(curve.GetEndPoint(0));
            var end = GeometryUtils.ConvertToJZPoint(curve.GetEndPoint(1));

            if (source == null)
            {
                return new
                {
                    type = "curve",
                    start = new { x = start.X, y = start.Y, z = start.Z },
                    end = new { x = end.X, y = end.Y, z = end.Z }
                };
            }
            return new
            {
                type = "curve",
                start = new { x = start.X, y = start.Y, z = start.Z },
                end = new { x = end.X, y = end.Y, z = end.Z },
                source = source
            };
        }

        // --------------------------------------------------------------
        // Parameters: raw value plus an SI-normalized value for
        // recognized measures
        // --------------------------------------------------------------
        private static List<object> DescribeParameters(Element element)
        {
            var rows = new List<object>();

            // One row per entry of element.Parameters, in the collection's own order, with no
            // de-duplication of parameters that share a name.
            foreach (Parameter param in element.Parameters)
            {
                try
                {
                    // A missing Definition gives "(unnamed)", so several such rows can share that
                    // name.
                    string name = param.Definition?.Name ?? "(unnamed)";

                    string displayString = null;
                    try
                    {
                        // The display string is only requested when a value exists, so an unset
                        // parameter has a null displayString.
                        if (param.HasValue)
                        {
                            displayString = param.AsValueString();
                        }
                    }
                    catch
                    {
                        // AsValueString can throw for some params; the display
                        // string is then left out.
                    }

                    object value = null;
                    // Double and Integer give null when unset, while String and ElementId are read
                    // without a HasValue check. Any other storage type leaves value null.
                    switch (param.StorageType)
                    {
                        case StorageType.Double:
                            value = param.HasValue ? (object)param.AsDouble() : null;
                            break;
                        case StorageType.Integer:
                            value = param.HasValue ? (object)param.AsInteger() : null;
                            break;
                        case StorageType.String:
                            value = param.AsString();
                            break;
                        case StorageType.ElementId:
                            // The id is reported as text, matching the string ids used for
                            // elements and levels.
                            var paramElemId = param.AsElementId();
                            value = paramElemId != null ? paramElemId.GetValue().ToString() : null;
                            break;
                    }

                    // SI-normalize the value where Revit reports a recognized
                    // measure (Revit's internal units are feet based).
                    var si = ParameterRows.Si.None;
                    double? siValue = null;
                    // Only doubles with a value are converted. Integer, string and id parameters,
                    // and doubles whose measure is not recognized, keep si None and a null
                    // siValue.
                    if (param.StorageType == StorageType.Double && param.HasValue)
                    {
                        // The raw internal value goes to the helper unrounded, and the untouched
                        // internal number is still kept in value alongside the converted one.
                        double raw = param.AsDouble();
                        switch (ParameterUnitHelper.DetectMeasure(param))
                        {
                            case ParameterUnitHelper.MeasureKind.Length:
                                si = ParameterRows.Si.Length;
                                siValue = ParameterUnitHelper.FeetToMillimeters(raw);
                                break;
                            case ParameterUnitHelper.MeasureKind.Area:
                                si = ParameterRows.Si.Area;
                                siValue = ParameterUnitHelper.SquareFeetToSquareMeters(raw);
                                break;
                            case ParameterUnitHelper.MeasureKind.Volume:
                                si = ParameterRows.Si.Volume;
                                siValue = ParameterUnitHelper.CubicFeetToCubicMeters(raw);
                                break;
                            case ParameterUnitHelper.MeasureKind.Flow:
                                si = ParameterRows.Si.Flow;
                                siValue = ParameterUnitHelper.CubicFeetPerSecondToLitersPerSecond(raw);
                                break;
                            case ParameterUnitHelper.MeasureKind.Velocity:
                                si = ParameterRows.Si.Velocity;
                                siValue = ParameterUnitHelper.FeetPerSecondToMetersPerSecond(raw);
                                break;
                        }
                    }

                    // The storage type is passed as its enum name, e.g. "Double", and read-only
                    // status is reported per parameter.
                    rows.Add(ParameterRows.Build(
                        name,
                        displayString,
                        param.StorageType.ToString(),
                        param.IsReadOnly,
                        value,
                        si,
                        siValue));
                }
                catch
                {
                    // Skip any parameter that refuses to read; keep the rest.
                }
            }

            // Parameters that threw are missing from this list with no warning, so a short list
            // does not by itself mean the element has few parameters.
            return rows;
        }

        // --------------------------------------------------------------
        // Connectors: MEP elements only - position / system / flow /
        // electrical.
        // --------------------------------------------------------------
        private static List<object> DescribeConnectors(Element element, List<string> warnings, string idStr)
        {
            // Obtain the connector set: ducts / pipes via ConnectorManager,
            // family instances via MEPModel.
            ConnectorSet connectorSet = null;
            // Any MEPCurve is read through its own ConnectorManager; a null manager leaves the set
            // null, so the element gets no connectors key.
            if (element is MEPCurve mepCurve)
            {
                connectorSet = mepCurve.ConnectorManager?.Connectors;
            }
            else if (element is FamilyInstance fi)
            {
                // A family instance without an MEPModel or connector manager is treated as non-MEP
                // and also gets no connectors key.
                if (fi.MEPModel?.ConnectorManager != null)
                {
                    connectorSet = fi.MEPModel.ConnectorManager.Connectors;
                }
            }

            if (connectorSet == null)
            {
                return null;
            }

            // index in the output is the position in this ordered list, not the connector's Id,
            // which is reported separately.
            var ordered = ConnectorOrdering.ById(connectorSet.Cast<Connector>(), x => x.Id);
            var list = new List<object>();

            for (int i = 0; i < ordered.Count; i++)
            {
                var connector = ordered[i];
                try
                {
                    // The origin goes through the same point helper as locations and bounding
                    // boxes.
                    var origin = GeometryUtils.ConvertToJZPoint(connector.Origin);

                    // Shape-gated geometry: Revit throws for properties that
                    // do not apply to the connector shape (e.g. Radius on a
                    // rectangular connector), so each is gated on Shape and
                    // read through a tolerant helper. Sizes are converted
                    // feet -> mm.
                    double? radiusMm = null, widthMm = null, heightMm = null;
                    // radiusMm is the radius: a round connector with radius 0.25 ft gives 76.2.
                    if (connector.Shape == ConnectorProfileType.Round)
                        radiusMm = TryMm(() => connector.Radius);
                    // Width and height are only read for rectangular connectors; oval and other
                    // shapes leave all three size fields null.
                    if (connector.Shape == ConnectorProfileType.Rectangular)
                        widthMm = TryMm(() => connector.Width);
                    if (connector.Shape == ConnectorProfileType.Rectangular)
                        heightMm = TryMm(() => connector.Height);

                    // Per-domain system classification.
                    string systemType = SystemTypeOf(connector);

                    // Flow direction, plus the assigned flow direction on
                    // connectors owned by a family instance. Both read-only.
                    string direction = Try(() => connector.Direction.ToString());
                    // AssignedFlowDirection is only read when the connector's owner is a family
                    // instance; for duct and pipe curves it stays null.
                    string assignedFlowDirection =
                        connector.Owner is FamilyInstance
                            ? Try(() => connector.AssignedFlowDirection.ToString())
                            : null;

                    // Flow in l/s for duct and pipe connectors.
                    double? flowLps =
                        connector.Domain == Domain.DomainHvac || connector.Domain == Domain.DomainPiping
                            ? TryNum(() => UnitUtils.ConvertFromInternalUnits(
                                connector.Flow, UnitTypeId.LitersPerSecond))
                            : null;

                    // Whether this is the family's primary connector.
                    bool? isPrimary = TryBool(() => connector.GetMEPConnectorInfo().IsPrimary);

                    object electrical = null;
                    // Voltage, current and load are only read for electrical connectors; other
                    // domains keep electrical null.
                    if (connector.Domain == Domain.DomainElectrical)
                    {
                        electrical = DescribeElectrical(connector);
                    }

                    // A connector that throws outside the tolerant helpers is skipped, so the
                    // index values can have gaps where a connector failed.
                    list.Add(new
                    {
                        index = i,
                        id = connector.Id,
                        isConnected = connector.IsConnected,
                        position = new
                        {
                            x = origin.X,
                            y = origin.Y,
                            z = origin.Z
                        },
                        shape = connector.Shape.ToString(),
                        domain = connector.Domain.ToString(),
                        radiusMm,
                        widthMm,
                        heightMm,
                        systemType,
                        direction,
                        assignedFlowDirection,
                        flowLps,
                        isPrimary,
                        electrical
                    });
                }
                catch (Exception ex)
                {
                    // The warning uses the ordered index, matching the index field of the
                    // connectors that did succeed.
                    warnings.Add($"get_element_details: could not describe connector {i} on element '{idStr}': {ex.Message}");
                }
            }

            return list;
        }

        // --------------------------------------------------------------
        // Tolerance helpers: shape-/domain-gated connector reads go through
        // these so a throw nulls that one field instead of aborting the
        // element's whole connector list.
        // --------------------------------------------------------------
        private static string Try(Func<string> read)
        {
            // Any exception from the read, including a null dereference inside it, becomes null
            // for that one field.
            try { return read(); } catch { return null; }
        }

        private static double? TryNum(Func<double> read)
        {
            // Rounds to three decimals with Math.Round's default midpoint-to-even rule.
            try { return Math.Round(read(), 3); } catch { return null; }
        }

        private static bool? TryBool(Func<bool> read)
        {
            // Null, not false, signals that the value could not be read.
            try { return read(); } catch { return null; }
        }

        /// <summary>Feet -> millimeters (Revit's internal unit is feet).</summary>
        private static double? TryMm(Func<double> feet)
        {
            // 304.8 mm per foot, rounded to one decimal, e.g. 0.1 ft gives 30.48 and then 30.5.
            try { return Math.Round(feet() * 304.8, 1); } catch { return null; }
        }

        /// <summary>
        /// The connector's system classification on its own domain, or null
        /// for domains without a system-type accessor.
        /// </summary>
        private static string SystemTypeOf(Connector c)
        {
            // Each domain has its own enum property; reading one that does not match the
            // connector's domain is avoided by switching on Domain first.
            switch (c.Domain)
            {
                case Domain.DomainHvac:
                    return Try(() => c.DuctSystemType.ToString());
                case Domain.DomainPiping:
                    return Try(() => c.PipeSystemType.ToString());
                case Domain.DomainElectrical:
                    return Try(() => c.ElectricalSystemType.ToString());
                // Any domain not listed here, such as cable tray or conduit connectors, reports no
                // system type.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Electrical connector data read from the family connector record:
        /// voltage, current and apparent load. Null when the connector has no
        /// family connector info.
        /// </summary>
        private static object DescribeElectrical(Connector c)
        {
            MEPFamilyConnectorInfo info = null;
            // The cast returns null for connector info that is not a family connector record;
            // together with a swallowed throw, this gives the null result below.
            try { info = c.GetMEPConnectorInfo() as MEPFamilyConnectorInfo; } catch { }
            if (info == null) return null;

            // Read a connector record entry by BuiltInParameter id, converted
            // from internal units when a unit is given.
            double? Read(BuiltInParameter bip, ForgeTypeId unit)
            {
                try
                {
                    // The record is keyed by the BuiltInParameter wrapped as an ElementId.
                    ParameterValue pv = info.GetConnectorParameterValue(new ElementId(bip));
                    if (pv is DoubleParameterValue dpv)
                    {
                        // unit == null: the raw stored value is returned as is.
                        return unit == null ? dpv.Value : Math.Round(UnitUtils.ConvertFromInternalUnits(dpv.Value, unit), 3);
                    }
                    // Integer entries are returned as stored, with no unit conversion even when a
                    // unit is given.
                    if (pv is IntegerParameterValue ipv)
                    {
                        return ipv.Value;
                    }
                }
                catch { }
                // Missing entries, other value kinds and read failures all give null for that one
                // field.
                return null;
            }

            // current passes no unit, so it is the stored value unrounded, while voltage and
            // apparent load are converted and rounded to three places.
            return new
            {
                voltage = Read(BuiltInParameter.CONNECTOR_VOLTAGE, UnitTypeId.Volts),
                current = Read(BuiltInParameter.CONNECTOR_CURRENT, null),
                apparentLoadVa = Read(BuiltInParameter.ELEC_APPARENT_LOAD, UnitTypeId.VoltAmperes)
            };
        }

        /// <summary>
        /// Wait for the event handler to complete execution
        /// </summary>
        /// <returns>Whether execution completed before the timeout</returns>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false on timeout. Result is not cleared by SetParameters, so after a false
            // return it still holds whatever the previous Execute left, or null if none ran.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            // Fixed display name reported for this handler.
            return "Get Element Details";
        }
    }
}
