// Stand-in for Revit's API: failures raised at commit, the preprocessor the code installs, and their accessors.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public bool ClearAfterRollback { get; private set; }
        public bool ForcedModalHandling { get; private set; } = true;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
    }

    public partial class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        internal FailureDefinitionId(Guid guid, FailureSeverity severity, string text) { Guid = guid; Severity = severity; Text = text; }
        public Guid Guid { get; }
        internal FailureSeverity Severity { get; } = FailureSeverity.Warning;
        internal string Text { get; } = "";
        public bool IsValidObject => true;
        public bool Equals(FailureDefinitionId other) => other is object && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static partial class BuiltInFailures
    {
        private static FailureDefinitionId D(string g, FailureSeverity s, string text) => new FailureDefinitionId(new Guid(g), s, text);

        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue { get; } = D("6f1e8e0a-0000-4000-8000-000000000001", FailureSeverity.Warning, "Elements have duplicate 'Mark' values.");
        }

        public static class GroupFailures
        {
            public static FailureDefinitionId MembersExcluded { get; } = D("6f1e8e0a-0000-4000-8000-000000000002", FailureSeverity.Error, "Group members were excluded.");
            public static FailureDefinitionId MembersExcludedWarn { get; } = D("6f1e8e0a-0000-4000-8000-000000000003", FailureSeverity.Warning, "Group members were excluded.");
        }

        public static class OverlapFailures
        {
            public static FailureDefinitionId DuplicateInstances { get; } = D("6f1e8e0a-0000-4000-8000-000000000004", FailureSeverity.Warning, "There are identical instances in the same place.");
        }
    }

    public partial class FailureMessage
    {
        private readonly List<ElementId> _failing = new List<ElementId>();
        private readonly List<ElementId> _additional = new List<ElementId>();
        private string _text;

        public FailureMessage(FailureDefinitionId id) { FailureDefinitionId = id; }

        public FailureDefinitionId FailureDefinitionId { get; }
        public FailureDefinitionId GetFailureDefinitionId() => FailureDefinitionId;
        public FailureSeverity GetSeverity() => FailureDefinitionId?.Severity ?? FailureSeverity.Warning;
        public string GetDescriptionText() => _text ?? FailureDefinitionId?.Text ?? "";
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.AddRange(ids); return this; }
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public ICollection<ElementId> GetAdditionalElements() => _additional.ToList();
        public bool HasResolutions() => GetSeverity() == FailureSeverity.Error;
    }

    public partial class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage m) { Message = m; }
        internal FailureMessage Message { get; }
        internal bool Resolved;
        public bool IsValidObject => true;
        public string GetDescriptionText() => Message.GetDescriptionText();
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public FailureDefinitionId GetFailureDefinitionId() => Message.FailureDefinitionId;
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
        public ICollection<ElementId> GetAdditionalElementIds() => Message.GetAdditionalElements();
        public bool HasResolutions() => Message.HasResolutions();
    }

    public partial class FailuresAccessor
    {
        private readonly Document _doc;
        private readonly Transaction _tx;
        internal readonly List<FailureMessageAccessor> Items;
        internal bool RollBackAsked;
        internal FailureHandlingOptions Options;

        internal FailuresAccessor(Document doc, Transaction tx, IEnumerable<FailureMessage> messages, FailureHandlingOptions options)
        {
            _doc = doc; _tx = tx; Options = options;
            Items = messages.Select(m => new FailureMessageAccessor(m)).ToList();
        }

        public bool IsValidObject => true;
        public Document GetDocument() => _doc;
        public bool IsPending() => true;

        public IList<FailureMessageAccessor> GetFailureMessages() => Items.ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => Items.Where(i => i.GetSeverity() == severity).ToList();

        public FailureSeverity GetSeverity() =>
            Items.Count == 0 ? FailureSeverity.None : Items.Max(i => i.GetSeverity());

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            Items.Remove(failure);
        }

        public void DeleteAllWarnings() => Items.RemoveAll(i => i.GetSeverity() == FailureSeverity.Warning);

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.HasResolutions()) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution.");
            // The default resolution deletes the failing elements.
            var ids = failure.GetFailingElementIds().Where(id => _doc.GetElement(id) != null).ToList();
            if (ids.Count > 0) _doc.Delete(ids);
            Items.Remove(failure);
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => Options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => Options = options;
    }

    /// <summary>Runs the installed preprocessor on the failures posted during a transaction.</summary>
    internal static class FailureProcessing
    {
        /// <summary>
        /// The warnings Revit itself posts at commit for what the transaction changed: a Mark shared
        /// with another element of the category, and two instances of one type at the same point.
        /// </summary>
        internal static void PostModelWarnings(Document doc, Transaction tx)
        {
            var touched = tx.Added.Concat(tx.Modified).Distinct().Select(doc.GetElement)
                .Where(e => e != null && !(e is ElementType) && e.Category != null).ToList();
            if (touched.Count == 0) return;
            var all = doc.AllElements.Where(e => !(e is ElementType) && e.Category != null).ToList();
            var seen = new HashSet<string>();
            foreach (var e in touched)
            {
                var mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                if (!string.IsNullOrEmpty(mark))
                {
                    var same = all.Where(o => o.Category.Id == e.Category.Id && o.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() == mark).Select(o => o.Id).ToList();
                    if (same.Count > 1 && seen.Add("mark:" + e.Category.Id + ":" + mark))
                        doc.PostFailure(new FailureMessage(BuiltInFailures.GeneralFailures.DuplicateValue).SetFailingElements(same));
                }
                if (e.Location is LocationPoint lp && lp.Point != null && e.GetTypeId() != ElementId.InvalidElementId)
                {
                    var twins = all.Where(o => o.GetTypeId() == e.GetTypeId() && o.Location is LocationPoint q && q.Point != null && q.Point.IsAlmostEqualTo(lp.Point, 1e-6))
                        .Select(o => o.Id).ToList();
                    if (twins.Count > 1 && seen.Add("twin:" + string.Join(",", twins.OrderBy(i => i.Value))))
                        doc.PostFailure(new FailureMessage(BuiltInFailures.OverlapFailures.DuplicateInstances).SetFailingElements(twins));
                }
            }
        }

        internal static FailureProcessingResult Process(Document doc, Transaction tx, FailureHandlingOptions options)
        {
            PostModelWarnings(doc, tx);
            if (doc.PendingFailures.Count == 0) return FailureProcessingResult.Continue;
            var accessor = new FailuresAccessor(doc, tx, doc.PendingFailures.ToList(), options);
            doc.PendingFailures.Clear();
            var result = FailureProcessingResult.Continue;
            if (options?.Preprocessor != null) result = options.Preprocessor.PreprocessFailures(accessor);
            if (accessor.RollBackAsked || result == FailureProcessingResult.ProceedWithRollBack) return FailureProcessingResult.ProceedWithRollBack;
            // Errors nobody resolved roll the transaction back; warnings left over are shown and dismissed.
            if (accessor.Items.Any(i => i.GetSeverity() >= FailureSeverity.Error)) return FailureProcessingResult.ProceedWithRollBack;
            doc.Application.RecordWarnings(doc, accessor.Items.Select(i => i.Message));
            var kept = accessor.Items.Select(i => i.Message).ToList();
            doc.WarningsInternal.AddRange(kept);
            doc.RecordUndo(() => doc.WarningsInternal.RemoveAll(kept.Contains));
            return FailureProcessingResult.Continue;
        }
    }
}
