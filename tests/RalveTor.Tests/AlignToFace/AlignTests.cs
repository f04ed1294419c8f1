/*
 * These tests drive the align-to-face and section-box commands on documents built directly in
 * memory. Most tests set up a view, queue a pick or a window on the document's Selection, and call
 * the command's static Run. They then read back the view's orientation or section box.
 * PlanHeights.Measure, the turn helper SmallestTurn and the plan-only availability class are also
 * checked directly. The helpers PickOnTurnedInstance, Box and Model build the geometry, and
 * AssertSame compares points to within 1e-9.
 */
using AlignToFace;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RalveTor.Tests.AlignToFace;

public class AlignTests
{
    [Fact]
    public void AlignViewLooksIntoAFaceFacingX()
    {
        // The picked face of the turned 2 × 2 × 3 box faces +X and lies at x = 11, because the
        // instance sits at x = 10 and the box's half-width is 1.
        var (view, uiDocument) = PickOnTurnedInstance();

        Assert.Equal(Result.Succeeded, AlignViewCommand.Run(uiDocument));

        // Looking along the reversed normal, level, from the bounding-box diagonal (√17) out.
        var orientation = view.GetOrientation();
        AssertSame(new XYZ(-1, 0, 0), orientation.ForwardDirection);
        AssertSame(XYZ.BasisZ, orientation.UpDirection);
        // The eye stands back from the pick point (11, 5, 1.5) along +X by the box diagonal, √(2²
        // + 2² + 3²) = √17.
        AssertSame(new XYZ(11 + Math.Sqrt(17), 5, 1.5), orientation.EyePosition);
    }

    [Fact]
    public void AlignSectionBoxTurnsTheBoxTheSmallestWayToAFaceFacingX()
    {
        var (view, uiDocument) = PickOnTurnedInstance();
        using var transaction = new Transaction(view.Document, "Box");
        transaction.Start();
        // The box is turned 30° about Z. Its Min and Max are uneven in X (−5 to 7), so its own
        // centre is at local (1, 0, 0) and not at the transform origin.
        view.SetSectionBox(new BoundingBoxXYZ
        {
            Transform = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 6, new XYZ(3, 4, 0)),
            Min = new XYZ(-5, -5, -5),
            Max = new XYZ(7, 5, 5)
        });
        transaction.Commit();
        var before = view.GetSectionBox();

        Assert.Equal(Result.Succeeded, AlignSectionBoxCommand.Run(uiDocument));

