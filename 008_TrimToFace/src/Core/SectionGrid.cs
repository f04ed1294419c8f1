using System;
using System.Collections.Generic;
using System.Linq;

namespace TrimToFace.Core
{
    /// <summary>
    /// The cross-section of the part in spine coordinates, divided into a grid
    /// of cells by boundaries along spine Y and spine Z.
    /// </summary>
    internal sealed class SectionGrid
    {
        public SectionGrid(double[] yEdges, double[] zEdges)
        {
            YEdges = yEdges;
            ZEdges = zEdges;
            // Both arrays are indexed [column, row], which is [Y cell, Z cell].
            End = new double?[Columns, Rows];
            Face = new double?[Columns, Rows];
        }

        /// <summary>Boundaries along spine Y, sorted ascending.</summary>
        public double[] YEdges { get; }

        /// <summary>Boundaries along spine Z, sorted ascending.</summary>
        public double[] ZEdges { get; }

        public int Columns => Math.Max(0, YEdges.Length - 1);
        public int Rows => Math.Max(0, ZEdges.Length - 1);

        /// <summary>Where the part ends in each cell, or null for an empty cell.</summary>
        public double?[,] End { get; }

        /// <summary>Where the reference face lies in each cell, or null where there is none.</summary>
        public double?[,] Face { get; }

        public double YCenter(int i) => (YEdges[i] + YEdges[i + 1]) / 2;
        public double ZCenter(int j) => (ZEdges[j] + ZEdges[j + 1]) / 2;

        /// <summary>
        /// Boundaries covering one coordinate range: close coordinates are
        /// merged and each remaining interval is split into equal cells no
        /// longer than <paramref name="maxCell"/>. When that gives more than
        /// <paramref name="maxCount"/> cells, the whole range is split into
        /// <paramref name="maxCount"/> equal cells instead.
        /// </summary>
        public static double[] Edges(IEnumerable<double> coordinates, double merge, double maxCell, int maxCount)
        {
            List<double> sorted = coordinates.OrderBy(value => value).ToList();
            // A range no wider than the merge distance gives no edges at all, so the grid has zero
            // rows or columns.
            if (sorted.Count == 0 || sorted[sorted.Count - 1] - sorted[0] <= merge)
                return Array.Empty<double>();

            var distinct = new List<double> { sorted[0] };
            foreach (double value in sorted)
            {
                // Values are merged against the last kept value, so a run of values each within
                // the merge distance of the one before collapses onto its first value.
                if (value - distinct[distinct.Count - 1] > merge)
                    distinct.Add(value);
            }
            // The last kept value is raised to the true maximum, so merging never shrinks the
            // range at its top.
            distinct[distinct.Count - 1] = Math.Max(distinct[distinct.Count - 1], sorted[sorted.Count - 1]);

            var edges = new List<double> { distinct[0] };
            for (int k = 1; k < distinct.Count; k++)
            {
                double lo = distinct[k - 1];
                double length = distinct[k] - lo;
                // The small subtraction keeps an exact multiple from gaining an extra part. A
                // length of 1.0 with maxCell 0.5 gives 2 parts, not 3.
                int parts = Math.Max(1, (int)Math.Ceiling(length / maxCell - 1e-9));
                for (int part = 1; part <= parts; part++)
                    edges.Add(part == parts ? distinct[k] : lo + length * part / parts);
            }

            if (edges.Count - 1 > maxCount)
            {
                double first = edges[0];
                double last = edges[edges.Count - 1];
                // The fallback keeps the outer bounds and drops the inner boundaries, so merged
                // coordinates no longer fall on edges.
                return Enumerable.Range(0, maxCount + 1)
                    .Select(step => step == maxCount ? last : first + (last - first) * step / maxCount)
                    .ToArray();
            }

            return edges.ToArray();
        }
    }
}
