/*
 * Exercises the pipe and conduit tools on synthetic scans: Cylinder lays points on a cylinder
 * surface, Cloud wraps them in a point cloud with matching bounds, and ScannedPipe plus
 * PickSolveCreate run two queued picks through the picker, the straight solver and a
 * caller-supplied creator, then check the placed curve's axis and length. The other tests take
 * single pieces: slice sampling, circle fitting on a short arc, axis refinement, ray snapping,
 * pipe and conduit size tables and geometry helpers. Lengths are in feet, and Mm turns millimetres
 * into feet. PipeTypeHelper keeps cached sizes, so tests reset it before reading a type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using CreateConduit.Services;
using CreatePipe.Models;
using CreatePipe.Resources;
using CreatePipe.Services;
using S = CreatePipe.Localization.s;

namespace RalveTor.Tests.CreatePipe;

public class CreatePipeTests
{
    /// <summary>
    /// Feet per millimetre, since Revit's internal length unit is the foot: 100 * Mm is 100 mm in
    /// feet, and dividing by Mm turns feet back into millimetres.
    /// </summary>
    private const double Mm = 1 / 304.8;
    /// <summary>
    /// Every scanned cylinder starts here with its axis along X, so an axis on target keeps Y = 2
    /// and Z = 3, which the placement checks compare against.
    /// </summary>
    private static readonly XYZ AxisStart = new XYZ(1, 2, 3);

    /// <summary>Points about every 4 mm on the arc (degrees, around the axis) of a cylinder from start along the direction.</summary>
    private static List<XYZ> Cylinder(XYZ start, XYZ direction, double length, double radius, double fromDegrees = 0, double toDegrees = 360)
    {
        // u and v span the plane across the axis, so u·cos + v·sin walks the circle around it.
        GeometryUtil.CreatePerpendicularBasis(direction, out var u, out var v);
        var points = new List<XYZ>();
        double arc = (toDegrees - fromDegrees) * Math.PI / 180;
        // Counts come from the 4 mm spacing: a full turn at 57 mm radius gives (int)(2π·57/4) = 89
        // points per ring, and 4 ft (1219.2 mm) gives along = 304, so i runs 0..304 and yields 305
        // rings from start to start + direction * length.
        int around = (int)(arc * radius / (4 * Mm)), along = (int)(length / (4 * Mm));
        for (int i = 0; i <= along; i++)
            for (int j = 0; j < around; j++)
            {
                // The half-step offset keeps points off the arc's ends: on a 28° arc with 12
                // points per ring, the first sits about 1.2° past fromDegrees.
                double angle = fromDegrees * Math.PI / 180 + arc * (j + 0.5) / around;
                points.Add(start + direction * (length * i / along) + u * (radius * Math.Cos(angle)) + v * (radius * Math.Sin(angle)));
            }
        return points;
    }

    private static PointCloudInstance Cloud(Document document, List<XYZ> points)
    {
        var cloud = new PointCloudInstance(document, points.Select(p => new CloudPoint((float)p.X, (float)p.Y, (float)p.Z, 0)));
        // An empty list gets no bounding box, since LINQ Min and Max throw on an empty sequence; a
        // caller that needs bounds on an empty cloud sets them itself.
        if (points.Count > 0)
            cloud.SetBoundingBox(new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            });
        return cloud;
    }

    /// <summary>A 3D view over a scanned pipe of 57 mm radius along X, with two picks queued on its axis 3 ft apart.</summary>
    private static (Document, UIDocument, View3D, PointCloudInstance) ScannedPipe()
    {
        var document = new Document();
        var view = new View3D(document);
        var ui = new UIDocument(document) { ActiveView = view };
        // Four feet of 57 mm radius pipe runs from x = 1 to x = 5, so the picks at x = 1.5 and 4.5
        // fall inside the scanned stretch.
        var cloud = Cloud(document, Cylinder(AxisStart, XYZ.BasisX, 4, 57 * Mm));
        ui.Selection.QueuePoint(AxisStart + new XYZ(0.5, 0, 0));
        ui.Selection.QueuePoint(AxisStart + new XYZ(3.5, 0, 0));
        return (document, ui, view, cloud);
    }

    /// <summary>Picks as the command does, solves and hands the fit to the creator; the curve the creator placed.</summary>
    private static Line PickSolveCreate(UIDocument ui, View3D view, PointCloudInstance cloud, List<PipeSizeOption> sizes, Func<PipeFitResult, bool> create)
    {
        var picker = new SurfacePointPicker(ui, view, "Create", "first", "second", 20);
        // The solver gets the instance the picks landed on, returned by the picker, not the cloud
        // argument.
        var picks = picker.Pick(new[] { cloud.Id }, LengthUnitConverter.MmToFeet(168.3), out var instance);
        var fit = new StraightPipeSolver(ui.Document, view, 2000).Solve(instance, picks, sizes);
        Assert.True(fit.Success, fit.FailureReason);
        bool created = create(fit);
        // The picker learns whether creation succeeded before the asserts below can end the
        // method.
        picker.Finish(created);
        Assert.True(created);
        // Exactly one MEP curve must exist, whichever kind the creator placed, and both its ends
        // must lie within 1 mm of the scanned axis in Y and Z.
        var curve = Assert.Single(ui.Document.Elements.OfType<MEPCurve>());
        var line = (Line)((LocationCurve)curve.Location).Curve;
        foreach (var end in new[] { line.GetEndPoint(0), line.GetEndPoint(1) })
            Assert.True(Math.Abs(end.Y - AxisStart.Y) < 1 * Mm && Math.Abs(end.Z - AxisStart.Z) < 1 * Mm, end.ToString());
        // The line runs between the two picks, 3 ft apart, checked to three decimal places of a
        // foot.
        Assert.Equal(3, line.Length, 3);
        return line;
    }

    [Fact]
    public void TwoPicksOnAScannedPipePlaceOnePipeOnItsAxisAtTheNearestCatalogueSize()
    {
        var (document, ui, view, cloud) = ScannedPipe();
        var level = new Level(document, 0);
        var system = new PipingSystemType(document);
        var type = new PipeType(document);
        var segment = new PipeSegment(document);
        // Sizes as (nominal, outer) in mm: the scan's 114 mm outside diameter is nearest 114.3, so
        // the pipe takes nominal 100 rather than 80 or 150.
        foreach (var (nominal, outer) in new[] { (80.0, 88.9), (100.0, 114.3), (150.0, 168.3) })
            segment.AddSize(new MEPSize(nominal * Mm, nominal * Mm, outer * Mm, true, true));
        // The segment reaches the pipe type only through this routing preference rule, which is
        // where the size list is read from.
        type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(segment.Id, "Steel"));
        var settings = PipeCreationSettings.CreateAutomatic(type.Id, system.Id, level.Id);
        // Without the reset, sizes cached earlier could answer GetAvailableDiameters for this
        // document's type.
        PipeTypeHelper.ResetCache();

        var pipeIds = new List<ElementId>();
        // The fit is kept from the callback so the same solved fit can be created a second time
        // below.
        PipeFitResult? fitted = null;
        PickSolveCreate(ui, view, cloud, PipeTypeHelper.GetAvailableDiameters(document, type), fit =>
        {
            var result = new PipeCreator(document, settings).Create(fitted = fit);
            pipeIds.AddRange(result.PipeIds);
            return result.Success;
        });

        var pipe = (Pipe)document.GetElement(Assert.Single(pipeIds));
        // The diameter parameter carries the nominal 100 mm, not the 114.3 mm outside diameter
        // that matched the scan.
        Assert.Equal(100 * Mm, pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble(), 9);
        Assert.Equal(type.Id, pipe.GetTypeId());

        // An error at commit rolls the second pipe back: it is a failure with no pipe id.
        document.QueueFailure(new FailureMessageAccessor("Refused", FailureSeverity.Error, null, null));
        // The queued failure is raised at this create's commit, so nothing from it stays in the
        // document.
        var refused = new PipeCreator(document, settings).Create(fitted!);
        Assert.False(refused.Success);
        Assert.Empty(refused.PipeIds);
        Assert.Single(document.Elements.OfType<Pipe>());
    }

    [Fact]
    public void TwoPicksOnAScannedConduitPlaceOneConduitOnItsAxisAtTheNearestSizeOfItsStandard()
    {
        var (document, ui, view, cloud) = ScannedPipe();
        var level = new Level(document, 0);
        var type = new ConduitType(document);
        type.AddParameter(new Parameter(BuiltInParameter.RBS_CONDUIT_TYPE_STANDARD_PARAM, StorageType.String, "EMT"));
        var settings = ConduitSizeSettings.GetConduitSizeSettings(document);
        // Only the EMT sizes are offered; the scan's 114 mm matches the EMT size whose third value
        // is 114 mm, and the conduit takes its first value, 103 mm, as the diameter checked below.
        settings.AddSize("EMT", new ConduitSize(90 * Mm, 80 * Mm, 90 * Mm, 0, true, true));
        settings.AddSize("EMT", new ConduitSize(103 * Mm, 100 * Mm, 114 * Mm, 0, true, true));
        settings.AddSize("RMC", new ConduitSize(114 * Mm, 110 * Mm, 114.3 * Mm, 0, true, true));

        ElementId? conduitId = null;
        PickSolveCreate(ui, view, cloud, ConduitSizeTable.Of(document, type),
            fit => (conduitId = new ConduitCreator(document, type.Id, level.Id).Create(fit, out _)) != null);

        var conduit = (Conduit)document.GetElement(conduitId);
        Assert.Equal(103 * Mm, conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble(), 9);
        Assert.Equal(level.Id, conduit.LevelId);
    }

    [Fact]
    public void ASliceWithOnlyTwoModelCoordinatePointsLeavesTheSamplerTestingBothCoordinates()
    {
        // The cloud's points are in model coordinates though its transform moves them 50 ft away.
        var document = new Document();
        var points = Cylinder(AxisStart, XYZ.BasisX, 4, 57 * Mm);
        points.AddRange(new[] { new XYZ(20, 2, 3), new XYZ(20.01, 2, 3) });
        var cloud = Cloud(document, points);
        // Translating by 50 ft would put transformed points near x = 70, while the two strays lie
        // at x = 20 in model coordinates.
        cloud.SetTransform(Transform.CreateTranslation(new XYZ(50, 0, 0)));
        var sampler = new PointCloudSampler(new View3D(document));
        List<XYZ> Sample(XYZ center) => sampler.SampleOrientedSlice(cloud, center, XYZ.BasisX, 0.05, 0.5, 4 * Mm, 2000);

        // Exactly the two stray points, 0.01 ft apart at x = 20, come back from a slice there.
        Assert.Equal(2, Sample(new XYZ(20, 2, 3)).Count);
        Assert.NotEmpty(Sample(AxisStart + new XYZ(1, 0, 0)));
    }

    /// <summary>
    /// Each index names the one input that is withheld or spoiled, paired with the reason the
    /// solver must give.
    /// </summary>
    public static TheoryData<int, string> SolverFailures => new()
    {
        { 0, AppText.ErrSelectInstance },
        { 1, AppText.ErrPickBoth },
        { 2, AppText.ErrTooClose },
        { 3, AppText.ErrNoPoints },
    };

    [Theory]
    [MemberData(nameof(SolverFailures))]
    public void SolveGivesTheReasonWhenACloudPicksOrPointsAreMissing(int missing, string reason)
    {
        var document = new Document();
        var view = new View3D(document);
        // Only case 3 has points, shifted 5 ft in Y away from the picks; in cases 0 to 2 the cloud
        // is empty yet the expected reason concerns the instance or picks, so those checks come
        // before points are read.
        var cloud = Cloud(document, missing == 3 ? Cylinder(AxisStart + new XYZ(0, 5, 0), XYZ.BasisX, 4, 57 * Mm) : new List<XYZ>());
        var first = new PickedSurfacePoint { Point = AxisStart };
        var second = new PickedSurfacePoint { Point = AxisStart + new XYZ(missing == 2 ? 0.001 : 3, 0, 0) };
        var picks = missing == 1 ? new List<PickedSurfacePoint> { first } : new List<PickedSurfacePoint> { first, second };

        var fit = new StraightPipeSolver(document, view, 2000).Solve(missing == 0 ? null : cloud, picks, new List<PipeSizeOption>());

        Assert.False(fit.Success);
        Assert.Equal(reason, fit.FailureReason);
    }

    [Theory]
    [InlineData(100.0, true)]
    [InlineData(160.0, false)]
    public void CircleFitFindsAShortArcAndNeedsMoreArcWhenItsRadiusIsNoCatalogueSize(double preferredMm, bool found)
    {
        // A 28° arc of a 100 mm circle around the X axis, 1 ft long: 22° of arc are enough near a
        // catalogue radius, 35° elsewhere.
        var arc = Cylinder(AxisStart, XYZ.BasisX, 1, 100 * Mm, 1, 29);
        // The arc has (int)(0.4887 rad · 100 / 4) = 12 points per ring over 77 rings, so arc[5]
        // and arc[Count - 7] both take the sixth slot, on the first and last rings: same angle, 1
        // ft apart.
        var picks = new[] { arc[5], arc[arc.Count - 7] }.Select(p => new PickedSurfacePoint { Point = p }).ToList();

        // The preferred list holds one radius: 100 mm matches the scanned circle and 160 mm does
        // not; candidate radii are bounded to 20 to 200 mm.
        var fit = new CrossSectionCircleFitter().Fit(arc, picks, XYZ.BasisX, new[] { preferredMm * Mm },
            20 * Mm, 200 * Mm, 2 * Mm, 0.05, 17291);

        Assert.Equal(found, fit.Success);
        if (found)
        {
            // A found fit recovers the 100 mm radius and an axis within half a millimetre of the
            // true one in Y and Z.
            Assert.Equal(100 * Mm, fit.Radius, 3);
            Assert.True(Math.Abs(fit.AxisOrigin.Y - AxisStart.Y) < 0.5 * Mm && Math.Abs(fit.AxisOrigin.Z - AxisStart.Z) < 0.5 * Mm, fit.AxisOrigin.ToString());
        }
    }

    [Fact]
    public void CircleFitNamesWhatItsInputLacks()
    {
        var fitter = new CrossSectionCircleFitter();
        var cloud = Cylinder(AxisStart, XYZ.BasisX, 1, 50 * Mm);
        // From a valid set, a 50 mm cylinder with picks at both ends and the X axis, each check
        // below spoils one input.
        var picks = new[] { cloud[0], cloud[cloud.Count - 1] }.Select(p => new PickedSurfacePoint { Point = p }).ToList();
        string Reason(IList<XYZ> points, List<PickedSurfacePoint> given, XYZ axis, double minimum) =>
            fitter.Fit(points, given, axis, new double[0], minimum, 0.5, 2 * Mm, 0.05, 1).FailureReason;

        Assert.Equal(S.ErrCrossSectionNoCloudSupport, Reason(cloud.Take(19).ToList(), picks, XYZ.BasisX, 0.01));
        Assert.Equal(S.ErrCrossSectionMissingPicks, Reason(cloud, picks.Take(1).ToList(), XYZ.BasisX, 0.01));
        Assert.Equal(S.ErrCrossSectionInvalidAxis, Reason(cloud, picks, XYZ.Zero, 0.01));
        // A minimum of 0.6 ft above the 0.5 ft maximum makes the radius bounds invalid.
        Assert.Equal(S.ErrCrossSectionInvalidRadiusBounds, Reason(cloud, picks, XYZ.BasisX, 0.6));
    }

    [Fact]
    public void RefinerTurnsATiltedSeedOntoTheCylinderAndRejectsTooFewPointsOrPicksOffItsSurface()
    {
        // The true axis leans about 5.4° off X (atan √(0.08² + 0.05²) ≈ 0.094 rad), so the X seed
        // must be turned onto it.
        var direction = new XYZ(1, 0.08, 0.05).Normalize();
        var points = Cylinder(AxisStart, direction, 3, 50 * Mm);
        var picks = new List<XYZ> { points[10], points[points.Count - 10] };
        var refiner = new CylinderAxisRefiner();
        // The seed sits 0.02 ft (about 6 mm) off the axis in Y, along plain X, with 50 mm as the
        // starting radius and 40 and 60 mm as further candidates.
        CylinderAxisRefinement Refine(IList<XYZ> cloud, IList<XYZ> picked) => refiner.RefineBest(cloud, picked,
            AxisStart + new XYZ(0, 0.02, 0), XYZ.BasisX, 50 * Mm, new[] { 40 * Mm, 60 * Mm }, 20 * Mm, 100 * Mm, 2 * Mm, 10, 12);

        var refined = Refine(points, picks);

        Assert.True(refined.Success, refined.FailureReason);
        // The dot product of unit vectors above cos 0.1° means the direction lies within 0.1° of
        // the true axis.
        Assert.True(refined.AxisDirection.DotProduct(direction) > Math.Cos(0.1 * Math.PI / 180));
        Assert.Equal(50 * Mm, refined.Radius, 4);
        // Fifty-nine points are too few to refine, and a pick lifted 20 mm off the surface is
        // rejected.
        Assert.False(Refine(points.Take(59).ToList(), picks).Success);
        Assert.False(Refine(points, new List<XYZ> { picks[0], picks[1] + new XYZ(0, 0, 20 * Mm) }).Success);
    }

    [Fact]
    public void SnapTakesTheNearestPopulatedDepthAlongTheRayAndThrowsWithNoPoints()
    {
        var document = new Document();
        var view = new View3D(document) { ViewDirection = XYZ.BasisZ, Origin = new XYZ(0, 0, 10) };
        var ui = new UIDocument(document) { ActiveView = view };
        var patch = new List<XYZ>();
        // A 21 by 21 grid at 3 mm spacing, 60 mm square, centred on the origin.
        for (int i = -10; i <= 10; i++)
            for (int j = -10; j <= 10; j++)
                patch.Add(new XYZ(i * 3 * Mm, j * 3 * Mm, 0));
        // Two stray returns in front of the surface, the surface, and a second surface behind it.
        var points = new List<XYZ> { new XYZ(0, 0, 0.5), new XYZ(Mm, 0, 0.5) };
        points.AddRange(patch);
        points.AddRange(patch.Select(p => p - new XYZ(0, 0, 0.5)));

        // The strays at z = 0.5 lie 9.5 from the view origin, nearer than the patch, yet two
        // points are passed over for the dense patch at 10; its copy at z = −0.5 lies 10.5 away.
        var snapped = new PointCloudRaySnapper(ui, Cloud(document, points), 100 * Mm).Snap(XYZ.Zero);

        Assert.Equal(0, snapped.Point.GetLength(), 9);
        Assert.Equal(10, snapped.DepthAlongRay, 6);
        var empty = Cloud(document, new List<XYZ>());
        // Bounds are set by hand because Cloud leaves an empty list without any; with bounds but
        // no points, snapping throws.
        empty.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(-1, -1, -1), Max = new XYZ(1, 1, 1) });
        Assert.Throws<InvalidOperationException>(() => new PointCloudRaySnapper(ui, empty, 100 * Mm).Snap(XYZ.Zero));
    }

    [Theory]
    [InlineData(true, 100.0)]
    [InlineData(false, 125.0)]
    public void PipeTypeSizesAreMergedSortedAndMatchedByOuterOrNominalDiameter(bool byOuter, double nearestMm)
    {
        var document = new Document();
        var type = new PipeType(document);
        var first = new PipeSegment(document);
        first.AddSize(new MEPSize(125 * Mm, 125 * Mm, 141.3 * Mm, true, true));
        first.AddSize(new MEPSize(100 * Mm, 100 * Mm, 114.3 * Mm, true, true));
        var second = new PipeSegment(document);
        second.AddSize(new MEPSize(100 * Mm, 98 * Mm, 110 * Mm, true, true));
        foreach (var part in new Element[] { first, new Level(document, 0), second })
            type.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(part.Id, ""));
        PipeTypeHelper.ResetCache();

        var sizes = PipeTypeHelper.GetAvailableDiameters(document, type);

        // The two 100 mm entries merge and the list sorts ascending by nominal; the kept 100 mm
        // entry has the first segment's 114.3 outer diameter, not the second's 110.
        Assert.Equal(new[] { 100 * Mm, 125 * Mm }, sizes.Select(size => size.NominalDiameter));
        Assert.Equal(114.3 * Mm, sizes[0].OuterDiameter, 9);
        // For 120 mm by outer diameter, 114.3 is 5.7 away and 141.3 is 21.3, giving nominal 100;
        // by nominal, 125 is 5 away and 100 is 20, giving 125.
        Assert.Equal(nearestMm * Mm, PipeTypeHelper.GetNearestAvailableDiameter(document, type, 120 * Mm, byOuter), 9);
    }

    [Fact]
    public void ConduitSizesComeFromTheTypeStandardElseAllAndFromTheSizeListsWhereAnyIsListed()
    {
        var document = new Document();
        var settings = ConduitSizeSettings.GetConduitSizeSettings(document);
        settings.AddSize("EMT", new ConduitSize(50 * Mm, 48 * Mm, 54 * Mm, 0, true, true));
        settings.AddSize("EMT", new ConduitSize(20 * Mm, 19 * Mm, 23 * Mm, 0, true, true));
        settings.AddSize("EMT", new ConduitSize(30 * Mm, 29 * Mm, 33 * Mm, 0, false, true));
        settings.AddSize("RMC", new ConduitSize(20 * Mm, 18 * Mm, 26 * Mm, 0, false, true));
        settings.AddSize("RMC", new ConduitSize(40 * Mm, 38 * Mm, 48 * Mm, 0, false, true));
        double[] Nominal(string? standard)
        {
            var type = new ConduitType(document);
            if (standard != null)
                type.AddParameter(new Parameter(BuiltInParameter.RBS_CONDUIT_TYPE_STANDARD_PARAM, StorageType.String, standard));
            return ConduitSizeTable.Of(document, type).Select(size => Math.Round(size.NominalDiameter / Mm)).ToArray();
        }

        // "emt" reads the EMT rows, so standards match regardless of case; EMT drops its unlisted
        // 30 because other sizes are listed, RMC keeps both unlisted sizes since none is listed,
        // and with no standard all rows pool and only the listed 20 and 50 remain.
        Assert.Equal(new double[] { 20, 50 }, Nominal("emt"));
        Assert.Equal(new double[] { 20, 40 }, Nominal("RMC"));
        Assert.Equal(new double[] { 20, 50 }, Nominal(null));
    }

    [Fact]
    public void GeometryHelpersKeepTheirRules()
    {
        // Non-finite values are dropped before the median: 1, 2, 3, 4 leave 2.5, and with nothing
        // finite the result is NaN.
        Assert.Equal(2.5, GeometryUtil.Median(new[] { 4, double.NaN, 1, 3, double.PositiveInfinity, 2 }));
        Assert.True(double.IsNaN(GeometryUtil.Median(new[] { double.NaN })));
        Assert.Throws<ArgumentException>(() => GeometryUtil.Normalize(XYZ.Zero));
        foreach (var axis in new[] { new XYZ(1, 2, 0.5), new XYZ(0.1, 0, 1) })
        {
            GeometryUtil.CreatePerpendicularBasis(axis, out var u, out var v);
            Assert.Equal(0, u.DotProduct(axis), 9);
            Assert.Equal(0, v.DotProduct(axis), 9);
            Assert.Equal(0, u.DotProduct(v), 9);
            Assert.Equal(1, u.GetLength(), 9);
        }

        var fitted = new PipeAxis { Success = true, Origin = AxisStart, Direction = XYZ.BasisX };
        // A successful axis projects (4, 7, −1) to (4, 2, 3), the nearest point on the X line
        // through AxisStart.
        Assert.Equal(0, fitted.ProjectOntoAxis(new XYZ(4, 7, -1)).DistanceTo(new XYZ(4, 2, 3)), 9);
        var point = new XYZ(4, 7, -1);
        // An axis without Success set returns the same point object, not a projected copy.
        Assert.Same(point, new PipeAxis { Origin = AxisStart, Direction = XYZ.BasisX }.ProjectOntoAxis(point));
    }
}
