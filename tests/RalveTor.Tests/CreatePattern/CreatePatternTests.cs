/*
 * Exercises the pattern tool from detail lines in a tile to a saved drafting fill pattern, then
 * the rules underneath: which lines the builder rejects, counts as duplicates or snaps, the Bezout
 * helper, the preview's dash windowing and the tile snap. Private static steps of
 * CreatePatternCommand are reached by reflection through Call, so the method names in the strings
 * must match the command's names exactly. Build feeds every builder test the same fixed further
 * arguments, so the cases differ only in their lines.
 */
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CreatePattern;
using CreatePattern.Core;
using Xunit;

namespace RalveTor.Tests.CreatePattern;

/// <summary>Create Pattern: from lines in a tile to the fill pattern, and the rules it rests on.</summary>
public class CreatePatternTests
{
    /// <summary>
    /// A name that no longer matches makes GetMethod return null, and the call then throws instead
    /// of running.
    /// </summary>
    private static object? Call(string method, params object?[] args) => typeof(CreatePatternCommand)
        .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    private static PatternResult Build(params PatternLine[] lines) => PatternBuilder.Build(lines, 1, 1, 0.001, 50, 0.03);

    [Fact]
    public void LinesInATile_BecomeADraftingPatternAtPaperSize()
    {
        var document = new Document();
        // The grid offsets of 0.1 expected below are the unit tile multiplied by the 0.1 passed to
        // ToFillPattern.
        var view = new ViewPlan(document) { Scale = 10 };
        document.ActiveView = view;
        var ui = new UIDocument(document);
        var curves = new[] { (0, 0.5, 1, 0.5), (0d, 0d, 1d, 1d), (0.5, 0, 0.5, 0.4) }
            .Select(c => new CurveElement(document, Line.CreateBound(new XYZ(c.Item1, c.Item2, 0), new XYZ(c.Item3, c.Item4, 0)), CurveElementType.DetailCurve) { OwnerViewId = view.Id })
            .ToList();

        // The picked corners lie near the line ends; the tile snaps onto them.
        ui.Selection.QueuePoint(new XYZ(0.02, -0.01, 0));
        ui.Selection.QueuePoint(new XYZ(0.99, 1.02, 0));
        // Slots 2 and 3 are PickTile's out parameters; MethodBase.Invoke writes out values back
        // into this array, which is why they are read from pick afterwards.
        object?[] pick = { ui, view, null, null };
        Assert.True((bool)Call("PickTile", pick)!);
        Assert.Null(view.SketchPlane); // the temporary work plane was rolled back
        XYZ first = (XYZ)pick[2]!, second = (XYZ)pick[3]!;

        // Lines maps the curves into tile coordinates measured from XYZ.Zero along the view's
        // right and up directions.
        var raw = (List<PatternLine>)Call("Lines", curves, XYZ.Zero, view.RightDirection, view.UpDirection)!;
        TileSnap.Snap(raw, first.X, first.Y, second.X, second.Y, out double minX, out double minY, out double maxX, out double maxY);
        Assert.Equal((0d, 0d, 1d, 1d), (minX, minY, maxX, maxY));

        // What the window returns: the default name and the drafting type.
        var name = (string)Call("DefaultName", document)!;
        // Three grids come out: the line at y = 0.5 at angle 0, the diagonal at π/4 and the
        // half-height vertical at π/2.
        PatternResult result = Build(raw.ToArray());
        using (var transaction = new Transaction(document, "t"))
        {
            transaction.Start();
            FillPatternElement.Create(document, (FillPattern)Call("ToFillPattern", name, true, result, 0.1)!);
            transaction.Commit();
        }

        FillPattern pattern = FillPatternElement.GetFillPatternElementByName(document, FillPatternTarget.Drafting, name).GetFillPattern();
        Assert.Equal(FillPatternHostOrientation.ToView, pattern.HostOrientation);
        // Traced at 0.1: the horizontal grid's origin V is 0.5 × 0.1 = 0.05 and the vertical's
        // origin U is 0.05. Diagonals repeat every 1/√2 across, giving 0.1/√2. The vertical dash
        // runs 0.4 of a 1 tile, so its segments are 0.04 on and 0.06 off, while the full-length
        // lines have no segments.
        var grids = pattern.GetFillGrids();
        Assert.Equal(new[] { 0, Math.PI / 4, Math.PI / 2 }, grids.Select(g => g.Angle), new Near());
        Assert.Equal(new[] { 0.1, 0.1 / Math.Sqrt(2), 0.1 }, grids.Select(g => g.Offset), new Near());
        Assert.Equal(new[] { 0, 0.05, 0, 0, 0.05, 0 }, grids.SelectMany(g => new[] { g.Origin.U, g.Origin.V }), new Near());
        Assert.Equal(new[] { 0, 0, 2 }, grids.Select(g => g.GetSegments().Count));
        Assert.Equal(new[] { 0.04, 0.06 }, grids[2].GetSegments(), new Near());
        // With the first name now taken, DefaultName must offer a different one.
        Assert.NotEqual(name, Call("DefaultName", document));
    }

    [Fact]
    public void Build_RejectsAnEmptyTile()
    {
        Assert.Throws<ArgumentException>(() => PatternBuilder.Build(new PatternLine[0], 0, 1, 0.001, 50, 0.01));
    }

