// Stand-in for Revit's API: Transaction, SubTransaction and TransactionGroup with real rollback, and failure handling.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        internal readonly HashSet<ElementId> Added = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Modified = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Deleted = new HashSet<ElementId>();

        public Transaction(Document document) : this(document, "") { }

        public Transaction(Document document, string name)
        {
            _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            Name = name ?? "";
        }

        public string Name { get; private set; }
        public string GetName() => Name;
        public void SetName(string name) => Name = name ?? "";
        /// <summary>
        /// IsValidObject is fixed at true here, even after Dispose, while in Revit it turns false
        /// once the object has been disposed.
        /// </summary>
        public bool IsValidObject => true;

        public TransactionStatus Start(string name) { SetName(name); return Start(); }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(Name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction's name can not be empty.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
            if (_doc.Closed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is closed.");
            _mark = _doc.UndoLog.Count;
            _doc.PendingFailures.Clear();
            Added.Clear(); Modified.Clear(); Deleted.Clear();
            _doc.OpenTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit() => Commit(_options);

        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            if (_doc.SubDepth > 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction is still open.");
            var result = FailureProcessing.Process(_doc, this, options ?? _options);
            if (result == FailureProcessingResult.ProceedWithRollBack)
            {
                Undo();
                _status = TransactionStatus.RolledBack;
                return _status;
            }
            _doc.OpenTransaction = null;
            if (_doc.GroupDepth == 0) _doc.UndoLog.RemoveRange(_mark, _doc.UndoLog.Count - _mark);
            _status = TransactionStatus.Committed;
            _doc.Application.RaiseDocumentChanged(_doc, this);
            return _status;
        }

        public TransactionStatus RollBack() => RollBack(_options);

        /// <summary>
        /// The options argument is ignored and the rollback just undoes to the start mark, while
        /// Revit applies the given failure handling options to the rollback.
        /// </summary>
        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            Undo();
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        private void Undo()
        {
            _doc.UndoTo(_mark);
            _doc.OpenTransaction = null;
            _doc.SubDepth = 0;
            _doc.PendingFailures.Clear();
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status == TransactionStatus.Started || HasEnded();
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options ?? new FailureHandlingOptions();

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        internal Document DocumentInternal => _doc;
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public SubTransaction(Document document) { _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document"); }

        /// <summary>
        /// Always true in this stub, unlike Revit, where a disposed sub-transaction reports false.
        /// </summary>
        public bool IsValidObject => true;

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            _mark = _doc.UndoLog.Count;
            _doc.SubDepth++;
            _status = TransactionStatus.Started;
            return _status;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _doc.SubDepth--;
            _status = TransactionStatus.Committed;
            return _status;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            _doc.UndoTo(_mark);
            _doc.SubDepth--;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _doc.SubDepth > 0) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document"); Name = name ?? ""; }

        public string Name { get; private set; }
        public string GetName() => Name;
        public void SetName(string name) => Name = name ?? "";
        /// <summary>
        /// Always true in this stub, unlike Revit, where a disposed group reports false.
        /// </summary>
        public bool IsValidObject => true;

        public TransactionStatus Start(string name) { SetName(name); return Start(); }

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group can not be started while a transaction is open.");
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            _mark = _doc.UndoLog.Count;
            _doc.GroupDepth++;
            _status = TransactionStatus.Started;
            return _status;
        }

        private void End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started.");
            if (_doc.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            _doc.GroupDepth--;
            if (status == TransactionStatus.RolledBack) _doc.UndoTo(_mark);
            else if (_doc.GroupDepth == 0) _doc.UndoLog.RemoveRange(_mark, _doc.UndoLog.Count - _mark);
            _status = status;
        }

        public TransactionStatus Commit() { End(TransactionStatus.Committed); return _status; }
        /// <summary>
        /// Assimilate does exactly what Commit does here. In Revit, Assimilate merges the group's
        /// inner transactions into one undo item under the group's name, while Commit keeps them as
        /// separate undo items.
        /// </summary>
        public TransactionStatus Assimilate() { End(TransactionStatus.Committed); return _status; }
        public TransactionStatus RollBack() { End(TransactionStatus.RolledBack); return _status; }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _doc.OpenTransaction == null) RollBack();
        }
    }

    public partial class Document
    {
        internal int SubDepth;
    }
}
