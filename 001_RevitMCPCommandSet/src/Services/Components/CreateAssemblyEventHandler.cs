/*
 * Resolves the requested element IDs and picks a naming category, either from the request or from
 * the first resolved element. The category is checked with AssemblyInstance.IsValidNamingCategory,
 * and one assembly is then created in a single transaction. All validation happens before the
 * transaction opens, so a rejected request leaves the document untouched. The result lists the
 * assembly ID and the IDs of the resolved members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Creates an assembly instance from model elements (doors, casework, etc.).
    /// Parameters: elementIds (required), namingCategoryId (optional – defaults to first element's category).
    /// </summary>
    public class CreateAssemblyEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Assembly";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            // A missing elementIds property becomes an empty list and is reported as required
            // below.
            var idList = _parameters["elementIds"]?.ToObject<List<long>>() ?? new List<long>();
            long? namingCategoryId = _parameters["namingCategoryId"]?.Value<long?>();

            if (idList == null || idList.Count == 0)
            {
                SetError("elementIds array is required (element IDs to include in assembly)");
                return;
            }

            ICollection<ElementId> ids = new List<ElementId>();
            // IDs that don't resolve to an element are dropped silently, and duplicates are not
            // removed. For [101, 999, 101] with 999 absent, ids holds 101 twice.
            foreach (long id in idList)
            {
                Element el = doc.GetElement(CreateElementId(id));
                if (el != null) ids.Add(el.Id);
            }
            if (ids.Count == 0)
            {
                SetError("No valid elements found for assembly");
                return;
            }

            ElementId namingCatId = ElementId.InvalidElementId;
            // Zero is treated like an absent namingCategoryId, so the first member's category is
            // used instead.
            if (namingCategoryId.HasValue && namingCategoryId.Value != 0)
                namingCatId = CreateElementId(namingCategoryId.Value);
            else
            {
                var first = doc.GetElement(ids.First());
                var cat = first?.Category;
                if (cat != null) namingCatId = cat.Id;
                // An element without a category leaves namingCatId invalid, and the request must
                // then name the category explicitly.
                if (namingCatId == ElementId.InvalidElementId)
                {
                    SetError("Could not determine naming category. Specify namingCategoryId.");
                    return;
                }
            }

            if (!AssemblyInstance.IsValidNamingCategory(doc, namingCatId, ids))
            {
                SetError("Invalid naming category for these elements. Use one of the member categories.");
                return;
            }

            AssemblyInstance assembly = null;
            using (var tx = new Transaction(doc, "Create Assembly"))
            {
                tx.Start();
                try
                {
                    // Any exception from Create rolls back the transaction and is reported with
                    // its message.
                    assembly = AssemblyInstance.Create(doc, ids, namingCatId);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    SetError("Assembly creation failed: " + ex.Message);
                    return;
                }
            }

            // Member IDs are read back through doc after commit, from the same ids collection that
            // was passed to Create.
            var result = new
            {
                assemblyId = assembly != null ? GetElementIdValue(assembly) : (long?)null,
                memberCount = ids.Count,
                memberIds = ids.Select(id => GetElementIdValue(doc.GetElement(id))).ToList()
            };
            SetSuccess($"Created assembly with {ids.Count} member(s)", result);
        }
    }
}
