/*
 * Writes named parameter values onto elements, or onto their types, and reports how many writes
 * worked. Execute walks every element id and every name/value pair inside one transaction. Each
 * value goes through SetParameterValue, which first tries Revit's unit-aware text parsing and then
 * falls back to a write by storage type. Per-item failures are counted and collected rather than
 * thrown, so the writes that did succeed are still committed; only an error outside those checks
 * fails the whole request.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Modify;
using RevitMCPCommandSet.Models.Common;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Modify
{
    public class EditElementParametersEventHandler : IExternalEventHandler, IWaitableExternalEventHandler
    {
        private UIApplication uiApp;
        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        public EditElementParametersSetting OperationData { get; private set; }
        public AIResult<string> Result { get; private set; }
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        public void SetParameters(EditElementParametersSetting data)
        {
            OperationData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            uiApp = uiapp;

            try
            {
                // Counts are per parameter write, not per element: 3 elements with 2 parameters
                // each make 6 attempts, while a missing element counts as one failure.
                int successCount = 0;
                int failCount = 0;
                List<string> errors = new List<string>();

                using (Transaction trans = new Transaction(doc, "Edit Element Parameters"))
                {
                    trans.Start();

                    foreach (int idVal in OperationData.ElementIds)
                    {
                        ElementId eid = new ElementId(idVal);
                        Element element = doc.GetElement(eid);

                        if (element == null)
                        {
                            failCount++;
                            errors.Add($"Element {idVal} not found.");
                            continue;
                        }

                        // Resolve Target (Instance vs Type)
                        Element targetElement = element;
                        // A type parameter is written on the shared type, which changes every
                        // instance of that type; ids that share a type write the same type again.
                        if (OperationData.IsTypeParameter)
                        {
                            ElementId typeId = element.GetTypeId();
                            if (typeId != ElementId.InvalidElementId)
                            {
                                targetElement = doc.GetElement(typeId);
                            }
                            else
                            {
                                failCount++;
                                errors.Add($"Element {idVal} does not have a valid Type.");
                                continue;
                            }
                        }

                        // Iterate parameters to set
                        foreach (var kvp in OperationData.Parameters)
                        {
                            string paramName = kvp.Key;
                            JToken value = kvp.Value;

                            // LookupParameter matches by name, so when several parameters on the
                            // element share a name only the first match Revit finds is written.
                            Parameter p = targetElement.LookupParameter(paramName);

                            if (p == null)
                            {
                                failCount++;
                                errors.Add($"Parameter '{paramName}' not found on element {targetElement.Id.GetIntValue()}.");
                                continue;
                            }

                            if (p.IsReadOnly)
                            {
                                failCount++;
                                errors.Add($"Parameter '{paramName}' is read-only.");
                                continue;
                            }

                            try
                            {
                                SetParameterValue(p, value);
                                successCount++;
                            }
                            catch (Exception ex)
                            {
                                failCount++;
                                errors.Add($"Failed to set '{paramName}': " + ex.Message);
                            }
                        }
                    }

                    // Committed even when some writes failed, so partial updates are kept; Success
                    // below only tells whether any failure occurred.
                    trans.Commit();
                }

                // Only the first five error texts are appended to keep the message short; the
                // counts still cover all of them.
                Result = new AIResult<string>
                {
                    Success = failCount == 0,
                    Message = $"Successfully updated {successCount} parameters. Failed: {failCount}. " + string.Join(" ", errors.Take(5))
                };
            }
            catch (Exception ex)
            {
                Result = new AIResult<string>
                {
                    Success = false,
                    Message = "Error: " + ex.Message
                };
            }
            finally
            {
                _resetEvent.Set();
            }
        }

        private void SetParameterValue(Parameter p, JToken value)
        {
            // A null or JSON-null value returns without touching the parameter.
            if (value == null || value.Type == JTokenType.Null) return;

            // Simple string conversion is often safest for "SetValueString"
            string strVal = value.ToString();

            // For non-text parameters SetValueString parses the text in the project's display
            // units, so "3000" on a length in a millimetre project means 3000 mm. A false return
            // drops to the switch below, where a Double is written raw in internal feet.
            if (p.StorageType != StorageType.String)
            {
                // Try SetValueString first (handles Units for Double/Length/Area)
                if (p.SetValueString(strVal))
                    return;
            }

            // Fallback / Specific handling
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(strVal);
                    break;
                case StorageType.Double:
                    p.Set(value.Value<double>());
                    break;
                case StorageType.Integer:
                    // When SetValueString rejects it, a JSON true arrives here and is stored as 1
                    // (false as 0), the integer form Revit uses for yes/no values.
                    if (value.Type == JTokenType.Boolean)
                        p.Set(value.Value<bool>() ? 1 : 0);
                    else
                        p.Set(value.Value<int>());
                    break;
                case StorageType.ElementId:
                    p.Set(new ElementId(value.Value<int>())); // Assuming ID passed as int
                    break;
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Edit Element Parameters";
        }
    }
}
