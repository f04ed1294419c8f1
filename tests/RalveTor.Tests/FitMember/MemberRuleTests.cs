/*
 * Checks the geometric rules that member fitting is built on, each on synthetic input whose true
 * answer is known. Clouds and outlines come from SectionOutline.Build, sampled by
 * MemberJobTests.Perimeter and placed along directions made from plan angles. The cases cover
 * fitting an axis through a cloud between two picked points and snapping that axis onto model or
 * grid axes. They also cover reading and fitting a cross-section, ranking catalogue sizes against
 * it, snapping its turn angle and closing gaps to nearby faces. The tests share no state.
 */
using FitMember.Core;

namespace RalveTor.Tests.FitMember;

/// <summary>The rules the member jobs rest on.</summary>
public class MemberRuleTests
{
    /// <summary>
    /// Radians per degree: multiplying converts degrees to radians, and dividing an Atan2 result by
    /// it gives degrees back.
    /// </summary>
    private const double Degree = Math.PI / 180;

    /// <summary>
    /// Unit direction at a plan angle from X. Its Z before normalizing is the rise per unit of run,
    /// so Plan(0, 0.004) climbs 0.004 per millimetre, the 8 mm over a 2000 mm half length that a
    /// snapping case relies on.
    /// </summary>
    private static Point3 Plan(double degrees, double rise = 0) =>
        new Point3(Math.Cos(degrees * Degree), Math.Sin(degrees * Degree), rise).Normalized();

    /// <summary>A 200 by 200 box along a direction from a start point, its outline every 20 mm.</summary>
    private static List<Point3> Box(Point3 direction, double length, Point3 offset)
    {
        // u is the horizontal sideways axis (Z cross the direction) and v completes the frame, so
        // for a direction along X, u is Y and v is Z. A vertical direction would make the cross
        // product zero, so these boxes must run along non-vertical directions.
        Point3 u = new Point3(0, 0, 1).Cross(direction).Normalized(), v = direction.Cross(u);
        var outline = SectionOutline.Build(SectionShape.Rectangle, 200, 200, null, null);
        // One outline ring per 20 mm step, with length / 20 truncated: 4200 gives 210 rings at 0
        // to 4180 mm. Outline X maps onto u and outline Y onto v, so the section is centred on the
        // line.
        return [.. Enumerable.Range(0, (int)(length / 20)).SelectMany(step => MemberJobTests.Perimeter(outline, 5)
            .Select(point => offset + direction * (step * 20) + u * point.X + v * point.Y))];
    }

    [Fact]
    public void AxisFitterFindsTheTiltKeepsTheMemberAndRefusesAShortChord()
    {
        // The member rises 150 mm over 4000 mm; the chord is picked level along its top.
        var direction = new Point3(4000, 0, 150).Normalized();
        // The member itself starts at the origin, and its top face lies 100 mm above its axis.
        var cloud = Box(direction, 4200, new Point3(0, 0, 0));
        // A pipe 400 mm below crosses the window.
        cloud.AddRange(Box(new Point3(0, 1, 0), 1400, new Point3(2000, -700, -400)));
        // The first pick sits on the top face, 300 mm along the axis.
        var first = direction * 300 + new Point3(0, 0, 100);
        // The second pick is level with the first, so 3600 mm on it lies about 135 mm below the
        // rising top face. The fitter has to take the tilt from the cloud, not from the chord.
        var second = first + new Point3(3600, 0, 0);

        var axis = AxisFitter.Fit(cloud, first, second, [], 700)!;

        // The true Z is 150 / sqrt(4000² + 150²), about 0.0375, while a level chord would give 0.
        Assert.Equal(direction.Z, axis.Direction.Z, 0.003);
        // Each kept point must lie inside these bounds. The member's 200 by 200 section fits them,
        // but the pipe, 400 mm below and up to 700 mm to the side, would leave them.
        Assert.All(axis.Points, point => Assert.True(Math.Abs(point.X) < 150 && Math.Abs(point.Y) < 250));
        // With the same fit, a window of 700 is not reached while one of 150 is.
        Assert.False(AxisFitter.ReachesWindow(axis, 700));
        Assert.True(AxisFitter.ReachesWindow(axis, 150));
        // A chord only 150 mm long, against a window of 700, gives no axis at all.
        Assert.Null(AxisFitter.Fit(cloud, first, first + new Point3(150, 0, 0), [], 700));
    }

