// Stand-in for Revit's API: Document, the model: elements by id, undo log for transactions, save/open as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document : IDisposable
    {
        private readonly SortedDictionary<long, Element> _elements = new SortedDictionary<long, Element>();
        private readonly Dictionary<string, Element> _byUnique = new Dictionary<string, Element>();
        private long _nextId = 1000;
        private Autodesk.Revit.Creation.Document _create;
        private Units _units = new Units(UnitSystem.Metric);
        internal readonly Guid DocGuid = Guid.NewGuid();

        internal Document(Autodesk.Revit.ApplicationServices.Application app)
        {
            Application = app ?? new Autodesk.Revit.ApplicationServices.Application();
            Settings = new Settings(this);
            Application.DocumentsInternal.Add(this);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public Autodesk.Revit.Creation.Document Create => _create ?? (_create = new Autodesk.Revit.Creation.Document(this));

        public Settings Settings { get; }

        public string PathName { get; internal set; } = "";

        public string Title
        {
            get => TitleInternal ?? (string.IsNullOrEmpty(PathName) ? "Project1" : Path.GetFileNameWithoutExtension(PathName));
            internal set => TitleInternal = value;
        }
        internal string TitleInternal { get; set; }

        /// <summary>Given when the document is created; saved with it.</summary>
        public Guid CreationGUID { get; internal set; } = Guid.NewGuid();

        /// <summary>The active view; set by the UI stand-in or from the template/file.</summary>
        public View ActiveView
        {
            get => GetElement(ActiveViewIdInternal) as View;
            internal set => ActiveViewIdInternal = value?.Id ?? ElementId.InvalidElementId;
        }
        internal ElementId ActiveViewIdInternal { get; set; } = ElementId.InvalidElementId;

        public bool IsFamilyDocument { get; internal set; }
        public bool IsWorkshared { get; internal set; }
        public bool IsLinked { get; internal set; }
        public bool IsDetached { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsModified { get; internal set; }
        public bool IsModifiable => OpenTransaction != null && !ReadOnlyTransaction;
        internal bool ReadOnlyTransaction { get; set; }
        public bool IsValidObject => !Closed;
        internal bool Closed { get; private set; }

        public UnitSystem DisplayUnitSystem => _units.UnitSystem;
        public Units GetUnits() => _units;

        public ProjectInfo ProjectInformation => AllElements.OfType<ProjectInfo>().FirstOrDefault();

        public FamilyManager FamilyManager { get; internal set; }
        public Family OwnerFamily { get; internal set; }

        // ---- elements ----

        /// <summary>All elements, by id order.</summary>
        internal IEnumerable<Element> AllElements => _elements.Values.ToList();

        internal bool Contains(Element e) => e?.Id != null && _elements.TryGetValue(e.Id.Value, out var x) && ReferenceEquals(x, e);

        internal ElementId NewIdInternal() => new ElementId(_nextId++);

        /// <summary>Adds an element: gives it a new id (unless it has one free), sets Document, records it for rollback.</summary>
        internal T AddElement<T>(T e) where T : Element
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            CheckModifiable();
            if (e.Id == null || e.Id == ElementId.InvalidElementId || _elements.ContainsKey(e.Id.Value)) e.Id = NewIdInternal();
            else if (e.Id.Value >= _nextId) _nextId = e.Id.Value + 1;
            e.Document = this;
            if (string.IsNullOrEmpty(e.UniqueId) || _byUnique.ContainsKey(e.UniqueId)) e.UniqueId = DocGuid.ToString() + "-" + e.Id.Value.ToString("x8");
            _elements[e.Id.Value] = e;
            _byUnique[e.UniqueId] = e;
            if (e.Location != null) e.Location.Owner = e;
            foreach (var p in e.ParamList) p.OwnerInternal = e;
            if (IsWorkshared && ActiveWorksetIdInternal != null && e.WorksetId.IntegerValue == 0 && SuspendDepth == 0) e.WorksetId = ActiveWorksetIdInternal;
            var t = OpenTransaction;
            RecordUndo(() => Remove(e));
            t?.Added.Add(e.Id);
            ApplyBindings(e);
            IsModified = true;
            return e;
        }

        private void Remove(Element e)
        {
            _elements.Remove(e.Id.Value);
            _byUnique.Remove(e.UniqueId);
        }

        private void Restore(Element e)
        {
            _elements[e.Id.Value] = e;
            _byUnique[e.UniqueId] = e;
        }

        /// <summary>A copy of an element (all parameters, a copy of its location) added under a new id.</summary>
        internal Element CloneElement(Element source)
        {
            var copy = source.CloneRaw();
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = "";
            copy.Document = null;
            foreach (var p in source.ParamList.Where(x => !x.DerivedInternal))
            {
                var np = new Parameter(copy, p.Definition, p.StorageType, p.IsReadOnly) { GuidInternal = p.GuidInternal };
                np.SetRaw(p.Value);
                copy.ParamList.Add(np);
            }
            if (source.Location != null) copy.Location = source.Location.CopyInternal();
            return AddElement(copy);
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(string uniqueId) => uniqueId != null && _byUnique.TryGetValue(uniqueId, out var e) ? e : null;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Ids of the elements that go with the given ones when they are deleted (transitively).</summary>
        internal IEnumerable<ElementId> DependentsOf(IEnumerable<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            var result = new List<ElementId>();
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var e in _elements.Values)
                {
                    if (set.Contains(e.Id)) continue;
                    if (e.DependsOnInternal().Concat(e.DependsOnExtra).Any(set.Contains))
                    {
                        set.Add(e.Id); result.Add(e.Id); grew = true;
                    }
                }
            }
            return result;
        }

        public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            CheckModifiable();
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            var roots = elementIds.Where(i => i != null).Distinct().ToList();
            foreach (var id in roots)
                if (GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document or is already deleted.");
            var all = roots.Concat(DependentsOf(roots)).ToList();
            var t = OpenTransaction;
            foreach (var id in all)
            {
                var e = GetElement(id);
                if (e == null) continue;
                Remove(e);
                RecordUndo(() => Restore(e));
                t?.Deleted.Add(id);
                e.OnDeletedInternal();
            }
            IsModified = true;
            return all;
        }

        /// <summary>
        /// This stub does nothing here, while Revit's Regenerate updates the model's geometry and
        /// dependent data after changes.
        /// </summary>
        public void Regenerate() { }

        public override string ToString() => Title;

        public void Dispose() { }

        public bool Close() => Close(true);

        /// <summary>
        /// This stub always closes and returns true, unlike Revit, which throws an exception when
        /// asked to close the document that is active in the user interface.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (saveModified && IsModified && !string.IsNullOrEmpty(PathName)) Save();
            Closed = true;
            Application.DocumentsInternal.Remove(this);
            Application.RaiseDocumentClosed(this);
            return true;
        }

        public bool Equals(Document other) => ReferenceEquals(this, other);

        // ---- transactions ----

        internal Transaction OpenTransaction { get; set; }
        internal readonly List<Action> UndoLog = new List<Action>();
        internal int SuspendDepth;

        /// <summary>Records how to undo a change, when a transaction is open.</summary>
        internal void RecordUndo(Action undo)
        {
            if (OpenTransaction != null || GroupDepth > 0) UndoLog.Add(undo);
        }

        internal int GroupDepth;

        internal void MarkModified(Element e)
        {
            var t = OpenTransaction;
            if (t != null && e?.Id != null && !t.Added.Contains(e.Id)) t.Modified.Add(e.Id);
            IsModified = true;
        }

        /// <summary>Throws as Revit does when the model is changed with no open transaction.</summary>
        internal void CheckModifiable()
        {
            if (SuspendDepth > 0) return;
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            if (ReadOnlyTransaction)
                throw new Autodesk.Revit.Exceptions.ModificationForbiddenException("The document is currently not modifiable.");
        }

        /// <summary>Lets the stand-ins (loading, tests' set-up) change the model with no transaction.</summary>
        internal IDisposable Unchecked() => new SuspendScope(this);

        private sealed class SuspendScope : IDisposable
        {
            private Document _d;
            public SuspendScope(Document d) { _d = d; d.SuspendDepth++; }
            public void Dispose() { if (_d != null) { _d.SuspendDepth--; _d = null; } }
        }

        internal void UndoTo(int mark)
        {
            for (int i = UndoLog.Count - 1; i >= mark; i--) UndoLog[i]();
            UndoLog.RemoveRange(mark, UndoLog.Count - mark);
        }

        // ---- failures ----

        internal readonly List<FailureMessage> PendingFailures = new List<FailureMessage>();

        /// <summary>
        /// This stub only queues the failure and returns a key that identifies nothing, while in
        /// Revit the returned key identifies the failure that was posted.
        /// </summary>
        public FailureMessageKey PostFailure(FailureMessage failure)
        {
            PendingFailures.Add(failure);
            return new FailureMessageKey();
        }
    }

    public class FailureMessageKey { }

    public partial class Element
    {
        /// <summary>Hook for the other areas: called when the element leaves the document.</summary>
        internal virtual void OnDeletedInternal() { }
    }
}
