using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RevitMCPCommandSet.Models.Views;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Services.Views
{
    /// <summary>
    /// manage_view_graphics — per-view VISIBILITY AND GRAPHIC OVERRIDES (templates,
    /// hiding categories, colouring a discipline).
    ///
    /// WHY A FILTER AND NOT ONLY CATEGORY OVERRIDES
    ///   Two different intents can be served, and they are NOT interchangeable, so the
    ///   tool must not guess between them:
    ///     - CATEGORY overrides (override_category) paint EVERY object of a category in
    ///       the view. That is the tool for whole-discipline recolouring and hiding.
    ///     - A FILTER (filter_override) paints only the objects that match a RULE — here,
    ///       their system type — and leaves every other element in those categories at
    ///       its own appearance: ParameterFilterElement + ElementParameterFilter +
    ///       AddFilter + SetFilterOverrides.
    ///
    /// WHY PIPING AND MECHANICAL ARE KEPT TO THEMSELVES
    ///   A piping system type is matched through the pipe system type parameter over
    ///   the piping categories, a mechanical one through the duct system type parameter
    ///   over the mechanical categories. Each filter is checked with
    ///   AllRuleParametersApplicable before anything is written, so a pipe cannot be
    ///   recoloured by a ductwork request or vice versa.
    ///
    /// WHY A SURFACE COLOUR NEEDS A FILL PATTERN
    ///   A surface colour without a pattern has no visible effect, so filter_override
    ///   sets a solid drafting fill pattern with it and refuses when the document has
    ///   none, rather than silently producing an invisible result. Projection (line)
    ///   colour needs no fill pattern and is set independently.
    ///
    /// WHY SET_VISIBILITY IS HONEST ABOUT WHAT CANNOT BE HIDDEN
    ///   A category the view cannot hide is reported as skipped, never as changed.
    ///
    /// WHY TEMPLATED VIEWS ARE WARNED ABOUT
    ///   A view template controls every property it manages. Refusing outright would
    ///   make this tool useless on any serious project, where templates are the norm,
    ///   so a templated view is surfaced in warnings[]. Only filter_override refuses
    ///   it, because filters on such a view belong to the template.
    /// </summary>
    public class ManageViewGraphicsEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        // Transaction names identify this tool's own history. Each action is its own
        // named entry in Revit's undo stack, so one change — a graphic override or a
        // filter — can be undone without also reverting whatever was drawn before it.
        private const string TxnOverride = "MCP:manage_view_graphics/override_category";
        private const string TxnVisibility = "MCP:manage_view_graphics/set_visibility";
        private const string TxnTemplate = "MCP:manage_view_graphics/apply_template";
        private const string TxnReset = "MCP:manage_view_graphics/reset_overrides";
        private const string TxnFilterOverride = "MCP:manage_view_graphics/filter_override";

        // Categories a piping system filter is built over. Only those that are also
        // filterable in the document are used (see FilterOverride).
        private static readonly BuiltInCategory[] PipingFilterCategories =
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_FlexPipeCurves
        };

        // Categories a mechanical system filter is built over. Deliberately NOT a
        // subset of PipingFilterCategories — see the class doc comment.
        private static readonly BuiltInCategory[] MechanicalFilterCategories =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_FlexDuctCurves
        };

        // Read inside Execute() from the UIApplication Revit passes in — the handler
        // must NOT hold a cached UIDocument/Document across events.
        private UIApplication _uiApp;
        private UIDocument _uiDoc => _uiApp.ActiveUIDocument;
        private Document _doc => _uiDoc.Document;

        /// <summary>
        /// Resets the completion signal to allow reuse of this handler instance.
        /// Called by ExternalEventExecutorService before each Raise() to prevent
        /// a stale signal from a previous execution from short-circuiting WaitForCompletion.
        /// </summary>
        public void ResetCompletion()
        {
            _resetEvent.Reset();
        }

        /// <summary>All parameters for the current request.</summary>
        public ViewGraphicsRequestInfo RequestData { get; private set; }

        /// <summary>Result returned to the socket thread, or an error envelope.</summary>
        public object Result { get; private set; }

        public void SetParameters(ViewGraphicsRequestInfo data)
        {
            RequestData = data;
            _resetEvent.Reset();
        }

        public void Execute(UIApplication uiapp)
        {
            _uiApp = uiapp;
            var sw = Stopwatch.StartNew();
            var warnings = new List<string>();
            // Stays null for read-only actions; set as soon as a transaction starts so
            // the error envelope still names it when something inside it throws.
            string txnStarted = null;

            try
            {
                var info = RequestData ?? new ViewGraphicsRequestInfo();
                var action = (info.Action ?? string.Empty).Trim().ToLowerInvariant();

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
                    default:
                        // An unknown action is a hard error, never a silent no-op.
                        throw new ArgumentException(
                            $"Unknown action '{info.Action}'. Valid actions are: list_templates, apply_template, " +
                            "override_category, set_visibility, list_overrides, reset_overrides, filter_override.");
                }
            }
            catch (Exception ex)
            {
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
                _resetEvent.Set();
            }
        }

        // ---------------------------------------------------------------------
        // action: list_templates
        // ---------------------------------------------------------------------

        /// <summary>
        /// Every view TEMPLATE (View.IsTemplate == true) in the document, by id and
        /// name. Templates are ordinary View elements, which is why this is a scan over
        /// views rather than a category query.
        /// </summary>
        private object ListTemplates(Stopwatch sw, List<string> warnings)
        {
            var templates = new FilteredElementCollector(_doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v.IsTemplate)
                .OrderBy(v => SafeName(v))
                .Select(v => (object)new Dictionary<string, object>
                {
                    ["id"] = v.Id.GetValue(),
                    ["name"] = SafeName(v),
                    ["viewType"] = v.ViewType.ToString()
                })
                .ToList();

            if (templates.Count == 0)
            {
                warnings.Add("This document contains no view templates. apply_template has nothing to apply - " +
                             "graphics must be set per view with override_category / set_visibility, which does not " +
                             "carry across to other views.");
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

        // ---------------------------------------------------------------------
        // action: list_overrides
        // ---------------------------------------------------------------------

        private object ListOverrides(ViewGraphicsRequestInfo info, Stopwatch sw, List<string> warnings)
        {
            var view = ResolveView(info.ViewId);
            WarnIfTemplated(view, warnings, "Reported overrides may be the TEMPLATE's, not this view's own");

            // An explicit category list is required. Walking every category in the
            // document and returning the "interesting" ones would be a heuristic.
            List<BuiltInCategory> requested = (info.CategoryNames != null && info.CategoryNames.Count > 0)
                ? info.CategoryNames.Select(ParseCategory).ToList()
                : new List<BuiltInCategory>();

            if (requested.Count == 0)
            {
                throw new ArgumentException(
                    "list_overrides requires categoryNames. There is deliberately no all-categories mode: a Revit " +
                    "document carries several hundred categories, almost all at defaults, and dumping them would bury " +
                    "the handful that matter.");
            }

            var rows = new List<object>();

            foreach (var bic in requested)
            {
                Category cat = SafeCategory(bic);
                if (cat == null)
                {
                    warnings.Add($"Category '{bic}' is not present in this document - skipped.");
                    continue;
                }

                OverrideGraphicSettings ogs = null;
                try
                {
                    ogs = view.GetCategoryOverrides(cat.Id);
                }
                catch (Exception ex)
                {
                    warnings.Add($"Overrides for '{cat.Name}' could not be read: {ex.Message}");
                    continue;
                }

                bool hidden;
                try
                {
                    hidden = view.GetCategoryHidden(cat.Id);
                }
                catch
                {
                    hidden = false;
                }

                // Colours are reported as "#RRGGBB", or null when the override does not
                // set one (a new OverrideGraphicSettings() returns Color.Invalid for
                // every colour, which must read as "not set", not as black).
                rows.Add(new Dictionary<string, object>
                {
                    ["categoryName"] = cat.Name,
                    ["categoryId"] = cat.Id.GetValue(),
                    ["hidden"] = hidden,
                    ["halftone"] = ogs?.Halftone ?? false,
                    ["transparency"] = ogs?.Transparency,
                    ["projectionLineWeight"] = ogs?.ProjectionLineWeight,
                    ["projectionLineColor"] = HexOf(ogs?.ProjectionLineColor),
                    ["surfaceForegroundPatternColor"] = HexOf(ogs?.SurfaceForegroundPatternColor)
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
                ["categories"] = rows
            };
        }

        // ---------------------------------------------------------------------
        // action: apply_template
        // ---------------------------------------------------------------------

        private object ApplyTemplate(ViewGraphicsRequestInfo info, Stopwatch sw,
                                     List<string> warnings, ref string txnStarted)
        {
            var view = ResolveView(info.ViewId);

            // The template is resolved by templateId or templateName among the views
            // with IsTemplate == true, the same set list_templates reports.
            View template = ResolveTemplate(info);

            if (view.IsTemplate)
            {
                throw new ArgumentException(
                    $"View '{SafeName(view)}' is itself a template. A template cannot have a template applied to it.");
            }

            warnings.Add(
                "Applying a view template takes CONTROL of every property the template manages. Overrides set on " +
                "this view by hand - or by override_category earlier in this session - may be replaced and can no " +
                "longer be changed per-view while the template is applied. That is Revit's behaviour, not this " +
                "tool's.");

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
                        templateId = template.Id.GetValue(),
                        templateName = SafeName(template)
                    }
                };
            }

            using (var t = new Transaction(_doc, TxnTemplate))
            {
                t.Start();
                txnStarted = TxnTemplate;
                try
                {
                    // Assigning a template that is not actually a template throws from
                    // inside Revit; ResolveTemplate() has already verified IsTemplate.
                    view.ViewTemplateId = template.Id;
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { view.Id.GetValue().ToString() },
                ["txn"] = TxnTemplate,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["appliedTemplateName"] = SafeName(template)
            };
        }

        // ---------------------------------------------------------------------
        // action: override_category
        // ---------------------------------------------------------------------

        private object OverrideCategories(ViewGraphicsRequestInfo info, Stopwatch sw,
                                          List<string> warnings, ref string txnStarted)
        {
            var view = ResolveView(info.ViewId);
            var cats = RequireCategories(info, "override_category");

            // Validate every value BEFORE taking the transaction. A bad string should
            // fail the whole call immediately rather than leave a partial application.
            // `lineColor` and `surfaceColor` are both parsed just below, only when requested.
            Color lineColorValue, surfaceColorValue;

            if (info.Transparency.HasValue && (info.Transparency.Value < 0 || info.Transparency.Value > 100))
            {
                throw new ArgumentException(
                    $"transparency must be 0-100 (Revit's own scale, 0 = opaque, 100 = invisible); got " +
                    $"{info.Transparency.Value}. Out-of-range values are refused rather than clamped - a clamp would " +
                    $"silently draw something different from what was asked for.");
            }
            if (info.LineWeight.HasValue && (info.LineWeight.Value < 1 || info.LineWeight.Value > 16))
            {
                throw new ArgumentException(
                    $"lineWeight must be 1-16 (Revit's own scale); got {info.LineWeight.Value}. Refused rather than " +
                    $"clamped, for the same reason as transparency.");
            }

            lineColorValue = ParseHex(info.LineColor, "lineColor");
            surfaceColorValue = ParseHex(info.SurfaceColor, "surfaceColor");

            // A call with no override at all would be a transaction that changes
            // nothing and reports success - refused as a no-op.
            if (lineColorValue == null && surfaceColorValue == null &&
                info.Halftone == null && info.Transparency == null && info.LineWeight == null)
            {
                throw new ArgumentException(
                    "override_category was given no override to apply. Pass at least one of lineColor, surfaceColor, " +
                    "halftone, transparency, lineWeight. A call that changes nothing would otherwise report success.");
            }

            WarnIfTemplated(view, warnings, "Overrides set here may be IGNORED or immediately replaced by the template");

            var applied = new List<string>();
            var skipped = new List<string>();
            var resolved = new List<Category>();

            foreach (var bic in cats)
            {
                Category cat = SafeCategory(bic);
                if (cat == null)
                {
                    skipped.Add($"{bic} (not present in this document)");
                    continue;
                }
                resolved.Add(cat);
                applied.Add(cat.Name);
            }

            if (resolved.Count == 0)
            {
                throw new ArgumentException(
                    $"None of the requested categories exist in this document: {string.Join(", ", skipped)}. " +
                    "Nothing was changed.");
            }
            if (skipped.Count > 0)
            {
                warnings.Add($"{skipped.Count} category/categories were skipped: {string.Join(", ", skipped)}.");
            }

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
                        viewTemplateId = TemplateIdOf(view),
                        categories = applied,
                        lineColor = info.LineColor,
                        surfaceColor = info.SurfaceColor,
                        halftone = info.Halftone,
                        transparency = info.Transparency,
                        lineWeight = info.LineWeight
                    }
                };
            }

            var done = new List<string>();
            var errors = new List<string>();

            using (var t = new Transaction(_doc, TxnOverride))
            {
                t.Start();
                txnStarted = TxnOverride;
                try
                {
                    foreach (var cat in resolved)
                    {
                        try
                        {
                            // Start from the category's current override, so any
                            // property this call does not set keeps its value.
                            var settings = view.GetCategoryOverrides(cat.Id) ?? new OverrideGraphicSettings();

                            if (lineColorValue != null)
                            {
                                // Projection lines (what you see) and cut lines (what
                                // you see where sectioned and cut through) are both set;
                                // a duct or pipe system is the same object on the plan
                                // and in a section, so colouring one and not the other
                                // is never the intent.
                                settings.SetProjectionLineColor(lineColorValue);
                                settings.SetCutLineColor(lineColorValue);
                            }

                            if (surfaceColorValue != null)
                            {
                                settings.SetSurfaceForegroundPatternColor(surfaceColorValue);
                                settings.SetCutForegroundPatternColor(surfaceColorValue);
                            }

                            if (info.Halftone.HasValue) settings.SetHalftone(info.Halftone.Value);
                            if (info.Transparency.HasValue) settings.SetSurfaceTransparency(info.Transparency.Value);
                            if (info.LineWeight.HasValue)
                            {
                                settings.SetProjectionLineWeight(info.LineWeight.Value);
                                settings.SetCutLineWeight(info.LineWeight.Value);
                            }

                            view.SetCategoryOverrides(cat.Id, settings);
                            done.Add(cat.Name);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"{cat.Name}: {ex.Message}");
                        }
                    }

                    if (done.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "No category could be overridden. Nothing was committed. First failures: " +
                            string.Join(" | ", errors.Take(3)));
                    }
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            if (errors.Count > 0)
            {
                warnings.Add(
                    $"{errors.Count} category/categories could NOT be overridden and are unchanged on this view: " +
                    $"{string.Join(" | ", errors.Take(10))}.");
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["elementIds"] = new[] { view.Id.GetValue().ToString() },
                ["txn"] = TxnOverride,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["overridden"] = done,
                ["failed"] = errors.Count
            };
        }

        // ---------------------------------------------------------------------
        // action: set_visibility
        // ---------------------------------------------------------------------

        private object SetVisibility(ViewGraphicsRequestInfo info, Stopwatch sw,
                                     List<string> warnings, ref string txnStarted)
        {
            var view = ResolveView(info.ViewId);
            var cats = RequireCategories(info, "set_visibility");

            bool? visible = info.Visible;
            if (visible == null)
            {
                // There is no default direction for a visibility toggle: guessing
                // "hide" would silently make a discipline disappear.
                throw new ArgumentException(
                    "set_visibility requires `visible` (true = show, false = hide). There is no default: guessing " +
                    "which way a visibility toggle should go is how a whole discipline disappears off a drawing " +
                    "nobody meant to change.");
            }
            bool makeVisible = visible.Value;

            WarnIfTemplated(view, warnings, "Visibility set here may be IGNORED if the template controls V/G overrides");

            var resolved = new List<Category>();
            var skipped = new List<string>();

            foreach (var bic in cats)
            {
                Category cat = SafeCategory(bic);
                if (cat == null)
                {
                    skipped.Add($"{bic} (not present)");
                    continue;
                }

                // Some categories cannot be hidden in a given view, and hiding them
                // throws; reporting them as skipped names the real constraint.
                if (!makeVisible)
                {
                    bool canBeHidden = true;
                    try { canBeHidden = view.CanCategoryBeHidden(cat.Id); }
                    catch { canBeHidden = true; }

                    if (!canBeHidden)
                    {
                        skipped.Add($"{cat.Name} (cannot be hidden in this view)");
                        continue;
                    }
                }

                resolved.Add(cat);
            }

            if (resolved.Count == 0)
            {
                throw new ArgumentException(
                    $"No requested category could be changed: {string.Join(", ", skipped)}. Nothing was changed.");
            }
            if (skipped.Count > 0)
            {
                warnings.Add($"{skipped.Count} skipped: {string.Join(", ", skipped)}.");
            }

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
                        visible = makeVisible,
                        categories = resolved.Select(c => c.Name).ToList()
                    }
                };
            }

            var done = new List<string>();
            var errors = new List<string>();

            using (var t = new Transaction(_doc, TxnVisibility))
            {
                t.Start();
                txnStarted = TxnVisibility;
                try
                {
                    foreach (var cat in resolved)
                    {
                        try
                        {
                            view.SetCategoryHidden(cat.Id, !makeVisible);
                            done.Add(cat.Name);
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"{cat.Name}: {ex.Message}");
                        }
                    }

                    if (done.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "No category's visibility could be changed. Nothing was committed. First failures: " +
                            string.Join(" | ", errors.Take(3)));
                    }
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            if (errors.Count > 0)
            {
                warnings.Add($"{errors.Count} unchanged: {string.Join(" | ", errors.Take(10))}.");
            }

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
                ["visible"] = makeVisible,
                ["changed"] = done,
                ["failed"] = errors.Count
            };
        }

        // ---------------------------------------------------------------------
        // action: reset_overrides
        // ---------------------------------------------------------------------

        private object ResetOverrides(ViewGraphicsRequestInfo info, Stopwatch sw,
                                      List<string> warnings, ref string txnStarted)
        {
            var view = ResolveView(info.ViewId);
            var cats = RequireCategories(info, "reset_overrides");

            WarnIfTemplated(view, warnings, "A reset here may be immediately re-applied by the template");

            var resolved = new List<Category>();
            foreach (var bic in cats)
            {
                Category cat = SafeCategory(bic);
                if (cat != null) resolved.Add(cat);
            }
            if (resolved.Count == 0)
            {
                throw new ArgumentException(
                    "None of the requested categories exist in this document.");
            }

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
                        reset = resolved.Select(c => c.Name).ToList()
                    }
                };
            }

            var done = new List<string>();
            using (var t = new Transaction(_doc, TxnReset))
            {
                t.Start();
                txnStarted = TxnReset;
                try
                {
                    // A brand-new OverrideGraphicSettings carries no override at all,
                    // so assigning it removes the view-specific override. Hidden state
                    // is left alone: reset_overrides clears GRAPHIC overrides, while
                    // set_visibility is the tool for unhiding a category.
                    foreach (var cat in resolved)
                    {
                        view.SetCategoryOverrides(cat.Id, new OverrideGraphicSettings());
                        done.Add(cat.Name);
                    }
                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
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
                ["reset"] = done
            };
        }

        // ---------------------------------------------------------------------
        // action: filter_override
        // ---------------------------------------------------------------------

        private object FilterOverride(ViewGraphicsRequestInfo info, Stopwatch sw,
                                      List<string> warnings, ref string txnStarted)
        {
            var view = ResolveView(info.ViewId);

            // Filters on a templated view are controlled by the template, not the
            // view. Refuse up front and name the template so the caller knows what
            // to change instead.
            if (view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId)
            {
                var template = _doc.GetElement(view.ViewTemplateId);
                string templateName = (template == null) ? $"{view.ViewTemplateId.GetValue()}" : SafeName(template);
                throw new InvalidOperationException(
                    $"View '{SafeName(view)}' has the view template '{templateName}' applied. Filters are controlled by the template, not the view - filter_override refuses to write a filter here. Use apply_template to change which template is applied, or edit the template's own filters directly.");
            }

            // ---- Validate every value before any write. ----
            if (info.SystemTypeNames == null || info.SystemTypeNames.Count == 0)
            {
                throw new ArgumentException(
                    "filter_override requires systemTypeNames, e.g. [\"Sanitary\", \"Sanitary 2\"] or [\"Supply Air\"]. " +
                    "Each name is matched against this document's piping and mechanical system types.");
            }

            if (info.Transparency.HasValue && (info.Transparency.Value < 0 || info.Transparency.Value > 100))
            {
                throw new ArgumentException(
                    $"transparency must be 0-100 (Revit's own scale, 0 = opaque, 100 = invisible); got " +
                    $"{info.Transparency.Value}. Out-of-range values are refused rather than clamped - a clamp would " +
                    $"silently draw something different from what was asked for.");
            }
            if (info.LineWeight.HasValue && (info.LineWeight.Value < 1 || info.LineWeight.Value > 16))
            {
                throw new ArgumentException(
                    $"lineWeight must be 1-16 (Revit's own scale); got {info.LineWeight.Value}. Refused rather than " +
                    $"clamped, for the same reason as transparency.");
            }

            Color lineColorValue = ParseHex(info.LineColor, "lineColor");
            Color surfaceColorValue = ParseHex(info.SurfaceColor, "surfaceColor");

            if (lineColorValue == null && surfaceColorValue == null &&
                info.Halftone == null && info.Transparency == null && info.LineWeight == null)
            {
                throw new ArgumentException(
                    "filter_override was given no override to apply. Pass at least one of lineColor, surfaceColor, " +
                    "halftone, transparency, lineWeight. A call that changes nothing would otherwise report success.");
            }

            // A surface colour needs a fill pattern to paint it with (see the class doc
            // comment); found BEFORE the transaction so a missing one is refused as a
            // clean error rather than starting a write it could not finish.
            FillPatternElement solidFill = null;
            if (surfaceColorValue != null)
            {
                solidFill = FindSolidFillPattern();
                if (solidFill == null)
                {
                    throw new InvalidOperationException(
                        "surfaceColor was requested but this document has no solid drafting fill pattern to paint it " +
                        "with. Nothing was changed.");
                }
            }

            // ---- Resolve every system type ONCE, outside the transaction. ----
            var pipingTypes = new FilteredElementCollector(_doc)
                .OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
            var mechTypes = new FilteredElementCollector(_doc)
                .OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();

            var filterableIds = new HashSet<long>(
                ParameterFilterUtilities.GetAllFilterableCategories().Select(id => id.GetValue()));

            var targets = new List<SystemFilterTarget>();
            foreach (var rawName in info.SystemTypeNames)
            {
                if (string.IsNullOrWhiteSpace(rawName))
                {
                    throw new ArgumentException("systemTypeNames contains a blank entry.");
                }

                var resolved = ResolveSystemType(rawName.Trim(), pipingTypes, mechTypes);

                // Keep only this system's own categories that are actually filterable
                // in this document.
                var cats = resolved.FullCategories
                    .Where(bic => filterableIds.Contains(new ElementId(bic).GetValue()))
                    .ToList();

                if (cats.Count == 0)
                {
                    throw new ArgumentException(
                        $"None of the categories for '{resolved.Name}' ({resolved.Kind}) are filterable in this " +
                        "document, per ParameterFilterUtilities.GetAllFilterableCategories(). Nothing was changed.");
                }

                var catIds = cats.Select(bic => new ElementId(bic)).ToList();

                var categoryNames = cats.Select(bic =>
                {
                    Category cat = SafeCategory(bic);
                    return cat != null ? cat.Name : bic.ToString();
                }).ToList();

                // Checking applicability up front is far kinder than waiting for
                // Revit's own refusal mid-transaction, and it names the exact
                // parameter and categories involved.
                var probeFilter = new ElementParameterFilter(
                    ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(resolved.Bip), resolved.Element.Id));
                bool applicable;
                try
                {
                    applicable = ParameterFilterElement.AllRuleParametersApplicable(
                        _doc, catIds, probeFilter);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Could not check whether {resolved.Bip} is filterable across " +
                        $"{string.Join(", ", categoryNames)} for '{resolved.Name}': {ex.Message}");
                }
                if (!applicable)
                {
                    throw new InvalidOperationException(
                        $"The system-type parameter {resolved.Bip} is not applicable across every category it needs " +
                        $"to be ({string.Join(", ", categoryNames)}) for '{resolved.Name}'. Revit refuses to build " +
                        $"this filter as requested; nothing was changed.");
                }

                targets.Add(new SystemFilterTarget
                {
                    SystemTypeName = resolved.Name,
                    SystemTypeId = resolved.Element.Id,
                    Kind = resolved.Kind,
                    CategoryIds = catIds,
                    CategoryNames = categoryNames,
                    Filter = probeFilter,
                    FilterName = $"MCP {resolved.Name}"
                });
            }

            if (info.DryRun)
            {
                var previews = new List<object>();
                foreach (var target in targets)
                {
                    var existing = FindFilterByName(target.FilterName);
                    bool alreadyApplied = existing != null && view.IsFilterApplied(existing.Id);
                    previews.Add(new Dictionary<string, object>
                    {
                        ["systemTypeName"] = target.SystemTypeName,
                        ["systemTypeId"] = target.SystemTypeId.GetValue(),
                        ["systemKind"] = target.Kind,
                        ["existingFilterId"] = existing?.Id.GetValue(),
                        ["alreadyOnView"] = alreadyApplied,
                        ["categories"] = target.CategoryNames
                    });
                }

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
                        filters = previews
                    }
                };
            }

            var filters = new List<object>();
            using (var t = new Transaction(_doc, TxnFilterOverride))
            {
                t.Start();
                txnStarted = TxnFilterOverride;
                try
                {
                    foreach (var target in targets)
                    {
                        var filter = FindFilterByName(target.FilterName);
                        bool created = false;
                        if (filter == null)
                        {
                            // A ParameterFilterElement lives in the DOCUMENT, not in
                            // any view: Create() adds the filter, it does NOT apply it
                            // to anything. A filter that already carries this tool's
                            // name is reused with its rules left exactly as they are.
                            filter = ParameterFilterElement.Create(
                                _doc, target.FilterName, target.CategoryIds, target.Filter);
                            created = true;
                        }
                        else
                        {
                            warnings.Add(
                                $"Filter '{target.FilterName}' already existed; its existing rules were used as-is and " +
                                $"only its view overrides were changed.");
                        }

                        bool wasApplied = view.IsFilterApplied(filter.Id);
                        bool addedToView = false;
                        if (!wasApplied)
                        {
                            view.AddFilter(filter.Id);
                            addedToView = true;
                        }

                        // Start from this view's current override for this filter
                        // rather than from a blank one — otherwise a later call setting
                        // only lineColor would silently reset transparency/halftone/
                        // lineWeight back to Revit defaults.
                        OverrideGraphicSettings settings =
                            view.GetFilterOverrides(filter.Id) ?? new OverrideGraphicSettings();

                        if (lineColorValue != null)
                        {
                            // Projection (what you see) and cut (what you see where
                            // sectioned and cut through) are both set: an element is
                            // the same object on the plan and in a section, so
                            // colouring one and not the other is never the intent.
                            settings.SetProjectionLineColor(lineColorValue);
                            settings.SetCutLineColor(lineColorValue);
                        }

                        if (surfaceColorValue != null)
                        {
                            // Surface AND cut fill, each with the solid fill pattern so
                            // the colour is actually drawn.
                            settings.SetSurfaceForegroundPatternId(solidFill.Id);
                            settings.SetSurfaceForegroundPatternColor(surfaceColorValue);
                            settings.SetCutForegroundPatternId(solidFill.Id);
                            settings.SetCutForegroundPatternColor(surfaceColorValue);
                        }

                        if (info.Halftone.HasValue) settings.SetHalftone(info.Halftone.Value);
                        if (info.Transparency.HasValue) settings.SetSurfaceTransparency(info.Transparency.Value);
                        if (info.LineWeight.HasValue)
                        {
                            settings.SetProjectionLineWeight(info.LineWeight.Value);
                            settings.SetCutLineWeight(info.LineWeight.Value);
                        }

                        view.SetFilterOverrides(filter.Id, settings);

                        filters.Add(new Dictionary<string, object>
                        {
                            ["systemTypeName"] = target.SystemTypeName,
                            ["systemTypeId"] = target.SystemTypeId.GetValue(),
                            ["systemKind"] = target.Kind,
                            ["filterId"] = filter.Id.GetValue(),
                            ["filterName"] = target.FilterName,
                            ["created"] = created,
                            ["addedToView"] = addedToView,
                            ["categories"] = target.CategoryNames
                        });
                    }

                    t.Commit();
                }
                catch (Exception)
                {
                    t.RollBack();
                    throw;
                }
            }

            sw.Stop();
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["txn"] = TxnFilterOverride,
                ["ms"] = sw.ElapsedMilliseconds,
                ["warnings"] = warnings,
                ["viewId"] = view.Id.GetValue(),
                ["viewName"] = SafeName(view),
                ["filters"] = filters
            };
        }

        // =====================================================================
        // Shared helpers
        // =====================================================================

        /// <summary>
        /// A view with a view template has the properties that template manages
        /// controlled by it, so changes made on the view may appear to do nothing.
        /// Surfacing it is the mitigation; refusing would make this tool useless on
        /// any serious project.
        /// </summary>
        private void WarnIfTemplated(View view, List<string> warnings, string consequence)
        {
            try
            {
                if (view.ViewTemplateId == null || view.ViewTemplateId == ElementId.InvalidElementId)
                {
                    return;
                }
                var tmpl = _doc.GetElement(view.ViewTemplateId);
                string name = tmpl != null ? tmpl.Name : view.ViewTemplateId.GetValue().ToString();
                warnings.Add(
                    $"View '{SafeName(view)}' has the view template '{name}' applied. {consequence} - Revit hands " +
                    $"control of every property a template manages to that template. If a change here appears to do " +
                    $"nothing, this is why. Remove the template, or edit it instead of the view.");
            }
            catch
            {
                // Never let a template probe turn a working call into a failure.
            }
        }

        private List<BuiltInCategory> RequireCategories(ViewGraphicsRequestInfo info, string action)
        {
            if (info.CategoryNames == null || info.CategoryNames.Count == 0)
            {
                throw new ArgumentException(
                    $"{action} requires categoryNames, e.g. [\"OST_DuctCurves\", \"OST_DuctFitting\"]. There is " +
                    "deliberately no all-categories mode: a document carries several hundred categories and a blanket " +
                    "change to all of them is never what anyone means.");
            }
            return info.CategoryNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(ParseCategory).ToList();
        }

        /// <summary>Null/empty viewId means "the active view".</summary>
        private View ResolveView(string viewId)
        {
            if (string.IsNullOrWhiteSpace(viewId))
            {
                var active = _doc.ActiveView;
                if (active == null)
                {
                    throw new InvalidOperationException("No viewId was given and there is no active view to fall back on.");
                }
                return active;
            }

            if (!long.TryParse(viewId.Trim(), out long value))
            {
                throw new ArgumentException($"viewId '{viewId}' is not a number.");
            }

            var el = _doc.GetElement(NewElementId(value));
            var view = el as View;
            if (view == null)
            {
                throw new ArgumentException(
                    $"Element {value} is not a View" + (el == null ? " (no element with that id exists)" : "") + ".");
            }
            return view;
        }

        /// <summary>Resolve a view TEMPLATE by id or by name. Templates are Views with IsTemplate == true.</summary>
        private View ResolveTemplate(ViewGraphicsRequestInfo info)
        {
            var templates = new FilteredElementCollector(_doc)
                .OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();

            if (!string.IsNullOrWhiteSpace(info.TemplateId))
            {
                if (!long.TryParse(info.TemplateId.Trim(), out long id))
                {
                    throw new ArgumentException($"templateId '{info.TemplateId}' is not a number.");
                }
                var byId = templates.FirstOrDefault(v => v.Id.GetValue() == id);
                if (byId == null)
                {
                    throw new ArgumentException(
                        $"No view TEMPLATE with id {id}. Available: {TemplateList(templates)}");
                }
                return byId;
            }

            if (!string.IsNullOrWhiteSpace(info.TemplateName))
            {
                var want = info.TemplateName.Trim();
                // Exact (case-SENSITIVE) first: names differing only in case may be
                // genuinely different templates, and a case-insensitive tie between
                // them would silently apply the wrong one.
                var exact = templates.Where(v => string.Equals(SafeName(v), want, StringComparison.Ordinal)).ToList();
                var matches = exact.Count > 0
                    ? exact
                    : templates.Where(v => string.Equals(SafeName(v), want, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0)
                {
                    throw new ArgumentException(
                        $"No view template named '{want}'. Available: {TemplateList(templates)}");
                }
                if (matches.Count > 1)
                {
                    throw new ArgumentException(
                        $"{matches.Count} templates are named '{want}' (ids " +
                        $"{string.Join(", ", matches.Select(v => v.Id.GetValue().ToString()))}). Pass templateId to say which.");
                }
                return matches[0];
            }

            throw new ArgumentException(
                "apply_template requires templateId or templateName. Available: " + TemplateList(templates));
        }

        private static string TemplateList(List<View> templates)
        {
            if (templates.Count == 0) return "(this document has no view templates)";
            return string.Join(", ", templates.OrderBy(SafeName).Take(25)
                .Select(v => $"'{SafeName(v)}' ({v.Id.GetValue()})"));
        }

        /// <summary>Category.GetCategory throws for a BuiltInCategory the document does not define.</summary>
        private Category SafeCategory(BuiltInCategory bic)
        {
            try
            {
                return Category.GetCategory(_doc, bic);
            }
            catch
            {
                return null;
            }
        }

        private object TemplateIdOf(View v)
        {
            try
            {
                return (v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId)
                    ? (object)v.ViewTemplateId.GetValue() : null;
            }
            catch
            {
                return null;
            }
        }

        // --- filter_override helpers ---

        private class ResolvedSystemType
        {
            public Element Element;
            public string Name;
            public string Kind;
            public BuiltInParameter Bip;
            public BuiltInCategory[] FullCategories;
        }

        private class SystemFilterTarget
        {
            public string SystemTypeName;
            public ElementId SystemTypeId;
            public string Kind;
            public List<ElementId> CategoryIds;
            public List<string> CategoryNames;
            public ElementFilter Filter;
            public string FilterName;
        }

        private ResolvedSystemType ResolveSystemType(
            string want,
            List<PipingSystemType> pipingTypes,
            List<MechanicalSystemType> mechTypes)
        {
            var exactPiping = pipingTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.Ordinal)).ToList();
            var exactMech = mechTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.Ordinal)).ToList();

            var pipingMatches = exactPiping;
            var mechMatches = exactMech;
            if (pipingMatches.Count + mechMatches.Count == 0)
            {
                pipingMatches = pipingTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase)).ToList();
                mechMatches = mechTypes.Where(t => string.Equals(SafeName(t), want, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            int count = pipingMatches.Count + mechMatches.Count;
            if (count == 0)
            {
                throw new ArgumentException(
                    $"No piping or mechanical system type named '{want}'. Candidates: {SystemTypeCandidateList(pipingTypes, mechTypes)}");
            }
            if (count > 1)
            {
                var all = pipingMatches.Select(t => $"'{SafeName(t)}' (piping, id {t.Id.GetValue()})")
                    .Concat(mechMatches.Select(t => $"'{SafeName(t)}' (mechanical, id {t.Id.GetValue()})"));
                throw new ArgumentException(
                    $"{count} system types are named '{want}': {string.Join(", ", all)}. Pass the exact name of the " +
                    $"one meant, or rename one in Revit.");
            }

            if (pipingMatches.Count == 1)
            {
                var pt = pipingMatches[0];
                return new ResolvedSystemType
                {
                    Element = pt,
                    Name = SafeName(pt),
                    Kind = "piping",
                    Bip = BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
                    FullCategories = PipingFilterCategories
                };
            }

            var mt = mechMatches[0];
            return new ResolvedSystemType
            {
                Element = mt,
                Name = SafeName(mt),
                Kind = "mechanical",
                Bip = BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
                FullCategories = MechanicalFilterCategories
            };
        }

        /// <summary>
        /// A compact candidate list for an unknown name — names the piping and
        /// mechanical options this document actually has, so the caller does not have
        /// to go and discover them with a separate, uncapped listing call.
        /// </summary>
        private static string SystemTypeCandidateList(
            List<PipingSystemType> pipingTypes, List<MechanicalSystemType> mechTypes)
        {
            var names = pipingTypes.Select(t => $"'{SafeName(t)}' (piping)")
                .Concat(mechTypes.Select(t => $"'{SafeName(t)}' (mechanical)"))
                .OrderBy(n => n, StringComparer.Ordinal)
                .Take(40)
                .ToList();
            return names.Count > 0
                ? string.Join(", ", names)
                : "(this document defines no piping or mechanical system types)";
        }

        private ParameterFilterElement FindFilterByName(string name)
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .FirstOrDefault(f => string.Equals(SafeName(f), name, StringComparison.Ordinal));
        }

        /// <summary>
        /// A solid drafting fill pattern, located by its own IsSolidFill flag rather
        /// than by name, since a project can rename it. It must be a DRAFTING target
        /// pattern; a model-target solid pattern is not used. Null when the document
        /// has none, which the caller turns into a clear refusal rather than an
        /// unexplained invisibility.
        /// </summary>
        private FillPatternElement FindSolidFillPattern()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f =>
                {
                    try
                    {
                        var fp = f.GetFillPattern();
                        return fp != null && fp.IsSolidFill && fp.Target == FillPatternTarget.Drafting;
                    }
                    catch
                    {
                        return false;
                    }
                });
        }

        /// <summary>
        /// Parse a BuiltInCategory name. Accepts the exact enum name
        /// ("OST_DuctCurves") case-insensitively; an unknown name is a hard error
        /// naming valid examples rather than a silent skip.
        /// </summary>
        private static BuiltInCategory ParseCategory(string name)
        {
            BuiltInCategory bic;
            if (!Enum.TryParse((name ?? string.Empty).Trim(), ignoreCase: true, result: out bic) ||
                !Enum.IsDefined(typeof(BuiltInCategory), bic))
            {
                throw new ArgumentException(
                    $"Unknown category '{name}'. Category names are BuiltInCategory values, e.g. OST_DuctCurves, " +
                    $"OST_DuctFitting, OST_DuctTerminal, OST_MechanicalEquipment, OST_PipeCurves, OST_Walls, " +
                    $"OST_Furniture, OST_StructuralFraming.");
            }
            return bic;
        }

        /// <summary>
        /// Parse "#RRGGBB" / "RRGGBB" into a Revit Color. Returns null for blank
        /// input ("not requested"), throws ArgumentException for a malformed value.
        /// </summary>
        private static Color ParseHex(string hex, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;

            var h = hex.Trim();
            if (h.StartsWith("#")) h = h.Substring(1);

            if (h.Length != 6)
            {
                throw new ArgumentException(
                    $"{fieldName} must be a 6-digit hex colour like \"#RRGGBB\" or \"RRGGBB\"; got '{hex}'.");
            }

            byte r, g, b;
            if (!byte.TryParse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) ||
                !byte.TryParse(h.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) ||
                !byte.TryParse(h.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
            {
                throw new ArgumentException($"{fieldName} '{hex}' is not valid hex.");
            }

            return new Color(r, g, b);
        }

        /// <summary>"#RRGGBB", or null when the colour was not set (a new OverrideGraphicSettings() returns Color.Invalid).</summary>
        private static string HexOf(Color c)
        {
            try
            {
                if (c == null || !c.IsValid) return null;
                return "#" + c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>ElementId constructor boilerplate.</summary>
        private static ElementId NewElementId(long value)
        {
            return new ElementId(value);
        }

        /// <summary>Element.Name can throw; never let a listing fail on it.</summary>
        private static string SafeName(Element el)
        {
            try { return el.Name; } catch { return null; }
        }

        // --- IWaitableExternalEventHandler ---
        private readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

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
