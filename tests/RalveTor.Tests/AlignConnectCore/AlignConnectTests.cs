/*
 * Tests for aligning one pipe onto another and joining them with an elbow. Each test builds a
 * Model: a document with one pipe type, three pipe-fitting families and two pipes. AxisGeometry
 * then turns the two pipe axes and two pick points into a list of AngleOption, whose Plan is
 * handed to AlignConnector.Execute or to a PreviewSession. The tests also call AxisGeometry's
 * helpers directly, and they drive AlignConnectCommand through a queued selection. After each step
 * the assertions read the document again: the pipe endpoints, the fitting instances and their
 * types, and the connector links.
 */
using AlignConnect;
using AlignConnect.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RalveTor.Tests.AlignConnectCore;

public class AlignConnectTests
{
    /// <summary>
    /// Two pipes of a type whose routing elbow is "Standard"; a second elbow "Long radius" and a
    /// tee are loaded as pipe fittings too.
    /// </summary>
    private sealed class Model
    {
        public Model(XYZ a0, XYZ a1, XYZ b0, XYZ b1)
        {
            // The pipe type is created first, and PipeTypeId is assigned before Pipe() runs,
            // because Pipe() reads PipeTypeId; swapping these steps would give the pipes an unset
            // type id.
            var pipeType = new PipeType(Document) { Name = "Steel" };
            Routing = Fitting("Standard", 5);
            Other = Fitting("Long radius", 5);
            Fitting("Tee", 6);
            // Only the Standard elbow is placed in the routing rule, with an empty criterion
            // string, so Routing is the type the connector and preview are expected to choose by
            // default, and Other is a second elbow that is not preferred.
            pipeType.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(Routing.Id, string.Empty));
            PipeTypeId = pipeType.Id;
            First = Pipe(a0, a1);
            Second = Pipe(b0, b1);
        }

        public Document Document { get; } = new Document();

        public ElementId PipeTypeId { get; }

        public FamilySymbol Routing { get; }

        public FamilySymbol Other { get; }

        public Pipe First { get; }

        public Pipe Second { get; }

        /// <summary>
        /// The document is queried anew on each read, so a rollback or cancel shows up as a shorter
        /// list.
        /// </summary>
        public List<FamilyInstance> Fittings => Document.Elements.OfType<FamilyInstance>().ToList();

        /// <summary>The options built from the two axes and the picks.</summary>
        public List<AngleOption> Options(XYZ pick1, XYZ pick2)
        {
            Line axis1 = AlignConnector.GetAxis(First);
            Line axis2 = AlignConnector.GetAxis(Second);
            // The angle tolerance is 0.1 rad and the length tolerance comes from the host
            // application. A non-null error fails the test here, so the callers only ever get a
            // successfully built list.
            string error = AxisGeometry.TryBuildOptions(axis1.GetEndPoint(0), axis1.GetEndPoint(1), axis2.GetEndPoint(0), axis2.GetEndPoint(1),
                pick1, pick2, 0.1, Document.Application.ShortCurveTolerance, out List<AngleOption> options);
            Assert.Null(error);
            return options;
        }

        private Pipe Pipe(XYZ start, XYZ end)
        {
            var pipe = new Pipe(Document) { Location = new LocationCurve(Line.CreateBound(start, end)) };
            pipe.SetTypeId(PipeTypeId);
            return pipe;
        }

