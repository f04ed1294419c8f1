using Autodesk.Revit.DB;
using AutoJoin.Core;
using B = Autodesk.Revit.DB.BuiltInCategory;

namespace AutoJoin;

/// <summary>
/// The join math behind Add Joins and Unjoin All. It answers three questions: which categories
/// can be joined at all, which pairs of elements are touching or joined, and the final act of
/// joining, unjoining or switching what it found.
/// </summary>
internal static class JoinService
{
    /// <summary>Joins committed together. Small enough that one failure loses little.</summary>
    const int BatchSize = 1000;

    /// <summary>
    /// The only categories Join Geometry handles. Curtain walls are skipped; see IsCurtainWall.
    /// </summary>
    static readonly B[] Joinable =
    [
        B.OST_Walls, B.OST_Floors, B.OST_Roofs, B.OST_StructuralFraming
    ];


    // Finding

    /// <summary>
    /// The categories the user can pick from -- the joinable ones with something in the model.
    /// Always the whole model, never the active view.
    /// </summary>
    public static List<CategoryChoice> Categories(Document document)
    {
        List<CategoryChoice> found = [];

        foreach (B built in Joinable)
        {
            Category? category = Category.GetCategory(document, built);
            if (category is null) continue;

            int count = new FilteredElementCollector(document).OfCategory(built)
                .WhereElementIsNotElementType().GetElementCount();

            if (count > 0) found.Add(new CategoryChoice(category.Id, category.Name, count));
        }

        return [.. found.OrderBy(choice => choice.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Pairs up the elements to handle, and works out what is already joined.
    /// </summary>
    /// <param name="elementsA">
    /// The elements being pulled up -- a selection, or the view, or everything in the model.
    /// </param>
    /// <param name="categoriesB">
    /// The categories to join those elements to.
    /// </param>
    /// <param name="joined">
    /// True to find pairs that are already joined. False to find pairs that touch but are not
    /// joined, which is what gets passed to Join Geometry.
    /// </param>
    public static FindResult Find(
        Document document,
        IEnumerable<Element> elementsA,
        ICollection<ElementId> categoriesB,
        bool joined,
        View? view,
        CutOrder order = CutOrder.Any)
    {
        FindResult result = new();
        if (categoriesB.Count == 0) return result;

        // One pair can be found twice -- from either end -- so pairs already taken are remembered.
        HashSet<string> taken = [];
        // B candidates come from the view when one is given, otherwise from the whole model;
        // curtain walls are dropped here as well as on the A side.
        List<ElementId> bIds = (view is not null
            ? new FilteredElementCollector(document, view.Id) : new FilteredElementCollector(document))
            .WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(categoriesB))
            .Where(element => !IsCurtainWall(element))
            .Select(element => element.Id).ToList();
        HashSet<ElementId> bIdSet = [.. bIds];
        // No B elements means no pairs, so the A loop is skipped entirely.
        if (bIds.Count == 0) return result;

        foreach (Element a in elementsA)
        {
            if (IsCurtainWall(a)) continue;

            JoinGroup? group = null;

            foreach (Element b in Partners(document, a, bIds, bIdSet, joined))
            {
                // A's own category may also be in B, so an element can turn up as its own partner.
                if (b.Id == a.Id) continue;
                // The key is order-free, so once a pair is found from A's end it is ignored when B
                // later comes up as an A.
                if (taken.Contains(Key(a.Id, b.Id))) continue;

                // Cut order is only asked for joined pairs; unjoined pairs keep null, which the
                // order filter never sees.
                bool? cuts = !joined ? null : CutsOf(document, a, b);
                if (joined && !JoinPlan.Matches(order, cuts)) continue;

                // A pair is marked taken only after it passes the order filter, so a pair rejected
                // from one end can still be accepted from the other.
                taken.Add(Key(a.Id, b.Id));
                // A group is created lazily, so an A element with no partners leaves no empty
                // group in the result.
                if (group is null)
                {
                    group = new JoinGroup(new ElementRow(a));
                    result.Groups.Add(group);
                }
                group.Others.Add(new ElementRow(b) { Cuts = JoinPlan.CutsText(cuts) });
                result.Pairs.Add(new KeyValuePair<ElementId, ElementId>(a.Id, b.Id));
            }
        }

        return result;
    }

    /// <summary>
    /// The A element's partners. Joined: the elements in its join list that are in B. Unjoined:
    /// the B elements its bounding box reaches, then the ones its solid genuinely touches -- the
    /// box test alone is too loose.
    /// </summary>
    static IEnumerable<Element> Partners(
        Document document, Element a, ICollection<ElementId> idsB, HashSet<ElementId> setB, bool joined)
    {
        if (joined)
        {
            // Joined partners come straight from the join list, limited to the B set; ids that no
            // longer resolve to an element are dropped.
            return [.. JoinGeometryUtils.GetJoinedElements(document, a)
                .Where(setB.Contains).Select(id => document.GetElement(id)).Where(element => element is not null)];
        }

        // An element with no model bounding box cannot be near anything, so it has no unjoined
        // partners.
        BoundingBoxXYZ? box = a.get_BoundingBox(null);
        if (box is null) return [];

        // The cheap box filter runs first over the B ids, so the costly solid test only sees
        // elements whose boxes overlap A.
        ICollection<ElementId> near = new FilteredElementCollector(document, idsB)
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(box.Min, box.Max)))
            .Excluding([a.Id]).ToElementIds();
        // An empty id list is not passed on to a second collector.
        if (near.Count == 0) return [];

        try
        {
            return [.. new FilteredElementCollector(document, near)
                .WherePasses(new ElementIntersectsElementFilter(a))];
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // One unlucky element should not be the reason the whole scan stops.
            return [];
        }
    }

