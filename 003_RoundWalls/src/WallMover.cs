using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace RoundWalls;

internal sealed class MoveResult
{
    public List<ElementId> Moved { get; } = new();
    public List<string> Problems { get; } = new();
    public List<string> Timeline { get; } = new();
    public List<string> Unjoined { get; } = new();
    public List<LineMove> Failed { get; } = new();
    public double Seconds { get; set; }
    public int Transactions { get; set; }
}

/// <summary>The walls of one line, in groups that each take their own shift.</summary>
internal sealed class LineMove
{
    public LineMove(List<(List<ElementId> Walls, XYZ Shift)> parts, string label)
    {
        Parts = parts;
        Label = label;
    }

    public List<(List<ElementId> Walls, XYZ Shift)> Parts { get; }
    public IEnumerable<ElementId> Walls => Parts.SelectMany(part => part.Walls);
    public string Label { get; }
}

/// <summary>
/// Move lines of walls inside one transaction group. A set Revit refuses is retried without the
/// lines holding the elements the failure named, or split in halves; a single line that is still
/// refused is reported as failed.
/// </summary>
internal static class WallMover
{
    private const int MaxAttempts = 8;
    private static string lastFailure;
    private static Action<string, double> report;
    private static int total;

    private static readonly HashSet<ElementId> failing = new();
    private static readonly List<string> detached = new();

    // Walls whose move failed in the last run, for each document: a later run moves the lines
    // holding them one at a time.
    private static readonly Dictionary<string, HashSet<ElementId>> blockedWalls = new();

    public static MoveResult Run(Document document, IReadOnlyList<LineMove> moves, Action<string, double> progress = null)
    {
        report = progress;
        // Clamped to at least 1 so the progress fraction never divides by zero when no line has
        // walls.
        total = Math.Max(1, moves.Sum(move => move.Walls.Count()));
        MoveResult result = new();
        using TransactionGroup group = new(document, Strings.Get("MoveGroup"));
        group.Start();
        int attempts = 0;
        string document_key = document.PathName + "\n" + document.Title;
        blockedWalls.TryGetValue(document_key, out HashSet<ElementId> before);
        before ??= new HashSet<ElementId>();
        // Lines holding a wall that failed last time are kept out of the big batch. Each is tried
        // on its own afterwards, so a repeat failure cannot sink the other lines.
        List<LineMove> previouslyBlocked = moves.Where(move => move.Walls.Any(before.Contains)).ToList();
        MoveSet(document, moves.Except(previouslyBlocked).ToList(), result, ref attempts);
        foreach (LineMove alone in previouslyBlocked)
            MoveSet(document, new List<LineMove> { alone }, result, ref attempts);
        // Replaced on every run, so a wall that moved this time stops being treated as blocked
        // next time.
        blockedWalls[document_key] = new HashSet<ElementId>(result.Failed.SelectMany(move => move.Walls));
        // If nothing moved, the group is rolled back and leaves no undo entry.
        if (result.Moved.Count > 0)
            group.Assimilate();
        else
            group.RollBack();
        return result;
    }

    /// <summary>
    /// Move a set of lines, trying to move them all again after splitting them up if the batch was
    /// refused.
    /// </summary>
    private static void MoveSet(Document document, List<LineMove> pending, MoveResult result, ref int attempts)
    {
        while (pending.Count > 0)
        {
            attempts++;
            // Failed walls count as done, so the progress fraction still reaches 1 when some lines
            // are refused.
            int done = result.Moved.Count + result.Failed.Sum(move => move.Walls.Count());
            report?.Invoke($"{Strings.Get("PassProgress", attempts)} — {pending.Sum(move => move.Walls.Count())} {Strings.Get("PassItems")} — {done} / {total}", (double)done / total);
            string failure;
            if (TryMove(document, pending, result, out failure))
            {
                result.Moved.AddRange(pending.SelectMany(move => move.Walls));
                return;
            }
            if (pending.Count == 1)
            {
                // A single line cannot be split further. The failing set describes only this last
                // attempt.
                result.Problems.Add(pending[0].Label + Strings.Get("CouldNotMove", failure ?? Strings.Get("Refused"), failing.Count > 0 ? Strings.Get("Conflicting") + DescribeFailing(document) : string.Empty));
                result.Failed.Add(pending[0]);
                return;
            }
            // A line holding an element the failure named keeps failing every batch it is in: drop
            // such lines rather than spending every split lower down on them too.
            List<LineMove> conflicting = pending.Where(move => move.Walls.Any(failing.Contains)).ToList();
            // The failure may name only elements that depend on a wall or cut it. In that case the
            // lines are matched through those related elements instead.
            if (conflicting.Count == 0 && failing.Count > 0)
                conflicting = pending.Where(move => move.Walls.Any(wall => Related(document, wall).Any(failing.Contains))).ToList();
            // Lines are dropped only when some would remain; if every pending line conflicts, the
            // batch is halved instead. The attempts count is shared across the recursion, so after
            // eight transactions only halving is used.
            if (conflicting.Count > 0 && conflicting.Count < pending.Count && attempts < MaxAttempts)
            {
                foreach (LineMove move in conflicting)
                {
                    result.Problems.Add(move.Label + Strings.Get("CouldNotMove", failure ?? Strings.Get("Refused")));
                    result.Failed.Add(move);
                    pending.Remove(move);
                }
                // The remaining lines are retried in the same loop.
                continue;
            }
            // Pending holds at least two lines here, so both halves are non-empty. For example,
            // five lines split into two and three.
            int half = pending.Count / 2;
            MoveSet(document, pending.GetRange(0, half), result, ref attempts);
            MoveSet(document, pending.GetRange(half, pending.Count - half), result, ref attempts);
            return;
        }
    }

