/*
 * Runs the beam and column pipeline from a picked line to a placed member against synthetic point
 * clouds, and checks the section read, the type chosen and where the member lands. Cloud and
 * Perimeter build those clouds by sampling an outline at fixed spacing and repeating it along a
 * placement function; the duct tests reuse both. Type adds family types whose section sizes are
 * given in millimetres. Run chains reader, axis fitter, snapper, section analyzer, type ranking,
 * outline fitter and placer in that order, since each step consumes the previous one's result, and
 * wraps only the placement in a transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.DB.Structure.StructuralSections;
using FitMember;
using FitMember.Core;

namespace RalveTor.Tests.FitMember;

/// <summary>
/// The beam and column commands after the licence gate, the setup window and the two picks:
/// the cloud is read around the picked line, the axis fitted and snapped, the section read,
/// the loaded types ranked, the outline fitted as the result window does, and the member placed.
/// </summary>
public class MemberJobTests
{
    /// <summary>
    /// Millimetres per foot: test geometry is written in millimetres and divided by Feet before it
    /// reaches the API, which works in feet.
    /// </summary>
    internal const double Feet = 304.8;

    /// <summary>Points every 5 mm round an outline, repeated at each step along a line.</summary>
    internal static List<CloudPoint> Cloud(List<Point2> outline, double length, double step, Func<Point2, double, XYZ> place)
    {
        var points = new List<CloudPoint>();
        // Both ends are included; length 5000 at step 25 gives 201 rings.
        for (double along = 0; along <= length; along += step)
        {
            foreach (var point in Perimeter(outline, 5))
            {
                // The placement returns millimetres and is converted to feet, then narrowed to
                // float for CloudPoint.
                var model = place(point, along) / Feet;
                points.Add(new CloudPoint((float)model.X, (float)model.Y, (float)model.Z, 0));
            }
        }
        return points;
    }

    /// <summary>
    /// Each edge is walked, including the closing edge from the last corner back to the first
    /// through the modulo. Samples start at the edge's start and stop short of its end, which is
    /// the next edge's start, so corners are not doubled. A 300 edge at spacing 5 gives 60 points;
    /// an edge of zero length adds none.
    /// </summary>
    internal static List<Point2> Perimeter(List<Point2> outline, double spacing)
    {
        var points = new List<Point2>();
        for (int i = 0; i < outline.Count; i++)
        {
            Point2 a = outline[i], b = outline[(i + 1) % outline.Count];
            double length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            for (double s = 0; s < length; s += spacing) points.Add(a + (b - a) * (s / length));
        }
        return points;
    }

    private static FamilySymbol Type(Family family, string name, int shape, double height, double width, double web, double flange)
    {
        var type = new FamilySymbol(family.Document, family) { Name = name };
        type.SetStructuralSection(new StructuralSection((StructuralSectionShape)shape));
        // Dimensions arrive in millimetres and are stored in feet.
        type.AddParameter(new Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, StorageType.Double, height / Feet));
        type.AddParameter(new Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, StorageType.Double, width / Feet));
        type.AddParameter(new Parameter(BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS, StorageType.Double, web / Feet));
        type.AddParameter(new Parameter(BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS, StorageType.Double, flange / Feet));
        return type;
    }

    /// <summary>What MemberCommand runs from its picks to its transaction.</summary>
    private static (SectionResult Section, FamilySymbol Type, FamilyInstance Member) Run(
        Document document, PointCloudInstance cloud, Level level, bool column, Point3 first, Point3 second)
    {
        var view = new View3D(document);
        var grids = new List<Point3>();
        var points = CloudReader.Read(cloud, view, new XYZ(first.X, first.Y, first.Z) / Feet, new XYZ(second.X, second.Y, second.Z) / Feet, 700);
        var raw = AxisFitter.Fit(points, first, second, grids, 700, double.PositiveInfinity, true)!;
        // A column is forced vertical; a beam is snapped against the grids list that the axis
        // fitter filled.
        var axis = column ? raw.WithSnap(AxisSnapper.Vertical(raw.Direction))
            : raw.WithSnap(AxisSnapper.Snap(raw.Direction, raw.Length, grids, 10, null));
        var section = SectionAnalyzer.Analyze(axis.Points.Select(point => point.Flat).ToList(), 700, false);
        // The first entry of the ranking is taken, so the catalogue must hold at least one type.
        var best = TypeMatcher.Rank(section, TypeCatalog.Read(document, column, level))[0].Type;
        // Points the section marks as foreign are left out before the chosen outline is fitted.
        var flat = axis.Points.Select(point => point.Flat).Where(point => !section.IsForeign(point)).ToList();
        var fit = SectionFitter.Fit(flat, SectionOutline.Build(best.Shape, best.Height, best.Width, best.Web, best.Flange),
            CrossSectionAngle.Snap(section.Angle, best.Width, best.Height), section.WebCenter)!;
        using var transaction = new Transaction(document, "Member");
        transaction.Start();
        var member = MemberPlacer.Place(document, new PlaceRequest(axis, fit, (FamilySymbol)best.Tag!, level, column,
            new Dictionary<string, double>(), 0));
        transaction.Commit();
        return (section, (FamilySymbol)best.Tag!, member);
    }

    [Fact]
    public void BeamFromAnIBeamScanIsPlacedAlongItsAxisWithTheMatchingType()
    {
        var document = new Document();
        var level = new Level(document, 0) { Name = "L1" };
        var family = new Family(document) { Name = "H", Category = Category.GetCategory(document, BuiltInCategory.OST_StructuralFraming) };
        // Two distractors differ in size and one matches the size with another shape, so the
        // choice must depend on both size and shape.
        Type(family, "200x100", 6, 200, 100, 6, 9);
        var match = Type(family, "300x150", 6, 300, 150, 8, 12);
        Type(family, "400x200", 6, 400, 200, 9, 14);
        Type(family, "300x150 box", 2, 300, 150, 0, 0);
        // An I section 300 high and 150 wide along X, its centre line at z = 3000 mm.
        var cloud = new PointCloudInstance(document, Cloud(SectionOutline.Build(SectionShape.I, 300, 150, 8, 12), 5000, 25,
            (point, along) => new XYZ(along, point.X, 3000 + point.Y)));

        // Both picks lie on the top flange.
        var (section, type, beam) = Run(document, cloud, level, false, new Point3(500, 0, 3150), new Point3(4500, 0, 3150));

        Assert.Equal(SectionShape.I, section.Shape);
        Assert.Equal(150, section.Width, 5.0);
        Assert.Equal(300, section.Height, 5.0);
        Assert.Same(match, type);
        var line = ((LocationCurve)beam.Location).Curve;
        // The picks lay on the top flange at z 3150, but the ends sit on the centre line at 3000,
        // within 2 mm.
        Assert.True(line.GetEndPoint(0).DistanceTo(new XYZ(500, 0, 3000) / Feet) < 2 / Feet);
        Assert.True(line.GetEndPoint(1).DistanceTo(new XYZ(4500, 0, 3000) / Feet) < 2 / Feet);
        Assert.Equal(match.Id, beam.GetTypeId());
        // The temporary instances TypeCatalog may place are rolled back: only the beam is left.
        Assert.Single(new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)));
    }

    [Fact]
    public void ColumnFromARectangularScanStandsOnItsLevelWithTheMatchingType()
    {
        var document = new Document();
        var level = new Level(document, 0) { Name = "L1" };
        var upper = new Level(document, 2000 / Feet) { Name = "L2" };
        var family = new Family(document) { Name = "RC", Category = Category.GetCategory(document, BuiltInCategory.OST_StructuralColumns) };
        Type(family, "300x300", 2, 300, 300, 0, 0);
        var match = Type(family, "300x400", 2, 300, 400, 0, 0);
        Type(family, "500x500", 2, 500, 500, 0, 0);
        // A column 400 along X and 300 along Y standing at (2000, 1000) from z = 0 to 3000 mm.
        var cloud = new PointCloudInstance(document, Cloud(SectionOutline.Build(SectionShape.Rectangle, 300, 400, null, null), 3000, 25,
            (point, along) => new XYZ(2000 + point.X, 1000 + point.Y, along)));

        // Both picks lie on the face towards -Y.
        var (section, type, column) = Run(document, cloud, level, true, new Point3(2000, 850, 300), new Point3(2000, 850, 2700));

        Assert.Equal(SectionShape.Rectangle, section.Shape);
        // Sorted, so the check does not depend on which side is reported as width, and rounded to
        // the nearest 5 mm.
        Assert.Equal(new[] { 300.0, 400.0 }, new[] { section.Width, section.Height }.Order().Select(value => Math.Round(value / 5) * 5));
        Assert.Same(match, type);
        // The point lies at the section centre at the base level, not on the picked face at y 850,
        // which is 150 short of the centre.
        Assert.True(((LocationPoint)column.Location).Point.DistanceTo(new XYZ(2000, 1000, 0) / Feet) < 2 / Feet);
        // The picks run from 300 to 2700. The base offset is 300, and the top is L2 at 2000 plus
        // 700.
        Assert.Equal(300, column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM).AsDouble() * Feet, 1.0);
        Assert.Equal(upper.Id, column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).AsElementId());
        Assert.Equal(700, column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM).AsDouble() * Feet, 1.0);
    }
}
