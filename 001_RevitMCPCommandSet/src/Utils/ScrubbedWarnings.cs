/*
 * Keeps scrubbed strings only: Collection<T> routes every add, insert and indexed set through
 * InsertItem or SetItem, so overriding those two covers every way in.
 */
using System;
using System.Collections.ObjectModel;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// A Collection&lt;string&gt; that runs every warning it is given through a scrub function as it
    /// lands, covering Add / Insert / [i] = and list initialisers alike.  With no scrub function the
    /// text is stored as-is.
    /// </summary>
    public sealed class ScrubbedWarnings : Collection<string>
    {
        private readonly Func<string, string> _scrub;

        public ScrubbedWarnings(Func<string, string> scrub) { _scrub = scrub ?? (s => s); }

        /// <summary>
        /// Null items are passed to the scrub function as they are.
        /// </summary>
        protected override void InsertItem(int index, string item) { base.InsertItem(index, _scrub(item)); }
        protected override void SetItem(int index, string item) { base.SetItem(index, _scrub(item)); }
    }
}
