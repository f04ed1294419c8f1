namespace FitMember.Core;

/// <summary>
/// Settles the cross-section angle of a fitted member on the nearest quarter turn when that
/// turn costs little, and lists the quarter-turn candidates of a fitted angle.
/// </summary>
internal static class CrossSectionAngle
{
    /// <summary>A fit within this distance of the nearest quarter turn reads as that grid.</summary>
    public const double SnapDegrees = 1.0;

    /// <summary>No cross-section is wide or deep enough to tolerate a larger snap; a member
    /// genuinely drawn that far off the grid keeps its own angle.</summary>
    public const double MaxSnapDegrees = 5.0;

    /// <summary>mm the far faces of the cross-section may move when it snaps.</summary>
    public const double MaxShift = 5.0;

    private const double Quarter = Math.PI / 2;

    /// <summary>The nearest quarter turn when the angle lies within <see cref="SnapDegrees"/>
    /// of it; otherwise the angle unchanged.</summary>
    public static double Snap(double angle)
    {
        double grid = Math.Round(angle / Quarter) * Quarter;
        // For example, 89.4 degrees snaps to 90, and 88.5 degrees stays.
        return Math.Abs(angle - grid) <= SnapDegrees * Math.PI / 180 ? grid : angle;
    }

    /// <summary>Quarter turn of the fitted angle across the degrees finishes are set out in:
    /// up to <see cref="MaxSnapDegrees"/> when the shift is small against the cross-section.</summary>
    public static double Snap(double angle, double width, double height)
    {
        double grid = Math.Round(angle / Quarter) * Quarter;
        double delta = Math.Abs(angle - grid);
        if (delta <= SnapDegrees * Math.PI / 180)
        {
            return grid;
        }
        // Without a size the shift cannot be judged, so only the one-degree snap applies.
        if (width <= 0 || height <= 0)
        {
            return angle;
        }
        // Flank-to-axis reach: a half diagonal turning through the snap shifts its far
        // faces by at most this much.
        double reach = Math.Sqrt(width * width + height * height) / 2;
        // Chord of the snap turn at that reach.
        bool small = delta <= MaxSnapDegrees * Math.PI / 180
            && 2 * reach * Math.Sin(delta / 2) <= MaxShift;
        // For example, a 300 by 400 section has reach 250 mm; 1.1 degrees moves it about 4.8 mm
        // and snaps.
        return small ? grid : angle;
    }

    /// <summary>The fitted angle and its mirror, each turned by every quarter turn, without
    /// duplicates, smallest first.</summary>
    public static List<double> Candidates(double fitAngle)
    {
        var candidates = new List<double>();
        for (int quarters = 0; quarters < 4; quarters++)
        {
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                double angle = Normalize(sign * fitAngle + quarters * Quarter);
                // Compared after folding, so angles a full turn apart count as one.
                bool seen = candidates.Any(existing =>
                    Math.Abs(Normalize(existing - angle)) < 1e-9);
                if (!seen)
                {
                    candidates.Add(angle);
                }
            }
        }
        // Smallest angle first; of a pair of equal size, the positive one.
        return candidates.OrderBy(angle => Math.Round(Math.Abs(angle), 9))
            .ThenByDescending(angle => angle).ToList();
    }

    /// <summary>Angle folded into [-pi, pi].</summary>
    public static double Normalize(double angle)
        => Math.IEEERemainder(angle, 2 * Math.PI);
}
