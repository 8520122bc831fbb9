/*
 * Hosts a chat web page in a WPF user control that Revit docks as a pane, showing either a remote
 * site's start page or a local folder mapped onto a virtual host. The constructor builds a grid
 * with the web view under a text overlay and subscribes to link, sign-in and theme events.
 * OnLoaded starts the web view once, and UpdateView decides on every state change whether the
 * overlay or the page is visible. Navigation handlers keep the view on allowed origins, switch to
 * the bundled page when the served page fails or times out, and record whether the current
 * document is trusted for the host object. Process-failure handlers reload, probe or rebuild the
 * view, and Shutdown unhooks everything on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Core;
using revit_mcp_plugin.Gardetec.Updates;
using revit_mcp_plugin.UI;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// Gardetec's dockable pane: the chat page hosted in WebView2. It shows the
    /// signed-in site's page, or the bundled copy when no site is configured
    /// or the site's page does not load within 6 seconds.
    /// </summary>
    public class GardetecChatPanel : UserControl, IDockablePaneProvider
    {
        /// <summary>The pane's title, also the name of its data folder.</summary>
        public const string PaneTitle = "Gardetec";

        /// <summary>
        /// Revit registers and looks up the pane by this identifier, so it has to stay the same
        /// across sessions and match wherever the pane is registered.
        /// </summary>
        public static readonly DockablePaneId PaneId =
            new DockablePaneId(new Guid("e12c2362-699a-4d81-a0f9-1a455dd5bba6"));

        private static readonly Logger Log = new Logger();

        /// <summary>The open pane, or null when there is none.</summary>
        internal static GardetecChatPanel Current { get; private set; }

        /// <summary>
        /// The virtual host the bundled page is mapped onto, and its origin.
        /// </summary>
        internal const string VirtualHost = "gardetec.panel";
        /// <summary>
        /// PageOrigin and StartPage both sit on VirtualHost; StartPage is what NavigateBundled
        /// loads, and it resolves to index.html in the folder mapped in StartWebViewAsync.
        /// </summary>
        internal const string PageOrigin = "https://gardetec.panel/";
        internal const string StartPage = "https://gardetec.panel/index.html";

        /// <summary>
        /// The bridge version this build announces to the served page.
        /// </summary>
        internal const int BridgeVersion = 2;

        // ----- fields ------------------------------------------------------

        private WebView2 _web;
        /// <summary>
        /// Null until StartWebViewAsync finishes, and null again after ReplaceWebView or Shutdown;
        /// handlers compare their sender with it to ignore a view that was torn down.
        /// </summary>
        private CoreWebView2 _core;
        private readonly Grid _grid;
        private readonly Border _overlay;
        private readonly TextBlock _message;
        private readonly Button _actionButton;
        private readonly Action<string> _onThemeChanged;
        /// <summary>
        /// What the overlay button runs; ShowOverlay replaces it together with the button text, and
        /// a null action makes a click do nothing.
        /// </summary>
        private Action _action;
        /// <summary>
        /// Loaded can fire more than once, so this flag keeps InitializeAsync to a single run per
        /// control.
        /// </summary>
        private bool _initStarted;
        /// <summary>
        /// Set only after the first navigation has been issued; UpdateView reveals the web view
        /// only while it is true.
        /// </summary>
        private bool _webReady;
        private bool _shutDown;
        /// <summary>
        /// Mirrors what the page was last told about the link; it starts true and is reset to true
        /// on every reload or rebuild, so TellPageConnection posts only on a difference. Example:
        /// link state "connecting" with the flag true posts connected=false once, and a second
        /// "connecting" posts nothing.
        /// </summary>
        private bool _pageThinksConnected = true;

        /// <summary>
        /// Why the web view could not start, shown instead of the generic
        /// connection text.
        /// </summary>
        private string _webFailure;

        // ----- the renderer process's lifetime ----------------------------
        //
        // WebView2 hosts its page in separate processes. When one of them
        // dies, the handlers below repair the view according to the reason
        // WebView2 reports.

        /// <summary>At most one repair runs at a time.</summary>
        private bool _recreating;

        /// <summary>A probe of an unresponsive page is already running.</summary>
        private bool _probingUnresponsive;

        /// <summary>The WebView2 loader path is set once for the whole session,
        /// however many times the view is rebuilt.</summary>
        private static bool _loaderPathSet;

        /// <summary>How long a busy render process is given to answer the
        /// probe before it is ended.</summary>
        private const int UnresponsiveProbeMilliseconds = 5000;

        /// <summary>Rebuild attempts.</summary>
        private const int RecreateAttempts = 3;

        /// <summary>The site this copy of the pane was served by.</summary>
        private Uri _servedSite;

        /// <summary>
        /// The navigation the pane asked the served site for, and how long it
        /// is given before the bundled pane is shown instead. Read and written
        /// on the UI thread only.
        /// </summary>
        private ulong _servedNavigationId;
        /// <summary>
        /// Exists only while a served navigation is pending; StopServedTimer nulls it so a stopped
        /// timer is never reused.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _servedTimer;
        /// <summary>
        /// Matches the 6 s named in the fallback reason text used by the timer.
        /// </summary>
        private const int ServedLoadTimeoutMilliseconds = 6000;

        /// <summary>
        /// True while the document the view is on comes from an allowed origin.
        /// Set by the source-changed callback and cleared whenever the view is
        /// torn down.
        /// </summary>
        private volatile bool _documentTrusted;

        /// <summary>The message a page sends with the files it hands over.</summary>
        internal const string FilesMessage = "gardetec.files";

        /// <summary>
        /// Builds the UI before any web view exists; the web view stays collapsed until UpdateView
        /// sees _webReady.
        /// </summary>
        public GardetecChatPanel()
        {
            // Temporary background; ApplyTheme at the end of the constructor replaces it for both
            // the control and the overlay.
            Background = new SolidColorBrush(Color.FromRgb(0x15, 0x16, 0x1A));

            _message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE9)),
                FontSize = 13,
                Text = "Starting Gardetec...",
            };
            _actionButton = new Button
            {
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(10, 4, 10, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed,
            };
            // The button reads _action at click time, so ShowOverlay can change what it does
            // without re-subscribing.
            _actionButton.Click += (s, e) => { if (_action != null) _action(); };

            StackPanel stack = new StackPanel();
            stack.Children.Add(_message);
            stack.Children.Add(_actionButton);
            _overlay = new Border { Padding = new Thickness(24), Child = stack, Background = Background };

            _web = new WebView2 { Visibility = Visibility.Collapsed };
            _grid = new Grid();
            // Order matters: later children of a Grid are drawn above earlier ones, so the overlay
            // covers the web view whenever both are visible.
            _grid.Children.Add(_web);
            _grid.Children.Add(_overlay);
            Content = _grid;

            ApplyTheme(RevitBridge.Theme);
            // Kept in a field so Shutdown can remove the same delegate; it goes through
            // BeginInvoke because the theme event may be raised off the UI thread.
            _onThemeChanged = theme => Dispatcher.BeginInvoke((Action)(() => ApplyTheme(theme)));
            RevitBridge.ThemeChanged += _onThemeChanged;

            // These three subscriptions are undone in Shutdown; PostToPage and the state handlers
            // marshal to the UI thread themselves.
            ChatLink.Instance.FrameReceived += PostToPage;
            ChatLink.Instance.StateChanged += OnLinkStateChanged;
            DeviceSignIn.StateChanged += OnSignInStateChanged;

            Loaded += OnLoaded;
            // Each time the pane becomes visible it reports itself shown to DeviceSignIn and
            // recomputes the overlay; hiding it does nothing here.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    DeviceSignIn.PaneShown();
                    UpdateView();
                }
            };
            // Points at the most recently constructed pane; the static notifiers use it and skip
            // it once it is shut down.
            Current = this;
        }

        /// <summary>
        /// Unhooks the pane and closes the web view, and says which parts of
        /// that it did.
        /// </summary>
        internal string Shutdown()
        {
            // A second call returns at once with a fixed answer.
            if (_shutDown) return "already closed";
            // Unhooking and disposing touch WPF and WebView2 objects owned by the UI thread; from
            // another thread the method returns without doing either.
            if (!Dispatcher.CheckAccess()) return "not closed (called off the UI thread)";
            // Setting the flag first makes pending StartWebViewAsync and RecreateWebViewAsync
            // steps stop at their next check.
            _shutDown = true;
            try
            {
                ChatLink.Instance.FrameReceived -= PostToPage;
                ChatLink.Instance.StateChanged -= OnLinkStateChanged;
                DeviceSignIn.StateChanged -= OnSignInStateChanged;
                RevitBridge.ThemeChanged -= _onThemeChanged;
                // The core is captured and _core cleared before Detach, so process-failure and
                // navigation events that still arrive see a sender that no longer matches and
                // return.
                CoreWebView2 c = _core;
                _core = null;
                _webReady = false;
                _documentTrusted = false;
                StopServedTimer();
                if (c != null) Detach(c);
                _web.Dispose();
                // The text tells whether a core had ever been created, so a caller can log how far
                // shutdown got.
                return (c != null ? "web view closed" : "web view closed (never started)");
            }
            catch (Exception ex)
            {
                return "web view close threw " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Revit calls this when registering the pane; it supplies this control as the pane's
        /// content and docks it on the right in its initial state.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs before the init check so every load refreshes the overlay, even when the web
            // view already started.
            UpdateView();
            if (_initStarted) return;
            _initStarted = true;
            // The task is discarded; InitializeAsync catches start failures itself and records
            // them in _webFailure.
            var _ = InitializeAsync();
        }

        private async System.Threading.Tasks.Task InitializeAsync()
        {
            try
            {
                await StartWebViewAsync();
            }
            catch (Exception ex)
            {
                // Once set, _webFailure takes priority in UpdateView, so the overlay keeps showing
                // this text instead of the link status.
                _webFailure = WebFailureText(ex);
                Log.Error("Gardetec chat: web view failed to start: {0}", ex.Message);
            }
            // Also runs after a successful start, which is what lifts the overlay once _webReady
            // is true.
            UpdateView();
        }

        /// <summary>
        /// Builds the overlay text: a fixed heading, the exception message, and install advice,
        /// separated by blank lines.
        /// </summary>
        private static string WebFailureText(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Gardetec could not start its chat view.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(ex.Message);
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("If the message names WebView2, the Microsoft Edge WebView2 Runtime is missing ");
            sb.Append("or another add-in loaded a different version first. It ships with Microsoft ");
            sb.Append("Edge on Windows 10 and 11; on a machine without it, install the Evergreen ");
            sb.Append("WebView2 Runtime from Microsoft and restart Revit.");
            return sb.ToString();
        }

        private async System.Threading.Tasks.Task StartWebViewAsync()
        {
            string addinDir = PathManager.RunningDirectory;
            string panelDir = PathManager.GetPanelDirectoryPath();

            // Checked before any WebView2 object is created, so a missing page surfaces as
            // readable text; the exception becomes _webFailure through InitializeAsync or the
            // rebuild loop.
            if (!File.Exists(Path.Combine(panelDir, "index.html")))
            {
                throw new FileNotFoundException("The chat page is missing: " +
                    Path.Combine(panelDir, "index.html") + ". Reinstall the Gardetec add-in.");
            }

            // The runtime's native loader next to the add-in. Set once per
            // session (see _loaderPathSet).
            if (!_loaderPathSet)
            {
                // The flag is set before the call, so a failing call is logged once and not tried
                // again on later rebuilds.
                _loaderPathSet = true;
                try
                {
                    // This has to run before the first environment is created in the process,
                    // which is why it comes ahead of CreateAsync.
                    CoreWebView2Environment.SetLoaderDllFolderPath(addinDir);
                }
                catch (Exception ex)
                {
                    Log.Warning("Gardetec chat: WebView2 loader path not set: {0}", ex.Message);
                }
            }

            // Personal data (settings, cache, cookies) under LocalApplicationData,
            // never inside the add-in folder.
            string userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                PaneTitle, "WebView2");
            // Creating the folder up front hands CreateAsync a folder that exists; the call does
            // nothing when it already does.
            Directory.CreateDirectory(userData);

            CoreWebView2EnvironmentOptions envOptions = null;
            string debugPort = Environment.GetEnvironmentVariable("GARDETEC_PANEL_DEBUG_PORT");
            int port;
            if (int.TryParse(debugPort, out port) && port > 1024 && port < 65536)
            {
                // The remote debugging port is bound to loopback only.
                envOptions = new CoreWebView2EnvironmentOptions(
                    "--remote-debugging-address=127.0.0.1 --remote-debugging-port=" + port);
                Log.Warning("Gardetec chat: DevTools port {0} open on 127.0.0.1 (GARDETEC_PANEL_DEBUG_PORT)", port);
            }
            // A null browser folder lets WebView2 use the installed runtime; the fixed userData
            // folder gives every rebuild the same profile, so cookies and settings carry over.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, envOptions);
            // Each await can finish after Shutdown; returning here keeps a closed pane from being
            // wired up again.
            if (_shutDown) return;
            await _web.EnsureCoreWebView2Async(env);
            if (_shutDown) return;

            CoreWebView2 core = _web.CoreWebView2;
            // Context menus, status bar, zoom, DevTools and browser accelerator keys are turned
            // off, while web messages and host objects are on because the page talks to the host
            // through both.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreHostObjectsAllowed = true;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Requests to VirtualHost are served from panelDir, which is where StartPage points;
            // DenyCors keeps pages on other origins from reading these files through cross-origin
            // requests. RemapBundledPane changes this mapping later.
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost, panelDir, CoreWebView2HostResourceAccessKind.DenyCors);

            // Every handler added here is removed in Detach; one added here but not there would
            // keep firing on a discarded core.
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.SourceChanged += OnSourceChanged;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += OnProcessFailed;
            // The host object gets PostToPage and a function that reads _documentTrusted when
            // invoked, so the value it sees follows whichever document is loaded at that moment.
            core.AddHostObjectToScript(
                "gardetec", new GardetecHostObject(PostToPage, () => _documentTrusted));

            // Assigned before NavigateStart, which navigates through _core; _webReady only turns
            // true once that navigation has been issued.
            _core = core;
            ApplyTheme(RevitBridge.Theme);
            NavigateStart();
            _webReady = true;
            DeviceSignIn.PaneShown();
        }

        /// <summary>
        /// One of the web view's processes ended; the repair depends on which
        /// one it was.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // A process can end after the view was taken down; there is
            // nothing left to repair.
            if (!ReferenceEquals(sender, _core)) return;

            // Example: a render-process crash reloads the page in the same view, a browser-process
            // crash rebuilds the whole control, and a hang reported by WebView2 is first probed.
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    // The page's process is gone: put a page back in the same view.
                    Log.Error("Gardetec chat: the page's render process exited (exit code {0}, {1}); reloading the page.",
                        e.ExitCode, e.Reason);
                    // The link reconnects before the reload; ReloadPage also resets
                    // _pageThinksConnected so the new page is told the link state afresh.
                    ChatLink.Instance.Reconnect("page restarted");
                    ReloadPage();
                    break;

                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    Log.Error("Gardetec chat: the web view's browser process exited (exit code {0}); rebuilding the chat view.",
                        e.ExitCode);
                    ChatLink.Instance.Reconnect("page restarted");
                    // The returned task is not awaited; RecreateWebViewAsync guards itself with
                    // _recreating and logs each failed attempt.
                    RecreateWebViewAsync();
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    // Passes the current core so the probe can later tell whether the view was
                    // replaced meanwhile.
                    HandleUnresponsiveAsync(_core);
                    break;

                default:
                    // Other helper processes failing leave the page running.
                    Log.Warning("Gardetec chat: a web view helper process failed ({0}); the page is unaffected.", e.ProcessFailedKind);
                    break;
            }
        }

        /// <summary>
        /// Navigates the view back to its start page; falls back to the full
        /// rebuild when the navigation cannot run.
        /// </summary>
        private void ReloadPage()
        {
            // Reset so the next TellPageConnection compares against a fresh page's assumed state,
            // not the dead page's.
            _pageThinksConnected = true;
            try
            {
                // NavigateStart re-reads the signed-in site, so the reload can land on a different
                // origin than before; when navigating throws, for example with no core, the view
                // is rebuilt instead.
                NavigateStart();
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec chat: the page could not be reloaded ({0}); rebuilding the chat view.", ex.Message);
                RecreateWebViewAsync();
            }
        }

        /// <summary>
        /// A render process reported unresponsive is probed with a trivial
        /// script, and its render processes are ended only if it does not
        /// answer in time.
        /// </summary>
        private async System.Threading.Tasks.Task HandleUnresponsiveAsync(CoreWebView2 core)
        {
            // Only one probe runs at a time; a report arriving during a probe is dropped.
            if (_probingUnresponsive || core == null) return;
            _probingUnresponsive = true;
            try
            {
                System.Threading.Tasks.Task<string> probe = null;
                try
                {
                    // Evaluating the script needs the render process to run JavaScript, so an
                    // answer shows it is alive; if even starting the call throws, probe stays null
                    // and the page is treated as hung.
                    probe = core.ExecuteScriptAsync("1");
                }
                catch (Exception) { }

                if (probe != null)
                {
                    // Example: a probe answering after 800 ms wins and the page is left running;
                    // one still pending at 5000 ms loses to the delay, and a probe that faulted
                    // also falls through to ending the renderers.
                    System.Threading.Tasks.Task first = await System.Threading.Tasks.Task.WhenAny(
                        probe, System.Threading.Tasks.Task.Delay(UnresponsiveProbeMilliseconds));
                    if (ReferenceEquals(first, probe) && probe.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        Log.Info("Gardetec chat: WebView2 reported the page unresponsive, but it answers; left running.");
                        return;
                    }
                }

                // Only the view that was probed is acted on; if _core changed during the wait, the
                // method stops.
                if (!ReferenceEquals(core, _core)) return;
                Log.Error("Gardetec chat: the page stopped responding; ending its render process.");
                // When at least one renderer is ended, recovery is left to the ProcessFailed
                // handler's RenderProcessExited case; only when none could be ended does this
                // method rebuild the view itself.
                int ended = EndRenderProcesses(core);
                if (ended == 0)
                {
                    // No render process could be ended: rebuild the view.
                    ChatLink.Instance.Reconnect("page restarted");
                    await RecreateWebViewAsync();
                }
            }
            finally
            {
                _probingUnresponsive = false;
            }
        }

        /// <summary>
        /// Ends each of the view's render processes and returns how many were
        /// ended.
        /// </summary>
        private static int EndRenderProcesses(CoreWebView2 core)
        {
            // Lists every process of the environment and skips all but renderers; each kill is
            // tried separately so one failure does not stop the rest.
            int ended = 0;
            try
            {
                foreach (CoreWebView2ProcessInfo info in core.Environment.GetProcessInfos())
                {
                    if (info.Kind != CoreWebView2ProcessKind.Renderer) continue;
                    try
                    {
                        // A renderer that exited between listing and killing throws from
                        // GetProcessById or Kill, is logged, and is not counted.
                        using (Process p = Process.GetProcessById(info.ProcessId))
                        {
                            p.Kill();
                            ended++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Gardetec chat: render process {0} could not be ended: {1}", info.ProcessId, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec chat: the web view's processes could not be listed: {0}", ex.Message);
            }
            return ended;
        }

        /// <summary>
        /// Tears the web view down whole and brings a fresh one up in its
        /// place, retrying a few times with a growing delay.
        /// </summary>
        private async System.Threading.Tasks.Task RecreateWebViewAsync()
        {
            // A rebuild requested while one is running is dropped rather than queued.
            if (_recreating) return;
            _recreating = true;
            try
            {
                // The overlay covers the view during the rebuild; UpdateView at the end replaces
                // it with the failure text or lifts it.
                ShowOverlay("Gardetec's chat view stopped. Restarting it…", null, null);
                Exception last = null;
                // Each attempt starts from a fresh control, then waits attempt × 1000 ms: 1 s, 2
                // s, then 3 s, so three failures spend at least 6 s waiting.
                for (int attempt = 1; attempt <= RecreateAttempts; attempt++)
                {
                    // Shutdown during a delay ends the loop without starting a view on a closed
                    // pane; the finally still clears _recreating.
                    if (_shutDown) return;
                    ReplaceWebView();
                    await System.Threading.Tasks.Task.Delay(attempt * 1000);
                    if (_shutDown) return;
                    try
                    {
                        await StartWebViewAsync();
                        // Clearing last marks success; when all attempts fail, only the final
                        // attempt's exception is kept.
                        last = null;
                        Log.Info("Gardetec chat: chat view rebuilt (attempt {0}).", attempt);
                        break;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        Log.Warning("Gardetec chat: rebuilding the chat view failed (attempt {0}): {1}", attempt, ex.Message);
                    }
                }
                if (last != null)
                {
                    // Setting _webFailure keeps the overlay on this text in UpdateView.
                    _webFailure = WebFailureText(last);
                    Log.Error("Gardetec chat: the chat view could not be rebuilt: {0}", last.Message);
                }
            }
            finally
            {
                _recreating = false;
            }
            // Outside the finally, so an early return for shutdown skips it.
            UpdateView();
        }

        /// <summary>
        /// Swaps a fresh WebView2 control into the grid in place of the old one
        /// and disposes the old one.
        /// </summary>
        private void ReplaceWebView()
        {
            // Every per-view state is cleared first so handlers, the timer and the trust flag of
            // the old core cannot act on the new one.
            CoreWebView2 old = _core;
            _core = null;
            _webReady = false;
            _pageThinksConnected = true;
            _documentTrusted = false;
            StopServedTimer();
            if (old != null) Detach(old);

            WebView2 oldControl = _web;
            // The new control takes the old one's index so it stays below the overlay; an index of
            // -1 falls back to 0, the bottom layer.
            int index = _grid.Children.IndexOf(oldControl);
            _web = new WebView2 { Visibility = Visibility.Collapsed };
            _grid.Children.Remove(oldControl);
            _grid.Children.Insert(index < 0 ? 0 : index, _web);
            // A failure disposing the old control is ignored; the new control is already in place.
            try { oldControl.Dispose(); } catch (Exception) { }
            // Sets the new control's background at once; the color-scheme part waits until a core
            // exists.
            ApplyTheme(RevitBridge.Theme);
        }

        /// <summary>
        /// Removes exactly the six handlers added in StartWebViewAsync; exceptions from a core
        /// whose process is gone are swallowed.
        /// </summary>
        private void Detach(CoreWebView2 core)
        {
            try
            {
                core.NavigationStarting -= OnNavigationStarting;
                core.NavigationCompleted -= OnNavigationCompleted;
                core.SourceChanged -= OnSourceChanged;
                core.NewWindowRequested -= OnNewWindowRequested;
                core.WebMessageReceived -= OnWebMessageReceived;
                core.ProcessFailed -= OnProcessFailed;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The version served pages are addressed to: the running payload's,
        /// or the plugin's own when there is none.
        /// </summary>
        private static string AddinVersion
        {
            get => PathManager.ActivePayloadVersion ?? CloudLink.PluginVersion;
        }

        /// <summary>
        /// Where the pane starts: the site's page when one is signed in - the
        /// launch URL carries this build's bridge version - or the bundled one.
        /// </summary>
        private void NavigateStart()
        {
            // Refreshed on every start so the origin checks in OnNavigationStarting,
            // OnSourceChanged and OnWebMessageReceived follow the current sign-in.
            _servedSite = DeviceSignIn.SiteOrigin();
            string startUrl = PaneOrigin.ServedStartUrl(_servedSite, AddinVersion, BridgeVersion);
            // A null URL sends the view to the bundled page, and _servedSite is cleared so the
            // later origin checks are given no site.
            if (startUrl == null)
            {
                _servedSite = null;
                NavigateBundled("no Gardetec site is configured");
                return;
            }
            // The served-load timer is started by OnNavigationStarting, not here, since only that
            // event carries the navigation id.
            _core.Navigate(startUrl);
        }

        /// <summary>
        /// Shows the bundled pane instead: when there is no site, or its page
        /// failed or did not load in time.
        /// </summary>
        private void NavigateBundled(string reason)
        {
            // Stopping the timer and zeroing the id first makes a late tick or completion of the
            // abandoned served load do nothing, since both check that id.
            StopServedTimer();
            _servedNavigationId = 0;
            Log.Info("Gardetec chat: showing the bundled pane ({0}).", reason);
            // _core is null after a teardown, in which case nothing is loaded.
            try { if (_core != null) _core.Navigate(StartPage); }
            catch (Exception ex) { Log.Warning("Gardetec chat: the bundled pane could not be loaded: {0}", ex.Message); }
        }

        private void StartServedTimer()
        {
            // Any earlier timer is stopped so only one can fire.
            StopServedTimer();
            // A DispatcherTimer on this control's dispatcher ticks on the UI thread, the only
            // thread that touches _servedNavigationId.
            _servedTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal, Dispatcher);
            _servedTimer.Interval = TimeSpan.FromMilliseconds(ServedLoadTimeoutMilliseconds);
            // A served page still loading when the timer fires is replaced by
            // the bundled one.
            _servedTimer.Tick += (s, e) =>
            {
                StopServedTimer();
                // A zero id means the load already completed or was abandoned, so the tick does
                // nothing.
                if (_servedNavigationId != 0) NavigateBundled("the served pane did not load within 6 s");
            };
            _servedTimer.Start();
        }

        private void StopServedTimer()
        {
            if (_servedTimer == null) return;
            _servedTimer.Stop();
            _servedTimer = null;
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Only Gardetec's mapped host and the configured site are allowed.
            if (!PaneOrigin.IsAllowed(e.Uri, _servedSite))
            {
                // Cancelling leaves the current document in place.
                e.Cancel = true;
                Uri uri;
                // Only the scheme and host of a refused address are logged, never its path or
                // query; text that is not an absolute URI is logged as a placeholder.
                Log.Warning("Gardetec chat: the pane may not load {0}; refused.",
                    Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) ? uri.GetLeftPart(UriPartial.Authority) : "(not an address)");
                // A refused redirect of the pending served load leaves no page, so the bundled
                // one is loaded once this handler has returned.
                if (ReferenceEquals(sender, _core) && _servedNavigationId != 0 && e.NavigationId == _servedNavigationId)
                    Dispatcher.BeginInvoke((Action)(() => NavigateBundled("the served pane went to an origin not allowed")));
                return;
            }
            // The bundled page needs no timeout.
            if (PaneOrigin.IsBundled(e.Uri)) return;
            // The site's own page gets the served-pane timeout below.
            _servedNavigationId = e.NavigationId;
            StartServedTimer();
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Completions from an old core, with no served load pending, or for another navigation
            // id are ignored; bundled loads never set the id, so their completions always return
            // here.
            if (!ReferenceEquals(sender, _core) || _servedNavigationId == 0 || e.NavigationId != _servedNavigationId)
                return;
            _servedNavigationId = 0;
            StopServedTimer();
            // The served page loaded.
            if (e.IsSuccess && e.HttpStatusCode < 400) return;
            // A replacement page is already on its way; this navigation was
            // abandoned on purpose, not failed.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            NavigateBundled("the served pane failed to load: " + e.WebErrorStatus + ", HTTP " + e.HttpStatusCode);
        }

        /// <summary>
        /// Records whether the document the view now shows comes from an
        /// allowed origin.
        /// </summary>
        private void OnSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            CoreWebView2 core = sender as CoreWebView2;
            // Recomputed on every source change and false for any sender that is not the current
            // core; the host object reads it through the function given in StartWebViewAsync.
            _documentTrusted = core != null && ReferenceEquals(core, _core)
                && PaneOrigin.IsAllowed(core.Source, _servedSite);
        }

        /// <summary>
        /// The frame that tells the page an update is staged.
        /// </summary>
        private static string StagedMessage(string version)
        {
            // Produces one-line JSON of the form {"type":"update.staged","version":…}, used both
            // when an update is staged and when a page connects later.
            return new JObject { ["type"] = "update.staged", ["version"] = version }
                .ToString(Formatting.None);
        }

        /// <summary>
        /// Tells a live pane that an update was just staged.
        /// </summary>
        internal static void NotifyUpdateStaged(string version)
        {
            GardetecChatPanel panel = Current;
            if (panel == null || panel._shutDown) return;
            // PostToPage queues the post on the pane's dispatcher, so this can be called from any
            // thread.
            panel.PostToPage(StagedMessage(version));
        }

        /// <summary>
        /// The bundled pane is read from a different folder after an update
        /// (PathManager.GetPanelDirectoryPath); the virtual host is remapped
        /// on the pane's thread.
        /// </summary>
        internal static void OnPayloadChanged()
        {
            GardetecChatPanel panel = Current;
            if (panel == null || panel._shutDown) return;
            // BeginInvoke lets callers on any thread return at once; the remap re-checks shutdown
            // and the core when it runs.
            panel.Dispatcher.BeginInvoke((Action)panel.RemapBundledPane);
        }

        private void RemapBundledPane()
        {
            if (_shutDown || _core == null) return;
            string panelDir = PathManager.GetPanelDirectoryPath();
            // A folder without index.html is not mapped, so the current mapping keeps serving the
            // previous copy.
            if (!File.Exists(Path.Combine(panelDir, "index.html")))
            {
                Log.Warning("Gardetec chat: {0} has no index.html; the bundled pane stays where it was.", panelDir);
                return;
            }
            try
            {
                // The old mapping is cleared before the new one is set for the same host name;
                // later requests to VirtualHost read from panelDir.
                _core.ClearVirtualHostNameToFolderMapping(VirtualHost);
                _core.SetVirtualHostNameToFolderMapping(
                    VirtualHost, panelDir, CoreWebView2HostResourceAccessKind.DenyCors);
                Log.Info("Gardetec chat: the bundled pane now comes from {0}.", panelDir);
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec chat: the bundled pane could not be moved to {0}: {1}", panelDir, ex.Message);
            }
        }

        private static void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The pane never opens new windows: a link is handed to the user's
            // browser instead - at once, or after the user confirms where it
            // goes, as LinkPolicy decides.
            e.Handled = true;
            Uri uri;
            // The site origin is read fresh here because the handler is static and has no
            // _servedSite; uri carries the parsed address used by both the open and confirm paths.
            LinkDecision decision = LinkPolicy.Decide(e.Uri, DeviceSignIn.SiteOrigin(), out uri);
            if (decision == LinkDecision.Refuse)
            {
                Log.Warning("Gardetec pane: a link was not opened (not https): {0}", e.Uri);
            }
            else if (decision == LinkDecision.Open)
            {
                OpenInBrowser(uri);
            }
            else
            {
                // The confirmation is raised after this handler returns.
                System.Windows.Threading.Dispatcher dispatcher =
                    System.Windows.Threading.Dispatcher.CurrentDispatcher;
                dispatcher.BeginInvoke((Action)(() =>
                {
                    if (LinkConfirmDialog.Confirm(uri.AbsoluteUri)) OpenInBrowser(uri);
                }));
            }
        }

        private static void OpenInBrowser(Uri uri)
        {
            // UseShellExecute hands the address to the system's default handler; on .NET Core and
            // later it defaults to false, so it is set explicitly.
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                Log.Warning("Gardetec pane: the browser could not be opened: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Messages from allowed origins are handed to the link as-is; the
        /// files message is handled here.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // e.Source is the sending document's address, so frames from an origin that is not
            // allowed are dropped before any parsing.
            if (!PaneOrigin.IsAllowed(e.Source, _servedSite)) return;

            string json;
            // TryGetWebMessageAsString throws ArgumentException when the page posted a non-string
            // value; the JSON form is used then, so strings and objects both reach the checks
            // below as text.
            try { json = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { json = e.WebMessageAsJson; }

            if (IsFilesMessage(json))
            {
                OnFilesMessage(e);
                return;
            }

            // Example: a page posting {"type":"hello"} sets the flag, the frame is forwarded, and
            // if the link is not "connected", TellPageConnection then posts connected=false.
            bool connect = IsHello(json);
            if (connect) _pageThinksConnected = true;
            string refusal;
            if (!ChatLink.Instance.SendFromPage(json, out refusal))
            {
                Log.Warning("Gardetec chat: page frame not sent ({0})", refusal);
            }
            if (connect)
            {
                // Because the flag was just set to true, any link state other than "connected" is
                // reported to the freshly connected page.
                TellPageConnection(ChatLink.Instance.State);
                // A page that connects after an update was staged is told now.
                string staged = revit_mcp_plugin.Gardetec.Updates.AddinUpdater.StagedVersion;
                // PostNow is called directly because this handler already runs on the UI thread.
                if (staged != null) PostNow(StagedMessage(staged));
            }
        }

        // ----- inbound: files handed over by the page ----------------------

        /// <summary>
        /// Whether a message is the files request: the bare message name, or a
        /// JSON object whose type is that name.
        /// </summary>
        internal static bool IsFilesMessage(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Example: the plain text gardetec.files matches; {"type":"gardetec.files"} matches
            // after parsing; {"note":"gardetec.files"} passes the prefilter but fails on its type,
            // and invalid JSON or a JSON array throws and returns false.
            if (text == FilesMessage) return true;
            // The cheap substring check is a prefilter, not a verdict.
            if (text.IndexOf(FilesMessage, StringComparison.Ordinal) < 0) return false;
            try
            {
                JToken type = JObject.Parse(text)["type"];
                return type != null && type.Type == JTokenType.String &&
                       (string)type == FilesMessage;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Registers the files the page posted with the message and answers
        /// the page with what was added and what was refused.
        /// </summary>
        private void OnFilesMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            List<string> paths = new List<string>();
            int unreadable = 0;
            try
            {
                // Holds the objects the page posted along with the message; only CoreWebView2File
                // items with a path count, and every other item is tallied as unreadable.
                IReadOnlyList<object> received = e.AdditionalObjects;
                if (received != null)
                {
                    foreach (object o in received)
                    {
                        CoreWebView2File file = o as CoreWebView2File;
                        if (file != null && !string.IsNullOrEmpty(file.Path)) paths.Add(file.Path);
                        else unreadable++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type is logged; paths collected before the failure are still
                // registered.
                Log.Warning("Gardetec files: the page's files could not be read: {0}", ex.GetType().Name);
            }

            // The code below relies on this answer having a "files" array and optionally a
            // "refused" array.
            JObject answer = LocalFileRegistry.AddAll(paths, false);
            if (unreadable > 0)
            {
                // Unreadable items are reported as one refused entry with an empty name and
                // extension. Example: three such items give "3 items were not files on this PC."
                JArray refused = answer["refused"] as JArray ?? new JArray();
                refused.Add(new JObject
                {
                    ["name"] = "",
                    ["ext"] = "",
                    ["reason"] = unreadable == 1 ? "One item was not a file on this PC." :
                        unreadable + " items were not files on this PC.",
                });
                // Assigned back because a newly created array is not yet part of answer.
                answer["refused"] = refused;
            }
            Log.Info("Gardetec files: {0} added, {1} refused",
                ((JArray)answer["files"]).Count,
                (answer["refused"] is JArray ? ((JArray)answer["refused"]).Count : 0));
            string text = answer.ToString(Formatting.None);
            // Posted through the dispatcher, like the link's frames.
            PostToPage(text);
        }

        private static bool IsHello(string text)
        {
            // Cheap check first, but confirm it parses - the marker alone can
            // also appear inside other strings.
            if (string.IsNullOrEmpty(text) || text.IndexOf("\"hello\"", StringComparison.Ordinal) < 0) return false;
            try
            {
                JToken t = JObject.Parse(text)["type"];
                return t != null && t.Type == JTokenType.String && (string)t == "hello";
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Revit's side of the Gardetec link changed: tell the page and update
        /// the overlay on the UI thread.
        /// </summary>
        private void OnLinkStateChanged()
        {
            // The state is read on the raising thread and captured, so the UI work uses the state
            // at the time of the event even if it changes before the dispatcher runs.
            string state = ChatLink.Instance.State;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                TellPageConnection(state);
                UpdateView();
            }));
        }

        /// <summary>
        /// The sign-in state changed; re-read the view.
        /// </summary>
        private void OnSignInStateChanged()
        {
            Dispatcher.BeginInvoke((Action)UpdateView);
        }

        /// <summary>
        /// Only informs the page's UI when its belief about the connection
        /// changes.
        /// </summary>
        private void TellPageConnection(string state)
        {
            // Only the exact state "connected" counts as connected; any other state, such as
            // "stopped" or "signed_out", is posted as connected=false along with the raw state
            // name.
            bool now = state == "connected";
            if (now == _pageThinksConnected) return;
            _pageThinksConnected = now;

            JObject msg = new JObject { ["type"] = "ui.connection", ["connected"] = now, ["state"] = state };
            PostNow(msg.ToString(Formatting.None));
        }

        private void PostToPage(string json)
        {
            // Link frames can arrive on any thread; BeginInvoke queues them in order on the UI
            // thread.
            Dispatcher.BeginInvoke((Action)(() => PostNow(json)));
        }

        private void PostNow(string json)
        {
            // Reads _web.CoreWebView2 rather than _core, and drops the frame without notice when
            // no core exists or posting throws, for example during a rebuild.
            try { if (_web.CoreWebView2 != null) _web.CoreWebView2.PostWebMessageAsString(json); }
            catch (Exception) { }
        }

        private void ApplyTheme(string theme)
        {
            // Any value other than "dark" gets the light colors.
            bool dark = theme == "dark";
            Color bg = dark ? Color.FromRgb(0x14, 0x14, 0x14) : Color.FromRgb(0xF1, 0xF0, 0xEE);
            Color fg = dark ? Color.FromRgb(0xED, 0xED, 0xEC) : Color.FromRgb(0x14, 0x14, 0x13);
            Background = new SolidColorBrush(bg);
            _overlay.Background = Background;
            _message.Foreground = new SolidColorBrush(fg);
            try
            {
                // The web view paints this color before and between pages, so it matches the
                // overlay.
                _web.DefaultBackgroundColor = System.Drawing.Color.FromArgb(bg.R, bg.G, bg.B);
                // Before a core exists only the background is set; StartWebViewAsync calls
                // ApplyTheme again once it does.
                if (_web.CoreWebView2 != null)
                {
                    _web.CoreWebView2.Profile.PreferredColorScheme =
                        dark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec chat: could not apply the {0} theme to the web view: {1}", theme, ex.Message);
            }
        }

        private void UpdateView()
        {
            ChatLink link = ChatLink.Instance;
            string state = link.State;
            // Checked in priority order: a web view failure, then a stopped link, then a sign-in
            // problem, and only then is the page shown; when none applies and the view is not
            // ready, the overlay keeps what it shows.
            if (_webFailure != null)
            {
                ShowOverlay(_webFailure, null, null);
            }
            else if (state == "stopped" || state == "off" || state == "error")
            {
                // A stopped or failed link: its status text goes beside the
                // action that opens the account settings.
                ShowOverlay(link.Status, "Open Account", () => OpenAccount(false));
            }
            else if (state == "signed_out" || state == "rejected")
            {
                // Signed out or rejected: the sign-in state decides whether
                // the overlay still offers to sign in.
                bool noAction = DeviceSignIn.State == "approved";
                ShowOverlay(DeviceSignIn.OverlayText(link.Status),
                    noAction ? null : "Sign in here",
                    (Action)SignInFromOverlay);
            }
            else if (_webReady)
            {
                _overlay.Visibility = Visibility.Collapsed;
                _web.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts the device sign-in from the overlay's button.
        /// </summary>
        private static void SignInFromOverlay()
        {
            DeviceSignIn.SignIn();
        }

        private void ShowOverlay(string text, string buttonText, Action action)
        {
            _message.Text = text;
            _action = action;
            _actionButton.Content = buttonText;
            // A null buttonText hides the button; the action is kept but cannot be clicked.
            _actionButton.Visibility = buttonText == null ? Visibility.Collapsed : Visibility.Visible;
            _overlay.Visibility = Visibility.Visible;
            _web.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens Settings on the Cloud page, owned by Revit's main window.
        /// Advanced is passed on to SettingsWindow.ShowCloudPage.
        /// </summary>
        internal static void OpenAccount(bool advanced)
        {
            SettingsWindow window = new SettingsWindow();
            // With Revit's main window as owner, the settings window stays above it; a new window
            // is created on every call.
            new WindowInteropHelper(window).Owner = Process.GetCurrentProcess().MainWindowHandle;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowCloudPage(advanced);
            window.Show();
        }
    }
}
