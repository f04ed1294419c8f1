/*
 * Vector and statistics helpers for the cylinder fit: normalisation that rejects null or near-zero
 * vectors, an orthonormal basis perpendicular to an axis, and a median that ignores NaN and
 * infinite values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CreatePipe.Services;

internal static class GeometryUtil
{
    private const double Tiny = 1e-10;

    public static XYZ Normalize(XYZ vector)
    {
        if (vector == null || vector.GetLength() < Tiny)
            throw new ArgumentException(MessageService.Text("vector_empty"), nameof(vector));
        return vector.Normalize();
    }

    public static void CreatePerpendicularBasis(XYZ axis, out XYZ u, out XYZ v)
    {
        XYZ normalized = Normalize(axis);
        // Z is the reference unless the axis is within about 25.8 degrees of it (|cos| ≥ 0.9), in
        // which case X is used, keeping the cross product away from zero. (u, v, axis) form a
        // right-handed frame.
        XYZ reference = Math.Abs(normalized.DotProduct(XYZ.BasisZ)) < 0.9
            ? XYZ.BasisZ
            : XYZ.BasisX;
        u = Normalize(normalized.CrossProduct(reference));
        v = Normalize(normalized.CrossProduct(u));
    }

    public static double Median(IEnumerable<double> values)
    {
        double[] ordered = values
            .Where(value => !double.IsNaN(value) && !double.IsInfinity(value))
            .OrderBy(value => value)
            .ToArray();
        if (ordered.Length == 0) return double.NaN;

        // Example: {3, 1, NaN, 2, 4} gives 2.5. Empty or all-non-finite input gives NaN.
        int middle = ordered.Length / 2;
        return ordered.Length % 2 == 0
            ? (ordered[middle - 1] + ordered[middle]) * 0.5
            : ordered[middle];
    }
}
