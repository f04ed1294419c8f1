// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum SlabShapeVertexType
    {
        Invalid,
        Corner,
        Edge,
        Interior
    }

    /// <summary>A point of a slab's shape; its position is the original point raised by its offset.</summary>
    public partial class SlabShapeVertex
    {
        private readonly XYZ basePosition;

        internal SlabShapeVertex(XYZ position, SlabShapeVertexType vertexType)
        {
            basePosition = position;
            VertexType = vertexType;
        }

        public XYZ Position => new XYZ(basePosition.X, basePosition.Y, basePosition.Z + Offset);

        public SlabShapeVertexType VertexType { get; }

        internal double Offset { get; set; }
    }

    /// <summary>The vertices of a slab's shape.</summary>
    public partial class SlabShapeVertexArray : IEnumerable
    {
        private readonly List<SlabShapeVertex> vertices;

        internal SlabShapeVertexArray(IEnumerable<SlabShapeVertex> vertices)
        {
            this.vertices = vertices.ToList();
        }

        public int Size => vertices.Count;

        public IEnumerator GetEnumerator() => vertices.GetEnumerator();
    }

    /// <summary>
    /// Edits the shape of a floor, roof or toposolid by points. The corners are what tests add
    /// with <see cref="AddCorner"/>; the stand-in rebuilds no surface.
    /// </summary>
    public partial class SlabShapeEditor
    {
        private readonly Element owner;
        private readonly List<SlabShapeVertex> vertices = new List<SlabShapeVertex>();

        internal SlabShapeEditor(Element owner)
        {
            this.owner = owner;
        }

        public bool IsEnabled { get; private set; }

        public SlabShapeVertexArray SlabShapeVertices => new SlabShapeVertexArray(vertices);

        /// <summary>Adds a corner vertex (stand-in hook).</summary>
        public SlabShapeVertex AddCorner(XYZ position)
        {
            var vertex = new SlabShapeVertex(position, SlabShapeVertexType.Corner);
            vertices.Add(vertex);
            return vertex;
        }

        public void Enable()
        {
            owner.Document.EnsureModifiable("SlabShapeEditor.Enable");
            if (!IsEnabled)
            {
                IsEnabled = true;
                owner.Document.NoteModified(owner, () => IsEnabled = false);
            }
        }

        public SlabShapeVertex AddPoint(XYZ location)
        {
            owner.Document.EnsureModifiable("SlabShapeEditor.AddPoint");
            IsEnabled = true;
            var vertex = new SlabShapeVertex(location, SlabShapeVertexType.Interior);
            vertices.Add(vertex);
            owner.Document.NoteModified(owner, () => vertices.Remove(vertex));
            return vertex;
        }

        public void AddPoints(IList<XYZ> points)
        {
            foreach (XYZ point in points)
            {
                AddPoint(point);
            }
        }

        public void DeletePoint(SlabShapeVertex vertex)
        {
            owner.Document.EnsureModifiable("SlabShapeEditor.DeletePoint");
            int index = vertices.IndexOf(vertex);
            if (index < 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex is not on this slab.");
            }

            vertices.RemoveAt(index);
            owner.Document.NoteModified(owner, () => vertices.Insert(index, vertex));
        }

        public void ModifySubElement(SlabShapeVertex vertex, double offset)
        {
            owner.Document.EnsureModifiable("SlabShapeEditor.ModifySubElement");
            if (!vertices.Contains(vertex))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex is not on this slab.");
            }

            double old = vertex.Offset;
            vertex.Offset = offset;
            owner.Document.NoteModified(owner, () => vertex.Offset = old);
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A topography surface given by points; its boundary points are those on the plan's convex hull.</summary>
    public partial class TopographySurface : Element
    {
        private readonly List<XYZ> points;

        /// <summary>
        /// Revit gives this class no public constructor and makes surfaces through
        /// TopographySurface.Create, but here any code can build one, and a null point list gives a
        /// surface with no points.
        /// </summary>
        public TopographySurface(Document document, IEnumerable<XYZ> points)
            : base(document)
        {
            this.points = points?.ToList() ?? new List<XYZ>();
        }

        public IList<XYZ> GetPoints() => new List<XYZ>(points);

        public IList<XYZ> GetInteriorPoints()
        {
            HashSet<XYZ> hull = Hull();
            return points.Where(point => !hull.Contains(point)).ToList();
        }

        public bool ContainsPoint(XYZ point) => Find(point) >= 0;

        public void AddPoints(IList<XYZ> points)
        {
            Document.EnsureModifiable("TopographySurface.AddPoints");
            int count = this.points.Count;
            this.points.AddRange(points);
            Document.NoteModified(this, () => this.points.RemoveRange(count, this.points.Count - count));
        }

        public void ChangePointElevation(XYZ point, double elevation)
        {
            Document.EnsureModifiable("TopographySurface.ChangePointElevation");
            int index = Find(point);
            if (index < 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The surface has no such point.");
            }

            XYZ old = points[index];
            points[index] = new XYZ(old.X, old.Y, elevation);
            Document.NoteModified(this, () => points[index] = old);
        }

        private int Find(XYZ point) => points.FindIndex(item => item.DistanceTo(point) < 1e-6);

        private HashSet<XYZ> Hull()
        {
            List<XYZ> sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            var hull = new HashSet<XYZ>();
            if (sorted.Count < 3)
            {
                sorted.ForEach(p => hull.Add(p));
                return hull;
            }

            foreach (List<XYZ> chain in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
            {
                var stack = new List<XYZ>();
                foreach (XYZ p in chain)
                {
                    while (stack.Count >= 2 && Cross(stack[^2], stack[^1], p) < -1e-12)
                    {
                        stack.RemoveAt(stack.Count - 1);
                    }

                    stack.Add(p);
                }

                stack.ForEach(p => hull.Add(p));
            }

            return hull;
        }

        private static double Cross(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    /// <summary>The editing session of a topography surface.</summary>
    public partial class TopographyEditScope : IDisposable
    {
        private readonly Document document;

        public TopographyEditScope(Document document, string transactionName)
        {
            this.document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentException("document is null.");
        }

        public bool IsActive { get; private set; }

        public ElementId Start(ElementId topoSurfaceId)
        {
            if (IsActive)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope has already started.");
            }

            if (document.OpenTransaction != null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An edit scope cannot start inside a transaction.");
            }

            if (!(document.GetElement(topoSurfaceId) is TopographySurface))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id does not name a topography surface.");
            }

            IsActive = true;
            return topoSurfaceId;
        }

        /// <summary>
        /// The failures preprocessor is ignored and the result is always Committed, whereas Revit's
        /// Commit runs failure handling through the preprocessor and can return another status,
        /// such as RolledBack.
        /// </summary>
        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            if (!IsActive)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The edit scope is not active.");
            }

            IsActive = false;
            return TransactionStatus.Committed;
        }

        /// <summary>
        /// Disposing here only clears IsActive and keeps every edit made inside the scope, whereas
        /// Revit cancels a scope that is still active when it is disposed and discards those edits.
        /// </summary>
        public void Dispose()
        {
            IsActive = false;
        }
    }
}
