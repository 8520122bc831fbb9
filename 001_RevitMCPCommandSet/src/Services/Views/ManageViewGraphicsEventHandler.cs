/*
 * Runs view-graphics requests on Revit's API thread. A caller stores a request with SetParameters,
 * raises the external event, and blocks in WaitForCompletion until Execute signals the shared
 * reset event. Execute routes the lower-cased action to one method. That method resolves its view
 * and inputs, validates everything before opening a transaction, and returns a plan without
 * writing when DryRun is set; otherwise it writes inside one named transaction that rolls back on
 * any exception. Every path stores in Result an object with ok, ms and the warnings list, and
 * filter_override and set_view_extents read each write back and roll back on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// Per-view graphics: view templates; per-category line/surface colours, halftone,
    /// transparency and line weight; hidden-by-category; system-type filter overrides;
    /// view extents; and their read back and reset.
    /// </summary>
    public class ManageViewGraphicsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        /// <summary>
        /// Starts unsignalled. SetParameters and ResetCompletion reset it, and Execute's finally
        /// block always sets it. WaitForCompletion therefore returns true only after the current
        /// Execute has stored Result, whether the action succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        /// <summary>
        /// Assigned only in Execute, so _uiDoc and _doc below must not be read before Execute has
        /// run. They are computed on each access and always reflect whichever document is active at
        /// that moment, not one captured at construction.
        /// </summary>
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        // Distinct transaction names per kind keep an agent's session log readable and make
        // a rolled-back mistake easy to recognise in the model's undo history.
        private const string TxnOverride = "MCP:manage_view_graphics/override_category";
        private const string TxnVisibility = "MCP:manage_view_graphics/set_visibility";
        private const string TxnTemplate = "MCP:manage_view_graphics/apply_template";
        private const string TxnReset = "MCP:manage_view_graphics/reset_overrides";
        private const string TxnFilterOverride = "MCP:manage_view_graphics/filter_override";
        private const string TxnViewExtents = "MCP:manage_view_graphics/set_view_extents";

        // The categories a system-type filter is applied across, per discipline.
        private static readonly BuiltInCategory[] PipingFilterCategories = new[]
        {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeInsulations,
        };
        /// <summary>
        /// Both arrays list every category a discipline's filter should cover. FilterOverride keeps
        /// only the ones GetAllFilterableCategories reports for the current document, and it
        /// refuses a system type when none of its categories survive that check.
        /// </summary>
        private static readonly BuiltInCategory[] MechanicalFilterCategories = new[]
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctInsulations, BuiltInCategory.OST_FlexDuctCurves,
        };

        // View range planes in the order top, cut plane, bottom, view depth.
        private static readonly PlanViewPlane[] RangePlanes = new[]
        {
            PlanViewPlane.TopClipPlane, PlanViewPlane.CutPlane,
            PlanViewPlane.BottomClipPlane, PlanViewPlane.ViewDepthPlane,
        };

        /// One resolved system type for filter_override: the element, its kind, the
        /// parameter that keys it and the categories it is applied across.
        private class ResolvedSystemType
        {
            /// <summary>
            /// Element is the PipingSystemType or MechanicalSystemType matched by name. Bip is the
            /// parameter the equality rule reads on each element: RBS_PIPING_SYSTEM_TYPE_PARAM for
            /// piping or RBS_DUCT_SYSTEM_TYPE_PARAM for mechanical, both chosen in
            /// ResolveSystemType.
            /// </summary>
            public Element Element;
            public string Name;
            public string Kind;  // piping | mechanical
            public BuiltInParameter Bip;
            /// <summary>
            /// Holds a reference to one of the shared static arrays above. It is only read, by
            /// filtering it into a new list per request, so the arrays themselves are never
            /// changed.
            /// </summary>
            public BuiltInCategory[] FullCategories;
        }

        /// <summary>
        /// One system filter fully resolved - shared by the dry-run and the write path so
        /// the plan an agent approves is the plan that gets executed.
        /// </summary>
        private class SystemFilterTarget
        {
            /// <summary>
            /// SystemTypeId is always the single type the caller named. This holds even when the
            /// rule keys on classification and matches several types, which are then listed in
            /// RuleTypeIds.
            /// </summary>
            public string SystemTypeName;
            public ElementId SystemTypeId;
            public string Kind;
            public List<ElementId> CategoryIds;
            public List<string> CategoryNames;
            /// <summary>
            /// Either one ElementParameterFilter for a single matched id, or a LogicalOrFilter with
            /// one equality rule per id. ParameterFilterElement checks it before any plan is
            /// returned, and the write path passes it unchanged to Create or SetElementFilter.
            /// </summary>
            public ElementFilter Filter;
            /// <summary>
            /// Either "MCP " plus the system type name, or the name ClassificationFilterName gives
            /// for a classification. The name is the only key used to find an existing filter, so
            /// two requests that produce the same name share one ParameterFilterElement.
            /// </summary>
            public string FilterName;
            public string KeyedOn;          // classification | system_type
            public string Classification;   // the key value, when keyed on classification
            public List<ElementId> RuleTypeIds;  // the VALUES the rule matches, in filter order
        }

        /// <summary>
        /// A write request from the external command. The command owns validation of the raw
        /// input; this side owns touching the model.
        /// </summary>
        public ViewGraphicsRequestInfo RequestData { get; private set; }

        /// <summary>
        /// The data an MCP client gets back. Every shape carries the ms timing.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// Resetting the event here makes the next WaitForCompletion block until Execute runs
        /// again. Without the reset, a signal left over from an earlier request would release the
        /// caller at once, and the caller would read that request's Result.
        /// </summary>
        public void SetParameters(ViewGraphicsRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        // Clears the completion signal so a reused handler does not report a stale result.
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>
        /// Execute on Revit API context. Every branch returns an object carrying at least
        /// ok and ms.
        /// </summary>
        public void Execute(UIApplication uiapp)
        {
            // The UIApplication is only handed over here, so it is stored before any action reads
            // _doc through it.
            _uiApp = uiapp;
            // One stopwatch times the whole call. Each action stops it just before building its
            // result, and the catch stops it on errors, so ms always covers validation, the
            // transaction and any read back.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var warnings = new List<string>();
            // Passed by ref into every writing action, which sets it right after
            // Transaction.Start. If an exception follows, the error result names the transaction
            // that was opened and rolled back. It stays null when the failure comes during
            // validation, before any transaction.
            string txnStarted = null;
            try
            {
                // A missing request becomes an empty one, whose null Action becomes an empty
                // string and reaches the unknown-action error rather than a null reference.
                // Trimming and lower-casing means " List_Templates " dispatches exactly like
                // list_templates.
                var info = RequestData ?? new ViewGraphicsRequestInfo();
                string action = (info.Action ?? string.Empty).Trim().ToLowerInvariant();

                switch (action)
                {
                    case "list_templates":
                        Result = ListTemplates(sw, warnings);
                        break;
                    case "list_overrides":
                        Result = ListOverrides(info, sw, warnings);
                        break;
                    case "apply_template":
                        Result = ApplyTemplate(info, sw, warnings, ref txnStarted);
                        break;
                    case "override_category":
                        Result = OverrideCategories(info, sw, warnings, ref txnStarted);
                        break;
                    case "set_visibility":
                        Result = SetVisibility(info, sw, warnings, ref txnStarted);
                        break;
                    case "reset_overrides":
                        Result = ResetOverrides(info, sw, warnings, ref txnStarted);
                        break;
                    case "filter_override":
                        Result = FilterOverride(info, sw, warnings, ref txnStarted);
                        break;
                    case "set_view_extents":
                        Result = SetViewExtents(info, sw, warnings, ref txnStarted);
                        break;
                    default:
                        // This exception, like any thrown inside an action, is caught below and
                        // turned into ok:false with its message. The client therefore always
                        // receives a result object, never an exception.
                        throw new ArgumentException(
                            "Unknown action '" + info.Action + "'. Valid actions are: "
                            + "list_templates, apply_template, override_category, set_visibility, "
                            + "list_overrides, reset_overrides, filter_override, set_view_extents.");
                }
            }
            catch (Exception ex)
            {
                // Warnings collected before the failure go back with the error. A failed write can
                // still show, for example, that the view had a template applied.
                sw.Stop();
                Result = new
                {
                    ok = false,
                    error = ex.Message,
                    txn = txnStarted,
                    ms = sw.ElapsedMilliseconds,
                    warnings = warnings
                };
            }
            finally
            {
                // Set in finally so a waiting caller is released even when an action throws or the
                // switch finds no action.
                _resetEvent.Set();
            }
        }

        // ---- actions -------------------------------------------------------------------

        /// <summary>
        /// Templates are what an agent most often needs first: before applying one it must
        /// know exactly what to call it. An empty list is explained in a warning instead of
        /// returning a bare empty array the caller has to interpret.
        /// </summary>
        private object ListTemplates(System.Diagnostics.Stopwatch sw, List<string> warnings)
        {
            // Collects every View whose IsTemplate is true and sorts them by name. Names come from
            // the same getter the rows use, so a template whose name cannot be read sorts with a
            // null name. Ids are returned as numbers, the form apply_template accepts back as
            // templateId.
            var templates = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate)
                .OrderBy(v => SafeName(v))
                .Select(v => (object)new Dictionary<string, object>
                {
                    ["id"] = v.Id.GetValue(),
                    ["name"] = SafeName(v),
                    ["viewType"] = v.ViewType.ToString(),
                })
                .ToList();

            // An empty list still returns ok:true. Only the warning explains that there is nothing
            // to apply.
            if (templates.Count == 0)
            {
                warnings.Add("This document contains no view templates. apply_template has nothing to apply - "
                    + "graphics must be set per view with override_category / set_visibility, which does not carry across to other views.");
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["templates"] = templates
            };
        }

        /// <summary>
        /// Read one view's overrides back, so a caller can prove a write landed without
        /// having to trust that it did.
        /// </summary>
        private object ListOverrides(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings)
        {
            // With no viewId this reads the active view, because ResolveView falls back to it.
            View view = ResolveView(info.ViewId);
            WarnIfTemplated(view, warnings, "Reported overrides may be the TEMPLATE's, not this view's own");

            // Each name goes through ParseCategory, so one unknown name throws before anything is
            // read. Unlike RequireCategories, blank entries are not dropped first, so an empty
            // string is refused as an unknown category.
            List<BuiltInCategory> categories = (info.CategoryNames != null && info.CategoryNames.Count > 0)
                ? info.CategoryNames.Select(ParseCategory).ToList()
                : new List<BuiltInCategory>();

            // No "all categories" mode on purpose: a Revit document carries several hundred
            // categories, almost all of them at defaults, and dumping them all would bury the
            // handful that matter.
            if (categories.Count == 0)
            {
                throw new ArgumentException(
                    "list_overrides requires categoryNames. There is deliberately no all-categories mode: "
                    + "a Revit document carries several hundred categories, almost all at defaults, and "
                    + "dumping them would bury the handful that matter.");
            }

            var rows = new List<object>();
            foreach (var bic in categories)
            {
                // A category the document does not contain is warned about and skipped, so the
                // returned rows can be fewer than the names asked for.
                Category cat = SafeCategory(bic);
                if (cat == null)
                {
                    warnings.Add("Category '" + bic + "' is not present in this document - skipped.");
                    continue;
                }

                // Reading overrides can throw for a category. That category is skipped with its
                // message rather than failing the whole read.
                OverrideGraphicSettings over = null;
                try { over = view.GetCategoryOverrides(cat.Id); }
                catch (Exception ex)
                {
                    warnings.Add("Overrides for '" + cat.Name + "' could not be read: " + ex.Message);
                    continue;
                }

                bool hidden = false;
                // A hidden state that cannot be read is reported as false, so the row still
                // appears.
                try { hidden = view.GetCategoryHidden(cat.Id); } catch { hidden = false; }

                // Only projection line colour and surface foreground colour are reported, although
                // override_category also writes cut colours and weights. HexOf returns null for a
                // colour that is not valid, so a channel without a colour override shows as null.
                rows.Add(new Dictionary<string, object>
                {
                    ["categoryName"] = cat.Name,
                    ["categoryId"] = cat.Id.GetValue(),
                    ["hidden"] = hidden,
                    ["halftone"] = over != null && over.Halftone,
                    ["transparency"] = over != null ? (object)over.Transparency : null,
                    ["projectionLineWeight"] = over != null ? (object)over.ProjectionLineWeight : null,
                    ["projectionLineColor"] = over != null ? HexOf(over.ProjectionLineColor) : null,
                    ["surfaceForegroundPatternColor"] = over != null ? HexOf(over.SurfaceForegroundPatternColor) : null,
                });
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["viewTemplateId"] = TemplateIdOf(view),
                ["categories"] = rows,
            };
        }

        /// <summary>
        /// Apply a view template to a view. A dry run reports the current and the new template.
        /// </summary>
        private object ApplyTemplate(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings, ref string txnStarted)
        {
            // Both lookups run before the dry-run branch. A dry run therefore already fails on an
            // unknown view, an unknown template, or a template name shared by several templates.
            View target = ResolveView(info.ViewId);
            View template = ResolveTemplate(info);

            // Only a target that is itself a template is refused here. Any other rejection comes
            // from the ViewTemplateId assignment inside the transaction, where the exception rolls
            // back and reaches Execute.
            if (target.IsTemplate)
                throw new ArgumentException(
                    "View '" + SafeName(target) + "' is itself a template. A template cannot have a template applied to it.");

            // Added unconditionally, so the warning appears in the dry-run plan and in the real
            // result alike.
            warnings.Add(
                "Applying a view template takes CONTROL of every property the template manages. "
                + "Overrides set on this view by hand - or by override_category earlier in this session - "
                + "may be replaced and can no longer be changed per-view while the template is applied. "
                + "That is Revit's behaviour, not this tool's.");

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        viewId = target.Id.GetValue(),
                        viewName = SafeName(target),
                        currentTemplateId = TemplateIdOf(target),
                        newTemplateId = template.Id.GetValue(),
                        newTemplateName = SafeName(template),
                    }
                };
            }

            // Start runs before txnStarted is set, so if Start itself fails the error reports txn
            // as null.
            using (Transaction t = new Transaction(_doc, TxnTemplate))
            {
                t.Start();
                txnStarted = TxnTemplate;
                // Every writing action repeats this shape: any exception inside the try rolls the
                // transaction back and is rethrown. Execute then turns it into ok:false, and
                // nothing partial is committed.
                try
                {
                    target.ViewTemplateId = template.Id;
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            sw.Stop();
            // elementIds carries the view id as a string, while viewId carries the same id as a
            // number.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { target.Id.GetValue().ToString() },
                ["txn"] = TxnTemplate,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = target.Id.GetValue(),
                ["viewName"] = SafeName(target),
                ["appliedTemplateName"] = SafeName(template),
            };
        }

        /// <summary>Line/surface colours, halftone, transparency, line weight.</summary>
        private object OverrideCategories(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings, ref string txnStarted)
        {
            View view = ResolveView(info.ViewId);
            // RequireCategories drops blank names and throws on an unknown one, so a typo aborts
            // the call before the view is touched.
            List<BuiltInCategory> categories = RequireCategories(info, "override_category");

            // Validate every value up front: a bad value must never leave a partially-applied state.
            if (info.Transparency.HasValue && (info.Transparency.Value < 0 || info.Transparency.Value > 100))
                throw new ArgumentException("transparency must be 0-100 (Revit's own scale, 0 = opaque, 100 = invisible); got "
                    + info.Transparency.Value + ". Out-of-range values are refused rather than clamped - a clamp would silently draw something different from what was asked for.");
            if (info.LineWeight.HasValue && (info.LineWeight.Value < 1 || info.LineWeight.Value > 16))
                throw new ArgumentException("lineWeight must be 1-16 (Revit's own scale); got "
                    + info.LineWeight.Value + ". Refused rather than clamped, for the same reason as transparency.");
            // ParseHex returns null for an absent colour, so each channel below is written only
            // when it was supplied. A malformed colour throws here, before the dry run, so a dry
            // run also refuses it.
            Color lineColor = ParseHex(info.LineColor, "lineColor");
            Color surfaceColor = ParseHex(info.SurfaceColor, "surfaceColor");

            // Only null counts as absent. halftone:false is a real override and writes halftone
            // off, so a request with only halftone:false passes this check.
            if (lineColor == null && surfaceColor == null && info.Halftone == null
                && info.Transparency == null && info.LineWeight == null)
            {
                throw new ArgumentException(
                    "override_category was given no override to apply. Pass at least one of lineColor, "
                    + "surfaceColor, halftone, transparency, lineWeight. A call that changes nothing would otherwise report success.");
            }

            // The warning is added, but the write still goes ahead on a templated view.
            WarnIfTemplated(view, warnings, "Overrides set here may be IGNORED or immediately replaced by the template");

            // Resolve the category list once; a category that is not in this document is
            // skipped with a warning rather than failing the whole batch.
            var resolved = new List<string>();
            var missing = new List<string>();
            var targets = new List<Category>();
            foreach (var bic in categories)
            {
                Category cat = SafeCategory(bic);
                if (cat == null)
                {
                    missing.Add(bic.ToString() + " (not present in this document)");
                    continue;
                }
                targets.Add(cat);
                resolved.Add(cat.Name);
            }

            // The call fails only when every category is missing. When some are missing it
            // continues and lists them: asking for OST_DuctCurves plus a category absent from the
            // document overrides ducts and warns about the other.
            if (targets.Count == 0)
                throw new ArgumentException("None of the requested categories exist in this document: "
                    + string.Join(", ", missing) + ". Nothing was changed.");
            if (missing.Count > 0) warnings.Add(missing.Count + " category/categories were skipped: " + string.Join(", ", missing) + ".");

            // The plan echoes the raw request strings, not the parsed colours. It lists only the
            // categories that resolved, which are the ones the write would attempt.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        viewId = view.Id.GetValue(),
                        viewName = SafeName(view),
                        currentTemplateId = TemplateIdOf(view),
                        categories = resolved,
                        lineColor = info.LineColor,
                        surfaceColor = info.SurfaceColor,
                        halftone = info.Halftone,
                        transparency = info.Transparency,
                        lineWeight = info.LineWeight,
                    }
                };
            }

            var applied = new List<string>();
            var failed = new List<string>();
            using (Transaction t = new Transaction(_doc, TxnOverride))
            {
                t.Start();
                txnStarted = TxnOverride;
                try
                {
                    foreach (var cat in targets)
                    {
                        try
                        {
                            // Starting from the view's current overrides and changing only the
                            // supplied channels keeps what was set before. A call with only
                            // lineColor leaves an earlier transparency of 50 in place. The ??
                            // covers a null return by starting from an empty set.
                            OverrideGraphicSettings over = view.GetCategoryOverrides(cat.Id) ?? new OverrideGraphicSettings();

                            if (lineColor != null)
                            {
                                // Projection lines and cut lines both carry the colour.
                                over.SetProjectionLineColor(lineColor);
                                over.SetCutLineColor(lineColor);
                            }
                            // Only the foreground pattern colour is set here, on surface and cut.
                            // Unlike filter_override, no fill pattern id is assigned.
                            if (surfaceColor != null)
                            {
                                over.SetSurfaceForegroundPatternColor(surfaceColor);
                                over.SetCutForegroundPatternColor(surfaceColor);
                            }
                            if (info.Halftone != null)
                                over.SetHalftone(info.Halftone.Value);
                            // Transparency was range-checked to 0..100 before the transaction, and
                            // line weight to 1..16, so these setters receive only values within
                            // those ranges.
                            if (info.Transparency != null)
                                over.SetSurfaceTransparency(info.Transparency.Value);
                            // One line weight is written to both projection and cut lines, the
                            // same pairing used for line colour above.
                            if (info.LineWeight != null)
                            {
                                over.SetProjectionLineWeight(info.LineWeight.Value);
                                over.SetCutLineWeight(info.LineWeight.Value);
                            }

                            // Each category is written separately inside the one transaction. A
                            // category whose write throws is recorded in failed, while the
                            // categories already written stay in and are committed.
                            view.SetCategoryOverrides(cat.Id, over);
                            applied.Add(cat.Name);
                        }
                        catch (Exception ex)
                        {
                            // One bad category must not fail the whole batch; failures are
                            // reported per category.
                            failed.Add(cat.Name + ": " + ex.Message);
                        }
                    }

                    // Committing with nothing applied would report success for a no-op. Throwing
                    // here sends control to the outer catch, which rolls back.
                    if (applied.Count == 0)
                        throw new InvalidOperationException(
                            "No category could be overridden. Nothing was committed. First failures: "
                            + string.Join(" | ", failed.Take(3)));

                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            // At most ten failures are spelled out; the failed count in the result covers all of
            // them.
            if (failed.Count > 0)
                warnings.Add(failed.Count + " category/categories could NOT be overridden and are unchanged on this view: "
                    + string.Join(" | ", failed.Take(10)) + ".");

            sw.Stop();
            // overridden lists the names actually written, and failed is only a count. A caller
            // wanting the reasons reads the warning.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { view.Id.GetValue().ToString() },
                ["txn"] = TxnOverride,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["overridden"] = applied,
                ["failed"] = failed.Count,
            };
        }

        /// <summary>Hide or reveal a whole category in the view.</summary>
        private object SetVisibility(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings, ref string txnStarted)
        {
            View view = ResolveView(info.ViewId);
            List<BuiltInCategory> categories = RequireCategories(info, "set_visibility");

            // Nullable on purpose: an absent visible is refused rather than read as false.
            if (info.Visible == null)
                throw new ArgumentException(
                    "set_visibility requires `visible` (true = show, false = hide). "
                    + "There is no default: guessing which way a visibility toggle should go is how a "
                    + "whole discipline disappears off a drawing nobody meant to change.");
            // visible:true becomes SetCategoryHidden(false) below, and visible:false becomes
            // hidden.
            bool visible = info.Visible.Value;

            WarnIfTemplated(view, warnings, "Visibility set here may be IGNORED if the template controls V/G overrides");

            var targets = new List<Category>();
            var missing = new List<string>();
            foreach (var bic in categories)
            {
                Category cat = SafeCategory(bic);
                if (cat == null)
                {
                    missing.Add(bic.ToString() + " (not present)");
                    continue;
                }

                // Some categories cannot be hidden in a view at all. Say so rather than
                // letting SetCategoryHidden throw mid-batch.
                if (!visible)
                {
                    // If CanCategoryBeHidden itself throws, the category is assumed hideable and
                    // left for SetCategoryHidden to accept or fail within the batch. Showing a
                    // category never runs this check.
                    bool canHide = true;
                    try { canHide = view.CanCategoryBeHidden(cat.Id); } catch { canHide = true; }
                    if (!canHide)
                    {
                        missing.Add(cat.Name + " (cannot be hidden in this view)");
                        continue;
                    }
                }
                targets.Add(cat);
            }

            // Missing categories and unhideable ones share one list, so the error and the warning
            // name both kinds, each with its reason in brackets.
            if (targets.Count == 0)
                throw new ArgumentException("No requested category could be changed: "
                    + string.Join(", ", missing) + ". Nothing was changed.");
            if (missing.Count > 0)
                warnings.Add(missing.Count + " skipped: " + string.Join(", ", missing) + ".");

            // The dry run returns after the hideability check, so its plan lists exactly the
            // categories the write would attempt.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        viewId = view.Id.GetValue(),
                        viewName = SafeName(view),
                        visible = visible,
                        categories = targets.Select(c => c.Name).ToList(),
                    }
                };
            }

            var changed = new List<string>();
            var failed = new List<string>();
            using (Transaction t = new Transaction(_doc, TxnVisibility))
            {
                t.Start();
                txnStarted = TxnVisibility;
                try
                {
                    foreach (var cat in targets)
                    {
                        try
                        {
                            // Each category is set on its own. An exception is recorded, and the
                            // loop moves on to the next category.
                            view.SetCategoryHidden(cat.Id, !visible);
                            changed.Add(cat.Name);
                        }
                        catch (Exception ex)
                        {
                            failed.Add(cat.Name + ": " + ex.Message);
                        }
                    }
                    // As in override_category, a batch where nothing changed throws into the catch
                    // and is rolled back rather than committed as success.
                    if (changed.Count == 0)
                        throw new InvalidOperationException(
                            "No category's visibility could be changed. Nothing was committed. First failures: "
                            + string.Join(" | ", failed.Take(3)));
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            // Only the first ten failures are spelled out, while the failed count in the result
            // covers all of them.
            if (failed.Count > 0)
                warnings.Add(failed.Count + " unchanged: " + string.Join(" | ", failed.Take(10)) + ".");

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { view.Id.GetValue().ToString() },
                ["txn"] = TxnVisibility,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["visible"] = visible,
                ["changed"] = changed,
                ["failed"] = failed.Count,
            };
        }

        /// <summary>
        /// Revert categories to the view's own defaults by writing an empty override set.
        /// On a templated view the template may re-apply its settings afterwards.
        /// </summary>
        private object ResetOverrides(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings, ref string txnStarted)
        {
            View view = ResolveView(info.ViewId);
            List<BuiltInCategory> categories = RequireCategories(info, "reset_overrides");
            WarnIfTemplated(view, warnings, "A reset here may be immediately re-applied by the template");

            // Unlike the other actions, categories absent from the document are dropped here
            // without a warning; only an entirely empty result is an error.
            var targets = new List<Category>();
            foreach (var bic in categories)
            {
                Category cat = SafeCategory(bic);
                if (cat != null) targets.Add(cat);
            }
            if (targets.Count == 0)
                throw new ArgumentException("None of the requested categories exist in this document.");

            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = new
                    {
                        viewId = view.Id.GetValue(),
                        viewName = SafeName(view),
                        categories = targets.Select(c => c.Name).ToList(),
                    }
                };
            }

            var reset = new List<string>();
            using (Transaction t = new Transaction(_doc, TxnReset))
            {
                t.Start();
                txnStarted = TxnReset;
                try
                {
                    // There is no per-category catch here. One failing category throws out of the
                    // loop and rolls back the resets of all the others.
                    foreach (var cat in targets)
                    {
                        // An empty OverrideGraphicSettings replaces every override channel for the
                        // category. Hidden state is a separate setting and is not touched, so a
                        // hidden category stays hidden after a reset.
                        view.SetCategoryOverrides(cat.Id, new OverrideGraphicSettings());
                        reset.Add(cat.Name);
                    }
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { view.Id.GetValue().ToString() },
                ["txn"] = TxnReset,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["reset"] = reset,
            };
        }

        // ---- filter_override -------------------------------------------------------------
        // Builds one parameter filter per requested piping or mechanical system type and
        // writes its graphic overrides either onto the view (target "view") or into the
        // view's template (target "template"). Refusals are checked before any write; a
        // filter already present is reused; every write is read back before commit.
        private object FilterOverride(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings, ref string txnStarted)
        {
            // Captured once so this long method reads the same document throughout, including
            // inside lambdas.
            Document doc = _doc;
            View view = ResolveView(info.ViewId);
            // The code below compares the normalised target with "view" and "template". The
            // non-view branch holds the template refusals, and target_view picks the template only
            // for "template".
            string target = RevitMCPCommandSet.Utils.FilterTemplateRules.NormalizeTarget(info.Target);
            // hasTemplate only means a template id is set. The element may still fail to resolve
            // or may not be a template, and templateIsTemplate separates those cases for the
            // refusal rules.
            bool hasTemplate = view.ViewTemplateId != null
                && view.ViewTemplateId != ElementId.InvalidElementId;
            View template = hasTemplate ? doc.GetElement(view.ViewTemplateId) as View : null;
            bool templateIsTemplate = template != null && template.IsTemplate;
            // Null when no template resolves, so the refusal helpers and the result can tell
            // "unknown" apart from "does not control filters".
            bool? controlsFilters = templateIsTemplate ? TemplateControlsFilters(template) : (bool?)null;
            // When the id does not resolve to a View, the name falls back to the raw id text, so
            // refusal messages still name something.
            string templateName = template != null ? SafeName(template)
                : (hasTemplate ? view.ViewTemplateId.GetValue().ToString() : null);

            // 1. Refusals, checked before any write.
            if (target == "view")
            {
                // ViewTargetRefusal returns null to allow the write, or a code.
                // "view_has_template" selects the first message and any other code the second.
                // Both return before system types or colours are validated, so a refusal can come
                // back even for input that would also have been invalid.
                string stateBar = RevitMCPCommandSet.Utils.FilterTemplateRules.ViewTargetRefusal(
                    hasTemplate, controlsFilters);
                if (stateBar != null)
                {
                    string why = stateBar == "view_has_template"
                        ? "Filters are controlled by the template, not the view - filter_override "
                          + "refuses to write a filter here. Pass target \"template\" with approve:true "
                          + "to write the filter into the template (every view using it changes), "
                          + "use apply_template to change which template is applied, or edit the "
                          + "template's own filters directly."
                        : "The template does not control V/G filters, but writing a filter on a "
                          + "templated view is not ruled on yet, so nothing was written. Remove the "
                          + "template from the view, or ask for a ruling.";
                    sw.Stop();
                    return TemplateRefusalResult(stateBar, sw, warnings, view, template, templateName,
                        controlsFilters,
                        "View '" + SafeName(view) + "' has the view template '" + templateName
                        + "' applied. " + why);
                }
            }
            else
            {
                // The checkout check runs only when the template resolved. Its owner output is
                // discarded here and fetched again below, only when the code is
                // template_not_editable.
                string refusal = RevitMCPCommandSet.Utils.FilterTemplateRules.TemplateRefusal(
                    hasTemplate, templateIsTemplate, templateIsTemplate && template.AreGraphicsOverridesAllowed(),
                    controlsFilters.GetValueOrDefault(), templateIsTemplate && TemplateOwnedByOtherUser(template, out _));
                if (refusal != null)
                {
                    string ownerName = null;
                    if (refusal == "template_not_editable")
                        TemplateOwnedByOtherUser(template, out ownerName);

                    string message;
                    // Any code other than the four named cases falls to default, whose message
                    // treats it as a checkout by another user in a workshared model.
                    switch (refusal)
                    {
                        case "template_none":
                            message = "View '" + SafeName(view) + "' has no view template, so target "
                                + "\"template\" has nothing to write to. Use the default target \"view\".";
                            break;
                        case "template_not_resolved":
                            message = "View '" + SafeName(view) + "' names template "
                                + view.ViewTemplateId.GetValue() + ", which does not resolve to a "
                                + "view template. Nothing was written.";
                            break;
                        case "template_no_vg":
                            message = "Template '" + templateName + "' does not support "
                                + "Visibility/Graphics overrides, so no filter can be written to it. "
                                + "Nothing was written.";
                            break;
                        case "template_does_not_control_filters":
                            message = "Template '" + templateName + "' does not control V/G filters, "
                                + "so a filter written to it would not reach the views that use it. "
                                + "Nothing was written.";
                            break;
                        default:
                            message = "Template '" + templateName + "' is checked out by "
                                + (!string.IsNullOrEmpty(ownerName) ? "'" + ownerName + "'" : "another user")
                                + " in this workshared model; ask them to relinquish it, then call "
                                + "again. Nothing was written.";
                            break;
                    }
                    sw.Stop();
                    return TemplateRefusalResult(refusal, sw, warnings, view, template,
                        templateName, controlsFilters, message);
                }
            }

            // The element written to and read back from: the view itself, or the template.
            View target_view = target == "template" ? template : view;

            // 2. Validate input up front: a bad value must never leave a partially-applied state.
            if (info.SystemTypeNames == null || info.SystemTypeNames.Count == 0)
                throw new ArgumentException(
                    "filter_override requires systemTypeNames, e.g. [\"Sanitary\", \"Sanitary 2\"] or "
                    + "[\"Supply Air\"]. Each name is matched against this document's piping and "
                    + "mechanical system types.");
            if (info.Transparency.HasValue && (info.Transparency.Value < 0 || info.Transparency.Value > 100))
                throw new ArgumentException("transparency must be 0-100 (Revit's own scale, 0 = opaque, 100 = invisible); got "
                    + info.Transparency.Value + ". Out-of-range values are refused rather than clamped - a clamp would silently draw something different from what was asked for.");
            if (info.LineWeight.HasValue && (info.LineWeight.Value < 1 || info.LineWeight.Value > 16))
                throw new ArgumentException("lineWeight must be 1-16 (Revit's own scale); got "
                    + info.LineWeight.Value + ". Refused rather than clamped, for the same reason as transparency.");
            Color lineColor = ParseHex(info.LineColor, "lineColor");
            Color surfaceColor = ParseHex(info.SurfaceColor, "surfaceColor");
            if (lineColor == null && surfaceColor == null && info.Halftone == null
                && info.Transparency == null && info.LineWeight == null)
            {
                throw new ArgumentException(
                    "filter_override was given no override to apply. Pass at least one of lineColor, "
                    + "surfaceColor, halftone, transparency, lineWeight. A call that changes nothing "
                    + "would otherwise report success.");
            }

            // A solid drafting fill is needed only when surfaceColor is given. Looking it up
            // before the transaction means a document without one fails with nothing written.
            FillPatternElement solidFill = null;
            if (surfaceColor != null)
            {
                solidFill = FindSolidFillPattern();
                if (solidFill == null)
                    throw new InvalidOperationException(
                        "surfaceColor was requested but this document has no solid drafting fill pattern "
                        + "to paint it with. Nothing was changed.");
            }

            // 3. Resolve each requested system type.
            List<PipingSystemType> pipingTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
            // Both type lists are read once and shared by every requested name and by the
            // classification lookup, so all names are resolved against the same snapshot.
            List<MechanicalSystemType> mechTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();

            // Category ids are compared as long values. new ElementId(bic).GetValue() gives the
            // same number the filterable list reports for that built-in category.
            HashSet<long> filterableIds = new HashSet<long>(ParameterFilterUtilities.GetAllFilterableCategories()
                .Select(id => id.GetValue()));

            var systemTargets = new List<SystemFilterTarget>();
            foreach (string rawName in info.SystemTypeNames)
            {
                // A blank entry fails the whole call before anything is written. Other names are
                // trimmed before matching.
                if (string.IsNullOrWhiteSpace(rawName))
                    throw new ArgumentException("systemTypeNames contains a blank entry.");
                ResolvedSystemType rst = ResolveSystemType(rawName.Trim(), pipingTypes, mechTypes);

                // Only categories that are filterable in this document are used.
                var filterable = rst.FullCategories.Where(bic => filterableIds.Contains(new ElementId(bic).GetValue())).ToList();
                // If none of the six mechanical categories were filterable, the type would be
                // refused here. If some are, the filter covers only those, and catNames lists
                // exactly them.
                if (filterable.Count == 0)
                    throw new ArgumentException(
                        "None of the categories for '" + rst.Name + "' (" + rst.Kind
                        + ") are filterable in this document, per ParameterFilterUtilities."
                        + "GetAllFilterableCategories(). Nothing was changed.");

                var catIds = filterable.Select(bic => new ElementId(bic)).ToList();
                // A category missing from the document is still named, by its enum text, so
                // catNames always lines up one-to-one with catIds.
                var catNames = filterable.Select(bic =>
                {
                    Category cat = SafeCategory(bic);
                    return cat != null ? cat.Name : bic.ToString();
                }).ToList();

                // Matching set: every piping system type of the same classification, or the
                // single system type itself.
                string classification = rst.Kind == "piping"
                    ? ClassificationOf(rst.Element as PipingSystemType) : null;
                // classification is always null for a mechanical type. KeysOnClassification
                // decides from it whether the rule matches every piping type of that
                // classification or only the named type.
                bool keyOnClassification = RevitMCPCommandSet.Utils.FilterTemplateRules.KeysOnClassification(classification);
                List<ElementId> matchIds;
                if (keyOnClassification)
                {
                    // ClassificationTypeIds receives every piping type as an (id, classification)
                    // pair and returns the ids to match. Sorting by id keeps the rule order stable
                    // between calls, so a reused filter's rules and the reported systemTypeIds
                    // come out in the same order.
                    var idsOfClass = RevitMCPCommandSet.Utils.FilterTemplateRules.ClassificationTypeIds(
                        classification, pipingTypes.Select(
                            t => new KeyValuePair<long, string>(t.Id.GetValue(), ClassificationOf(t))));
                    matchIds = pipingTypes.Where(t => idsOfClass.Contains(t.Id.GetValue()))
                        .OrderBy(t => t.Id.GetValue()).Select(t => t.Id).ToList();
                }
                else
                {
                    matchIds = new List<ElementId> { rst.Element.Id };
                }

                // One equals rule on Bip per matched id, OR-combined when there are several. Three
                // matched types give a LogicalOrFilter of three rules, while a single type gives a
                // bare ElementParameterFilter.
                var rules = matchIds.Select(id => (ElementFilter)new ElementParameterFilter(
                        ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(rst.Bip), id)))
                    .ToList();
                ElementFilter filter = rules.Count == 1 ? rules[0] : new LogicalOrFilter(rules);

                bool parameterApplicable;
                bool filterAcceptable;
                try
                {
                    // Both checks run on the filter before it exists in the document and before
                    // any transaction. An exception is rethrown with the parameter and category
                    // names, and either false result refuses the whole call, so one unusable name
                    // blocks all the others.
                    parameterApplicable = ParameterFilterElement.AllRuleParametersApplicable(doc, catIds, filter);
                    filterAcceptable = ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(
                        doc, new HashSet<ElementId>(catIds), filter);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        "Could not check whether " + rst.Bip.ToString() + " is filterable across "
                        + string.Join(", ", catNames) + " for '" + rst.Name + "': " + ex.Message);
                }
                if (!parameterApplicable)
                    throw new InvalidOperationException(
                        "The system-type parameter " + rst.Bip.ToString() + " is not applicable across "
                        + "every category it needs to be (" + string.Join(", ", catNames) + ") for '"
                        + rst.Name + "'. Revit refuses to build this filter as requested; nothing was changed.");
                if (!filterAcceptable)
                    throw new InvalidOperationException(
                        "Revit does not accept the " + (keyOnClassification
                            ? "classification " + classification + " (" + rules.Count + " system types)" : "system type")
                        + " rule for '" + rst.Name + "' as a view filter "
                        + "(ElementFilterIsAcceptableForParameterFilterElement); nothing was changed.");

                systemTargets.Add(new SystemFilterTarget
                {
                    SystemTypeName = rst.Name,
                    SystemTypeId = rst.Element.Id,
                    Kind = rst.Kind,
                    CategoryIds = catIds,
                    CategoryNames = catNames,
                    Filter = filter,
                    FilterName = keyOnClassification
                        ? RevitMCPCommandSet.Utils.FilterTemplateRules.ClassificationFilterName(classification) : "MCP " + rst.Name,
                    KeyedOn = keyOnClassification ? "classification" : "system_type",
                    Classification = classification,
                    RuleTypeIds = matchIds
                });
            }

            // 4. For target "template": the views that use the template and so change with it.
            List<View> affectedViews = target == "template"
                ? new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.ViewTemplateId == template.Id)
                    .OrderBy(v => v.Id.GetValue())
                    .ToList()
                : new List<View>();
            // The affected-views list is a snapshot taken before writing, and the warning says
            // which views it cannot include.
            if (target == "template")
                warnings.Add("affected_views lists the views using template '" + templateName
                    + "' now; a view created later from a view type whose default template is "
                    + "this one also gets the filter and is not counted.");

            // ApprovalRequired decides from the target, the dry-run flag and approve whether to
            // stop here. A stop builds the same plan a dry run would, but returns it as ok:false
            // with code approval_required.
            bool approvalRequired = RevitMCPCommandSet.Utils.FilterTemplateRules.ApprovalRequired(target,
                info.DryRun, info.Approve);
            if (info.DryRun || approvalRequired)
            {
                var filterPlans = new List<object>();
                foreach (var st in systemTargets)
                {
                    // The plan finds existing filters by exact name, as the write path does.
                    // existingFilterId and alreadyOnView therefore predict whether the write will
                    // create or reuse a filter, and whether it will add it.
                    ParameterFilterElement existing = FindFilterByName(st.FilterName);
                    // For target "template", target_view is the template, so this asks whether the
                    // template already carries the filter.
                    bool alreadyApplied = existing != null && target_view.IsFilterApplied(existing.Id);
                    filterPlans.Add(new Dictionary<string, object>
                    {
                        ["systemTypeName"] = st.SystemTypeName,
                        ["systemTypeId"] = st.SystemTypeId.GetValue(),
                        ["systemKind"] = st.Kind,
                        ["filterName"] = st.FilterName,
                        ["keyedOn"] = st.KeyedOn,
                        ["classification"] = st.Classification,
                        ["systemTypeIds"] = st.RuleTypeIds.Select(id => id.GetValue()).ToList(),
                        ["existingFilterId"] = existing != null ? (object)existing.Id.GetValue() : null,
                        ["alreadyOnView"] = alreadyApplied,
                        ["categories"] = st.CategoryNames
                    });
                }
                var plan = new Dictionary<string, object>
                {
                    ["target"] = target,
                    ["viewId"] = view.Id.GetValue(),
                    ["viewName"] = SafeName(view),
                    ["filters"] = filterPlans
                };
                if (target == "template")
                {
                    plan["template_id"] = template.Id.GetValue();
                    plan["template_name"] = templateName;
                    plan["affected_views"] = AffectedViewRows(affectedViews);
                }
                sw.Stop();
                if (approvalRequired)
                {
                    // Nothing was written, so txn stays null, and the plan below carries the
                    // affected views a person is expected to read before approving.
                    var refusal = new Dictionary<string, object>
                    {
                        ["ok"] = false,
                        ["code"] = "approval_required",
                        ["txn"] = (string)null,
                        ["ms"] = sw.ElapsedMilliseconds,
                        ["warnings"] = warnings,
                        ["error"] = "Writing filters into template '" + templateName
                            + "' changes " + affectedViews.Count + " view(s) (plan.affected_views); "
                            + "call again with approve:true after a human has read that list. "
                            + "Nothing was written."
                    };
                    refusal["plan"] = plan;
                    return refusal;
                }
                return new Dictionary<string, object>
                {
                    ["ok"] = true,
                    ["dryRun"] = true,
                    ["txn"] = null,
                    ["ms"] = sw.ElapsedMilliseconds,
                    ["warnings"] = warnings,
                    ["plan"] = plan
                };
            }

            // 5. Write: create or reuse each filter, add it where missing, set its overrides.
            var results = new List<object>();
            using (Transaction t = new Transaction(doc, TxnFilterOverride))
            {
                t.Start();
                txnStarted = TxnFilterOverride;
                try
                {
                    foreach (var st in systemTargets)
                    {
                        // The filter is looked up again inside the transaction, because the plan
                        // pass above runs only for dry runs and approval stops.
                        ParameterFilterElement filter = FindFilterByName(st.FilterName);
                        bool created = false;
                        bool? rulesUpdated = null;
                        if (filter == null)
                        {
                            // A new filter gets only the categories that passed the filterable
                            // check, and the rules already accepted by ParameterFilterElement.
                            filter = ParameterFilterElement.Create(doc, st.FilterName, st.CategoryIds, st.Filter);
                            created = true;
                        }
                        else if (st.KeyedOn == "classification")
                        {
                            // An existing classification filter keeps its name and view links;
                            // its rules are brought back in line with the current types.
                            rulesUpdated = filter.SetElementFilter(st.Filter);
                        }
                        else
                        {
                            // A hand-made filter named "MCP Supply Air" would keep its own
                            // categories and rules here; only its overrides on target_view change
                            // below.
                            warnings.Add("Filter '" + st.FilterName + "' already existed; its "
                                + "existing rules were used as-is and only its view overrides were changed.");
                        }

                        // Adding only when absent keeps one link per filter. addedToView reports
                        // which of the two cases happened.
                        bool alreadyApplied = target_view.IsFilterApplied(filter.Id);
                        bool addedToView = false;
                        if (!alreadyApplied)
                        {
                            target_view.AddFilter(filter.Id);
                            addedToView = true;
                        }

                        // Starting from the current filter overrides keeps any channel the request
                        // did not name, as override_category does for categories.
                        OverrideGraphicSettings over = target_view.GetFilterOverrides(filter.Id)
                            ?? new OverrideGraphicSettings();
                        if (lineColor != null)
                        {
                            over.SetProjectionLineColor(lineColor);
                            over.SetCutLineColor(lineColor);
                        }
                        // Unlike override_category, the solid drafting fill id is set together
                        // with the colour, on both surface and cut foreground, so the filter
                        // paints a solid colour.
                        if (surfaceColor != null)
                        {
                            over.SetSurfaceForegroundPatternId(solidFill.Id);
                            over.SetSurfaceForegroundPatternColor(surfaceColor);
                            over.SetCutForegroundPatternId(solidFill.Id);
                            over.SetCutForegroundPatternColor(surfaceColor);
                        }
                        if (info.Halftone != null)
                            over.SetHalftone(info.Halftone.Value);
                        if (info.Transparency != null)
                            over.SetSurfaceTransparency(info.Transparency.Value);
                        if (info.LineWeight != null)
                        {
                            over.SetProjectionLineWeight(info.LineWeight.Value);
                            over.SetCutLineWeight(info.LineWeight.Value);
                        }
                        target_view.SetFilterOverrides(filter.Id, over);

                        // 6. Read back and compare: AddFilter and SetFilterOverrides return
                        //    nothing, so the write is only proven by reading it again.
                        if (!target_view.IsFilterApplied(filter.Id))
                        {
                            throw new InvalidOperationException(
                                "Filter '" + st.FilterName + "' is not applied to "
                                + (target == "template" ? "template '" + templateName + "'" : "view '" + SafeName(view) + "'")
                                + " after AddFilter; rolled back.");
                        }
                        // A null read-back throws into the outer catch, which rolls back every
                        // filter written so far in this call.
                        OverrideGraphicSettings readOver = target_view.GetFilterOverrides(filter.Id)
                            ?? throw new InvalidOperationException(
                                "Filter '" + st.FilterName + "' has no overrides to read back after "
                                + "SetFilterOverrides; rolled back.");
                        // Only projection line colour and surface foreground colour are compared
                        // for colours; cut colours and cut weight are not passed. Both sides of
                        // each colour go through HexOf, so case differences in the request do not
                        // count.
                        var fidelityRows = RevitMCPCommandSet.Utils.FilterTemplateRules.OverrideReadbackRows(
                            lineColor != null ? HexOf(lineColor) : null,
                            HexOf(readOver.ProjectionLineColor),
                            surfaceColor != null ? HexOf(surfaceColor) : null,
                            HexOf(readOver.SurfaceForegroundPatternColor),
                            info.Halftone, readOver.Halftone,
                            info.Transparency, readOver.Transparency,
                            info.LineWeight, readOver.ProjectionLineWeight);
                        // The first row that is not ok aborts the call, and only that row is named
                        // in the error.
                        var readbackFault = fidelityRows.FirstOrDefault(r => !r.Ok);
                        if (readbackFault != null)
                            throw new InvalidOperationException(
                                "Filter '" + st.FilterName + "' read back "
                                + readbackFault.Field + " " + readbackFault.Actual
                                + " where " + readbackFault.Requested + " was written; rolled back.");

                        var row = new Dictionary<string, object>
                        {
                            ["systemTypeName"] = st.SystemTypeName,
                            ["systemTypeId"] = st.SystemTypeId.GetValue(),
                            ["systemKind"] = st.Kind,
                            ["filterId"] = filter.Id.GetValue(),
                            ["filterName"] = st.FilterName,
                            ["keyedOn"] = st.KeyedOn,
                            ["classification"] = st.Classification,
                            ["systemTypeIds"] = st.RuleTypeIds.Select(id => id.GetValue()).ToList(),
                            ["created"] = created,
                            ["addedToView"] = addedToView,
                            ["categories"] = st.CategoryNames,
                            ["readback"] = fidelityRows
                                .Select(r => new { field = r.Field,
                                    requested = r.Requested, actual = r.Actual, ok = r.Ok })
                                .ToList()
                        };
                        // Present only for a reused classification filter, holding what
                        // SetElementFilter returned.
                        if (rulesUpdated.HasValue) row["rulesUpdated"] = rulesUpdated.Value;
                        results.Add(row);
                    }
                    // All system types commit together. A failure on the second one undoes the
                    // filter created or changed for the first.
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            sw.Stop();
            var resultObj = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["txn"] = TxnFilterOverride,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["target"] = target,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["filters"] = results
            };
            if (target == "template")
            {
                resultObj["template_id"] = template.Id.GetValue();
                resultObj["template_name"] = templateName;
                resultObj["affected_views"] = AffectedViewRows(affectedViews);
            }
            return resultObj;
        }

        /// <summary>
        /// The shared refusal shape for filter_override: ok:false with a code, no
        /// transaction, the view and its template.
        /// </summary>
        private static Dictionary<string, object> TemplateRefusalResult(string code,
            System.Diagnostics.Stopwatch sw, List<string> warnings, View view, View template,
            string templateName, bool? controlsFilters, string message)
        {
            // ms is read without stopping the stopwatch; both callers stop it first.
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "code", code },
                { "txn", null },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "error", message },
                { "viewId", view.Id.GetValue() },
                { "viewName", SafeName(view) },
                { "viewTemplateId", template != null ? (object)template.Id.GetValue() : null },
                { "template_name", templateName },
                { "template_controls_filters", controlsFilters }
            };
        }

        /// <summary>
        /// Whether the template controls the view's V/G filters.
        /// </summary>
        private static bool TemplateControlsFilters(View template)
        {
            // Both id lists go in as long values, together with the fixed id number shown.
            // FiltersControlled decides from them whether the template controls filters.
            return RevitMCPCommandSet.Utils.FilterTemplateRules.FiltersControlled(
                template.GetTemplateParameterIds().Select(e => e.GetValue()),
                template.GetNonControlledTemplateParameterIds().Select(e => e.GetValue()),
                -1006964L);
        }

        /// <summary>
        /// In a workshared model, whether another user has the template checked out, and
        /// who, when the worksharing tooltip names them.
        /// </summary>
        private bool TemplateOwnedByOtherUser(View template, out string owner)
        {
            // Returns false without any checkout query in a model that is not workshared. The
            // owner name is best effort: a tooltip lookup that fails or has no owner leaves it
            // null while ownership is still reported as true.
            owner = null;
            if (!_doc.IsWorkshared) return false;
            if (WorksharingUtils.GetCheckoutStatus(_doc, template.Id) != CheckoutStatus.OwnedByOtherUser)
                return false;
            try
            {
                owner = WorksharingUtils.GetWorksharingTooltipInfo(_doc, template.Id)?.Owner;
            }
            catch { owner = null; }
            return true;
        }

        /// <summary>
        /// The system classification of a piping system type, as text.
        /// </summary>
        private static string ClassificationOf(PipingSystemType type)
        {
            if (type == null) return null;
            // A classification that cannot be read becomes null, which KeysOnClassification then
            // receives just as it does for a mechanical type.
            try { return type.SystemClassification.ToString(); } catch { return null; }
        }

        /// <summary>
        /// Shared by the plan and the write result, so both list affected views in the same shape.
        /// </summary>
        private static List<object> AffectedViewRows(IEnumerable<View> views)
        {
            return views.Select(v => (object)new Dictionary<string, object>
            {
                ["id"] = v.Id.GetValue(),
                ["name"] = SafeName(v),
                ["view_type"] = v.ViewType.ToString()
            }).ToList();
        }

        // ---- view extents (scope box / crop box / view range / crop on-off) --------------
        // Revit's internal lengths are feet; requests and read-backs are in millimetres.

        private static double Ft(double mm) { return UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters); }
        /// <summary>
        /// Ft and Mm wrap UnitUtils in both directions. 304.8 mm is one foot, so Ft(3048) is 10 and
        /// Mm(0.5) is 152.4.
        /// </summary>
        private static double Mm(double feet) { return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters); }

        /// <summary>
        /// Set one view's scope box / crop box / view range / crop region visibility, and
        /// read every written value back against the model. A mismatch rolls the whole call
        /// back. View range offsets are relative to the view's own level.
        /// </summary>
        private object SetViewExtents(ViewGraphicsRequestInfo info, System.Diagnostics.Stopwatch sw,
            List<string> warnings, ref string txnStarted)
        {
            // Unlike the other actions, this one refuses a missing viewId instead of falling back
            // to the active view.
            if (string.IsNullOrWhiteSpace(info.ViewId))
                throw new ArgumentException("set_view_extents requires viewId; it never falls back to the active view.");
            View view = ResolveView(info.ViewId);

            // The id text and the prefix built from it start every message below and fill
            // ElementId in every fidelity row.
            string viewId = view.Id.GetValue().ToString();
            string prefix = "view " + viewId + " '" + SafeName(view) + "'";
            if (view.IsTemplate)
                throw new ArgumentException(prefix + " is a view template; set_view_extents writes a view's own extents.");

            // ---- which aspects the call asked for -------------------------------------
            bool wantScope = !string.IsNullOrWhiteSpace(info.ScopeBoxId) || !string.IsNullOrWhiteSpace(info.ScopeBoxName);
            // Normalised to "on", "off" or null, where null means the crop-active state is left as
            // it is.
            string crop = string.IsNullOrWhiteSpace(info.Crop) ? null : info.Crop.Trim().ToLowerInvariant();
            if (crop != null && crop != "on" && crop != "off")
                throw new ArgumentException("crop must be 'on' or 'off' (got '" + info.Crop + "').");
            // A request that carries cropBoxMm or viewRangeMm counts as asking for that aspect,
            // even before its contents are checked.
            bool wantCropBox = info.CropBoxMm != null;
            bool wantRange = info.ViewRangeMm != null;
            if (!wantScope && crop == null && !wantCropBox && !wantRange)
                throw new ArgumentException(
                    "set_view_extents requires at least one of scopeBoxId, scopeBoxName, crop, cropBoxMm, viewRangeMm.");
            if (wantScope && wantCropBox)
                throw new ArgumentException(
                    "cropBoxMm and a scope box were both given: a scope box drives the view's crop, "
                    + "so the crop box would not govern the view. Send one of them.");

            // ---- refusals that need no document read beyond the view itself ----------
            double[] min = null, max = null;
            // CropBoxProblems gets the raw millimetre arrays. Whatever it returns is joined into
            // one error, before any template or document check.
            if (wantCropBox)
            {
                min = info.CropBoxMm.Min;
                max = info.CropBoxMm.Max;
                List<string> bad = RevitMCPCommandSet.Utils.ViewExtentRules.CropBoxProblems(min, max);
                if (bad.Count > 0) throw new ArgumentException(string.Join(" ", bad));
            }
            ViewRangeMm range = info.ViewRangeMm;
            if (wantRange)
            {
                // All four values are required. Sending only top and cutPlane fails here rather
                // than mixing new planes with old ones.
                if (range.Top == null || range.CutPlane == null || range.Bottom == null || range.ViewDepth == null)
                    throw new ArgumentException(
                        "viewRangeMm needs all four of top, cutPlane, bottom, viewDepth "
                        + "(mm above the view's level).");
                List<string> bad = RevitMCPCommandSet.Utils.ViewExtentRules.ViewRangeProblems(
                    range.Top.Value, range.CutPlane.Value, range.Bottom.Value, range.ViewDepth.Value);
                if (bad.Count > 0) throw new ArgumentException(string.Join(" ", bad));
            }

            // ---- the template check: only for the aspect that is actually written -----
            View template = view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId
                ? _doc.GetElement(view.ViewTemplateId) as View : null;
            // The names returned by TemplateControlledNames are passed to TemplateRefusal for each
            // aspect this call writes. Aspects not requested are skipped, so a template is only
            // checked against what is actually being changed.
            var controlled = template != null
                ? (ICollection<string>)CreateViewEventHandler.TemplateControlledNames(template)
                : new List<string>();
            foreach (var aspect in new[] { "scope_box", "crop", "crop_box", "view_range" })
            {
                if (aspect == "scope_box" && !wantScope) continue;
                if (aspect == "crop" && crop == null) continue;
                if (aspect == "crop_box" && !wantCropBox) continue;
                if (aspect == "view_range" && !wantRange) continue;
                string refusal = RevitMCPCommandSet.Utils.ViewExtentRules.TemplateRefusal(
                    aspect, prefix,
                    template != null ? SafeName(template) : null,
                    template != null ? template.Id.GetValue().ToString() : null,
                    controlled);
                if (refusal != null) throw new InvalidOperationException(refusal);
            }

            // ---- view-range ownership: a dependent is refused, a primary is reported ---
            List<string> alsoAppliesTo = new List<string>();
            if (wantRange)
            {
                // A view whose primary id resolves is a dependent, and its range write is refused.
                // The refusal names the primary's id and its name, or "?" when the primary element
                // does not resolve.
                ElementId primaryViewId = view.GetPrimaryViewId();
                if (primaryViewId != null && primaryViewId != ElementId.InvalidElementId)
                {
                    Element primary = _doc.GetElement(primaryViewId);
                    // A dependent view's range belongs to its primary view.
                    throw new InvalidOperationException(RevitMCPCommandSet.Utils.ViewExtentRules.DependentRefusal(prefix,
                        "view " + primaryViewId.GetValue() + " '" + (primary == null ? "?" : SafeName(primary)) + "'",
                        false, false, false, true));
                }
                // A primary view with dependents is allowed. Their ids go into a warning, the
                // dry-run plan and the read back as also_applies_to.
                ICollection<ElementId> deps = view.GetDependentViewIds();
                if (deps != null && deps.Count > 0)
                {
                    alsoAppliesTo.AddRange(deps.Select(d => d.GetValue().ToString()));
                    warnings.Add("view_range_shared_with_dependents: " + prefix
                        + " is a primary view; Revit applies its view range to its dependent view(s) "
                        + string.Join(", ", alsoAppliesTo) + " as well.");
                }
            }

            // ---- scope box resolution ------------------------------------------------
            Element scopeBox = wantScope ? ResolveScopeBox(info) : null;
            // Read even when no scope box is requested, because the crop box check below needs the
            // view's current scope box.
            Parameter scopeParameter = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
            if (wantScope && (scopeParameter == null || scopeParameter.IsReadOnly))
                throw new InvalidOperationException(
                    prefix + " does not accept a scope box (its Scope Box parameter is missing or read-only).");

            // ---- crop box: the view's own transform, which must be unrotated ----------
            Transform planToModel = null;
            if (wantCropBox)
            {
                // Only a ViewPlan accepts cropBoxMm. Other views are refused before any crop state
                // is read.
                if (!(view is ViewPlan))
                    throw new ArgumentException("cropBoxMm is for plan views; " + prefix + " is a " + view.ViewType + ".");
                ElementId aCropBoxId = scopeParameter?.AsElementId();
                bool hasScopeBox = aCropBoxId != null && aCropBoxId != ElementId.InvalidElementId;
                // Stays null when the shape manager or its ShapeSet cannot be read, so
                // CropBoxOwnerRefusal can tell unknown apart from false.
                bool? shapeSet = null;   // null = unknown
                try { shapeSet = view.GetCropRegionShapeManager()?.ShapeSet; } catch { }
                // Gets the current scope box name and id, or nulls when none is set, plus the
                // shape state. A non-null answer refuses the crop box write.
                string refusal = RevitMCPCommandSet.Utils.ViewExtentRules.CropBoxOwnerRefusal(prefix, view.IsTemplate,
                    hasScopeBox ? SafeName(_doc.GetElement(aCropBoxId)) : null,
                    hasScopeBox ? aCropBoxId.GetValue().ToString() : null, shapeSet);
                if (refusal != null) throw new InvalidOperationException(refusal);
                // The crop box transform maps view space to model space. Accepting only identity
                // bases means the transform is a pure translation, so corners given on model axes
                // map onto the box without turning.
                planToModel = view.CropBox.Transform;
                if (!planToModel.BasisX.IsAlmostEqualTo(XYZ.BasisX) || !planToModel.BasisY.IsAlmostEqualTo(XYZ.BasisY)
                    || !planToModel.BasisZ.IsAlmostEqualTo(XYZ.BasisZ))
                    throw new InvalidOperationException(
                        "crop_box_view_rotated: " + prefix + "'s crop box is turned against the model axes; "
                        + "cropBoxMm takes model axes, so it is refused rather than guessed.");
            }

            // ---- view range prechecks: its own view type, and an owning level ---------
            ViewPlan plan = view as ViewPlan;
            Level level = null;
            if (wantRange)
            {
                // Ceiling plans are refused along with every non-plan view.
                if (plan == null || view.ViewType == ViewType.CeilingPlan)
                    throw new ArgumentException(
                        "viewRangeMm is for floor plans (the order reverses looking up in a ceiling plan); "
                        + prefix + " is a " + view.ViewType + ".");
                // GenLevel is the level every range plane is pinned to during the write. A plan
                // with no such level cannot take offsets.
                level = plan.GenLevel;
                if (level == null)
                    throw new InvalidOperationException(prefix + " has no level of its own, so offsets from it cannot be set.");
            }

            // ---- convert every requested value to feet before the transaction ----------
            XYZ cropMin = null, cropMax = null;
            if (wantCropBox)
            {
                // A min of [0, 0, -1000] mm becomes about (0, 0, -3.2808) ft.
                cropMin = new XYZ(Ft(min[0]), Ft(min[1]), Ft(min[2]));
                cropMax = new XYZ(Ft(max[0]), Ft(max[1]), Ft(max[2]));
            }
            // rangeFt is read only when wantRange is true. A top of 2300 mm becomes about 7.546
            // ft.
            double[] rangeFt = { 0, 0, 0, 0 };
            if (wantRange)
            {
                rangeFt[0] = Ft(range.Top.Value);
                rangeFt[1] = Ft(range.CutPlane.Value);
                rangeFt[2] = Ft(range.Bottom.Value);
                rangeFt[3] = Ft(range.ViewDepth.Value);
            }

            // The plan shows each value in both millimetres and feet, so a caller can check the
            // conversion before approving the write.
            if (info.DryRun)
            {
                sw.Stop();
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "dryRun", true },
                    { "txn", null },
                    { "ms", sw.ElapsedMilliseconds },
                    { "warnings", warnings },
                    { "plan", new
                        {
                            view_id = viewId,
                            view_name = SafeName(view),
                            scope_box_id = scopeBox == null ? null : scopeBox.Id.GetValue().ToString(),
                            scope_box_name = scopeBox == null ? null : SafeName(scopeBox),
                            crop = crop,
                            crop_box_mm = wantCropBox ? new { min, max } : null,
                            crop_box_feet = wantCropBox ? new { min = new[] { cropMin.X, cropMin.Y, cropMin.Z },
                                max = new[] { cropMax.X, cropMax.Y, cropMax.Z } } : null,
                            view_range_mm = wantRange ? new { top = range.Top, cut_plane = range.CutPlane, bottom = range.Bottom, view_depth = range.ViewDepth } : null,
                            view_range_feet = wantRange ? new { top = rangeFt[0], cut_plane = rangeFt[1], bottom = rangeFt[2], view_depth = rangeFt[3] } : null,
                            level_name = level == null ? null : SafeName(level),
                            also_applies_to = alsoAppliesTo.Count > 0 ? alsoAppliesTo : null
                        }
                    }
                };
            }

            var fidelity = new List<RevitMCPCommandSet.Utils.FidelityRow>();
            object readback;
            using (Transaction t = new Transaction(_doc, TxnViewExtents))
            {
                t.Start();
                txnStarted = TxnViewExtents;
                try
                {
                    // Writes run in a fixed order: scope box, crop toggle, crop box, view range,
                    // then a regenerate before everything is read back.
                    if (wantScope) scopeParameter.Set(scopeBox.Id);
                    if (crop != null) view.CropBoxActive = (crop == "on");
                    if (wantCropBox)
                    {
                        // The crop box's min and max are in the view's own space; the
                        // requested corners are model coordinates.
                        Transform inverse = planToModel.Inverse;
                        // The box keeps the view's own transform, and inverse.OfPoint turns the
                        // model corners into view space. With an origin at (10, 0, 0) ft, a model
                        // min x of 12 ft becomes a view min x of 2 ft.
                        view.CropBox = new BoundingBoxXYZ
                        {
                            Transform = planToModel,
                            Min = inverse.OfPoint(cropMin),
                            Max = inverse.OfPoint(cropMax)
                        };
                    }
                    if (wantRange)
                    {
                        PlanViewRange pvr = plan.GetViewRange();
                        double[] pending = { rangeFt[0], rangeFt[1], rangeFt[2], rangeFt[3] };
                        for (int i = 0; i < RangePlanes.Length; i++)
                        {
                            // Every plane is pinned to the view's own level before its offset is
                            // set, so the offsets are heights above that level. RangePlanes and
                            // pending share the order top, cut, bottom, depth.
                            pvr.SetLevelId(RangePlanes[i], level.Id);
                            pvr.SetOffset(RangePlanes[i], pending[i]);
                        }
                        // The edited PlanViewRange is a separate object and changes nothing until
                        // SetViewRange writes it back.
                        plan.SetViewRange(pvr);
                    }
                    // Regenerating first lets the read back see the values just written.
                    _doc.Regenerate();
                    readback = ReadBackExtents(view, plan, level, info, crop, min, max,
                        range, wantScope, wantCropBox, wantRange, alsoAppliesTo, fidelity,
                        warnings, out List<string> mismatches);
                    // Any mismatch throws inside the try, so the catch rolls back every aspect
                    // written in this call, not only the one that failed.
                    if (mismatches.Count > 0)
                        throw new InvalidOperationException(
                            "READBACK_MISMATCH: " + string.Join("; ", mismatches)
                            + ". The whole set_view_extents call was rolled back.");
                    t.Commit();
                }
                catch (Exception) { t.RollBack(); throw; }
            }

            sw.Stop();
            // readback holds the values measured from the model, and fidelity holds one row per
            // compared field.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "elementIds", new[] { viewId } },
                { "txn", TxnViewExtents },
                { "ms", sw.ElapsedMilliseconds },
                { "warnings", warnings },
                { "viewId", view.Id.GetValue() },
                { "viewName", SafeName(view) },
                { "readback", readback },
                { "fidelity", fidelity }
            };
        }

        /// <summary>
        /// Re-measure everything the write asked for, in millimetres for lengths. Lengths
        /// compare within the length tolerance; ids and the crop state compare exactly. A
        /// value that does not read back is a mismatch.
        /// </summary>
        private object ReadBackExtents(View view, ViewPlan plan, Level planLevel,
            ViewGraphicsRequestInfo info, string crop, double[] min, double[] max,
            ViewRangeMm range, bool wantScope, bool wantCropBox, bool wantRange,
            List<string> alsoAppliesTo, List<RevitMCPCommandSet.Utils.FidelityRow> rows, List<string> warnings, out List<string> mismatches)
        {
            var bad = new List<string>();
            string id = view.Id.GetValue().ToString();

            // Compares ordinally. A null actual is a mismatch and appears as "nothing" in the
            // message.
            void Text(string field, string requested, string actual)
            {
                bool equal = string.Equals(requested, actual, StringComparison.Ordinal);
                rows.Add(new RevitMCPCommandSet.Utils.FidelityRow { ElementId = id, Field = field,
                    Requested = requested, Actual = actual, Ok = equal });
                if (!equal) bad.Add(field + " written '" + requested + "', read back '" + (actual ?? "nothing") + "'");
            }

            // Advisory lengths: the crop box depth of a plan follows its view range, so the
            // depth axis may legitimately differ. Reported, never a rollback.
            void Length(string field, double requestedMm, double actualFeet, bool advisory)
            {
                // Converts the read-back feet to millimetres and requires WriteFidelity.Compare to
                // return Match for a length. Each row also keeps the raw feet in RawInternal.
                double actualMm = Mm(actualFeet);
                bool exact = RevitMCPCommandSet.Utils.WriteFidelity.Compare(
                        RevitMCPCommandSet.Utils.FidelityQuantity.Length, requestedMm, actualMm, null)
                    == RevitMCPCommandSet.Utils.CompareOutcome.Match;
                rows.Add(new RevitMCPCommandSet.Utils.FidelityRow { ElementId = id, Field = field,
                    Requested = requestedMm, Actual = actualMm, Unit = "mm", RawInternal = actualFeet, Ok = exact });
                if (exact) return;
                string detail = field + " written " + RevitMCPCommandSet.Utils.WriteFidelity.Invariant(requestedMm)
                    + " mm, read back " + RevitMCPCommandSet.Utils.WriteFidelity.Invariant(actualMm) + " mm";
                // An advisory length that differs goes only to warnings, so it never triggers a
                // rollback.
                if (advisory)
                    warnings.Add(detail + " (a plan view's crop depth follows its view range, so Revit kept its own z).");
                else
                    bad.Add(detail);
            }

            // ---- scope box: by id, with the name behind it ----------------------------
            ElementId scopeId = view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId();
            // Read through the same parameter that was written, then resolved to an element, so
            // both id and name can be reported.
            Element scopeEl = scopeId != null && scopeId != ElementId.InvalidElementId ? _doc.GetElement(scopeId) : null;
            if (wantScope)
            {
                // The value is compared in the form it was requested. With scopeBoxId, the trimmed
                // id text is compared; otherwise the name is compared exactly as sent.
                if (!string.IsNullOrWhiteSpace(info.ScopeBoxId))
                    Text("ScopeBoxId", info.ScopeBoxId.Trim(), scopeEl != null ? scopeEl.Id.GetValue().ToString() : null);
                else
                    Text("ScopeBoxName", info.ScopeBoxName, scopeEl == null ? null : SafeName(scopeEl));
            }

            // ---- crop active ----------------------------------------------------------
            bool? cropOn = null;
            // Crop state is read from two places, CropBoxActive and the VIEWER_CROP_REGION integer
            // parameter. Either can stay null when it does not read.
            try { cropOn = view.CropBoxActive; } catch { }
            int? cropParameter = null;
            try
            {
                Parameter p = view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION);
                if (p != null && p.HasValue) cropParameter = p.AsInteger();
            }
            catch { }
            if (crop != null)
            {
                // Both carriers are checked: the View property and the 'Crop View' parameter.
                var advisories = new List<string>();
                // CropActiveFailures gets the requested state and both readings, and it fills
                // advisories separately. The row's Actual comes from CropBoxActive alone.
                List<string> cropFail = RevitMCPCommandSet.Utils.ViewExtentRules.CropActiveFailures(crop == "on", cropOn, cropParameter, advisories);
                string actual = cropOn == null ? null : (cropOn.Value ? "on" : "off");
                rows.Add(new RevitMCPCommandSet.Utils.FidelityRow { ElementId = id, Field = "CropBoxActive",
                    Requested = crop, Actual = actual, Ok = cropFail.Count == 0 });
                if (cropFail.Count > 0)
                    bad.Add("CropBoxActive written '" + crop + "', read back: " + string.Join(", ", cropFail));
                foreach (string a in advisories)
                    warnings.Add("CropBoxActive: " + a + " (the 'Crop View' parameter did not read; the verdict rests on View.CropBoxActive).");
            }

            // ---- crop box, model axes -------------------------------------------------
            object cropReadback = null;
            if (wantCropBox)
            {
                BoundingBoxXYZ cb = view.CropBox;
                // Corners are mapped back to model space through the box transform, so they
                // compare against the model coordinates that were requested.
                XYZ lo = cb.Transform.OfPoint(cb.Min), hi = cb.Transform.OfPoint(cb.Max);
                Length("CropBox.min.x", min[0], lo.X, false);
                Length("CropBox.min.y", min[1], lo.Y, false);
                // z is advisory on both corners, so a depth that differs only warns.
                Length("CropBox.min.z", min[2], lo.Z, true);
                Length("CropBox.max.x", max[0], hi.X, false);
                Length("CropBox.max.y", max[1], hi.Y, false);
                Length("CropBox.max.z", max[2], hi.Z, true);
                cropReadback = new { min = new[] { Mm(lo.X), Mm(lo.Y), Mm(lo.Z) },
                    max = new[] { Mm(hi.X), Mm(hi.Y), Mm(hi.Z) } };
            }

            // ---- view range -----------------------------------------------------------
            object rangeReadback = null;
            if (wantRange)
            {
                PlanViewRange pvr = plan.GetViewRange();
                // Values in millimetres, in RangePlanes order. Value is never null here, because
                // all four were required before the transaction.
                double?[] written = { range.Top, range.CutPlane, range.Bottom, range.ViewDepth };
                var actualMm = new double[RangePlanes.Length];
                for (int i = 0; i < RangePlanes.Length; i++)
                {
                    string field = "ViewRange." + RevitMCPCommandSet.Utils.ViewExtentRules.RangePlanes[i];
                    ElementId ownerLevel = pvr.GetLevelId(RangePlanes[i]);
                    // A plane measured from another level is a mismatch even when its offset
                    // matches, because the same number would then mean a different height.
                    if (ownerLevel != planLevel.Id)
                        bad.Add(field + " is measured from level "
                            + (ownerLevel == null ? "none" : ownerLevel.GetValue().ToString())
                            + ", not the view's level " + planLevel.Id.GetValue());
                    double feet = pvr.GetOffset(RangePlanes[i]);
                    actualMm[i] = Mm(feet);
                    Length(field, written[i].Value, feet, false);
                }
                rangeReadback = new { top = actualMm[0], cut_plane = actualMm[1],
                    bottom = actualMm[2], view_depth = actualMm[3],
                    relative_to_level_id = planLevel.Id.GetValue().ToString() };
            }

            mismatches = bad;
            // Reports the values read from the model, not the request. also_applies_to appears
            // only for a range write on a primary view with dependents.
            return new
            {
                scope_box_id = scopeEl != null ? scopeEl.Id.GetValue().ToString() : null,
                scope_box_name = scopeEl == null ? null : SafeName(scopeEl),
                crop_active = cropOn == null ? null : (cropOn.Value ? "on" : "off"),
                crop_box = cropReadback,
                view_range = rangeReadback,
                also_applies_to = wantRange && alsoAppliesTo.Count > 0 ? alsoAppliesTo : null
            };
        }

        /// <summary>Scope boxes in this document: by id when one is given, by name otherwise; a
        /// name that names more than one box is refused.</summary>
        private Element ResolveScopeBox(ViewGraphicsRequestInfo info)
        {
            // Scope boxes are the non-type elements of OST_VolumeOfInterest. Up to 20 are listed
            // in every error, so the caller can retry with a real name or id.
            List<Element> boxes = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList();

            string listed = boxes.Count > 0
                ? "Scope boxes in this document (first " + Math.Min(20, boxes.Count) + "): "
                  + string.Join(", ", boxes.Take(20).Select(b => "'" + SafeName(b) + "' (" + b.Id.GetValue() + ")"))
                : "This document has no scope boxes.";

            // An id takes precedence over a name. A non-numeric id, or an id that is not one of
            // the scope boxes, throws even when a matching name was also given.
            if (!string.IsNullOrWhiteSpace(info.ScopeBoxId))
            {
                long wanted;
                if (!long.TryParse(info.ScopeBoxId.Trim(), out wanted))
                    throw new ArgumentException("scopeBoxId '" + info.ScopeBoxId + "' is not a number. " + listed);
                Element hit = boxes.FirstOrDefault(b => b.Id.GetValue() == wanted);
                if (hit == null)
                    throw new ArgumentException("No scope box has id " + wanted + ". " + listed);
                return hit;
            }

            // The name match is exact and case-sensitive, with no case-insensitive fallback as
            // templates have. An absent name compares against names that cannot be read.
            List<Element> named = boxes.Where(b => string.Equals(SafeName(b), info.ScopeBoxName, StringComparison.Ordinal)).ToList();
            if (named.Count == 1) return named[0];
            if (named.Count > 1)
                throw new ArgumentException(
                    "scope box name '" + info.ScopeBoxName + "' is ambiguous: ids "
                    + string.Join(", ", named.Select(b => b.Id.GetValue()))
                    + ". Send scopeBoxId.");
            throw new ArgumentException("No scope box is named '" + info.ScopeBoxName + "'. " + listed);
        }

        /// <summary>
        /// A view template controls the properties it manages. This does not refuse the
        /// write; it makes the consequence impossible to miss in the tool result.
        /// </summary>
        private void WarnIfTemplated(View view, List<string> warnings, string consequence)
        {
            // Any failure while reading the template is swallowed, so a warning never blocks the
            // action it accompanies.
            try
            {
                if (view.ViewTemplateId == null || view.ViewTemplateId == ElementId.InvalidElementId) return;
                Element t = _doc.GetElement(view.ViewTemplateId);
                // Falls back to the raw template id when the template element does not resolve.
                string name = t != null ? t.Name : view.ViewTemplateId.GetValue().ToString();
                warnings.Add("View '" + SafeName(view) + "' has the view template '" + name
                    + "' applied. " + consequence + " - Revit hands control of every property a "
                    + "template manages to that template. If a change here appears to do nothing, "
                    + "this is why. Remove the template, or edit it instead of the view.");
            }
            catch { }
        }

        // ---- resolution and parsing ----------------------------------------------------

        private List<BuiltInCategory> RequireCategories(ViewGraphicsRequestInfo info, string action)
        {
            if (info.CategoryNames == null || info.CategoryNames.Count == 0)
                throw new ArgumentException(
                    action + " requires categoryNames, e.g. [\"OST_DuctCurves\", \"OST_DuctFitting\"]. "
                    + "There is deliberately no all-categories mode: a document carries several hundred "
                    + "categories and a blanket change to all of them is never what anyone means.");
            // Blank names are dropped, so ["", "OST_Walls"] yields only walls. An all-blank list
            // yields an empty list, which each caller then refuses because no category resolves.
            return info.CategoryNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(ParseCategory).ToList();
        }

        /// <summary>
        /// Resolve the target view by id, or the active view when none is given.
        /// </summary>
        private View ResolveView(string viewId)
        {
            if (string.IsNullOrWhiteSpace(viewId))
            {
                View av = _doc.ActiveView;
                if (av == null) throw new InvalidOperationException("No viewId was given and there is no active view to fall back on.");
                return av;
            }

            long wanted;
            if (!long.TryParse(viewId.Trim(), out wanted))
                throw new ArgumentException("viewId '" + viewId + "' is not a number.");

            // The message distinguishes an id that names no element from one that names an element
            // which is not a View.
            Element el = _doc.GetElement(NewElementId(wanted));
            View v = el as View;
            if (v == null)
                throw new ArgumentException("Element " + wanted + " is not a View" + (el == null ? " (no element with that id exists)" : "") + ".");
            return v;
        }

        /// <summary>
        /// Resolve the view template to apply. Templates only: handing a view's own id here
        /// would let an agent "apply" one view's configuration onto another, which is a
        /// different (and much more destructive) operation.
        /// </summary>
        private View ResolveTemplate(ViewGraphicsRequestInfo info)
        {
            List<View> templates = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate)
                .ToList();

            // An id takes precedence over a name and must match a template. The id of an ordinary
            // view is refused, because only templates are searched.
            if (!string.IsNullOrWhiteSpace(info.TemplateId))
            {
                long wanted;
                if (!long.TryParse(info.TemplateId.Trim(), out wanted))
                    throw new ArgumentException("templateId '" + info.TemplateId + "' is not a number.");
                View byId = templates.FirstOrDefault(v => v.Id.GetValue() == wanted);
                if (byId == null)
                    throw new ArgumentException(
                        "No view TEMPLATE with id " + wanted + ". Available: " + TemplateList(templates));
                return byId;
            }

            if (!string.IsNullOrWhiteSpace(info.TemplateName))
            {
                string want = info.TemplateName.Trim();
                // An exact match is tried first, and a case-insensitive match counts only when
                // none is exact. "mech plan" would find "Mech Plan" only if no template is
                // literally "mech plan".
                List<View> exact = templates.Where(v => string.Equals(SafeName(v), want, StringComparison.Ordinal)).ToList();
                List<View> folded = exact.Count > 0
                    ? exact
                    : templates.Where(v => string.Equals(SafeName(v), want, StringComparison.OrdinalIgnoreCase)).ToList();
                if (folded.Count == 0)
                    throw new ArgumentException("No view template named '" + want + "'. Available: " + TemplateList(templates));
                if (folded.Count > 1)
                    throw new ArgumentException(
                        folded.Count + " templates are named '" + want + "' (ids "
                        + string.Join(", ", folded.Select(v => v.Id.GetValue().ToString())) + "). Pass templateId to say which.");
                return folded[0];
            }

            throw new ArgumentException(
                "apply_template requires templateId or templateName. Available: " + TemplateList(templates));
        }

        /// <summary>
        /// Resolve a system-type name across both piping and mechanical system types. A
        /// name that matches more than one type is a hard error: guessing which one the
        /// caller meant is how a discipline rule silently lands on the wrong system.
        /// </summary>
        private ResolvedSystemType ResolveSystemType(string want,
            List<PipingSystemType> pipingTypes, List<MechanicalSystemType> mechTypes)
        {
            // Exact matches from both kinds are counted together, and case folding is tried only
            // when there are none. A name shared by a piping type and a mechanical type is
            // therefore refused either way.
            List<PipingSystemType> exactPipes = pipingTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.Ordinal)).ToList();
            List<MechanicalSystemType> exactMechs = mechTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.Ordinal)).ToList();

            List<PipingSystemType> pipes = exactPipes;
            List<MechanicalSystemType> mechs = exactMechs;
            if (exactPipes.Count + exactMechs.Count == 0)
            {
                pipes = pipingTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase)).ToList();
                mechs = mechTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            int total = pipes.Count + mechs.Count;
            if (total == 0)
            {
                throw new ArgumentException(
                    "No piping or mechanical system type named '" + want + "'. Candidates: "
                    + SystemTypeCandidateList(pipingTypes, mechTypes));
            }
            if (total > 1)
            {
                var names = pipes.Select(t => "'" + SafeName(t) + "' (piping, id " + t.Id.GetValue() + ")")
                    .Concat(mechs.Select(t => "'" + SafeName(t) + "' (mechanical, id " + t.Id.GetValue() + ")"));
                throw new ArgumentException(
                    total + " system types are named '" + want + "': " + string.Join(", ", names)
                    + ". Pass the exact name of the one meant, or rename one in Revit.");
            }

            // Exactly one type is left at this point, so when it is not piping it is the single
            // mechanical match.
            if (pipes.Count == 1)
            {
                PipingSystemType pt = pipes[0];
                return new ResolvedSystemType
                {
                    Element = pt,
                    Name = SafeName(pt),
                    Kind = "piping",
                    Bip = BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
                    FullCategories = PipingFilterCategories
                };
            }
            MechanicalSystemType mt = mechs[0];
            return new ResolvedSystemType
            {
                Element = mt,
                Name = SafeName(mt),
                Kind = "mechanical",
                Bip = BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
                FullCategories = MechanicalFilterCategories
            };
        }

        private static string SystemTypeCandidateList(List<PipingSystemType> pipingTypes,
            List<MechanicalSystemType> mechTypes)
        {
            // Candidates are sorted ordinally and capped at 40, so errors stay short in documents
            // with many system types.
            var names = pipingTypes.Select(t => "'" + SafeName(t) + "' (piping)")
                .Concat(mechTypes.Select(t => "'" + SafeName(t) + "' (mechanical)"))
                .OrderBy(n => n, StringComparer.Ordinal)
                .Take(40)
                .ToList();
            return names.Count == 0 ? "(this document defines no piping or mechanical system types)" : string.Join(", ", names);
        }

        private ParameterFilterElement FindFilterByName(string name)
        {
            // Returns the first filter whose name matches exactly, case-sensitively, or null when
            // there is none. Both the plan and the write rely on this one lookup.
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => string.Equals(SafeName(f), name, StringComparison.Ordinal));
        }

        /// <summary>
        /// The first solid drafting fill pattern, for painting filter surface overrides.
        /// </summary>
        private FillPatternElement FindSolidFillPattern()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f =>
                {
                    // A pattern whose definition cannot be read is skipped. Solid fills that are
                    // not drafting patterns are not chosen.
                    try
                    {
                        FillPattern fp = f.GetFillPattern();
                        return fp != null && fp.IsSolidFill && fp.Target == FillPatternTarget.Drafting;
                    }
                    catch { return false; }
                });
        }

        private static string TemplateList(List<View> templates)
        {
            // Sorted by name and capped at 25 entries, each shown with its id so a caller can pass
            // templateId.
            if (templates.Count == 0) return "(this document has no view templates)";
            return string.Join(", ", templates.OrderBy(SafeName)
                .Take(25)
                .Select(v => "'" + SafeName(v) + "' (" + v.Id.GetValue() + ")"));
        }

        /// <summary>
        /// The document's category for a built-in category, or null when it is absent.
        /// </summary>
        private Category SafeCategory(BuiltInCategory bic)
        {
            // A throwing GetCategory is treated as absent too, so callers deal only with null.
            try { return Category.GetCategory(_doc, bic); }
            catch { return null; }
        }

        private object TemplateIdOf(View v)
        {
            try
            {
                // Returned as a boxed long or null, so it serialises as a number or as null.
                return (v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId)
                    ? (object)v.ViewTemplateId.GetValue()
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolve a category name an agent supplied. The accepted form is the
        /// BuiltInCategory enum name (OST_DuctCurves, OST_MechanicalEquipment, ...),
        /// matched case-insensitively. Localised display names are not accepted.
        /// </summary>
        private static BuiltInCategory ParseCategory(string name)
        {
            BuiltInCategory parsed;
            // Enum.TryParse also accepts numeric text, so IsDefined refuses a number that matches
            // no member. "ost_walls" parses because case is ignored.
            if (!Enum.TryParse((name ?? string.Empty).Trim(), true, out parsed) || !Enum.IsDefined(typeof(BuiltInCategory), parsed))
                throw new ArgumentException(
                    "Unknown category '" + name + "'. Category names are BuiltInCategory values, e.g. "
                    + "OST_DuctCurves, OST_DuctFitting, OST_DuctTerminal, OST_MechanicalEquipment, "
                    + "OST_PipeCurves, OST_Walls, OST_Furniture, OST_StructuralFraming.");
            return parsed;
        }

        /// <summary>
        /// Parse an agent-supplied colour. Null/blank means "leave that channel alone",
        /// which is how one call can change the line colour without also flattening the
        /// surface pattern colour. A malformed value throws rather than silently becoming
        /// black.
        /// </summary>
        private static Color ParseHex(string hex, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            string h = hex.Trim();
            // "#FF8000" gives Color(255, 128, 0). "FF80" fails the length check, and "GG0000"
            // fails the hex parse.
            if (h.StartsWith("#")) h = h.Substring(1);
            if (h.Length != 6)
                throw new ArgumentException(fieldName + " must be a 6-digit hex colour like \"#RRGGBB\" or \"RRGGBB\"; got '" + hex + "'.");
            byte r, g, b;
            if (!byte.TryParse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out r)
                || !byte.TryParse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out g)
                || !byte.TryParse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b))
            {
                throw new ArgumentException(fieldName + " '" + hex + "' is not valid hex.");
            }
            return new Color(r, g, b);
        }

        /// <summary>Format a colour as #RRGGBB for the results list (null-safe).</summary>
        private static string HexOf(Color c)
        {
            try
            {
                if (c == null || !c.IsValid) return null;
                // X2 gives two upper-case hex digits, so a colour requested as "#ff8000" is
                // reported and compared as "#FF8000".
                return "#" + c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");
            }
            catch { return null; }
        }

        private static ElementId NewElementId(long value)
        {
            return new ElementId(value);
        }

        private static string SafeName(Element el)
        {
            // A Name getter that throws yields null, which callers show, sort and compare as a
            // missing name.
            try { return el.Name; }
            catch { return null; }
        }

        /// <summary>
        /// Returns false on timeout. Execute may still be running then and fill Result later.
        /// </summary>
        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _resetEvent.WaitOne(timeoutMilliseconds);
        }

        public string GetName()
        {
            return "Manage View Graphics";
        }
    }
}
