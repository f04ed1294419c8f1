using FitMember.Core;
using TrimToFace.Core;
using Xunit;

namespace RalveTor.Tests.TrimToFace;

/// <summary>The planning behind Trim To Face: entering hit, section grid, cut solution and profile.</summary>
public class TrimToFaceTests
{
    private static readonly Point3 X = new(1, 0, 0);

    private static FaceHit Hit(double along, double normalX) => new(along, X * along, new Point3(normalX, 0, 0));

    private static SectionGrid Grid(double[] yEdges, double[] zEdges, double end, double?[,] faces)
    {
        var grid = new SectionGrid(yEdges, zEdges);
        for (int column = 0; column < grid.Columns; column++)
            for (int row = 0; row < grid.Rows; row++)
            {
                // NaN marks a cell without material.
                grid.End[column, row] = double.IsNaN(faces[column, row] ?? 0) ? null : end;
                grid.Face[column, row] = faces[column, row];
            }
        return grid;
    }

    [Fact]
    public void BeamIntoWall_IsCutAtTheWallFace_WithOneRowProfile()
    {
        // A beam 4 ft long along X (0.5 ft wide in Y, 1 ft deep in Z), centred at the origin; a
        // wall from x = 1 to x = 1.5 stands in front of its +X end.
        FaceHit? chosen = TrimPlanner.EnteringHit(new[] { Hit(1.5, 1), Hit(-3, -1), Hit(1, -1) }, X, 1);
        Assert.Equal(1, chosen!.Value.Along);

        double[] ys = { -0.25, 0.25, -0.25, 0.25 }, zs = { -0.5, -0.5, 0.5, 0.5 };
        var edgesY = SectionGrid.Edges(ys, 0.001, 0.05, 80);
        var edgesZ = SectionGrid.Edges(zs, 0.001, 0.05, 80);
        var faces = new double?[edgesY.Length - 1, edgesZ.Length - 1];
        for (int column = 0; column < faces.GetLength(0); column++)
            for (int row = 0; row < faces.GetLength(1); row++)
                faces[column, row] = chosen.Value.Along;
        var grid = Grid(edgesY, edgesZ, 2, faces);

        CutSolution solution = CutOptimizer.Solve(grid, 0, 0, 0.06);
        Assert.All(solution.RowOffsets, offset => Assert.Equal(1, offset));
        Assert.All(solution.ColumnOffsets, offset => Assert.Null(offset));
        Assert.Equal(0, solution.Clash);
        Assert.Equal(0.5, solution.Removed, 9);

        double margin = 0.1;
        var rows = CutOptimizer.Profile(grid.ZEdges, solution.RowOffsets, 0, 2 + margin, margin, 0.005)!;
        Assert.Null(CutOptimizer.Profile(grid.YEdges, solution.ColumnOffsets, 0, 2 + margin, margin, 0.005));
        Assert.Equal((1, -0.5 - margin), rows[0]);
        Assert.All(rows.Take(rows.Count - 2), point => Assert.Equal(1, point.y));
        Assert.Equal((1, 0.5 + margin), rows[^3]);
        Assert.Equal((2 + 2 * margin, 0.5 + margin), rows[^2]);
        Assert.Equal((2 + 2 * margin, -0.5 - margin), rows[^1]);
    }

    [Theory]
    [InlineData(new[] { 0, 0.0005 }, 10, 80, new double[0])] // range within merge
    [InlineData(new[] { 0, 0.0008, 0.0016, 1 }, 10, 80, new[] { 0, 0.0016, 1 })] // merged against the last kept value
    [InlineData(new[] { 0, 1, 1.0005 }, 10, 80, new[] { 0, 1.0005 })] // the top is raised to the maximum
    [InlineData(new[] { 1d, 0 }, 0.5, 80, new[] { 0, 0.5, 1 })] // an exact multiple adds no part
    [InlineData(new[] { 0, 0.1, 1 }, 0.3, 3, new[] { 0, 1 / 3d, 2 / 3d, 1 })] // over maxCount: equal cells
    public void Edges_MergeSplitAndFallBack(double[] coordinates, double maxCell, int maxCount, double[] expected)
    {
        Assert.Equal(expected, SectionGrid.Edges(coordinates, 0.001, maxCell, maxCount), new Near());
    }

    [Theory]
    [InlineData(1, 2)] // nearest hit beyond the start on the +X side
    [InlineData(-1, -1)] // the other side
    public void EnteringHit_TakesTheNearestHitOnTheSide(int side, double expected)
    {
        var hits = new[] { Hit(0, -1), Hit(3, -1), Hit(-1, 1), Hit(2, -1), Hit(-4, 1) };
        Assert.Equal(expected, TrimPlanner.EnteringHit(hits, X, side)!.Value.Along);
    }

