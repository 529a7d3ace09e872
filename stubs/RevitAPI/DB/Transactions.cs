// Stand-in for the host's API (in-memory): transactions and transaction groups. A transaction
// logs what it changes; RollBack undoes it; Commit first hands the changes to the updaters and
// then raises the application's DocumentChanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed,
        RolledBack
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document)
            : this(document, null)
        {
        }

        public Transaction(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        internal ChangeLog Log { get; private set; }

        public TransactionStatus Start()
        {
            return Start(_name);
        }

        /// <summary>
        /// Revit throws when the transaction has no valid name; this stub accepts a null name.
        /// </summary>
        public TransactionStatus Start(string name)
        {
            if (_status == TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            }
            if (_document.OpenTransaction != null)
            {
                throw new Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            }
            _name = name;
            Log = new ChangeLog();
            _document.OpenTransaction = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        /// <summary>
        /// Runs the updaters whose triggers match the changes (still inside the transaction), then
        /// ends it. When an updater throws, the transaction is rolled back and the exception passes on.
        /// </summary>
        public TransactionStatus Commit()
        {
            EnsureStarted();
            try
            {
                UpdaterRegistry.RunUpdaters(_document, Log);
            }
            catch
            {
                RollBack();
                throw;
            }
            _document.OpenTransaction = null;
            _document.OpenGroups.LastOrDefault()?.Absorb(Log);
            Log = null;
            _status = TransactionStatus.Committed;
            _document.Application?.RaiseDocumentChanged(_document);
            return _status;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            Log.Undo();
            _document.OpenTransaction = null;
            Log = null;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private void EnsureStarted()
        {
            if (_status != TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            }
        }
    }

    /// <summary>
    /// Groups transactions; rolling the group back undoes every transaction committed in it.
    /// </summary>
    public class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private readonly List<ChangeLog> _committed = new List<ChangeLog>();
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document)
        {
            _document = document;
        }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The transaction group has already been started.");
            }
            if (_document.OpenTransaction != null)
            {
                throw new Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            }
            _document.OpenGroups.Add(this);
            _status = TransactionStatus.Started;
            return _status;
        }

        /// <summary>
        /// Revit's TransactionGroup can also end through Commit or Assimilate; this stub has
        /// neither, so rolling back or disposing is the only way to close a group.
        /// </summary>
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The transaction group has not been started.");
            }
            if (_document.OpenTransaction != null || _document.OpenGroups.LastOrDefault() != this)
            {
                throw new Exceptions.InvalidOperationException("The transaction group still has an open transaction or group inside it.");
            }
            for (int i = _committed.Count - 1; i >= 0; i--)
            {
                _committed[i].Undo();
            }
            _committed.Clear();
            _document.OpenGroups.Remove(this);
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _document.OpenTransaction == null)
            {
                RollBack();
            }
        }

        internal void Absorb(ChangeLog log)
        {
            _committed.Add(log);
        }
    }

    /// <summary>
    /// What one transaction changed, with the undo steps.
    /// </summary>
    internal sealed class ChangeLog
    {
        private readonly List<Action> _undo = new List<Action>();
        private readonly List<Element> _added = new List<Element>();
        private readonly List<Element> _modified = new List<Element>();
        private readonly HashSet<ElementId> _modifiedIds = new HashSet<ElementId>();
        private readonly HashSet<ElementId> _parameterChangedIds = new HashSet<ElementId>();

        internal void RecordAdded(Element element, Action undo)
        {
            _added.Add(element);
            _undo.Add(undo);
        }

        internal void RecordModified(Element element, ElementId parameterId, Action undo)
        {
            if (_modifiedIds.Add(element.Id))
            {
                _modified.Add(element);
            }
            if (parameterId != null)
            {
                _parameterChangedIds.Add(element.Id);
            }
            _undo.Add(undo);
        }

        internal void Undo()
        {
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                _undo[i]();
            }
            _undo.Clear();
        }

        /// <summary>
        /// Elements added in the transaction that still exist.
        /// </summary>
        internal List<Element> Added => _added.Where(e => e.IsValidObject).Distinct().ToList();

        /// <summary>
        /// Elements that existed before the transaction, were changed in it and still exist.
        /// </summary>
        internal List<Element> Modified => _modified.Where(e => e.IsValidObject && !_added.Contains(e)).ToList();

        internal bool WasAnyParameterChanged(ElementId elementId)
        {
            return _parameterChangedIds.Contains(elementId);
        }
    }
}
