using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalveTor.Licensing;
using RoundWalls.Core;
using RoundWalls.UI;

namespace RoundWalls;

/// <summary>
/// Moves parallel walls so the gaps between wall lines become round multiples of a step,
/// keeping reference, pinned and grouped walls where they are.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RoundWallsCommand : IExternalCommand
{
    private const string Title = "Round Walls";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Licence check runs before any document access; a refusal ends the command as
        // cancelled with nothing touched.
        if (!LicenseGate.Ensure(commandData))
            return Result.Cancelled;

        var uidoc = commandData.Application.ActiveUIDocument;
        var document = uidoc.Document;
        var length = new LengthText(document);
        var records = WallReader.ReadAll(document);
        HashSet<ElementId> selected = [.. records.Select(record => record.Id).Intersect(uidoc.Selection.GetElementIds())];
        List<ElementId> levelIds = [.. records.Select(record => record.LevelId).Where(id => id != ElementId.InvalidElementId).Distinct()];
        List<string> levels = [.. levelIds.Select(id => document.GetElement(id)?.Name ?? id.ToString())];

        // The window falls back to all walls when nothing is selected.
        var scope = WallScope.Selection;
        string step = string.Empty, tolerance = string.Empty;
        var level = 0;
        var reference = ElementId.InvalidElementId;
        List<LineMove> moves = [];

        // The dialog has to close for the reference pick to run in the model, so each pick
        // closes it and this loop reopens it with the same inputs.
        while (true)
        {
            var action = ShowWindow(commandData, ref scope, ref step, ref tolerance, ref level, selected.Count,
                records.FirstOrDefault(record => record.Id == reference)?.Name ?? string.Empty, levels,
                (s, st, tol, lv) => Preview(records, selected, lv == 0 ? null : levelIds[lv - 1], reference,
                    length, s, st, tol, moves));
            if (action == RoundAction.Round)
                break;
            if (action != RoundAction.PickReference)
                return Result.Cancelled;

            try
            {
                reference = uidoc.Selection.PickObject(ObjectType.Element, Strings.Get("PickReference")).ElementId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pick cancelled, dialog reopens with the previous reference.
            }
        }

        // The moves are those of the last preview, which matches the inputs the dialog closed on.
        MoveResult result;
        try
        {
            result = Move(commandData, document, moves);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Cancelled from the progress window: the move group has been rolled back.
            return Result.Cancelled;
        }

        new TaskDialog(Title)
        {
            MainInstruction = Strings.Get("MovedWalls", result.Moved.Count, result.Failed.Count),
            MainContent = string.Join("\n", result.Problems.Concat(result.Unjoined)),
            CommonButtons = TaskDialogCommonButtons.Close
        }.Show();
        return result.Moved.Count > 0 ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Shows the dialog and reads back its inputs. The window code is kept out of Execute, so that
    /// Execute and the licence check run even where the window classes cannot be loaded.
    /// </summary>
    private static RoundAction ShowWindow(ExternalCommandData commandData, ref WallScope scope, ref string step,
        ref string tolerance, ref int level, int selectedCount, string reference, IReadOnlyList<string> levels,
        Func<WallScope, string, string, int, PreviewData> preview)
    {
        var window = new RoundWindow(commandData.Application.MainWindowHandle, scope, selectedCount,
            step, tolerance, reference, levels, level, preview);
        window.ShowDialog();
        scope = window.Scope;
        step = window.StepText;
        tolerance = window.ToleranceText;
        level = window.Level;
        return window.Action;
    }

    /// <summary>Moves the walls with a progress window open.</summary>
    private static MoveResult Move(ExternalCommandData commandData, Document document, List<LineMove> moves)
    {
        var progress = new ProgressWindow(commandData.Application.MainWindowHandle);
        progress.Show();
        try
        {
            // Report lets the window handle a Cancel click; the run then stops before its next
            // attempt and the move group rolls back.
            return WallMover.Run(document, moves, (status, value) =>
            {
                progress.Report(status, value);
                if (progress.IsCancelled)
                    throw new Autodesk.Revit.Exceptions.OperationCanceledException();
            });
        }
        finally
        {
            progress.Close();
        }
    }

    /// <summary>
    /// The preview of the walls in scope, and in <paramref name="moves"/> the line moves it
    /// shows. Bad step or tolerance text is reported through the preview's error.
    /// </summary>
    internal static PreviewData Preview(List<WallRecord> records, ISet<ElementId> selected, ElementId? levelId,
        ElementId reference, LengthText length, WallScope scope, string stepText, string toleranceText,
        List<LineMove> moves)
    {
        moves.Clear();
        var step = length.Parse(stepText);
        var tolerance = length.Parse(toleranceText);
        if (!(step > 0) || !(tolerance >= 0))
            return new PreviewData([], string.Empty, false, Strings.Get(step > 0 ? "BadTolerance" : "BadStep"));

        // The reference wall takes part whatever the scope, since the others are measured from it.
        var inScope = records.Where(record => record.Id == reference
            || (scope == WallScope.All || (scope == WallScope.Exterior ? record.Exterior : selected.Contains(record.Id)))
            && (levelId is null || record.LevelId == levelId)).ToList();
        var walls = inScope.Where(record => record.Skip is null).ToList();
        List<PreviewRow> rows = [.. inScope.Where(record => record.Skip is not null)
            .Select(record => new PreviewRow(record.Name, string.Empty, string.Empty, string.Empty, record.Skip, true))];

        foreach (var group in WallSpacing.Plan([.. walls.Select(wall => wall.ToInput(wall.Id == reference))], step.Value, tolerance.Value))
        {
            foreach (var line in group.Lines)
            {
                var names = string.Join(Strings.Get("ListSeparator"), line.Walls.Select(index => walls[index].Name));
                var note = line.HasReference ? Strings.Get("Reference")
                    : line.Walls.Select(index => walls[index].Locked).FirstOrDefault(locked => locked is not null) ?? string.Empty;
                rows.Add(new PreviewRow(names, Strings.Get("Degrees", Math.Round(group.Angle * 180 / Math.PI, 1)),
                    line.Via is { } gap ? length.Format(gap.New) : string.Empty, length.Format(line.Move), note, false));

                // Walls of a line that move by the same distance move together, along the group's
                // normal.
                if (line.Moves.Count > 0)
                    moves.Add(new LineMove([.. line.Moves.GroupBy(entry => entry.Value).Select(part =>
                        (part.Select(entry => walls[entry.Key].Id).ToList(), new XYZ(group.Nx * part.Key, group.Ny * part.Key, 0)))], names));
            }
        }

        return new PreviewData(rows, Strings.Get("Summary", moves.Count, moves.Sum(move => move.Walls.Count())),
            moves.Count > 0, null);
    }
}
