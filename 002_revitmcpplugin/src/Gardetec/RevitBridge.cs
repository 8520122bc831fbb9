/*
 * Mirrors the active Revit document into JSON snapshots that a chat page reads, and carries the
 * page's requests back onto the Revit thread. Revit events (view activation, selection, document
 * open, change and close, theme) all funnel into Refresh, which rebuilds the retained selection
 * and context strings. Selection events also schedule a debounced frame through the attached page
 * callback. Page requests go through Enqueue into a bounded queue that the external event handler
 * drains on Revit's thread, where Show, Capture and Pick run. Initialize must run once before
 * Enqueue can succeed, and Shutdown detaches the page and the timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;
using revit_mcp_plugin.Utils;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// All state is static, so one bridge serves every Revit event handler and every page request
    /// in the AppDomain, and the snapshot strings are swapped whole so other threads only ever read
    /// a complete value.
    /// </summary>
    internal static class RevitBridge
    {
        internal static readonly Logger Log = new Logger();

        /// <summary>
        /// Work waiting for the Revit thread: Enqueue fills it from any thread and Handler.Execute
        /// empties it in order. It is a concurrent queue because the producers and the draining
        /// thread differ.
        /// </summary>
        static readonly ConcurrentQueue<Action<UIApplication>> Queue =
            new ConcurrentQueue<Action<UIApplication>>();
        /// <summary>
        /// Enqueue refuses new work once this many actions are waiting, so a Revit thread that is
        /// not draining cannot build an unbounded backlog.
        /// </summary>
        const int MaxQueued = 32;
        // Actions queued and not yet run or withdrawn; Enqueue compares it with MaxQueued.
        static int _queued;
        /// <summary>
        /// Created once by Initialize. While it is null the bridge never started, and Enqueue
        /// reports that as an error.
        /// </summary>
        static ExternalEvent _event;
        /// <summary>
        /// JSON array text from the last Refresh, as built by DescribeElements, so it holds at most
        /// MaxSelectionItems entries.
        /// </summary>
        static volatile string _selectionJson = "[]";
        /// <summary>
        /// Raw count of selected ids, which can exceed the number of described elements. The
        /// DocumentChanged handler only refreshes while it is above zero.
        /// </summary>
        static int _selectionCount;
        /// <summary>
        /// Always either "light" or "dark"; only Initialize and UpdateTheme change it.
        /// </summary>
        static volatile string _theme = "light";
        // Everything the chat page knows about the active document, as one
        // JSON object string. Rebuilt on the Revit thread; handed to the page
        // as raw text. Starts as an empty context for views that refresh
        // before a document exists.
        static volatile string _contextJson = EmptyContext();
        // Where live updates go on the way to the page: set through
        // AttachPage. Takes the frame's JSON as a string.
        static volatile Action<string> _pagePost;
        /// <summary>
        /// Debounce timer for selection frames. It is created on the first selection change,
        /// re-armed on each later one and disposed only by Shutdown, always under SelectionGate.
        /// </summary>
        static Timer _selectionTimer;
        /// <summary>
        /// Newest selection frame not yet posted. Each change overwrites it, so only the last frame
        /// of a burst reaches the page.
        /// </summary>
        static string _pendingSelectionMessage;
        // What the page is currently showing as the project — one log line
        // per CHANGE, never per refresh.
        static string _loggedProjectKey;
        /// <summary>
        /// Guards the timer and the pending frame between Revit-thread writers, timer-thread
        /// flushes and Shutdown.
        /// </summary>
        static readonly object SelectionGate = new object();
        /// <summary>
        /// Receives every project description from Refresh and ClearSnapshot. It gets a getter
        /// rather than the callback itself, so it always sees whatever _pagePost holds when it
        /// calls the getter, including null after Shutdown.
        /// </summary>
        static readonly ProjectChangeNotifier ProjectNotifier = new ProjectChangeNotifier(
            250,
            () => _pagePost,
            (message, detail) => Log.Warning(message, detail));
        // SetElementIds raises Revit's own SelectionChanged — which must not
        // be mistaken for the user's click, or every selection made for the
        // model would bounce straight back to the page as a user selection.
        const int SelfSelectQuietMs = 300;
        /// <summary>
        /// UTC tick deadline written by MarkSelfSelect; selection events before it count as the
        /// bridge's own. Interlocked is used because 64-bit reads and writes are not atomic on
        /// every platform.
        /// </summary>
        static long _selfSelectUntilTicks;
        /// <summary>
        /// Same keys as the snapshot Refresh builds, with document fields null and a zero count, so
        /// the page always sees one schema. It embeds the current theme, which is why Initialize
        /// reads the theme first.
        /// </summary>
        static string EmptyContext()
        {
            return new JObject
            {
                ["documentTitle"] = null,
                ["activeView"] = null,
                ["selectionCount"] = 0,
                ["revit"] = null,
                ["theme"] = _theme,
                ["project"] = null
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Raised by UpdateTheme with "light" or "dark", and only when the value actually flips. A
        /// throwing listener is logged and does not stop the page push.
        /// </summary>
        internal static event Action<string> ThemeChanged;

        internal static string Theme { get { return _theme; } }

        /// <summary>
        /// AppDomain data key that mirrors PickInProgress for readers that cannot see this class's
        /// field.
        /// </summary>
        internal const string PickDataKey = "Gardetec.PickInProgress";
        // The captured main-window handle is stored by the nudge in AppDomain
        // data; it is read here untyped.
        const string WakeWindowDataKey = "Gardetec.RevitWake.MainWindow";
        static volatile bool _pickInProgress;

        // The in-memory field serves this domain's reads; the AppDomain key
        // serves readers in other load contexts.
        internal static bool PickInProgress
        {
            get { return _pickInProgress; }
            // The setter is private: only Pick changes the flag, around its modal call.
            private set
            {
                _pickInProgress = value;
                // SetData stores a boxed bool. If it fails, the field still answers reads in this
                // domain.
                try { AppDomain.CurrentDomain.SetData(PickDataKey, value); }
                catch (Exception) { /* diagnostic only */ }
            }
        }

        /// <summary>
        /// One-line description of the wake state, read from AppDomain data
        /// as an untyped value.
        /// </summary>
        internal static string DescribeWakeState()
        {
            // Only a boxed long counts as a captured handle; a missing key or any other type
            // reports "not captured". For example, 0x1A2B gives mainWindow=0x1A2B
            // RevitWake.IsAvailable=True, while a stored zero prints 0x0 with IsAvailable False.
            object boxed = null;
            try { boxed = AppDomain.CurrentDomain.GetData(WakeWindowDataKey); }
            catch (Exception) { }
            string handle = boxed is long ? "0x" + ((long)boxed).ToString("X") : "not captured";
            bool wake = (boxed is long) && (long)boxed != 0L;
            return "mainWindow=" + handle
                + " RevitWake.IsAvailable=" + wake
                + " RevitBridge.PickInProgress=" + PickInProgress;
        }

        internal static void Initialize(UIControlledApplication application)
        {
            // A second call does nothing, so Revit event handlers are subscribed only once.
            if (_event != null) return;
            // The handler is the only consumer of Queue; Enqueue raises this event to get it run
            // on Revit's thread.
            _event = ExternalEvent.Create(new Handler());
            // The main-window handle is read HERE — once, while Revit itself
            // is on the stack.
            try { RevitNudge.Capture(application.MainWindowHandle); }
            catch (Exception) { }
            // The theme must be read before the empty context is rebuilt, because EmptyContext
            // embeds _theme.
            _theme = ReadTheme();
            _contextJson = EmptyContext();
            // UpdateTheme ignores events that leave the theme unchanged.
            application.ThemeChanged += (s, e) => UpdateTheme();

            // Selection changes are pushed to the page as events (debounced) —
            // the snapshot can still be pulled cold, but a live panel reacts.
            application.SelectionChanged += (s, e) => OnSelectionChanged(s as UIApplication);

            // Track the view as it changes, so the context card never names
            // the wrong view until the next turn.
            application.ViewActivated += (s, e) => Refresh(s as UIApplication);

            // An opened document gets a snapshot at once instead of waiting for a view or
            // selection event. The sender is the application object, which is wrapped in a
            // UIApplication for Refresh.
            application.ControlledApplication.DocumentOpened += (s, e) =>
            {
                var a = s as Autodesk.Revit.ApplicationServices.Application;
                if (a != null) Refresh(new UIApplication(a));
            };

            // A user can delete the current selection simply by working, so
            // refresh on document changes while a selection is being reported.
            application.ControlledApplication.DocumentChanged += (s, e) =>
            {
                // With nothing selected, an edit cannot invalidate the reported selection, so
                // ordinary edits skip the refresh.
                if (_selectionCount > 0)
                    Refresh(new UIApplication(e.GetDocument().Application));
            };

            // Closing a project must clear the card too, or it keeps
            // naming a document that is gone.
            application.ControlledApplication.DocumentClosed += (s, e) =>
            {
                // When the sender is not the application, Revit cannot be re-read, so the snapshot
                // is reset to empty instead.
                var a = s as Autodesk.Revit.ApplicationServices.Application;
                if (a != null) Refresh(new UIApplication(a));
                else ClearSnapshot();
            };
        }

        /// <summary>
        /// Resets every retained value to the no-document state and tells the notifier there is no
        /// project. No selection frame is posted.
        /// </summary>
        static void ClearSnapshot()
        {
            _selectionCount = 0;
            _selectionJson = "[]";
            _contextJson = EmptyContext();
            ProjectNotifier.Note(null);
        }

        // Logs project CHANGES only: the refresh that fires on every view
        // switch must not spam.
        static JObject DescribeProject(Document doc)
        {
            string guid = ReadCreationGuid(doc);
            string path = null;
            // If reading PathName fails, the path stays null and the description still goes ahead.
            try { path = doc.PathName; } catch (Exception) { }
            var project = ProjectIdentity.Describe(guid, path, doc.Title);
            string key = ProjectIdentity.KeyOf(project);
            // Only the key is compared, so re-describing the same project on each view switch logs
            // nothing. Switching from project A to B and back to A logs twice.
            if (key != _loggedProjectKey)
            {
                _loggedProjectKey = key;
                Log.Info("Gardetec chat bridge: active project {0} ({1})", key, project["title"]);
            }
            return project;
        }

        // Document.CreationGUID is read by reflection; null when the property
        // is absent or cannot be read.
        static string ReadCreationGuid(Document doc)
        {
            try
            {
                // When the runtime type has no CreationGUID property, property is null and the
                // method returns null instead of failing.
                var property = ((object)doc).GetType().GetProperty("CreationGUID");
                var value = property != null ? property.GetValue(doc) : null;
                return value != null ? value.ToString() : null;
            }
            catch (Exception) { return null; }
        }

        static string ReadTheme()
        {
            try
            {
                // Any theme other than Dark maps to "light", and a failed read falls back to
                // "light" too.
                return UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light";
            }
            catch (Exception) { return "light"; }
        }

        // Both consumers want a push: the ThemeChanged listeners and the page
        // (which must retint the chat canvas).
        static void UpdateTheme()
        {
            string theme = ReadTheme();
            // Equal values return early, so the frequent calls from Refresh push nothing; only a
            // real flip reaches the listeners and the page.
            if (theme == _theme) return;
            _theme = theme;

            // The retained snapshot that names the theme gets updated in
            // the same breath, so it never reports a stale tint.
            try
            {
                // The snapshot is re-serialised with only the theme replaced. If it cannot be
                // parsed, an empty context replaces it, and the document fields stay empty until
                // the next Refresh.
                var snapshot = JObject.Parse(_contextJson);
                snapshot["theme"] = theme;
                _contextJson = snapshot.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception) { _contextJson = EmptyContext(); }

            try { ThemeChanged?.Invoke(theme); }
            catch (Exception ex) { Log.Warning("Gardetec chat bridge: theme listener failed: {0}", ex.Message); }

            // Read once into a local so that a concurrent Shutdown nulling _pagePost cannot cause
            // a null call between the check and the invoke.
            var post = _pagePost;
            if (post == null) return;
            var frame = new JObject { ["type"] = "bridge.theme.changed", ["theme"] = theme };
            try { post(frame.ToString(Newtonsoft.Json.Formatting.None)); }
            catch (Exception ex) { Log.Warning("Gardetec chat bridge could not post the theme: {0}", ex.Message); }
        }

        // Runs on the Revit thread. Keeps a compact JSON snapshot (the prompt
        // reads from it) and returns the parsed selection for live pushes.
        static JArray Refresh(UIApplication app)
        {
            // Null here means the event sender was not a UIApplication; callers treat a null
            // return as nothing to push.
            if (app == null) return null;
            try
            {
                // The main-window handle goes to RevitNudge on every refresh, not only at startup.
                RevitNudge.Capture(app.MainWindowHandle);   // try/caught below
                var uidoc = app.ActiveUIDocument;
                var doc = uidoc != null ? uidoc.Document : null;
                // With no active UI document the id list is empty, so the count becomes zero and
                // the snapshot names no document.
                var ids = uidoc != null ? uidoc.Selection.GetElementIds() : (ICollection<ElementId>)new List<ElementId>();
                var view = doc != null ? doc.ActiveView : null;
                var selection = doc != null ? DescribeElements(doc, ids) : new JArray();
                var project = doc != null ? DescribeProject(doc) : null;

                // The count is the raw number of selected ids, while the JSON holds resolved
                // elements only. For example, 600 selected ids give a count of 600 and at most 500
                // entries.
                _selectionCount = ids.Count;
                _selectionJson = selection.ToString(Newtonsoft.Json.Formatting.None);
                // When no document is open, project is written as an explicit JSON null, so the
                // key is always present.
                _contextJson = new JObject
                {
                    ["documentTitle"] = doc != null ? doc.Title : null,
                    ["activeView"] = view != null ? view.Name : null,
                    ["selectionCount"] = ids.Count,
                    ["revit"] = app.Application.VersionNumber,
                    ["theme"] = _theme,
                    ["project"] = project != null ? (JToken)project : JValue.CreateNull()
                }.ToString(Newtonsoft.Json.Formatting.None);
                // Called on every refresh with the current description, or null when there is no
                // document.
                ProjectNotifier.Note(project);

                UpdateTheme();   // detect theme changes when Revit refreshes the snapshot

                return selection;
            }
            catch (Exception ex) // the API can be mid-transition
            {
                // Returns null, so OnSelectionChanged sends no frame for this event.
                Log.Warning("Gardetec chat bridge could not refresh its snapshot: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Later theme, selection and project pushes go to the new callback; passing null stops
        /// them, as Shutdown does.
        /// </summary>
        internal static void AttachPage(Action<string> post)
        {
            _pagePost = post;
        }

        static void OnSelectionChanged(UIApplication app)
        {
            // Refresh runs even when no page is attached, so the snapshot the page pulls stays
            // current.
            var selection = Refresh(app);
            var post = _pagePost;
            if (selection == null || post == null) return;
            // Events inside the quiet window after Show's own selection calls stop here. The
            // snapshot has already been refreshed, but no frame goes out.
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _selfSelectUntilTicks)) return;

            // The frame carries at most MaxLiveSelectionItems elements. For example, 120 described
            // elements give 50 in the frame plus truncated: true.
            var message = new JObject
            {
                ["type"] = "bridge.selection.changed",
                ["elements"] = new JArray(selection.Take(MaxLiveSelectionItems))
            };
            if (selection.Count > MaxLiveSelectionItems) message["truncated"] = true;

            lock (SelectionGate)
            {
                // Only the newest frame is kept, and re-arming the one-shot timer pushes the flush
                // back. Clicks 100 ms apart therefore post once, 150 ms after the last click.
                _pendingSelectionMessage = message.ToString(Newtonsoft.Json.Formatting.None);
                if (_selectionTimer == null)
                    _selectionTimer = new Timer(FlushSelection, null, SelectionDebounceMs, Timeout.Infinite);
                else
                    _selectionTimer.Change(SelectionDebounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Shutdown entry point. Detaches the page (so no postMessage reaches
        /// a disposed handler), disposes the selection timer and the project
        /// notifier, and stops the nudge.
        /// </summary>
        internal static void Shutdown()
        {
            // The page is detached first, so a flush that has not yet read the callback posts
            // nothing.
            _pagePost = null;
            lock (SelectionGate)
            {
                try { _selectionTimer?.Dispose(); } catch (Exception) { }
                _selectionTimer = null;
                _pendingSelectionMessage = null;
            }
            try { ProjectNotifier.Dispose(); } catch (Exception) { }
            RevitNudge.Stop();
        }

        /// <summary>
        /// Runs on a thread-pool thread when the debounce timer fires. It takes and clears the
        /// pending frame under the lock, then posts outside the lock, so a slow page callback never
        /// blocks new selection events.
        /// </summary>
        static void FlushSelection(object state)
        {
            string message;
            lock (SelectionGate)
            {
                message = _pendingSelectionMessage;
                _pendingSelectionMessage = null;
            }
            var post = _pagePost;
            if (message == null || post == null) return;
            try { post(message); }
            catch (Exception ex) { Log.Warning("Gardetec chat bridge could not post the selection: {0}", ex.Message); }
        }

        /// <summary>Last selection snapshot, as JSON text.</summary>
        internal static string SelectionJson { get { return _selectionJson; } }

        /// <summary>Last selection snapshot plus document context, as JSON text.</summary>
        internal static string ContextJson { get { return _contextJson; } }

        /// <summary>
        /// <see cref="ContextJson"/> with the sign-in state added —
        /// recomputed on every call, so a finished sign-in is seen on the
        /// next load rather than frozen in the retained snapshot until a
        /// Revit document event fires.
        /// </summary>
        internal static string ContextWithAccount()
        {
            // The snapshot is read once, so the fallback return hands back exactly the string that
            // was parsed.
            string json = _contextJson;
            try
            {
                var ctx = JObject.Parse(json);
                // Account fields go onto a fresh parse each call; the retained _contextJson never
                // carries them.
                bool signedIn = DeviceSignIn.IsSignedIn();
                ctx["signedIn"] = signedIn;
                ctx["site"] = DeviceSignIn.SiteHost();
                // While NOT signed in, hand the panel a live code to display.
                if (!signedIn)
                {
                    // Runs on every load while signed out; the code shown to the user is read from
                    // DeviceSignIn right after.
                    DeviceSignIn.EnsureCode();
                    string code = DeviceSignIn.UserCode;
                    ctx["deviceCode"] = code != null ? (JToken)code : JValue.CreateNull();
                    ctx["signInState"] = DeviceSignIn.State;
                    ctx["signInStatus"] = DeviceSignIn.Status;
                }
                return ctx.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec chat bridge could not add the account fields to the context: {0}", ex.Message);
                return json; // a context without account fields still renders
            }
        }

        /// <summary>
        /// Queue work for the Revit thread and raise the event. Returns null on
        /// success, or an error string.
        /// </summary>
        internal static string Enqueue(Action<UIApplication> work)
        {
            // Both early returns leave the work unqueued and hand the caller a message to show
            // instead.
            if (_event == null) return "The Revit bridge did not start with the add-in.";
            if (Volatile.Read(ref _queued) >= MaxQueued) return "Too many Revit requests waiting; try again.";

            // A modal Revit dialog would otherwise just park the event until
            // the user found it; naming the dialog tells the user which
            // window to deal with.
            string blocking = RevitDialogProbe.ModalDialogTitle(RevitNudge.MainWindow);
            if (blocking != null)
                return RevitDialogProbe.Message(blocking);

            // Work is queued before Raise so the handler finds it whenever it runs. If the raise
            // is refused, the action is withdrawn unless a running handler has already taken it.
            int claimed = 0;
            Interlocked.Increment(ref _queued);
            Queue.Enqueue(a =>
            {
                if (Interlocked.Exchange(ref claimed, 1) != 0) return;
                Interlocked.Decrement(ref _queued);
                work(a);
            });
            var result = _event.Raise();
            if (result == ExternalEventRequest.Denied || result == ExternalEventRequest.TimedOut)
            {
                if (Interlocked.Exchange(ref claimed, 1) != 0) return null;
                Interlocked.Decrement(ref _queued);
                return "Revit did not accept the request (" + result.ToString() + ").";
            }

            // The nudge starts only after Revit accepted the raise; Handler.Execute stops it when
            // draining begins and again when the queue is empty.
            RevitNudge.Start();
            return null;
        }

        /// <summary>
        /// Select elements and optionally zoom to them. Drops ids that
        /// don't resolve or aren't selectable (views, element types),
        /// but reports what it dropped, and says why.
        /// </summary>
        internal static JObject Show(UIApplication app, List<ElementId> ids, bool zoom)
        {
            // The action name tells the page whether the reply belongs to a highlight or a zoomTo
            // request.
            var result = new JObject { ["action"] = zoom ? "zoomTo" : "highlight" };

            var uidoc = app.ActiveUIDocument;
            if (uidoc == null)
            {
                result["ok"] = false;
                result["reason"] = "No Revit document is open.";
                return result;
            }

            Document doc = uidoc.Document;
            var found = new List<ElementId>();
            var skipped = new JArray();
            // Distinct drops repeated ids, so [5, 5, 9] is checked as [5, 9], while the log line
            // below still reports the original count of 3.
            foreach (var id in ids.Distinct())
            {
                Element element = doc.GetElement(id);
                // Unresolved ids, views and element types go into skipped with a reason; anything
                // else is treated as selectable.
                string why = element == null ? "not an element in " + doc.Title
                           : element is View ? "a view"
                           : element is ElementType ? "an element type"
                           : null;   // selectable
                if (why == null) found.Add(id);
                else skipped.Add(new JObject { ["id"] = id.Value, ["why"] = why });
            }
            if (skipped.Count > 0)
                Log.Warning("Gardetec chat bridge: {0} of {1} ids cannot be selected in {2}: {3}",
                    skipped.Count, ids.Count, doc.Title,
                    skipped.ToString(Newtonsoft.Json.Formatting.None));

            // Only ids present in the active view are zoomed to. All found ids
            // are selected anyway, and the ones not in view are named.
            var shown = found.Count > 0
                ? ShownInActiveView(uidoc, found)
                : new List<ElementId>();

            // The selection is replaced only when something resolved, so a request where every id
            // was skipped leaves the user's selection untouched.
            if (found.Count > 0)
            {
                // Both calls raise the selection event the bridge listens to;
                // marking them keeps them from being pushed as a user click.
                MarkSelfSelect();
                uidoc.Selection.SetElementIds(found);
                if (zoom && shown.Count > 0) uidoc.ShowElements(shown);
                // Marking again restarts the quiet window once both calls have returned, so time
                // spent in ShowElements does not shorten it.
                MarkSelfSelect();
            }
            var notShown = new JArray(found.Where(id => !shown.Contains(id)).Select(id => (object)id.Value).ToArray());

            result["selected"] = new JArray(found.Select(id => (object)id.Value).ToArray());
            result["shown"] = zoom
                ? new JArray(shown.Select(id => (object)id.Value).ToArray())
                : new JArray();
            if (skipped.Count > 0) result["skipped"] = skipped;
            // Without zoom, only skipped ids fail the result; with zoom, a found id outside the
            // active view fails it too. For example, zooming to [5, 9] with 9 off-view gives
            // selected [5, 9], shown [5], notShown [9] and ok false.
            bool ok = zoom
                ? skipped.Count == 0 && notShown.Count == 0
                : skipped.Count == 0;
            if (zoom && notShown.Count > 0)
                result["notShown"] = notShown;
            result["ok"] = ok;
            // A false ok always carries NotShownReason; the specific causes are in skipped and
            // notShown.
            if (!ok) result["reason"] = NotShownReason;

            return result;
        }

        internal const string NotShownReason = "not shown in the active view";

        static List<ElementId> ShownInActiveView(UIDocument uidoc, List<ElementId> ids)
        {
            try
            {
                var view = uidoc.ActiveView;
                // Templates, schedules and non-graphical views hold nothing to zoom to, so every
                // id counts as not shown.
                if (view == null || view.IsTemplate || view is ViewSchedule || !IsGraphical(view.ViewType))
                    return new List<ElementId>();

                // A collector scoped to the view id returns elements visible in that view, and the
                // id-set filter narrows them to the requested ids.
                return new FilteredElementCollector(uidoc.Document, view.Id)
                    .WherePasses(new ElementIdSetFilter(ids)).ToElementIds().ToList();
            }
            catch (Exception ex)
            {
                Log.Warning("Gardetec chat bridge could not read the active view's elements: {0}", ex.Message);
                return new List<ElementId>();   // can't prove visibility → zoom nowhere
            }
        }

        // Browsers, reports, schedules and internal views are not
        // graphical; everything else is.
        static bool IsGraphical(ViewType type)
        {
            switch (type)
            {
                case ViewType.Undefined:
                case ViewType.Schedule:
                case ViewType.ProjectBrowser:
                case ViewType.Report:
                case ViewType.SystemBrowser:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.ColumnSchedule:
                case ViewType.PanelSchedule:
                case ViewType.Internal:
                    return false;
                default:
                    return true;
            }
        }

        static void MarkSelfSelect()
        {
            // Stores now plus SelfSelectQuietMs in ticks. A call at tick T sets the deadline to T
            // + 3,000,000, since 300 ms is 3,000,000 ticks at 10,000 ticks per ms.
            Interlocked.Exchange(ref _selfSelectUntilTicks, DateTime.UtcNow.AddMilliseconds(SelfSelectQuietMs).Ticks);
        }

        /// <summary>
        /// Export the ACTIVE VIEW as a PNG and return it base64 encoded,
        /// ready to drop into a multimodal message.
        ///
        /// Returns a JSON envelope: { name, mediaType, data } on success or
        /// { error } on failure.
        /// </summary>
        internal const int MaxCaptureEdgePx = 1568;
        /// <summary>
        /// Runs on the Revit thread. Failures return the same { error } envelope as Error, so the
        /// caller checks one key.
        /// </summary>
        internal static JObject Capture(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null) return Error("No Revit document is open.");

            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Say which view cannot be exported before Revit is asked to.
            string why = WhyNotExportable(view);
            if (why != null) return Error(why);

            // Each call exports into its own folder with a fresh GUID name, so leftover or
            // parallel exports never mix; finally deletes the folder whatever the outcome.
            string dir = Path.Combine(Path.GetTempPath(), "gardetec-capture-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A horizontal fit asks Revit for an image 1568 px wide. ReadPngCapped then caps
                // the longer edge as well, so a tall export is scaled down.
                var options = new ImageExportOptions
                {
                    ExportRange = ExportRange.VisibleRegionOfCurrentView,
                    FilePath = Path.Combine(dir, "view"),
                    FitDirection = FitDirectionType.Horizontal,
                    PixelSize = MaxCaptureEdgePx,
                    ZoomType = ZoomFitType.FitToPage,
                    ImageResolution = ImageResolution.DPI_150,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG
                };

                doc.ExportImage(options);

                // The file is found by pattern rather than by the FilePath given, and the first
                // PNG wins. An empty folder becomes an error that names the view.
                string file = Directory.GetFiles(dir, "*.png").FirstOrDefault();
                if (file == null) return Error("Revit exported no image for view '" + view.Name + "'.");
                return new JObject
                {
                    ["name"] = SafeFileName(view.Name) + ".png",
                    ["mediaType"] = "image/png",
                    // Downscaled so the longest edge is at most MaxCaptureEdgePx.
                    ["data"] = ReadPngCapped(file, MaxCaptureEdgePx)
                };
            }
            catch (Exception ex)
            {
                // Say which view could not be exported, not just how.
                return Error("Could not export view '" + view.Name + "': " + ex.Message);
            }
            finally
            {
                // The recursive delete also removes the PNG; a failure only leaves a temp folder
                // behind.
                try { Directory.Delete(dir, true); }
                catch (Exception) { /* a locked temp file is not worth surfacing */ }
            }
        }

        internal static JObject Pick(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null)
                return new JObject { ["elements"] = new JArray(), ["error"] = "No Revit document is open." };

            // Set before the modal pick and cleared in finally, so the flag is false again on
            // every exit path.
            PickInProgress = true;
            IList<Reference> refs;
            try
            {
                // PickObjects is modal and blocks the Revit thread until the user finishes. Esc
                // surfaces as OperationCanceledException and becomes cancelled: true; any other
                // exception propagates once the flag is cleared.
                refs = uidoc.Selection.PickObjects(ObjectType.Element,
                    "Gardetec: click the elements to reference, then Finish (Esc cancels)");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return new JObject { ["elements"] = new JArray(), ["cancelled"] = true };
            }
            finally
            {
                PickInProgress = false;
            }

            // References without a valid element id are dropped and duplicates removed before the
            // elements are described.
            var ids = refs.Select(r => r.ElementId)
                          .Where(id => id != ElementId.InvalidElementId)
                          .Distinct()
                          .ToList();
            return new JObject { ["elements"] = DescribeElements(uidoc.Document, ids) };
        }

        internal static JObject Error(string message)
        {
            return new JObject { ["error"] = message };
        }

        /// <summary>
        /// Revit calls Execute on its own thread after Enqueue raises the event. One call drains
        /// every queued action, including actions added while it runs.
        /// </summary>
        sealed class Handler : IExternalEventHandler
        {
            public string GetName() { return "Gardetec chat bridge"; }

            public void Execute(UIApplication app)
            {
                // The nudge is stopped first because Revit has answered the raise. It is stopped
                // again at the end because Enqueue may restart it during the loop, and any work
                // queued then is drained by this same loop.
                RevitNudge.Stop();

                Action<UIApplication> work;
                while (Queue.TryDequeue(out work))
                {
                    // Each action runs in its own try, so a throw is logged and the loop goes on;
                    // one bad request cannot strand the rest.
                    try { work(app); }
                    catch (Exception ex) { Log.Warning("Gardetec chat bridge request failed: {0}", ex.Message); }
                }
                RevitNudge.Stop();
            }
        }

        // --- capture ------------------------------------------------------

        /// <summary>
        /// Why the view cannot be exported as an image, or null when it can.
        /// </summary>
        static string WhyNotExportable(View view)
        {
            // Checks run from the general to the specific: null, template, schedule, a fixed list
            // of non-image view types, then CanBePrinted.
            if (view == null) return "There is no active view.";
            if (view.IsTemplate) return "The active view is a view template.";
            if (view is ViewSchedule)
                return "The active view '" + view.Name + "' is a schedule, which cannot be exported as an image.";

            // These are the same view types IsGraphical rejects; here each gets a message naming
            // the view and its type.
            switch (view.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.Schedule:
                case ViewType.ProjectBrowser:
                case ViewType.Report:
                case ViewType.SystemBrowser:
                case ViewType.CostReport:
                case ViewType.LoadsReport:
                case ViewType.ColumnSchedule:
                case ViewType.PanelSchedule:
                case ViewType.Internal:
                    return "The active view '" + view.Name + "' (" + view.ViewType + ") cannot be exported as an image.";
            }

            if (!view.CanBePrinted)
                return "The active view '" + view.Name + "' cannot be printed or exported.";
            return null;
        }

        static string SafeFileName(string name)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes an underscore, so on Windows "Level 1:
            // Plan" becomes "Level 1_ Plan"; a null name becomes "view".
            var cleaned = (name ?? "view").Select(c => bad.Contains(c) ? '_' : c);
            return new string(cleaned.ToArray());
        }

        /// <summary>
        /// Read a PNG and return it base64 encoded, re-encoded after a
        /// downscale if its longer edge exceeds maxEdge.
        /// </summary>
        /// <param name="file">Path to a PNG on disk.</param>
        /// <param name="maxEdge">Longest edge allowed, in pixels.</param>
        /// <returns>Base64-encoded PNG bytes.</returns>
        static string ReadPngCapped(string file, int maxEdge)
        {
            BitmapSource frame;
            // OnLoad decodes the whole image while the stream is open, so the file can be closed
            // and its folder deleted afterwards.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) frame = BitmapFrame.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

            // A 1568 x 2400 export gives a scale of about 0.653 and comes out near 1024 x 1568.
            // Images within the cap keep their size.
            var longest = Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (longest > maxEdge)
            {
                var scale = (double)maxEdge / longest;
                frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            }

            // The image is always re-encoded, scaled or not, so the returned bytes come from this
            // encoder rather than from the file.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // --- inspection tool ----------------------------------------------

        /// <summary>
        /// Parse a JSON array of integer element ids. Returns null on success,
        /// or an error string.
        /// </summary>
        internal static string ParseIds(string idsJson, out List<ElementId> ids)
        {
            // ids is assigned first, so the out value is an empty list rather than null on every
            // error path.
            ids = new List<ElementId>();
            JArray parsed;
            // Invalid JSON and JSON that is not an array end in the same error below.
            try { parsed = JToken.Parse(idsJson ?? "") as JArray; }
            catch (Exception) { parsed = null; }
            if (parsed == null)
                return "Expected a JSON array of integer element ids, got: " + (idsJson ?? "(nothing)");

            var skipped = new List<string>();
            foreach (var token in parsed)
            {
                // Only JSON integer tokens count, so "2" or 5.0 is collected as not understood.
                // For example, [1, "2"] fails naming "2", even though ids already holds 1.
                if (token.Type == JTokenType.Integer) ids.Add(new ElementId((long)token));
                else skipped.Add(token.ToString(Newtonsoft.Json.Formatting.None));
            }

            // One bad token fails the whole parse even when valid ids were collected; an empty
            // array fails with its own message.
            if (skipped.Count > 0) return "Element ids must be integers; not understood: " + string.Join(", ", skipped);
            if (ids.Count == 0) return "No element ids given.";
            return null;
        }

        /// <summary>
        /// Most elements a single described selection will carry.
        /// </summary>
        internal const int MaxSelectionItems = 500;
        /// <summary>
        /// Most selected elements pushed to the page in a live selection frame.
        /// </summary>
        internal const int MaxLiveSelectionItems = 50;
        /// <summary>
        /// How long a burst of selection changes must stay quiet before the pending frame is
        /// posted.
        /// </summary>
        internal const int SelectionDebounceMs = 150;

        /// <summary>
        /// Describe a bounded slice of elements; ids that don't resolve are
        /// skipped.
        /// </summary>
        internal static JArray DescribeElements(Document doc, ICollection<ElementId> ids)
        {
            // The cap counts described elements, not ids, so unresolved ids do not use up any of
            // the 500 slots.
            var results = new JArray();
            foreach (var id in ids)
            {
                if (results.Count >= MaxSelectionItems) break;
                Element element = doc.GetElement(id);
                if (element == null) continue;

                results.Add(DescribeElement(doc, element));
            }
            return results;
        }

        static JObject DescribeElement(Document doc, Element element)
        {
            string familyName = null, typeName = null;
            try
            {
                // Family instances take their names from their symbol; other elements take them
                // from their type, when GetTypeId resolves to an ElementType.
                var instance = element as FamilyInstance;
                if (instance != null && instance.Symbol != null)
                {
                    familyName = instance.Symbol.FamilyName;
                    typeName = instance.Symbol.Name;
                }
                else
                {
                    var type = doc.GetElement(element.GetTypeId()) as ElementType;
                    if (type != null) { familyName = type.FamilyName; typeName = type.Name; }
                }
            }
            catch (Exception) { /* any element can refuse; name is best-effort */ }

            // If Name cannot be read, the key is still written, as null.
            string name = null;
            try { name = element.Name; }
            catch (Exception) { /* Name throws on a few element kinds */ }

            return new JObject
            {
                ["id"] = element.Id.Value,
                ["uniqueId"] = element.UniqueId,   // stable across save/reload, unlike .Id
                ["category"] = element.Category != null ? element.Category.Name : null,   // null for some element kinds
                ["name"] = name,
                ["familyName"] = familyName,
                ["typeName"] = typeName,
                ["level"] = LevelName(doc, element)
            };
        }

        static string LevelName(Document doc, Element element)
        {
            try
            {
                // LevelId covers the element's own level parameter: the common case.
                ElementId levelId = element.LevelId;
                // An invalid LevelId falls through to the MEP reference level, then to the family
                // level parameter, then to the schedule level parameter, in that order.
                if (levelId == null || levelId == ElementId.InvalidElementId)
                {
                    // MEP curves (ducts, pipes, conduit) record a ReferenceLevel instead.
                    var curve = element as MEPCurve;
                    if (curve != null && curve.ReferenceLevel != null) return curve.ReferenceLevel.Name;

                    // The schedule level parameter is tried only when the element has no family
                    // level parameter at all.
                    var param = element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                             ?? element.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                    levelId = param != null ? param.AsElementId() : null;
                }

                if (levelId == null || levelId == ElementId.InvalidElementId) return null;
                // The id must resolve to a Level; anything else, including an id that does not
                // resolve, gives null.
                return doc.GetElement(levelId) is Level level ? level.Name : null;
            }
            catch (Exception) { return null; }
        }
    }
}
