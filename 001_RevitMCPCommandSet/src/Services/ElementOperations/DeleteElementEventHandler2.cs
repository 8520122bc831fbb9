/*
 * Deletes Revit elements listed in elementIds, which may be a single value or an array of numbers
 * or numeric strings. Each ID is parsed and checked for existence first, and unparsable or missing
 * ones are collected as invalid. Only the valid remainder is deleted, in one transaction. The
 * result reports how many elements were deleted, how many were requested and which IDs were
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// 删除元素 EventHandler
    /// </summary>
    public class DeleteElementEventHandler2 : BaseEventHandler<object>
    {
        public override string HandlerName => "Delete Element";

        private JObject _parameters;

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var idsJToken = _parameters["elementIds"];
            if (idsJToken == null)
            {
                SetError("elementIds is required");
                return;
            }

            var idList = new List<ElementId>();
            var invalidIds = new List<string>();

            if (idsJToken is JArray arr)
            {
                foreach (var jToken in arr)
                {
                    long value;
                    // String entries are parsed with TryParse; a non-numeric string is kept
                    // verbatim among the invalid IDs instead of failing the request.
                    if (jToken.Type == JTokenType.String)
                    {
                        if (!long.TryParse(jToken.Value<string>(), out value))
                        {
                            invalidIds.Add(jToken.Value<string>());
                            continue;
                        }
                    }
                    else
                    {
                        value = jToken.Value<long>();
                    }
                    var elementId = CreateElementId(value);
                    // Existence is checked here so that doc.Delete receives only elements that are
                    // present; absent IDs are reported, not treated as errors.
                    if (doc.GetElement(elementId) != null)
                        idList.Add(elementId);
                    else
                        invalidIds.Add(value.ToString());
                }
            }
            else
            {
                long singleValue;
                if (idsJToken.Type == JTokenType.String)
                {
                    // For a scalar, an unparsable string ends the request at once, whereas inside
                    // an array it is only recorded as invalid.
                    if (!long.TryParse(idsJToken.Value<string>(), out singleValue))
                    {
                        SetError($"No valid elements to delete. Invalid IDs: {idsJToken.Value<string>()}");
                        return;
                    }
                }
                else
                {
                    singleValue = idsJToken.Value<long>();
                }
                var elementId = CreateElementId(singleValue);
                if (doc.GetElement(elementId) != null)
                    idList.Add(elementId);
                else
                    invalidIds.Add(singleValue.ToString());
            }

            // The request fails only when no ID survives; e.g. ["abc", 5] with element 5 present
            // deletes 5 and lists abc as invalid.
            if (idList.Count == 0)
            {
                SetError($"No valid elements to delete. Invalid IDs: {string.Join(", ", invalidIds)}");
                return;
            }

            int deletedCount = 0;
            using (var trans = new Transaction(doc, "Delete Elements"))
            {
                trans.Start();
                try
                {
                    // Revit's Delete returns the IDs of every removed element, including dependent
                    // ones, so deletedCount can be larger than requestedCount.
                    var deletedIds = doc.Delete(idList);
                    deletedCount = deletedIds.Count;
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception undoes the whole batch, so no element is left deleted from a
                    // failed call.
                    trans.RollBack();
                    SetError($"Delete failed: {ex.Message}");
                    return;
                }
            }

            var result = new
            {
                success = true,
                message = "delete_element",
                deletedCount = deletedCount,
                requestedCount = idList.Count,
                invalidIds = invalidIds
            };

            SetSuccess($"Deleted {deletedCount} element(s)", result);
        }
    }
}
