/*
 * Places structural framing beams along straight lines given in the beams array, one family
 * instance per entry. SetParameters must store the request before ExecuteCore runs. For each entry
 * the code resolves the endpoints, a framing type and a level, then creates the beam inside one
 * shared transaction. A failing entry adds an error object and the loop moves on. The reported
 * count is the number of result entries without an error property.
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
    public class CreateBeamEventHandler : BaseEventHandler<List<object>>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Beam";
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            var result = new List<object>();
            JArray jBeams = _parameters["beams"]?.ToObject<JArray>();
            
            // Only a missing array is rejected. An empty one opens and commits an empty
            // transaction and reports 0 beams.
            if (jBeams == null)
            {
                SetError("No beams specified");
                return;
            }

            using (Transaction trans = new Transaction(doc, "Create Beams"))
            {
                trans.Start();
                foreach (var jItem in jBeams)
                {
                    try
                    {
                        var startObj = jItem["startPoint"];
                        var endObj = jItem["endPoint"];
                        // z defaults to 0 when absent. A missing startPoint, endPoint, x or y
                        // throws, and the catch below records it as that entry's error.
                        XYZ start = XyzFromMm(startObj["x"].Value<double>(), startObj["y"].Value<double>(), startObj["z"]?.Value<double>() ?? 0);
                        XYZ end = XyzFromMm(endObj["x"].Value<double>(), endObj["y"].Value<double>(), endObj["z"]?.Value<double>() ?? 0);
                        
                        // CreateBound throws if the two points are too close together, and that is
                        // also caught per entry.
                        Line curve = Line.CreateBound(start, end);

                        // Resolve beam type
                        FamilySymbol beamType = null;
                        long? typeId = jItem["beamTypeId"]?.Value<long?>();
                        if (typeId.HasValue)
                        {
                            beamType = doc.GetElement(CreateElementId(typeId.Value)) as FamilySymbol;
                        }

                        // Used both when no beamTypeId is given and when the id names something
                        // that is not a FamilySymbol. The fallback is the first structural framing
                        // symbol found.
                        if (beamType == null)
                        {
                            beamType = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .FirstOrDefault();
                        }

                        if (beamType == null) { result.Add(new { error = "No structural framing beam type found" }); continue; }
                        // A symbol must be active before instances of it can be placed. Activating
                        // it inside the open transaction makes the activation part of the same
                        // commit.
                        if (!beamType.IsActive) beamType.Activate();

                        // Resolve level
                        long levelId = jItem["levelId"]?.Value<long>() ?? 0;
                        // A missing or unresolvable levelId falls back to the first Level the
                        // collector returns.
                        Level level = doc.GetElement(CreateElementId(levelId)) as Level 
                            ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                        // StructuralType.Beam places the framing symbol as a beam along the curve
                        // on the resolved level.
                        FamilyInstance beam = doc.Create.NewFamilyInstance(curve, beamType, level, StructuralType.Beam);

                        result.Add(new
                        {
                            beamId = GetElementIdValue(beam),
                            typeName = beamType.Name
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Add(new { error = ex.Message });
                    }
                }
                trans.Commit();
            }

            SetSuccess($"Created {result.Count(r => r.GetType().GetProperty("error") == null)} beam(s)", result);
        }
    }
}
