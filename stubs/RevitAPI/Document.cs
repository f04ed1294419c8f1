// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub defines only METRIC; Revit's DisplayUnit also has IMPERIAL.
    /// </summary>
    public enum DisplayUnit
    {
        METRIC
    }

    /// <summary>
    /// A model held in memory. Elements join it when they are constructed over it and get the
    /// next id. Methods that change the model (Delete, the Create/New methods, Parameter.Set...)
    /// need an open <see cref="Transaction"/>, as in the host; plain property setters do not, so
    /// tests can build model data with them. While a transaction is open the document notes what
    /// was added, modified and deleted; a commit raises DocumentChanged on every live
    /// <see cref="ControlledApplication"/>, and a roll-back undoes the additions, deletions and
    /// the modifications it can (parameter values, names, locations).
    /// </summary>
    public partial class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private readonly List<Change> journal = new List<Change>();
        private readonly List<FailureMessageAccessor> queuedFailures = new List<FailureMessageAccessor>();
        private long nextId = 1;
        private Units units = new Units();

        public Document()
            : this(new Application())
        {
        }

        public Document(Application application)
        {
            Application = application ?? new Application();
            Create = new Autodesk.Revit.Creation.Document(this);
        }

        public Application Application { get; }

        public Autodesk.Revit.Creation.Document Create { get; }

        /// <summary>
        /// Title has a setter in this stub, as do PathName, IsFamilyDocument, IsWorkshared and
        /// DisplayUnitSystem below, so tests can fix them; in Revit these are read-only and come
        /// from the opened document.
        /// </summary>
        public string Title { get; set; } = "Project1";

        public string PathName { get; set; } = string.Empty;

        public bool IsFamilyDocument { get; set; }

        public bool IsWorkshared { get; set; }

        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;

        /// <summary>
        /// Settable here; Revit's Document.ActiveView is read-only, and a view is made active
        /// through UIDocument.
        /// </summary>
        public View ActiveView { get; set; }

        /// <summary>The elements of the model, by id (stand-in hook).</summary>
        public IEnumerable<Element> Elements => elements.Values.ToList();

        internal Transaction OpenTransaction { get; set; }

        internal List<TransactionGroup> OpenGroups { get; } = new List<TransactionGroup>();

        internal List<SubTransaction> OpenSubTransactions { get; } = new List<SubTransaction>();

        internal HashSet<(long First, long Second)> Joins { get; } = new HashSet<(long, long)>();

        internal Dictionary<long, List<ElementId>> VoidCuts { get; } = new Dictionary<long, List<ElementId>>();

        internal int JournalCount => journal.Count;

        public Element GetElement(ElementId id)
        {
            if (id == null)
            {
                return null;
            }

            return elements.TryGetValue(id.Number, out Element element) ? element : null;
        }

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        public Units GetUnits() => units.Copy();

        /// <summary>
        /// Does nothing in this stub, while Revit's Regenerate brings geometry and dependent values
        /// up to date with pending changes.
        /// </summary>
        public void Regenerate()
        {
        }

        /// <summary>Deletes an element and the elements that depend on it; returns all deleted ids.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            return Delete(new List<ElementId> { elementId });
        }

        /// <summary>Deletes elements and the elements that depend on them; returns all deleted ids.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            EnsureModifiable("Delete");
            if (elementIds == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("elementIds is null.");
            }

            var order = new List<Element>();
            var seen = new HashSet<long>();
            var pending = new Queue<Element>();
            foreach (ElementId id in elementIds)
            {
                Element element = GetElement(id);
                if (element == null)
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
                }

                pending.Enqueue(element);
            }

            while (pending.Count > 0)
            {
                Element element = pending.Dequeue();
                if (!seen.Add(element.Id.Number))
                {
                    continue;
                }

                order.Add(element);
                foreach (Element dependent in DependentsOf(element))
                {
                    pending.Enqueue(dependent);
                }
            }

            foreach (Element element in order)
            {
                Remove(element);
            }

            return order.Select(element => element.Id).ToList();
        }

        /// <summary>
        /// Queues a failure that the next committed transaction hands to its failures
        /// preprocessor (stand-in hook).
        /// </summary>
        public void QueueFailure(FailureMessageAccessor failure)
        {
            queuedFailures.Add(failure ?? throw new System.ArgumentNullException(nameof(failure)));
        }

        public override string ToString() => Title;

        internal List<FailureMessageAccessor> TakeQueuedFailures()
        {
            var taken = new List<FailureMessageAccessor>(queuedFailures);
            queuedFailures.Clear();
            return taken;
        }

        internal void EnsureModifiable(string operation)
        {
            if (OpenTransaction == null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                    "Modification of the document is forbidden: " + operation + " needs an open transaction.");
            }
        }

        internal ElementId Add(Element element)
        {
            var id = new ElementId(nextId++);
            elements.Add(id.Number, element);
            Note(new Change(ChangeKind.Added, element, null));
            return id;
        }

        internal void Remove(Element element)
        {
            if (elements.Remove(element.Id.Number))
            {
                element.IsValidObject = false;
                Joins.RemoveWhere(pair => pair.First == element.Id.Number || pair.Second == element.Id.Number);
                Note(new Change(ChangeKind.Deleted, element, null));
            }
        }

        /// <summary>Notes that an element changed; <paramref name="undo"/> puts the old state back on roll-back.</summary>
        internal void NoteModified(Element element, Action undo)
        {
            if (element != null && element.IsValidObject && elements.ContainsKey(element.Id.Number))
            {
                Note(new Change(ChangeKind.Modified, element, undo));
            }
        }

        /// <summary>
        /// Only five links count as dependency here (hosted instance, opening, symbol of a family,
        /// element of a type, element owned by a view), so Delete and GetDependentElements reach
        /// fewer elements than Revit, which follows many more relations between elements.
        /// </summary>
        internal IEnumerable<Element> DependentsOf(Element element)
        {
            ElementId id = element.Id;
            foreach (Element other in elements.Values)
            {
                if (other == element)
                {
                    continue;
                }

                bool dependent =
                    (other is FamilyInstance instance && instance.HostId == id)
                    || (other is Opening opening && opening.HostId == id)
                    || (other is FamilySymbol symbol && symbol.FamilyId == id)
                    || (!(other is ElementType) && other.GetTypeId() == id)
                    || other.OwnerViewId == id;
                if (dependent)
                {
                    yield return other;
                }
            }
        }

        /// <summary>Undoes the journal back to <paramref name="mark"/> and returns what the undo added and deleted.</summary>
        internal (List<ElementId> Added, List<ElementId> Deleted) UndoTo(int mark)
        {
            var added = new List<ElementId>();
            var deleted = new List<ElementId>();
            for (int index = journal.Count - 1; index >= mark; index--)
            {
                Change change = journal[index];
                switch (change.Kind)
                {
                    case ChangeKind.Added:
                        if (elements.Remove(change.Element.Id.Number))
                        {
                            change.Element.IsValidObject = false;
                            deleted.Add(change.Element.Id);
                        }

                        break;
                    case ChangeKind.Deleted:
                        elements[change.Element.Id.Number] = change.Element;
                        change.Element.IsValidObject = true;
                        added.Add(change.Element.Id);
                        break;
                    case ChangeKind.Modified:
                        change.Undo?.Invoke();
                        break;
                }
            }

            journal.RemoveRange(mark, journal.Count - mark);
            return (added, deleted);
        }

        /// <summary>What changed in the journal since <paramref name="mark"/>, as the DocumentChanged event reports it.</summary>
        internal (List<ElementId> Added, List<ElementId> Modified, List<ElementId> Deleted) ChangesSince(int mark)
        {
            var added = new List<ElementId>();
            var modified = new List<ElementId>();
            var deleted = new List<ElementId>();
            var addedHere = new HashSet<long>();
            for (int index = mark; index < journal.Count; index++)
            {
                Change change = journal[index];
                long id = change.Element.Id.Number;
                switch (change.Kind)
                {
                    case ChangeKind.Added:
                        addedHere.Add(id);
                        break;
                    case ChangeKind.Deleted:
                        if (!addedHere.Contains(id) && !deleted.Contains(change.Element.Id))
                        {
                            deleted.Add(change.Element.Id);
                        }

                        break;
                }
            }

            foreach (long id in addedHere)
            {
                if (elements.ContainsKey(id))
                {
                    added.Add(new ElementId(id));
                }
            }

            for (int index = mark; index < journal.Count; index++)
            {
                Change change = journal[index];
                long id = change.Element.Id.Number;
                if (change.Kind == ChangeKind.Modified && !addedHere.Contains(id) && elements.ContainsKey(id)
                    && !modified.Contains(change.Element.Id))
                {
                    modified.Add(change.Element.Id);
                }
            }

            return (added, modified, deleted);
        }

        /// <summary>Forgets the journal once no transaction or group can undo it any more.</summary>
        internal void TrimJournal()
        {
            if (OpenTransaction == null && OpenGroups.Count == 0)
            {
                journal.Clear();
            }
        }

        internal void RaiseChanged(UndoOperation operation, string transactionName, List<ElementId> added, List<ElementId> modified, List<ElementId> deleted)
        {
            if (added.Count + modified.Count + deleted.Count == 0)
            {
                return;
            }

            var args = new DocumentChangedEventArgs(this, operation, new[] { transactionName ?? string.Empty }, added, modified, deleted);
            ControlledApplication.RaiseDocumentChangedOnAll(args);
        }

        private void Note(Change change)
        {
            if (OpenTransaction != null)
            {
                journal.Add(change);
            }
        }

        private enum ChangeKind
        {
            Added,
            Modified,
            Deleted
        }

        private sealed class Change
        {
            public Change(ChangeKind kind, Element element, Action undo)
            {
                Kind = kind;
                Element = element;
                Undo = undo;
            }

            public ChangeKind Kind { get; }

            public Element Element { get; }

            public Action Undo { get; }
        }
    }
}
