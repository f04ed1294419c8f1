/*
 * Draws red octahedron markers at picked points in a single 3D view through Revit's
 * DirectContext3D service, and a line between them when exactly two points are picked. Show
 * replaces the point list, sizes the markers from the view's current zoom, registers the server
 * once and refreshes the view. Revit then calls CanExecute, GetBoundingBox and RenderScene, which
 * rebuilds the cached buffers only when the points changed or a buffer became invalid. Dispose
 * unregisters the server and frees the buffers.
 */
using System.Numerics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;

namespace CreatePipe.Services;

internal sealed class PickMarkers(UIDocument uiDocument, View3D view) : IDirectContext3DServer, IDisposable
{
    /// <summary>
    /// Revit lengths are in feet and a foot is 304.8 mm, so MinimumSize is 11 mm, about 0.036 ft;
    /// SizeOfView is the fraction of the zoom diagonal used as the marker radius.
    /// </summary>
    const double Feet = 304.8, SizeOfView = .0045, MinimumSize = 11 / Feet;
    readonly View3D view = view;
    readonly Guid id = Guid.NewGuid();
    readonly List<XYZ> points = [];
    bool changed = true, registered;
    double radius = MinimumSize;
    Mesh? marks, link;

    public void Show(IReadOnlyList<XYZ> picked)
    {
        // Clearing markers that are already empty returns early without refreshing the view.
        if (picked.Count == 0 && points.Count == 0) return;
        points.Clear();
        points.AddRange(picked);
        // The radius is only recomputed here, so zooming after Show keeps the old marker size
        // until the next Show.
        radius = Size();
        changed = true;
        Register();
        uiDocument.RefreshActiveView();
    }

