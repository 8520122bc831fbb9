/*
 * Joins or unjoins the geometry of the two Revit elements named by elementId1 and elementId2. The
 * action parameter selects joining when it is missing or equals "join" ignoring case; any other
 * string unjoins. Both elements must exist and the document must not be a family document. One
 * transaction then makes the change only if the pair's current joined state differs, and the
 * result echoes both IDs.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// Join Geometry (联接几何) EventHandler，对齐上游 join_unjoin_geometry
    /// </summary>
    public class JoinUnjoinGeometryEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Join/Unjoin Geometry";

        private JObject _parameters;

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null)
            {
                SetError("No parameters specified");
                return;
            }

            // A missing ID becomes 0, which the next check treats as absent, so an explicit 0 is
            // rejected the same way.
            var elemId1 = _parameters["elementId1"]?.Value<long>() ?? 0;
            var elemId2 = _parameters["elementId2"]?.Value<long>() ?? 0;

            if (elemId1 == 0 || elemId2 == 0)
            {
                SetError("elementId1 and elementId2 are required");
                return;
            }

            // True means join: "Join" or no action joins, while "unjoin" or any other string
            // unjoins.
            var action = _parameters["action"]?.Value<string>()?.Equals("join", StringComparison.OrdinalIgnoreCase) ?? true;

            var e1 = CreateElementId(elemId1);
            var e2 = CreateElementId(elemId2);
            var element1 = doc.GetElement(e1);
            var element2 = doc.GetElement(e2);

            if (element1 == null || element2 == null)
            {
                SetError("One or both elements not found");
                return;
            }

            // This check comes after the element lookups, so a request with missing elements
            // reports those before the document type.
            if (doc.IsFamilyDocument)
            {
                SetError("Join/Unjoin Geometry is not available in family documents");
                return;
            }

            var resultIds = new List<long> { GetElementIdLong(e1), GetElementIdLong(e2) };

            using (var t = new Transaction(doc, action ? "Join Geometry" : "Unjoin Geometry"))
            {
                t.Start();
                try
                {
                    if (action)
                    {
                        // Checking the joined state first turns a repeated join request into a
                        // no-op instead of calling JoinGeometry on a pair that is already joined.
                        if (!JoinGeometryUtils.AreElementsJoined(doc, element1, element2))
                            JoinGeometryUtils.JoinGeometry(doc, element1, element2);
                    }
                    else
                    {
                        // Likewise, unjoining a pair that is not joined changes nothing and still
                        // reports success.
                        if (JoinGeometryUtils.AreElementsJoined(doc, element1, element2))
                            JoinGeometryUtils.UnjoinGeometry(doc, element1, element2);
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    SetError($"{(action ? "Join" : "Unjoin")} failed: {ex.Message}");
                    return;
                }
            }

            // The message and resultElementIds are the same whether or not the joined state
            // actually changed.
            SetSuccess(
                $"{(action ? "Joined" : "Unjoined")} geometry for 2 elements",
                new
                {
                    success = true,
                    message = "join_unjoin_geometry",
                    resultElementIds = resultIds
                }
            );
        }

        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
