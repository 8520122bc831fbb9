/*
 * Places one instance of a family type at a given point and picks its host in a fixed order: a
 * topography surface, then a level, then the active view for view-based families, and finally no
 * host. Activating the type, creating the instance and the optional rotation all happen in one
 * transaction. The new element's id is returned with its family and type names.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Site
{
    public class PlaceSiteComponentEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Place Site Component";

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // A missing symbolId reads as 0 and is rejected; an id that is not a FamilySymbol
            // fails the lookup below.
            long symbolId = _parameters["symbolId"]?.Value<long>() ?? 0;
            if (symbolId == 0) { SetError("symbolId is required (FamilySymbol element ID)"); return; }

            var symbol = doc.GetElement(CreateElementId(symbolId)) as FamilySymbol;
            if (symbol == null) { SetError("Family symbol not found"); return; }

            double x = _parameters["x"]?.Value<double>() ?? 0;
            double y = _parameters["y"]?.Value<double>() ?? 0;
            double z = _parameters["z"]?.Value<double>() ?? 0;
            var location = XyzFromMm(x, y, z);

            long? hostTopographyId = _parameters["hostTopographyId"]?.Value<long?>();
            Level level = null;
            var levelId = _parameters["levelId"]?.Value<long?>();
            // An id that does not resolve to a Level leaves level null, so placement falls through
            // to the view branch or the unhosted branch.
            if (levelId.HasValue && levelId.Value > 0)
                level = doc.GetElement(CreateElementId(levelId.Value)) as Level;

            var created = new List<object>();
            using (Transaction tr = new Transaction(doc, "Place Site Component"))
            {
                tr.Start();
                try
                {
                    // Activation changes the document, so it has to run after tr.Start.
                    if (!symbol.IsActive) symbol.Activate();
                    FamilyInstance instance = null;

                    // When hostTopographyId is given but does not resolve to a TopographySurface,
                    // instance stays null and the handler ends with an error instead of trying the
                    // level.
                    if (hostTopographyId.HasValue && hostTopographyId.Value > 0)
                    {
                        var host = doc.GetElement(CreateElementId(hostTopographyId.Value)) as Autodesk.Revit.DB.Architecture.TopographySurface;
                        if (host != null)
                            instance = doc.Create.NewFamilyInstance(location, symbol, host, StructuralType.NonStructural);
                    }
                    else if (level != null)
                    {
                        instance = doc.Create.NewFamilyInstance(location, symbol, level, StructuralType.NonStructural);
                    }
                    else
                    {
                        var view = uiDoc.ActiveView;
                        // Only view-based families are placed in the active view; any other
                        // family, or a missing active view, uses the overload with no host.
                        if (view != null && symbol.Family.FamilyPlacementType == FamilyPlacementType.ViewBased)
                            instance = doc.Create.NewFamilyInstance(location, symbol, view);
                        else
                            instance = doc.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);
                    }

                    if (instance == null)
                    {
                        SetError("Failed to place site component");
                        tr.RollBack();
                        return;
                    }

                    // rotation is given in degrees about a vertical axis through the placement
                    // point, so 90 becomes π/2 radians. Angles within 1e-6 of zero skip the
                    // rotation.
                    double rotation = _parameters["rotation"]?.Value<double>() ?? 0;
                    if (Math.Abs(rotation) > 1e-6)
                    {
                        var axis = Line.CreateBound(location, location + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(doc, instance.Id, axis, rotation * Math.PI / 180.0);
                    }

                    tr.Commit();

                    created.Add(new { elementId = GetElementIdValue(instance), familyName = symbol.FamilyName, symbolName = symbol.Name });
                    SetSuccess("Site component placed",
                        new { success = true, method = "place_site_component", data = created });
                }
                catch (Exception ex)
                {
                    tr.RollBack();
                    SetError("Place site component failed: " + ex.Message);
                }
            }
        }
    }
}