    [Theory]
    // Upright within 10 mm over the half length: straight up, flagged as turned.
    [InlineData(0, 1000, null, null, 90.0, "vertical")]
    // Rising 8 mm over the half length: levelled; on X exactly, so not counted as turned.
    [InlineData(0, 0.004, null, null, 0.0, "level")]
    // 0.2 degrees off X shifts the end 7 mm: turned onto X.
    [InlineData(0.2, 0, null, null, 0.0, "parallel")]
    // 1 degree off X shifts it 35 mm: kept.
    [InlineData(1, 0, null, null, 1.0, "")]
    // A grid at 45 degrees adds its pair of axes.
    [InlineData(45.2, 0, 45.0, null, 45.0, "parallel")]
    // The extra axis is tried first.
    [InlineData(30.1, 0, 45.0, 30.0, 30.0, "parallel extra")]
    public void AxisSnapperSettlesOnTheModelAxesWithinTheShift(
        double degrees, double rise, double? grid, double? extra, double expected, string flags)
    {
        // Every case has a 4000 mm member and a 10 mm shift limit. With no grid the list is empty
        // and with no extra axis null is passed, yet the first four cases still settle on X or
        // straight up, so those axes are tried without being passed.
        var snap = AxisSnapper.Snap(Plan(degrees, rise), 4000, grid is { } g ? [Plan(g)] : [], 10, extra is { } e ? Plan(e) : null);

        // A vertical result is reported as 90 because the plan angle of a vertical direction
        // carries no meaning.
        double angle = snap.Vertical ? 90 : Math.Atan2(snap.Direction.Y, snap.Direction.X) / Degree;
        Assert.Equal(expected, angle, 1e-6);
        // Flags are joined in the fixed order vertical, level, parallel, extra, with unset ones
        // dropped. An empty string therefore expects none set, and "parallel extra" expects both.
        Assert.Equal(flags, string.Join(" ", new[] { snap.Vertical ? "vertical" : null, snap.Level ? "level" : null,
            snap.Parallel ? "parallel" : null, snap.AlongExtra ? "extra" : null }.Where(flag => flag != null)));
    }

    [Theory]
    [InlineData((int)SectionShape.I, false, (int)SectionShape.I, (int)FitConfidence.High, 150, 300, 8.0, null)]
    [InlineData((int)SectionShape.C, false, (int)SectionShape.C, (int)FitConfidence.High, 150, 300, 8.0, null)]
    [InlineData((int)SectionShape.T, false, (int)SectionShape.T, (int)FitConfidence.High, 150, 300, 8.0, null)]
    [InlineData((int)SectionShape.L, false, (int)SectionShape.L, (int)FitConfidence.Medium, 150, 300, 8.0, "error_two_open")]
    [InlineData((int)SectionShape.Rectangle, false, (int)SectionShape.Rectangle, (int)FitConfidence.High, 150, 300, null, null)]
    [InlineData((int)SectionShape.Round, false, (int)SectionShape.Round, (int)FitConfidence.High, 150, 150, null, null)]
    [InlineData((int)SectionShape.Oval, true, (int)SectionShape.Oval, (int)FitConfidence.High, 150, 300, null, null)]
    public void SectionAnalyzerReadsShapeSizeAndPlates(
        int shape, bool duct, int expected, int confidence, double width, double height, double? web, string? reason)
    {
        // Every shape is built 300 by 150 with plates 8 and 12 and is expected back as 150 wide
        // and 300 high. The round one comes back 150 both ways, and the plated open shapes report
        // a web of 8.
        var points = MemberJobTests.Perimeter(SectionOutline.Build((SectionShape)shape, 300, 150, 8, 12), 3);

        var section = SectionAnalyzer.Analyze(points, 700, duct);

        Assert.Equal((SectionShape)expected, section.Shape);
        Assert.Equal((FitConfidence)confidence, section.Confidence);
        Assert.Equal(width, section.Width, 5.0);
        Assert.Equal(height, section.Height, 5.0);
        // Closed shapes must report no web at all, not a web of zero.
        Assert.Equal(web is null, section.Web is null);
        if (web is { } plate) Assert.Equal(plate, section.Web!.Value, 1.0);
        // Reasons are compared through Localization.Get, so the test holds in any language. The
        // global:: prefix is needed because FitMember alone would name this test namespace.
        Assert.Equal(reason is null ? null : global::FitMember.Core.Localization.Get(reason), section.Reason);
    }

