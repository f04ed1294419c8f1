using System;
using System.Collections.Generic;
using System.Linq;

namespace TrimToFace.Core
{
    /// <summary>
    /// One or two cut profiles over the same section plus the realised figures.
    /// Either profile or both may be present; row offsets are indexed by Z row
    /// and column offsets by Y column, and null means that line is not cut.
    /// </summary>
    internal sealed class CutSolution
    {
        public CutSolution(double?[] rowOffsets, double?[] columnOffsets,
                           double error, double removed, double clash, double area)
        {
            RowOffsets = rowOffsets;
            ColumnOffsets = columnOffsets;
            Error = error;
            Removed = removed;
            Clash = clash;
            Area = area;
        }

        public double?[] RowOffsets { get; }
        public double?[] ColumnOffsets { get; }
        public double Error { get; }
        public double Removed { get; }
        public double Clash { get; }
        public double Area { get; }

        public bool CutsRows => RowOffsets.Any(offset => offset.HasValue);
        public bool CutsColumns => ColumnOffsets.Any(offset => offset.HasValue);
    }

    /// <summary>
    /// Chooses the Z profile and an optional Y profile of straight cut lines so
    /// that the visible part of the object lies straight against the reference.
    ///
    /// The slope of each cut line is given, so only the offset of each line is
    /// unknown. Cutting past a reference face costs <see cref="OverWeight"/>
    /// times as much as leaving material in front of it, and a cell without a
    /// face costs the same factor for whatever is removed. The profile using
    /// both rows and columns is taken only when it is clearly cheaper than the
    /// better single-direction profile.
    /// </summary>
    internal static class CutOptimizer
    {
        public const double OverWeight = 3;

        private const double TwoCutGain = 0.02;
        private const double SameVolume = 1e-9;

        public static CutSolution Solve(SectionGrid grid, double slopeY, double slopeZ, double maxLeft)
        {
            var problem = new Problem(grid, slopeY, slopeZ, maxLeft);
            // Without any cell that has a face in front of its end there is nothing to trim
            // against, so no solution is returned.
            if (!problem.HasBound)
                return null;

            // Two starting profiles: rows only and columns only.
            State rowFirst = problem.Improve(
                new State(new double?[grid.Rows], new double?[grid.Columns]), true, false);
            State columnFirst = problem.Improve(
                new State(new double?[grid.Rows], new double?[grid.Columns]), false, true);

            // Ties go to the rows-only profile, so a symmetric section never switches direction on
            // rounding noise.
            State simple = problem.Cost(rowFirst) <= problem.Cost(columnFirst) ? rowFirst : columnFirst;

            // Both single-direction results are refined with rows and columns free; each start can
            // settle in a different local minimum, so the cheaper of the two is kept.
            State viaRows = problem.Improve(rowFirst, true, true);
            State viaColumns = problem.Improve(columnFirst, true, true);
            State refined = problem.Cost(viaRows) <= problem.Cost(viaColumns) ? viaRows : viaColumns;

            double simpleCost = problem.Cost(simple);
            // The two-direction profile must beat the simple one by more than two percent plus a
            // tiny margin. With a simple cost of 10, the refined cost must be below 9.8.
            State chosen = problem.Cost(refined) < simpleCost - TwoCutGain * simpleCost - SameVolume
                ? refined
                : simple;

            return new CutSolution(
                chosen.Rows,
                chosen.Columns,
                problem.Cost(chosen),
                problem.Removed(chosen),
                problem.Clash(chosen),
                problem.Area);
        }

