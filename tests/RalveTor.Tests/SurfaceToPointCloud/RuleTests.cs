using SurfaceToPointCloud;
using SurfaceToPointCloud.Core;

namespace RalveTor.Tests.SurfaceToPointCloud;

public class RuleTests
{
    [Theory]
    [InlineData(new[] { 5.0, 1, 2, 3, 100 }, 3, 0.0, 2.5)]    // 100 is cut by the band; even median
    [InlineData(new[] { 1.0, 2, 3, 4, 5 }, 3, 0.5, 4.0)]      // under the percentile dropped; odd median
    [InlineData(new[] { 1.0, 2 }, 3, 0.0, double.NaN)]        // fewer than minPoints
    public void LowSurfaceTakesTheMedianOfTheLowBand(double[] heights, int minPoints, double percentile, double expected)
    {
        Assert.Equal(expected, GroundSurface.LowSurface([.. heights], 10, minPoints, percentile), 9);
    }

    [Fact]
    public void HeightReadsTheNearbyPoints()
    {
        var ground = Cloud((x, y) => x < 5 ? 1 : 50);

        Assert.Equal(1, ground.Height(2, 2, 1, 0.1, 3), 6);
        Assert.Equal(50, ground.Height(7, 2, 1, 0.1, 3), 6);
        Assert.True(double.IsNaN(new GroundSurface([], [], [], 0.5).Height(0, 0, 1, 0.1, 3)));
    }

    [Fact]
    public void GroundRejectsARaisedObjectAndKeepsHeightsWithTooFewSurroundingCells()
    {
        // A 1 ft high block around (5, 5) on flat ground at 0.
        var ground = Cloud((x, y) => Math.Abs(x - 5) < 0.6 && Math.Abs(y - 5) < 0.6 ? 1 : 0);

        Assert.True(double.IsNaN(ground.Ground(5, 5, 0.3, 0.1, 3, 3, 0.5)));
        Assert.Equal(0, ground.Ground(2, 2, 0.3, 0.1, 3, 3, 0.5), 6);

        // Points at 1 in one cell and at 0 in two more: three cells are too few to judge.
        var patch = new GroundSurface([0.2, 0.25, 0.2, 0.15, 0.2, 0.7, 0.75, 0.7, 0.2, 0.25, 0.2],
            [0.2, 0.2, 0.25, 0.2, 0.15, 0.2, 0.2, 0.25, 0.7, 0.7, 0.75], [1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0], 0.5);
        Assert.Equal(1, patch.Ground(0.2, 0.2, 0.15, 0.1, 3, 3, 0.5), 6);
    }

    [Fact]
    public void FillMissingWeighsUpToSixHeightsWithinReach()
    {
        // Six heights at 1 ft and a seventh of 100 just further: only the six count.
        double[] heights = [0, 0, 0, 0, 6, 6, 100, double.NaN, double.NaN];

        Assert.Equal(1, Interpolation.FillMissing([1, -1, 0, 0, 0.6, -0.6, 1.05, 0, 100],
            [0, 0, 1, -1, 0.8, -0.8, 0, 0, 0], heights, 2));
        Assert.Equal(2, heights[7], 9);
        Assert.True(double.IsNaN(heights[8]));
    }

    [Fact]
    public void FillMissingCopiesACoincidentHeightAndNeverReusesFilledOnes()
    {
        // x = 3.5 is 1.1 from the filled x = 2.4 but 2.5 from the nearest known height.
        double[] heights = [1, 3, double.NaN, double.NaN, double.NaN];

        Assert.Equal(2, Interpolation.FillMissing([0, 1, 0, 2.4, 3.5], [0, 0, 0, 0, 0], heights, 1.5));
        Assert.Equal(1, heights[2], 9);
        Assert.Equal(3, heights[3], 9);
        Assert.True(double.IsNaN(heights[4]));
    }

    [Fact]
    public void MeshBoundaryKeepsEdgesUsedOnceAndSkipsZeroLengthOnes()
    {
        var edges = MeshBoundary.Edges([[0, 0, 1, 0, 1, 1], [0, 0, 1, 1, 0, 1], [2, 2, 2, 2, 2, 2]]);

        Assert.Equal(4, edges.Count);
        Assert.DoesNotContain(edges, e => e[0] != e[2] && e[1] != e[3]);
    }

    [Theory]
    [InlineData(false, 10.0, 9)]   // flat: the base corners only
    [InlineData(false, 5.0, 6)]    // the corners outside are left out
    [InlineData(true, 10.0, 0)]    // only refined points wanted, and none needed
    public void AdaptiveGridOnAFlatSurfaceGivesTheBaseCorners(bool onlyRefined, double insideUpTo, int expected)
    {
        var points = AdaptiveGrid.Build(0, 0, 10, 10, (x, y) => x <= insideUpTo, (x, y) => 0, 5, 1, 0.01, 1000,
            onlyRefined, out var limited);

        Assert.Equal(expected, points.Count);
        Assert.False(limited);
    }

    [Fact]
    public void AdaptiveGridRefinesNearABumpAndStopsAtThePointLimit()
    {
        Func<double, double, double> bump = (x, y) => Math.Exp(-((x - 2.5) * (x - 2.5) + (y - 2.5) * (y - 2.5)));

        var points = AdaptiveGrid.Build(0, 0, 10, 10, (x, y) => true, bump, 5, 1, 0.01, 1000, false, out var limited);
        Assert.False(limited);
        Assert.True(points.Count > 9);
        Assert.All(points.Where(p => p.Key > 5 || p.Value > 5), p => Assert.True(p.Key % 5 == 0 && p.Value % 5 == 0));

        var capped = AdaptiveGrid.Build(0, 0, 10, 10, (x, y) => true, bump, 5, 1, 0.01, 14, false, out limited);
        Assert.True(limited);
        Assert.InRange(capped.Count, 10, 14);
    }

    [Theory]
    [InlineData(2.0, 0.0, new double[0])]                  // under the largest spacing and straight
    [InlineData(10.0, 0.0, new[] { 0.25, 0.5, 0.75 })]      // split until no part is over 3
    [InlineData(3.0, 1.0, new[] { 0.5 })]                   // curved: split down to the smallest spacing
    public void EdgeRefinementSplitsLongOrCurvedEdges(double length, double bend, double[] expected)
    {
        var split = EdgeRefinement.Split(length, t => bend * t * t * 100, 1, 3, 0.01);

        Assert.Equal(expected, split);
    }

    [Fact]
    public void NoPointsReasonTellsTheThreeCasesApart()
    {
        var none = SurfaceFitter.NoPointsReason(new ReadStats());
        var failed = SurfaceFitter.NoPointsReason(new ReadStats { Error = "disk" });
        var outside = SurfaceFitter.NoPointsReason(new ReadStats { Returned = 42 });

        Assert.Contains("disk", failed);
        Assert.Contains("42", outside);
        Assert.Equal(3, new[] { none, failed, outside }.Distinct().Count());
    }

    /// <summary>Points every 0.25 ft over 10 ft by 10 ft at the given height, cells of 0.5 ft.</summary>
    private static GroundSurface Cloud(Func<double, double, double> z)
    {
        var xs = new List<double>();
        var ys = new List<double>();
        var zs = new List<double>();
        for (var x = 0.0; x <= 10; x += 0.25)
            for (var y = 0.0; y <= 10; y += 0.25)
            {
                xs.Add(x);
                ys.Add(y);
                zs.Add(z(x, y));
            }
        return new GroundSurface(xs, ys, zs, 0.5);
    }
}
