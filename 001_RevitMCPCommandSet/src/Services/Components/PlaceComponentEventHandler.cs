/*
 * Places a batch of family instances from a components array, all inside one transaction that
 * commits even when some entries fail. For each entry it resolves and activates the family symbol
 * and reads the location. It then picks a level, chooses a host wall when the family is one-level
 * hosted, creates the instance and applies an optional rotation. Problems with one entry,
 * including exceptions, add a message object to the results and the loop moves to the next entry.
 * The wall cache filled by FindNearestWall is shared across entries in the same call. The success
 * count is the number of results that carry an elementId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Components
{
    /// <summary>
    /// Event handler for placing components in the Revit model.
    /// </summary>
    public class PlaceComponentEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Place Component";

        /// <summary>
        /// Set parameters
        /// </summary>
        public void SetParameters(JObject parameters)
        {
            _parameters = parameters;
            ResetEvent();
        }

        /// <summary>
        /// Execute the operation to place components
        /// </summary>
        protected override void ExecuteCore()
        {
            var results = new List<object>();
            // An absent components property ends the run; an empty array passes and yields zero
            // placed components.
            var components = _parameters["components"]?.ToObject<JArray>();

            if (components == null)
            {
                SetError("No components specified");
                return;
            }

            // Cache of walls per level to avoid repeated collector calls
            Dictionary<long, List<Wall>> wallsByLevel = new Dictionary<long, List<Wall>>();

            // One transaction covers every entry, so placements made before a failing entry are
            // kept when the loop ends and Commit runs.
            using (Transaction trans = new Transaction(doc, "Place Components"))
            {
                trans.Start();

                foreach (var component in components)
                {
                    try
                    {
                        // familySymbolId takes precedence over familyTypeId, and when neither is
                        // present the lookup uses 0.
                        long familyTypeId = component["familySymbolId"]?.Value<long>() ?? component["familyTypeId"]?.Value<long>() ?? 0;
                        var familySymbol = doc.GetElement(CreateElementId(familyTypeId)) as FamilySymbol;
                        
                        if (familySymbol == null)
                        {
                            results.Add(new { message = $"Family symbol not found for ID {familyTypeId}" });
                            continue;
                        }

                        // Activate family symbol if needed
                        if (!familySymbol.IsActive)
                        {
                            // Activation changes the document and happens before NewFamilyInstance
                            // uses the symbol.
                            familySymbol.Activate();
                        }

                        // Get placement point
                        var loc = component["location"];
                        if (loc == null)
                        {
                            results.Add(new { message = "Missing location for component" });
                            continue;
                        }

                        // x and y are required: a missing one throws, and the catch below turns
                        // that into a message for this entry. z defaults to 0.
                        double px = loc["x"].Value<double>();
                        double py = loc["y"].Value<double>();
                        double pz = loc["z"]?.Value<double>() ?? 0;
                        XYZ point = XyzFromMm(px, py, pz);

                        // Get or determine level
                        long? levelId = component["levelId"]?.Value<long?>();
                        Level level = null;
                        if (levelId.HasValue)
                        {
                            level = doc.GetElement(CreateElementId(levelId.Value)) as Level;
                        }
                        // An unknown levelId, or one that is not a Level, falls back like an
                        // absent one. The active view's level is used first, or else the first
                        // Level the collector returns.
                        if (level == null)
                        {
                            level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        }

                        // Determine host for hosted families
                        FamilyInstance instance = null;
                        // Only OneLevelBasedHosted families take the wall-hosted path; every other
                        // placement type is placed on the level without a host.
                        bool isHosted = familySymbol.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted;

                        if (isHosted)
                        {
                            Wall hostWall = null;
                            long? hostId = component["hostElementId"]?.Value<long?>();
                            if (hostId.HasValue)
                            {
                                hostWall = doc.GetElement(CreateElementId(hostId.Value)) as Wall;
                            }

                            // A hostElementId that is absent or not a wall triggers the
                            // nearest-wall search on the chosen level.
                            if (hostWall == null)
                            {
                                hostWall = FindNearestWall(point, level, wallsByLevel);
                            }

                            if (hostWall != null)
                            {
                                instance = doc.Create.NewFamilyInstance(point, familySymbol, hostWall, level, StructuralType.NonStructural);
                            }
                            else
                            {
                                results.Add(new { message = "No host wall found for wall-hosted family. Provide hostElementId or place closer to a wall." });
                                continue;
                            }
                        }
                        else
                        {
                            // Unhosted placement needs a level. Hosted placement reaches
                            // NewFamilyInstance with a null level only when a host wall was given
                            // explicitly.
                            if (level == null)
                            {
                                results.Add(new { message = "No valid level found for component placement" });
                                continue;
                            }
                            instance = doc.Create.NewFamilyInstance(point, familySymbol, level, StructuralType.NonStructural);
                        }

                        // Apply rotation if specified (rotation in degrees)
                        var rotationVal = component["rotation"]?.Value<double?>();
                        if (rotationVal.HasValue && instance != null)
                        {
                            var locCurve = instance.Location as LocationPoint;
                            if (locCurve != null)
                            {
                                // Degrees convert to radians, so 90 becomes about 1.5708. The axis
                                // is the vertical line through the placement point.
                                double rad = rotationVal.Value * Math.PI / 180.0;
                                locCurve.Rotate(Line.CreateBound(point, point + XYZ.BasisZ), rad);
                            }
                        }

                        results.Add(new
                        {
                            elementId = GetElementIdValue(instance),
                            familyName = familySymbol.FamilyName,
                            typeName = familySymbol.Name
                        });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new { message = ex.Message });
                    }
                }

                trans.Commit();
            }

            // Only success objects have an elementId property. With three entries of which one
            // failed, the message reads "Placed 2 component(s)", while results still holds all
            // three.
            SetSuccess($"Placed {results.Count(r => r.GetType().GetProperty("elementId") != null)} component(s)", results);
        }

        /// <summary>
        /// Returns the wall on level whose location curve lies closest to point. It returns null
        /// when level is null or no wall there has a location curve. Walls are collected once per
        /// level ID and stored in wallsByLevel, so later entries on the same level reuse the list.
        /// </summary>
        private Wall FindNearestWall(XYZ point, Level level, Dictionary<long, List<Wall>> wallsByLevel)
        {
            if (level == null) return null;

            long levelId = GetElementIdValue(level);
            List<Wall> wallsOnLevel;
            if (!wallsByLevel.TryGetValue(levelId, out wallsOnLevel))
            {
                wallsOnLevel = new FilteredElementCollector(doc)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(w => w.LevelId == level.Id)
                    .ToList();
                wallsByLevel[levelId] = wallsOnLevel;
            }

            Wall nearest = null;
            double minSq = double.MaxValue;
            foreach (Wall w in wallsOnLevel)
            {
                var curveLoc = w.Location as LocationCurve;
                if (curveLoc == null) continue;

                // Distance is measured from point to its projection on the wall's curve. With
                // walls 1 ft and 3 ft away the first is chosen, and on a tie the earlier wall in
                // the list stays.
                var proj = curveLoc.Curve.Project(point);
                XYZ closestPt = proj.XYZPoint;
                double distSq = point.DistanceTo(closestPt);
                if (distSq < minSq)
                {
                    minSq = distSq;
                    nearest = w;
                }
            }
            return nearest;
        }
    }
}
