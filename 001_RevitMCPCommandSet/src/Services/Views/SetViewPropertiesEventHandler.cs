/*
 * Writes values to named parameters of one view from a JSON object of name/value pairs, all in a
 * single transaction. Each property is handled on its own: a missing, read-only, unsupported or
 * failing parameter is noted in a results map and the loop moves on. The remaining properties are
 * therefore still set and committed together. SetParameters stores the request before ExecuteCore
 * runs.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Set view properties by parameter name.
    /// </summary>
    public class SetViewPropertiesEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Set View Properties";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }
            var viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            if (viewId == 0) { SetError("viewId is required"); return; }

            // properties must be a JSON object; an array or a scalar is rejected here.
            var properties = _parameters["properties"] as JObject;
            if (properties == null) { SetError("properties object is required"); return; }

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            // Only skipped or failing properties get an entry, and a property whose Set call
            // throws nothing adds none. An empty map means no property was skipped and no Set
            // threw.
            var results = new Dictionary<string, object>();

            using (var t = new Transaction(doc, "Set View Properties"))
            {
                t.Start();
                try
                {
                    foreach (var prop in properties.Properties())
                    {
                        var paramName = prop.Name;
                        var val = prop.Value;

                        // LookupParameter matches by name, so each key must equal the parameter's
                        // name as Revit shows it.
                        var p = view.LookupParameter(paramName);
                        if (p == null)
                        {
                            results[paramName] = "Parameter not found";
                            continue;
                        }

                        if (p.IsReadOnly)
                        {
                            results[paramName] = "Read-only";
                            continue;
                        }

                        try
                        {
                            // Dispatch follows the JSON token type, not the parameter's storage
                            // type; Revit decides whether the value fits.
                            if (val.Type == JTokenType.String)
                            {
                                p.Set(val.Value<string>());
                            }
                            else if (val.Type == JTokenType.Integer)
                            {
                                // Value<int> throws for integers outside the Int32 range, and the
                                // catch below records that message for this property.
                                p.Set(val.Value<int>());
                            }
                            else if (val.Type == JTokenType.Float)
                            {
                                p.Set(val.Value<double>());
                            }
                            else if (val.Type == JTokenType.Boolean)
                            {
                                // Booleans are written as 1 or 0, the integer form Revit uses for
                                // yes/no parameters.
                                p.Set(val.Value<bool>() ? 1 : 0);
                            }
                            else if (val is JObject jobj && jobj["elementId"] != null)
                            {
                                // An object such as {"elementId": 123} sets an ElementId-valued
                                // parameter.
                                p.Set(CreateElementId(jobj["elementId"].Value<long>()));
                            }
                            else
                            {
                                // Arrays, null values and objects without elementId end up here.
                                results[paramName] = "Unsupported type";
                            }
                        }
                        catch (System.Exception ex)
                        {
                            results[paramName] = ex.Message;
                        }
                    }
                    // Commit runs even when some properties failed, so the ones that were set are
                    // kept.
                    t.Commit();
                    SetSuccess("View properties updated", new { viewId = GetElementIdValue(view), results });
                }
                catch (System.Exception ex)
                {
                    t.RollBack();
                    SetError(HandlerName + " failed: " + ex.Message);
                }
            }
        }
    }
}
