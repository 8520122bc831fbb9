/*
 * Purges unused elements from the document, optionally limited to a few categories, or as a dry
 * run that only counts them. ExecuteCore builds a category set from purgeTypes and asks
 * Document.GetUnusedElements for candidates. Unless it is a dry run, it deletes them in repeated
 * passes inside one transaction. It then reports the purged count together with the number of
 * non-type elements left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.ModelManagement {
    /// <summary>
    /// Handles model optimization (purge unused elements)
    /// </summary>
    public class OptimizeModelEventHandler : BaseEventHandler<object> {
        private JObject _parameters;

        public override string HandlerName => "Optimize Model";

        public void SetParameters(JObject p) {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore() {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // purgeTypes is only read when purgeAll is false; purgeAll defaults to true and dryRun
            // to false.
            var purgeTypes = _parameters["purgeTypes"]?.ToObject<JArray>();
            bool purgeAll = (_parameters["purgeAll"]?.Value<bool?>()) ?? true;
            bool dryRun = (_parameters["dryRun"]?.Value<bool?>()) ?? false;

            using (var transaction = new Transaction(doc, "Optimize Model")) {
                transaction.Start();
                try {
                    // The set stays empty when purgeAll is true, when purgeTypes is missing, or
                    // when none of its names is recognised; GetUnusedElements then receives that
                    // empty set.
                    var categoriesToPurge = new HashSet<ElementId>();
                    
                    if (!purgeAll && purgeTypes != null) {
                        foreach (var type in purgeTypes) {
                            string value = type?.Value<string>();
                            // Null or empty entries, and names other than Families, Views,
                            // Materials and LineStyles, are ignored; names match
                            // case-insensitively.
                            if (string.IsNullOrEmpty(value)) continue;
                            
                            if (value.Equals("Families", StringComparison.OrdinalIgnoreCase)) {
                                // Families adds the category of every family in the document, so
                                // the purge covers all unused elements in those categories, not
                                // just family elements.
                                foreach (var family in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()) {
                                    if (family.FamilyCategory != null) categoriesToPurge.Add(family.FamilyCategory.Id);
                                }
                            } else if (value.Equals("Views", StringComparison.OrdinalIgnoreCase)) {
                                categoriesToPurge.Add(new ElementId(BuiltInCategory.OST_Views));
                            } else if (value.Equals("Materials", StringComparison.OrdinalIgnoreCase)) {
                                categoriesToPurge.Add(new ElementId(BuiltInCategory.OST_Materials));
                            } else if (value.Equals("LineStyles", StringComparison.OrdinalIgnoreCase)) {
                                categoriesToPurge.Add(new ElementId(BuiltInCategory.OST_Lines));
                            }
                        }
                    }

                    var unusedIds = doc.GetUnusedElements(categoriesToPurge)?.ToList() ?? new List<ElementId>();
                    int purgedCount = 0;

                    if (!dryRun && unusedIds.Count > 0) {
                        // Deleting one batch can leave further elements unused, so the query
                        // repeats until it returns nothing.
                        while (unusedIds.Count > 0) {
                            try {
                                doc.Delete(unusedIds);
                                // The count adds the ids requested, not what Delete actually
                                // removed. A batch that throws stops the loop but keeps the
                                // earlier passes.
                                purgedCount += unusedIds.Count;
                            } catch { break; }
                            unusedIds = doc.GetUnusedElements(categoriesToPurge)?.ToList() ?? new List<ElementId>();
                        }
                    } else if (dryRun) {
                        // A dry run only counts the first pass's candidates and deletes nothing;
                        // the transaction still commits with no changes.
                        purgedCount = unusedIds.Count;
                    }

                    transaction.Commit();
                    
                    // Counted after Commit over every non-type element, whichever categories were
                    // purged.
                    int cleanElementCount = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
                    SetSuccess($"Optimized model: purged {purgedCount} unused element(s)", new {
                        success = true,
                        operation = "optimize_model",
                        purgedCount = purgedCount,
                        cleanElementCount = cleanElementCount,
                        dryRun = dryRun
                    });
                }
                catch (Exception ex) {
                    // Rolling back here discards every pass, so a failure in GetUnusedElements or
                    // Commit leaves the model unpurged.
                    transaction.RollBack();
                    SetError($"Optimize model failed: {ex.Message}");
                }
            }
        }
    }
}
