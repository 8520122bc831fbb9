/*
 * View-management commands that run on Revit's API thread through the base class Execute, which
 * calls ExecuteCore, turns any escaping exception into a failed Result and then signals the wait
 * event. A caller stores the JSON request with SetParameters, raises the external event, blocks in
 * WaitForCompletion and then reads Result. Element ids arrive as JSON longs and coordinates in
 * millimetres. Most handlers look up their target elements before opening a transaction, so a
 * rejected request leaves the document untouched. Changes are committed in one named transaction
 * per request, and SetSuccess or SetError records the outcome.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using RevitMCPCommandSet.Models.Common;
using RevitMCPSDK.API.Interfaces;
using RevitMCPCommandSet.Services;

namespace RevitMCPCommandSet.Services.Views
{
    // =====================================================================
    // Create3DViewEventHandler
    // =====================================================================
    public class Create3DViewEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create 3D View";
        private JObject _parameters;

        /// <summary>
        /// Must run before the external event is raised: resetting clears the signal left by the
        /// previous run, so WaitForCompletion blocks until this run has set it again.
        /// </summary>
        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        /// <summary>
        /// _parameters is read without a null check, so SetParameters must have been given an
        /// object; a thrown exception is caught by the base Execute and reported as "Create 3D View
        /// failed: ...".
        /// </summary>
        protected override void ExecuteCore()
        {
            // viewName optional
            var viewName = _parameters["viewName"]?.Value<string>() ?? "New 3D View";
            using (Transaction trans = new Transaction(doc, "Create 3D View"))
            {
                trans.Start();
                // Takes the first ThreeDimensional ViewFamilyType in collector order; if there is
                // none, the empty transaction is rolled back before anything is created.
                var type = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (type == null) { trans.RollBack(); SetError("No 3D view family type"); return; }

                var view3d = View3D.CreateIsometric(doc, type.Id);
                // Renaming throws when the name cannot be used, for example when it is already
                // taken; swallowing that keeps Revit's generated name, and the response reports
                // view3d.Name so the caller sees the name that was actually kept.
                try { view3d.Name = viewName; } catch { /* keep auto name on conflict */ }
                trans.Commit();
                // Set after Commit, so the returned viewId refers to a view that exists in the
                // saved document state.
                SetSuccess("3D View created", new { viewId = GetElementIdValue(view3d), viewName = view3d.Name });
            }
        }
    }

    // =====================================================================
    // CreateCalloutEventHandler
    // =====================================================================
    public class CreateCalloutEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Callout";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            // A missing id and an id of 0 are both treated as "not given" and rejected.
            long parentViewId = _parameters["parentViewId"]?.Value<long>() ?? 0;
            if (parentViewId == 0) { SetError("parentViewId is required"); return; }

            var p1 = _parameters["point1"];
            var p2 = _parameters["point2"];
            if (p1 == null || p2 == null)
            {
                SetError("point1 and point2 {x, y, z in mm} are required");
                return;
            }

            // point1/point2 in mm -> XYZ
            double x1 = p1["x"]?.Value<double>() ?? 0;
            double y1 = p1["y"]?.Value<double>() ?? 0;
            double z1 = p1["z"]?.Value<double>() ?? 0;
            double x2 = p2["x"]?.Value<double>() ?? 0;
            double y2 = p2["y"]?.Value<double>() ?? 0;
            double z2 = p2["z"]?.Value<double>() ?? 0;

            // The two points are opposite corners of the callout region in the parent view.
            XYZ point1 = XyzFromMm(x1, y1, z1);
            XYZ point2 = XyzFromMm(x2, y2, z2);

            var parentView = doc.GetElement(CreateElementId(parentViewId)) as View;
            if (parentView == null) { SetError("Parent view not found"); return; }

            // Resolve ViewFamilyType: use specified or auto-select based on parent view
            ViewFamilyType callout_vft = null;
            // An explicit viewFamilyTypeId takes priority, but if it does not resolve to a
            // ViewFamilyType the code falls through to auto-selection instead of failing.
            var vftId = _parameters["viewFamilyTypeId"]?.Value<long?>();
            if (vftId.HasValue)
            {
                callout_vft = doc.GetElement(CreateElementId(vftId.Value)) as ViewFamilyType;
            }
            if (callout_vft == null)
            {
                // The parent view type picks the family: FloorPlan maps to FloorPlan, CeilingPlan
                // to CeilingPlan and EngineeringPlan to StructuralPlan; every other view type,
                // such as a section or elevation, uses Detail. The first type of that family in
                // collector order is used.
                var vf = parentView.ViewType == ViewType.FloorPlan ? ViewFamily.FloorPlan :
                         parentView.ViewType == ViewType.CeilingPlan ? ViewFamily.CeilingPlan :
                         parentView.ViewType == ViewType.EngineeringPlan ? ViewFamily.StructuralPlan : ViewFamily.Detail;
                callout_vft = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == vf);
            }
            if (callout_vft == null) { SetError("No suitable ViewFamilyType found"); return; }

            // All lookups and checks happen before this transaction, so every earlier SetError
            // return leaves the document unchanged.
            using (Transaction trans = new Transaction(doc, "Create Callout"))
            {
                trans.Start();
                try
                {
                    var callout = ViewSection.CreateCallout(doc, parentView.Id, callout_vft.Id, point1, point2);
                    trans.Commit();
                    SetSuccess("Callout created", new { viewId = GetElementIdValue(callout), viewName = callout.Name });
                }
                catch (Exception ex)
                {
                    // Rolling back here discards anything CreateCallout may have done before it
                    // threw; the message uses the same "<HandlerName> failed:" form as the base
                    // handler.
                    trans.RollBack();
                    SetError($"{HandlerName} failed: {ex.Message}");
                }
            }
        }
    }

    // =====================================================================
    // CreateDraftingViewEventHandler
    // =====================================================================
    public class CreateDraftingViewEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Drafting View";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            string viewName = _parameters["viewName"]?.Value<string>() ?? "New Drafting View";
            ViewFamilyType draftFamilyType = null;
            // Resolution follows the same pattern as the callout: an explicit type id is used when
            // it resolves, otherwise the first Drafting family type is used.
            var vFamilyId = _parameters["viewFamilyTypeId"]?.Value<long?>();
            if (vFamilyId.HasValue)
            {
                draftFamilyType = doc.GetElement(CreateElementId(vFamilyId.Value)) as ViewFamilyType;
            }
            if (draftFamilyType == null)
            {
                draftFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
            }
            if (draftFamilyType == null) { SetError("No Drafting ViewFamilyType found"); return; }

            using (Transaction trans = new Transaction(doc, "Create Drafting View"))
            {
                trans.Start();
                try
                {
                    var draftingView = ViewDrafting.Create(doc, draftFamilyType.Id);
                    // A null result is treated as failure, and the started transaction is rolled
                    // back so no partial state is kept.
                    if (draftingView != null)
                    {
                        // As with the 3D view, a rejected name leaves Revit's generated name,
                        // which is what the response then reports.
                        try { draftingView.Name = viewName; } catch { /* keep auto name on conflict */ }
                        trans.Commit();
                        SetSuccess("Drafting view created", new { viewId = GetElementIdValue(draftingView), viewName = draftingView.Name });
                    }
                    else
                    {
                        trans.RollBack();
                        SetError("Failed to create drafting view");
                    }
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError($"{HandlerName} failed: {ex.Message}");
                }
            }
        }
    }

    // =====================================================================
    // ApplyViewFilterEventHandler
    // =====================================================================
    public class ApplyViewFilterEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Apply View Filter";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            long viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            if (viewId == 0) { SetError("viewId is required"); return; }

            // filterIds can be single long or array of longs
            var filterIdsToken = _parameters["filterIds"];
            if (filterIdsToken == null) { SetError("filterIds is required (array of filter element IDs)"); return; }

            List<ElementId> filterIdList;
            // filterIds may be an array or a single number; for example, filterIds: 12345 becomes
            // a one-element list. An entry that cannot convert to long throws here, before the
            // transaction, and the base Execute reports it.
            if (filterIdsToken is JArray arr)
            {
                filterIdList = arr.Select(t => CreateElementId(t.Value<long>())).ToList();
            }
            else
            {
                filterIdList = new List<ElementId> { CreateElementId(filterIdsToken.Value<long>()) };
            }

            // Only reachable with an empty array such as [], since a single value always yields
            // one id.
            if (filterIdList.Count == 0) { SetError("At least one filter ID is required"); return; }

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            // When enabled is absent, each filter's enabled state is left as it is; only its
            // presence on the view is ensured.
            bool? enabled = _parameters["enabled"]?.Value<bool?>();

            using (Transaction trans = new Transaction(doc, "Apply View Filter"))
            {
                trans.Start();
                try
                {
                    foreach (var fid in filterIdList)
                    {
                        // Ids that do not resolve to a ParameterFilterElement are skipped without
                        // an error.
                        var filterElem = doc.GetElement(fid) as ParameterFilterElement;
                        if (filterElem == null) continue;

                        // Add filter to view if not already there
                        var currentFilters = view.GetFilters();
                        if (!currentFilters.Contains(fid))
                        {
                            view.AddFilter(fid);
                        }

                        // Set visibility
                        if (enabled.HasValue)
                        {
                            // This applies to both newly added filters and filters that were
                            // already on the view.
                            view.SetIsFilterEnabled(fid, enabled.Value);
                        }
                    }
                    trans.Commit();
                    SetSuccess($"Applied {filterIdList.Count} filter(s) to view", new { viewId = GetElementIdValue(view) });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError($"{HandlerName} failed: {ex.Message}");
                }
            }
        }
    }

    // =====================================================================
    // ApplyViewTemplateEventHandler
    // =====================================================================
    public class ApplyViewTemplateEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Apply View Template";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            long viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            if (viewId == 0) { SetError("viewId is required"); return; }

            // Both options are optional; clearTemplate is checked first, so clearTemplate: true
            // removes the template even when a templateId is also given.
            long? templateId = _parameters["templateId"]?.Value<long?>();
            bool? clearTemplate = _parameters["clearTemplate"]?.Value<bool?>();

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            using (Transaction trans = new Transaction(doc, "Apply View Template"))
            {
                trans.Start();
                try
                {
                    if (clearTemplate == true)
                    {
                        // InvalidElementId detaches the view from any template.
                        view.ViewTemplateId = ElementId.InvalidElementId;
                        trans.Commit();
                        SetSuccess("View template removed", new { viewId = GetElementIdValue(view) });
                        return;
                    }

                    // A missing, zero or negative templateId with clearTemplate not true falls
                    // through to the error at the end.
                    if (templateId.HasValue && templateId.Value > 0)
                    {
                        // Any View is accepted by this cast; the IsValidViewTemplate check below
                        // rejects views that this view cannot use as its template.
                        var template = doc.GetElement(CreateElementId(templateId.Value)) as View;
                        if (template == null)
                        {
                            trans.RollBack();
                            SetError("View template not found");
                            return;
                        }

                        if (!view.IsValidViewTemplate(template.Id))
                        {
                            trans.RollBack();
                            SetError("Template is not valid for this view type");
                            return;
                        }

                        view.ViewTemplateId = template.Id;
                        trans.Commit();
                        SetSuccess("View template applied", new { viewId = GetElementIdValue(view), templateId = GetElementIdValue(template) });
                        return;
                    }

                    // Nothing was changed, so the empty transaction is rolled back rather than
                    // committed.
                    trans.RollBack();
                    SetError("templateId is required, or set clearTemplate: true to remove template");
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError($"{HandlerName} failed: {ex.Message}");
                }
            }
        }
    }

    // =====================================================================
    // CreateColorSchemeEventHandler
    // =====================================================================
    public class CreateColorSchemeEventHandler : BaseEventHandler<object>
    {
        public override string HandlerName => "Create Color Scheme";
        private JObject _parameters;

        public void SetParameters(JObject p) { _parameters = p; ResetEvent(); }

        protected override void ExecuteCore()
        {
            if (_parameters == null) { SetError("No parameters specified"); return; }

            long viewId = _parameters["viewId"]?.Value<long>() ?? 0;
            if (viewId == 0) { SetError("viewId is required (plan view to apply color scheme)"); return; }

            long? schemeId = _parameters["schemeId"]?.Value<long?>();
            long? categoryId = _parameters["categoryId"]?.Value<long?>();

            var view = doc.GetElement(CreateElementId(viewId)) as View;
            if (view == null) { SetError("View not found"); return; }

            // Only ViewPlan instances pass; other view kinds are rejected before any scheme
            // lookup.
            if (!(view is ViewPlan)) { SetError("View must be a plan view (FloorPlan, CeilingPlan, AreaPlan)"); return; }

            // A positive categoryId is used as given; otherwise the code uses the fixed category
            // id that its inline comment marks as rooms.
            ElementId catId = categoryId.HasValue && categoryId.Value > 0
                ? CreateElementId(categoryId.Value)
                : new ElementId(-2000160); // OST_Rooms

            // Find color fill scheme
            ColorFillScheme scheme = null;
            // An explicit schemeId that does not resolve to a ColorFillScheme falls back to the
            // first scheme whose CategoryId equals catId, so the applied scheme can differ from
            // the one requested.
            if (schemeId.HasValue && schemeId.Value > 0)
            {
                scheme = doc.GetElement(CreateElementId(schemeId.Value)) as ColorFillScheme;
            }
            if (scheme == null)
            {
                // Auto-find: get first available scheme for the category
                scheme = new FilteredElementCollector(doc)
                    .OfClass(typeof(ColorFillScheme))
                    .Cast<ColorFillScheme>()
                    .FirstOrDefault(s => s.CategoryId == catId);
            }
            if (scheme == null)
            {
                SetError("No color fill scheme found for the category. Create one in Revit UI first.");
                return;
            }

            // Applicability is checked before the transaction opens, so a rejected combination of
            // view, category and scheme changes nothing.
            if (!view.CanApplyColorFillScheme(catId, scheme.Id))
            {
                SetError("Color scheme cannot be applied to this view");
                return;
            }

            using (Transaction trans = new Transaction(doc, "Apply Color Scheme"))
            {
                trans.Start();
                try
                {
                    // The only modification in this handler, so a rollback on failure restores the
                    // view's previous scheme for this category.
                    view.SetColorFillSchemeId(catId, scheme.Id);
                    trans.Commit();
                    SetSuccess("Color scheme applied", new { viewId = GetElementIdValue(view), schemeId = GetElementIdValue(scheme) });
                }
                catch (Exception ex)
                {
                    trans.RollBack();
                    SetError($"{HandlerName} failed: {ex.Message}");
                }
            }
        }
    }
}
