/*
 * Checks and orders version strings, keeps the persisted install state (current, previous and
 * versions known to be bad), and turns that state plus the folders on disk into a boot plan. Plan
 * works on a clone and runs four steps in order: roll back after a start that left its marker,
 * promote a staged version, choose what actually loads, then pick folders for retention. The
 * caller writes plan.State back and carries out Promote, DropPending and DropVersions. RollBack
 * and PromoteInSession change the state object they are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace VeldaVio
{
    /// <summary>
    /// Version strings, shared by the loader and the plugin.
    /// </summary>
    internal static class Versions
    {
        /// <summary>
        /// The only version strings the loader will build a path from. No rooting, no
        /// separators, no '..', no leading dot: a version arrives from a per-machine,
        /// per-user file and must never be able to escape ProgramData\revit_mcp_plugin.
        /// </summary>
        internal static bool IsSafe(string version)
        {
            // The length cap and the first-character test run first, so an empty string, ".x" or
            // "-x" fails at once; "1..2" fails the ".." test even though each of its characters is
            // allowed.
            if (string.IsNullOrEmpty(version) || version.Length > 64)
            {
                return false;
            }

            if (!char.IsLetterOrDigit(version[0]) || version.Contains(".."))
            {
                return false;
            }

            foreach (char c in version)
            {
                // Only ASCII letters and digits pass this test, so a non-ASCII letter that
                // char.IsLetterOrDigit accepted as the first character is still rejected here.
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                          || c == '.' || c == '-' || c == '+' || c == '_';
                if (!ok)
                {
                    return false;
                }
            }

            return true;
        }

        private static readonly char[] Separators = new char[] { '.', '-', '+', '_' };

        /// <summary>
        /// Orders versions so that "1.10.0" is newer than "1.9.0", compares the pre-release
        /// identifiers of e.g. "2.0.0-rc.10" vs "rc.9", and never calls a build with more
        /// segments but an identical prefix older ("1.0.0" vs "1.0.0-rc.1").
        /// </summary>
        internal static int Compare(string a, string b)
        {
            if (a == null || b == null)
            {
                // A null sorts before any string and two nulls are equal, so a missing current
                // version is older than every named one.
                return a == null ? (b == null ? 0 : -1) : 1;
            }

            // Splitting on all four separators turns "2.0.0-rc.10" into [2,0,0,rc,10]; the
            // separators themselves are never compared, so "1.0" and "1-0" compare equal.
            string[] left = a.Split(Separators);
            string[] right = b.Split(Separators);
            int count = Math.Min(left.Length, right.Length);
            for (int i = 0; i < count; i++)
            {
                long la = 0; long lb = 0;
                // IsDigits allows at most 18 characters, so long.TryParse cannot overflow; a
                // longer run of digits is compared as text instead.
                bool numeric = IsDigits(left[i]) && long.TryParse(left[i], out la);
                bool numericRight = IsDigits(right[i]) && long.TryParse(right[i], out lb);
                // A segment pair is compared as numbers only when both sides are numeric, so "10"
                // against "9" gives 1; a mixed pair such as "rc" against "1" uses ordinal text
                // comparison that ignores case.
                int cmp = numeric && numericRight
                    ? la.CompareTo(lb)
                    : string.Compare(left[i], right[i], StringComparison.OrdinalIgnoreCase);
                if (cmp != 0)
                {
                    return cmp < 0 ? -1 : 1;
                }
            }

            // When one list is a prefix of the other, the longer list wins: "1.0.0-rc.1" (5
            // segments) compares greater than "1.0.0" (3 segments).
            return left.Length.CompareTo(right.Length);
        }

        internal static bool Same(string a, string b)
        {
            // This is an exact text match that ignores case, and a null never matches anything,
            // not even another null.
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDigits(string s)
        {
            // Empty segments, which come from "1..0" or a trailing separator, and runs of more
            // than 18 digits count as non-numeric.
            if (s.Length == 0 || s.Length > 18)
            {
                return false;
            }

            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// %ProgramData%\revit_mcp_plugin\current.json, read and written with
    /// DataContractJsonSerializer.
    /// </summary>
    [DataContract]
    internal sealed class InstallState
    {
        /// <summary>
        /// These names set the JSON keys, so current.json has the form
        /// {"version":...,"previous":...,"bad":[...]}.
        /// </summary>
        [DataMember(Name = "version", Order = 1)]
        public string Version { get; set; }

        [DataMember(Name = "previous", Order = 2)]
        public string Previous { get; set; }

        [DataMember(Name = "bad", Order = 3)]
        public List<string> Bad { get; set; }

        internal IList<string> BadList
        {
            // Bad is null when the key is missing from the JSON, so this getter creates the list
            // on first use, and callers can read or add to it without checking for null.
            get { return Bad ?? (Bad = new List<string>()); }
        }

        internal bool IsBad(string version)
        {
            return version != null && BadList.Any(b => Versions.Same(b, version));
        }

        internal void AddBad(string version)
        {
            if (version != null && !IsBad(version))
            {
                BadList.Add(version);
            }
        }

        internal InstallState Clone()
        {
            // The bad list is copied, so the clone and the original can change independently; Plan
            // relies on this to leave the caller's state untouched.
            return new InstallState { Version = Version, Previous = Previous, Bad = new List<string>(BadList) };
        }

        internal static InstallState Read(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    // A missing file, a read error, or content that Parse rejects all give an
                    // empty state, which Plan treats as having no recorded version.
                    return new InstallState();
                }

                byte[] bytes = File.ReadAllBytes(path);
                return Parse(bytes) ?? new InstallState();
            }
            catch (Exception)
            {
                return new InstallState();
            }
        }

        internal static InstallState Parse(byte[] json)
        {
            try
            {
                int length = json.Length;
                int start = 0;
                // Skip a UTF-8 BOM.
                if (length >= 3 && json[0] == 0xEF && json[1] == 0xBB && json[2] == 0xBF)
                {
                    start = 3;
                }

                // The stream starts after any BOM, so the serializer sees only the JSON text.
                using (var stream = new MemoryStream(json, start, length - start))
                {
                    var serializer = new DataContractJsonSerializer(typeof(InstallState));
                    var state = (InstallState)serializer.ReadObject(stream);
                    if (state == null)
                    {
                        return null;
                    }

                    // Anything that would not pass IsSafe is treated as not said at all.
                    if (!Versions.IsSafe(state.Version))
                    {
                        // Example: a version of "..\x" fails IsSafe and becomes null here, so Plan
                        // treats it as if no version were recorded.
                        state.Version = null;
                    }

                    if (!Versions.IsSafe(state.Previous))
                    {
                        state.Previous = null;
                    }

                    // Unsafe names are filtered out of the bad list too, and a null or missing
                    // list becomes an empty one.
                    state.Bad = state.BadList.Where(Versions.IsSafe).ToList();
                    return state;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal byte[] ToJson()
        {
            // Creating a real list before writing means the JSON always contains a "bad" array,
            // even when it is empty.
            Bad = new List<string>(BadList);
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(InstallState));
                serializer.WriteObject(stream, this);
                return stream.ToArray();
            }
        }

        internal void Write(string path)
        {
            // The random suffix keeps two writers from sharing one temp file; the full content is
            // written there before it takes current.json's place.
            string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            File.WriteAllBytes(tmp, ToJson());
            // Replace the existing file; move into place when there is none yet.
            if (File.Exists(path))
            {
                // A null backup name means no copy of the old current.json is kept.
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }

    /// <summary>
    /// Decides which folder the loader serves, from the state and what is on disk.
    /// </summary>
    internal sealed class LoaderPlan
    {
        /// <summary>State as it should be after this boot: version = what loads now.</summary>
        public InstallState State;
        /// <summary>Versions\&lt;name&gt; that must load now.</summary>
        public string Load;
        /// <summary>pending\&lt;name&gt; that becomes versions\&lt;name&gt; on success.</summary>
        public string Promote;
        /// <summary>Complete pending versions that were not promoted.</summary>
        public List<string> DropPending = new List<string>();
        /// <summary>versions\ entries retention may remove (never current or previous).</summary>
        public List<string> DropVersions = new List<string>();
        /// <summary>Human trail for the loader log and for tests.</summary>
        public List<string> Notes = new List<string>();
    }

    /// <summary>
    /// Holds the install-state decisions: Plan at boot, RollBack after a failed start, and
    /// PromoteInSession after a hot reload; none of them reads or writes files.
    /// </summary>
    internal static class LoaderRules
    {
        /// <summary>
        /// The boot decision. <paramref name="versions"/> are the directory names under
        /// versions\ that can actually be loaded; <paramref name="completePending"/> are the
        /// names that own a .complete marker.
        /// </summary>
        internal static LoaderPlan Plan(InstallState state, string markerVersion,
            ICollection<string> versions, ICollection<string> completePending)
        {
            // Plan works on a clone, so the caller's state changes only if the caller writes
            // plan.State back.
            var plan = new LoaderPlan { State = (state ?? new InstallState()).Clone() };
            var s = plan.State;
            versions = versions ?? new List<string>();
            completePending = completePending ?? new List<string>();

            // 1) A surviving marker for the current version means its last start did not
            //    finish: mark it bad and fall back.
            if (markerVersion != null)
            {
                // Example: marker "1.2.0", current "1.2.0", and previous "1.1.0" on disk and not
                // bad: 1.2.0 is marked bad and 1.1.0 becomes current with no previous. A marker
                // for any other version only adds a note.
                if (Versions.Same(markerVersion, s.Version))
                {
                    RollBack(s, markerVersion, versions, plan.Notes, "did not finish starting last time");
                }
                else
                {
                    plan.Notes.Add("A start marker for " + markerVersion + " was left behind, but "
                                   + (s.Version ?? "no version") + " is current; ignored.");
                }
            }

            // 2) Promote the highest complete pending version that is newer than the
            //    current one and not known bad.
            string promote = null;
            foreach (string name in completePending)
            {
                // Skipping versions in the bad list means a version that once failed to start is
                // never promoted, even when it is staged again.
                if (!Versions.IsSafe(name) || s.IsBad(name))
                {
                    continue;
                }
                // Only strictly newer versions qualify, and with no current version any complete
                // one does. Example: current 1.2.0, pending 1.1.0, 1.2.0 and 1.3.0 gives 1.3.0.
                if (s.Version != null && Versions.Compare(name, s.Version) <= 0)
                {
                    continue;
                }

                if (promote == null || Versions.Compare(name, promote) > 0)
                {
                    promote = name;
                }
            }

            // Every complete pending name except the chosen one is listed for removal, including
            // older and bad ones; when nothing was chosen, promote is null, Same returns false,
            // and all of them are listed.
            foreach (string name in completePending)
            {
                if (!Versions.Same(name, promote))
                {
                    plan.DropPending.Add(name);
                }
            }

            if (promote != null)
            {
                plan.Promote = promote;
                if (s.Version != null)
                {
                    // The outgoing current version becomes previous, so if the promoted version
                    // later fails to start, RollBack has a version to fall back to.
                    s.Previous = s.Version;
                }

                s.Version = promote;
                plan.Notes.Add("Promoted " + promote + (s.Previous != null ? " (previous: " + s.Previous + ")." : "."));
            }

            // 3) Pick what actually loads. A version that is not on disk can never load, so
            //    the state is moved off it instead of looping back to the same failure.
            Func<string,bool> exists = v => v != null && (versions.Contains(v, StringComparer.OrdinalIgnoreCase)
                                                          || Versions.Same(v, plan.Promote));
            // exists also counts the promoted name as present although it still sits in pending\,
            // because the plan's Promote moves it into versions\.
            if (!exists(s.Version))
            {
                string restore = null;
                // The fallback order is: previous when it is on disk and not bad, then the newest
                // version on disk that is not bad, then the newest on disk even if bad; with
                // nothing in versions\, restore stays null and nothing loads.
                if (exists(s.Previous) && !s.IsBad(s.Previous))
                {
                    restore = s.Previous;
                }

                if (restore == null)
                {
                    restore = Newest(versions.Where(v => Versions.IsSafe(v) && !s.IsBad(v)));
                }

                if (restore == null)
                {
                    restore = Newest(versions.Where(Versions.IsSafe));
                }

                if (restore != null)
                {
                    plan.Notes.Add((s.Version == null ? "No current version recorded" : "Version " + s.Version + " is missing")
                                   + "; starting " + restore + ".");
                }

                s.Version = restore;
                // Previous is cleared when it just became current or is not on disk, so it never
                // repeats Version or names a missing folder.
                if (Versions.Same(s.Previous, restore) || !exists(s.Previous))
                {
                    s.Previous = null;
                }
            }

            plan.Load = s.Version;

            // 4) Retention: keep current, previous and anything newer that is not bad;
            //    drop the rest.
            foreach (string name in versions)
            {
                // The current and previous versions are always kept.
                if (Versions.Same(name, s.Version) || Versions.Same(name, s.Previous))
                {
                    continue;
                }

                // Example: current 1.3.0, previous 1.2.0, and on disk 1.0.0, 1.2.0, 1.3.0 and a
                // bad 1.4.0: 1.0.0 is older and 1.4.0 is bad, so both are dropped, while a newer
                // 1.5.0 that is not bad would stay. With no current version, everything except
                // previous is dropped.
                if (s.IsBad(name) || s.Version == null || Versions.Compare(name, s.Version) < 0)
                {
                    plan.DropVersions.Add(name);
                }
            }

            return plan;
        }

        /// <summary>
        /// Puts <paramref name="failed"/> aside: remembers it as bad, and falls back to the
        /// previous version only when there really is one on disk (otherwise the failed
        /// version stays current, so the catalog never describes a folder that is not there).
        /// Returns the version current start-up should report afterwards.
        /// </summary>
        internal static string RollBack(InstallState s, string failed, ICollection<string> versions,
            List<string> notes, string why)
        {
            // The failed version is marked bad whether or not there is a fallback, and that is
            // what stops Plan from promoting it again.
            s.AddBad(failed);
            // A null versions collection skips the on-disk check, so previous then only has to be
            // named, different from the failed version, and not bad.
            bool previousExists = s.Previous != null
                                  && !Versions.Same(s.Previous, failed)
                                  && !s.IsBad(s.Previous)
                                  && (versions == null || versions.Contains(s.Previous, StringComparer.OrdinalIgnoreCase));
            // The state falls back only when the failed version is the current one; otherwise only
            // the bad list and the notes change.
            if (Versions.Same(s.Version, failed) && previousExists)
            {
                notes.Add("Gardetec " + failed + " " + why + "; falling back to " + s.Previous
                          + " and never promoting " + failed + " again.");
                s.Version = s.Previous;
                s.Previous = null;
            }
            else
            {
                notes.Add("Gardetec " + failed + " " + why + "; there is no earlier version to fall back"
                          + " to, so it stays current. " + failed + " is never promoted again.");
            }

            return s.Version;
        }

        /// <summary>
        /// Moves current.json on after an in-session hot reload: the version being left
        /// becomes previous. 'bad' is left alone.
        /// </summary>
        internal static void PromoteInSession(InstallState s, string version)
        {
            // Applying the version that is already current changes nothing, so previous is never
            // overwritten with that same version.
            if (!Versions.Same(s.Version, version))
            {
                if (s.Version != null)
                {
                    s.Previous = s.Version;
                }

                s.Version = version;
            }
        }

        /// <summary>
        /// Returns null for an empty sequence; on a tie the first version seen stays, because only
        /// a strictly greater Compare replaces best.
        /// </summary>
        private static string Newest(IEnumerable<string> versions)
        {
            string best = null;
            foreach (string v in versions)
            {
                if (best == null || Versions.Compare(v, best) > 0)
                {
                    best = v;
                }
            }

            return best;
        }
    }
}
