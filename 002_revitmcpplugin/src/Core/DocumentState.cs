/*
 * Keeps a process-wide identity for the active document, plus two counters that event handlers
 * bump. A client polling meta/state can use them to tell when the document or the active view has
 * changed. The counters use Interlocked and the identity is volatile because handlers and request
 * paths run on different threads.
 */
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Tracks the active document's identity and revision counters for
    /// document changes and view activations, as answered by meta/state.
    /// </summary>
    internal static class DocumentState
    {
        private static long _rev;
        private static long _viewRev;
        private static volatile string _docId = "";

        /// <summary>
        /// Identity of the tracked document (CreationGUID, falling back to Title).
        /// </summary>
        public static string DocId => _docId;

        public static long Rev => Interlocked.Read(ref _rev);

        public static long ViewRev => Interlocked.Read(ref _viewRev);

        public static void Track(Document doc)
        {
            if (doc == null)
            {
                _docId = "";
                return;
            }
            string id;
            try
            {
                // CreationGUID is read by reflection, so a document type without that property, or
                // with an empty value, falls back to Title.
                PropertyInfo p = doc.GetType().GetProperty("CreationGUID");
                object v = p?.GetValue(doc);
                id = v != null ? v.ToString() : null;
                if (string.IsNullOrEmpty(id)) id = doc.Title;
            }
            catch
            {
                id = doc.Title;
            }
            // A switch to a different document bumps rev once on its own. A null document clears
            // the id without bumping rev.
            if (id != _docId)
            {
                _docId = id;
                Interlocked.Increment(ref _rev);
            }
        }

        public static void OnDocumentChanged(Document doc)
        {
            Track(doc);
            // A change that also switches documents bumps rev twice: once in Track and once here.
            Interlocked.Increment(ref _rev);
        }

        public static void OnViewActivated(Document doc)
        {
            Track(doc);
            Interlocked.Increment(ref _viewRev);
        }

        /// <summary>
        /// Snapshot of what the meta/state method answers.
        /// </summary>
        public static object Snapshot()
        {
            return new { doc = _docId, rev = Rev, viewRev = ViewRev };
        }
    }
}
