using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using CreateDuct;
using CreateDuct.Core;
using FitMember;
using FitMember.Core;
using RalveTor.Tests.FitMember;

namespace RalveTor.Tests.CreateDuct;

public class CreateDuctTests
{
    private const double Feet = 304.8;

    /// <summary>A duct outline 300 high.</summary>
    private static List<Point2> Rectangle(double width) => SectionOutline.Build(SectionShape.Rectangle, 300, width, null, null);

    /// <summary>
    /// The command after the gate, the setup window and each pair of picks: the cloud read, the
    /// axis fitted and cut at a size change, the section read, the size snapped to the project's
    /// sizes and the outline fitted as the result window does, then one duct per transaction.
    /// </summary>
    [Fact]
    public void DuctScanWhoseWidthStepsIsCutBeforeTheStepAndPlacedAsTwoDucts()
    {
        var document = new Document();
        var level = new Level(document, 0) { Name = "L1" };
        var system = new MechanicalSystemType(document) { Name = "Supply" };
        var type = new DuctType(document) { Name = "Rectangular", Shape = ConnectorProfileType.Rectangular };
        for (int size = 100; size <= 1000; size += 50)
            DuctSizeSettings.GetDuctSizeSettings(document)[DuctShape.Rectangular].AddSize(new MEPSize(size / Feet, size / Feet, size / Feet, true, true));
        // A duct 300 high along X at z = 3000 mm: 600 wide up to 3500 mm, then 400 wide.
        var cloud = new PointCloudInstance(document, MemberJobTests.Cloud(Rectangle(600), 3490, 20, (point, along) => new XYZ(along, point.X, 3000 + point.Y))
            .Concat(MemberJobTests.Cloud(Rectangle(400), 2500, 20, (point, along) => new XYZ(3500 + along, point.X, 3000 + point.Y))));
        var view = new View3D(document);
        var ducts = new List<Duct>();
        var cuts = new List<double?>();
        // The first picks span the step, which falls inside a bin along the axis; the next ones,
        // after "Create and next", the rest.
        foreach (var (from, to) in new[] { (180.0, 5800.0), (3500.0, 5800.0) })
        {
            Point3 first = new(from, 0, 3100), second = new(to, 0, 3100);
            var points = CloudReader.Read(cloud, view, new XYZ(from, 0, 3100) / Feet, new XYZ(to, 0, 3100) / Feet, 1500);
            var axis = AxisFitter.Fit(points, first, second, [], 1500, 1500, false)!;
            var change = DuctSizeChange.Find(axis.Points, axis.Length);
            cuts.Add(change);
            if (change != null) axis = axis.Until(change.Value, []);
            var section = SectionAnalyzer.Analyze(axis.Points.Select(point => point.Flat).ToList(), 1500, true);
            var profile = DuctSection.Profile(section.Shape);
            var sizes = DuctCatalog.Sizes(document, profile);
            double width = DuctSection.Nearest(sizes, section.Width), height = DuctSection.Nearest(sizes, section.Height);
            var fit = SectionFitter.Fit(axis.Points.Select(point => point.Flat).Where(point => !section.IsForeign(point)).ToList(),
                SectionOutline.Build(DuctSection.Shape(profile), height, width, null, null), section.Angle)!;
            var choice = DuctCatalog.Types(document).Single(item => item.Profile == profile);
            using var transaction = new Transaction(document, "Duct");
            transaction.Start();
            ducts.Add(DuctPlacer.Place(document, new DuctRequest(axis, fit, profile, width, height, choice.Id, system.Id, level.Id)));
            transaction.Commit();
        }

        Assert.Null(cuts[1]);
        var placed = ducts.Select(duct => (Line)((LocationCurve)duct.Location).Curve).ToList();
        // The first duct keeps to the old size: it ends at or before the step, never past it.
        Assert.True(placed[0].GetEndPoint(0).DistanceTo(new XYZ(180, 0, 3000) / Feet) < 1 / Feet);
        Assert.InRange(placed[0].GetEndPoint(1).X * Feet, 3000, 3500);
        Assert.True(placed[1].GetEndPoint(1).DistanceTo(new XYZ(5800, 0, 3000) / Feet) < 1 / Feet);
        Assert.Equal(new[] { (600.0, 300.0), (400.0, 300.0) }, ducts.Select(duct => (
            Math.Round(duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).AsDouble() * Feet, 6),
            Math.Round(duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).AsDouble() * Feet, 6))));
        Assert.All(ducts, duct => Assert.Equal(type.Id, duct.GetTypeId()));
    }

    [Theory]
    // A short stretch, and one without a change, give no cut.
    [InlineData(1500, 400, null)]
    [InlineData(4000, 400, null)]
    // A clean step at 2500 is cut where the window of bins that shows the new size begins, short
    // of the step, so the part before it is read from old-size points only.
    [InlineData(4000, 300, 2200.0)]
    public void DuctSizeChangeCutsWhereTheSectionSteps(double length, double after, double? expected)
    {
        var points = Enumerable.Range(0, (int)(length / 20)).SelectMany(step => MemberJobTests.Perimeter(Rectangle(step * 20 < 2500 ? 400 : after), 5)
            .Select(point => new SectionPoint(point.X, point.Y, step * 20))).ToList();

        Assert.Equal(expected, DuctSizeChange.Find(points, length));
    }

    [Fact]
    public void DuctSizesComeFromTheProjectListAndSnapToTheNearest()
    {
        var document = new Document();
        var round = DuctSizeSettings.GetDuctSizeSettings(document)[DuctShape.Round];
        foreach (var (size, listed) in new[] { (250, true), (100, true), (100, true), (150, false), (200, true) })
            round.AddSize(new MEPSize(size / Feet, size / Feet, size / Feet, listed, true));
        DuctSizeSettings.GetDuctSizeSettings(document)[DuctShape.Oval].AddSize(new MEPSize(300 / Feet, 0, 0, false, true));

        var sizes = DuctCatalog.Sizes(document, DuctProfile.Round);

        Assert.Equal(new[] { 100.0, 200, 250 }, sizes.Select(size => Math.Round(size, 6)));
        // Unmarked sizes are kept when none is marked for the lists; none at all passes the value through.
        Assert.Equal(300, DuctCatalog.Sizes(document, DuctProfile.Oval).Single(), 1e-6);
        Assert.Equal(190, DuctSection.Nearest(DuctCatalog.Sizes(document, DuctProfile.Rectangular), 190));
        Assert.Equal(200, DuctSection.Nearest(sizes, 170), 1e-6);
        // On a tie the size listed first wins.
        Assert.Equal(200, DuctSection.Nearest([200, 250], 225));
    }

    [Theory]
    [InlineData((int)SectionShape.Round, (int)DuctProfile.Round, (int)SectionShape.Round)]
    [InlineData((int)SectionShape.Oval, (int)DuctProfile.Oval, (int)SectionShape.Oval)]
    [InlineData((int)SectionShape.I, (int)DuctProfile.Rectangular, (int)SectionShape.Rectangle)]
    public void DuctSectionMapsShapesToProfiles(int shape, int profile, int back)
    {
        Assert.Equal((DuctProfile)profile, DuctSection.Profile((SectionShape)shape));
        Assert.Equal((SectionShape)back, DuctSection.Shape((DuctProfile)profile));
    }
}
