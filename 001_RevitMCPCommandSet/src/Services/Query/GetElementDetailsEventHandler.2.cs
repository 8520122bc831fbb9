/*
 * Reports a detailed, read-only description of up to 50 elements given by id, in request order.
 * Execute checks the id list, then maps each id through DescribeElement. That method reads the
 * type, level, location, bounding box, parameters and MEP connectors, each in its own guarded
 * step. A failing step leaves its field null and adds a warning instead of dropping the element.
 * The resulting list and shared warnings go into Result, and the wait handle is set in finally,
 * following the same SetParameters, external event and WaitForCompletion sequence as the other
 * query handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Query;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Query
{
    /// <summary>
    /// Returns a detailed report for each requested element id: its category, type, level, location point or
    /// curve, the millimetre world-box, the instance/type parameters, and - for MEP elements - the connectors
    /// (origin, shape, domain, connected flag).
    ///
    /// Serves every element category. It reads what the element already is: it modifies nothing and
    /// creates no transaction.
    /// </summary>
    public class GetElementDetailsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Upper bound on element ids accepted per call. An oversize request is refused so the caller
        /// can split it deterministically.
        /// </summary>
        public const int MaxElementIds = 50;

        /// <summary>
        /// SetParameters or ResetCompletion resets it, and Execute sets it on every exit path,
        /// which releases WaitForCompletion.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private UIApplication _uiApp;
        /// <summary>
        /// Resolved on each access from the UIApplication stored by Execute, so it is only valid
        /// during a run.
        /// </summary>
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        public ElementDetailsRequestInfo RequestData { get; private set; }

        public object Result { get; private set; }

        public void SetParameters(ElementDetailsRequestInfo data)
        {
            RequestData = data;
            // Clears the previous completion so a later wait blocks until this request has been
            // handled.
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var warnings = new List<string>();

            try
            {
                // Unlike the clash handler, a missing request is an error here, not an empty
                // default.
                var info = RequestData ?? throw new ArgumentNullException(nameof(RequestData), "No element id data provided");
                var requestedIds = info.ElementIds ?? new List<string>();

                if (requestedIds.Count == 0)
                {
                    throw new ArgumentException("get_element_details requires at least one id in elementIds.");
                }

                // The size check runs before any lookup. A request with 51 ids is refused whole,
                // with nothing described.
                if (requestedIds.Count > MaxElementIds)
                {
                    throw new ArgumentException(
                        $"get_element_details supports at most {MaxElementIds} element ids per call (got {requestedIds.Count}) - " +
                        "split the request into multiple calls (PROTOCOL.md §12e frame-size bound).");
                }

                // One entry per requested id, in request order. A repeated id gives a repeated
                // entry. All entries share one warnings list.
                var results = requestedIds.Select(id => DescribeElement(id, warnings)).ToList();

                sw.Stop();
                Result = new
                {
                    ok = true,
                    ms = sw.ElapsedMilliseconds,
                    warnings = warnings,
                    elements = results
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Reached only by a bad request as a whole, such as no data or too many ids.
                // Per-element problems are handled inside DescribeElement.
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    ms = sw.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        /// <summary>Describes one element id. A non-numeric or missing id yields a found:false entry,
        /// so a single bad id cannot abort the rest of the batch.</summary>
        private object DescribeElement(string idStr, List<string> warnings)
        {
            // A null id fails TryParse and yields a found:false entry. The id is trimmed for
            // parsing, but the original string is echoed back in "id".
            if (!long.TryParse(idStr?.Trim(), out long id))
            {
                return new { id = idStr, found = false, error = $"'{idStr}' is not a valid integer element id." };
            }

            Element element;
            try
            {
                element = _doc.GetElement(new ElementId(id));
            }
            catch (Exception ex)
            {
                return new { id = idStr, found = false, error = $"GetElement threw for id '{idStr}': {ex.Message}" };
            }

            if (element == null)
            {
                return new { id = idStr, found = false, error = $"No element found with id '{idStr}'." };
            }

            // Type.
            string typeName = null;
            string typeId = null;
            try
            {
                // Elements with no type return InvalidElementId, which leaves both typeId and
                // typeName null.
                var typeElementId = element.GetTypeId();
                if (typeElementId != null && typeElementId != ElementId.InvalidElementId)
                {
                    typeId = typeElementId.GetValue().ToString();
                    typeName = _doc.GetElement(typeElementId)?.Name;
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not resolve type for element '{idStr}': {ex.Message}");
            }

            // Level.
            object level = null;
            try
            {
                // Elements not tied to a level have an invalid LevelId, and level stays null. A
                // level id whose element cannot be read gives a null name.
                var levelId = element.LevelId;
                if (levelId != null && levelId != ElementId.InvalidElementId)
                {
                    var levelElement = _doc.GetElement(levelId);
                    level = new { elementId = levelId.GetValue().ToString(), name = levelElement?.Name };
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not resolve level for element '{idStr}': {ex.Message}");
            }

            // Location.
            object location = null;
            try
            {
                // Returns null for elements whose location is neither a point nor a curve. A
                // throw, for example from reading the curve, is caught here.
                location = DescribeLocation(element.Location);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read location for element '{idStr}': {ex.Message}");
            }

            // World bounding box, mm.
            object boundingBoxMm = null;
            try
            {
                // Null means the model box, not one for a particular view. Some elements have no
                // box and leave boundingBoxMm null.
                var box = element.get_BoundingBox(null);
                if (box != null)
                {
                    var min = Utils.GeometryUtils.ConvertToJZPoint(box.Min);
                    var max = Utils.GeometryUtils.ConvertToJZPoint(box.Max);
                    boundingBoxMm = new
                    {
                        min = new { x = min.X, y = min.Y, z = min.Z },
                        max = new { x = max.X, y = max.Y, z = max.Z }
                    };
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read bounding box for element '{idStr}': {ex.Message}");
            }

            // Parameters - instance and type.
            var parameters = new List<object>();
            try
            {
                // An empty list and a failed read look the same in the output; only the warning
                // tells them apart.
                parameters = DescribeParameters(element);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read parameters for element '{idStr}': {ex.Message}");
            }

            // Connectors - only meaningful for MEP elements; omitted (null) when the element has none.
            List<object> connectors = null;
            try
            {
                // Null means the element has no connector manager, and the "connectors" key is
                // then left out. An empty list means a connector set with no connectors.
                connectors = DescribeConnectors(element, warnings, idStr);
            }
            catch (Exception ex)
            {
                warnings.Add($"get_element_details: could not read connectors for element '{idStr}': {ex.Message}");
            }

            // Every found entry carries these keys even when a value is null, so callers can rely
            // on the shape.
            var detail = new Dictionary<string, object>
            {
                ["id"] = idStr,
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

            if (connectors != null)
            {
                detail["connectors"] = connectors;
            }

            return detail;
        }

        private static object DescribeLocation(Autodesk.Revit.DB.Location location)
        {
            if (location is LocationPoint lp)
            {
                var p = Utils.GeometryUtils.ConvertToJZPoint(lp.Point);
                return new
                {
                    kind = "point",
                    point = new { x = p.X, y = p.Y, z = p.Z }
                };
            }

            if (location is LocationCurve lc)
            {
                // Index 0 is the start point and 1 is the end point. Both pass through the same
                // point helper as the bounding box.
                var start = Utils.GeometryUtils.ConvertToJZPoint(lc.Curve.GetEndPoint(0));
                var end = Utils.GeometryUtils.ConvertToJZPoint(lc.Curve.GetEndPoint(1));
                return new
                {
                    kind = "curve",
                    start = new { x = start.X, y = start.Y, z = start.Z },
                    end = new { x = end.X, y = end.Y, z = end.Z }
                };
            }

            return null;
        }

        private static List<object> DescribeParameters(Element element)
        {
            var list = new List<object>();

            foreach (Autodesk.Revit.DB.Parameter p in element.Parameters)
            {
                try
                {
                    // Unlike the other fields, a failure inside this loop drops that parameter
                    // silently with no warning.
                    var name = p.Definition?.Name ?? "(unnamed)";

                    // AsValueString is Revit's own formatting of the value in the project's display
                    // units - "1800 mm", not 5.905512 (internal feet).
                    string displayValue = null;
                    try
                    {
                        // Parameters with no value keep displayValue null and are not formatted.
                        if (p.HasValue) displayValue = p.AsValueString();
                    }
                    catch
                    {
                        // Some parameters throw on AsValueString; the raw value below still carries it.
                    }

                    object value = null;
                    // Parameters with StorageType.None match no case and are reported with a null
                    // value.
                    switch (p.StorageType)
                    {
                        case StorageType.Double:
                            value = p.HasValue ? (object)p.AsDouble() : null; // internal FEET
                            break;
                        case StorageType.Integer:
                            value = p.HasValue ? (object)p.AsInteger() : null;
                            break;
                        case StorageType.String:
                            // A string parameter reports whatever AsString returns, with no
                            // HasValue check.
                            value = p.AsString();
                            break;
                        case StorageType.ElementId:
                            var eid = p.AsElementId();
                            // Element id values are returned as strings, like the element, type
                            // and level ids elsewhere in the report.
                            value = eid != null ? eid.GetValue().ToString() : null;
                            break;
                    }

                    list.Add(new
                    {
                        name = name,
                        displayValue = displayValue,
                        storageType = p.StorageType.ToString(),
                        isReadOnly = p.IsReadOnly,
                        value = value
                    });
                }
                catch
                {
                    // One unreadable parameter must not remove the others from the report.
                }
            }

            return list;
        }

        private static List<object> DescribeConnectors(Element element, List<string> warnings, string idStr)
        {
            ConnectorSet connectorSet = null;

            // MEPCurve covers ductwork, pipe and conduit; FamilyInstance covers fittings, terminals and
            // equipment with a connector set of their own.
            if (element is MEPCurve mep)
            {
                // Elements that are neither MEP curves nor family instances, and family instances
                // without an MEP model, leave the set null.
                connectorSet = mep.ConnectorManager?.Connectors;
            }
            else if (element is FamilyInstance fi)
            {
                if (fi.MEPModel?.ConnectorManager != null)
                    connectorSet = fi.MEPModel.ConnectorManager.Connectors;
            }

            if (connectorSet == null)
            {
                return null;
            }

            // Copying the set to a list gives each connector a fixed position that becomes its
            // index.
            var connectors = connectorSet.Cast<Connector>().ToList();
            var result = new List<object>();

            // An index is the position in the set's enumeration, not Connector.Id. A connector
            // that fails is skipped, which can leave a gap in the indexes.
            for (int i = 0; i < connectors.Count; i++)
            {
                var c = connectors[i];
                try
                {
                    var origin = Utils.GeometryUtils.ConvertToJZPoint(c.Origin);
                    result.Add(new
                    {
                        index = i,
                        connected = c.IsConnected,
                        origin = new { x = origin.X, y = origin.Y, z = origin.Z },
                        connectorType = c.Shape.ToString(),
                        domain = c.Domain.ToString()
                    });
                }
                catch (Exception ex)
                {
                    warnings.Add($"get_element_details: could not describe connector {i} on element '{idStr}': {ex.Message}");
                }
            }

            return result;
        }

        // ---------------------------------------------------------------
        // IWaitableExternalEventHandler implementation
        // ---------------------------------------------------------------

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            // Returns false if the run does not finish within the timeout. Result then still holds
            // the previous run's value or null.
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Get Element Details";
        }
    }
}