    [Fact]
    public void SectionAnalyzerGivesUnknownWithItsReasonForTooFewPoints()
    {
        // The same rectangle sampled with 40 rather than 3 leaves too few points for any shape.
        var section = SectionAnalyzer.Analyze(MemberJobTests.Perimeter(SectionOutline.Build(SectionShape.Rectangle, 300, 150, null, null), 40), 700);

        Assert.Equal(SectionShape.Unknown, section.Shape);
        Assert.Equal(global::FitMember.Core.Localization.Get("error_no_section"), section.Reason);
    }

    [Fact]
    public void SectionFitterFindsTheOffsetAndHoldsAWebCentre()
    {
        var outline = SectionOutline.Build(SectionShape.I, 300, 150, 8, 12);
        // The true placement is turned 0.01 and shifted by (20, -10).
        var points = MemberJobTests.Perimeter(outline, 5).Select(point => point.Rotated(0.01) + new Point2(20, -10)).ToList();

        // Fitted freely, the offset must come back within 0.5 mm, and the outline must lie on
        // average under 0.5 mm from the points.
        var fit = SectionFitter.Fit(points, outline, 0.01)!;
        // Holding a centre of (25, 0) pins the offset's X to exactly 25, although the points are
        // shifted by 20.
        var held = SectionFitter.Fit(points, outline, 0, new Point2(25, 0))!;

        Assert.Equal(20, fit.Offset.X, 0.5);
        Assert.Equal(-10, fit.Offset.Y, 0.5);
        Assert.True(fit.MeanDistance < 0.5);
        Assert.Equal(25, held.Offset.X, 1e-6);
    }

    /// <summary>
    /// Every section here carries a web of 8 and a flange of 12, which the ranking compares against
    /// catalogue plates.
    /// </summary>
    private static SectionResult Section(SectionShape shape, double width, double height, FitConfidence confidence = FitConfidence.High) =>
        new() { Shape = shape, Width = width, Height = height, Confidence = confidence, Web = 8, Flange = 12 };

    /// <summary>
    /// Height comes before width, and the one plate value is passed twice.
    /// </summary>
    private static TypeSize Size(string name, SectionShape shape, double height, double width, double? web = null) =>
        new(null, name, shape, height, width, web, web);

    [Fact]
    public void TypeMatcherRanksOwnShapeFirstSettlesTiesByPlatesAndPromotesACloseAlternative()
    {
        // The expected order is near, exact, big, box. The Rectangle comes last although its size
        // is exact, because the own shape ranks first. exact matches to the millimetre, but its
        // web of 14 lies further from 8 than near's 10 while near differs by only 3 mm of height.
        var ranked = TypeMatcher.Rank(Section(SectionShape.I, 150, 300), [
            Size("box", SectionShape.Rectangle, 300, 150), Size("big", SectionShape.I, 400, 200, 8),
            Size("exact", SectionShape.I, 300, 150, 14), Size("near", SectionShape.I, 303, 150, 10)]);
        // A Medium-confidence C with a Rectangle alternative: the rectangle is expected to rank
        // ahead of the C-shaped channel and to count as close.
        var open = Section(SectionShape.C, 150, 300, FitConfidence.Medium);
        open.Alternatives.Add(SectionShape.Rectangle);
        var promoted = TypeMatcher.Rank(open, [Size("channel", SectionShape.C, 500, 300), Size("box", SectionShape.Rectangle, 150, 300)]);
        // With WidthAtLeast the measured 150 is a lower bound, so the 220 wide size must rank
        // above the 125 one even though 125 is nearer.
        var bounded = Section(SectionShape.Rectangle, 150, 300);
        bounded.WidthAtLeast = true;
        var wider = TypeMatcher.Rank(bounded, [Size("narrow", SectionShape.Rectangle, 300, 125), Size("wide", SectionShape.Rectangle, 300, 220)]);

        Assert.Equal(new[] { "near", "exact", "big", "box" }, ranked.Select(match => match.Type.Name));
        Assert.Equal(new[] { "box", "channel" }, promoted.Select(match => match.Type.Name));
        Assert.True(TypeMatcher.IsClose(open, promoted[0]));
        // A High-confidence C with no alternatives does not count the same rectangle as close.
        Assert.False(TypeMatcher.IsClose(Section(SectionShape.C, 150, 300), promoted[0]));
        Assert.Equal(new[] { "wide", "narrow" }, wider.Select(match => match.Type.Name));
    }

