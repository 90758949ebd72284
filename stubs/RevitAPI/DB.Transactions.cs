// Stand-in for the host's API (Autodesk.Revit.DB): transactions, groups and sub-transactions with their status,
// and the failure-handling types the add-in hands them. Changes are kept, whatever the status: the stand-in
// does not undo the model on roll-back.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private FailureHandlingOptions options = new FailureHandlingOptions();

        public Transaction(Document document, string name)
        {
            this.document = document;
            Name = name;
        }

        public string Name { get; set; }

        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            // This stub only counts open transactions, while Revit refuses to start a transaction
            // while another is open in the document.
            document.OpenTransactions++;
            return Status = TransactionStatus.Started;
        }

        /// <summary>
        /// The failure handling options and preprocessor are never run on commit here, unlike in
        /// Revit.
        /// </summary>
        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        public bool HasStarted() => Status != TransactionStatus.Uninitialized;

        public bool HasEnded() => Status == TransactionStatus.Committed || Status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => options;

        public void SetFailureHandlingOptions(FailureHandlingOptions failureHandlingOptions) { options = failureHandlingOptions; }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            document.OpenTransactions--;
            return Status = status;
        }
    }

    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { Name = name; }

        public string Name { get; set; }

        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has already been started.");
            return Status = TransactionStatus.Started;
        }

        /// <summary>
        /// This only sets the status, while Revit merges the group's transactions into one.
        /// </summary>
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        public bool HasStarted() => Status != TransactionStatus.Uninitialized;

        public bool HasEnded() => Status == TransactionStatus.Committed || Status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
            return Status = status;
        }
    }

    public class SubTransaction : IDisposable
    {
        public SubTransaction(Document document) { }

        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        /// <summary>
        /// Starts without an open transaction, unlike Revit, which requires one.
        /// </summary>
        public TransactionStatus Start() => Status = TransactionStatus.Started;

        public TransactionStatus Commit() => End(TransactionStatus.Committed);

        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        public bool HasStarted() => Status != TransactionStatus.Uninitialized;

        public bool HasEnded() => Status == TransactionStatus.Committed || Status == TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            return Status = status;
        }
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor FailuresPreprocessor { get; private set; }

        public bool ClearAfterRollback { get; private set; }

        public bool ForcedModalHandling { get; private set; } = true;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { FailuresPreprocessor = preprocessor; return this; }

        public FailureHandlingOptions SetClearAfterRollback(bool clear) { ClearAfterRollback = clear; return this; }

        public FailureHandlingOptions SetForcedModalHandling(bool forced) { ForcedModalHandling = forced; return this; }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureSeverity { Warning }

    public enum FailureProcessingResult { Continue, ProceedWithRollBack }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;

        public FailuresAccessor(IEnumerable<FailureMessageAccessor> messages = null) { this.messages = new List<FailureMessageAccessor>(messages ?? new FailureMessageAccessor[0]); }

        public IList<FailureMessageAccessor> GetFailureMessages() => new List<FailureMessageAccessor>(messages);

        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() == FailureSeverity.Warning) messages.Remove(message);
        }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity severity;

        public FailureMessageAccessor(FailureSeverity severity) { this.severity = severity; }

        public FailureSeverity GetSeverity() => severity;
    }
}