        private FamilySymbol Fitting(string name, int partType)
        {
            // The tee differs from the two elbows only in its name and in its part-type value (6
            // against 5).
            var family = new Family(Document) { Name = name, Category = Category.GetCategory(Document, BuiltInCategory.OST_PipeFitting) };
            family.AddParameter(new Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE, StorageType.Integer, partType));
            return new FamilySymbol(Document, family) { Name = name };
        }
    }

    private static XYZ P(double x, double y, double z = 0) => new XYZ(x, y, z);

    /// <summary>
    /// Points must match to 1e-9 feet, so the expected coordinates have to be exact results, not
    /// rounded ones.
    /// </summary>
    private static bool Near(XYZ a, XYZ b) => a.DistanceTo(b) < 1e-9;

    private static void AssertLine(MEPCurve curve, XYZ start, XYZ end)
    {
        Curve line = ((LocationCurve)curve.Location).Curve;
        // The start and end are compared in order, so a reversed line fails. The message prints
        // the actual endpoints.
        Assert.True(Near(line.GetEndPoint(0), start) && Near(line.GetEndPoint(1), end),
            $"{line.GetEndPoint(0)} - {line.GetEndPoint(1)}");
    }

    [Fact]
    public void TurnsTheSecondPipeOntoTheFirstAndConnectsThemWithTheElbow()
    {
        // At right angles, one foot apart in height; the picks keep the start of the first pipe
        // and the far part of the second.
        var model = new Model(P(0, 0), P(10, 0), P(5, -2, 1), P(5, 10, 1));
        // The axes come closest at (5,0,0) on the first pipe and (5,0,1) on the second. The pick
        // at x=2 keeps the first pipe's start, and the pick at y=8 keeps the second pipe's far end
        // (5,10,1).
        AngleOption option = model.Options(P(2, 0), P(5, 8, 1))[0];

        ConnectResult result = AlignConnector.Execute(model.Document, model.First, model.Second, option.Plan, model.Routing.Id);

        Assert.Null(result.Error);
        Assert.Equal("Standard", result.FittingTypeName);
        // The first pipe loses 5 ft, from x=10 back to the corner at x=5. The second pipe keeps
        // (5,10,1) and drops its other end onto the corner (5,0,0).
        AssertLine(model.First, P(0, 0), P(5, 0));
        AssertLine(model.Second, P(5, 0), P(5, 10, 1));
        Assert.Equal(5, option.Plan.Trimmed1, 9);
        FamilyInstance elbow = Assert.Single(model.Fittings);
        Assert.Equal(result.FittingId, elbow.Id);
        Assert.True(Near(((LocationPoint)elbow.Location).Point, P(5, 0)));
        var joined = elbow.MEPModel.ConnectorManager.Connectors.Cast<Connector>()
            .SelectMany(connector => connector.AllRefs.Cast<Connector>()).Select(connector => connector.Owner.Id);
        Assert.Equal(new[] { model.First.Id, model.Second.Id }, joined.Order());
    }

    [Theory]
    [InlineData(FailureSeverity.Warning)]
    [InlineData(FailureSeverity.Error)]
    public void HostErrorsRollTheConnectionBackAndWarningsDoNot(FailureSeverity severity)
    {
        var model = new Model(P(0, 0), P(10, 0), P(5, -2, 1), P(5, 10, 1));
        AngleOption option = model.Options(P(2, 0), P(5, 8, 1))[0];
        // The queued failure is reported during the connection; only Error severity is expected to
        // undo the trim and the elbow.
        model.Document.QueueFailure(new FailureMessageAccessor("Elbow too small", severity, null, null));

        ConnectResult result = AlignConnector.Execute(model.Document, model.First, model.Second, option.Plan, model.Routing.Id);

        bool failed = severity == FailureSeverity.Error;
        Assert.Equal(failed ? "Elbow too small" : null, result.Error);
        Assert.Equal(failed, result.FittingId == null);
        Assert.Equal(failed ? 0 : 1, model.Fittings.Count);
        AssertLine(model.Second, failed ? P(5, -2, 1) : P(5, 0), P(5, 10, 1));
    }

    [Fact]
    public void PickingOnePipeTwiceIsRefusedAndLeavesThePipesOwnColours()
    {
        var model = new Model(P(0, 0), P(10, 0), P(5, -2, 1), P(5, 10, 1));
        var view = new View3D(model.Document);
        var ui = new UIDocument(model.Document) { ActiveView = view };
        ui.Selection.QueuePick(new Reference(model.First, null, P(2, 0)));
        ui.Selection.QueuePick(new Reference(model.First, null, P(8, 0)));

        // Both picks land on the first pipe, so the command cancels before anything changes.
        Assert.Equal(Result.Cancelled, AlignConnectCommand.Run(new ExternalCommandData(new UIApplication(ui))));

        // The pipe had no overrides of its own: none are left, not the highlight's colours.
        Assert.False(view.GetElementOverrides(model.First.Id).ProjectionLineColor.IsValid);
        AssertLine(model.First, P(0, 0), P(10, 0));
    }

    [Fact]
    public void ClosestPointsFollowTheWorkedExampleAndRefuseNearParallelLines()
    {
        double tolerance = 0.1;

        // A line along X at height 1 and a line along Y through (5,0,0) meet closest at (5,0,1)
        // and (5,0,0).
        Assert.True(AxisGeometry.TryClosestPoints(P(0, 0, 1), XYZ.BasisX, P(5, 0), XYZ.BasisY, tolerance, out XYZ on1, out XYZ on2));
        Assert.True(Near(on1, P(5, 0, 1)) && Near(on2, P(5, 0)), $"{on1} {on2}");

        // Three degrees apart is within a tolerance of 0.1 rad.
        XYZ nearlyX = P(Math.Cos(Math.PI / 60), Math.Sin(Math.PI / 60));
        // The angle π/60 is 3°, about 0.052 rad, which is below the 0.1 tolerance, so the axes
        // count as parallel.
        Assert.False(AxisGeometry.TryClosestPoints(P(0, 0, 1), XYZ.BasisX, P(5, 0), nearlyX, tolerance, out _, out _));
    }

    [Theory]
    [InlineData(0, 1, 10, 1, "err.axis.parallel")]
    [InlineData(5, 0, 5, 0.001, "err.axis.no_orthogonal")]
    public void LinesWithoutACornerGiveTheirError(double x0, double y0, double x1, double y1, string key)
    {
        // Case one is a line parallel to the first. Case two is a perpendicular segment only 0.001
        // long, shorter than the 0.0026 length tolerance passed here, and it expects the
        // no_orthogonal key instead.
        string error = AxisGeometry.TryBuildOptions(P(0, 0), P(10, 0), P(x0, y0), P(x1, y1), null, null,
            0.1, 0.0026, out List<AngleOption> options);

        Assert.Equal(AlignConnect.Strings.T(key), error);
        Assert.Empty(options);
    }

    [Fact]
    public void OptionsRunFromTheSmallestRotationAndStopAtTheStartOfTheFirstLine()
    {
        // A second pipe in the plane, square to the first: the free corner and 90° turn it by
        // nothing, every smaller bend turns it further; 11.25° would need a corner past the start.
        var model = new Model(P(-20, 0), P(10, 0), P(5, 2), P(5, 10));

        var options = model.Options(P(-15, 0), P(5, 8));

        // Each rotation is 90° minus its bend.
        Assert.Equal(new[] { 90, 90, 60, 45, 30, 22.5 }, options.Select(option => Math.Round(option.Plan.BendAngle * 180 / Math.PI, 6)));
        Assert.Equal(new[] { 0, 0, 30, 45, 60, 67.5 }, options.Select(option => Math.Round(option.Plan.Rotation2 * 180 / Math.PI, 6)));
        // At a 60° bend, the second pipe turns 30° about its kept end (5,10). It then meets y=0 at
        // a distance of 10·tan30° = 10/√3 ≈ 5.77 to the left, so the corner is at x ≈ −0.77. At
        // 22.5° that distance is 10·tan67.5° ≈ 24.1, which gives x ≈ −19.1, still inside −20. At
        // 11.25° it would be 10·tan78.75° ≈ 50.3, past the start.
        Assert.True(Near(options[2].Plan.Corner, P(5 - 10 / Math.Sqrt(3), 0)), $"{options[2].Plan.Corner}");
    }

    [Theory]
    [InlineData(-15, 8, -20, 5, 10)]
    [InlineData(8, -3, 10, 25, -4)]
    public void ThePicksChooseTheKeptEndOfEachLine(double pick1X, double pick2Y, double keptX, double trimmed, double farY)
    {
        // The corner (5,0,0) lies inside both lines.
        var model = new Model(P(-20, 0), P(10, 0), P(5, -4), P(5, 10));

        AlignPlan plan = model.Options(P(pick1X, 0), P(5, pick2Y))[0].Plan;

        // Trimmed1 is the length removed from the first line. Keeping x=−20 cuts 10−5 = 5. Keeping
        // x=10 cuts 5−(−20) = 25, and the pick at y=−3 keeps the end (5,−4).
        Assert.True(Near(plan.First.FixedEnd, P(keptX, 0)));
        Assert.Equal(trimmed, plan.Trimmed1, 9);
        Assert.True(Near(plan.Second.FixedEnd, P(5, farY)));
        Assert.True(Near(plan.Second.Target, P(5, 0)));
    }

    [Fact]
    public void PreviewAppliesTheRoutingElbowSwitchesTypesAndKeepsTheResultOnAccept()
    {
        var model = new Model(P(0, 0), P(10, 0), P(5, -2, 1), P(5, 10, 1));
        model.Document.ActiveView = new View3D(model.Document);
        var session = new PreviewSession(model.Document, model.First, model.Second, model.Options(P(2, 0), P(5, 8, 1)));

        // The routing elbow first, then the other elbows of the category; the tee is no elbow.
        Assert.Equal(new[] { (model.Routing.Id, true), (model.Other.Id, false) },
            session.ElbowTypes.Select(type => (type.TypeId, type.IsRouting)));
        // ApplyDefault places the routing elbow. A null error from it, and from ApplyType below,
        // means that type connected.
        Assert.Equal(0, session.ApplyDefault(out string error));
        Assert.Null(error);
        Assert.Equal(model.Routing.Id, Assert.Single(model.Fittings).GetTypeId());

        // Switching to the second elbow type swaps the one fitting's type. No second fitting is
        // added.
        Assert.Null(session.ApplyType(session.ElbowTypes[1]));
        Assert.Equal(model.Other.Id, Assert.Single(model.Fittings).GetTypeId());
        Assert.True(session.TryGetZoomRectangle(out XYZ corner1, out XYZ corner2));
        Assert.True(corner1.DistanceTo(corner2) > 0);

        // After Accept, Dispose removes the preview view but keeps the elbow, its chosen type and
        // the moved pipe.
        Assert.True(session.Accept());
        session.Dispose();
        Assert.Null(model.Document.GetElement(session.PreviewViewId));
        Assert.Equal(model.Other.Id, Assert.Single(model.Fittings).GetTypeId());
        AssertLine(model.Second, P(5, 0), P(5, 10, 1));
    }

    [Fact]
    public void PreviewRollsBackATypeThatCannotConnectAndEverythingOnCancel()
    {
        var model = new Model(P(0, 0), P(10, 0), P(5, -2, 1), P(5, 10, 1));
        var session = new PreviewSession(model.Document, model.First, model.Second, model.Options(P(2, 0), P(5, 8, 1)));
        session.ApplyDefault(out _);

        // A pipe type is no type an elbow can take: every angle fails and the last preview goes.
        Assert.NotNull(session.ApplyType(new ElbowTypeOption(model.PipeTypeId, "Steel", false)));
        Assert.False(session.HasResult);
        Assert.Empty(model.Fittings);
        AssertLine(model.Second, P(5, -2, 1), P(5, 10, 1));

        Assert.Null(session.ApplyType(session.ElbowTypes[0]));
        Assert.True(session.HasResult);
        // Without Accept, Dispose undoes the applied preview and leaves both pipes as they were
        // built.
        session.Dispose();

        Assert.False(session.HasResult);
        Assert.Empty(model.Fittings);
        AssertLine(model.First, P(0, 0), P(10, 0));
        AssertLine(model.Second, P(5, -2, 1), P(5, 10, 1));
    }
}