        // Turned −30° about its own centre (1, 0, 0): same size, same centre, X along the face normal.
        var after = view.GetSectionBox();
        // The box's X axis starts at 30°, so the nearest side to the face normal (0°) is reached
        // by −30°, not by +60° to its Y side.
        AssertSame(XYZ.BasisX, after.Transform.BasisX);
        AssertSame(before.Min, after.Min);
        AssertSame(before.Max, after.Max);
        // Mapping the same local centre through both transforms shows the turn happened about the
        // box centre; a turn about the transform origin would move this point.
        AssertSame(before.Transform.OfPoint(new XYZ(1, 0, 0)), after.Transform.OfPoint(new XYZ(1, 0, 0)));
    }

    [Theory]
    [InlineData(true)] // a 3D view named as the command names its own is reused
    [InlineData(false)] // else one is made
    public void SectionBoxByWindowSpansTheElementsInTheWindow(bool existing)
    {
        var document = new Document();
        var plan = new ViewPlan(document);
        document.ActiveView = plan;
        var uiDocument = new UIDocument(document);
        // Only a three-dimensional view family type is registered; in the false case the command
        // has no existing 3D view to reuse.
        new ViewFamilyType(document, ViewFamily.ThreeDimensional);
        if (existing) new View3D(document) { Name = Strings.Plain3DName() };
        Model(document, Box(0, 0, -2, 2, 2, 1));
        Model(document, Box(4, 0, 0, 6, 2, 9));
        Model(document, Box(20, 20, -50, 22, 22, 50)); // outside the window
        // The window corners come max-first. The window spans x −1..7 and y −1..3, so the first
        // two boxes fall inside (z −2..9) and the third does not.
        uiDocument.Selection.QueueBox(new XYZ(7, 3, 0), new XYZ(-1, -1, 0));

        Assert.Equal(Result.Succeeded, SectionBoxByWindowCommand.Run(new UIApplication(uiDocument)));

        // The window across, the elements in it ± the 1 ft margin up and down, and the view made active.
        var view = Assert.Single(new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>());
        Assert.Equal(Strings.Plain3DName(), view.Name);
        var box = view.GetSectionBox();
        // z −2 less the 1 ft margin gives −3; z 9 plus the margin gives 10 at the top.
        AssertSame(new XYZ(-1, -1, -2 - 1), box.Transform.OfPoint(box.Min));
        AssertSame(new XYZ(7, 3, 9 + 1), box.Transform.OfPoint(box.Max));
        Assert.Same(view, uiDocument.ActiveView);
    }

    [Fact]
    public void PlanHeightsCountsOnlyVisibleBuiltModel()
    {
        var document = new Document();
        var plan = new ViewPlan(document);
        Model(document, Box(0, 0, 0, 1, 1, 3));
        var tall = Box(0, 0, -50, 1, 1, 50);
        Model(document, tall, BuiltInCategory.OST_SectionBox);
        Model(document, tall, BuiltInCategory.OST_Ceilings);
        Element[] excluded =
        [
            new Floor(document), new PointCloudInstance(document, []), new RevitLinkInstance(document),
            new ImportInstance(document), new SpatialElement(document), Model(document, tall)
        ];
        foreach (var element in excluded)
        {
            // Elements that have no category get Generic Model, so only their class can be what
            // keeps them out.
            element.Category ??= Category.GetCategory(document, BuiltInCategory.OST_GenericModel);
            element.SetGeometry(new GeometryElement([tall]));
        }
        // The last excluded element is a plain Generic Model that would otherwise count, so only
        // hiding it in the plan excludes it.
        plan.HideElements([excluded[^1].Id]);

        // The window runs −1..2 along the plan's X and Y basis, which covers the 0..1 footprint of
        // every box.
        var heights = PlanHeights.Measure(plan, -1, 2, -1, 2, XYZ.BasisX, XYZ.BasisY);

        Assert.Equal(0, heights.MinZ, 9);
        Assert.Equal(3, heights.MaxZ, 9);
    }

    [Theory]
    [InlineData(100, 1, 10)]
    [InlineData(50, 1, -40)]
    [InlineData(100, -1, -10)] // about the downward axis the sense is reversed
    public void SmallestTurnIsTheShortWayToAnyOfTheFourSides(double degrees, double axisZ, double expected)
    {
        var radians = degrees * Math.PI / 180;
        var target = new XYZ(Math.Cos(radians), Math.Sin(radians), 0);

        var turn = AlignSectionBoxCommand.SmallestTurn(XYZ.BasisX, target, new XYZ(0, 0, axisZ));

        Assert.Equal(expected, turn * 180 / Math.PI, 9);
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(false, true, false)] // a plan template
    [InlineData(true, false, false)] // a 3D view
    public void PlanViewAvailabilityEnablesTheWindowCommandInPlansOnly(bool threeD, bool template, bool expected)
    {
        var document = new Document();
        // Only a non-template plan view should enable the window command.
        document.ActiveView = threeD ? new View3D(document) : new ViewPlan(document) { IsTemplate = template };

        Assert.Equal(expected, new PlanViewAvailability().IsCommandAvailable(new UIApplication(document), new CategorySet()));
    }

    /// <summary>
    /// A 3D view, and a pick queued on a family instance turned a quarter turn about Z and moved
    /// to (10, 5): its face toward −Y in the family faces +X in the project.
    /// </summary>
    private static (View3D, UIDocument) PickOnTurnedInstance()
    {
        var document = new Document();
        var view = new View3D(document);
        document.ActiveView = view;
        var uiDocument = new UIDocument(document);
        var symbol = Box(-1, -1, 0, 1, 1, 3);
        // Multiply applies the rotation first and then the translation, so the local point (0, −1)
        // turns to (1, 0) and then moves to (11, 5).
        var placement = Transform.CreateTranslation(new XYZ(10, 5, 0))
            .Multiply(Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 2, XYZ.Zero));
        var instance = new FamilyInstance(document, null);
        instance.SetTransform(placement);
        instance.SetGeometry(new GeometryElement([new GeometryInstance(new GeometryElement([symbol]), placement)]));
        // The symbol face with normal −Y turns to +X under the quarter turn.
        var face = symbol.Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.Y < -0.9);
        uiDocument.Selection.QueuePick(new Reference(instance, face, new XYZ(11, 5, 1.5)));
        return (view, uiDocument);
    }

    /// <summary>
    /// The box is the rectangle at minZ extruded up by maxZ − minZ, so its faces are axis-aligned
    /// planes.
    /// </summary>
    private static Solid Box(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        var loop = new CurveLoop();
        XYZ[] corners = [new XYZ(minX, minY, minZ), new XYZ(maxX, minY, minZ), new XYZ(maxX, maxY, minZ), new XYZ(minX, maxY, minZ)];
        for (var i = 0; i < 4; i++)
            loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return GeometryCreationUtilities.CreateExtrusionGeometry([loop], XYZ.BasisZ, maxZ - minZ);
    }

    private static Element Model(Document document, Solid solid, BuiltInCategory category = BuiltInCategory.OST_GenericModel)
    {
        var element = new Element(document) { Category = Category.GetCategory(document, category) };
        element.SetGeometry(new GeometryElement([solid]));
        return element;
    }

    /// <summary>
    /// Points count as equal within 1e-9 ft, and the message shows both points.
    /// </summary>
    private static void AssertSame(XYZ expected, XYZ actual) => Assert.True(expected.DistanceTo(actual) < 1e-9, $"{expected} != {actual}");
}
