/*
 * Groups region shapes by level and, in input order, checks each against the shapes already
 * counted. A match on the same level marks a duplicate, which adds to the level's count but not to
 * its area. Any other shape is counted, and a match on another level is only recorded and tallied.
 * SameShape first compares areas within a bound based on perimeter, then pairs the loops one to
 * one. SameLoop lets a loop start at any point and run either way round.
 */
using System.Linq;

namespace AreaFilledRegion.Core;

public static class RegionTotals
{
    /// <summary>
    /// A distance, in the units of the point coordinates, within which two points count as the
    /// same.
    /// </summary>
    public const double DefaultTolerance = 0.0032808398950131233;

    public static RegionSummary Summarize(System.Collections.Generic.IReadOnlyList<RegionShape> regions, double tolerance = DefaultTolerance)
    {
        var totals = new System.Collections.Generic.List<LevelTotal>();
        var byLevel = new System.Collections.Generic.Dictionary<string, LevelTotal>(System.StringComparer.Ordinal);
        var counted = new System.Collections.Generic.List<RegionShape>();
        var shared = 0;
        foreach (var region in regions)
        {
            if (!byLevel.TryGetValue(region.Level, out var level))
            {
                level = new LevelTotal(region.Level);
                byLevel.Add(region.Level, level);
                totals.Add(level);
            }
            level.Regions++;
            // Only counted shapes are searched, so a third copy points at the first counted copy,
            // not at the second.
            var duplicate = counted.FirstOrDefault(other => other.Level == region.Level && SameShape(region, other, tolerance));
            if (duplicate is not null)
            {
                level.Duplicates++;
                level.Add(new RegionEntry(region, duplicate, null));
                continue;
            }
            // The first counted match on any other level is kept; the earlier entry gets no link
            // back to this one.
            var counterpart = counted.FirstOrDefault(other => other.Level != region.Level && SameShape(region, other, tolerance));
            if (counterpart is not null) shared++;
            counted.Add(region);
            level.Area += region.Area;
            level.Add(new RegionEntry(region, null, counterpart));
        }
        return new RegionSummary(totals, shared);
    }

    internal static bool SameShape(RegionShape a, RegionShape b, double tolerance)
    {
        var perimeter = a.Loops.Sum(Perimeter);
        // The allowed difference is 2 × the perimeter of a's loops × tolerance, plus 1e-9. For
        // example, a 10 by 10 square sampled as 8 points has a perimeter of 40, so with a
        // tolerance of 0.01 areas up to 0.8 apart pass.
        if (System.Math.Abs(a.Area - b.Area) > 2 * perimeter * tolerance + 1e-9) return false;
        if (a.Loops.Count != b.Loops.Count) return false;

        // Loops are paired greedily: each loop of a takes the first unused loop of b that matches
        // it.
        var used = new bool[b.Loops.Count];
        foreach (var loop in a.Loops)
        {
            var matched = -1;
            for (var index = 0; index < b.Loops.Count; index++)
            {
                if (!used[index] && SameLoop(loop, b.Loops[index], tolerance))
                {
                    matched = index;
                    break;
                }
            }
            if (matched < 0) return false;
            used[matched] = true;
        }
        return true;
    }

    internal static bool SameLoop(System.Collections.Generic.IReadOnlyList<PlanPoint> a, System.Collections.Generic.IReadOnlyList<PlanPoint> b, double tolerance)
    {
        var count = a.Count;
        if (count == 0 || count != b.Count) return false;
        for (var shift = 0; shift < count; shift++)
        {
            if (!Near(a[0], b[shift], tolerance)) continue;
            // Loops have no fixed starting vertex or winding, so every shift is
            // tried in both directions.
            if (Matches(a, b, shift, 1, tolerance) || Matches(a, b, shift, -1, tolerance)) return true;
        }
        return false;
    }

    private static bool Matches(System.Collections.Generic.IReadOnlyList<PlanPoint> a, System.Collections.Generic.IReadOnlyList<PlanPoint> b, int shift, int direction, double tolerance)
    {
        var count = a.Count;
        for (var index = 0; index < count; index++)
        {
            // In C#, % keeps the sign of the dividend, so count is added before the second modulo.
            // With count 8, shift 2, direction -1 and index 5, the -3 becomes 5.
            var other = ((shift + direction * index) % count + count) % count;
            if (!Near(a[index], b[other], tolerance)) return false;
        }
        return true;
    }

    private static bool Near(PlanPoint a, PlanPoint b, double tolerance)
    {
        var dx = a.X - b.X; var dy = a.Y - b.Y;
        // Squared distances are compared, so no square root is needed, and points exactly
        // tolerance apart still match.
        return dx * dx + dy * dy <= tolerance * tolerance;
    }

    private static double Perimeter(System.Collections.Generic.IReadOnlyList<PlanPoint> loop)
    {
        var total = 0.0;
        for (var index = 0; index < loop.Count; index++)
        {
            var a = loop[index]; var b = loop[(index + 1) % loop.Count];
            total += System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }
        return total;
    }
}