    /// <summary>
    /// Whether <paramref name="a"/> is cutting into <paramref name="b"/> -- null when they are
    /// not joined, or Revit will not say.
    /// </summary>
    static bool? CutsOf(Document document, Element a, Element b)
    {
        // A pair that is not joined makes Revit throw, and that is reported as null rather than as
        // "not cutting".
        try { return JoinGeometryUtils.IsCuttingElementInJoin(document, a, b); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return null; }
    }

    /// <summary>True for curtain walls, the one Join Geometry kind this skips.</summary>
    static bool IsCurtainWall(Element element)
        => element is Wall wall && wall.WallType is not null && wall.WallType.Kind == WallKind.Curtain;


    // Applying

    /// <summary>
    /// Applies <paramref name="action"/> to every result pair. Pairs that already
    /// have the wanted state are skipped, and the rest re-checked once their batch commits, so
    /// the counts report what was really done rather than what the scan expected. Commits in
    /// batches of <see cref="BatchSize"/>; cancelling unwinds the whole lot.
    /// </summary>
    public static ApplyResult Apply(
        Document document,
        IList<KeyValuePair<ElementId, ElementId>> pairs,
        JoinAction action,
        Func<string, double, bool> progress)
    {
        ApplyResult result = new();

        // Resolve and filter up front, before any transaction opens. One bad element should not
        // be the reason the whole run fails.
        List<KeyValuePair<Element, Element>> pending = [];
        for (int i = 0; i < pairs.Count; i++)
        {
            // Progress is reported every 200 pairs and fills the first 5% of the bar; a false
            // return from the callback cancels before anything has changed.
            if (i % 200 == 0 && !progress(
                    $"{Str.CheckingPairs}{i:N0} of {pairs.Count:N0}…", 0.05 * i / pairs.Count))
            {
                result.Cancelled = true;
                return result;
            }

            KeyValuePair<ElementId, ElementId> pair = pairs[i];
            Element? a = document.GetElement(pair.Key);
            Element? b = document.GetElement(pair.Value);
            // Elements deleted since the scan count as failed, not as unchanged.
            if (a is null || b is null) { result.FailedPairs.Add(pair); continue; }

            bool joined = JoinGeometryUtils.AreElementsJoined(document, a, b);
            // Join wants not-joined pairs, while Unjoin and SwitchOrder want joined ones; a pair
            // already in the wanted state is counted as unchanged.
            if ((action == JoinAction.Join) == joined)
            {
                result.Unchanged++;
                continue;
            }

            pending.Add(new KeyValuePair<Element, Element>(a, b));
        }

        // With nothing left to do, no transaction group is opened at all.
        if (pending.Count == 0) return result;

        // One transaction per batch, all inside a single group, so the whole run is one undo
        // step. Cancelling rolls the group back and keeps nothing.
        string name = action == JoinAction.Join ? Str.AddJoins
            : action == JoinAction.Unjoin ? Str.Unjoin : Str.ChangeOrder;
        using TransactionGroup group = new(document, name);
        group.Start();

        int done = 0;
        bool ended = JoinPlan.RunBatches(pending, BatchSize, batch =>
        {
            BatchOutcome outcome = RunBatch(document, name, batch, action, result,
                index => progress(
                    $"{Verb(action)} {done + index:N0} of {pending.Count:N0}…",
                    0.05 + 0.95 * (done + index) / pending.Count));

            // Only a committed batch advances the running count, so the progress text after a
            // rolled-back batch starts from the same place.
            if (outcome == BatchOutcome.Committed) done += batch.Count;
            return outcome;
        }, pair => result.FailedPairs.Add(Ids(pair)));

        // Anything short of a full run rolls every committed batch back, so the changed list and
        // lost-join count are cleared to match.
        if (!ended)
        {
            group.RollBack();
            result.Cancelled = true;
            result.ChangedPairs.Clear();
            result.LostJoins = 0;
        }
        else if (result.Changed > 0)
        {
            // Assimilate merges the batch transactions into one undo entry.
            group.Assimilate();
        }
        else
        {
            // A run that changed nothing is rolled back so no empty undo step is left behind.
            group.RollBack();
        }

        return result;
    }

