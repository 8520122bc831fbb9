/*
 * Keeps write results tied to the transaction. Per-element outcomes collect planned parameter
 * names and failures, and every report of what was written depends on a commit fact, either passed
 * in or read from FidelityEnvelope.Committed. Results, IfCommitted and CommittedCount are lazy:
 * they read the commit fact when the result is enumerated or serialized, not when it is built, so
 * sending must come after the commit is known. PlacementHeightRules separately chooses, names and
 * matches the host plane for a family instance placed above its level, with a 0.01 mm height
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Per-element outcome of a planned write. Its result reports the planned
    /// names as written only when the commit actually happened.
    /// </summary>
    public sealed class WriteOutcome
    {
        public WriteOutcome(string elementId, string writtenKey)
        {
            ElementId = elementId;
            // writtenKey is the key of the written-names list in ToResult, so a null key throws
            // here. elementId is not checked.
            _writtenKey = writtenKey ?? throw new ArgumentNullException("writtenKey");
        }

        /// <summary>
        /// Key name of this outcome's "written" list in its result.
        /// </summary>
        readonly string _writtenKey;

        public string ElementId { get; }

        // What each element will take, by NAME. Names only -- never the value.
        public List<string> Planned { get; } = new List<string>();

        public List<object> Failed { get; } = new List<object>();

        /// <summary>
        /// An outcome with nothing planned is not Ok even when nothing failed, so an element left
        /// with no writes is not reported as a success.
        /// </summary>
        public bool Ok { get { return Failed.Count == 0 && Planned.Count > 0; } }

        /// <summary>
        /// Move a planned parameter into <c>failed</c> with its code and reason.
        /// </summary>
        public void Fail(string name, string code, string reason)
        {
            // List.Remove drops only the first matching name and does nothing when the name was
            // not planned; the failure entry is added in either case.
            Planned.Remove(name);
            Failed.Add(new
            {
                name,
                code,
                reason,
            });
        }

        /// <summary>
        /// <paramref name="committed"/> is the caller's commit fact: the planned
        /// names are reported as written only when it holds, and as not written
        /// otherwise.
        /// </summary>
        public IDictionary<string, object> ToResult(bool committed)
        {
            // Planned is copied with ToList, so later edits do not change a returned result, while
            // Failed is passed as the live list. For example, with committed false and Planned
            // [Width], the result is ok false, written [] and notWritten [Width].
            return new Dictionary<string, object>
            {
                { "elementId", ElementId },
                { "ok", committed && Ok },
                { _writtenKey, committed ? Planned.ToList() : new List<string>() },
                { "notWritten", committed ? new List<string>() : Planned.ToList() },
                { "failed", Failed },
            };
        }
    }

    /// <summary>
    /// Commit-gated result mapping for write commands.
    /// </summary>
    public static class WriteResults
    {
        /// <summary>
        /// Each outcome's ToResult under the envelope's commit fact.
        /// </summary>
        public static IEnumerable<object> Results(
            FidelityEnvelope env,
            IEnumerable<WriteOutcome> outcomes)
        {
            // This is a lazy iterator: env.Committed is read as each item is enumerated, so
            // enumerating after the commit reports the written names.
            foreach (var outcome in outcomes)
                yield return outcome.ToResult(env.Committed);
        }

        /// <summary>
        /// Yields the items only when env.Committed holds; the source is not
        /// enumerated at all otherwise.
        /// </summary>
        public static IEnumerable<T> IfCommitted<T>(
            FidelityEnvelope env,
            IEnumerable<T> items)
        {
            // The commit check runs at the first enumeration, not when IfCommitted is called.
            if (!env.Committed)
                yield break;
            foreach (var item in items)
                yield return item;
        }

        /// <summary>
        /// The source names that were also written, in source order and without
        /// repeats. Names are compared exactly.
        /// </summary>
        public static List<string> NamesWritten(
            IEnumerable<string> sourceNames,
            IEnumerable<string> writtenNames)
        {
            var written = new List<string>();
            if (sourceNames == null || writtenNames == null)
                return written;
            var writtenSet = new HashSet<string>(
                writtenNames, StringComparer.Ordinal);
            foreach (var name in sourceNames)
            {
                // For example, source [A,B,A,C] with written [C,A] gives [A,C]: source order is
                // kept, repeats are dropped, and "a" would not match "A".
                if (writtenSet.Contains(name) && !written.Contains(name))
                    written.Add(name);
            }
            return written;
        }

        /// <summary>
        /// Add the ids of elements with planned writes to the envelope, ONLY
        /// under the committed fact and without repeats.
        /// </summary>
        public static void AddWrittenElementIds(
            FidelityEnvelope env,
            bool committed,
            IEnumerable<WriteOutcome> outcomes)
        {
            // This uses the committed argument, not env.Committed. Only outcomes with at least one
            // planned name are added, and each id is added once.
            if (!committed) return;
            foreach (var outcome in outcomes)
            {
                if (outcome.Planned.Count <= 0 ||
                    env.ElementIds.Contains(outcome.ElementId)) continue;
                env.ElementIds.Add(outcome.ElementId);
            }
        }

        /// <summary>
        /// A count that resolves to <paramref name="ifCommitted"/> or
        /// <paramref name="otherwise"/> when it is serialized, by the envelope's
        /// commit fact at that time.
        /// </summary>
        public static object CountWhenCommitted(
            FidelityEnvelope env,
            int ifCommitted,
            int otherwise) =>
            new CommittedCount(env, ifCommitted, otherwise);
    }

    /// <summary>
    /// JSON-serializes as the commit-resolved int at send time.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(CommittedCountConverter))]
    public sealed class CommittedCount
    {
        private readonly FidelityEnvelope _env;
        private readonly int _ifCommitted;
        private readonly int _otherwise;

        public CommittedCount(FidelityEnvelope env, int ifCommitted, int otherwise)
        {
            if (env == null)
                throw new ArgumentNullException("env");
            _env = env;
            _ifCommitted = ifCommitted;
            _otherwise = otherwise;
        }

        /// <summary>
        /// Value is evaluated on every read, so serializing before and after the commit can produce
        /// different numbers.
        /// </summary>
        public int Value { get { return _env.Committed ? _ifCommitted : _otherwise; } }
    }

    public sealed class CommittedCountConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type objectType) =>
            objectType == typeof(CommittedCount);

        /// <summary>
        /// CanRead is false, so Json.NET does not call ReadJson, which throws; the converter is
        /// write-only.
        /// </summary>
        public override bool CanRead => false;

        public override object ReadJson(
            Newtonsoft.Json.JsonReader reader,
            Type objectType,
            object existingValue,
            Newtonsoft.Json.JsonSerializer serializer) =>
            throw new NotSupportedException();

        public override void WriteJson(
            Newtonsoft.Json.JsonWriter writer,
            object value,
            Newtonsoft.Json.JsonSerializer serializer)
        {
            // Writes the bare integer in place of the object.
            writer.WriteValue(((CommittedCount)value).Value);
        }
    }

    /// <summary>
    /// Where a family instance is hosted when it is placed at a height above
    /// its level.
    /// </summary>
    public static class PlacementHeightRules
    {
        /// <summary>Revit's placement type name for work-plane-based families.</summary>
        public const string WorkPlaneBased = "WorkPlaneBased";

        public const string HostLevel = "level";
        public const string HostLevelPlane = "level_plane";
        public const string HostRaisedPlane = "raised_reference_plane";

        /// <summary>The name prefix of the reference planes this tool creates.</summary>
        public const string RaisedPlanePrefix = "Gardetec work plane ";

        /// <summary>
        /// Tolerance on a plane normal's Z component for the plane to count as
        /// horizontal.
        /// </summary>
        public const double UprightTolerance = 1e-6;

        public static bool WorkPlaneAboveLevel(string placementType, double zMm)
        {
            // A non-finite height is never treated as above the level.
            if (Double.IsNaN(zMm) || Double.IsInfinity(zMm)) return false;
            // Only the exact, case-sensitive placement type qualifies. Heights within 0.01 mm of
            // zero in either direction, such as 0.005 or -0.01, count as on the level.
            return
                string.Equals(placementType, WorkPlaneBased, StringComparison.Ordinal)
                && Math.Abs(zMm) > 0.01;
        }

        /// <summary>
        /// A raised reference plane for a work-plane-based family above its level;
        /// otherwise the level's own plane for a work-plane-based family, or the
        /// level itself.
        /// </summary>
        public static string HostFor(string placementType, double zMm)
        {
            // For example, WorkPlaneBased at 0 gives level_plane and at 1200 gives
            // raised_reference_plane, while OneLevelBased at 1200 gives level.
            if (!WorkPlaneAboveLevel(placementType, zMm))
                return placementType == WorkPlaneBased ? HostLevelPlane : HostLevel;
            return HostRaisedPlane;
        }

        /// <summary>The plane's name, built from the level id and the height in mm.</summary>
        public static string RaisedPlaneName(long levelId, double zMm)
        {
            // For example, level 311 at 1200.5 gives the prefix followed by "311 +1200.5 mm", and
            // at -300 gives "311 -300 mm". Zero gets a plus sign, and digits beyond the third
            // decimal are rounded away.
            return RaisedPlanePrefix
                + levelId.ToString(CultureInfo.InvariantCulture)
                + " "
                + (zMm >= 0 ? "+" : "")
                + zMm.ToString("0.###", CultureInfo.InvariantCulture)
                + " mm";
        }

        /// <summary>An existing plane qualifies if it lies within 0.01 mm of the wanted height and faces up.</summary>
        public static bool IsUpright(double nz) =>
            !double.IsNaN(nz) && nz >= 1.0 - UprightTolerance;

        public static bool PlaneMatches(double planeZMm, double wantZMm, double nz)
        {
            // The height must fall within an absolute 0.01 mm band and the normal must point up.
            // An nz of 1 passes, while -1, facing down, fails.
            return !double.IsNaN(planeZMm)
                && Math.Abs(planeZMm - wantZMm) <= 0.01
                && IsUpright(nz);
        }

        /// <summary>The refusal message, naming the reason when one is given.</summary>
        public static string RefusalMessage(
            string familyAndType, string placementType, double zMm,
            string levelName, string reason = null)
        {
            // The reason is added in parentheses only when it is not blank.
            string z = zMm.ToString("0.####", CultureInfo.InvariantCulture);
            return "'" + familyAndType + "' is a " + placementType
                + " family (it is hosted on a work plane or a face, not on a "
                + "level). No reference plane " + z
                + " mm above level '" + levelName + "' could host it"
                + (string.IsNullOrWhiteSpace(reason) ? "" : " (" + reason + ")")
                + ", so nothing was placed. Place it at z 0 on the level, host it "
                + "on a real floor or ceiling face in Revit (this tool has no host "
                + "parameter), or choose a level-based (OneLevelBased) family.";
        }
    }
}