    /// <summary>
    /// The elements that depend on a wall or cut it, so that the wall can be recognised as the
    /// cause when a failure names only those elements.
    /// </summary>
    private static IEnumerable<ElementId> Related(Document document, ElementId id)
    {
        Element wall = document.GetElement(id);
        if (wall == null)
            return Enumerable.Empty<ElementId>();
        List<ElementId> found = new();
        // A wall that cannot report its dependents or cutting voids adds nothing, rather than
        // aborting the search.
        try { found.AddRange(wall.GetDependentElements(null)); } catch (Exception) { }
        try { found.AddRange(InstanceVoidCutUtils.GetCuttingVoidInstances(wall)); } catch (Exception) { }
        return found;
    }

    /// <summary>
    /// The first six elements a refused move named, with a count of the rest.
    /// </summary>
    private static string DescribeFailing(Document document)
    {
        string listed = string.Join(Strings.Get("ListSeparator"), failing.Take(6).Select(id =>
        {
            Element element = document.GetElement(id);
            return element == null ? id.ToString() : (element.Category?.Name ?? element.GetType().Name) + " " + id;
        }));
        // With nine elements named, six are listed and the rest are counted as three.
        return listed + (failing.Count > 6 ? Strings.Get("EtAl", failing.Count - 6) : string.Empty);
    }

