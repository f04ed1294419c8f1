namespace FitMember.Core;

/// <summary>A settled member direction and how it was settled.</summary>
internal sealed class AxisSnap
{
    public AxisSnap(Point3 direction, bool vertical, bool level, bool parallel, bool alongExtra = false)
    {
        Direction = direction;
        Vertical = vertical;
        Level = level;
        Parallel = parallel;
        AlongExtra = alongExtra;
    }

    public Point3 Direction { get; }
    public bool Vertical { get; }
    public bool Level { get; }
    public bool Parallel { get; }
    public bool AlongExtra { get; }
}

/// <summary>
/// Settles a fitted member direction on the model's own axes: vertical when nearly upright,
/// level when its slope shifts it little, and along the X, Y or plan axes when that turn
/// shifts it little. A member genuinely drawn off them keeps its angle.
/// </summary>
internal static class AxisSnapper
{
    /// <summary>Largest lateral shift, in mm, that straightening a member is allowed to cost.</summary>
    public const double MaxShift = 10.0;
    private const double Unchanged = 1e-9;

    /// <param name="direction">A unit member direction.</param>
    /// <param name="length">Member length, to turn an angle into the sideways shift it costs.</param>
    /// <param name="planDirections">Plan directions in the model's own frame; each adds itself
    /// and its 90-degree turn as candidate axes.</param>
    /// <param name="alignTolerance">mm of lateral shift a turn onto an axis may cost.</param>
    /// <param name="extraAxis">A further axis whose pair is tried before the plan axes.</param>
    public static AxisSnap Snap(
        Point3 direction, double length, IEnumerable<Point3> planDirections,
        double alignTolerance = 10.0, Point3? extraAxis = null)
    {
        double half = length / 2.0;
        double mainSpan = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);

        if (mainSpan * half <= MaxShift)
        {
            // Nearly upright: snaps straight up or down, flagged as turned only when it was not
            // already exact.
            return new AxisSnap(new Point3(0, 0, Math.Sign(direction.Z)), mainSpan > Unchanged, false, false);
        }
        double z = direction.Z;
        // Level when the end of the half length rises by at most MaxShift mm.
        bool zSnapped = z != 0 && Math.Abs(z) * half <= MaxShift;
        if (zSnapped)
        {
            z = 0;
        }
        // The plan direction of the member, unit in XY; mainSpan is non-zero after the vertical
        // test.
        var side = new Point3(direction.X / mainSpan, direction.Y / mainSpan, 0);

        bool mainAlign = false;
        bool extraAlign = false;
        double best = double.MaxValue;
        var chosen = side;
        if (extraAxis is { } axis)
        {
            Closest(side, mainSpan * half, alignTolerance, Pair(axis), ref best, ref chosen);
            // The extra axis wins only if one of its pair lies within tolerance.
            extraAlign = best != double.MaxValue;
        }
        if (!extraAlign)
        {
            Closest(side, mainSpan * half, alignTolerance,
                Candidates(planDirections), ref best, ref chosen);
        }
        // An exact match on an axis counts as no turn, so Parallel stays false.
        mainAlign = best > Unchanged && best != double.MaxValue;
        extraAlign &= mainAlign;
        side = chosen;

        // Keeps the plan span of the original so only the plan angle and a snapped slope change.
        var snapped = (side * mainSpan + new Point3(0, 0, z)).Normalized();
        return new AxisSnap(snapped, false, zSnapped, mainAlign, extraAlign);
    }

    /// <summary>The vertical direction on the member's side, flagged when that turned it.</summary>
    public static AxisSnap Vertical(Point3 direction)
    {
        double mainSpan = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        return new AxisSnap(
            new Point3(0, 0, direction.Z >= 0 ? 1 : -1),
            mainSpan > Unchanged, false, false);
    }

    private static void Closest(
        Point3 side, double reach, double tolerance,
        IEnumerable<Point3> candidates, ref double best, ref Point3 chosen)
    {
        foreach (Point3 axis in candidates)
        {
            // The cross product of two unit plan vectors gives the sine between them.
            double shift = Math.Abs(side.X * axis.Y - side.Y * axis.X);
            if (shift * reach <= tolerance && shift < best)
            {
                best = shift;
                // The candidate is flipped to keep the member's forward sense.
                chosen = side.Dot(axis) >= 0 ? axis : axis * -1;
            }
        }
    }

    private static IEnumerable<Point3> Candidates(IEnumerable<Point3> planDirections)
    {
        yield return new Point3(1, 0, 0);
        yield return new Point3(0, 1, 0);
        foreach (Point3 plan in planDirections)
        {
            foreach (Point3 axis in Pair(plan))
            {
                yield return axis;
            }
        }
    }

    /// <summary>The level plan direction and its 90-degree turn, both unit vectors.
    /// Empty for a vertical direction.</summary>
    private static IEnumerable<Point3> Pair(Point3 direction)
    {
        double span = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        if (span > Unchanged)
        {
            yield return new Point3(direction.X / span, direction.Y / span, 0);
            yield return new Point3(-direction.Y / span, direction.X / span, 0);
        }
    }
}
