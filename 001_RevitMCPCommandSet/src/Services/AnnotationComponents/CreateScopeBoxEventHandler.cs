/*
 * Lists the scope boxes in the document with their bounding box corners in millimetres. A request
 * to create one is answered with an error. The lowercased action picks the path: "list" reads the
 * document, while "create" and any other value return an error without touching the document.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPSDK;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateScopeBoxEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Scope Box";
        private JObject _parameters;
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }

            // Lowercasing makes action case-insensitive; a missing action becomes "create" and so
            // ends in the error.
            var action = _parameters["action"]?.ToString()?.ToLowerInvariant() ?? "create";

            if (action == "list")
            {
                var scopeBoxes = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Select(e =>
                    {
                        // Null asks for the model bounding box rather than one for a view; if it
                        // is null, every coordinate below comes back null through the ?. chain
                        // instead of throwing.
                        var bb = e.get_BoundingBox(null);
                        // 304.8 converts feet, Revit's internal length unit, to millimetres, since
                        // 1 ft = 304.8 mm; a Min.X of 10 ft reports 3048.
                        return new
                        {
                            elementId = GetElementIdValue(e),
                            name = e.Name,
                            minX_mm = bb?.Min?.X * 304.8,
                            minY_mm = bb?.Min?.Y * 304.8,
                            minZ_mm = bb?.Min?.Z * 304.8,
                            maxX_mm = bb?.Max?.X * 304.8,
                            maxY_mm = bb?.Max?.Y * 304.8,
                            maxZ_mm = bb?.Max?.Z * 304.8
                        };
                    })
                    .ToList();
                // The list is returned even when empty, with count 0.
                SetSuccess("Scope boxes listed (API cannot create new scope boxes)", new { scopeBoxes, count = scopeBoxes.Count });
                return;
            }

            if (action == "create")
            {
                SetError("The Revit API does not support creating ScopeBox elements. Scope boxes must be created manually in Revit. Use action=list to retrieve existing scope boxes.");
                return;
            }

            SetError("Unknown action: " + action + ". Use list or create.");
        }
    }
}
