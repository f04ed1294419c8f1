/*
 * Plans small moves that put parallel walls a whole number of steps apart. Walls are grouped by
 * direction. Within each group, each wall's faces are measured along (Nx, Ny) and its ends along
 * the group direction. Walls whose faces or centres nearly coincide are merged into lines, and
 * gaps are recorded between lines that face each other or meet near a corner. Fixed lines, and one
 * root wall per unfixed cluster, seed a nearest-first walk over those gaps. Each newly reached
 * line gets a move that rounds its gap to the step, and that move is then spread along the line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoundWalls.Core;
public static class WallSpacing
{
    /// <summary>
    /// Largest difference, in radians, between a wall's direction and a group's angle for the wall
    /// to join that group.
    /// </summary>
    public const double AngleTolerance = 0.0017453292519943296;
    /// <summary>
    /// Plan length or height that two walls must share, by more than this, to count as side by side
    /// or on a common level; it is also the slack allowed when a corner partner starts slightly
    /// before a wall's end.
    /// </summary>
    public const double MinOverlap = 0.01;
    /// <summary>
    /// Cap on the corner cost, the distance from a wall end to a candidate partner; farther
    /// partners are never linked.
    /// </summary>
    public const double MaxJog = 10;
    /// <summary>
    /// Moves and rounding errors smaller than this are treated as zero.
    /// </summary>
    public const double Epsilon = 1e-7;

    public static List<DirectionGroup> Plan(IReadOnlyList<WallInput> walls, double step, double tolerance)
    {
        // The negated comparisons also reject NaN, which fails every comparison.
        if (!(step > 0)) throw new ArgumentOutOfRangeException(nameof(step));
        if (!(tolerance >= 0)) throw new ArgumentOutOfRangeException(nameof(tolerance));
        var groups = Group(walls);
        foreach (var group in groups)
            Solve(group, walls, step, tolerance);
        return groups;
    }

    /// <summary>
    /// Folds the direction into [0, π), so a wall and its reversal share an angle. Angles a hair
    /// under π fold to 0, so near-horizontal walls do not split across the two ends of the range.
    /// Walls shorter than 1e-9 have no direction and give null.
    /// </summary>
    public static double? Angle(WallInput wall)
    {
        double dx = wall.X1 - wall.X0, dy = wall.Y1 - wall.Y0;
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-9) return null;
        double angle = Math.Atan2(dy, dx);
        if (angle < 0) angle += Math.PI;
        return angle >= Math.PI - 1e-12 ? 0 : angle;
    }

    /// <summary>
    /// Smallest angle between two undirected directions, in [0, π/2]. For a = 0.01 and b = π −
    /// 0.01, d is π − 0.02 and the result is 0.02.
    /// </summary>
    public static double AngleDifference(double a, double b)
    {
        double d = Math.Abs(a - b) % Math.PI;
        return Math.Min(d, Math.PI - d);
    }

    /// <summary>
    /// Halves go away from zero: 2.5 with step 1 gives 3, and −2.5 gives −3.
    /// </summary>
    public static double RoundTo(double value, double step)
        => Math.Round(value / step, MidpointRounding.AwayFromZero) * step;

    public static bool IsRound(double value, double step)
        => Math.Abs(value - RoundTo(value, step)) < Epsilon;

    static List<DirectionGroup> Group(IReadOnlyList<WallInput> walls)
    {
        var groups = new List<DirectionGroup>();
        // Reference walls are visited first, and OrderBy is stable, so input order holds
        // otherwise. A group's angle therefore comes from a reference wall whenever one has that
        // direction.
        foreach (int index in Enumerable.Range(0, walls.Count).OrderBy(index => walls[index].Reference ? 0 : 1))
        {
            double? angle = Angle(walls[index]);
            if (angle is null) continue;
            // A wall is compared only with each group's founding angle, not with the group's other
            // members, so a slow drift cannot chain groups together.
            var group = groups.FirstOrDefault(candidate => AngleDifference(candidate.Angle, angle.Value) <= AngleTolerance);
            if (group is null)
            {
                group = new DirectionGroup(angle.Value);
                groups.Add(group);
            }
            group.Walls.Add(index);
        }
        return groups;
    }

    static void Solve(DirectionGroup group, IReadOnlyList<WallInput> walls, double step, double tolerance)
    {
        // u is the position along the group direction. lo and hi are the two face positions
        // measured along (Nx, Ny). uMin records whether face A is the lower one.
        double cos = Math.Cos(group.Angle), sin = Math.Sin(group.Angle);
        int count = group.Walls.Count;
        var lo = new double[count]; var hi = new double[count];
        var uLo = new double[count]; var uHi = new double[count];
        var uMin = new bool[count];
        for (int local = 0; local < count; local++)
        {
            var wall = walls[group.Walls[local]];
            double a = group.Nx * wall.FaceAx + group.Ny * wall.FaceAy;
            double b = group.Nx * wall.FaceBx + group.Ny * wall.FaceBy;
            lo[local] = Math.Min(a, b); hi[local] = Math.Max(a, b); uMin[local] = a <= b;
            double u1 = cos * wall.X0 + sin * wall.Y0, u2 = cos * wall.X1 + sin * wall.Y1;
            uLo[local] = Math.Min(u1, u2); uHi[local] = Math.Max(u1, u2);
        }

        // Union-find with path halving. Two walls join one line when any of their faces, or their
        // centres, lie within tolerance; the centre test compares sums, hence twice the tolerance.
        var parent = Enumerable.Range(0, count).ToArray();
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < count; i++)
        for (int j = i + 1; j < count; j++)
        {
            bool same = Near(lo[i], lo[j], tolerance) || Near(hi[i], hi[j], tolerance)
                || Near(lo[i], hi[j], tolerance) || Near(hi[i], lo[j], tolerance)
                || Near(lo[i] + hi[i], lo[j] + hi[j], 2 * tolerance);
            if (same) parent[Find(i)] = Find(j);
        }
        // Each component becomes one line, which is Fixed if it holds any reference or locked
        // wall. Lines are then sorted by their lowest face.
        var byComponent = new Dictionary<int, WallLine>();
        var of = new WallLine[count];
        for (int i = 0; i < count; i++)
        {
            int c = Find(i);
            if (!byComponent.TryGetValue(c, out var line))
            {
                line = new WallLine(group.Lines.Count);
                byComponent[c] = line; group.Lines.Add(line);
            }
            line.Walls.Add(group.Walls[i]); line.Members.Add(i);
            line.Lo = Math.Min(line.Lo, lo[i]);
            var wall = walls[group.Walls[i]];
            if (wall.Reference || wall.Locked) { line.Fixed = true; line.HasReference |= wall.Reference; }
            of[i] = line;
        }
        group.Lines.Sort((a, b) => a.Lo.CompareTo(b.Lo));

        // Gaps to the nearest walls on other lines; walls hidden behind nearer ones are skipped.
        var linked = new HashSet<long>();
        for (int i = 0; i < count; i++)
        {
            var wallI = walls[group.Walls[i]];
            // When needMin is true, this looks for walls above wall i, from its high face to their
            // low face; when false, it looks for walls below.
            foreach (bool needMin in new[] { true, false })
            {
                var candidates = new List<(int Other, double Gap)>();
                for (int j = 0; j < count; j++)
                {
                    if (of[i] == of[j]) continue;
                    var wallJ = walls[group.Walls[j]];
                    if (Math.Min(uHi[i], uHi[j]) - Math.Max(uLo[i], uLo[j]) <= MinOverlap) continue; // no overlap along the wall
                    if (Math.Min(wallI.Z1, wallJ.Z1) - Math.Max(wallI.Z0, wallJ.Z0) <= MinOverlap) continue; // never share a level
                    double gap = needMin ? lo[j] - hi[i] : lo[i] - hi[j];
                    if (gap > tolerance) candidates.Add((j, gap));
                }
                // Candidates are taken nearest first, and covered gathers the shared spans of
                // nearer walls. A farther wall is linked only if more than MinOverlap of its
                // shared span still shows. Spans are added whether or not the wall was linked.
                var covered = new List<(double Lo, double Hi)>();
                foreach (var (other, gap) in candidates.OrderBy(candidate => candidate.Gap))
                {
                    double middleLo = Math.Max(uLo[i], uLo[other]), middleHi = Math.Min(uHi[i], uHi[other]);
                    if (Visible(middleLo, middleHi, covered) > MinOverlap)
                    {
                        int low = needMin ? i : other, high = needMin ? other : i;
                        // The key is ordered low-then-high, so the same pair found from both walls
                        // is added just once.
                        if (linked.Add((long)low * count + high))
                            group.Gaps.Add(new WallGap(of[low], of[high], group.Walls[low], group.Walls[high], gap, false));
                    }
                    covered.Add((middleLo, middleHi));
                }
            }
        }

        // Corners: the nearest wall beyond each end on another line.
        for (int i = 0; i < count; i++)
        {
            var wallI = walls[group.Walls[i]];
            foreach (bool outward in new[] { true, false })
            {
                // Chooses the wall on another line, sharing a level, that starts past this end
                // (outward) or ends before its start. Cost combines the setback with the
                // difference of centres. Ties go to the later wall.
                int partner = -1; double bestCost = MaxJog;
                for (int j = 0; j < count; j++)
                {
                    var wallJ = walls[group.Walls[j]];
                    if (of[i] == of[j]) continue;
                    if (Math.Min(wallI.Z1, wallJ.Z1) - Math.Max(wallI.Z0, wallJ.Z0) <= MinOverlap) continue; // never share a level
                    double setback = outward ? uLo[j] - uHi[i] : uLo[i] - uHi[j];
                    if (setback < -MinOverlap) continue;
                    double drop = Math.Abs(lo[i] + hi[i] - lo[j] - hi[j]) / 2;
                    double cost = Math.Sqrt(setback * setback + drop * drop);
                    if (cost <= bestCost) { bestCost = cost; partner = j; }
                }
                if (partner < 0) continue;
                // Compares the lo faces unless both walls have face A on the high side, in which
                // case the hi faces. Either way, when both walls face the same way it is face A of
                // each.
                bool plumb = uMin[i] != uMin[partner] || uMin[i];
                double aPlane = plumb ? lo[i] : hi[i], bPlane = plumb ? lo[partner] : hi[partner];
                if (Math.Abs(aPlane - bPlane) <= tolerance) continue;        // the walls already meet at this corner
                // As in the gap pass, the link runs from the wall with the lower plane to the
                // higher one, and its width is the plane difference.
                int low = aPlane < bPlane ? i : partner, high = aPlane < bPlane ? partner : i;
                if (linked.Contains((long)low * count + high)) continue;     // already linked
                if (linked.Contains((long)high * count + low)) continue;     // likewise, seen from the other end
                linked.Add((long)low * count + high);
                group.Gaps.Add(new WallGap(of[low], of[high], group.Walls[low], group.Walls[high], Math.Abs(aPlane - bPlane), true));
            }
        }

        // incident lists each line's gaps from both sides. globalIndex maps an input index back to
        // its position in this group.
        var incident = group.Lines.ToDictionary(line => line, _ => new List<WallGap>());
        foreach (var gap in group.Gaps) { incident[gap.Low].Add(gap); incident[gap.High].Add(gap); }
        var globalIndex = new Dictionary<int, int>();
        for (int local = 0; local < count; local++) globalIndex[group.Walls[local]] = local;
        // Fixed lines start from their reference walls, then their locked walls, unmoved.
        var sources = new Dictionary<WallLine, Dictionary<int, double>>();
        foreach (var line in group.Lines.Where(line => line.Fixed))
        {
            var known = line.Members.Where(index => walls[group.Walls[index]].Reference).ToList();
            known.AddRange(line.Members.Where(index => !walls[group.Walls[index]].Reference && walls[group.Walls[index]].Locked));
            sources[line] = known.ToDictionary(index => index, _ => 0.0);
        }
        // Each cluster of lines joined by gaps that holds no fixed line gets one root: its longest
        // wall, with ties broken by lower input index.
        var roots = new List<int>();
        var visited = new HashSet<WallLine>();
        foreach (var start in group.Lines)
        {
            if (!visited.Add(start)) continue;
            var component = new List<WallLine> { start };
            for (int k = 0; k < component.Count; k++)
                foreach (var gap in incident[component[k]])
                {
                    var other = gap.Low == component[k] ? gap.High : gap.Low;
                    if (visited.Add(other)) component.Add(other);
                }
            if (component.Any(line => line.Fixed)) continue;
            roots.Add(component.SelectMany(line => line.Members).OrderByDescending(index => walls[group.Walls[index]].Length)
                               .ThenBy(index => group.Walls[index]).First());
        }

        // The grid origin is a known wall of a fixed line, preferring lines with a reference. With
        // no fixed line, it falls back to the longest cluster root.
        int root = sources.Keys.OrderByDescending(line => line.HasReference).ThenBy(line => line.Index)
                   .Select(line => sources[line].Keys.First()).DefaultIfEmpty(-1).First();
        if (root < 0 && roots.Count > 0)                          // nothing fixed anywhere: longest wall
            root = roots.OrderByDescending(index => walls[group.Walls[index]].Length).ThenBy(index => group.Walls[index]).First();

        foreach (int index in roots)
        {
            var line = of[index];
            line.Root = true;
            double move = 0.0;
            if (index != root)
            {
                // Shifts the root so its low face lies a whole number of steps from the origin's
                // low face. For example, a reach of 3.3 with step 0.5 rounds to 3.5, giving a move
                // of 0.2.
                double reach = (lo[index] - lo[root]);
                move = RoundTo(reach, step) - reach;
                line.Grid = group.Walls[root];
            }
            sources[line] = new Dictionary<int, double> { [index] = Math.Abs(move) < Epsilon ? 0.0 : move };
        }

        // Settle outward from the sources across the gaps, nearest first.
        var best = new Dictionary<WallLine, double>();
        var via = new Dictionary<WallLine, WallGap>();
        foreach (var line in sources.Keys) best[line] = 0.0;
        while (true)
        {
            WallLine next = null!;
            foreach (var entry in best)
                if (!entry.Key.Reached && (next is null || entry.Value < best[next]
                                           || (entry.Value == best[next] && entry.Key.Index < next.Index)))
                    next = entry.Key;
            if (next is null) break;

            next.Reached = true;
            // A source line settles from its own fixed walls. Any other line gives its wall in the
            // arriving gap the move that rounds that gap, then spreads it along the line.
            if (sources.TryGetValue(next, out var fixedWalls))
            {
                next.Anchor = group.Walls[fixedWalls.Keys.First()];
                Settle(next, fixedWalls, lo, hi, group.Walls);
            }
            else
            {
                var gap = via[next];
                bool high = gap.High == next;
                int otherWall = high ? gap.HighWall : gap.LowWall;
                double otherMove = (high ? gap.Low : gap.High).MoveOf(high ? gap.LowWall : gap.HighWall);
                next.Anchor = otherWall;
                next.Via = gap;
                Settle(next, new Dictionary<int, double> { [globalIndex[otherWall]] = RoundMove(gap, high, otherMove, step) },
                       lo, hi, group.Walls);
            }

            foreach (var gap in incident[next])
            {
                var other = gap.Low == next ? gap.High : gap.Low;
                if (other.Reached) continue;
                // A shorter path wins; at equal length, the narrower last gap is kept.
                double distance = best[next] + gap.Old;
                if (!best.TryGetValue(other, out double known) || distance < known - 1e-12
                    || (Math.Abs(distance - known) <= 1e-12 && via.TryGetValue(other, out var way) && gap.Old < way.Old))
                { best[other] = distance; via[other] = gap; }
            }
        }
    }

    /// <summary>
    /// Gives every wall of a line a move, starting from the known ones. Each pending wall tracks
    /// the known wall it can align with by the smallest offset, and it takes that wall's move plus
    /// the offset. The pending wall with the smallest offset is fixed next, lower index first.
    /// known is filled in place, and moves keeps only entries of at least Epsilon, keyed by input
    /// index.
    /// </summary>
    static void Settle(WallLine line, Dictionary<int, double> known, double[] lo, double[] hi,
                       List<int> globals)
    {
        var pending = line.Members.Where(i => !known.ContainsKey(i)).ToList();
        var best = pending.ToDictionary(j => j, _ => (Score: double.MaxValue, Value: 0.0));
        void Absorb(int i)
        {
            foreach (int j in pending)
            {
                double offset = Offset(i, j, lo, hi);
                if (Math.Abs(offset) < best[j].Score) best[j] = (Math.Abs(offset), known[i] + offset);
            }
        }
        foreach (int i in known.Keys.ToList()) Absorb(i);
        while (pending.Count > 0)
        {
            int next = pending.OrderBy(j => best[j].Score).ThenBy(j => j).First();
            pending.Remove(next);
            known[next] = best[next].Value;
            Absorb(next);
        }
        line.moves.Clear();
        foreach (var entry in known)
            if (Math.Abs(entry.Value) >= Epsilon) line.moves[globals[entry.Key]] = entry.Value;
    }

    /// <summary>
    /// Smallest-magnitude shift aligning a face or the centre of j with one of i. With lo[i] 0,
    /// hi[i] 0.2, lo[j] 0.05 and hi[j] 0.3, the options are −0.05, −0.1, −0.3, 0.15 and −0.075,
    /// giving −0.05.
    /// </summary>
    static double Offset(int i, int j, double[] lo, double[] hi) => new[]
    {
        lo[i] - lo[j],
        hi[i] - hi[j],
        lo[i] - hi[j],
        hi[i] - lo[j],
        (lo[i] + hi[i] - lo[j] - hi[j]) / 2,
    }.OrderBy(Math.Abs).First();

    /// <summary>
    /// Move for the arriving line's wall that makes the gap, after the settled side's move, a
    /// non-negative multiple of step. Take Old 2.3, a low-side move of 0.1 and step 0.5: the target
    /// is 2.2, which rounds to 2.0, so the high wall moves −0.2 and the final gap is 2.0.
    /// </summary>
    static double RoundMove(WallGap gap, bool high, double otherMove, double step)
    {
        double target = gap.Old + (high ? -otherMove : otherMove);
        double rounded = Math.Max(0, RoundTo(target, step));
        if (Math.Abs(rounded - target) < Epsilon) return 0;
        return high ? rounded - target : target - rounded;
    }

    /// <summary>
    /// Length of [start, end] left uncovered by the segments, swept in order of start. For 0 to 10
    /// with (2, 4) and (3, 6), 2 shows before the segments, pos reaches 6, and 4 more follow,
    /// giving 6.
    /// </summary>
    public static double Visible(double start, double end, IEnumerable<(double Lo, double Hi)> covered)
    {
        double visible = 0, pos = start;
        foreach (var (lo, hi) in covered.Where(segment => segment.Hi > start && segment.Lo < end).OrderBy(segment => segment.Lo))
        {
            if (lo > pos) visible += Math.Min(lo, end) - pos;
            pos = Math.Max(pos, hi);
            if (pos >= end) return visible;
        }
        return visible + Math.Max(0, end - pos);
    }

    /// <summary>
    /// The 1e-12 slack keeps distances equal to the tolerance from failing on rounding.
    /// </summary>
    static bool Near(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance + 1e-12;
}
