/*
 * Creates a Revit group from the elements in elementIds and can rename its group type. The IDs are
 * converted without an existence check, and NewGroup runs inside one transaction; a null group or
 * any exception rolls the transaction back. On success the result lists the new group ID followed
 * by the member IDs in request order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ElementOperations
{
    /// <summary>
    /// 组合元素为 Group EventHandler，对齐上游 group_elements
    /// </summary>
    public class GroupElementsEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Group Elements";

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

            var idsToken = _parameters["elementIds"];
            if (idsToken == null)
            {
                SetError("elementIds is required");
                return;
            }

            // A scalar elementIds yields a one-element array, so only an empty JSON array reaches
            // the count check below.
            ElementId[] ids = idsToken is JArray arr
                ? arr.Select(t => CreateElementId(t.Value<long>())).ToArray()
                : new[] { CreateElementId(idsToken.Value<long>()) };

            if (ids.Length == 0)
            {
                SetError("At least one element ID is required");
                return;
            }

            // Optional; a missing, empty or whitespace-only name leaves the group type name
            // unchanged.
            var groupName = _parameters["groupName"]?.Value<string>();

            // ElementId[] implements ICollection<ElementId>, the collection type NewGroup takes.
            ICollection<ElementId> idCollection = ids;

            using (var t = new Transaction(doc, "Group Elements"))
            {
                t.Start();
                try
                {
                    var group = doc.Create.NewGroup(idCollection);
                    if (group == null)
                    {
                        t.RollBack();
                        SetError("Failed to create group");
                        return;
                    }

                    var groupId = GetElementIdLong(group.Id);
                    // The name is set on the GroupType, so it applies to the type shared by that
                    // type's group instances, not just this instance.
                    if (!string.IsNullOrWhiteSpace(groupName) && group.GroupType != null)
                        group.GroupType.Name = groupName;

                    t.Commit();

                    // The group ID comes first, then the original IDs in request order, e.g. group
                    // 900 over elements 12 and 15 gives [900, 12, 15].
                    var resultIds = new List<long> { groupId };
                    foreach (var id in ids)
                        resultIds.Add(GetElementIdLong(id));

                    SetSuccess(
                        $"Created group with {ids.Length} element(s)",
                        new
                        {
                            success = true,
                            message = "group_elements",
                            groupId = groupId,
                            resultElementIds = resultIds
                        }
                    );
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    SetError($"Group failed: {ex.Message}");
                }
            }
        }

        private long GetElementIdLong(ElementId id)
        {
            return id.Value;
        }
    }
}
