/*
 * Fits a floor to a point cloud end to end. The floor is a 1 ft extrusion whose slab shape editor
 * is given its four top corners, and the cloud samples a sloping ground function every 0.25 ft.
 * ReadGround turns the visible clouds into a surface, which FitSlab uses inside a transaction to
 * add shape points and set their heights.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using SurfaceToPointCloud;

namespace RalveTor.Tests.SurfaceToPointCloud;

public class FitTests
{
    [Fact]
    public void FitSlabBringsAFloorsShapePointsToTheGroundOfTheCloud()
    {
        // A 40 ft by 30 ft floor, 1 ft thick with its top at 0, over ground sloping up from 0.5 ft.
        var document = new Document();
        var view = new View3D(document);
        var floor = new Floor(document);
        var loop = new CurveLoop();
        // The loop sits at z = −1 and is extruded 1 ft up, so the top face lies at 0 as the
        // corners added below assume.
        XYZ[] corners = [new XYZ(0, 0, -1), new XYZ(40, 0, -1), new XYZ(40, 30, -1), new XYZ(0, 30, -1)];
        for (var i = 0; i < 4; i++)
            loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        floor.SetGeometry(new GeometryElement([GeometryCreationUtilities.CreateExtrusionGeometry([loop], XYZ.BasisZ, 1)]));
        var editor = floor.GetSlabShapeEditor();
        foreach (var corner in corners)
            editor.AddCorner(new XYZ(corner.X, corner.Y, 0));

        // The ground rises 1 ft across the 40 ft in x and 0.3 ft across the 30 ft in y, starting
        // at 0.5 at the origin.
        Func<double, double, double> ground = (x, y) => 0.5 + x / 40 + y / 100;
        var points = new List<CloudPoint>();
        // The samples run from −6 to 46 in x and −6 to 36 in y, covering 6 ft beyond the floor on
        // every side.
        for (var x = -6.0; x <= 46; x += 0.25)
            for (var y = -6.0; y <= 36; y += 0.25)
                points.Add(new CloudPoint((float)x, (float)y, (float)ground(x, y), 0));
        _ = new PointCloudInstance(document, points);

        // As the command joins it, with the window's defaults and no progress window.
        var options = new FitOptions();
        // No progress window is passed, matching the comment above.
        var progress = new Progress(null, 1);
        var result = new FitResult(floor);
        var surface = SurfaceFitter.ReadGround(PointCloudReader.VisibleClouds(document, view), floor, options,
            new ReadStats(), progress);
        using (var transaction = new Transaction(document, "Fit"))
        {
            transaction.Start();
            SurfaceFitter.FitSlab(document, floor, surface, options, result, progress);
            Assert.Equal(TransactionStatus.Committed, transaction.Commit());
        }

        var vertices = editor.SlabShapeVertices.Cast<SlabShapeVertex>().ToList();
        Assert.Null(result.Failure);
        // Edge points must be added, and more points in total than on the edges alone.
        Assert.True(result.EdgePointsAdded > 0 && result.PointsAdded > result.EdgePointsAdded);
        Assert.Equal(vertices.Count, result.PointsSet);
        // Every vertex, corners included, must end within the fit tolerance of the ground function
        // at its own x and y.
        Assert.All(vertices, v => Assert.InRange(v.Position.Z - ground(v.Position.X, v.Position.Y),
            -options.Tolerance, options.Tolerance));
    }
}
