/*
 * Creates a keynote tag on an existing element at a given point in a view. ExecuteCore validates
 * the element, location and view, then resolves a keynote tag type. It asks GetKeynoteReference
 * for something on the element to tag before opening the transaction. Only the IndependentTag
 * creation and the commit are transactional; failures there roll back and are reported through
 * SetError.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Services.AnnotationComponents
{
    public class CreateKeynoteEventHandler : BaseEventHandler<object>
    {
        private JObject _parameters;

        public override string HandlerName => "Create Keynote";

        public void SetParameters(JObject p)
        {
            _parameters = p;
            ResetEvent();
        }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters provided"); return; }
            // A missing id and 0 both count as no element; any other id must resolve to an element
            // in the document.
            long elementId = (long?)_parameters["elementId"] ?? 0;
            if (elementId == 0) { SetError("elementId is required (element to keynote)"); return; }
            var element = doc.GetElement(CreateElementId(elementId));
            if (element == null) { SetError($"Element {elementId} not found"); return; }
            var locToken = _parameters["location"];
            if (locToken == null) { SetError("location {x, y, z} is required"); return; }
            // Absent coordinates default to 0.
            double xMm = locToken["x"] != null ? (double)locToken["x"] : 0;
            double yMm = locToken["y"] != null ? (double)locToken["y"] : 0;
            double zMm = locToken["z"] != null ? (double)locToken["z"] : 0;
            var pointInGround = XyzFromMm(xMm, yMm, zMm);
            var viewIdVal = (long?)_parameters["viewId"];
            View view = null;
            if (viewIdVal.HasValue) view = doc.GetElement(CreateElementId(viewIdVal.Value)) as View;
            if (view == null) view = doc.ActiveView;
            // Leaders are drawn unless addLeader is explicitly false.
            bool addLeader = (bool?)_parameters["addLeader"] ?? true;
            var keynoteTagTypeIdVal = (long?)_parameters["keynoteTagTypeId"];
            ElementId tagTypeId = null;
            if (keynoteTagTypeIdVal.HasValue && keynoteTagTypeIdVal.Value > 0)
                tagTypeId = CreateElementId(keynoteTagTypeIdVal.Value);
            else
            {
                // Without a keynoteTagTypeId, the first element type in the keynote tag category
                // is used. The call fails if the document has none.
                var tagType = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_KeynoteTags).WhereElementIsElementType().ToElements().Select(e => e as ElementType).Where(t => t != null).FirstOrDefault();
                if (tagType != null) tagTypeId = tagType.Id;
                if (tagTypeId == null) { SetError("No keynote tag type is loaded; load one or specify keynoteTagTypeId"); return; }
            }
            var refKeynote = GetKeynoteReference(element, view);
            if (refKeynote == null) { SetError("Could not obtain reference for keynote"); return; }
            using (var t = new Transaction(doc, "Create Keynote"))
            {
                t.Start();
                try
                {
                    IndependentTag tag;
                    if (tagTypeId != null && tagTypeId != ElementId.InvalidElementId)
                    {
                        // The tag is horizontal, with its head at pointInGround, and is attached
                        // to the reference chosen for the element.
                        tag = IndependentTag.Create(doc, tagTypeId, view.Id, refKeynote, addLeader, TagOrientation.Horizontal, pointInGround);
                    }
                    else
                    {
                        tag = IndependentTag.Create(doc, view.Id, refKeynote, addLeader, TagMode.TM_ADDBY_MATERIAL, TagOrientation.Horizontal, pointInGround);
                    }
                    t.Commit();
                    SetSuccess("Keynote tag created", new { elementId = GetElementIdValue(tag) });
                }
                catch (Exception ex) { t.RollBack(); SetError(ex.Message); }
            }
        }

        /// <summary>
        /// Returns a reference to tag: the first face of the first solid that has faces, or the
        /// first curve, in the order the view-specific geometry lists them. ComputeReferences is
        /// set so those faces and curves carry references. Geometry instances and empty solids are
        /// passed over. With no such geometry, or on any exception, a reference to the whole
        /// element is returned.
        /// </summary>
        private Reference GetKeynoteReference(Element element, View view)
        {
            try
            {
                var opt = new Options() { View = view, ComputeReferences = true };
                var geom = element.get_Geometry(opt);
                if (geom != null)
                {
                    foreach (var g in geom)
                    {
                        var solid = g as Solid;
                        if (solid != null && solid.Faces.Size > 0)
                            return solid.Faces[0].Reference;
                        var curve = g as Curve;
                        if (curve != null)
                            return curve.Reference;
                    }
                }
                return new Reference(element);
            }
            catch { return new Reference(element); }
        }
    }
}
