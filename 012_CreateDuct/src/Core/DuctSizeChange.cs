/*
 * Finds a position along a member where one of four cross-section walls shifts. Points go into
 * 100-long bins by T, and each bin with enough points yields up to four wall positions through
 * Wall. Find compares the median over a six-bin window with the median of earlier bins and returns
 * a bin boundary when they differ by more than Step.
 */
using FitMember.Core;

namespace CreateDuct.Core;

internal static class DuctSizeChange
{
    private const double Bin = 100;
    private const double FirstPart = 1000;
    private const double Steady = 600;
    private const double Step = 20;
    private const double Settled = 10;
    private const double Near = 15;
    private const double Margin = 25;
    /// <summary>
    /// Also used as the first bin index scanned and as the divisor in Wall.
    /// </summary>
    private const int MinimumBinPoints = 30;
    private const int MinimumWallPoints = 10;
    private const int MinimumSeen = 3;
    private const double WallGap = 100;

    public static double? Find(IReadOnlyList<SectionPoint> points, double length)
    {
        // Members shorter than 1600 return null without binning.
        if (length < FirstPart + Steady)
        {
            return null;
        }

        var picked = SectionAnalyzer.PickedPart(points.Select(point => point.Flat).ToList());
        var parts = (int)Math.Ceiling(length / Bin);
        var bins = Enumerable.Range(0, parts).Select(_ => new List<Point2>()).ToArray();
        foreach (var point in points)
        {
            if (picked is null || picked(point.Flat))
            {
                // The index is clamped, so negative T lands in bin 0; T 250 goes to bin 2.
                bins[Math.Max(0, Math.Min(parts - 1, (int)(point.T / Bin)))].Add(point.Flat);
            }
        }

        var walls = bins
            .Select(bin => bin.Count < MinimumBinPoints
                ? new double?[4]
                : Walls(bin))
            .ToArray();
        for (int windowStart = MinimumWallPoints, count = 6; windowStart + count <= parts; windowStart++)
        {
            for (var wall = 0; wall < 4; wall++)
            {
                var values = Enumerable.Range(windowStart, count).Where(j => walls[j][wall].HasValue)
                    .Select(j => walls[j][wall]!.Value).ToList();
                if (!walls[windowStart][wall].HasValue || values.Count < MinimumSeen)
                {
                    continue;
                }

                // Old bins run from 10 up to windowStart - 7, leaving six bins between windows;
                // for windowStart 25 they are 18 down to 10, of which the six nearest with a value
                // are kept.
                var old = Enumerable.Range(MinimumWallPoints, Math.Max(0, windowStart - count - MinimumWallPoints))
                    .Reverse().Where(j => walls[j][wall].HasValue).Take(count)
                    .Select(j => walls[j][wall]!.Value).ToList();
                if (old.Count < MinimumSeen)
                {
                    continue;
                }

                var oldWidth = Median(old);
                var newWidth = Median(values);
                if (Math.Abs(newWidth - oldWidth) > Step)
                {
                    // The match tolerance is a quarter of the jump, capped at 10; a 24 jump gives
                    // 6.
                    var settled = Math.Min(Settled, Math.Abs(newWidth - oldWidth) / 4);
                    var previous = Enumerable
                        .Range(0, windowStart)
                        .Where(j => walls[j][wall].HasValue &&
                                    Math.Abs(walls[j][wall]!.Value - oldWidth) <= settled)
                        .DefaultIfEmpty(windowStart - 1)
                        .Max();
                    // Reports the end of the last bin still matching the old size; if none
                    // matches, previous is windowStart - 1, giving windowStart * Bin.
                    return (previous + 1) * Bin;
                }
            }
        }

        return null;
    }

    private static double?[] Walls(List<Point2> points) =>
    [
        Wall(points, point => point.X, point => point.Y, -1),
        Wall(points, point => point.X, point => point.Y, 1),
        Wall(points, point => point.Y, point => point.X, -1),
        Wall(points, point => point.Y, point => point.X, 1)
    ];

    private static double? Wall(List<Point2> points, Func<Point2, double> across,
        Func<Point2, double> along, int side)
    {
        // Sorting by side * across puts the outermost points last; index Count - 1 - Count/50
        // skips about 2% of them, e.g. index 97 of 100.
        var ordered = points.OrderBy(point => side * across(point)).ToList();
        var edge = across(ordered[ordered.Count - 1 - points.Count / 50]);
        var edgePoints = ordered.Where(point => Math.Abs(edge - across(point)) <= Near)
            .ToList();
        if (edgePoints.Count < MinimumWallPoints)
        {
            return null;
        }

        var edgeValues = edgePoints.Select(along).OrderBy(value => value)
            .ToList();
        // A gap over WallGap means the edge points do not form one continuous run.
        for (var i = 1; i < edgeValues.Count; i++)
        {
            if (edgeValues[i] - edgeValues[i - 1] > WallGap)
            {
                return null;
            }
        }

        var line = edgePoints.OrderByDescending(point => side * across(point))
            .Take(Math.Max(3, edgePoints.Count / MinimumWallPoints)).Average(along);
        var from = edgePoints.Min(along);
        var to = edgePoints.Max(along);
        // The mean along value of the most extreme points must lie Margin inside both ends; the
        // result is the across coordinate of the edge.
        return line - from >= Margin && to - line >= Margin
            ? edge
            : null;
    }

    /// <summary>
    /// An even count gives the upper middle, e.g. index 2 of 4.
    /// </summary>
    private static double Median(List<double> values) =>
        values.OrderBy(value => value).ToList()[values.Count / 2];
}
