/*
 * Buckets scattered x,y,z points into a uniform square grid and estimates a ground height at any
 * location from the points around it. The constructor sorts points by cell in a counting pass, so
 * each cell's points sit together in the coordinate arrays between _start[cell] and
 * _start[cell+1]. Height gathers the points within a radius and reduces them with LowSurface, the
 * median of the values in a band above a low percentile. Ground also compares that height with
 * Surrounding, which reads per-cell low surfaces cached on first use, and rejects heights standing
 * too far above their surroundings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SurfaceToPointCloud.Core;

/// <summary>Grid of the point heights used to reconstruct the ground.</summary>
internal sealed class GroundSurface
{
    /// <summary>
    /// The origin is the minimum input x and y, and stored coordinates are offsets from it, so the
    /// floats hold small magnitudes even for large absolute coordinates.
    /// </summary>
    private readonly double _originX;
    private readonly double _originY;
    private readonly double _cell;
    private readonly int _columns;
    private readonly int _rows;
    /// <summary>
    /// Prefix offsets, one longer than the cell count: cell k's points are at indices _start[k] up
    /// to _start[k+1]-1.
    /// </summary>
    private readonly int[] _start;
    private readonly float[] _x;
    private readonly float[] _y;
    private readonly float[] _z;
    /// <summary>
    /// Per-cell low-surface heights, built lazily by Surrounding and then reused by every later
    /// call.
    /// </summary>
    private float[]? _cellLow;

    public GroundSurface(IList<double> xs, IList<double> ys, IList<double> zs, double cellSize)
    {
        int count = xs.Count;
        _cell = cellSize;
        // With no points, a single empty cell (both start offsets zero) lets queries run
        // unchanged, and the origin stays at zero.
        if (count == 0)
        {
            _rows = _columns = 1;
            _start = new int[2];
            _x = _y = _z = Array.Empty<float>();
            return;
        }

        double minX = xs.Min(), minY = ys.Min(), maxX = xs.Max(), maxY = ys.Max();
        _originX = minX;
        _originY = minY;
        // Example: x from 0 to 10 with cellSize 2 gives floor(5)+1 = 6 columns, so the maximum x
        // lands in column 5 instead of past the end.
        _columns = Math.Max(1, (int)Math.Floor((maxX - minX) / cellSize) + 1);
        _rows = Math.Max(1, (int)Math.Floor((maxY - minY) / cellSize) + 1);

        var offsets = new int[count];
        // Each count goes one slot to the right of its cell, so the prefix sum below turns the
        // counts directly into start offsets.
        int[] counts = new int[_columns * _rows + 1];
        for (int i = 0; i < count; ++i)
        {
            int cell = Cell(xs[i], ys[i]);
            offsets[i] = cell;
            counts[cell + 1]++;
        }
        for (int i = 1; i < counts.Length; ++i)
            counts[i] += counts[i - 1];
        _start = (int[])counts.Clone();
        // The second copy is a per-cell write cursor that advances as points are placed, while
        // _start keeps the original boundaries.
        int[] cursor = (int[])counts.Clone();
        _x = new float[count];
        _y = new float[count];
        _z = new float[count];
        for (int i = 0; i < count; ++i)
        {
            int index = cursor[offsets[i]]++;
            _x[index] = (float)(xs[i] - _originX);
            _y[index] = (float)(ys[i] - _originY);
            _z[index] = (float)zs[i];
        }
    }

    public int Count => _z.Length;

    /// <summary>
    /// Scans only the cells overlapping the circle's bounding square, clamped to the grid, and
    /// keeps points whose distance is within radius. The result is NaN when LowSurface finds too
    /// few points.
    /// </summary>
    public double Height(double x, double y, double radius,
                         double band, int minPoints, double lowPercentile = .1d)
    {
        if (Count == 0) return double.NaN;
        double cx = x - _originX, cy = y - _originY;
        int c0 = (int)Math.Floor((cx - radius) / _cell), c1 = (int)Math.Floor((cx + radius) / _cell);
        int r0 = (int)Math.Floor((cy - radius) / _cell), r1 = (int)Math.Floor((cy + radius) / _cell);
        double rr = radius * radius;
        var heights = new List<double>();
        for (int r = Math.Max(0, r0); r <= Math.Min(_rows - 1, r1); ++r)
            for (int c = Math.Max(0, c0); c <= Math.Min(_columns - 1, c1); ++c)
            {
                int cell = r * _columns + c;
                for (int i = _start[cell]; i < _start[cell + 1]; ++i)
                {
                    double dx = _x[i] - cx, dy = _y[i] - cy;
                    if (dx * dx + dy * dy <= rr) heights.Add(_z[i]);
                }
            }
        return LowSurface(heights, band, minPoints, lowPercentile);
    }

    public double Ground(double x, double y, double radius, double band,
                         int minPoints, double objectRadius, double objectHeight)
    {
        // Height is called with its default low percentile of 0.1.
        double h = Height(x, y, radius, band, minPoints);
        // A zero or negative objectHeight turns the object test off.
        if (double.IsNaN(h) || objectHeight <= 0) return h;
        double surrounding = Surrounding(x, y, objectRadius, band);
        // Example: h 5.0, surrounding 4.2 and objectHeight 0.5 give a difference of 0.8 > 0.5, so
        // the result is NaN. If no surrounding estimate exists, h is kept.
        return double.IsNaN(surrounding) || h - surrounding <= objectHeight
            ? h
            : double.NaN;
    }

    internal double Surrounding(double x, double y, double radius, double band)
    {
        if (Count == 0) return double.NaN;
        // The cache is filled once, with the band passed on that first call, and cells holding
        // fewer than 3 points get NaN.
        if (_cellLow is null)
        {
            var low = new float[_columns * _rows];
            var heights = new List<double>();
            for (int cell = 0; cell < low.Length; ++cell)
            {
                heights.Clear();
                for (int i = _start[cell]; i < _start[cell + 1]; ++i) heights.Add(_z[i]);
                low[cell] = (float)LowSurface(heights, band, 3, .1d);
            }
            _cellLow = low;
        }

        double cx = x - _originX, cy = y - _originY;
        int c0 = (int)Math.Floor((cx - radius) / _cell), c1 = (int)Math.Floor((cx + radius) / _cell);
        int r0 = (int)Math.Floor((cy - radius) / _cell), r1 = (int)Math.Floor((cy + radius) / _cell);
        double rr = radius * radius;
        var samples = new List<double>();
        for (int r = Math.Max(0, r0); r <= Math.Min(_rows - 1, r1); ++r)
            for (int c = Math.Max(0, c0); c <= Math.Min(_columns - 1, c1); ++c)
            {
                // A cell counts when its centre, not any of its points, lies inside the circle.
                double dx = (c + .5d) * _cell - cx, dy = (r + .5d) * _cell - cy;
                float low = _cellLow[r * _columns + c];
                if (dx * dx + dy * dy <= rr && !float.IsNaN(low)) samples.Add(low);
            }
        // At least four valid cells are needed, and the result is the 25th-percentile value: with
        // 9 samples that is sorted index floor(0.25*8) = 2.
        if (samples.Count < 4) return double.NaN;
        samples.Sort();
        return samples[(int)Math.Floor(.25d * (samples.Count - 1))];
    }

    /// <summary>
    /// Sorts heights in place, so the caller's list is reordered. Example: [1,2,3,4,10] with
    /// percentile 0.1 and band 2 gives index floor(0.4) = 0, so low is 1. The cut falls at 4 &gt;
    /// 3, which leaves [1,2,3] with median 2.
    /// </summary>
    internal static double LowSurface(List<double> heights, double band, int minPoints,
                                      double lowPercentile)
    {
        // The Count == 0 test also catches a minPoints of zero or less.
        if (heights.Count < minPoints || heights.Count == 0) return double.NaN;
        heights.Sort();
        double low = heights[(int)Math.Floor(lowPercentile * (heights.Count - 1))];
        int end = heights.Count;
        for (int i = 0; i < heights.Count; ++i)
            if (heights[i] > low + band) { end = i; break; }
        int start = 0;
        while (start < end && heights[start] < low) ++start;
        int size = end - start;
        if (size <= 0) return double.NaN;
        int middle = start + size / 2;
        // An even size averages the two middle values.
        return size % 2 == 1 ? heights[middle] : (heights[middle - 1] + heights[middle]) / 2d;
    }

    /// <summary>
    /// Clamping places points at the maximum x or y in the last column or row.
    /// </summary>
    private int Cell(double x, double y)
    {
        int c = Math.Min(_columns - 1, Math.Max(0, (int)Math.Floor((x - _originX) / _cell)));
        int r = Math.Min(_rows - 1, Math.Max(0, (int)Math.Floor((y - _originY) / _cell)));
        return r * _columns + c;
    }
}
