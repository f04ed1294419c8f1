// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Transactions, groups and sub-transactions over the document's change journal. Each records
    /// the journal count as its mark when it starts and rolls back by undoing to that mark. The
    /// document's OpenTransaction, OpenGroups and OpenSubTransactions hold what is open, and groups
    /// and sub-transactions may end only when they are the innermost one open. Commit hands the
    /// queued failures to the preprocessor, rolls back on any error left unhandled, and otherwise
    /// raises the document's changed event with what was added, modified and deleted since the
    /// mark.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
        Pending,
        Error
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error
    }

    public enum FailureResolutionType
    {
        Invalid,
        Default,
        DeleteElements,
        DetachElements,
        SkipElements
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithCommit,
        ProceedWithRollBack
    }

    /// <summary>Looks at the failures of a transaction before it is committed.</summary>
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>How a transaction deals with failures.</summary>
    public partial class FailureHandlingOptions
    {
        internal FailureHandlingOptions()
        {
        }

        internal IFailuresPreprocessor Preprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }

        /// <summary>
        /// The flag is ignored in this stub. In Revit it sets whether failures are cleared after
        /// the transaction is rolled back.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
        {
            return this;
        }
    }

    /// <summary>
    /// A failure (warning or error) raised while a transaction is committed. The stand-in posts
    /// none itself; tests queue them with <see cref="Document.QueueFailure"/>.
    /// </summary>
    public partial class FailureMessageAccessor
    {
        private readonly List<ElementId> failing;
        private readonly List<ElementId> additional;
        private readonly List<FailureResolutionType> resolutions;
        private FailureResolutionType current = FailureResolutionType.Default;

        public FailureMessageAccessor(
            string description,
            FailureSeverity severity,
            IEnumerable<ElementId> failingElementIds,
            IEnumerable<ElementId> additionalElementIds,
            params FailureResolutionType[] resolutions)
        {
            Description = description ?? string.Empty;
            Severity = severity;
            failing = failingElementIds?.ToList() ?? new List<ElementId>();
            additional = additionalElementIds?.ToList() ?? new List<ElementId>();
            this.resolutions = resolutions?.ToList() ?? new List<FailureResolutionType>();
        }

        internal string Description { get; }

        internal FailureSeverity Severity { get; }

        /// <summary>Whether the failure was resolved or its warning deleted.</summary>
        public bool IsHandled { get; internal set; }

        public string GetDescriptionText() => Description;

        public FailureSeverity GetSeverity() => Severity;

        public ICollection<ElementId> GetFailingElementIds() => new List<ElementId>(failing);

        public ICollection<ElementId> GetAdditionalElementIds() => new List<ElementId>(additional);

        public bool HasResolutionOfType(FailureResolutionType resolutionType) => resolutions.Contains(resolutionType);

        public FailureResolutionType GetCurrentResolutionType() => current;

        public void SetCurrentResolutionType(FailureResolutionType resolutionType)
        {
            if (!HasResolutionOfType(resolutionType))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution of type " + resolutionType + ".");
            }

            current = resolutionType;
        }
    }

    /// <summary>The failures of a transaction being committed, as a preprocessor sees them.</summary>
    public partial class FailuresAccessor
    {
        private readonly Document document;
        private readonly List<FailureMessageAccessor> failures;

        internal FailuresAccessor(Document document, List<FailureMessageAccessor> failures)
        {
            this.document = document;
            this.failures = failures;
        }

        public Document GetDocument() => document;

        public IList<FailureMessageAccessor> GetFailureMessages() => failures.Where(failure => !failure.IsHandled).ToList();

        public void DeleteAllWarnings()
        {
            foreach (FailureMessageAccessor failure in failures.Where(failure => failure.GetSeverity() == FailureSeverity.Warning))
            {
                failure.IsHandled = true;
            }
        }

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            }

            failure.IsHandled = true;
        }

        /// <summary>Resolves a failure with its current resolution; DeleteElements deletes the failing elements.</summary>
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (failure.GetCurrentResolutionType() == FailureResolutionType.DeleteElements)
            {
                List<ElementId> present = failure.GetFailingElementIds().Where(id => document.GetElement(id) != null).ToList();
                if (present.Count > 0)
                {
                    document.Delete(present);
                }
            }

            failure.IsHandled = true;
        }
    }

    /// <summary>
    /// A change to a document. Commit hands the document's queued failures to the failures
    /// preprocessor (when there are any); errors left unhandled roll the transaction back.
    /// </summary>
    public partial class Transaction : IDisposable
    {
        private readonly Document document;
        private FailureHandlingOptions options = new FailureHandlingOptions();
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        public Transaction(Document document)
            : this(document, string.Empty)
        {
        }

        public Transaction(Document document, string name)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
            Name = name;
        }

        internal string Name { get; private set; }

        public TransactionStatus GetStatus() => status;

        public bool HasStarted() => status == TransactionStatus.Started;

        public FailureHandlingOptions GetFailureHandlingOptions() => options;

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            this.options = options ?? throw new Autodesk.Revit.Exceptions.ArgumentException("options is null.");
        }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already started.");
            }

            if (document.OpenTransaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is open in this document.");
            }

            if (string.IsNullOrEmpty(Name))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
            }

            document.OpenTransaction = this;
            mark = document.JournalCount;
            status = TransactionStatus.Started;
            return status;
        }

        public TransactionStatus Start(string name)
        {
            Name = name;
            return Start();
        }

        public TransactionStatus Commit()
        {
            EnsureStarted();
            if (document.OpenSubTransactions.Count > 0)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction is still open.");
            }

            List<FailureMessageAccessor> failures = document.TakeQueuedFailures();
            FailureProcessingResult result = FailureProcessingResult.Continue;
            if (failures.Count > 0 && options.Preprocessor != null)
            {
                result = options.Preprocessor.PreprocessFailures(new FailuresAccessor(document, failures));
            }

            // Warnings left unhandled do not stop the commit here, but a single Error that was
            // neither resolved nor handled sends it to RollBack, as does a preprocessor answering
            // ProceedWithRollBack.
            bool unhandledError = failures.Any(failure => !failure.IsHandled && failure.GetSeverity() >= FailureSeverity.Error);
            if (result == FailureProcessingResult.ProceedWithRollBack || unhandledError)
            {
                return RollBack();
            }

            (List<ElementId> added, List<ElementId> modified, List<ElementId> deleted) = document.ChangesSince(mark);
            document.OpenTransaction = null;
            document.TrimJournal();
            status = TransactionStatus.Committed;
            document.RaiseChanged(UndoOperation.TransactionCommitted, Name, added, modified, deleted);
            return status;
        }

        public TransactionStatus RollBack()
        {
            EnsureStarted();
            document.OpenSubTransactions.Clear();
            document.UndoTo(mark);
            document.OpenTransaction = null;
            document.TrimJournal();
            status = TransactionStatus.RolledBack;
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private void EnsureStarted()
        {
            if (status != TransactionStatus.Started || document.OpenTransaction != this)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            }
        }
    }

    /// <summary>Groups transactions so they can be kept as one or rolled back together.</summary>
    public partial class TransactionGroup : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        public TransactionGroup(Document document)
            : this(document, string.Empty)
        {
        }

        public TransactionGroup(Document document, string name)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
            Name = name;
        }

        internal string Name { get; private set; }

        public bool HasStarted() => status == TransactionStatus.Started;

        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has already started.");
            }

            if (document.OpenTransaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot start while a transaction is open.");
            }

            document.OpenGroups.Add(this);
            mark = document.JournalCount;
            status = TransactionStatus.Started;
            return status;
        }

        /// <summary>
        /// Here Assimilate only ends the group, just as a commit would. In Revit it also merges the
        /// group's transactions into a single undo entry.
        /// </summary>
        public TransactionStatus Assimilate() => End();

        public TransactionStatus RollBack()
        {
            EnsureInnermost();
            (List<ElementId> _, List<ElementId> modified, List<ElementId> _) = document.ChangesSince(mark);
            (List<ElementId> restored, List<ElementId> removed) = document.UndoTo(mark);
            document.OpenGroups.Remove(this);
            document.TrimJournal();
            status = TransactionStatus.RolledBack;
            document.RaiseChanged(UndoOperation.TransactionGroupRolledBack, Name, restored, modified, removed);
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }

        private TransactionStatus End()
        {
            EnsureInnermost();
            document.OpenGroups.Remove(this);
            document.TrimJournal();
            status = TransactionStatus.Committed;
            return status;
        }

        private void EnsureInnermost()
        {
            if (status != TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            }

            if (document.OpenTransaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is still open inside the group.");
            }

            if (document.OpenGroups.Count == 0 || document.OpenGroups[^1] != this)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An inner group is still open.");
            }
        }
    }

    /// <summary>A part of an open transaction that can be rolled back on its own.</summary>
    public partial class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private int mark;

        public SubTransaction(Document document)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
        }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already started.");
            }

            if (document.OpenTransaction == null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            }

            document.OpenSubTransactions.Add(this);
            mark = document.JournalCount;
            status = TransactionStatus.Started;
            return status;
        }

        public TransactionStatus Commit()
        {
            EnsureInnermost();
            document.OpenSubTransactions.Remove(this);
            status = TransactionStatus.Committed;
            return status;
        }

        public TransactionStatus RollBack()
        {
            EnsureInnermost();
            document.UndoTo(mark);
            document.OpenSubTransactions.Remove(this);
            status = TransactionStatus.RolledBack;
            return status;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started && document.OpenSubTransactions.Contains(this))
            {
                RollBack();
            }
        }

        private void EnsureInnermost()
        {
            if (status != TransactionStatus.Started || document.OpenSubTransactions.Count == 0 || document.OpenSubTransactions[^1] != this)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction is not the innermost one started.");
            }
        }
    }
}
