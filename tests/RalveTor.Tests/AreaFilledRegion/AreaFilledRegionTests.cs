/*
 * These tests cover the per-level totals in RegionTotals and the shape matching they rely on. The
 * private Read method of AreaFilledRegionCommand is reached through reflection by Call, and it
 * turns a filled region and its level into a RegionShape. Summarize counts regions, duplicates,
 * area and repeats on other levels. SameLoop and SameShape decide what counts as the same shape.
 */
using System.Reflection;
using AreaFilledRegion;
using AreaFilledRegion.Core;
using Autodesk.Revit.DB;
using Xunit;

namespace RalveTor.Tests.AreaFilledRegion;

/// <summary>Area Filled Region: the per-level summary the window shows, and the shape rules.</summary>
public class AreaFilledRegionTests
{
    /// <summary>
    /// The method is looked up by name among non-public statics; if it is renamed, the lookup gives
    /// null and the test throws.
    /// </summary>
    private static object? Call(string method, params object[] args) => typeof(AreaFilledRegionCommand)
        .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static CurveLoop Rectangle(double x, double y, double width, double height)
    {
        var corners = new[] { new XYZ(x, y, 0), new XYZ(x + width, y, 0), new XYZ(x + width, y + height, 0), new XYZ(x, y + height, 0) };
        var loop = new CurveLoop();
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return loop;
    }

    /// <summary>
    /// Flat x, y pairs become points, so Points(0, 0, 1, 0) gives (0, 0) and (1, 0).
    /// </summary>
    private static PlanPoint[] Points(params double[] xy) =>
        Enumerable.Range(0, xy.Length / 2).Select(i => new PlanPoint(xy[2 * i], xy[2 * i + 1])).ToArray();

    private static RegionShape Shape(string level, double area, params PlanPoint[][] loops) => new("r", level, area, loops);

    [Fact]
    public void Regions_AreTotalledPerLevel_WithDuplicates()
    {
        var document = new Document();
        // Upper is made first, yet the summary lists Lower first because its regions come first in
        // the input.
        var upper = new Level(document, 10) { Name = "Upper" };
        var lower = new Level(document, 0) { Name = "Lower" };
        var plans = new[] { new ViewPlan(document) { GenLevel = lower }, new ViewPlan(document) { GenLevel = upper } };
        RegionShape Read(ViewPlan plan, CurveLoop loop) =>
            (RegionShape)Call("Read", new FilledRegion(document, plan.Id, new[] { loop }), plan.GenLevel)!;

        RegionSummary summary = RegionTotals.Summarize(new[]
        {
            Read(plans[0], Rectangle(0, 0, 2, 2)),
            Read(plans[0], Rectangle(0, 0, 2, 2)), // same place: duplicate
            Read(plans[1], Rectangle(0, 0, 2, 2)), // same shape on another level
            Read(plans[1], Rectangle(5, 0, 1, 3)),
        });

        Assert.Equal(new[] { lower.Id.ToString(), upper.Id.ToString() }, summary.Levels.Select(level => level.Level));
        // Lower has 2 regions and 1 duplicate, with area 4, so the duplicate's 4 is not added.
        // Upper has 2 regions, 4 + 3 = 7.
        Assert.Equal(new[] { (2, 1, 4.0), (2, 0, 7.0) }, summary.Levels.Select(level => (level.Regions, level.Duplicates, Math.Round(level.Area, 9))));
        // Totals: 4 regions, 1 duplicate, area 4 + 7 = 11, and one shape repeated on another
        // level.
        Assert.Equal((4, 1, 11.0, 1), (summary.Regions, summary.Duplicates, Math.Round(summary.Area, 9), summary.SameShapeOtherLevel));
    }

    [Theory]
    [InlineData(new[] { 1, 1, 0, 1, 0, 0, 1, 0d }, true)] // rotated start
    [InlineData(new[] { 0, 0, 0, 1, 1, 1, 1, 0d }, true)] // reversed winding
    [InlineData(new[] { 0, 0, 1, 0, 1, 1.5, 0, 1 }, true)] // a gap of exactly the tolerance
    [InlineData(new[] { 0, 0, 1, 0, 1, 1.5000001, 0, 1 }, false)] // just past it
    [InlineData(new[] { 0, 0, 1, 0, 1, 1d }, false)] // other point count
    public void SameLoop_MatchesAnyStartAndWinding_WithinTolerance(double[] other, bool same)
    {
        // With tolerance 0.5, moving the corner (1, 1) to (1, 1.5) is a gap of exactly 0.5 and
        // still matches; 1.5000001 does not.
        Assert.Equal(same, RegionTotals.SameLoop(Points(0, 0, 1, 0, 1, 1, 0, 1), Points(other), 0.5));
    }

    [Theory]
    [InlineData(1.0, 1, true)]
    [InlineData(1.5, 1, false)] // area gap past 2 × perimeter × tolerance
    [InlineData(1.0, 2, false)] // other loop count
    public void SameShape_ChecksAreaThenLoops(double area, int loops, bool same)
    {
        var square = Points(0, 0, 1, 0, 1, 1, 0, 1);
        var a = Shape("L", 1, square);
        var b = Shape("L", area, Enumerable.Repeat(square, loops).ToArray());
        // For the unit square the allowed area gap is 2 × 4 × 0.01 = 0.08, so an area of 1.5 (gap
        // 0.5) fails before the loops are compared.
        Assert.Equal(same, RegionTotals.SameShape(a, b, 0.01));
    }

    [Fact]
    public void Summarize_KeepsLevelsInFirstSeenOrder_WithOrdinalKeys()
    {
        var square = Points(0, 0, 1, 0, 1, 1, 0, 1);
        // Level keys compare ordinally, so "b" and "B" are separate levels. The second "b" shape,
        // area 2, adds to the first to give 3.
        var summary = RegionTotals.Summarize(new[] { Shape("b", 1, square), Shape("B", 1, square), Shape("a", 1, square), Shape("b", 2, Points(0, 0, 2, 0, 2, 1, 0, 1)) });
        Assert.Equal(new[] { "b", "B", "a" }, summary.Levels.Select(level => level.Level));
        Assert.Equal(new[] { 3.0, 1, 1 }, summary.Levels.Select(level => level.Area));
        Assert.Equal(2, summary.SameShapeOtherLevel); // B and a repeat b's square
    }
}
