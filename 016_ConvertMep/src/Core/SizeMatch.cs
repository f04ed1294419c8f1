namespace ConvertMep.Core;

/// <summary>
/// Picks a replacement size by the diameter of the current part.
/// </summary>
internal static class SizeMatch
{
    /// <summary>The size nearest to <paramref name="diameter"/>; ties go to the larger size.</summary>
    public static double? Nearest(System.Collections.Generic.IEnumerable<double> sizes, double diameter)
    {
        double? best = null;
        double delta = double.MaxValue;
        foreach (double size in sizes)
        {
            // Non-positive and NaN sizes are skipped; an empty or all-invalid list returns null.
            if (size <= 0 || double.IsNaN(size)) continue;
            double change = System.Math.Abs(size - diameter);
            // Within 1e-9, a tie keeps the larger size: for 20 and 30 with diameter 25, 30 wins
            // whatever the order.
            if (change < delta - 1e-9 || (System.Math.Abs(change - delta) <= 1e-9 && best != null && size > best.Value))
            { best = size; delta = change; }
        }
        return best;
    }
}