        /// <summary>
        /// The outline left after cutting: along the cut lines from the first
        /// cut line to the last, then back along a wall beyond the far side.
        /// Returns null when nothing is cut or fewer than three points remain.
        /// </summary>
        public static List<(double y, double z)> Profile(double[] edges, double?[] offsets,
            double slope, double far, double margin, double minLength)
        {
            int first = Array.FindIndex(offsets, offset => offset.HasValue);
            int last = Array.FindLastIndex(offsets, offset => offset.HasValue);
            if (first < 0)
                return null;

            var ends = new List<(double at, double height)>();
            for (int k = first; k <= last; k++)
            {
                // The first and last lines of the grid are stretched by the margin, so the cut
                // reaches past the section edge.
                double from = k == 0 ? edges[k] - margin : edges[k];
                double to = k == offsets.Length - 1 ? edges[k + 1] + margin : edges[k + 1];
                // An uncut line between cut ones is run at the far position, so the outline stays
                // continuous.
                ends.Add((offsets[k].HasValue ? slope * from + offsets[k].Value : far, from));
                ends.Add((offsets[k].HasValue ? slope * to + offsets[k].Value : far, to));
            }

            // The closing wall lies beyond both the far side and every cut end, so the wall never
            // crosses the cut lines.
            double wall = Math.Max(far, ends.Max(point => point.at)) + margin;
            var chain = new List<(double y, double z)>(ends);
            chain.Add((wall, ends[ends.Count - 1].height));
            chain.Add((wall, ends[0].height));

            var outline = new List<(double y, double z)>();
            foreach (var point in chain)
            {
                // Points closer than minLength to the last kept point are dropped; this can leave
                // fewer than three points.
                if (outline.Count == 0 || Distance(outline[outline.Count - 1], point) >= minLength)
                    outline.Add(point);
            }

            return outline.Count >= 3 ? outline : null;
        }

        private static double Distance((double y, double z) a, (double y, double z) b)
        {
            double dy = a.y - b.y;
            double dz = a.z - b.z;
            return Math.Sqrt(dy * dy + dz * dz);
        }

        /// <summary>
        /// Current working state: one offset per row and per column, null where
        /// that line is not cut.
        /// </summary>
        private sealed class State
        {
            public State(double?[] rows, double?[] columns)
            {
                Rows = rows;
                Columns = columns;
            }

            public double?[] Rows { get; }
            public double?[] Columns { get; }

            public State Clone() => new State((double?[])Rows.Clone(), (double?[])Columns.Clone());
        }

        /// <summary>
        /// One grid cell. A row cut over it lies at RowBase plus the row offset,
        /// a column cut at ColumnBase plus the column offset, and the nearer of
        /// the two applies.
        /// </summary>
        private readonly struct Cell
        {
            public Cell(int column, int row, double weight, double end, double face,
                        bool bound, double columnBase, double rowBase)
            {
                Column = column;
                Row = row;
                Weight = weight;
                End = end;
                Face = face;
                Bound = bound;
                ColumnBase = columnBase;
                RowBase = rowBase;
            }

            public int Column { get; }
            public int Row { get; }
            public double Weight { get; }
            public double End { get; }
            public double Face { get; }
            public bool Bound { get; }
            public double ColumnBase { get; }
            public double RowBase { get; }
        }

        private sealed class Problem
        {
            private readonly List<Cell> cells = new List<Cell>();
            private readonly List<Cell>[] byRow;
            private readonly List<Cell>[] byColumn;
            private readonly double maxLeft;

            public Problem(SectionGrid grid, double slopeY, double slopeZ, double maxLeft)
            {
                this.maxLeft = maxLeft;

                for (int i = 0; i < grid.Columns; i++)
                {
                    for (int j = 0; j < grid.Rows; j++)
                    {
                        if (!grid.End[i, j].HasValue)
                            continue;

                        double end = grid.End[i, j].Value;
                        // The weight is the cell area, so costs and removed volume are measured as
                        // area times depth.
                        double weight = (grid.YEdges[i + 1] - grid.YEdges[i])
                                      * (grid.ZEdges[j + 1] - grid.ZEdges[j]);
                        // A face only binds a cell when it lies before the cell's end; any other
                        // cell is costed as unbound, with its face taken as its end.
                        bool bound = grid.Face[i, j].HasValue && grid.Face[i, j].Value < end;
                        cells.Add(new Cell(i, j, weight, end,
                            bound ? grid.Face[i, j].Value : end, bound,
                            slopeY * grid.YCenter(i), slopeZ * grid.ZCenter(j)));
                    }
                }

                // Row offsets are tuned over the cells of their row and column
                // offsets over the cells of their column.
                byRow = Enumerable.Range(0, grid.Rows)
                                  .Select(j => cells.Where(cell => cell.Row == j).ToList())
                                  .ToArray();
                byColumn = Enumerable.Range(0, grid.Columns)
                                     .Select(i => cells.Where(cell => cell.Column == i).ToList())
                                     .ToArray();
                // The area counts only cells where the part exists.
                Area = cells.Sum(cell => cell.Weight);
            }

            public bool HasBound => cells.Any(cell => cell.Bound);

