/*
 * Writes named parameter values onto elements inside one transaction and reports, for each
 * element, which parameters were set and which failed. The request is first flattened into a list
 * of pairs, each an element id with an object of name-value pairs. The pairs come from either a
 * modifications array with its own parameter list per element, or elementIds sharing one
 * parameters object. Each pair is applied by looking parameters up by name and choosing a Set
 * overload from the JSON token type. continueOnError decides whether a failure is recorded and
 * skipped or becomes an exception that rolls back every change in the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// Set element parameters external event handler: modify arbitrary parameter values
    /// on one or more elements. Supports common parameters like Comments, Mark, and shared parameters.
    /// Each element can have multiple parameter assignments.
    /// </summary>
    public class SetElementParametersEventHandler : BaseEventHandler<object>
    {
        /// <summary>
        /// Holds the request stored by SetParameters and stays null until the first call.
        /// </summary>
        private JObject _parameters;

        public override string HandlerName => "Set Element Parameters";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // Support two list formats:
            //   elementIds + parameters (object of {parameterName: value})
            //   or modifications ([{elementId, parameters:[{parameterName,value}]}]) — explicit
            var modifications = new List<(ElementId id, JObject props)>();

            var modsToken = _parameters["modifications"];
            // modifications takes priority when it is an array, and any top-level elementIds or
            // parameters are then ignored.
            if (modsToken != null && modsToken is JArray modsArr)
            {
                foreach (var mod in modsArr)
                {
                    var eidVal = mod["elementId"]?.Value<long>() ?? 0;
                    // An entry is dropped without any result when its elementId is missing or 0,
                    // its parameters list is empty, or it has no usable name-value pair.
                    if (eidVal == 0) continue;
                    var eid = CreateElementId(eidVal);
                    var paramsArr = mod["parameters"]?.ToObject<JArray>();
                    if (paramsArr == null || paramsArr.Count == 0) continue;
                    var props = new JObject();
                    foreach (var pEntry in paramsArr)
                    {
                        var pName = pEntry["parameterName"]?.Value<string>();
                        var pVal = pEntry["value"];
                        // A later entry with the same parameterName overwrites an earlier one for
                        // that element.
                        if (!string.IsNullOrEmpty(pName) && pVal != null) props[pName] = pVal;
                    }
                    if (props.Count > 0) modifications.Add((eid, props));
                }
            }
            else
            {
                // Standard format: elementIds + parameters
                var idsToken = _parameters["elementIds"];
                if (idsToken == null) { SetError("elementIds or modifications is required"); return; }

                // Accepts a single id or an array. An empty array leaves modifications empty, and
                // the count check below then fails.
                List<ElementId> elementIds = (idsToken is JArray idsArr)
                    ? idsArr.Select(t => CreateElementId(t.Value<long>())).ToList()
                    : new List<ElementId> { CreateElementId(idsToken.Value<long>()) };

                var paramsToken = _parameters["parameters"];
                if (paramsToken != null && paramsToken is JObject paramsObj)
                {
                    // Every listed element shares the same JObject, so all of them get the
                    // identical set of values.
                    foreach (var eid in elementIds)
                        modifications.Add((eid, paramsObj));
                }
                else
                {
                    SetError("parameters object is required (e.g. {\"parameterName\": value})");
                    return;
                }
            }

            if (modifications.Count == 0) { SetError("At least one modification is required"); return; }

            var results = new List<object>();
            var succeededIds = new List<long>();

            // The caller can supply the transaction name, and a fixed default is used when none is
            // given.
            using (var trans = new Transaction(doc, _parameters["transactionName"]?.Value<string>() ?? "Set Element Parameters"))
            {
                trans.Start();
                // Defaults to true, meaning failures are recorded in results and the loop goes on.
                // When false, the first failure throws and the catch below rolls back. The caller
                // then gets only an error, without the per-element results.
                var continueOnError = _parameters["continueOnError"]?.Value<bool>() ?? true;

                try
                {
                    foreach (var (elemId, paramObj) in modifications)
                    {
                        var elem = doc.GetElement(elemId);
                        if (elem == null)
                        {
                            results.Add(new { elementId = GetElementIdLong(elemId), error = "Element not found" });
                            // With continueOnError true, a missing element is reported in results
                            // but never added to succeededIds.
                            if (!continueOnError) throw new Exception("Element not found");
                            continue;
                        }

                        var paramValues = new Dictionary<string, object>();
                        bool allSet = true;

                        foreach (var prop in paramObj.Properties())
                        {
                            var paramName = prop.Name;
                            // Parameters are looked up by name rather than by built-in id, so
                            // request keys must match the parameter's name on the element.
                            var paramObj2 = elem.LookupParameter(paramName);

                            if (paramObj2 == null)
                            {
                                paramValues[paramName] = "Parameter not found";
                                allSet = false;
                                if (!continueOnError) throw new Exception($"Parameter '{paramName}' not found");
                                continue;
                            }

                            if (paramObj2.IsReadOnly)
                            {
                                paramValues[paramName] = "Parameter is read-only";
                                allSet = false;
                                if (!continueOnError) throw new Exception($"Parameter '{paramName}' is read-only");
                                continue;
                            }

                            try
                            {
                                var token = prop.Value;
                                bool ok;
                                // Whole numbers go to Set(double) when the parameter stores
                                // doubles, so 3 becomes 3.0; otherwise they go to Set(int). This
                                // code applies no unit conversion.
                                if (token.Type == JTokenType.Integer)
                                    ok = paramObj2.StorageType == StorageType.Double
                                        ? paramObj2.Set(token.Value<double>())
                                        : paramObj2.Set(token.Value<int>());
                                else if (token.Type == JTokenType.Float)
                                    ok = paramObj2.Set(token.Value<double>());
                                else if (token.Type == JTokenType.String)
                                    ok = paramObj2.Set(token.Value<string>());
                                else if (token.Type == JTokenType.Boolean)
                                    ok = paramObj2.Set(token.Value<bool>() ? 1 : 0);
                                else if (token.Type == JTokenType.Object && token["elementId"] != null)
                                    ok = paramObj2.Set(CreateElementId(token["elementId"].Value<long>()));
                                else
                                    ok = paramObj2.Set(token.ToString());
                                // A false return from Set is turned into an exception, so rejected
                                // values take the same reporting path as thrown errors.
                                if (!ok) throw new Exception($"Parameter '{paramName}' could not be set to the given value");
                                paramValues[paramName] = "Set";
                            }
                            catch (Exception paramEx)
                            {
                                paramValues[paramName] = paramEx.Message;
                                allSet = false;
                                // The rethrow leaves the per-parameter loop and reaches the outer
                                // catch, which rolls back every element already changed.
                                if (!continueOnError) throw;
                            }
                        }

                        // An element counts as succeeded only if every requested parameter was
                        // set, and partial success still shows in results.
                        if (allSet)
                            succeededIds.Add(GetElementIdLong(elemId));

                        // results gets one entry per element that was found, keyed by parameter
                        // name with either "Set" or the reason the parameter failed.
                        results.Add(new { elementId = GetElementIdLong(elemId), parameters = paramValues });
                    }

                    // Commits whatever was set even when some parameters failed, as long as no
                    // exception escaped.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // RollBack undoes changes to all elements, not just the one that failed.
                    trans.RollBack();
                    SetError($"Set parameters failed: {ex.Message}");
                    return;
                }
            }

            SetSuccess($"Set parameters on {succeededIds.Count} element(s)", new { success = true, action = "set_element_parameters", succeededIds = succeededIds, results = results });
        }

        private long GetElementIdLong(ElementId id) => id.Value;
    }
}
