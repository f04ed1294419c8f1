/*
 * Draws red octahedron markers at picked 3D points, plus a line between them when exactly two are
 * picked, in one Revit 3D view, by acting as a DirectContext3D server. Show replaces the point
 * list, sizes the markers from the view's current zoom and registers the server, which then stays
 * registered until Dispose. Revit calls CanExecute, GetBoundingBox and RenderScene. RenderScene
 * rebuilds the GPU buffers lazily when the points changed or the buffers became invalid. The
 * nested Mesh type owns each vertex/index buffer pair and is disposed before being replaced.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;

namespace CreatePipe.Services;

internal sealed class PickMarkers : IDirectContext3DServer
{
    private const double Feet = 304.8;
    /// <summary>
    /// Share of the visible diagonal used as the marker radius: a 100 ft diagonal gives 100 ×
    /// 0.0045 = 0.45 ft.
    /// </summary>
    private const double SizeOfView = 0.0045;
    /// <summary>
    /// 11 divided by 304.8, the millimetres in a foot, is about 0.036 ft, the smallest radius in
    /// Revit's internal units.
    /// </summary>
    private const double MinimumSize = 11 / Feet;
    /// <summary>
    /// A fresh id per instance, used to add the server, mark it active and remove it again.
    /// </summary>
    private readonly Guid id = Guid.NewGuid();
    private readonly UIDocument uiDocument;
    private readonly List<XYZ> points = new();
    private readonly View3D view;
    private double radius = MinimumSize;
    private bool registered;
    /// <summary>
    /// Starts true so the first RenderScene builds the meshes.
    /// </summary>
    private bool changed = true;
    private Mesh? marks;
    private Mesh? link;
    public PickMarkers(UIDocument uiDocument, View3D view)
    {
        this.uiDocument = uiDocument;
        this.view = view;
    }
    public void Show(IReadOnlyList<XYZ> picked)
    {
        // With nothing shown and nothing picked there is nothing to clear, so registration and the
        // view refresh are skipped.
        if (picked.Count == 0 && points.Count == 0)
            return;
        points.Clear();
        points.AddRange(picked);
        // The radius is fixed here from the zoom at the moment of the call; zooming afterwards
        // does not resize markers until the next Show.
        radius = Size();
        changed = true;
        // Register does nothing after its first call; after Clear the server stays registered and
        // CanExecute simply returns false.
        Register();
        uiDocument.RefreshActiveView();
    }
    public void Clear() => Show(Array.Empty<XYZ>());
    public void Dispose()
    {
        if (registered)
        {
            // Reset before the try so a removal that throws is not attempted a second time.
            registered = false;
            try
            {
                var service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
                service.RemoveServer(id);
                uiDocument.RefreshActiveView();
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }

        marks?.Dispose();
        link?.Dispose();
    }
    public Guid GetServerId() => id;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => Localization.Pick3DServerName;
    public string GetVendorId() => Localization.Pick3DVendorId;
    public string GetDescription() => Localization.Pick3DDescription;
    public string GetApplicationId() => string.Empty;
    public string GetSourceId() => string.Empty;
    public bool UsesHandles() => false;
    /// <summary>
    /// Draws only in the view given to the constructor, and only while there are points.
    /// </summary>
    public bool CanExecute(View view) => points.Count > 0 && view.Id == this.view.Id;
    public bool UseInTransparentPass(View view) => false;
    public Outline GetBoundingBox(View view)
    {
        // With no points a zero-size outline at the origin is returned.
        if (points.Count == 0) return new Outline(XYZ.Zero, XYZ.Zero);
        var offset = new XYZ(radius, radius, radius);
        // Component-wise min and max over all points, padded by the radius so marker tips stay
        // inside: points (0,0,0) and (10,2,-1) with radius 0.5 give (-0.5,-0.5,-1.5) to
        // (10.5,2.5,0.5).
        return new Outline(
            points.Aggregate((a, b) => new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z))) - offset,
            points.Aggregate((a, b) => new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))) + offset);
    }
    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        if (points.Count == 0) return;
        // The comparison with true also covers marks being null; the meshes are rebuilt when the
        // points changed or Revit invalidated any buffer.
        if (changed || marks?.IsValid() != true || (link != null && !link.IsValid()))
        {
            marks?.Dispose(); link?.Dispose();
            marks = Mesh.Octahedra(points, radius);
            // The connecting line exists only for exactly two points.
            link = points.Count == 2 ? Mesh.Line(points[0], points[1]) : null;
            changed = false;
        }

        marks.Draw();
        link?.Draw();
    }
    private void Register()
    {
        if (registered) return;
        // The cast exposes the active-server list; adding the server alone does not make it draw
        // until its id is also set active.
        var service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
        service.AddServer(this);
        var ids = service.GetActiveServerIds();
        ids.Add(id);
        service.SetActiveServers(ids);
        registered = true;
    }
    private double Size()
    {
        // Uses the diagonal between the zoom corners of the open UI view showing this view; if
        // that view is not open the minimum radius is used.
        var corners = uiDocument.GetOpenUIViews().FirstOrDefault(item => item.ViewId == view.Id)?.GetZoomCorners();
        return corners != null && corners.Count >= 2
            ? Math.Max(MinimumSize, corners[0].DistanceTo(corners[1]) * SizeOfView)
            : MinimumSize;
    }
    private sealed class Mesh : IDisposable
    {
        private readonly VertexBuffer vertices;
        private readonly IndexBuffer indices;
        private readonly VertexFormat format = new(VertexFormatBits.PositionColored);
        private readonly EffectInstance effect = new(VertexFormatBits.PositionColored);
        private readonly PrimitiveType type;
        private readonly int vertexCount;
        private readonly int indexCount;
        private readonly int primitiveCount;
        private Mesh(VertexBuffer vertices, int vertexCount, IndexBuffer indices, int indexCount,
            int primitiveCount, PrimitiveType type)
        {
            this.vertices = vertices;
            this.vertexCount = vertexCount;
            this.indices = indices;
            this.indexCount = indexCount;
            this.primitiveCount = primitiveCount;
            this.type = type;
        }
        public static Mesh Octahedra(IReadOnlyList<XYZ> centers, double radius)
        {
            var lightDirection = new XYZ(0.3, -0.5, 0.8).Normalize();
            // Counts faces, not vertices: 8 octant faces per center, each written as 3 vertices,
            // so the buffer holds vertexCount × 3 vertices.
            var vertexCount = centers.Count * 8;
            var vertices = new VertexBuffer(vertexCount * 3 * VertexPositionColored.GetSizeInFloats());
            vertices.Map(vertexCount * 3 * VertexPositionColored.GetSizeInFloats());
            using (var stream = vertices.GetVertexStreamPositionColored())
            {
                foreach (var center in centers)
                foreach (var x in new[] { -1, 1 })
                foreach (var y in new[] { -1, 1 })
                foreach (var z in new[] { -1, 1 })
                {
                    // Lambert-style shading: octant (1,-1,1) against the light gives a dot product
                    // of about 0.93, a shade of about 0.97 and a red of about 218.
                    var shade = .55 + .45 * Math.Max(0, new XYZ(x, y, z).Normalize().DotProduct(lightDirection));
                    var color = new ColorWithTransparency(
                        (uint)(225 * shade), (uint)(30 * shade), (uint)(30 * shade), 0);
                    stream.AddVertex(new VertexPositionColored(center + new XYZ(x * radius, 0, 0), color));
                    stream.AddVertex(new VertexPositionColored(center + new XYZ(0, y * radius, 0), color));
                    stream.AddVertex(new VertexPositionColored(center + new XYZ(0, 0, z * radius), color));
                }
            }

            vertices.Unmap();
            // Two triangles per face, one for each winding.
            var triangles = vertexCount * 2;
            var indices = new IndexBuffer(triangles * IndexTriangle.GetSizeInShortInts());
            indices.Map(triangles * IndexTriangle.GetSizeInShortInts());
            using (var stream = indices.GetIndexStreamTriangle())
                for (var i = 0; i < vertexCount; i++)
                {
                    var start = i * 3;
                    stream.AddTriangle(new IndexTriangle(start, start + 1, start + 2));
                    // The same face with reversed winding, so each face also has a front side when
                    // seen from the other direction.
                    stream.AddTriangle(new IndexTriangle(start, start + 2, start + 1));
                }

            indices.Unmap();
            return new Mesh(vertices, vertexCount * 3, indices, triangles * 3,
                triangles, PrimitiveType.TriangleList);
        }
        public static Mesh Line(XYZ start, XYZ end)
        {
            var color = new ColorWithTransparency(225, 30, 30, 0);
            var vertices = new VertexBuffer(2 * VertexPositionColored.GetSizeInFloats());
            vertices.Map(2 * VertexPositionColored.GetSizeInFloats());
            using (var stream = vertices.GetVertexStreamPositionColored())
            {
                stream.AddVertex(new VertexPositionColored(start, color));
                stream.AddVertex(new VertexPositionColored(end, color));
            }

            vertices.Unmap();
            var indices = new IndexBuffer(IndexLine.GetSizeInShortInts());
            indices.Map(IndexLine.GetSizeInShortInts());
            using (var stream = indices.GetIndexStreamLine())
                stream.AddLine(new IndexLine(0, 1));
            indices.Unmap();
            // One line primitive made of two indices.
            return new Mesh(vertices, 2, indices, 2, 1, PrimitiveType.LineList);
        }
        public bool IsValid() => vertices.IsValid() && indices.IsValid() && format.IsValid() && effect.IsValid();
        public void Draw() =>
            DrawContext.FlushBuffer(vertices, vertexCount, indices, indexCount, format, effect, type, 0, primitiveCount);

        public void Dispose()
        {
            vertices.Dispose(); indices.Dispose(); format.Dispose(); effect.Dispose();
        }
    }
}