    public void Clear() => Show([]);
    public void Dispose()
    {
        if (registered)
        {
            // The flag is cleared before removal, so a failed RemoveServer, whose exception is
            // swallowed, is not attempted again.
            registered = false;
            try { ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService).RemoveServer(id); uiDocument.RefreshActiveView(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
        marks?.Dispose();
        link?.Dispose();
    }
    public Guid GetServerId() => id;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => nameof(PickMarkers);
    public string GetVendorId() => Localization.Pick3DVendorId;
    public string GetDescription() => Localization.Pick3DDescription;
    public string GetApplicationId() => string.Empty;
    public string GetSourceId() => string.Empty;
    public bool UsesHandles() => false;
    /// <summary>
    /// Markers draw only in the view given to the constructor, and only while points exist.
    /// </summary>
    public bool CanExecute(View view) => points.Count > 0 && view.Id == this.view.Id;
    public bool UseInTransparentPass(View view) => false;
    public Outline GetBoundingBox(View view)
    {
        if (points.Count == 0) return new(XYZ.Zero, XYZ.Zero);
        var padding = new XYZ(radius, radius, radius);
        // Takes the componentwise minimum and maximum of all points, padded by the radius so the
        // octahedron tips fit; points (0,0,0) and (1,2,0) with radius 0.05 give
        // (-0.05,-0.05,-0.05) to (1.05,2.05,0.05).
        return new(points.Aggregate((a, b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z))) - padding,
            points.Aggregate((a, b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z))) + padding);
    }
    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        if (points.Count == 0) return;
        // Buffers are rebuilt when Show flagged a change or when Revit invalidated either cached
        // mesh.
        if (changed || marks?.IsValid() != true || (link is not null && !link.IsValid()))
        {
            marks?.Dispose();
            link?.Dispose();
            marks = Mesh.Octahedra(points, radius);
            // The connecting line exists only for exactly two points.
            link = points.Count == 2 ? Mesh.Line(points[0], points[1]) : null;
            changed = false;
        }
        marks.Draw();
        link?.Draw();
    }
    void Register()
    {
        if (registered) return;
        var service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
        service.AddServer(this);
        // Appends this id to the current active list rather than replacing it, so other servers
        // stay active.
        var active = service.GetActiveServerIds();
        active.Add(id);
        service.SetActiveServers(active);
        registered = true;
    }
    double Size()
    {
        var corners = uiDocument.GetOpenUIViews().FirstOrDefault(item => item.ViewId == view.Id)?.GetZoomCorners();
        // A zoom diagonal of 20 ft gives 20 × 0.0045 = 0.09 ft; 5 ft gives 0.0225 ft, which is
        // raised to the minimum. A missing open view also falls back to the minimum.
        return corners is { Count: >= 2 } ? Math.Max(MinimumSize, corners[0].DistanceTo(corners[1]) * SizeOfView) : MinimumSize;
    }
    sealed class Mesh(VertexBuffer vertices, int vertexCount, IndexBuffer indices, int indexCount, int primitiveCount, PrimitiveType type) : IDisposable
    {
        readonly VertexFormat format = new(VertexFormatBits.PositionColored);
        readonly EffectInstance effect = new(VertexFormatBits.PositionColored);
        public static Mesh Octahedra(IReadOnlyList<XYZ> centers, double radius)
        {
            // Low front-up-right illumination over a red base.
            var lightDirection = new XYZ(.3, -.5, .8).Normalize();
            // Each octant of an octahedron is one face, so a center has 8 faces; vertices are not
            // shared, letting every face keep its own shade.
            var faceCount = centers.Count * 8;
            var vertexCount = faceCount * 3;
            var vertices = new VertexBuffer(vertexCount * VertexPositionColored.GetSizeInFloats());
            vertices.Map(vertexCount * VertexPositionColored.GetSizeInFloats());
            using (var stream = vertices.GetVertexStreamPositionColored())
                foreach (var center in centers)
                    foreach (var sx in new[] { -1, 1 })
                        foreach (var sy in new[] { -1, 1 })
                            foreach (var sz in new[] { -1, 1 })
                            {
                                // Brightness runs from 0.55 for faces turned away from the light
                                // up to 1.0 for a face pointing at it.
                                var brightness = .55 + .45 * Math.Max(0, new XYZ(sx, sy, sz).Normalize().DotProduct(lightDirection));
                                // At full brightness the color is (225, 30, 30).
                                var color = new ColorWithTransparency((uint)(225 * brightness), (uint)(30 * brightness), (uint)(30 * brightness), 0);
                                stream.AddVertex(new(center + new XYZ(sx * radius, 0, 0), color));
                                stream.AddVertex(new(center + new XYZ(0, sy * radius, 0), color));
                                stream.AddVertex(new(center + new XYZ(0, 0, sz * radius), color));
                            }
            vertices.Unmap();
            // Two triangles per face, one for each winding.
            var triangles = faceCount * 2;
            var indices = new IndexBuffer(triangles * IndexTriangle.GetSizeInShortInts());
            indices.Map(triangles * IndexTriangle.GetSizeInShortInts());
            using (var stream = indices.GetIndexStreamTriangle())
                for (var face = 0; face < faceCount; face++)
                {
                    var first = face * 3;
                    // Add both windings of every face for visibility from any angle.
                    stream.AddTriangle(new(first, first + 1, first + 2));
                    stream.AddTriangle(new(first, first + 2, first + 1));
                }
            indices.Unmap();
            // Each triangle uses three indices, so the index count is triangles × 3.
            return new(vertices, vertexCount, indices, triangles * 3, triangles, PrimitiveType.TriangleList);
        }

        public static Mesh Line(XYZ start, XYZ end)
        {
            var color = new ColorWithTransparency(225, 30, 30, 0);
            var vertices = new VertexBuffer(2 * VertexPositionColored.GetSizeInFloats());
            vertices.Map(2 * VertexPositionColored.GetSizeInFloats());
            using (var stream = vertices.GetVertexStreamPositionColored())
            {
                stream.AddVertex(new(start, color));
                stream.AddVertex(new(end, color));
            }
            vertices.Unmap();
            var indices = new IndexBuffer(IndexLine.GetSizeInShortInts());
            indices.Map(IndexLine.GetSizeInShortInts());
            using (var stream = indices.GetIndexStreamLine()) stream.AddLine(new(0, 1));
            indices.Unmap();
            return new(vertices, 2, indices, 2, 1, PrimitiveType.LineList);
        }
        public bool IsValid() => vertices.IsValid() && indices.IsValid() && format.IsValid() && effect.IsValid();
        /// <summary>
        /// Draws every primitive of the mesh, starting at vertex 0, with its own format and effect.
        /// </summary>
        public void Draw() => DrawContext.FlushBuffer(vertices, vertexCount, indices, indexCount, format, effect, type, 0, primitiveCount);
        public void Dispose() { vertices.Dispose(); indices.Dispose(); format.Dispose(); effect.Dispose(); }
    }
}
