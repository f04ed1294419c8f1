/*
 * Fills NaN entries of a height array in place by inverse-distance weighting over nearby known
 * samples and returns how many entries were filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SurfaceToPointCloud.Core;

internal static class Interpolation
{
    private const int Neighbours = 6;

    /// <summary>
    /// Each missing entry uses up to six nearest known entries within maxDistance, weighted by one
    /// over squared distance. Results go to a copy, so filled values never act as neighbours for
    /// other fills, and entries with no neighbour in range stay NaN.
    /// </summary>
    public static int FillMissing(IList<double> xs, IList<double> ys,
                                  double[] heights, double maxDistance)
    {
        var known = new List<int>();
        for (int i = 0; i < heights.Length; ++i)
            if (!double.IsNaN(heights[i])) known.Add(i);
        if (known.Count == 0) return 0;

        double max2 = maxDistance * maxDistance;
        var result = (double[])heights.Clone();
        int filled = 0;
        for (int i = 0; i < heights.Length; ++i)
        {
            if (!double.IsNaN(heights[i])) continue;
            var nearest = known
                .Select(k => new KeyValuePair<double, double>(
                    Square(xs[k] - xs[i]) + Square(ys[k] - ys[i]), heights[k]))
                .Where(item => item.Key <= max2)
                .OrderBy(item => item.Key)
                .Take(Neighbours)
                .ToList();
            if (nearest.Count == 0) continue;
            // A neighbour at practically the same spot supplies its value directly, which avoids
            // dividing by a near-zero distance.
            if (nearest[0].Key < 1e-12)
            {
                result[i] = nearest[0].Value;
            }
            else
            {
                double total = 0, weighted = 0;
                foreach (var item in nearest)
                {
                    // Example: neighbours at squared distance 1 with height 10 and at 4 with
                    // height 20 get weights 1 and 0.25, giving (10+5)/1.25 = 12.
                    double w = 1d / item.Key;
                    total += w;
                    weighted += w * item.Value;
                }
                result[i] = weighted / total;
            }
            ++filled;
        }
        Array.Copy(result, heights, heights.Length);
        return filled;
    }

    private static double Square(double value) => value * value;
}
