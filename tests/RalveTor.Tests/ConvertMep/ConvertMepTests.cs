/*
 * These tests cover converting MEP curves: MepReader.Read takes each chosen element, and
 * MepReader.Plan groups their ends into junctions, open ends and skipped items. MepConverter.Run
 * then rebuilds the run in the target kind, type and system, with sizes from TargetCatalog. The
 * nested Model class sets up a document with a level, pipe and duct types, systems, an elbow rule
 * and duct sizes, and makes its edits inside one transaction. The last tests check the size and
 * bend rules the plan rests on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ConvertMep;
using ConvertMep.Core;
using CreateConduit.Services;
using Xunit;

namespace RalveTor.Tests.ConvertMep;

/// <summary>
/// The conversion behind the gate, through MepReader and MepConverter as the command joins them,
/// then the reader's plan and the geometry rules it rests on.
/// </summary>
public class ConvertMepTests
{
    /// <summary>
    /// Revit stores lengths in feet, so 1 mm is 1/304.8 ft.
    /// </summary>
    private const double Mm = 1 / 304.8;

    [Fact]
    public void PipesAtAnElbow_BecomeDuctsOfTheChosenType_JoinedAgainByANewElbow()
    {
        var model = new Model();
        (Pipe a, Pipe b, FamilyInstance elbow) = model.PipesAtAnElbow();

        ConvertResult result = model.Convert(a, b);

        Assert.Equal((2, 1), (result.Converted, result.Connected));
        // The source pipes and their elbow are deleted once replaced.
        Assert.All(new[] { a.Id, b.Id, elbow.Id }, id => Assert.Null(model.Doc.GetElement(id)));
        List<Element> made = result.NewIds.Select(model.Doc.GetElement).ToList();
        List<Duct> ducts = made.OfType<Duct>().ToList();
        Assert.Equal(2, ducts.Count);
        // 150 mm pipes take the nearest catalogue size of 100, 160 and 200 mm.
        Assert.All(ducts, duct =>
        {
            Assert.Equal(model.DuctType.Id, duct.GetTypeId());
            // A 150 mm pipe is 50 mm from 100, 10 mm from 160 and 50 mm from 200, so 160 is taken.
            Assert.Equal(160 * Mm, duct.Diameter, 9);
        });
        Assert.Equal("hot water", ducts[0].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        FamilyInstance fitting = made.OfType<FamilyInstance>().Single();
        Assert.Equal(model.Elbow.Id, fitting.GetTypeId());
        // The new elbow's connectors lead to both new ducts and to nothing else.
        Assert.Equivalent(ducts.Select(duct => duct.Id), MepReader.FittingConnectors(fitting)
            .SelectMany(connector => connector.AllRefs.Cast<Connector>()).Select(other => other.Owner.Id));
    }

    [Fact]
    public void Run_WhenRevitRefusesTheNewCurves_LeavesTheModelAsItWas()
    {
        var model = new Model();
        (Pipe a, Pipe b, FamilyInstance elbow) = model.PipesAtAnElbow();
        // The queued error makes Revit refuse the commit.
        model.Doc.QueueFailure(new FailureMessageAccessor("refused", FailureSeverity.Error, null, null));

        ConvertResult result = model.Convert(a, b);

        Assert.Equal(0, result.Converted);
        Assert.Single(result.Problems);
        // The originals survive and no duct remains, so the whole conversion was rolled back.
        Assert.All(new[] { a.Id, b.Id, elbow.Id }, id => Assert.NotNull(model.Doc.GetElement(id)));
        Assert.Empty(model.Doc.Elements.OfType<Duct>());
    }

    [Fact]
    public void Plan_NamesEachJunctionByItsEnds_AndDerivesTheElbowRadius()
    {
        var model = new Model();
        var pipes = new List<Pipe>();
        Pipe P(double x0, double y0, double x1, double y1)
        {
            Pipe pipe = model.Pipe(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0));
            pipes.Add(pipe);
            return pipe;
        }
        model.Edit(creation =>
        {
            // An elbow of radius 1, a tee, a cross, a union between two pipes in line, and two
            // pipes joined end to end with no fitting.
            creation.NewElbowFitting(Model.End(P(0, 0, 9, 0), 1), Model.End(P(10, 1, 10, 10), 0));
            creation.NewTeeFitting(Model.End(P(20, 0, 29, 0), 1), Model.End(P(31, 0, 40, 0), 0), Model.End(P(30, 1, 30, 9), 0));
            creation.NewCrossFitting(Model.End(P(-9, 50, -1, 50), 1), Model.End(P(1, 50, 9, 50), 0),
                Model.End(P(0, 51, 0, 59), 0), Model.End(P(0, 49, 0, 41), 0));
            creation.NewUnionFitting(Model.End(P(0, 100, 9, 100), 1), Model.End(P(9.5, 100, 19, 100), 0));
            Model.End(P(0, 200, 9, 200), 1).ConnectTo(Model.End(P(9, 200, 19, 200), 0));
        });

        ConvertPlan plan = MepReader.Plan(model.Read(pipes.ToArray()), MepKind.Duct);

        // The pipes number 2 + 3 + 4 + 2 + 2 = 13, and every end meets a chosen pipe, so none is
        // open.
        Assert.Equal(13, plan.Convert.Count);
        Assert.Empty(plan.OpenEnds);
        Assert.Equal(
            new[] { (JunctionKind.Elbow, 2, true), (JunctionKind.Tee, 3, true), (JunctionKind.Cross, 4, true),
                (JunctionKind.Fitting, 2, true), (JunctionKind.Straight, 2, false) },
            plan.Junctions.Select(junction => (junction.Kind, junction.Ends.Count, junction.FittingId != null)));
        Junction elbow = plan.Junctions[0];
        Assert.Equal(1.0, elbow.OldRadius!.Value, 9);
        Assert.Equal(Math.PI / 2, elbow.BendAngle, 9);
        // Only elbows get an old radius.
        Assert.All(plan.Junctions.Skip(1), junction => Assert.Null(junction.OldRadius));
    }

    [Fact]
    public void Plan_LeavesEndsAtUnchosenElementsOpen_AndSkipsSectionsThatAreNotRound()
    {
        var model = new Model();
        Pipe chosen = null!, joined = null!;
        Duct square = null!;
        model.Edit(creation =>
        {
            chosen = model.Pipe(new XYZ(0, 0, 0), new XYZ(9, 0, 0));
            creation.NewElbowFitting(Model.End(chosen, 1), Model.End(model.Pipe(new XYZ(10, 1, 0), new XYZ(10, 10, 0)), 0));
            joined = model.Pipe(new XYZ(0, 20, 0), new XYZ(9, 20, 0));
            Model.End(joined, 1).ConnectTo(Model.End(model.Pipe(new XYZ(9, 20, 0), new XYZ(19, 20, 0)), 0));
            var squareType = new DuctType(model.Doc) { Shape = ConnectorProfileType.Rectangular };
            square = Duct.Create(model.Doc, model.DuctSystem.Id, squareType.Id, model.Level.Id, new XYZ(0, 40, 0), new XYZ(9, 40, 0));
        });

        // The square duct is read but skipped, because it is not round.
        ConvertPlan plan = MepReader.Plan(model.Read(chosen, joined, square), MepKind.Pipe);

        Assert.Equal(new[] { chosen.Id, joined.Id }, plan.Convert.Select(source => source.Id));
        Assert.Equal(square.Id, Assert.Single(plan.Skipped).Item1.Id);
        // The free start of each chosen pipe is not an open end; the ends at unchosen elements are.
        Assert.Equal(new[] { chosen.Id, joined.Id }, plan.OpenEnds.Select(open => open.Curve.Id));
        // Each chosen pipe meets only an unchosen element, so no junction forms.
        Assert.Empty(plan.Junctions);
    }

    [Fact]
    public void ConduitSizes_FollowTheTypesStandard_AsCreateConduitReadsIt()
    {
        var document = new Document();
        var settings = ConduitSizeSettings.GetConduitSizeSettings(document);
        settings.AddSize("RMC", new ConduitSize(21 * Mm, 20 * Mm, 26 * Mm, 0, true, true));
        settings.AddSize("EMT", new ConduitSize(16 * Mm, 15 * Mm, 18 * Mm, 0, true, true));
        var type = new ConduitType(document);
        type.AddParameter(new Parameter(BuiltInParameter.RBS_CONDUIT_TYPE_STANDARD_PARAM, StorageType.String, "RMC"));

        // The type's standard, "RMC", selects only its 21 mm size and leaves out the EMT one.
        Assert.Equal(new[] { 21.0 }, TargetCatalog.Sizes(document, MepKind.Conduit, type.Id).Select(size => Math.Round(size / Mm, 6)));
        Assert.Equal(ConduitSizeTable.Of(document, type).Select(size => size.NominalDiameter), TargetCatalog.Sizes(document, MepKind.Conduit, type.Id));
    }

    [Theory]
    [InlineData(new double[0], 25, null)]
    [InlineData(new[] { -1.0, 0.0, double.NaN }, 25, null)]
    [InlineData(new[] { 10.0, 22.0, 40.0 }, 25, 22.0)]
    [InlineData(new[] { 20.0, 30.0 }, 25, 30.0)]
    [InlineData(new[] { 30.0, 20.0 }, 25, 30.0)]
    public void Nearest_PicksTheClosestValidSize_TiesGoingToTheLarger(double[] sizes, double diameter, double? expected)
    {
        Assert.Equal(expected, SizeMatch.Nearest(sizes, diameter));
    }

    [Fact]
    public void TangentLength_IsTheDistanceToWhereTheLinesMeet_AndNullForParallelLines()
    {
        // The lines from (3, 0, 0) along −X and from (0, 3, 0) along −Y meet at the origin, 3 from
        // the first point. The second direction has length 2, which does not change this. In the
        // second case both lines run along X, so they never meet.
        Assert.Equal(3.0, BendGeometry.TangentLength(V(3, 0, 0), V(-1, 0, 0), V(0, 3, 0), V(0, -2, 0))!.Value, 9);
        Assert.Null(BendGeometry.TangentLength(V(0, 0, 0), V(1, 0, 0), V(0, 1, 0), V(-2, 0, 0)));
    }

    [Theory]
    [InlineData(-1, 0, 0.0, true)]
    [InlineData(0, 1, Math.PI / 2, false)]
    [InlineData(1, 0, Math.PI, false)]
    [InlineData(-1, 0.03, 0.03, true)]
    [InlineData(-1, 0.04, 0.04, false)]
    public void BendAngle_IsTheTurnBetweenTwoEnds_StraightBelowAboutTwoDegrees(double x, double y, double turn, bool straight)
    {
        Assert.Equal(turn, BendGeometry.BendAngle(V(1, 0, 0), V(x, y, 0)), 3);
        Assert.Equal(straight, BendGeometry.IsStraight(V(1, 0, 0), V(x, y, 0)));
    }

    [Fact]
    public void MainPair_IsTheStraightestPairOfEnds_AndNeedsTwoEnds()
    {
        // Ends 0 and 2 face exactly apart, so they form the straightest pair. With only one end,
        // no pair exists and the call throws.
        Assert.Equal((0, 2), BendGeometry.MainPair(new[] { V(1, 0, 0), V(0, 1, 0), V(-1, 0, 0) }));
        Assert.Throws<ArgumentException>(() => BendGeometry.MainPair(new[] { V(1, 0, 0) }));
    }

    private static Vec3 V(double x, double y, double z) => new(x, y, z);

    /// <summary>
    /// A document with a level, a pipe type and system, and a round duct type whose elbow rule
    /// names a fitting type, with 100, 160 and 200 mm round duct sizes.
    /// </summary>
    private sealed class Model
    {
        public readonly Document Doc = new();
        public readonly Level Level;
        public readonly PipeType PipeType;
        public readonly PipingSystemType PipeSystem;
        public readonly DuctType DuctType;
        public readonly MechanicalSystemType DuctSystem;
        public readonly FamilySymbol Elbow;

        public Model()
        {
            Level = new Level(Doc, 0);
            PipeType = new PipeType(Doc);
            PipeSystem = new PipingSystemType(Doc);
            DuctType = new DuctType(Doc);
            DuctSystem = new MechanicalSystemType(Doc);
            Elbow = new FamilySymbol(Doc, new Family(Doc));
            // The duct type's elbow rule names the Elbow symbol, which the conversion's new
            // fitting must use.
            DuctType.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(Elbow.Id, "elbow"));
            foreach (double size in new[] { 100, 160, 200 })
            {
                // The round duct sizes are 100, 160 and 200 mm, as nominal, inner and outer sizes
                // alike.
                DuctSizeSettings.GetDuctSizeSettings(Doc)[DuctShape.Round].AddSize(new MEPSize(size * Mm, size * Mm, size * Mm, true, true));
            }
        }

        public Pipe Pipe(XYZ start, XYZ end)
        {
            Pipe pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, PipeSystem.Id, PipeType.Id, Level.Id, start, end);
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(150 * Mm);
            return pipe;
        }

        /// <summary>Two 150 mm pipes turning through an elbow of radius 1 ft; the first has a comment.</summary>
        public (Pipe, Pipe, FamilyInstance) PipesAtAnElbow()
        {
            Pipe a = null!, b = null!;
            FamilyInstance elbow = null!;
            Edit(creation =>
            {
                a = Pipe(new XYZ(0, 0, 0), new XYZ(9, 0, 0));
                b = Pipe(new XYZ(10, 1, 0), new XYZ(10, 10, 0));
                a.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("hot water");
                elbow = creation.NewElbowFitting(End(a, 1), End(b, 0));
            });
            return (a, b, elbow);
        }

        public void Edit(Action<Autodesk.Revit.Creation.Document> edit)
        {
            // Every edit runs in one committed transaction, so the pipes and fittings exist before
            // they are read.
            using var transaction = new Transaction(Doc, "model");
            transaction.Start();
            edit(Doc.Create);
            transaction.Commit();
        }

        /// <summary>What the command reads from the selection.</summary>
        public List<SourceCurve> Read(params Element[] elements) =>
            elements.Select(element => MepReader.Read(Doc.GetElement(element.Id))!).ToList();

        /// <summary>The run to ducts of the duct type and system, as the window returns them.</summary>
        public ConvertResult Convert(params Element[] elements)
        {
            // The target takes its sizes from the duct type's catalogue, as the window does.
            var target = new TargetChoice(MepKind.Duct, DuctType.Id, DuctSystem.Id, TargetCatalog.Sizes(Doc, MepKind.Duct, DuctType.Id));
            return MepConverter.Run(Doc, MepReader.Plan(Read(elements), MepKind.Duct), target);
        }

        public static Connector End(MEPCurve curve, int end) =>
            MepReader.EndConnectors(curve).OrderBy(connector =>
                connector.Origin.DistanceTo(((LocationCurve)curve.Location).Curve.GetEndPoint(end))).First();
    }
}
