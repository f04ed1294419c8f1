/*
 * Gathers every non-masking filled region owned by a plan view with a level, turns each into a
 * RegionShape, and passes the list to RegionTotals.Summarize for per-level area totals that leave
 * out same-level duplicates. Two dictionaries filled during collection map level id strings to
 * Level and region id strings to owner view names. The summary is then mapped through them into
 * AreaRow and RegionRow objects and shown in AreaWindow, with notes about skipped regions.
 * Exceptions inside the work are caught and shown in a task dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AreaFilledRegion.Core;
using AreaFilledRegion.UI;

namespace AreaFilledRegion;

// Inside the namespace, so l() finds al.l before 008's namespace l.
using static AreaFilledRegion.ad.al;

/// <summary>
/// ReadOnly mode fits the code, which only reads elements and opens no transaction.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class AreaFilledRegionCommand : IExternalCommand
{
    private const string Title = "Area Filled Region";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // When the licence check fails, the command ends as Cancelled before it touches any
        // document.
        if (!RalveTor.Licensing.LicenseGate.Ensure(commandData))
        {
            return Result.Cancelled;
        }
        return Run(commandData);
    }

    /// <summary>
    /// The work after the licence gate. It is a method of its own so that Execute, which holds no
    /// window type, compiles and reaches the gate even where WPF cannot load.
    /// </summary>
    private static Result Run(ExternalCommandData commandData)
    {
        // With no active document, or with a family document open, there is nothing to total, so
        // the user is warned and the command cancels.
        if (commandData.Application.ActiveUIDocument?.Document is not { } document
            || document.IsFamilyDocument)
        {
            Warn(A(), null, null);
            return Result.Cancelled;
        }

        try
        {
            var shapes = new List<RegionShape>();
            // Both dictionaries are keyed by the id strings stored in RegionShape, so every key
            // looked up while building rows was stored here first.
            var levels = new Dictionary<string, Level>(StringComparer.Ordinal);
            var views = new Dictionary<string, string>(StringComparer.Ordinal);
            var masking = 0;
            var otherViews = 0;
            var unreadable = 0;
            // The collector covers the whole document, so it gathers filled regions from every
            // view.
            var regions = new FilteredElementCollector(document).OfClass(typeof(FilledRegion))
                .Cast<FilledRegion>();
            foreach (var region in regions)
            {
                if (region.IsMasking)
                {
                    masking++;
                    continue;
                }
                // A region whose owner view is not a plan view with a level has no level to total
                // against, so it is counted for the notes and skipped.
                if (document.GetElement(region.OwnerViewId) is not ViewPlan view
                    || view.GenLevel is not { } level)
                {
                    otherViews++;
                    continue;
                }
                if (Read(region, level) is not { } shape)
                {
                    unreadable++;
                    continue;
                }
                levels[shape.Level] = level;
                views[shape.Id] = view.Name;
                shapes.Add(shape);
            }

            var summary = RegionTotals.Summarize(shapes, RegionTotals.DefaultTolerance);
            var metric = document.DisplayUnitSystem == DisplayUnit.METRIC;
            // Levels are sorted by elevation, and equal elevations by name in the current culture;
            // the entries inside a level keep the order Summarize produced.
            var rows = summary.Levels
                .Select(total => new AreaRow(levels[total.Level].Name,
                    levels[total.Level].Elevation, total.Regions, total.Duplicates, total.Area,
                    total.Entries.Select(entry => new RegionRow(entry.Shape.Id,
                        views[entry.Shape.Id], entry.Shape.Area, entry.DuplicateOf?.Id,
                        entry.SameShapeOtherLevel is { } other ? levels[other.Level].Name
                            : null)).ToList()))
                .OrderBy(row => row.Elevation).ThenBy(row => row.Level,
                    StringComparer.CurrentCulture).ToList();
            new AreaWindow(commandData.Application.MainWindowHandle, rows,
                summary, metric,
                Notes(summary, masking, otherViews, unreadable)).ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            // The message goes into the main text, and the full exception text, stack trace
            // included, into the expandable details.
            Warn(a(), exception.Message, exception.ToString());
            return Result.Failed;
        }
    }

    /// <summary>
    /// Returns null when the region has no computed area or no boundary loops, and the caller
    /// counts that as unreadable. Each curve adds its start point and the point at its normalized
    /// midpoint, with Z dropped. For example, four lines give eight points, and an arc differs from
    /// a straight edge between the same ends.
    /// </summary>
    private static RegionShape? Read(FilledRegion region, Level level)
    {
        var area = region.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
        if (area is null || !area.HasValue)
        {
            return null;
        }
        var loops = new List<IReadOnlyList<PlanPoint>>();
        foreach (var curveLoop in region.GetBoundaries())
        {
            var points = new List<PlanPoint>();
            foreach (Curve curve in curveLoop)
            {
                var start = curve.GetEndPoint(0);
                var middle = curve.Evaluate(0.5, true);
                points.Add(new PlanPoint(start.X, start.Y));
                points.Add(new PlanPoint(middle.X, middle.Y));
            }
            loops.Add(points);
        }
        return loops.Count == 0 ? null : new RegionShape(region.Id.ToString(),
            level.Id.ToString(), area.AsDouble(), loops);
    }

    /// <summary>
    /// A note is added only when its count is positive, and its singular or plural pieces are
    /// picked by comparing the count with 1. summary.SameShapeOtherLevel counts counted regions
    /// that match a shape counted earlier on another level.
    /// </summary>
    private static List<string> Notes(RegionSummary summary, int masking, int otherViews,
        int unreadable)
    {
        var notes = new List<string>();
        if (summary.SameShapeOtherLevel > 0)
        {
            notes.Add(Regions(summary.SameShapeOtherLevel) + B()
                + (summary.SameShapeOtherLevel == 1 ? C() : b())
                + c() + (summary.SameShapeOtherLevel == 1 ? d() : D())
                + E() + (summary.SameShapeOtherLevel == 1 ? F() : e())
                + f() + (summary.SameShapeOtherLevel == 1 ? g() : G())
                + H());
        }
        if (otherViews > 0)
        {
            notes.Add(Count(otherViews, h()) + I() + (otherViews == 1 ? J() : i())
                + j());
        }
        if (masking > 0)
        {
            notes.Add(Count(masking, K()) + k() + (masking == 1 ? J() : i())
                + j());
        }
        if (unreadable > 0)
        {
            notes.Add(Count(unreadable, h()) + L() + (unreadable == 1 ? J() : i())
                + j());
        }
        return notes;
    }

    private static string Regions(int count) => count == 1 ? M() : count + l();

    private static string Count(int count, string noun) =>
        count == 1 ? N() + noun : count + k() + noun + m();

    /// <summary>
    /// Null content or details become empty strings, and the dialog offers only a Close button.
    /// </summary>
    private static void Warn(string instruction, string? content, string? details = null)
    {
        new TaskDialog(n())
        {
            MainInstruction = instruction,
            MainContent = content ?? string.Empty,
            ExpandedContent = details ?? string.Empty,
            CommonButtons = TaskDialogCommonButtons.Close,
        }.Show();
    }
}
