// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing,
        Element,
        Edge,
        Face
    }

    [Flags]
    public enum ObjectSnapTypes
    {
        None = 0,
        Endpoints = 1,
        Nearest = 4,
        Intersections = 32
    }

    public enum PickBoxStyle
    {
        Crossing,
        Directional
    }

    /// <summary>Lets a pick accept only some elements or references.</summary>
    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);

        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>A rectangle the user dragged.</summary>
    public partial class PickedBox
    {
        public PickedBox(XYZ min, XYZ max)
        {
            Min = min;
            Max = max;
        }

        public XYZ Min { get; }

        public XYZ Max { get; }
    }

    /// <summary>
    /// The user's selection and picks. Picks do not wait for a user: each takes the next answer
    /// from <see cref="PickQueue"/>, which the caller fills (see the Queue methods). A pick whose
    /// queue is empty, or whose next answer is a cancel (null), throws the host's
    /// <see cref="Autodesk.Revit.Exceptions.OperationCanceledException"/>, as when the user presses Esc.
    /// Answers: a <see cref="Reference"/> for PickObject, a list of references for PickObjects, an
    /// <see cref="XYZ"/> for PickPoint, a <see cref="PickedBox"/> for PickBox.
    /// </summary>
    public partial class Selection
    {
        private readonly Document document;
        private List<ElementId> selected = new List<ElementId>();

        public Selection(Document document)
        {
            this.document = document;
        }

        /// <summary>The answers the next picks take, in order (stand-in hook).</summary>
        public Queue<object> PickQueue { get; } = new Queue<object>();

        public void QueuePick(Reference reference) => PickQueue.Enqueue(reference ?? throw new System.ArgumentNullException(nameof(reference)));

        public void QueuePick(Element element) => QueuePick(new Reference(element));

        public void QueuePoint(XYZ point) => PickQueue.Enqueue(point ?? throw new System.ArgumentNullException(nameof(point)));

        public void QueueBox(XYZ min, XYZ max) => PickQueue.Enqueue(new PickedBox(min, max));

        public ICollection<ElementId> GetElementIds() => new List<ElementId>(selected);

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            selected = elementIds == null ? new List<ElementId>() : elementIds.ToList();
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt)
        {
            return PickObject(objectType, null, statusPrompt);
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (true)
            {
                Reference reference = Next<Reference>(statusPrompt);
                if (Allowed(objectType, reference, selectionFilter))
                {
                    return reference;
                }
            }
        }

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt)
        {
            return PickObjects(objectType, null, statusPrompt);
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            IEnumerable<Reference> picked = Next<IEnumerable<Reference>>(statusPrompt);
            return picked.Where(reference => Allowed(objectType, reference, selectionFilter)).ToList();
        }

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            return Next<XYZ>(statusPrompt);
        }

        public XYZ PickPoint(string statusPrompt)
        {
            return Next<XYZ>(statusPrompt);
        }

        public PickedBox PickBox(PickBoxStyle style, string statusPrompt)
        {
            return Next<PickedBox>(statusPrompt);
        }

        private T Next<T>(string prompt)
            where T : class
        {
            if (PickQueue.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            }

            object next = PickQueue.Dequeue();
            if (next == null)
            {
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            }

            return next as T
                ?? throw new System.InvalidOperationException(
                    "Stand-in Selection: the next queued pick is a " + next.GetType().Name + ", but a " + typeof(T).Name + " was asked for.");
        }

        // Whole-element picks ask the filter about the element only; picks of faces, edges and
        // points ask about the reference too.
        private bool Allowed(ObjectType objectType, Reference reference, ISelectionFilter filter)
        {
            if (filter == null)
            {
                return true;
            }

            Element element = document?.GetElement(reference.ElementId);
            if (element == null || !filter.AllowElement(element))
            {
                return false;
            }

            return objectType == ObjectType.Element || filter.AllowReference(reference, reference.GlobalPoint);
        }
    }
}
