/*
 * Registers the assistant dockable pane and the idle and sync handlers at startup, builds the
 * ribbon on the first Idling event, and removes the same handlers at shutdown. The ribbon is built
 * from the UIApplication that the Idling event passes as its sender. Tabs, panels and buttons are
 * looked up before they are created, so repeated calls reuse existing items. Button icons are
 * drawn from WPF path markup, and the update button's text follows UpdateCenter change events
 * through the UI dispatcher.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using revit_mcp_plugin.Chat;
using revit_mcp_plugin.Licensing;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Revit外部应用程序入口点
    /// 负责插件启动时的初始化工作：
    /// - 创建功能区选项卡和面板
    /// - 注册功能区按钮
    /// </summary>
    public class Application : IExternalApplication
    {
        // ⚡ Boolean 确保功能区只创建一次
        private bool ribbonCreated = false;

        public Result OnStartup(UIControlledApplication application)
        {
            // This check stops a second registration of the same pane id from being attempted.
            if (!DockablePane.PaneIsRegistered(ChatPane.Id))
                application.RegisterDockablePane(ChatPane.Id, "BelviLin Assistant", new ChatPane());
            // The ribbon is not built here; OnIdle builds it once an Idling event supplies a
            // UIApplication. OnShutdown removes all three handlers added here.
            application.Idling += OnIdle;
            application.Idling += BelviLin.CleanViewSession.Cleanup;
            application.ControlledApplication.DocumentSynchronizingWithCentral += BelviLin.CleanViewSession.Synchronizing;
            return Result.Succeeded;
        }

        private void OnIdle(object sender, IdlingEventArgs args)
        {
            var uiApp = sender as UIApplication;
            // A sender that is not a UIApplication ends the handler, so both the ribbon build and
            // the license idle work are skipped for that tick.
            if (uiApp == null) return;
            // The flag is set only after CreateRibbon returns, so if CreateRibbon throws, the flag
            // stays false and the next idle tick tries the build again.
            if (!ribbonCreated)
            {
                CreateRibbon(uiApp, "BelviLin");
                ribbonCreated = true;
            }
            // License idle work runs on every idle tick, and any exception it throws is discarded
            // inside the handler.
            try { LicenseAccess.OnIdle(uiApp); } catch { }
        }


        /// <summary>
        /// 创建功能区
        /// </summary>
        private void CreateRibbon(UIApplication application, string ribbonName)
        {
            // This variable is assigned further down and captured by the UpdateCenter.Changed
            // handler, which rewrites the button's text and tooltip.
            PushButton update = null;
            try
            {
                // ⚡ 步骤1: 创建选项卡（已存在则跳过） ⚡
                application.CreateRibbonTab(ribbonName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // 选项卡已存在
            }

            // Annotate is requested before Prepare, so on a fresh tab the Annotate panel is
            // created first.
            RibbonPanel ribbonPanelAnnotate = GetPanel(application, ribbonName, "Annotate");
            RibbonPanel ribbonPanelPrepare = GetPanel(application, ribbonName, "Prepare");
            // The last argument is WPF path markup in a 32 by 32 unit space, which CreateIcon
            // scales down to each icon size.
            Add(ribbonPanelPrepare, "CreateTemplateCommand", "Create\nTemplate", "Create a clean project template from a separate RVT copy.", "1. Save the source project, then analyze the cleanup plan.\n2. Choose a new working RVT; the source is preserved.\n3. Review and create the clean copy.\n4. Use Revit Save As Template to save the RTE.\n\nLibrary definitions and units are verified before saving. In-place families require a Source Library archive.", "M6,4 L21,4 L27,10 L27,28 L6,28 Z M21,4 L21,10 L27,10 M11,15 L22,15 M11,20 L22,20");

            Add(ribbonPanelAnnotate, "DimensionPlanCommand", "Dimension\nPlan", "Dimension wall centers, core centers, core faces or wall faces.", "1. Open a floor, area, reflected ceiling or structural plan with straight walls.\n2. Draw a closed boundary using straight detail lines styled dimensionit.\n3. Choose a project dimension type, wall reference, row spacing and room-name option.\n4. Review the scope, then choose Create dimensions.\n\nThe window includes an illustrated dimensionit guide.\n\nCurved and diagonal walls are skipped.", "M5,8 L27,8 M7,5 L7,11 M25,5 L25,11 M9,17 L23,17 L23,26 L9,26 Z M13,17 L13,26");
            Add(ribbonPanelAnnotate, "FixTextWrapCommand", "Fix Text\nWrap", "Repair broken words, missing fonts and near-straight leaders.", "1. Select text notes, or leave nothing selected for the active view.\n2. Choose font, width and leader options.\n3. Select Review changes, then Apply repairs.\n\nShared text types and groups can affect other views; review their scope.", "M5,7 L27,7 M5,13 L22,13 M5,19 L16,19 M24,16 L28,20 L24,24 M28,20 L20,20 M5,25 L13,25");
            var ribbonPanelView = GetPanel(application, ribbonName, "View");
            Add(ribbonPanelView, "CleanViewCommand", "Print\nPreview", "Toggle temporary visibility immediately. Assign a shortcut with KS for frequent use.", "Run to preview; run again to restore view settings. No setup window opens.\n\nRecommended: press KS, search Print Preview, choose unused keys, then Assign.\n\nOnly view visibility is temporary. Model edits and deletions remain. Finish existing temporary modes first. This is a visibility preview, not Revit print-layout preview.", "M4,16 C10,5 22,5 28,16 C22,27 10,27 4,16 Z M12,16 A4,4 0 1 0 20,16 A4,4 0 1 0 12,16 M24,3 L24,9 M21,6 L27,6");
            Add(ribbonPanelView, "CopyFiltersCommand", "Copy\nFilters", "Copy view filters and their graphic settings.", "1. Choose a source view or view template.\n2. Select the filters to copy.\n3. Choose the target view, template or project views.\n\nCopied filters keep their source order. Unrelated target filters are retained.", "M5,5 L20,5 L20,21 L5,21 Z M11,25 L26,25 L26,10 M9,10 L16,10 M9,15 L16,15");
            Add(ribbonPanelView, "Grids2DCommand", "Grids\n2D", "Use view-specific extents at both ends of each grid.", "1. Open the view you want to adjust.\n2. Select grids, or leave nothing selected to use all visible grids.\n3. Run the tool, then adjust the 2D ends in this view.", "M7,4 L7,28 M17,4 L17,28 M27,4 L27,28 M4,10 L29,10 M4,22 L29,22");
            Add(ribbonPanelView, "Grids3DCommand", "Grids\n3D", "Restore model extents at both ends of each grid.", "1. Open a view containing grids.\n2. Select grids, or leave nothing selected to use all visible grids.\n3. Run the tool to switch both ends back to 3D extents.", "M16,3 L28,10 L28,23 L16,30 L4,23 L4,10 Z M4,10 L16,17 L28,10 M16,17 L16,30 M10,6 L22,13 M10,27 L10,14");

            var ribbonPanelAnalysis = GetPanel(application, ribbonName, "Analysis");
            Add(ribbonPanelAnalysis, "ShadowDiagramCommand", "Shadow\nDiagram", "Compare existing, proposed and additional shadows.", "1. Set the project location and prepare Existing and Proposed plan views.\n2. Choose the date, times, source views and closed property boundary.\n3. Choose region types and resolution, then Run.\n\nTimes use the project location. Results are sampled estimates; finer resolution takes longer.", "M4,26 L28,26 L18,18 L10,18 Z M10,18 L10,10 L18,10 L18,18 M24,5 L24,11 M21,8 L27,8");
            Add(ribbonPanelAnalysis, "SunViewCommand", "Sun\nView", "Create 3D views facing the sun at selected times.", "1. Set the project location.\n2. Choose a date and times, for example 09:00, 12:00, 15:00.\n3. Select Create views.\n\nTimes use the project location. Night-time entries are skipped.", "M11,16 A5,5 0 1 0 21,16 A5,5 0 1 0 11,16 M16,3 L16,7 M16,25 L16,29 M3,16 L7,16 M25,16 L29,16 M6,6 L9,9 M23,23 L26,26 M6,26 L9,23 M23,9 L26,6");

            // Each GetPanel call returns the existing panel of that name, so running the builder
            // again adds no duplicate panels.
            RibbonPanel panel = GetPanel(application, ribbonName, "Family");
            Add(panel, "ConvertFaceBasedCommand", "Convert\nFace Based", "Convert eligible hosted families to face-based hosting.", "1. Choose the loaded families to convert.\n2. Review the placements and dependent elements that will be deleted.\n3. Confirm Delete and convert, or cancel to skip that family.\n\nConversion removes existing placements. To save an RFA afterward, use Edit Family > Save As.", "M5,5 L15,5 L15,15 L5,15 Z M17,17 L27,17 L27,27 L17,27 Z M20,6 L27,6 L27,13 M24,10 L27,13 L30,10 M12,26 L5,26 L5,19");

            var assistant = GetPanel(application, ribbonName, "Assistant");
            // The prefix override points this button at the Chat namespace instead of the default
            // BelviLin one.
            Add(assistant, "OpenChatCommand", "BelviLin\nAssistant", "Open BelviLin Assistant for GPT chat and Claude.", "1. Choose GPT or Claude in the panel.\n2. Connect your own account using the provider login.\n3. Describe the task and review requested model changes.\n\nUse Stop or Ctrl+C to interrupt the active provider.", "M4,5 L28,5 L28,22 L15,22 L8,28 L8,22 L4,22 Z M9,12 L23,12 M9,17 L19,17", "revit_mcp_plugin.Chat.");
            // This panel has the same name as the tab and holds the account and update buttons.
            var account = GetPanel(application, ribbonName, "BelviLin");
            Add(account, "LicenseCommand", "Account &\nLicense", "Sign in to Autodesk and manage your BelviLin license.", "1. Sign in with the Autodesk account used in Revit.\n2. Check your license or redeem a publisher code.\n3. The BelviLin product name stays the same for every account.", "M16,4 A6,6 0 1 0 16,16 A6,6 0 1 0 16,4 M5,28 L5,24 C5,16 27,16 27,24 L27,28 Z");
            update = Add(account, "UpdateCommand", "About &\nUpdates", "View the installed version, developer and BelviLin updates.", "1. Open About & Updates and select Check again.\n2. If an update is available, select Download update.\n3. Save your work, stop assistant sessions and select Open Setup.\n\nClose all Revit windows before installing.", "M26,12 A11,11 0 1 0 26,22 M26,4 L26,12 L18,12 M16,10 L16,17 L21,20");
            // The dispatcher of the thread building the ribbon is captured so that ribbon edits
            // made by the Changed handler are queued onto that thread, whichever thread raises the
            // event.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // A state of "available" or "ready" changes the label to "Update Available", and any
            // other state restores "About & Updates". Nothing is queued once the dispatcher has
            // begun shutting down.
            UpdateCenter.Changed += () => { if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(new Action(() => { update.ItemText = UpdateCenter.State == "available" || UpdateCenter.State == "ready" ? "Update\nAvailable" : "About &\nUpdates"; update.ToolTip = "BelviLin 0.3.1. " + UpdateCenter.Message; })); };
            // The check starts after the handler is subscribed, so a change raised by this check
            // reaches the button.
            UpdateCenter.CheckAsync();
        }

        /// <summary>
        /// Returns the first panel on the tab whose name matches, and creates a new panel only when
        /// none exists.
        /// </summary>
        private static RibbonPanel GetPanel(UIApplication application, string ribbonName, string name) { return application.GetRibbonPanels(ribbonName).FirstOrDefault(p=>p.Name==name) ?? application.CreateRibbonPanel(ribbonName, name); }
        /// <summary>
        /// Button names are prefixed with "BELVILIN_". The lookup uses the same prefix to detect a
        /// button that already exists.
        /// </summary>
        private static PushButton Add(RibbonPanel panel, string command, string title, string hint, string steps, string path, string prefix = "revit_mcp_plugin.BelviLin.") { PushButton existing = panel.GetItems().OfType<PushButton>().FirstOrDefault(b => b.Name == "BELVILIN_" + command); return existing ?? (PushButton)panel.AddItem(CreateButton(command, title, hint, steps, path, prefix)); }

        /// <summary>
        /// The command class is resolved in the executing assembly as prefix plus command. For
        /// example, "ConvertFaceBasedCommand" becomes
        /// "revit_mcp_plugin.BelviLin.ConvertFaceBasedCommand". The same path produces both the 32
        /// pixel large image and the 16 pixel small image.
        /// </summary>
        private static PushButtonData CreateButton(string command, string title, string hint, string steps, string path, string prefix = "revit_mcp_plugin.BelviLin.")
        {
            PushButtonData data = new PushButtonData("BELVILIN_" + command, title, Assembly.GetExecutingAssembly().Location, prefix + command) { ToolTip = hint, LongDescription = steps, LargeImage = CreateIcon(path, 32), Image = CreateIcon(path, 16) };
            // Only the update and license buttons get this availability class, which Revit
            // consults to decide when they are enabled.
            if (command == "UpdateCommand" || command == "LicenseCommand") data.AvailabilityClassName = "revit_mcp_plugin.BelviLin.UpdateAvailable";
            return data;
        }

        private static BitmapSource CreateIcon(string path, int size)
        {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Scaling by size / 32 maps the 32 unit path onto the target bitmap; for a 16
                // pixel icon the factor is 0.5.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(246, 246, 242)), null, new System.Windows.Rect(0, 0, 32, 32), 5, 5);
                // The stroke is widened for small icons: 2.0 units at 16 pixels scales to 1 pixel,
                // while 1.5 units at 32 pixels stays 1.5 pixels.
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(53, 76, 59)), size == 16 ? 2.0 : 1.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse(path));
                dc.Pop();
            }
            // At 96 DPI, one drawing unit equals one pixel, so the scaled drawing fills exactly
            // size by size pixels.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap immutable, so it can be shared with the ribbon as a
            // finished image.
            bitmap.Freeze();
            return bitmap;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // The steps run in order, and the first exception silently skips all the remaining
            // steps in this block. The socket service in the finally block is disposed in every
            // case.
            try
            {
                UpdateCenter.Dispose();
                application.Idling -= OnIdle;
                LicenseClient.Shared.Dispose();
                application.Idling -= BelviLin.CleanViewSession.Cleanup;
                application.ControlledApplication.DocumentSynchronizingWithCentral -= BelviLin.CleanViewSession.Synchronizing;
                BelviLin.CleanViewSession.Shutdown();
                ChatPane.View.Dispose();
            }
            catch { }
            finally { SocketService.Instance.Dispose(); }
            // Succeeded is returned whether or not the cleanup steps above completed.
            return Result.Succeeded;
        }
    }
}