    [Theory]
    [InlineData(0, 0, 0.0005, 0, (int)LineProblem.TooShort)]
    [InlineData(0, 0, 10, 6.18034, (int)LineProblem.AngleNotRepeating)] // golden slope: 21/34 is off by 0.0014 at the ends
    [InlineData(0, 0, 1, 0.02, (int)LineProblem.TooDense)] // repeats along (46, 1) at best: rows 1/46 apart
    public void Build_RejectsLines(double x1, double y1, double x2, double y2, int problem)
    {
        // The first line is always accepted, so the rejected one is reported under its index 1.
        PatternResult result = Build(new PatternLine(0, 0.5, 1, 0.5), new PatternLine(x1, y1, x2, y2));
        Assert.Single(result.Grids);
        Assert.Equal(new KeyValuePair<int, LineProblem>(1, (LineProblem)problem), Assert.Single(result.Rejected));
    }

    [Fact]
    public void Build_CountsADashOneTileAwayAsDuplicate_AndSnapsASlightlyTurnedLine()
    {
        // The second dash is the first moved by one whole tile in x and y, so it repeats the same
        // grid. The third rises only 0.0008 over 1.
        PatternResult result = Build(new PatternLine(0.1, 0.2, 0.5, 0.2), new PatternLine(1.1, 1.2, 1.5, 1.2),
            new PatternLine(0, 0.6, 1, 0.6008));
        Assert.Equal(2, result.Grids.Count);
        Assert.Equal(1, result.Duplicates);
        // Origin (0.1, 0.2), then 0.4 drawn and 0.6 gap, which makes up the tile length of 1.
        Assert.Equal(new[] { 0.1, 0.2, 0.4, 0.6 }, result.Grids[0].Segments.Prepend(result.Grids[0].OriginY).Prepend(result.Grids[0].OriginX), new Near());
        // The turned line lies on angle 0, its ends moved 0.0004 each, centred on its midpoint.
        Assert.Equal(1, result.Snapped);
        Assert.Equal(0.0004, result.MaxDeviation, 6);
        Assert.Equal((0d, 0.6004, 0), (result.Grids[1].Angle, Math.Round(result.Grids[1].OriginY, 9), result.Grids[1].Segments.Length));
    }

    [Fact]
    public void Bezout_GivesUnitDeterminant_ForEveryCoprimePair()
    {
        // A pair counts only when its gcd is 1; with b = 0 that leaves only a = 1, since Gcd(1, 0)
        // is 1.
        for (int b = 0; b <= 50; b++)
            for (int a = -50; a <= 50; a++)
            {
                if ((b == 0 && a <= 0) || Gcd(Math.Abs(a), b) != 1) continue;
                PatternBuilder.Bezout(a, b, out int x, out int y);
                Assert.True(a * y - b * x == 1, $"a={a} b={b}");
            }
    }

    [Fact]
    public void Dashes_StayInTheWindow_IncludeOnesStartingBefore_AndStopAtTheCap()
    {
        // Dashes of 0.4 every 1 along y = 0.5; the window starts inside the first dash.
        var grid = new PatternGrid(0, 0, 0.5, 1, 0, new[] { 0.4, 0.6 });
        // The window runs from x 0.2 to 2.9. The first dash 0–0.4 is clipped to 0.2–0.4, the
        // dashes starting at 1 and 2 fit whole, and the one at 3 lies outside. With a cap of 2
        // only two dashes are returned.
        var dashes = PatternPreview.Dashes(new[] { grid }, 0.2, 0, 2.9, 1, 100);
        Assert.Equal(new[] { 0.2, 0.4, 1, 1.4, 2, 2.4 }, dashes.SelectMany(d => new[] { d.StartX, d.EndX }), new Near());
        Assert.All(dashes, d => Assert.Equal((0.5, 0.5), (d.StartY, d.EndY)));
        Assert.Equal(2, PatternPreview.Dashes(new[] { grid }, 0.2, 0, 2.9, 1, 2).Count);
    }

    [Theory]
    [InlineData(0.02, -0.01, 0.99, 1.02, 0, 0, 1, 1)] // within 3 % of the diagonal
    [InlineData(0.99, 1.02, 0.02, -0.01, 0, 0, 1, 1)] // either pick order
    [InlineData(0.1, 0.1, 0.9, 0.9, 0.1, 0.1, 0.9, 0.9)] // no end close: the picks stay
    public void Snap_PullsTheTileOntoNearbyEnds(double x1, double y1, double x2, double y2,
        double minX, double minY, double maxX, double maxY)
    {
        var ends = new[] { new PatternLine(0, 0.5, 1, 0.5), new PatternLine(0.5, 0, 0.5, 1) };
        TileSnap.Snap(ends, x1, y1, x2, y2, out double a, out double b, out double c, out double d);
        Assert.Equal((minX, minY, maxX, maxY), (a, b, c, d));
    }

    /// <summary>
    /// Euclid's recursion; Gcd(x, 0) returns x.
    /// </summary>
    private static int Gcd(int x, int y) => y == 0 ? x : Gcd(y, x % y);

    /// <summary>
    /// Equal within 1e-9. GetHashCode returns 0 for every value, so hashing never separates values
    /// that Equals calls near.
    /// </summary>
    private sealed class Near : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-9;
        public int GetHashCode(double value) => 0;
    }
}
