// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    /// <summary>What kind of operation made a document change.</summary>
    public enum UndoOperation
    {
        TransactionCommitted,
        TransactionUndone,
        TransactionGroupRolledBack,
        Other
    }
}

namespace Autodesk.Revit.DB.Events
{
    /// <summary>Arguments of the DocumentChanged event.</summary>
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly List<string> transactionNames;
        private readonly List<ElementId> added;
        private readonly List<ElementId> modified;
        private readonly List<ElementId> deleted;

        public DocumentChangedEventArgs(
            Document document,
            UndoOperation operation,
            IEnumerable<string> transactionNames,
            IEnumerable<ElementId> added,
            IEnumerable<ElementId> modified,
            IEnumerable<ElementId> deleted)
        {
            this.document = document;
            Operation = operation;
            this.transactionNames = transactionNames?.ToList() ?? new List<string>();
            this.added = added?.ToList() ?? new List<ElementId>();
            this.modified = modified?.ToList() ?? new List<ElementId>();
            this.deleted = deleted?.ToList() ?? new List<ElementId>();
        }

        public UndoOperation Operation { get; }

        public Document GetDocument() => document;

        public ICollection<ElementId> GetAddedElementIds() => new List<ElementId>(added);

        public ICollection<ElementId> GetModifiedElementIds() => new List<ElementId>(modified);

        public ICollection<ElementId> GetDeletedElementIds() => new List<ElementId>(deleted);

        public IList<string> GetTransactionNames() => new List<string>(transactionNames);
    }

    /// <summary>Arguments of the DocumentOpened event.</summary>
    public partial class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }
}