    static string Verb(JoinAction action)
    {
        return action switch
        {
            JoinAction.Unjoin => Str.UnjoiningWord,
            JoinAction.Join => Str.JoiningWord,
            _ => Str.ChangingOrderWord
        };
    }

    /// <summary>A pair's element ids, for the failed list.</summary>
    static KeyValuePair<ElementId, ElementId> Ids(KeyValuePair<Element, Element> pair)
        => new(pair.Key.Id, pair.Value.Id);

    /// <summary>
    /// The actions on one batch, and whether the batch landed. A cancelled one rolls back
    /// before it commits.
    /// </summary>
    static BatchOutcome RunBatch(
        Document document,
        string name,
        List<KeyValuePair<Element, Element>> pairs,
        JoinAction action,
        ApplyResult result,
        Func<int, bool> progress)
    {
        // Which joins each element has before the batch runs, so lost ones can be counted.
        Dictionary<string, HashSet<string>> before = JoinedOf(document, pairs);

        // Which element cuts each join, when switching order -- to tell afterwards whether the
        // switch took.
        Dictionary<KeyValuePair<Element, Element>, bool> cutting = [];
        // The cut state is recorded before the transaction, because afterwards there is no other
        // way to tell whether a switch took.
        if (action == JoinAction.SwitchOrder)
        {
            foreach (KeyValuePair<Element, Element> pair in pairs)
                cutting[pair] = IsCutting(document, pair);
        }

        using Transaction transaction = new(document, name);
        // The failure handler clears its failures after a rollback, so a batch that fails leaves
        // no pending errors behind.
        transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
            .SetFailuresPreprocessor(new QuietFailures()).SetClearAfterRollback(true));
        transaction.Start();

        for (int i = 0; i < pairs.Count; i++)
        {
            // Checked every 50 pairs; rolling back here discards this batch only, and the caller
            // then rolls back the group.
            if (i % 50 == 0 && !progress(i))
            {
                transaction.RollBack();
                return BatchOutcome.Cancelled;
            }

            KeyValuePair<Element, Element> pair = pairs[i];
            try
            {
                switch (action)
                {
                    // Exceptions are swallowed, because each pair's success is judged from the
                    // model after commit rather than from whether the call threw.
                    case JoinAction.Join: JoinGeometryUtils.JoinGeometry(document, pair.Key, pair.Value); break;
                    case JoinAction.Unjoin: JoinGeometryUtils.UnjoinGeometry(document, pair.Key, pair.Value); break;
                    default: JoinGeometryUtils.SwitchJoinOrder(document, pair.Key, pair.Value); break;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Packed into the failed list once the whole batch's outcome is known.
            }
        }

        TransactionStatus status = transaction.Commit();
        // A batch that Revit rolled back reports no changes; its pairs are handed back to
        // RunBatches.
        if (status != TransactionStatus.Committed) return BatchOutcome.RolledBack;

        // Each pair's end state decides whether it counts as changed or failed.
        HashSet<string> unjoined = [];
        foreach (KeyValuePair<Element, Element> pair in pairs)
        {
            bool joined = JoinGeometryUtils.AreElementsJoined(document, pair.Key, pair.Value);
            bool done = action switch
            {
                JoinAction.Unjoin => !joined,
                JoinAction.Join => joined,
                _ => joined && IsCutting(document, pair) != cutting[pair]
            };

            (done ? result.ChangedPairs : result.FailedPairs).Add(Ids(pair));
            // Pairs deliberately unjoined are excluded from the lost-join count.
            if (action == JoinAction.Unjoin) unjoined.Add(JoinPlan.Key(
                pair.Key.Id.ToString(), pair.Value.Id.ToString()));
        }

        // Joins Revit dropped beyond the ones that were asked to be unjoined.
        result.LostJoins += JoinPlan.LostJoins(before, JoinedOf(document, pairs), unjoined).Count;

        return BatchOutcome.Committed;
    }

