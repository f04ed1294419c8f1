using System;
using System.Collections.Generic;
using System.Linq;

namespace CreatePattern.Core
{
    /// <summary>
    ///     Bounds of the tile, snapped onto lines that already exist in the view.
    /// </summary>
    internal static class TileSnap
    {
        /// <summary>
        ///     Tolerance for snapping the tile onto existing lines, as a fraction of the distance between the pick points.
        /// </summary>
        public const double Fraction = 0.03;

        /// <summary>
        ///     Bounds of the tile, snapped onto lines that already exist in the view.
        /// </summary>
        public static void Snap(IReadOnlyList<PatternLine> ends, double x1, double y1, double x2, double y2,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            // The tolerance scales with the picked diagonal. For example, a diagonal of 10 gives a
            // snapping distance of 0.3.
            double tolerance = Fraction * Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            List<double> xs = ends.SelectMany(line => new[] { line.StartX, line.EndX }).ToList();
            List<double> ys = ends.SelectMany(line => new[] { line.StartY, line.EndY }).ToList();

            // The pick points may come in any order, so each edge is ordered first and then
            // snapped separately.
            minX = Nearest(Math.Min(x1, x2), xs, tolerance);
            maxX = Nearest(Math.Max(x1, x2), xs, tolerance);
            minY = Nearest(Math.Min(y1, y2), ys, tolerance);
            maxY = Nearest(Math.Max(y1, y2), ys, tolerance);
        }

        private static double Nearest(double value, List<double> candidates, double tolerance)
        {
            double result = value;
            double best = tolerance;
            foreach (double candidate in candidates)
            {
                // Each closer candidate shrinks the allowed distance, so the nearest end within
                // the tolerance wins. With no such end, the picked value is kept.
                if (Math.Abs(candidate - value) > best) continue;
                best = Math.Abs(candidate - value);
                result = candidate;
            }

            return result;
        }
    }
}
