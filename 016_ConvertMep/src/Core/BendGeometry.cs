/*
 * Recovers bend geometry from the two end location lines of a fitting, each given as an origin
 * point and a direction. TangentLength finds how far each end's origin lies from the point where
 * the two lines come closest, and BendAngle measures how far the run turns. CenterRadius combines
 * the two into a bend radius. MainPair and IsStraight classify a set of end directions, and
 * SolveLinear inverts a straight line through two sample points.
 */
namespace ConvertMep.Core;

/// <summary>
/// Geometry of a bend recovered from the location lines of its two ends.
/// </summary>
internal static class BendGeometry
{
    public static double? TangentLength(Vec3 origin1, Vec3 direction1, Vec3 origin2, Vec3 direction2)
    {
        var d1 = direction1.Normalize();
        var d2 = direction2.Normalize();
        var between = origin1 - origin2;
        double cos = d1.Dot(d2);
        double denominator = 1.0 - cos * cos;
        // Near-parallel lines have no single closest point, so the tangent length is undefined.
        if (denominator < 1e-9) return null;
        double projection1 = d1.Dot(between);
        double projection2 = d2.Dot(between);
        // These are the line parameters of the closest points, measured from each origin along
        // unit directions. The result averages their absolute values.
        double length1 = (cos * projection2 - projection1) / denominator;
        double length2 = (projection2 - cos * projection1) / denominator;
        return (System.Math.Abs(length1) + System.Math.Abs(length2)) / 2.0;
    }

    public static double BendAngle(Vec3 direction1, Vec3 direction2)
    {
        // Clamping keeps rounding past ±1 from turning Acos into NaN. Opposite directions give 0,
        // perpendicular ones π/2, and equal ones π.
        double cos = System.Math.Max(-1.0, System.Math.Min(1.0, direction1.Normalize().Dot(direction2.Normalize())));
        return System.Math.PI - System.Math.Acos(cos);
    }

    public static double? CenterRadius(Vec3 origin1, Vec3 direction1, Vec3 origin2, Vec3 direction2)
    {
        double? length = TangentLength(origin1, direction1, origin2, direction2);
        double angle = BendAngle(direction1, direction2);
        if (length == null || angle < 1e-3 || angle > System.Math.PI - 1e-3) return null;
        // This uses the tangent relation R = T / tan(θ/2). For example, T = 1 at θ = π/2 gives R =
        // 1. Angles near 0 or π are rejected before this point.
        return length.Value / System.Math.Tan(angle / 2.0);
    }

    /// <summary>
    /// Solves an affine <c>y(x)</c> from A=(xA,yA) and B=(xB,yB) at the given y.
    /// Returns null for a degenerate slope.
    /// </summary>
    public static double? SolveLinear(double xA, double yA, double xB, double yB, double target)
    {
        double slope = (yB - yA) / (xB - xA);
        if (double.IsNaN(slope) || double.IsInfinity(slope) || System.Math.Abs(slope) < 1e-9) return null;
        // With A=(0,0), B=(2,4) and target 6, the slope is 2 and the result is 3. Equal x values
        // give an infinite or NaN slope, which returns null.
        return xA + (target - yA) / slope;
    }

    public static (int, int) MainPair(System.Collections.Generic.IReadOnlyList<Vec3> directions)
    {
        if (directions.Count < 2)
            throw new System.ArgumentException("Provide at least two end directions.", nameof(directions));
        (int, int) resultPair = (0, 1);
        double best = double.MaxValue;
        for (int first = 0; first < directions.Count; first++)
            for (int second = first + 1; second < directions.Count; second++)
            {
                double value = directions[first].Normalize().Dot(directions[second].Normalize());
                // The most opposed pair wins, and on a tie the pair found first is kept. For
                // (1,0,0), (-1,0,0) and (0,1,0) the result is (0,1).
                if (value < best) { best = value; resultPair = (first, second); }
            }
        return resultPair;
    }

    public static bool IsStraight(Vec3 direction1, Vec3 direction2, double toleranceRadians = 0.035)
        => BendAngle(direction1, direction2) < toleranceRadians;
}
