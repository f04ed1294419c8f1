// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>A test that elements pass or fail.</summary>
    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>A filter that needs only the element's own data.</summary>
    public abstract partial class ElementQuickFilter : ElementFilter
    {
    }

    /// <summary>A filter that needs the element's geometry.</summary>
    public abstract partial class ElementSlowFilter : ElementFilter
    {
    }

    /// <summary>Passes elements whose bounding box meets the outline.</summary>
    public partial class BoundingBoxIntersectsFilter : ElementQuickFilter
    {
        private readonly Outline outline;

        public BoundingBoxIntersectsFilter(Outline outline)
        {
            this.outline = outline ?? throw new Autodesk.Revit.Exceptions.ArgumentException("outline is null.");
        }

        internal override bool Passes(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            return box != null && Outline.Of(box).Intersects(outline, 1e-9);
        }
    }

    /// <summary>Passes elements of any of the categories.</summary>
    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<ElementId> categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            this.categories = new HashSet<ElementId>(categories.Select(category => new ElementId(category)));
        }

        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
        {
            this.categories = new HashSet<ElementId>(categoryIds);
        }

        internal override bool Passes(Element element) => element.Category != null && categories.Contains(element.Category.Id);
    }

    /// <summary>
    /// Passes elements that meet the given one. The stand-in has no solid kernel: two elements
    /// meet when their bounding boxes overlap.
    /// </summary>
    public partial class ElementIntersectsElementFilter : ElementSlowFilter
    {
        private readonly Element target;

        public ElementIntersectsElementFilter(Element element)
        {
            target = element ?? throw new Autodesk.Revit.Exceptions.ArgumentException("element is null.");
        }

        internal override bool Passes(Element element)
        {
            if (element.Id == target.Id)
            {
                return false;
            }

            BoundingBoxXYZ mine = target.get_BoundingBox(null);
            BoundingBoxXYZ theirs = element.get_BoundingBox(null);
            return mine != null && theirs != null && Outline.Of(mine).Intersects(Outline.Of(theirs), 1e-9);
        }
    }

    /// <summary>
    /// Selects elements of a document. The filters are applied when the collector is enumerated,
    /// to the elements the document holds then.
    /// </summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> tests = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
        }

        /// <summary>The elements visible in a view: not hidden there, not owned by another view, not types or views.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
            : this(document)
        {
            if (!(document.GetElement(viewId) is View view))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id " + viewId + " does not name a view.");
            }

            tests.Add(view.Shows);
        }

        /// <summary>Only the given elements.</summary>
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
            : this(document)
        {
            if (elementIds == null || elementIds.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id collection is empty.");
            }

            var ids = new HashSet<ElementId>(elementIds);
            tests.Add(element => ids.Contains(element.Id));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            tests.Add(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            var id = new ElementId(category);
            tests.Add(element => element.Category?.Id == id);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            tests.Add(element => !(element is ElementType));
            return this;
        }

        public FilteredElementCollector WhereElementIsElementType()
        {
            tests.Add(element => element is ElementType);
            return this;
        }

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var ids = new HashSet<ElementId>(idsToExclude ?? new List<ElementId>());
            tests.Add(element => !ids.Contains(element.Id));
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("filter is null.");
            }

            tests.Add(filter.Passes);
            return this;
        }

        public IList<Element> ToElements() => this.ToList();

        public ICollection<ElementId> ToElementIds() => this.Select(element => element.Id).ToList();

        public int GetElementCount() => this.Count();

        public IEnumerator<Element> GetEnumerator()
        {
            return document.Elements.Where(element => tests.All(test => test(element))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
