/*
 * Pure rules for export timeouts. Extension maps a format word to its file extension, and
 * ExpectedPath predicts the single file an export should write, or returns null when that cannot
 * be known. WithExpectedPath adds that prediction to a timed-out reply under expected_file_path.
 * Only a plain wait timeout is stamped; replies marked not_run or recovery, or not marked
 * timed_out, come back without the key.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// The queue-wait decision for the export tools - the export face of the
    /// timeout facility: the caller's requested wall time is STATED in the
    /// registration object, so the queue waits that long and the answer's "requested
    /// wall time" is the caller's wall time (with its source named), the expected
    /// artifact path rides on the TimedOut body, and `not_run` stays a queue fact -
    /// never a guess that the click never ran. Pure translation with no SDK or Revit
    /// types; the TimedOut ENVELOPE (isError / timed_out) is never touched.
    /// </summary>
    public static class ExportWaitRules
    {
        /// <summary>
        /// What an export tool asked for and got when its caller stated no wall time -
        /// the SDK's built-in per-command default. The answer NAMES which wall it used:
        /// a TimedOut without this marker means the caller's own wall ran out (the
        /// queue honoured what was asked, exactly).
        /// </summary>
        public const int DefaultWaitMs = 60000;

        /// <summary>
        /// The TimedOut body key carrying the headline artifact's expected path - what
        /// the agent polls for when the wait ran out. Present on the wait_timeout body
        /// only (the recovery body derives its own path - see
        /// <c>RecoveryResponseRules.ExportBody</c>), and ABSENT whenever
        /// <see cref="ExpectedPath"/> is null - image (naming unknown) and a multi-view
        /// PDF/DWG (individuals or a combined merge: not derivable from one stated name,
        /// and this tool never guesses).
        /// </summary>
        public const string ExpectedPathKey = "expected_file_path";

        /// <summary>The artifact extension a finished export of this format writes - "png" for image.</summary>
        public static string Extension(string format)
        {
            // Case and surrounding spaces are ignored; null or an unlisted format such as jpg
            // gives null, which ExpectedPath treats as not derivable.
            switch ((format ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "pdf": return "pdf";
                case "dwg": return "dwg";
                case "ifc": return "ifc";
                case "image": return "png";
                default: return null;
            }
        }

        /// <summary>
        /// The headline artifact's path -
        /// <paramref name="folderPath"/><c>\</c><paramref name="fileName"/>
        /// <c>+</c> "." <c>+</c> <see cref="Extension"/> - or <c>null</c> when the
        /// naming is not derivable: image (one file per view, per-view names we do not
        /// see), PDF/DWG at <c>viewCount &gt; 1</c> (individual files each carry a
        /// suffix; a combined merge may take another stem), or a missing folder or
        /// file name. IFC at any viewCount derives: exportAllViews=false is ONE file
        /// under exactly the stated name.
        /// </summary>
        public static string ExpectedPath(string folderPath, string fileName, string format, int viewCount)
        {
            var ext = Extension(format);
            // Any absent input stops derivation rather than producing a partial path.
            if (ext == null || string.IsNullOrWhiteSpace(folderPath) || string.IsNullOrWhiteSpace(fileName)) return null;
            // IFC is exempt from the view count. With folder exports and file model: format ifc
            // with viewCount 3 gives exports\model.ifc, format pdf with viewCount 2 gives null,
            // and pdf with viewCount 1 or 0 gives exports\model.pdf.
            if (ext != "ifc" && viewCount > 1) return null;
            if (ext == "png") return null; // image writes per-view names, so png NEVER derives
            // Path.Combine adds a separator only when the folder lacks one, so a folder given with
            // or without a trailing backslash yields the same path.
            return Path.Combine(folderPath, fileName + "." + ext);
        }

        /// <summary>
        /// The handler's TimedOut result with the derived path riding on it - or the
        /// result UNCHANGED: guarded like every recovery, so a non-wait payload (a
        /// stale IsTimeoutResult binding) is never stamped with "the expected artifact".
        /// </summary>
        public static JObject WithExpectedPath(object timedOutEnvelope, string folderPath, string fileName, string format, int viewCount)
        {
            // A JObject is used as it is and changed in place. Any other object, such as the
            // anonymous reply from CommandTimeouts.TimedOutResult, is serialised into a new
            // JObject with the same property names.
            var envelope = timedOutEnvelope as JObject ?? JObject.FromObject(timedOutEnvelope);
            // A missing or non-true timed_out, or any not_run or recovery key, means this is not a
            // plain wait timeout.
            var isWait = envelope.Value<bool?>("timed_out") == true
                         && envelope["not_run"] == null && envelope["recovery"] == null;
            var expected = ExpectedPath(folderPath, fileName, format, viewCount);
            // Both conditions must hold; otherwise the envelope is returned with only its existing
            // keys.
            if (isWait && expected != null) envelope[ExpectedPathKey] = expected;
            return envelope;
        }
    }
}
