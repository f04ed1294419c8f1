/*
 * Turns sketched line segments into repeating fill-pattern grids for a rectangular tile, and turns
 * those grids back into clipped dashes for a preview. For each input line, Build calls Direction
 * to pick the shortest primitive lattice vector (a*width, b*height) whose direction the line can
 * be turned onto within tolerance. Build then snaps the line onto that direction around its
 * midpoint and uses Bezout to derive the row spacing and the row-to-row shift. It drops any line
 * whose Family matches an already kept one. PatternResult gathers the grids together with the
 * counts of rejected, snapped and duplicate lines. PatternPreview.Dashes walks each grid's rows
 * across a window, clips every dash with Liang-Barsky and stops at a dash cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreatePattern.Core
{
    /// <summary>
    /// Immutable segment used both for the input lines and for the clipped preview dashes.
    /// </summary>
    internal readonly struct PatternLine
    {
        public PatternLine(double startX, double startY, double endX, double endY)
        {
            StartX = startX;
            StartY = startY;
            EndX = endX;
            EndY = endY;
        }

        public double StartX { get; }
        public double StartY { get; }
        public double EndX { get; }
        public double EndY { get; }

        /// <summary>
        /// This is zero when both ends coincide; Build checks it against the tolerance before it
        /// divides by it.
        /// </summary>
        public double Length =>
            Math.Sqrt((EndX - StartX) * (EndX - StartX) + (EndY - StartY) * (EndY - StartY));
    }

    /// <summary>
    /// One family of parallel lines. Angle is the line direction in radians, Offset is the
    /// perpendicular spacing of neighbouring rows, Shift is the along-line displacement from one
    /// row to the next, and Segments holds alternating dash and gap lengths, empty for a continuous
    /// line.
    /// </summary>
    internal sealed class PatternGrid
    {
        public PatternGrid(double angle, double originX, double originY, double offset, double shift,
            double[] segments)
        {
            Angle = angle;
            OriginX = originX;
            OriginY = originY;
            Offset = offset;
            Shift = shift;
            Segments = segments;
        }

        public double Angle { get; }
        public double OriginX { get; }
        public double OriginY { get; }
        public double Offset { get; }
        public double Shift { get; }
        public double[] Segments { get; }

        /// <summary>
        ///     Length after which the dashes of a line repeat.
        /// </summary>
        public double Period => Segments.Sum();
    }

    /// <summary>
    /// Rejected pairs each input index with its reason. MaxDeviation is the largest sideways end
    /// movement among the Snapped lines.
    /// </summary>
    internal sealed class PatternResult
    {
        public List<PatternGrid> Grids { get; } = new List<PatternGrid>();
        public List<KeyValuePair<int, LineProblem>> Rejected { get; } = new List<KeyValuePair<int, LineProblem>>();
        public int Snapped { get; set; }
        public double MaxDeviation { get; set; }
        public int Duplicates { get; set; }
    }

    internal static class PatternBuilder
    {
        /// <summary>
        ///     Builds one pattern grid for each line that the tile can reproduce.
        /// </summary>
        public static PatternResult Build(IReadOnlyList<PatternLine> lines, double width, double height,
            double tolerance, int maxRepeat, double minOffset)
        {
            // Both sides scale the lattice vectors and are divisors in SameAs, so zero or negative
            // sizes are refused up front.
            if (width <= 0 || height <= 0)
                throw new ArgumentException("The tile must have a positive size.");

            var result = new PatternResult();
            // Lines kept so far, in input order; because each new line is compared against all of
            // them, the first of a set of duplicates is the one that survives.
            var families = new List<Family>();

            for (int index = 0; index < lines.Count; index++)
            {
                PatternLine line = lines[index];
                double length = line.Length;

                if (length <= tolerance)
                {
                    result.Rejected.Add(new KeyValuePair<int, LineProblem>(index, LineProblem.TooShort));
                    continue;
                }

                double dx = (line.EndX - line.StartX) / length;
                double dy = (line.EndY - line.StartY) / length;

                // Null means success, with the chosen primitive pair returned in bestA and bestB.
                LineProblem? problem = Direction(dx, dy, length, width, height, tolerance,
                    maxRepeat, minOffset, out int bestA, out int bestB);
                if (problem != null)
                {
                    result.Rejected.Add(new KeyValuePair<int, LineProblem>(index, problem.Value));
                    continue;
                }

                // The tile vector (bestA * width, bestB * height).
                double vectorX = bestA * width;
                double vectorY = bestB * height;
                // Repeat is the distance after which the tile lattice repeats along this
                // direction; for a 1×1 tile with a = b = 1 it is √2 ≈ 1.414.
                double repeat = Math.Sqrt(vectorX * vectorX + vectorY * vectorY);
                double ux = vectorX / repeat;
                double uy = vectorY / repeat;

                // Length of the line projected onto the tile vector.
                double distance = Math.Abs((line.EndX - line.StartX) * ux + (line.EndY - line.StartY) * uy);
                // This is the same measure Direction uses: the sine of the angle between the line
                // and the tile vector, times half the length, gives how far each end moves
                // sideways when the line is turned about its midpoint. A line that is already
                // parallel yields only rounding noise, hence the 1e-12 threshold.
                double deviation = Math.Abs(dx * uy - dy * ux) * length / 2;

                if (deviation > 1e-12)
                {
                    result.Snapped++;
                    result.MaxDeviation = Math.Max(result.MaxDeviation, deviation);
                }
                double centerX = (line.StartX + line.EndX) / 2;
                double centerY = (line.StartY + line.EndY) / 2;
                // The projected length is laid out along the tile direction so that the snapped
                // segment keeps the original midpoint.
                double originX = centerX - ux * distance / 2;
                double originY = centerY - uy * distance / 2;

                // Shift between neighbouring rows, from a lattice vector that completes the tile vector.
                Bezout(bestA, bestB, out int x, out int y);
                // Because a*y - b*x = 1, the cross product of the tile vector with (x*width,
                // y*height) is width*height. That lattice vector therefore reaches the next row on
                // the left of the direction, at perpendicular distance width*height/repeat, and
                // its projection onto the direction, reduced into [0, repeat), is the shift. For a
                // 1×1 tile with a = b = 1, x = -1 and y = 0, so the offset is 0.707, the
                // projection is -0.707 and the shift is 0.707.
                double latticeX = x * width;
                double latticeY = y * height;
                double offset = width * height / repeat;
                double shift = Modulo(latticeX * ux + latticeY * uy, repeat);

                // A line that spans its own period is continuous.
                bool continuous = distance >= repeat - tolerance;
                // Otherwise the line becomes one dash of the projected length plus a gap that
                // fills the rest of the period; a distance of 1 on a repeat of 1.414 gives {1,
                // 0.414}.
                var segments = continuous ? new double[0] : new[] { distance, repeat - distance };

                Family family = new Family(bestA, bestB, originX, originY, distance, continuous, offset, ux, uy);
                // A matching family is counted as a duplicate and produces no grid.
                if (families.Any(other => other.SameAs(family, width, height, tolerance)))
                {
                    result.Duplicates++;
                    continue;
                }

                families.Add(family);

                // Angle lies in [0, π) because Direction only picks b >= 0, and requires a = 1
                // when b is 0.
                result.Grids.Add(new PatternGrid(Math.Atan2(uy, ux), originX, originY, offset, shift, segments));
            }

            return result;
        }

        /// <summary>
        ///     Tile vector with the shortest repeat that keeps the line within the tolerance.
        /// </summary>
        private static LineProblem? Direction(double dx, double dy, double length, double width, double height,
            double tolerance, int maxRepeat, double minOffset, out int bestA, out int bestB)
        {
            bestA = 0;
            bestB = 0;
            double bestRepeat = double.MaxValue;
            double bestDeviation = double.MaxValue;

            // Only b >= 0 is searched, because (a, b) and (-a, -b) give the same line direction.
            for (int b = 0; b <= maxRepeat; b++)
            for (int a = -maxRepeat; a <= maxRepeat; a++)
            {
                if (b == 0 && a <= 0) continue; // Different sign changes nothing.
                // Only primitive pairs are kept, since a common factor k would give k times the
                // repeat of a shorter vector that the loop also visits. With a = 0, Gcd returns b,
                // so only (0, 1) passes; with b = 0, only (1, 0) passes.
                if (Gcd(Math.Abs(a), b) != 1) continue;

                double vx = a * width;
                double vy = b * height;
                double repeat = Math.Sqrt(vx * vx + vy * vy);
                // Sideways end movement if the line is turned onto this vector about its midpoint.
                double deviation = Math.Abs(dx * vy - dy * vx) / repeat * length / 2;

                if (deviation > tolerance) continue;
                // A vector longer than the best by more than 1e-12 is skipped. Lengths within
                // 1e-12 count as a tie, and the next test keeps the tied vector with the smaller
                // deviation.
                if (repeat >= bestRepeat - 1e-12 && Math.Abs(repeat - bestRepeat) > 1e-12) continue;
                if (repeat < bestRepeat - 1e-12 || deviation < bestDeviation)
                {
                    bestA = a;
                    bestB = b;
                    bestRepeat = repeat;
                    bestDeviation = deviation;
                }
            }

            if (bestRepeat == double.MaxValue) return LineProblem.AngleNotRepeating;
            // width*height/bestRepeat is the row spacing Build uses as Offset; a 1×1 tile with a =
            // 3, b = 1 gives 1/√10 ≈ 0.316. Only the shortest repeat needs testing, because any
            // longer vector would be even denser.
            if (width * height / bestRepeat < minOffset) return LineProblem.TooDense;
            return null;
        }

        /// <summary>
        ///     Extended Euclidean algorithm. Returns x and y with a * y - b * x = 1.
        /// </summary>
        internal static void Bezout(int a, int b, out int x, out int y)
        {
            // Invariant: each remainder equals a times its A coefficient plus b times its B
            // coefficient. The loop ends with previousRemainder equal to the gcd up to sign,
            // because C# division truncates toward zero and a may be negative.
            int previousRemainder = a;
            int currentRemainder = b;
            int previousCoefA = 1;
            int currentCoefA = 0;
            int previousCoefB = 0;
            int currentCoefB = 1;

            while (currentRemainder != 0)
            {
                int quotient = previousRemainder / currentRemainder;

                int nextRemainder = previousRemainder - quotient * currentRemainder;
                previousRemainder = currentRemainder;
                currentRemainder = nextRemainder;

                int nextCoefA = previousCoefA - quotient * currentCoefA;
                previousCoefA = currentCoefA;
                currentCoefA = nextCoefA;

                int nextCoefB = previousCoefB - quotient * currentCoefB;
                previousCoefB = currentCoefB;
                currentCoefB = nextCoefB;
            }

            // Negating both coefficients turns a gcd of -1 into 1; for example a = -3, b = 2 ends
            // with remainder -1.
            if (previousRemainder < 0)
            {
                previousCoefA = -previousCoefA;
                previousCoefB = -previousCoefB;
            }

            // From a*coefA + b*coefB = 1, setting y = coefA and x = -coefB gives a*y - b*x = 1.
            // For a = b = 1 the coefficients end as 0 and 1, so y = 0 and x = -1.
            y = previousCoefA;
            x = -previousCoefB;
        }

        /// <summary>
        /// Euclid's algorithm on non-negative inputs; Gcd(0, b) returns b.
        /// </summary>
        private static int Gcd(int x, int y)
        {
            while (y != 0)
            {
                int tmp = y;
                y = x % y;
                x = tmp;
            }

            return x;
        }

        /// <summary>
        /// The C# % operator keeps the sign of value, so a negative remainder is lifted by one
        /// period into [0, period); -0.707 mod 1.414 gives 0.707.
        /// </summary>
        private static double Modulo(double value, double period)
        {
            double result = value % period;
            return result < 0 ? result + period : result;
        }

        /// <summary>
        ///     A family of pattern lines, compared with the others to skip duplicates. A shift by a whole multiple of
        ///     the tile adds no new lines.
        /// </summary>
        private sealed class Family
        {
            private readonly int a;
            private readonly int b;
            private readonly double originX;
            private readonly double originY;
            private readonly double length;
            private readonly bool solid;
            private readonly double offset;
            private readonly double ux;
            private readonly double uy;

            public Family(int a, int b, double originX, double originY, double length, bool solid,
                double offset, double ux, double uy)
            {
                this.a = a;
                this.b = b;
                this.originX = originX;
                this.originY = originY;
                this.length = length;
                this.solid = solid;
                this.offset = offset;
                this.ux = ux;
                this.uy = uy;
            }

            public bool SameAs(Family other, double width, double height, double tolerance)
            {
                // Families with different tile vectors, or one solid and one dashed, never match.
                if (a != other.a || b != other.b || solid != other.solid) return false;

                double deltaX = other.originX - originX;
                double deltaY = other.originY - originY;

                if (solid)
                {
                    // For continuous lines only the perpendicular distance between the two origins
                    // matters. Rows repeat every offset, so a distance within tolerance of a whole
                    // multiple of offset describes the same set of lines.
                    double across = ux * deltaY - uy * deltaX;
                    return Math.Abs(across - Math.Round(across / offset) * offset) <= tolerance;
                }

                if (Math.Abs(length - other.length) > tolerance) return false;

                // Dashed lines match only if their origins differ by whole tiles in both x and y,
                // each within tolerance in model units. For example, width 2 and deltaX 4.01 give
                // |2.005 - 2| * 2 = 0.01.
                double multipleX = deltaX / width;
                double multipleY = deltaY / height;
                return Math.Abs(multipleX - Math.Round(multipleX)) * width <= tolerance
                    && Math.Abs(multipleY - Math.Round(multipleY)) * height <= tolerance;
            }
        }
    }

    internal static class PatternPreview
    {
        /// <summary>
        ///     Dashed segments of the pattern lines, clipped to the window. Drawing stops once maxCount is reached.
        /// </summary>
        public static List<PatternLine> Dashes(IEnumerable<PatternGrid> grids, double minX, double minY,
            double maxX, double maxY, int maxCount)
        {
            var dashes = new List<PatternLine>();

            foreach (PatternGrid grid in grids)
            {
                double cos = Math.Cos(grid.Angle);
                double sin = Math.Sin(grid.Angle);
                double nx = -sin; // Perpendicular to the angle, where the parallels repeat.
                double ny = cos;

                // Parallel coordinate and coordinate along the line of the window corners.
                double[] cornerX = { minX, maxX, maxX, minX };
                double[] cornerY = { minY, minY, maxY, maxY };
                double minParallel = double.MaxValue;
                double maxParallel = double.MinValue;
                double minAlong = double.MaxValue;
                double maxAlong = double.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    // Projecting the four corners relative to the origin bounds the window in the
                    // grid's own axes: the normal range selects the rows and the along range
                    // limits the dashes.
                    double x = cornerX[i] - grid.OriginX;
                    double y = cornerY[i] - grid.OriginY;
                    minParallel = Math.Min(minParallel, x * nx + y * ny);
                    maxParallel = Math.Max(maxParallel, x * nx + y * ny);
                    minAlong = Math.Min(minAlong, x * cos + y * sin);
                    maxAlong = Math.Max(maxAlong, x * cos + y * sin);
                }

                // Row k lies at perpendicular distance k*Offset from the origin; an offset of
                // 0.707 with a normal range of [-2.1, 2.1] gives rows -2 to 2.
                long firstRow = (long)Math.Ceiling(minParallel / grid.Offset);
                long lastRow = (long)Math.Floor(maxParallel / grid.Offset);
                for (long row = firstRow; row <= lastRow; row++)
                {
                    // Each row is shifted along its own direction, like Revit's shift parameter.
                    double baseX = grid.OriginX + row * (grid.Shift * cos + grid.Offset * nx);
                    double baseY = grid.OriginY + row * (grid.Shift * sin + grid.Offset * ny);
                    // The row's base has moved row*Shift along the direction, so the window's
                    // along range is moved back by the same amount into the row's own coordinate.
                    double start = minAlong - row * grid.Shift;
                    double end = maxAlong - row * grid.Shift;

                    if (grid.Segments.Length == 0)
                    {
                        // Add returns false once maxCount dashes exist, which ends the whole
                        // preview and not just this grid.
                        if (!Add(dashes, baseX, baseY, cos, sin, start, end,
                            minX, minY, maxX, maxY, maxCount)) return dashes;
                        continue;
                    }

                    double period = grid.Period;
                    // Starting at the last period boundary at or before start catches a dash that
                    // begins before the window but reaches into it; start -2.5 with period 1.414
                    // begins at -2.828.
                    for (double turn = Math.Floor(start / period) * period; turn <= end; turn += period)
                    {
                        double at = turn;
                        for (int i = 0; i < grid.Segments.Length; i++)
                        {
                            if (i % 2 == 0 && // Even segments are drawn, odd ones are gaps.
                                !Add(dashes, baseX, baseY, cos, sin, at, at + grid.Segments[i],
                                    minX, minY, maxX, maxY, maxCount)) return dashes;
                            at += grid.Segments[i];
                        }
                    }
                }
            }

            return dashes;
        }

        /// <summary>
        ///     Clips a segment to the window with Liang-Barsky, then adds it.
        /// </summary>
        private static bool Add(List<PatternLine> dashes, double baseX, double baseY, double ux, double uy,
            double from, double to, double minX, double minY, double maxX, double maxY, int maxCount)
        {
            // The parameter t runs from 0 at from to 1 at to, and each Clip narrows [low, high] to
            // the part inside one window edge.
            double startX = baseX + ux * from;
            double startY = baseY + uy * from;
            double deltaX = ux * (to - from);
            double deltaY = uy * (to - from);

            double low = 0;
            double high = 1;
            if (Clip(-deltaX, startX - minX, ref low, ref high) &&
                Clip(deltaX, maxX - startX, ref low, ref high) &&
                Clip(-deltaY, startY - minY, ref low, ref high) &&
                Clip(deltaY, maxY - startY, ref low, ref high))
                dashes.Add(new PatternLine(
                    startX + deltaX * low, startY + deltaY * low,
                    startX + deltaX * high, startY + deltaY * high));

            // The cap is reported even when this call added nothing because the dash fell outside
            // the window.
            return dashes.Count < maxCount;
        }

        private static bool Clip(double p, double q, ref double low, ref double high)
        {
            if (Math.Abs(p) < 1e-15) return q >= 0; // Parallel to this edge of the window.

            // The inequality p*t <= q describes the inside of the edge: for p < 0 it bounds t from
            // below, where the line enters, and for p > 0 from above, where it leaves.
            double ratio = q / p;
            if (p < 0)
            {
                if (ratio > high) return false; // The part of the line inside the window is empty.
                low = Math.Max(low, ratio);
            }
            else
            {
                if (ratio < low) return false;
                high = Math.Min(high, ratio);
            }

            return low <= high;
        }
    }
}
