/*
 * These tests cover finding and changing geometry joins between a wall and floors with
 * JoinService, and the batch and bookkeeping rules in JoinPlan. Find gathers wall–floor pairs,
 * either touching and unjoined or already joined in a given cut order. Apply joins, switches or
 * unjoins them in batches, halving any batch that Revit refuses. Its callback takes a progress
 * value and returns false to cancel, which rolls back every batch.
 */
using Autodesk.Revit.DB;
using AutoJoin;
using AutoJoin.Core;

namespace RalveTor.Tests.AutoJoin;

public class AutoJoinTests
{
    private static readonly ElementId Floors = new(BuiltInCategory.OST_Floors);

    /// <summary>A wall 10 long, 1 thick and 10 tall along x, and floors whose boxes start at <paramref name="floorsAt"/> along x.</summary>
    private static (Document Document, Wall Wall, List<Floor> Floors) Model(params double[] floorsAt)
    {
        var document = new Document();
        var wall = new Wall(document) { Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0))), Width = 1, Height = 10 };
        var floors = floorsAt.Select(x =>
        {
            var floor = new Floor(document);
            floor.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(x, -3, -1), Max = new XYZ(x + 2, 3, 0.5) });
            return floor;
        }).ToList();
        return (document, wall, floors);
    }

    private static List<KeyValuePair<ElementId, ElementId>> Find(Document document, bool joined, CutOrder order = CutOrder.Any)
    {
        // As the command does with categories: A from the wall category, B the floors.
        var pool = new FilteredElementCollector(document).WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(new List<ElementId> { new(BuiltInCategory.OST_Walls) })).ToList();
        return JoinService.Find(document, pool, new List<ElementId> { Floors }, joined, null, order).Pairs;
    }

    [Fact]
    public void FindsTouchingPairsThenJoinsSwitchesAndUnjoinsThem()
    {
        var (document, wall, floors) = Model(1, 5, 8, 20);

        var touching = Find(document, joined: false);
        // Pairs come back wall first; the three floors that touch the wall, in order, are their
        // values.
        Assert.Equal(floors.Take(3).Select(floor => floor.Id), touching.Select(pair => pair.Value));

        // A floor deleted after the search comes back as failed; the others are joined.
        using (var transaction = new Transaction(document, "Delete"))
        {
            transaction.Start();
            document.Delete(floors[2].Id);
            transaction.Commit();
        }
        // The callback returns true to keep going.
        var joined = JoinService.Apply(document, touching, JoinAction.Join, (_, _) => true);
        // Two of the three pairs are joined. The deleted floor is neither changed nor unchanged;
        // it is listed as failed.
        Assert.Equal((2, 0), (joined.Changed, joined.Unchanged));
        Assert.Equal(floors[2].Id, Assert.Single(joined.FailedPairs).Value);
        Assert.Equal(new[] { floors[0].Id, floors[1].Id }, JoinGeometryUtils.GetJoinedElements(document, wall).OrderBy(id => id.ToString()));
        // After a join the wall cuts the floor, so only the A-cuts-B search finds the two pairs.
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(document, wall, floors[0]));

        var aCuts = Find(document, joined: true, CutOrder.ACutsB);
        Assert.Equal(2, aCuts.Count);
        Assert.Empty(Find(document, joined: true, CutOrder.BCutsA));

        var switched = JoinService.Apply(document, aCuts, JoinAction.SwitchOrder, (_, _) => true);
        Assert.Equal(2, switched.Changed);
        Assert.Equal(2, Find(document, joined: true, CutOrder.BCutsA).Count);

        var unjoined = JoinService.Apply(document, Find(document, joined: true), JoinAction.Unjoin, (_, _) => true);
        // Unjoining removes exactly the joins asked for, so no other join is counted as lost.
        Assert.Equal((2, 0, 0), (unjoined.Changed, unjoined.Failed, unjoined.LostJoins));
        Assert.Empty(JoinGeometryUtils.GetJoinedElements(document, wall));
    }

    [Fact]
    public void RefusedBatchIsHalvedAndThePairStillRefusedComesBackFailed()
    {
        var (document, wall, floors) = Model(1, 3, 5, 7);
        var pairs = Find(document, joined: false);
        using (var transaction = new Transaction(document, "Join"))
        {
            transaction.Start();
            // The floor at x = 7 is joined beforehand, so its pair comes back as unchanged rather
            // than joined.
            JoinGeometryUtils.JoinGeometry(document, wall, floors[3]);
            transaction.Commit();
        }

        // Calls: the check, the whole batch, its first half [floor 0], its second half. Revit
        // refuses the first two commits with an error that has no resolution.
        var calls = 0;
        var result = JoinService.Apply(document, pairs, JoinAction.Join, (_, _) =>
        {
            if (++calls is 2 or 3)
            {
                document.QueueFailure(new FailureMessageAccessor("Refused", FailureSeverity.Error, null, null));
            }

            return true;
        });

        // Floors 1 and 2 are joined in the second half, floor 3 was already joined, and floor 0 is
        // refused alone.
        Assert.Equal((2, 1, 1), (result.Changed, result.Unchanged, result.Failed));
        Assert.Equal(floors[0].Id, result.FailedPairs[0].Value);
        Assert.False(JoinGeometryUtils.AreElementsJoined(document, wall, floors[0]));
        Assert.True(JoinGeometryUtils.AreElementsJoined(document, wall, floors[2]));
    }

    [Fact]
    public void CancellingRollsBackEveryCommittedBatch()
    {
        // Two batches: the first commits, the second is cancelled, and the group undoes both.
        var (document, wall, _) = Model(Enumerable.Range(0, 1001).Select(i => i * 0.001).ToArray());
        var pairs = Find(document, joined: false);
        // The second argument rises as work goes on; returning false once it reaches 0.99 cancels.
        var result = JoinService.Apply(document, pairs, JoinAction.Join, (_, value) => value < 0.99);

        Assert.True(result.Cancelled);
        Assert.Equal(0, result.Changed);
        Assert.Empty(JoinGeometryUtils.GetJoinedElements(document, wall));
    }

    [Theory]
    [InlineData(-1, true, "3,7", "0,1,2,4,5,6,8,9")]
    [InlineData(5, false, "3", "0,1,2")]
    public void BatchesAreHalvedOnRefusalUntilTheFailingItemIsAlone(int cancelAt, bool ended, string failed, string committed)
    {
        var done = new List<int>();
        var refused = new List<int>();
        var result = JoinPlan.RunBatches(Enumerable.Range(0, 10).ToList(), 4, batch =>
        {
            // Cancelling is checked before refusal, so a batch holding both ends the run.
            if (batch.Contains(cancelAt)) return BatchOutcome.Cancelled;
            if (batch.Contains(3) || batch.Contains(7)) return BatchOutcome.RolledBack;
            done.AddRange(batch);
            return BatchOutcome.Committed;
        }, refused.Add);

        Assert.Equal(ended, result);
        Assert.Equal(failed, string.Join(",", refused));
        Assert.Equal(committed, string.Join(",", done));
    }

    [Theory]
    [InlineData(0, null, true)]
    [InlineData(1, true, true)]
    [InlineData(2, true, false)]
    public void CutOrderMatchesByWhichElementCuts(int order, bool? aCutsB, bool expected)
    {
        // The int is cast to CutOrder, so 0 is Any, which matches even a null cut state; 1 is
        // ACutsB and 2 is BCutsA, and 2 rejects a pair where A cuts B.
        Assert.Equal(expected, JoinPlan.Matches((CutOrder)order, aCutsB));
    }

    [Fact]
    public void PairKeysAreOrderFreeAndOrdinal()
    {
        // Ids are ordered as strings, not numbers, so "10" sorts before "9".
        Assert.Equal("10|9", JoinPlan.Key("9", "10"));
        Assert.Equal(JoinPlan.Key("9", "10"), JoinPlan.Key("10", "9"));
    }

    [Fact]
    public void LostJoinsCountEachJoinOnceAndLeaveOutIntendedRemovals()
    {
        var before = new Dictionary<string, HashSet<string>>
        {
            ["1"] = ["2", "3"],
            ["2"] = ["1", "4"],
            ["3"] = ["1"],
            ["4"] = ["2"],
        };
        // 1-2 was meant to go, 1-3 is lost (seen from both ends), element 4 is gone with 2-4.
        var after = new Dictionary<string, HashSet<string>> { ["1"] = [], ["2"] = [], ["3"] = [] };

        var lost = JoinPlan.LostJoins(before, after, new HashSet<string> { "1|2" });

        // Each lost join appears once under its order-free key, though both ends lost it.
        Assert.Equal(new[] { "1|3", "2|4" }, lost.OrderBy(key => key));
    }
}
