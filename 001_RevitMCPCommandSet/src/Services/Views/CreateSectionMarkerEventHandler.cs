/*
 * Builds a Revit section view from a JSON request, either from a 2D line in plan or from a box
 * aligned to the model axes, inside one transaction. SetParameters stores the request and calls
 * ResetEvent, and ExecuteCore later reads that stored object, so the parameters have to be set
 * before the handler runs. Both geometry branches produce a BoundingBoxXYZ whose transform orients
 * the view. The type lookup, creation, optional rename and optional scale then follow one shared
 * path. Every outcome is reported through SetError or SetSuccess rather than thrown.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Create a section view from section line or box.
    /// </summary>
    public class CreateSectionMarkerEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;
        public override string HandlerName => "Create Section Marker";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            BoundingBoxXYZ sectionBox = null;
            var sectionLine = _parameters["sectionLine"];
            var sectionBoxParam = _parameters["sectionBox"];

            // sectionLine wins when both sectionLine and sectionBox are present; sectionBox is
            // read only when sectionLine is absent.
            if (sectionLine != null)
            {
                var sp = sectionLine["startPoint"];
                var ep = sectionLine["endPoint"];
                if (sp == null || ep == null) { SetError("sectionLine requires startPoint and endPoint"); return; }

                // Only x and y are read, and a missing coordinate becomes 0; both points are built
                // at z 0, so the line lies in the plane z = 0.
                double x1 = sp["x"]?.Value<double>() ?? 0;
                double y1 = sp["y"]?.Value<double>() ?? 0;
                double x2 = ep["x"]?.Value<double>() ?? 0;
                double y2 = ep["y"]?.Value<double>() ?? 0;

                var p1 = XyzFromMm(x1, y1, 0);
                var p2 = XyzFromMm(x2, y2, 0);
                var lineDir = (p2 - p1).Normalize();

                string viewDirection = _parameters["viewDirection"]?.Value<string>() ?? "Up";
                double farClipOffset = _parameters["farClipOffset"]?.Value<double>() ?? 3000;
                // There are 304.8 mm per foot, so the default 3000 gives about 9.84 ft of depth.
                double offsetFeet = farClipOffset / 304.8;

                double lineLengthFeet = p1.DistanceTo(p2);
                XYZ normalDir;
                // Matched case-insensitively. "up", "right" and any unknown value turn lineDir 90°
                // counter-clockwise, while "down" and "left" turn it clockwise. Example: a line
                // from (0,0) to (1000,0) gives lineDir (1,0,0); "up" yields normal (0,1,0) and
                // "down" yields (0,-1,0).
                switch (viewDirection.ToLower())
                {
                    case "up":
                        normalDir = new XYZ(-lineDir.Y, lineDir.X, 0);
                        break;
                    case "down":
                        normalDir = new XYZ(lineDir.Y, -lineDir.X, 0);
                        break;
                    case "left":
                        normalDir = new XYZ(lineDir.Y, -lineDir.X, 0);
                        break;
                    case "right":
                        normalDir = new XYZ(-lineDir.Y, lineDir.X, 0);
                        break;
                    default:
                        normalDir = new XYZ(-lineDir.Y, lineDir.X, 0);
                        break;
                }

                XYZ viewOrigin = (p1 + p2) / 2.0;
                double height = 9.84251968503937;

                // The transform is centred on the line's midpoint, with local Y pointing up and
                // local Z along the normal. BasisX = Z × normal keeps the frame right-handed, so
                // for normal (0,1,0) BasisX is (-1,0,0). The box spans the full line length in
                // local X, runs from -0.5 to height in local Y, and from 0 to offsetFeet along the
                // normal.
                sectionBox = new BoundingBoxXYZ();
                var trans = Transform.Identity;
                trans.Origin = viewOrigin;
                trans.BasisX = XYZ.BasisZ.CrossProduct(normalDir);
                trans.BasisY = XYZ.BasisZ;
                trans.BasisZ = normalDir;
                sectionBox.Transform = trans;
                sectionBox.Min = new XYZ(-lineLengthFeet / 2, -0.5, 0);
                sectionBox.Max = new XYZ(lineLengthFeet / 2, height, offsetFeet);
                sectionBox.Enabled = true;
            }
            else if (sectionBoxParam != null)
            {
                var minP = sectionBoxParam["min"];
                var maxP = sectionBoxParam["max"];
                if (minP == null || maxP == null) { SetError("sectionBox.min and sectionBox.max required"); return; }

                // Missing min coordinates default to 0 and missing max coordinates to 3048; all of
                // them then go through XyzFromMm.
                double minX = minP["x"]?.Value<double>() ?? 0;
                double minY = minP["y"]?.Value<double>() ?? 0;
                double minZ = minP["z"]?.Value<double>() ?? 0;
                double maxX = maxP["x"]?.Value<double>() ?? 3048;
                double maxY = maxP["y"]?.Value<double>() ?? 3048;
                double maxZ = maxP["z"]?.Value<double>() ?? 3048;

                sectionBox = new BoundingBoxXYZ();
                sectionBox.Min = XyzFromMm(minX, minY, minZ);
                sectionBox.Max = XyzFromMm(maxX, maxY, maxZ);
                // The identity transform keeps the box aligned to the model axes, so min and max
                // are used as model coordinates with no line-based orientation.
                sectionBox.Transform = Transform.Identity;
                sectionBox.Enabled = true;
            }
            else { SetError("sectionLine (startPoint/endPoint) or sectionBox (min/max) is required"); return; }

            ViewFamilyType sectionType = null;
            // sectionTypeId is tried first, and viewFamilyTypeId is used only when sectionTypeId
            // is absent or null.
            var typeIdNum = _parameters["sectionTypeId"]?.Value<long?>() ?? _parameters["viewFamilyTypeId"]?.Value<long?>();
            if (typeIdNum.HasValue)
            {
                // An id that names an element other than a ViewFamilyType gives null here and
                // falls through to the search below; a ViewFamilyType of any family is kept as
                // given.
                sectionType = doc.GetElement(CreateElementId(typeIdNum.Value)) as ViewFamilyType;
            }

            if (sectionType == null)
            {
                // Fallback: the first Section ViewFamilyType the collector returns, with no
                // preference among several.
                sectionType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
            }

            if (sectionType == null) { SetError("No Section ViewFamilyType found"); return; }

            using (Transaction t = new Transaction(doc, "Create Section"))
            {
                t.Start();
                try
                {
                    var section = ViewSection.CreateSection(doc, sectionType.Id, sectionBox);
                    var name = _parameters["sectionViewName"]?.Value<string>();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // A rejected name is ignored and the view keeps the name Revit gave it;
                        // the response reads section.Name, so it reports the name actually in
                        // effect.
                        try { section.Name = name; } catch { }
                    }

                    var scale = _parameters["scale"]?.Value<int?>();
                    bool scaleApplied = true;
                    string scaleError = null;
                    // A zero, negative or missing scale leaves the view's scale unchanged.
                    if (scale.HasValue && scale.Value > 0)
                    {
                        // A scale failure does not undo the section: the transaction still
                        // commits, and the message goes into the success text with scaleApplied
                        // set to false.
                        try { section.Scale = scale.Value; } catch (System.Exception sex) { scaleApplied = false; scaleError = sex.Message; }
                    }
                    t.Commit();
                    SetSuccess(scaleApplied ? "Section created" : "Section created, but scale was not applied: " + scaleError,
                        new { viewId = GetElementIdValue(section), name = section.Name, scaleApplied });
                }
                catch (System.Exception ex)
                {
                    // Any exception from CreateSection onward rolls back the whole transaction, so
                    // no partial section remains.
                    t.RollBack();
                    SetError(HandlerName + " failed: " + ex.Message);
                }
            }
        }
    }
}
