/*
 * Finds the outline of a set of triangles as the edges that belong to exactly one triangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SurfaceToPointCloud.Core;

internal static class MeshBoundary
{
    /// <summary>Boundary edges of the triangles as (x0,y0,x1,y1) quadruples.</summary>
    public static List<double[]> Edges(IEnumerable<double[]> triangles)
    {
        // Each triangle holds six values, x0,y0,x1,y1,x2,y2. Edge keys use endpoints rounded to
        // millionths, in sorted order, so a shared edge matches in either direction. Each key
        // keeps the unrounded coordinates of its first occurrence.
        var counts = new Dictionary<(long, long, long, long), (int Count, double[] Edge)>();
        foreach (var t in triangles)
        {
            for (int v = 0; v < 3; ++v)
            {
                int next = (v + 1) % 3;
                double ax = t[2 * v], ay = t[2 * v + 1];
                double bx = t[2 * next], by = t[2 * next + 1];
                var pa = (Round(ax), Round(ay));
                var pb = (Round(bx), Round(by));
                if (pa.Item1 == pb.Item1 && pa.Item2 == pb.Item2) continue; // zero length
                var key = pa.CompareTo(pb) < 0
                    ? (pa.Item1, pa.Item2, pb.Item1, pb.Item2)
                    : (pb.Item1, pb.Item2, pa.Item1, pa.Item2);
                counts[key] = counts.TryGetValue(key, out var hit)
                    ? (hit.Count + 1, hit.Edge)
                    : (1, new[] { ax, ay, bx, by });
            }
        }
        // Edges seen two or more times are interior and are dropped.
        return counts.Values.Where(e => e.Count == 1).Select(e => e.Edge).ToList();
    }

    /// <summary>
    /// Example: 1.2345674 becomes 1234567, so coordinates within about 5e-7 of each other usually
    /// share a key.
    /// </summary>
    private static long Round(double value) => (long)Math.Round(value * 1e6);
}