    [Theory]
    [InlineData(89.4, 0, 0, 90)]
    [InlineData(88.5, 0, 0, 88.5)]
    // A 300 by 400 section turned 1.1 degrees moves its far faces 4.8 mm: snapped.
    [InlineData(1.1, 300, 400, 0)]
    [InlineData(3, 300, 400, 3)]
    public void CrossSectionAngleSnapsOnlyWhatCostsLittle(double degrees, double width, double height, double expected)
    {
        // Both sides are in radians. With no section size, 0.6 degrees off 90 snaps and 1.5
        // degrees off does not; a 300 by 400 section snaps at 1.1 degrees but not at 3.
        Assert.Equal(expected * Degree, CrossSectionAngle.Snap(degrees * Degree, width, height), 1e-9);
    }

    [Fact]
    public void CrossSectionAngleCandidatesAreTheQuarterTurnsOfTheAngleAndItsMirrorSmallestFirst()
    {
        double q = Math.PI / 2;
        // The pairs are ±0.3, ±(q − 0.3), ±(q + 0.3) and ±(2q − 0.3), of sizes about 0.3, 1.27,
        // 1.87 and 2.84, with the positive one of each pair first.
        var expected = new[] { 0.3, -0.3, q - 0.3, 0.3 - q, q + 0.3, -q - 0.3, 2 * q - 0.3, 0.3 - 2 * q };

        var candidates = CrossSectionAngle.Candidates(0.3);

        // The count is checked first because Zip stops at the shorter list and would hide extra or
        // missing candidates.
        Assert.Equal(expected.Length, candidates.Count);
        Assert.All(expected.Zip(candidates), pair => Assert.Equal(pair.First, pair.Second, 1e-9));
    }

    [Theory]
    [InlineData(50, 15, 20)]
    [InlineData(17, 15, 0)]
    [InlineData(0, 0, 0)]
    public void FaceSnapperClosesTheNearestGapsOncePerDirection(double tolerance, double sideways, double up)
    {
        // A beam 150 wide and 300 deep along X; faces given with normals towards it.
        var points = MemberJobTests.Perimeter(SectionOutline.Build(SectionShape.Rectangle, 300, 150, null, null), 10)
            .SelectMany(point => new[] { 0.0, 2000 }.Select(x => new Point3(x, point.X, point.Y))).ToList();
        // Each face has its point at (0, y, z), a normal, and a cover test that ignores its
        // argument and returns the flag.
        SnapFace Face(double y, double z, Point3 normal, bool covers = true) =>
            new(new Point3(0, y, z), normal, _ => covers, "face");
        // The beam spans y ±75 and z ±150, so the gaps are 20 above, 30 below, 15 towards +Y and 5
        // towards −Y, the last on a face that does not cover the beam. At a tolerance of 50 the
        // move is 15 sideways and 20 up, the nearer covering face on each axis. At 17 the 20 mm
        // gap is out of reach, and at 0 nothing moves.
        var faces = new[]
        {
            Face(0, 170, new Point3(0, 0, -1)), Face(0, -180, new Point3(0, 0, 1)),
            Face(90, 0, new Point3(0, -1, 0)), Face(-80, 0, new Point3(0, 1, 0), covers: false),
        };

        // The beam runs along X, and the assertion expects no move along it.
        var move = FaceSnapper.Snap(points, new Point3(1, 0, 0), faces, tolerance).Move;

        // Y and Z are rounded to six places so the whole move can be compared exactly as one
        // tuple.
        Assert.Equal((0.0, sideways, up), (move.X, Math.Round(move.Y, 6), Math.Round(move.Z, 6)));
    }
}
