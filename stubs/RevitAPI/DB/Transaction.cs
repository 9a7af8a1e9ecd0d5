// Stand-in for Revit's API (Revit is not on this machine): a transaction only records that it is
// open; a rolled-back transaction does not undo the in-memory changes.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name) { _doc = document; Name = name; }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_doc.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("Já existe uma transação aberta.");
            _doc.OpenTransaction = Name ?? string.Empty;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("A transação não foi iniciada.");
            _doc.OpenTransaction = null;
            return _status = status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }
    }
}