    /// <summary>
    /// What <paramref name="pairs"/>' elements are joined to right now, keyed by element id --
    /// each element looked up once however many pairs it is in.
    /// </summary>
    static Dictionary<string, HashSet<string>> JoinedOf(
        Document document,
        IEnumerable<KeyValuePair<Element, Element>> pairs)
    {
        Dictionary<string, HashSet<string>> joined = [];
        foreach (Element element in pairs.SelectMany(pair => new[] { pair.Key, pair.Value }))
        {
            string key = element.Id.ToString();
            // An element deleted during the batch is invalid and skipped, so it contributes no
            // joins to either side of the comparison.
            if (joined.ContainsKey(key) || !element.IsValidObject) continue;
            joined[key] = [.. JoinGeometryUtils.GetJoinedElements(document, element)
                .Select(other => other.ToString()!)];
        }
        return joined;
    }

    /// <summary>Whether <paramref name="pair"/>'s element one is cutting element two.</summary>
    static bool IsCutting(Document document, KeyValuePair<Element, Element> pair)
    {
        try { return JoinGeometryUtils.IsCuttingElementInJoin(document, pair.Key, pair.Value); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
    }

    /// <summary>A pair key independent of which element is A.</summary>
    static string Key(ElementId a, ElementId b)
    {
        string x = a.ToString()!;
        string y = b.ToString()!;
        // Ordinal order makes the key the same whichever id comes first, so (5, 9) and (9, 5) give
        // one key.
        return string.CompareOrdinal(x, y) < 0 ? x + Str.ConnectorPair + y : y + Str.ConnectorPair + x;
    }

    /// <summary>Resolves join errors where Revit offers a way, and clears warnings quietly.</summary>
    sealed class QuietFailures : IFailuresPreprocessor
    {
        const int MaxRounds = 10;
        int _rounds;

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            // Each pass that resolves something makes Revit call back again; capping at 10 rounds
            // stops a loop that never settles.
            if (++_rounds > MaxRounds) return FailureProcessingResult.ProceedWithRollBack;

            bool resolved = false;
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                // Warnings are cleared below; errors are resolved if they can be. Anything
                // else rolls back.
                switch (failure.GetSeverity())
                {
                    case FailureSeverity.Warning:
                        continue;
                    case FailureSeverity.Error:
                        break;
                    default:
                        return FailureProcessingResult.ProceedWithRollBack;
                }

                // Detaching is tried before skipping; an error with neither resolution rolls the
                // whole transaction back.
                FailureResolutionType? resolution = failure.HasResolutionOfType(FailureResolutionType.DetachElements)
                    ? FailureResolutionType.DetachElements
                    : failure.HasResolutionOfType(FailureResolutionType.SkipElements)
                        ? FailureResolutionType.SkipElements
                        : null;

                if (resolution is null) return FailureProcessingResult.ProceedWithRollBack;

                failure.SetCurrentResolutionType(resolution.Value);
                failuresAccessor.ResolveFailure(failure);
                resolved = true;
            }

            // Warnings would otherwise produce a dialog even though the change succeeds.
            failuresAccessor.DeleteAllWarnings();

            // Commit is asked for only after a resolution; a pass with only warnings returns
            // Continue.
            return resolved
                ? FailureProcessingResult.ProceedWithCommit
                : FailureProcessingResult.Continue;
        }
    }
}
