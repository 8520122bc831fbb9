/*
 * Places structural framing braces between two points for each entry of the braces array, creating
 * the instances with StructuralType.Brace. SetParameters stores the request, which ExecuteCore
 * reads when it runs. Every entry is handled inside one transaction in this order: endpoints,
 * framing type, level, creation. An exception or an unresolved type adds an error object for that
 * entry and the remaining entries continue. SetSuccess receives the full list plus a count of the
 * entries without an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Architecture
{
    public class CreateBraceEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Brace";
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var result = new List<object>();
            JArray jBraces = _parameters["braces"]?.ToObject<JArray>();
            
            // An empty braces array passes this check and yields "Created 0 brace(s)" with an
            // empty list.
            if (jBraces == null)
            {
                SetError("No braces specified");
                return;
            }

            using (Transaction trans = new Transaction(doc, "Create Braces"))
            {
                trans.Start();
                foreach (var jItem in jBraces)
                {
                    try
                    {
                        var startObj = jItem["startPoint"];
                        var endObj = jItem["endPoint"];
                        // Coordinates pass through XyzFromMm. z is optional and defaults to 0,
                        // while a missing x or y, or a missing point object, throws into the
                        // catch.
                        XYZ start = XyzFromMm(startObj["x"].Value<double>(), startObj["y"].Value<double>(), startObj["z"]?.Value<double>() ?? 0);
                        XYZ end = XyzFromMm(endObj["x"].Value<double>(), endObj["y"].Value<double>(), endObj["z"]?.Value<double>() ?? 0);
                        
                        Line curve = Line.CreateBound(start, end);

                        // Resolve brace type
                        FamilySymbol braceType = null;
                        // braceTypeId is read as nullable, so an absent key skips the lookup
                        // instead of throwing.
                        long? typeId = jItem["braceTypeId"]?.Value<long?>();
                        if (typeId.HasValue)
                        {
                            braceType = doc.GetElement(CreateElementId(typeId.Value)) as FamilySymbol;
                        }

                        if (braceType == null)
                        {
                            // The fallback searches the structural framing category, the same one
                            // beams use, and takes the first symbol found. No brace-specific
                            // filtering is applied.
                            braceType = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .FirstOrDefault();
                        }

                        if (braceType == null)
                        {
                            result.Add(new { error = "No brace type found" });
                            continue;
                        }
                        // An inactive symbol must be activated before an instance of it is placed;
                        // this runs within the open transaction.
                        if (!braceType.IsActive) braceType.Activate();

                        // Resolve level
                        long levelId = jItem["levelId"]?.Value<long>() ?? 0;
                        // A missing or unresolvable levelId falls back to the first Level the
                        // collector returns.
                        Level level = doc.GetElement(CreateElementId(levelId)) as Level 
                            ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                        FamilyInstance brace = doc.Create.NewFamilyInstance(curve, braceType, level, StructuralType.Brace);

                        result.Add(new
                        {
                            braceId = GetElementIdValue(brace),
                            typeName = braceType.Name
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new { error = ex.Message });
                    }
                }
                // Commit runs once after the loop, so every brace that was created is saved
                // together, even when other entries failed.
                trans.Commit();
            }

            SetSuccess($"Created {result.Count(r => r.GetType().GetProperty("error") == null)} brace(s)", result);
        }
    }
}
