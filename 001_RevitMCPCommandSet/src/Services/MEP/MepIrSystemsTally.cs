/*
 * Collects each committed MEP system group's ids, reference-map entries, created entries and
 * summary in five shared public fields. AddBuilt appends one group at a time. Prune later removes
 * the ids that a model-presence check reports as gone from all of those collections. Prune only
 * affects ids already added by earlier AddBuilt calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Models.MEP;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Services.MEP
{
    /// <summary>
    /// Thin MEP-named wrapper around the shared per-group commit/rollback accounting
    /// (<see cref="AtomicRunRules"/> + <see cref="RevitCreatedRules"/>), exposed through
    /// <see cref="Prune"/> and <see cref="AddBuilt"/>. The collected fields are public.
    /// </summary>
    internal sealed class MepIrSystemsTally
    {
        public readonly List<object> Built = new List<object>();
        public readonly List<string> CommittedIds = new List<string>();
        public readonly JArray RefMap = new JArray();
        public readonly List<CreatedEntry> Created = new List<CreatedEntry>();
        /// <summary>
        /// One list per AddBuilt call, in call order; each is the same list instance returned by
        /// AddBuilt and stored in that group's Built entry.
        /// </summary>
        public readonly List<List<string>> GroupIds = new List<List<string>>();

        /// <summary>Rollback half: drop every committed id whose element is no longer in the model.</summary>
        public List<string> Prune(Func<string, bool> inModel)
        {
            var removed = RevitCreatedRules.PruneGone(CommittedIds, RefMap, Created, inModel);
            // With nothing removed there is no need to scan the groups.
            if (removed.Count == 0)
            {
                return removed;
            }
            // Exact ordinal matching gives fast lookups while filtering every group list.
            var set = new HashSet<string>(removed, StringComparer.Ordinal);
            foreach (var g in GroupIds)
            {
                // Because Built entries hold these same list instances, this removal also drops
                // the ids from each group's summary.
                g?.RemoveAll(set.Contains);
            }
            return removed;
        }

        /// <summary>Commit half for one finalized system group; returns the committed id list.</summary>
        public List<string> AddBuilt(MepIrGroupInfo group, List<string> stepIds, List<CreatedEntry> created, List<StepRecord> records)
        {
            var committed = RevitCreatedRules.CommittedIds(stepIds, created);
            var refMap = AtomicRunRules.RefMap(records, committed);
            RevitCreatedRules.Annotate(refMap, created);
            CommittedIds.AddRange(committed);
            // The list is stored by reference, not copied, so a later Prune changes it.
            GroupIds.Add(committed);
            foreach (var entry in refMap)
            {
                RefMap.Add(entry);
            }
            // A null created list is treated as empty.
            Created.AddRange(created ?? new List<CreatedEntry>());
            Built.Add(new
            {
                group = group.Group,
                systems = group.Systems ?? new List<string>(),
                steps = group.Steps,
                ids = committed
            });
            return committed;
        }
    }
}