            public double Area { get; }

            /// <summary>
            /// Weighted cost over all cells; infinite when a bound cell keeps
            /// more than the allowed amount in front of its face.
            /// </summary>
            public double Cost(State state) => cells.Sum(cell => CellCost(cell, state));

            public double Removed(State state) => cells.Sum(cell
                => cell.Weight * Math.Max(0, cell.End - Cut(cell, state)));

            public double Clash(State state) => cells.Where(cell => cell.Bound).Sum(cell
                => cell.Weight * Math.Max(0, Math.Min(Cut(cell, state), cell.End) - cell.Face));

            public State Improve(State start, bool rows, bool columns)
            {
                State state = start.Clone();
                // Coordinate descent stops once a full round changes no offset, or after 50
                // rounds.
                for (int round = 0; round < 50; round++)
                {
                    bool moved = false;
                    if (rows)
                    {
                        for (int j = 0; j < byRow.Length; j++)
                            moved |= Tune(state, state.Rows, j, byRow[j],
                                cell => cell.RowBase, cell => ColumnCut(cell, state));
                    }
                    if (columns)
                    {
                        for (int i = 0; i < byColumn.Length; i++)
                            moved |= Tune(state, state.Columns, i, byColumn[i],
                                cell => cell.ColumnBase, cell => RowCut(cell, state));
                    }
                    if (!moved)
                        break;
                }
                return state;
            }

            /// <summary>
            /// Sets one line offset (or none) to whatever makes its own cells
            /// cheapest. The candidates are no cut, each cell's face and end, a
            /// bound cell's face plus the allowed amount, and the place of the
            /// other cut through each cell.
            /// </summary>
            private bool Tune(State state, double?[] values, int index,
                              List<Cell> line,
                              Func<Cell, double> slopePart, Func<Cell, double> otherCut)
            {
                if (line.Count == 0)
                    return false;

                var candidates = new List<double?> { null };
                foreach (Cell cell in line)
                {
                    double along = slopePart(cell);
                    candidates.Add(cell.Face - along);
                    candidates.Add(cell.End - along);
                    if (cell.Bound)
                        candidates.Add(cell.Face + maxLeft - along);

                    // Where the other cut through the cell lies, the nearer cut
                    // changes from one to the other.
                    double other = otherCut(cell);
                    // An uncut other line gives infinity, which would add no usable candidate.
                    if (!double.IsPositiveInfinity(other))
                        candidates.Add(other - along);
                }

                double before = line.Sum(cell => CellCost(cell, state));
                double? start = values[index];
                double best = before;
                double? chosen = start;
                foreach (double? candidate in candidates.Distinct())
                {
                    values[index] = candidate;
                    double cost = line.Sum(cell => CellCost(cell, state));
                    // A candidate must lower the cost by more than SameVolume, so ties keep the
                    // current offset and the descent ends.
                    if (cost < best - SameVolume)
                    {
                        best = cost;
                        chosen = candidate;
                    }
                }
                values[index] = chosen;
                // Nullable comparison counts a change between null and a value as a move.
                return chosen != start;
            }

            private static double RowCut(Cell cell, State state)
                => state.Rows[cell.Row] is double offset ? cell.RowBase + offset : double.PositiveInfinity;

            private static double ColumnCut(Cell cell, State state)
                => state.Columns[cell.Column] is double offset ? cell.ColumnBase + offset : double.PositiveInfinity;

            private static double Cut(Cell cell, State state)
                => Math.Min(RowCut(cell, state), ColumnCut(cell, state));

            private double CellCost(Cell cell, State state)
            {
                // A cut beyond the end removes nothing, so it is clamped to the end.
                double cut = Math.Min(Cut(cell, state), cell.End);

                if (!cell.Bound)
                    return cell.Weight * OverWeight * (cell.End - cut);

                // Keeping more than the allowed amount in front of the face is
                // not acceptable.
                if (cut - cell.Face > maxLeft + SameVolume)
                    return double.PositiveInfinity;

                // Material left in front of the face costs 1 per unit. Cutting past the face costs
                // OverWeight per unit, so cutting 0.1 into a cell of weight 2 costs 0.6.
                return cell.Weight * (cut >= cell.Face
                    ? cut - cell.Face
                    : OverWeight * (cell.Face - cut));
            }
        }
    }
}
