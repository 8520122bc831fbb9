/*
 * Places column family instances from a JSON "columns" array, where each entry gives a millimetre
 * location, a base level, and an optional type, top level and rotation in degrees. All placements
 * share one transaction that is committed at the end. Per-column failures are caught and recorded
 * as error objects, and the success message counts results that have no error property.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateColumnEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Column";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            var results = new List<object>();
            var columns = _parameters["columns"]?.ToObject<JArray>();

            // Only null is rejected; an empty array still opens and commits an empty transaction
            // and reports 0 columns.
            if (columns == null)
            {
                SetError("No columns specified");
                return;
            }

            using (var trans = new Transaction(doc, "Create Columns"))
            {
                trans.Start();

                foreach (var colInfo in columns)
                {
                    try
                    {
                        // location, x and y are required; if any is missing, the indexing throws
                        // inside the try and the entry becomes an error result.
                        var location = colInfo["location"];
                        var x = location["x"].Value<double>();
                        var y = location["y"].Value<double>();
                        var z = location["z"]?.Value<double>() ?? 0;
                        
                        var xyz = XyzFromMm(x, y, z);
                        
                        // A missing or invalid baseLevelId falls back to the first Level in the
                        // document.
                        var baseLevelId = colInfo["baseLevelId"]?.Value<long>() ?? 0;
                        var baseLevel = doc.GetElement(CreateElementId(baseLevelId)) as Level 
                            ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        
                        // With no level in the document, the entry is skipped without adding any
                        // result, so it is neither reported nor counted.
                        if (baseLevel == null) continue;

                        FamilySymbol symbol = null;
                        var columnTypeId = colInfo["columnTypeId"]?.Value<long?>();
                        
                        if (columnTypeId.HasValue)
                        {
                            symbol = doc.GetElement(CreateElementId(columnTypeId.Value)) as FamilySymbol;
                        }
                        
                        // Architectural column types are searched first, and structural column
                        // types only when none exist.
                        if (symbol == null)
                        {
                            symbol = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Columns)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .FirstOrDefault()
                                ?? new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .FirstOrDefault();
                        }

                        if (symbol == null) { results.Add(new { error = "No column type found" }); continue; }

                        // A family symbol has to be activated before NewFamilyInstance can place
                        // it.
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                        }

                        var column = doc.Create.NewFamilyInstance(xyz, symbol, baseLevel, StructuralType.Column);

                        // The top level is set only if the instance exposes that parameter;
                        // otherwise it is skipped silently.
                        var topLevelId = colInfo["topLevelId"]?.Value<long?>();
                        if (topLevelId.HasValue)
                        {
                            var topLevelParam = column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                            topLevelParam?.Set(CreateElementId(topLevelId.Value));
                        }

                        // Degrees are converted to radians around a vertical axis through the
                        // placement point: 90 becomes π/2 ≈ 1.5708.
                        var rotation = colInfo["rotation"]?.Value<double>() ?? 0;
                        if (rotation != 0)
                        {
                            var axis = Line.CreateBound(xyz, xyz + XYZ.BasisZ);
                            ElementTransformUtils.RotateElement(doc, column.Id, axis, rotation * Math.PI / 180.0);
                        }

                        results.Add(new { elementId = GetElementIdValue(column), type = symbol.Name });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { error = ex.Message });
                    }
                }

                trans.Commit();
            }

            // Results are counted by reflection: anonymous objects with an "error" property are
            // excluded, so 3 results with 1 error give "Created 2 column(s)".
            SetSuccess($"Created {results.Count(r => r.GetType().GetProperty("error") == null)} column(s)", results);
        }
    }
}
