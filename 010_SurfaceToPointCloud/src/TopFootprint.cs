using Autodesk.Revit.DB;
using SurfaceToPointCloud.Core;
using Autodesk.Revit.Exceptions;

namespace SurfaceToPointCloud;

/// <summary>
/// The top surface of an element in plan: its top faces, or else its upward-facing solid
/// faces, triangulated for containment and height lookups.
/// </summary>
internal sealed class TopFootprint
{
    private readonly List<double[]> _triangles = [];
    private readonly List<Face> _faces = [];

    public bool IsEmpty => _triangles.Count == 0;

    public static TopFootprint Of(Element element)
    {
        var footprint = new TopFootprint();

        // A host's own top faces first; a slab with several top bodies yields all of them.
        var faces = new List<Face>();
        // GetTopFaces can throw for some hosts; that case falls through to the geometry scan.
        if (element is HostObject host)
        {
            try
            {
                foreach (var face in HostObjectUtils.GetTopFaces(host))
                    if (element.GetGeometryObjectFromReference(face) is Face top)
                        faces.Add(top);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
            }
        }

        // Non-hosts such as topography, and hosts whose top faces gave nothing, use every
        // upward-facing solid face.
        if (faces.Count == 0)
            faces.AddRange(UpwardFaces(element));

        footprint._faces.AddRange(faces);
        // Each face is triangulated on its own, keeping the vertex heights per triangle.
        foreach (var face in faces)
        {
            var mesh = face.Triangulate();
            for (var index = 0; index < mesh.NumTriangles; index++)
            {
                var triangle = mesh.get_Triangle(index);
                var p0 = triangle.get_Vertex(0);
                var p1 = triangle.get_Vertex(1);
                var p2 = triangle.get_Vertex(2);
                // Layout: x and y of the three vertices, then their three heights, as read by
                // Contains and HeightAt.
                footprint._triangles.Add(
                    [p0.X, p0.Y, p1.X, p1.Y, p2.X, p2.Y, p0.Z, p1.Z, p2.Z]);
            }
        }

        return footprint;
    }

    public bool Contains(double x, double y)
    {
        foreach (var triangle in _triangles)
            if (InTriangle(x, y, triangle[0], triangle[1], triangle[2], triangle[3], triangle[4], triangle[5]))
                return true;
        return false;
    }

    /// <summary>
    /// The footprint's own boundary: every face edge used by exactly one of the faces.
    /// </summary>
    public List<Curve> Outline()
    {
        // Endpoints are rounded to four decimals so that edges shared by two faces meet in one key
        // despite small coordinate differences.
        var edges = new Dictionary<string, (int Count, Curve Curve)>();
        foreach (var face in _faces)
            foreach (var loop in face.GetEdgesAsCurveLoops())
                foreach (Curve edge in loop)
                {
                    var a = Key(edge.GetEndPoint(0));
                    var b = Key(edge.GetEndPoint(1));
                    // Direction-free, with the midpoint in the key: an edge walked against
                    // its face stays the same edge, and an arc stays apart from its chord.
                    var key = (string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a)
                              + "|" + Key(edge.Evaluate(0.5, true));
                    edges[key] = edges.TryGetValue(key, out var e) ? (e.Count + 1, e.Curve) : (1, edge);
                }

        // An edge counted twice lies between two faces and is interior; only edges seen once form
        // the outline.
        return edges.Values.Where(e => e.Count == 1).Select(e => e.Curve).ToList();
    }

    /// <summary>
    /// Height is left out of the key, so edges are matched in plan only.
    /// </summary>
    private static string Key(XYZ p) =>
        Math.Round(p.X, 4).ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ","
        + Math.Round(p.Y, 4).ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The point itself when it and its eight neighbours at the radius all lie on the
    /// footprint; otherwise the point at the radius, of sixteen bearings, with the most
    /// of its own neighbourhood on the footprint.
    /// </summary>
    public (double X, double Y) InwardSample(double x, double y, double radius)
    {
        int Score(double cx, double cy)
        {
            var n = Contains(cx, cy) ? 1 : 0;
            for (var k = 0; k < 8; k++)
            {
                var bearing = k * Math.PI / 4;
                if (Contains(cx + radius * Math.Cos(bearing), cy + radius * Math.Sin(bearing)))
                    n++;
            }

            return n;
        }

        // Nine is the centre plus all eight neighbours inside the footprint.
        if (Score(x, y) == 9)
            return (x, y);

        // On the boundary there is no single inward direction, so try each compass
        // bearing at the step and keep whichever lands most interior.
        var best = (X: x, Y: y);
        // Starting below zero means the first bearing is always taken, so a result at the radius
        // is returned even if no sample lands inside.
        var bestScore = -1;
        for (var k = 0; k < 16; k++)
        {
            var bearing = k * Math.PI / 8;
            var cx = x + radius * Math.Cos(bearing);
            var cy = y + radius * Math.Sin(bearing);
            var score = Score(cx, cy);
            if (score > bestScore)
            {
                bestScore = score;
                best = (cx, cy);
            }
        }

        return best;
    }

    public double HeightAt(double x, double y, double fallback)
    {
        foreach (var triangle in _triangles)
            if (InTriangle(x, y, triangle[0], triangle[1], triangle[2], triangle[3], triangle[4], triangle[5]))
            {
                // Barycentric weights in plan; a near-zero denominator marks a triangle degenerate
                // in plan, which just takes its first vertex height.
                var denominator = (triangle[3] - triangle[5]) * (triangle[0] - triangle[4])
                                  + (triangle[4] - triangle[2]) * (triangle[1] - triangle[5]);
                if (Math.Abs(denominator) < 1e-12)
                    return triangle[6];

                var a = ((triangle[3] - triangle[5]) * (x - triangle[4])
                         + (triangle[4] - triangle[2]) * (y - triangle[5])) / denominator;
                var b = ((triangle[5] - triangle[1]) * (x - triangle[4])
                         + (triangle[0] - triangle[4]) * (y - triangle[5])) / denominator;
                return a * triangle[6] + b * triangle[7] + (1 - a - b) * triangle[8];
            }

        // The fallback is used when the point lies outside every triangle.
        return fallback;
    }

    private static bool InTriangle(double px, double py, double ax, double ay, double bx, double by,
        double cx, double cy)
    {
        var d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
        var d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
        var d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
        // The point is inside, or on an edge, when no two signs disagree; this holds for either
        // winding.
        var negative = d1 < 0 || d2 < 0 || d3 < 0;
        var positive = d1 > 0 || d2 > 0 || d3 > 0;
        return !(negative && positive);
    }

    private static IEnumerable<Face> UpwardFaces(Element element)
    {
        var geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
        if (geometry == null)
            yield break;

        foreach (var geometryObject in geometry)
        {
            // Zero-volume solids carry no real faces and are skipped.
            if (geometryObject is not Solid { Volume: > 1e-9 } solid)
                continue;

            foreach (Face face in solid.Faces)
            {
                var box = face.GetBoundingBox();
                var normal = face.ComputeNormal((box.Min + box.Max) * 0.5);
                // A normal Z above 0.3 accepts faces tilted up to about 72.5 degrees from
                // horizontal.
                if (normal.Z > 0.3)
                    yield return face;
            }
        }
    }
}
