using Autodesk.Revit.DB;
using RoundWalls;
using RoundWalls.Core;

namespace RalveTor.Tests.RoundWalls;

// One class: WallMover keeps its state in static fields, so its tests must not run in parallel.
public class RoundWallsTests
{
    /// <summary>Walls 20 long, 0.5 thick and 10 tall along x, their lines at the given y.</summary>
    private static (Document Document, List<Wall> Walls) Model(params double[] ys)
    {
        // WallMover remembers refused walls per document, so every model gets its own title.
        var document = new Document { Title = Guid.NewGuid().ToString() };
        var walls = ys.Select(y => new Wall(document)
        {
            Location = new LocationCurve(Line.CreateBound(new XYZ(0, y, 0), new XYZ(20, y, 0))),
            Width = 0.5,
            Height = 10,
        }).ToList();
        return (document, walls);
    }

    private static double Y(Wall wall) => ((LocationCurve)wall.Location).Curve.GetEndPoint(0).Y;

    [Fact]
    public void MovesWallsToRoundGapsAndKeepsThePinnedWall()
    {
        var (document, walls) = Model(0, 2.8, 6.1, 9.05);
        walls[2].Pinned = true;

        // As the command joins them, with the window's inputs: all walls, step 6", tolerance 1/8".
        var moves = new List<LineMove>();
        var preview = RoundWallsCommand.Preview(WallReader.ReadAll(document), new HashSet<ElementId>(), null,
            ElementId.InvalidElementId, new LengthText(document), WallScope.All, "6\"", "1/8\"", moves);
        Assert.True(preview.CanRun);
        Assert.Equal(4, preview.Rows.Count);

        var result = WallMover.Run(document, moves);

        Assert.Equal(3, result.Moved.Count);
        Assert.Empty(result.Failed);
        Assert.Equal(6.1, Y(walls[2]), 9);
        var faces = WallReader.ReadAll(document).Select(record => record.FaceA.Y).OrderBy(y => y).ToList();
        for (var i = 1; i < faces.Count; i++)
        {
            Assert.True(WallSpacing.IsRound(faces[i] - faces[i - 1], 0.5), $"{faces[i] - faces[i - 1]}");
        }
    }

    [Theory]
    [InlineData(false, false, 0, 0.2, 2.5)]
    [InlineData(true, false, 0, 0.2, 2.5)]
    [InlineData(false, true, -0.2, 0, 2.5)]
    [InlineData(true, true, 0, 0, 2.3)]
    public void FixedWallsStayAndTheFreeOneTakesTheRounding(bool reference, bool locked, double first, double second, double gap)
    {
        // Two walls 0.5 thick with a face gap of 2.3.
        var walls = new[]
        {
            new WallInput(0, 0, 10, 0, 0, 0.25, 0, -0.25, 0, 10, reference),
            new WallInput(0, 2.8, 10, 2.8, 0, 3.05, 0, 2.55, 0, 10, false, locked),
        };

        var group = Assert.Single(WallSpacing.Plan(walls, 0.5, 0.01));

        Assert.Equal(first, group.Lines.Sum(line => line.MoveOf(0)), 9);
        Assert.Equal(second, group.Lines.Sum(line => line.MoveOf(1)), 9);
        Assert.Equal(gap, Assert.Single(group.Gaps).New, 9);
    }

    [Fact]
    public void WallsWithinATenthOfADegreeShareAGroupWithTheReferenceAngle()
    {
        static WallInput At(double degrees, bool reference = false)
        {
            var (x, y) = (10 * Math.Cos(degrees * Math.PI / 180), 10 * Math.Sin(degrees * Math.PI / 180));
            return new WallInput(0, 0, x, y, 0, 0, 0, 0, 0, 10, reference);
        }

        var groups = WallSpacing.Plan([At(0), At(0.05, reference: true), At(0.2), At(90), At(180)], 0.5, 0);

        Assert.Equal(new[] { "1,0,4", "2", "3" }, groups.Select(group => string.Join(",", group.Walls)));
        Assert.Equal(0.05 * Math.PI / 180, groups[0].Angle, 12);
    }

    [Theory]
    [InlineData(0.25, 0.5, 0.5)]
    [InlineData(-0.25, 0.5, -0.5)]
    [InlineData(2.2, 0.5, 2.0)]
    public void RoundingGoesToTheNearestStepAndMidpointsAwayFromZero(double value, double step, double rounded)
    {
        Assert.Equal(rounded, WallSpacing.RoundTo(value, step), 12);
        Assert.True(WallSpacing.IsRound(rounded + 5e-8, step));
        Assert.False(WallSpacing.IsRound(value, step));
    }

    [Theory]
    // The first batch names the middle line's wall: that line is dropped and the rest move.
    [InlineData(new[] { 1 }, 1, "1", 2)]
    // Batches that name nothing are halved: the first half, refused again alone, fails.
    [InlineData(new[] { 1, 2 }, -1, "0", 3)]
    public void RefusedBatchDropsTheNamedLinesOrHalves(int[] refusedAttempts, int named, string failed, int transactions)
    {
        var (document, walls) = Model(0, 3, 6);
        var moves = walls.Select((wall, i) => new LineMove([([wall.Id], new XYZ(0, 0.5, 0))], i.ToString())).ToList();
        var attempt = 0;

        // The progress report comes before each attempt; Revit refuses the chosen ones.
        var result = WallMover.Run(document, moves, (_, _) =>
        {
            if (refusedAttempts.Contains(++attempt))
            {
                document.QueueFailure(new FailureMessageAccessor("Refused", FailureSeverity.Error,
                    named < 0 ? [] : [walls[named].Id], null));
            }
        });

        Assert.Equal(failed, string.Join(",", result.Failed.Select(move => move.Label)));
        Assert.Equal(transactions, result.Transactions);
        for (var i = 0; i < walls.Count; i++)
        {
            Assert.Equal(3 * i + (failed == i.ToString() ? 0 : 0.5), Y(walls[i]), 9);
        }
    }

    [Fact]
    public void CancelFromTheProgressReportStopsTheRunAndRollsBackWhatMoved()
    {
        var (document, walls) = Model(0, 3, 6);
        var moves = walls.Select((wall, i) => new LineMove([([wall.Id], new XYZ(0, 0.5, 0))], i.ToString())).ToList();
        var attempt = 0;

        // The whole batch is refused and halved; the first half moves, then the window's Cancel
        // is seen at the next report, as the command joins it.
        Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => WallMover.Run(document, moves, (_, _) =>
        {
            if (++attempt == 1)
                document.QueueFailure(new FailureMessageAccessor("Refused", FailureSeverity.Error, [], null));
            if (attempt == 3)
            {
                Assert.Equal(0.5, Y(walls[0]), 9);
                throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            }
        }));

        Assert.Equal(new[] { 0.0, 3, 6 }, walls.Select(wall => Math.Round(Y(wall), 9)));
    }
}
