/*
 * Data holders for connector facts read from family definitions. FamilyConnectorRead groups the
 * FamilyConnectorFact entries read from one family, or the reason none could be read.
 * FamilyConnectorCache keeps one such read per long key, so a family is read at most once while
 * the cache lives. The types carry no behaviour; whoever fills them decides what they hold.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// One family-authored connector, as fact: where in the authored family file it sits,
    /// what it is (the classification enumerates fixed to text with the intersection
    /// rule stated), and the mm geometry of the VIEW that declares it - only
    /// cross-verified connectors (the passes agree, or one disclaims - their own
    /// coherence gate) reach these fields; the rest frame only the status line.
    /// </summary>
    public sealed class FamilyConnectorFact
    {
        public int Index { get; set; }
        public string Domain { get; set; }
        public string Classification { get; set; }
        public string Direction { get; set; }
        public double[] OriginMm { get; set; }
        public double[] Facing { get; set; }
        public string Shape { get; set; }
        /// <summary>
        /// The sizes are nullable, so a dimension that was not read stays null instead of 0 and is
        /// not mistaken for a zero-sized connector.
        /// </summary>
        public double? WidthMm { get; set; }
        public double? HeightMm { get; set; }
        public double? DiameterMm { get; set; }
    }

    /// <summary>
    /// What the family's definition carries, as read - or WHY it carries none. A family
    /// whose file defines no connector is a FACT, not a zero count, and
    /// <see cref="Unreadable"/> then names which of the three shapes it arrived in: no
    /// manager, an unopenable document (opening statted it - missing, outside
    /// allow_library_families, or corrupt), and an open that handed the binding nothing -
    /// a genuine null, or a FamilyLoadException (the binding's contract) whose detail is
    /// folded into this text by the binding, since the exception itself never leaves it.
    /// </summary>
    public sealed class FamilyConnectorRead
    {
        /// <summary>
        /// Get-only and created with the object, so it is never null; callers add to it rather than
        /// replace it.
        /// </summary>
        public List<FamilyConnectorFact> Connectors { get; } = new List<FamilyConnectorFact>();
        /// <summary>
        /// Free text. The class itself does not tie a non-null reason to an empty Connectors list.
        /// </summary>
        public string Unreadable { get; set; }
        public bool HasNested { get; set; }
    }

    /// <summary>
    /// Memo for the file-backed class - one family opened at most once per prepared
    /// answer, byte-identical facts across every instance of one schedule group. One
    /// non-shared run has at most a schedule's worth of INSTANCE rows and occurrences,
    /// which coincide within it one-to-one, so the instance side is the open count by
    /// construction. Hostless connectors and nested instances have no row to live
    /// in: at most a handful per history in practice, each the plain capped open -
    /// unmemoised only because their survivors reach no value, not bounded (a sweep
    /// over such families is exactly what the cap is for). Null is honoured abstention
    /// - "refused by this cap or by policy" - and is cached like any fact: an oversized
    /// family is not re-opened once per instance. Prepare-confined: never reaches a
    /// handler.
    /// </summary>
    public sealed class FamilyConnectorCache
    {
        /// <summary>
        /// Values may be null as cached abstentions, so test presence with TryGetValue or
        /// ContainsKey rather than by a null result. The field is readonly, but the dictionary's
        /// contents can still change.
        /// </summary>
        internal readonly Dictionary<long, FamilyConnectorRead> Reads =
            new Dictionary<long, FamilyConnectorRead>();
    }
}