    [Fact]
    public void EnteringHit_IsNull_WhenTheNearestHitLeaves()
    {
        Assert.Null(TrimPlanner.EnteringHit(new[] { Hit(2, -1), Hit(1, 1) }, X, 1));
    }

    [Fact]
    public void Solve_IsNull_WithoutABoundCell()
    {
        // Faces behind the end do not bind, and an empty face does not either.
        var grid = Grid(new[] { 0d, 1 }, new[] { 0d, 1, 2 }, 2, new double?[,] { { 3, null } });
        Assert.Null(CutOptimizer.Solve(grid, 0, 0, 0.06));
    }

    [Theory]
    [InlineData(0.01, true)] // the corner saves 3 % of the cost
    [InlineData(0.0001, false)] // it saves 0.3 %: one direction only
    public void Solve_TakesBothDirections_OnlyWhenMoreThanTwoPercentCheaper(double thin, bool both)
    {
        // Columns A and B with rows 0-1 hold faces no cut can fit (cost 0.1 either way); columns C
        // and D (D thin) with rows 2-3 hold an L-shaped face that only rows and columns together fit.
        var grid = Grid(new[] { 0, 1, 2, 3, 3 + thin }, new[] { 0d, 1, 2, 3, 4 }, 3, new double?[,]
        {
            { 1, 1.05, double.NaN, double.NaN }, { 1.05, 1, double.NaN, double.NaN },
            { double.NaN, double.NaN, 1, 1 }, { double.NaN, double.NaN, 1, 2 },
        });
        CutSolution solution = CutOptimizer.Solve(grid, 0, 0, 0.06);
        Assert.Equal(both, solution.RowOffsets.Any(offset => offset.HasValue) && solution.ColumnOffsets.Any(offset => offset.HasValue));
        Assert.Equal(both, solution.Error < 0.1 + 1e-9);
    }

    [Theory]
    [InlineData(0.06, 1.05, 0.1)] // 0.05 may be left in front of the face: cheaper than cutting past it
    [InlineData(0.02, 1.02, 0.22)] // it may not: 0.02 left, the rest cut past the face at three times the cost
    public void Solve_LeavesNoMoreThanMaxLeft_InFrontOfAFace(double maxLeft, double offset, double error)
    {
        var grid = Grid(new[] { 0d, 1, 2 }, new[] { 0d, 1, 2 }, 3, new double?[,] { { 1, 1.05 }, { 1.05, 1 } });
        CutSolution solution = CutOptimizer.Solve(grid, 0, 0, maxLeft);
        Assert.Equal(new double?[] { offset, offset }, solution.RowOffsets);
        Assert.Equal(error, solution.Error, 9);
    }

    // Null offsets are written as NaN; an empty expectation means no profile.
    [Theory]
    [InlineData(new[] { 0d, 1, 2 }, new[] { 1d, 1 }, 0, 3, 0.001, new[] { 1, -0.1, 1, 1, 1, 2.1, 3.1, 2.1, 3.1, -0.1 })] // margins, wall past far
    [InlineData(new[] { 0d, 1, 2, 3 }, new[] { 1, double.NaN, 1 }, 0, 2, 0.001, new[] { 1, -0.1, 1, 1, 2, 1, 2, 2, 1, 2, 1, 3.1, 2.1, 3.1, 2.1, -0.1 })] // uncut middle at far
    [InlineData(new[] { 0d, 1 }, new[] { 5d }, 1, 2, 0.001, new[] { 4.9, -0.1, 6.1, 1.1, 6.2, 1.1, 6.2, -0.1 })] // sloped; wall past every cut end
    [InlineData(new[] { 0d, 1, 2 }, new[] { double.NaN, double.NaN }, 0, 2, 0.001, new double[0])] // nothing cut
    [InlineData(new[] { 0d, 0.01 }, new[] { 0d }, 0, 0.01, 1, new double[0])] // points closer than minLength dropped
    public void Profile_Outline(double[] edges, double[] offsets, double slope, double far, double minLength, double[] expected)
    {
        var profile = CutOptimizer.Profile(edges, offsets.Select(o => double.IsNaN(o) ? (double?)null : o).ToArray(), slope, far, 0.1, minLength);
        Assert.Equal(expected, profile?.SelectMany(point => new[] { point.y, point.z }) ?? Enumerable.Empty<double>(), new Near());
    }

    private sealed class Near : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double value) => 0;
    }
}