    /// <summary>
    /// Move the walls of the given lines in one transaction and record its timing; when Revit
    /// refuses it, the failure and the elements it named are kept for the caller.
    /// </summary>
    private static bool TryMove(Document document, IEnumerable<LineMove> moves, MoveResult result, out string failure)
    {
        result.Transactions++;
        failure = null;
        // These fields are written by the failure handler during commit. They must be reset before
        // each attempt, or an earlier attempt's elements would be blamed.
        lastFailure = null;
        failing.Clear();
        detached.Clear();
        using Transaction transaction = new(document, Strings.Get("MoveGroup"));
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new FailureHandler());
        // Failures are discarded once the transaction rolls back, so a refused attempt leaves none
        // pending.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();
        Stopwatch stopwatch = Stopwatch.StartNew();
        int count = moves.Sum(move => move.Walls.Count());
        List<(ElementId Id, double Seconds)> times = new();
        try
        {
            foreach ((List<ElementId> walls, XYZ shift) in moves.SelectMany(move => move.Parts))
            {
                Transform transform = Transform.CreateTranslation(shift);
                foreach (ElementId id in walls)
                {
                    double before = stopwatch.Elapsed.TotalSeconds;
                    Element element = document.GetElement(id);
                    // Curve-based walls get their curve replaced. Other elements try their own
                    // location first and fall back to moving the element.
                    if (element?.Location is LocationCurve located)
                        located.Curve = located.Curve.CreateTransformed(transform);
                    else if (!(element?.Location?.Move(shift) ?? false))
                        ElementTransformUtils.MoveElement(document, id, shift);
                    // Per-element time, from which the five slowest are reported.
                    times.Add((id, stopwatch.Elapsed.TotalSeconds - before));
                }
            }
        }
        catch (Exception exception)
        {
            // A throw happens before commit, so the handler never runs and the failing set stays
            // empty. The caller then halves the batch rather than dropping lines.
            transaction.RollBack();
            failure = exception.Message;
            result.Timeline.Add(Strings.Get("AttemptThrew", result.Transactions, count, stopwatch.Elapsed.TotalSeconds, failure));
            return false;
        }
        double created = stopwatch.Elapsed.TotalSeconds;
        // Commit runs the failure handler, which fills lastFailure, failing and detached.
        bool moved = transaction.Commit() == TransactionStatus.Committed;
        double settled = stopwatch.Elapsed.TotalSeconds - created;
        if (!moved)
            failure = lastFailure;
        else
            result.Unjoined.AddRange(detached);
        result.Timeline.Add(Strings.Get("AttemptFinished", result.Transactions, count, created, settled,
            moved ? Strings.Get("Committed") : Strings.Get("RolledBack", failure ?? Strings.Get("Refused"), failing.Count > 0 ? Strings.Get("Conflicting") + DescribeFailing(document) : string.Empty) + Strings.Get("NothingMoved"),
            string.Join(Strings.Get("ListSeparator"), times.OrderByDescending(item => item.Seconds).Take(5).Select(item => Strings.Get("ElementTime", item.Id, item.Seconds))),
            Strings.Get("NothingMoved")));
        return moved;
    }

    /// <summary>
    /// Drop the warnings a move produces, let Revit delete the elements an error is about where
    /// none of them belongs to a group, and roll back on any other error, recording the elements
    /// it named.
    /// </summary>
    private sealed class FailureHandler : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool refused = false, resolved = false;
            Document document = accessor.GetDocument();
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(failure);
                    continue;
                }
                // Deletion is allowed only when no named element belongs to a group. Otherwise the
                // failure refuses the whole transaction.
                if (failure.HasResolutionOfType(FailureResolutionType.DeleteElements)
                    && failure.GetFailingElementIds().Concat(failure.GetAdditionalElementIds())
                        .All(id => (document.GetElement(id)?.GroupId ?? ElementId.InvalidElementId) == ElementId.InvalidElementId))
                {
                    // Let Revit delete what the failure is about, so the rest of the line can still
                    // move, and record what it named.
                    List<ElementId> involved = failure.GetFailingElementIds().Concat(failure.GetAdditionalElementIds()).Distinct().ToList();
                    failure.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                    accessor.ResolveFailure(failure);
                    resolved = true;
                    detached.Add(failure.GetDescriptionText() + Strings.Get("LeftUnjoined") + string.Join(Strings.Get("ListSeparator"), involved.Select(id => Describe(document, id))) + ".");
                    continue;
                }
                refused = true;
                // Only the first error's text is kept.
                lastFailure ??= failure.GetDescriptionText();
                foreach (ElementId id in failure.GetFailingElementIds().Concat(failure.GetAdditionalElementIds()))
                {
                    failing.Add(id);
                    // A failing hosted instance or opening implicates its host as well.
                    if ((document.GetElement(id) is FamilyInstance { Host: { } host }
                            || document.GetElement(id) is Opening { Host: { } under }
                           ? (document.GetElement(id) as FamilyInstance)?.Host ?? (document.GetElement(id) as Opening)?.Host
                           : null) is { } walled)
                        failing.Add(walled.Id);
                }
            }
            // One refused error rolls back everything, even if others were resolved. Resolved
            // errors alone commit. With no errors, processing continues normally.
            if (refused) return FailureProcessingResult.ProceedWithRollBack;
            return resolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }

        private static string Describe(Document document, ElementId id)
            => (document.GetElement(id) is { } element ? (element.Category?.Name ?? Strings.Get("Element")) + " " + id : id.ToString());
    }
}

internal sealed class WallRecord
{
    public WallRecord(ElementId id, string name, string skip) { Id = id; Name = name; Skip = skip; }
    public ElementId Id { get; }
    public string Name { get; }
    public string Skip { get; }
    public string Locked { get; set; }
    public double Bottom { get; set; }
    public double Top { get; set; }
    public bool Exterior { get; set; }
    public XYZ Start { get; set; } = XYZ.Zero;
    public XYZ End { get; set; } = XYZ.Zero;
    public XYZ FaceA { get; set; } = XYZ.Zero;
    public XYZ FaceB { get; set; } = XYZ.Zero;
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

    /// <summary>
    /// Locked follows whether a lock reason was recorded, and no shift is applied.
    /// </summary>
    public Core.WallInput ToInput(bool reference)
        => ToInput(reference, Locked != null, XYZ.Zero);

    /// <summary>Build the geometry a wall would have once moved by <paramref name="shift"/>.</summary>
    public Core.WallInput ToInput(bool reference, bool locked, XYZ shift)
    {
        // The shift is added to all four points, but only X and Y reach the input. A vertical
        // shift changes nothing, and height comes from Bottom and Top.
        XYZ start = Start + shift, end = End + shift, faceA = FaceA + shift, faceB = FaceB + shift;
        return new Core.WallInput(start.X, start.Y, end.X, end.Y, faceA.X, faceA.Y, faceB.X, faceB.Y,
            Bottom, Top, reference, locked);
    }
}
