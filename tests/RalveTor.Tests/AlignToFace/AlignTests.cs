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
        var (_, uiDocument) = PickOnTurnedInstance();

        var face = FacePicker.Pick(uiDocument, "Pick");

        // The command looks along the reversed normal.
        AssertSame(new XYZ(-1, 0, 0), face.Normal.Negate());
        AssertSame(new XYZ(11, 5, 1.5), face.Point);
    }

    [Fact]
    public void AlignSectionBoxTurnsTheBoxTheSmallestWayToAFaceFacingX()
    {
        var (view, uiDocument) = PickOnTurnedInstance();
        using (var transaction = new Transaction(view.Document, "Box"))
        {
            transaction.Start();
            view.SetSectionBox(new BoundingBoxXYZ
            {
                Transform = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 6, XYZ.Zero),
                Min = new XYZ(-5, -5, -5),
                Max = new XYZ(5, 5, 5)
            });
            transaction.Commit();
        }

        // As the command does after the pick: the normal's horizontal part, then the turn.
        var face = FacePicker.Pick(uiDocument, "Pick");
        var frame = view.GetSectionBox().Transform;
        var up = frame.BasisZ.Normalize();
        var horizontal = face.Normal - up.Multiply(face.Normal.DotProduct(up));
        var angle = AlignSectionBoxCommand.SmallestTurn(frame.BasisX.Normalize(), horizontal.Normalize(), up);

        Assert.Equal(-Math.PI / 6, angle, 9);
        AssertSame(XYZ.BasisX, Transform.CreateRotationAtPoint(up, angle, XYZ.Zero).Multiply(frame).BasisX);
    }

    [Fact]
    public void SectionBoxByWindowSpansTheElementsInTheWindow()
    {
        var document = new Document();
        var plan = new ViewPlan(document);
        document.ActiveView = plan;
        var uiDocument = new UIDocument(document);
        Model(document, Box(0, 0, -2, 2, 2, 1));
        Model(document, Box(4, 0, 0, 6, 2, 9));
        Model(document, Box(20, 20, -50, 22, 22, 50)); // outside the window
        uiDocument.Selection.QueueBox(new XYZ(7, 3, 0), new XYZ(-1, -1, 0));

        var box = uiDocument.Selection.PickBox(PickBoxStyle.Directional, "Window");
        var heights = PlanHeights.Measure(plan, Math.Min(box.Min.X, box.Max.X), Math.Max(box.Min.X, box.Max.X),
            Math.Min(box.Min.Y, box.Max.Y), Math.Max(box.Min.Y, box.Max.Y), XYZ.BasisX, XYZ.BasisY);

        Assert.Equal(-2, heights.MinZ, 9);
        Assert.Equal(9, heights.MaxZ, 9);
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
            element.Category ??= Category.GetCategory(document, BuiltInCategory.OST_GenericModel);
            element.SetGeometry(new GeometryElement([tall]));
        }
        plan.HideElements([excluded[^1].Id]);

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

    [Fact]
    public void WindowExtentsAreEmptyUntilTheFirstHeight()
    {
        var extents = new WindowExtents();
        Assert.True(extents.IsEmpty);

        extents.Add(3);
        extents.Add(-1);

        Assert.False(extents.IsEmpty);
        Assert.Equal(-1, extents.MinZ);
        Assert.Equal(3, extents.MaxZ);
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(false, true, false)] // a plan template
    [InlineData(true, false, false)] // a 3D view
    public void PlanViewAvailabilityEnablesTheWindowCommandInPlansOnly(bool threeD, bool template, bool expected)
    {
        var document = new Document();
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
        var placement = Transform.CreateTranslation(new XYZ(10, 5, 0))
            .Multiply(Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 2, XYZ.Zero));
        var instance = new FamilyInstance(document, null);
        instance.SetTransform(placement);
        instance.SetGeometry(new GeometryElement([new GeometryInstance(new GeometryElement([symbol]), placement)]));
        var face = symbol.Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.Y < -0.9);
        uiDocument.Selection.QueuePick(new Reference(instance, face, new XYZ(11, 5, 1.5)));
        return (view, uiDocument);
    }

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

    private static void AssertSame(XYZ expected, XYZ actual) => Assert.True(expected.DistanceTo(actual) < 1e-9, $"{expected} != {actual}");
}
