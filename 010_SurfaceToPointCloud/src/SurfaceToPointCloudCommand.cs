/*
 * Fits selected Revit elements to the ground points of the point clouds visible in the active
 * view. Run first confirms a project with a visible point cloud. It then takes supported
 * pre-selected elements, or asks for a pick, and shows a settings window given the session-wide
 * `last` options, reading that same instance back as the fit options. Non-topography elements are
 * fitted one transaction each inside one group, and topography surfaces are fitted after the group
 * closes. One progress window spans both loops, and the per-element FitResult records feed the
 * closing summary dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalveTor.Licensing;
using SurfaceToPointCloud.Core;
using SurfaceToPointCloud.UI;

namespace SurfaceToPointCloud;

/// <summary>
/// Manual mode lets the command open its own TransactionGroup and per-element Transactions.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SurfaceToPointCloudCommand : IExternalCommand
{
    private const string Title = "Surface to Point Cloud";

    // Lives for the session, so the settings carry over between runs.
    private static FitOptions last = new();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A refused licence ends the command as Cancelled before the document is touched.
        if (!LicenseGate.Ensure(commandData))
            return Result.Cancelled;
        return Run(commandData);
    }

    /// <summary>
    /// The work after the licence gate, kept out of Execute so that Execute and the gate run even
    /// where the window classes cannot be loaded.
    /// </summary>
    private static Result Run(ExternalCommandData commandData)
    {
        var uidocument = commandData.Application.ActiveUIDocument;
        // The null-conditional covers having no open document at all; family documents are turned
        // away too.
        if (uidocument?.Document == null || uidocument.Document.IsFamilyDocument)
        {
            ShowMessage(Strings.OpenProject, null);
            return Result.Cancelled;
        }
        var document = uidocument.Document;

        // Any point cloud at all is checked first, so a cloud that exists but is hidden in the
        // active view gets its own message.
        if (!new FilteredElementCollector(document).OfClass(typeof(PointCloudInstance)).Any())
        {
            ShowMessage(Strings.NoPointCloud, Strings.NoPointCloudDetail);
            return Result.Cancelled;
        }

        var clouds = PointCloudReader.VisibleClouds(document, uidocument.ActiveView);
        if (clouds.Count == 0)
        {
            ShowMessage(Strings.HiddenPointCloud, Strings.HiddenPointCloudDetail);
            return Result.Cancelled;
        }

        // Pre-select support: supported elements that are already selected are used without a pick.
        var targets = uidocument.Selection.GetElementIds()
            .Select(id => document.GetElement(id))
            .Where(element => element != null && SurfaceFitter.IsSupported(element))
            .ToList();

        // The user is asked to pick only when nothing usable is pre-selected; unsupported selected
        // elements are dropped without notice.
        if (targets.Count == 0)
        {
            try
            {
                // Pressing Escape throws Revit's OperationCanceledException, which ends the
                // command as Cancelled.
                targets = uidocument.Selection.PickObjects(ObjectType.Element, new SurfaceFilter(),
                        Strings.PickMessage)
                    .Select(reference => document.GetElement(reference)).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
        }

        if (targets.Count == 0)
            return Result.Cancelled;

        var units = document.GetUnits();
        // The window formats and parses lengths in the document's units; the parser yields null
        // for text that does not parse.
        var window = new SurfaceWindow(commandData.Application.MainWindowHandle,
            Summary(targets),
            last,
            length => UnitFormatUtils.Format(units, SpecTypeId.Length, length, false),
            text => UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out var parsed) ? parsed : null);
        // ShowDialog returns a nullable bool, so both false and null cancel.
        if (window.ShowDialog() != true)
            return Result.Cancelled;
        var options = last;

        var results = new List<FitResult>();
        // Everything that is not a TopographySurface counts as a slab; both lists keep the
        // selection order.
        var slabs = targets.Where(element => element is not TopographySurface).ToList();
        var terrains = targets.OfType<TopographySurface>().ToList();
        var progress = new ProgressWindow(commandData.Application.MainWindowHandle);
        progress.Show();
        // One reporter counts across both lists, so topography indices continue after the slabs:
        // with 3 slabs and 2 surfaces, the surfaces report as 3 and 4.
        var reporter = new Progress(progress, targets.Count);
        try
        {
            using (var group = new TransactionGroup(document, Strings.CommandTitle))
            {
                group.Start();

                for (var i = 0; i < slabs.Count; i++)
                {
                    var slab = slabs[i];
                    reporter.Element(i, Name(slab));

                    var result = new FitResult(slab);
                    results.Add(result);

                    var stats = new ReadStats();
                    // ReadGround fills stats while reading; with no ground points the reason comes
                    // from those stats and no transaction is opened.
                    var ground = SurfaceFitter.ReadGround(clouds, slab, options, stats, reporter);
                    if (ground.Count == 0)
                    {
                        result.Failure = SurfaceFitter.NoPointsReason(stats);
                        continue;
                    }

                    // Each slab gets its own transaction and its own QuietFailures, so a refused
                    // edit rolls back only that slab and keeps its own error texts.
                    using var transaction = new Transaction(document, Strings.CommandTitle);
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    var failures = new QuietFailures();
                    failureOptions.SetFailuresPreprocessor(failures);
                    // Failures of a rolled-back edit are cleared instead of being posted
                    // afterwards.
                    failureOptions.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(failureOptions);

                    transaction.Start();
                    try
                    {
                        SurfaceFitter.FitSlab(document, slab, ground, options, result, reporter);
                    }
                    catch (Autodesk.Revit.Exceptions.ApplicationException exception)
                    {
                        // A Revit API exception from the fit becomes this element's failure and
                        // leads to the rollback below, without ending the command.
                        result.Failure = Strings.CouldNotUpdate + exception.Message + Strings.Period;
                    }

                    if (result.Failure != null)
                    {
                        transaction.RollBack();
                        continue;
                    }

                    // Commit returns a status other than Committed when the preprocessor asked for
                    // rollback; the collected error texts then explain why.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        result.Failure = ShapeRefused(result, failures.Errors);
                }

                // Here results holds only slab results; the group merges into one undo step if any
                // slab fitted, and otherwise rolls back, including when there were no slabs.
                if (results.Any(proposal => proposal.Failure == null))
                    group.Assimilate();
                else
                    group.RollBack();
            }

            // Topography surfaces are fitted outside the group, with no transaction opened here;
            // FitToposurface gets the document and a fresh QuietFailures instead.
            foreach (var terrain in terrains)
            {
                reporter.Element(slabs.Count + terrains.IndexOf(terrain), Name(terrain));

                var result = new FitResult(terrain);
                results.Add(result);

                var stats = new ReadStats();
                var ground = SurfaceFitter.ReadGround(clouds, terrain, options, stats, reporter);
                if (ground.Count == 0)
                {
                    result.Failure = SurfaceFitter.NoPointsReason(stats);
                    continue;
                }

                try
                {
                    SurfaceFitter.FitToposurface(document, terrain, ground, options, result,
                        new QuietFailures(), reporter);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException exception)
                {
                    result.Failure = Strings.CouldNotUpdate + exception.Message + Strings.Period;
                }
            }
        }
        catch (System.OperationCanceledException)
        {
            return Result.Cancelled;
        }
        finally
        {
            progress.Close();
        }

        if (results.Any(result => result.IsNoteworthy))
            ShowResult(results);

        // The command succeeds if at least one element of either kind fitted.
        return results.Any(result => result.Failure == null) ? Result.Succeeded : Result.Cancelled;
    }

    /// <summary>
    /// Shows the category name, or a fallback when the element has no category, followed by the
    /// element id.
    /// </summary>
    private static string Name(Element element) =>
        $"{element.Category?.Name ?? Strings.FallbackName}{Strings.IdSeparator}{element.Id}";

    /// <summary>
    /// A shape edit Revit rolled back with a shadowing error after a real drop gets its own
    /// message; otherwise the raw error text is reported.
    /// </summary>
    private static string ShapeRefused(FitResult result, IList<string> errors)
    {
        // MaxDrop is in Revit's internal feet, so 0.001 is about 0.3 mm. The message shows
        // millimetres: a 0.05 ft drop times 304.8 is 15.24 mm.
        if (result.MaxDrop > 0.001 && errors.Any(e =>
                e.IndexOf(Strings.ShadowRuleIdentifier, StringComparison.OrdinalIgnoreCase) >= 0))
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.ShadowRefused, result.MaxDrop * 304.8);

        // Otherwise up to three distinct error texts follow the prefix; with no errors, only the
        // prefix is returned.
        return Strings.CouldNotUpdatePrefix +
               (errors.Count > 0 ? Strings.Opening + string.Join(Strings.Separator, errors.Distinct().Take(3)) + Strings.Period : string.Empty);
    }

    private static string Summary(IList<Element> targets)
    {
        // Elements without a category group under their .NET type name; each group becomes its key
        // followed by its count.
        var parts = targets.GroupBy(element => element.Category?.Name ?? element.GetType().Name)
            .Select(group => group.Key + Strings.Kind + group.Count())
            .ToList();
        return Strings.SummaryPrefix + string.Join(Strings.Separator, parts) + Strings.SummarySuffix;
    }

    private static void ShowResult(IList<FitResult> results)
    {
        var fitted = results.Where(result => result.Failure == null).ToList();

        // When something fitted, the heading gives the count in singular or plural form; when
        // nothing fitted, it uses a separate heading.
        var instruction = fitted.Count == 0
            ? Strings.ResultHeadingNone
            : (fitted.Count == 1 ? Strings.Surface1 : fitted.Count + Strings.Surfaces) + Strings.ResultHeadingShapeRefused;

        var lines = new List<string>();
        // Only the first twelve results get lines, though a result that hit its limit adds a note
        // line of its own; with 15 results, three are folded into the closing count.
        foreach (var result in results.Take(12))
        {
            var name = (result.Element.Category?.Name ?? Strings.FallbackName) + Strings.IdSeparator + result.Element.Id;
            if (result.Failure != null)
            {
                lines.Add(name + Strings.Kind + result.Failure + Strings.SummarySuffix);
                continue;
            }

            var detail = $"{name}{Strings.Kind}{result.PointsSet} ";
            // The edge count is appended only to the new-points entry, and each extra entry
            // appears only when its count is above zero.
            var edge = result.EdgePointsAdded > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.DetailEdge, result.EdgePointsAdded)
                : string.Empty;
            var extra = new List<string>();
            if (result.PointsAdded > 0)
                extra.Add(result.PointsAdded + Strings.New + edge);
            if (result.CornersKept > 0)
                extra.Add(result.CornersKept + Strings.DetailCornersKept);
            if (result.EdgePointsRefused > 0)
                extra.Add(result.EdgePointsRefused + Strings.DetailEdgeSkipped);
            if (result.Interpolated > 0)
                extra.Add(result.Interpolated + Strings.DetailInterpolated);
            if (result.Unchanged > 0)
                extra.Add(result.Unchanged + Strings.DetailUnchanged);
            lines.Add(detail + (extra.Count > 0 ? Strings.Opening + string.Join(Strings.Separator, extra) + Strings.Period : string.Empty) + Strings.SummarySuffix);

            if (result.LimitReached)
                lines.Add(Strings.LimitNote);
        }

        if (results.Count > 12)
            lines.Add(Strings.MorePrefix + (results.Count - 12) + Strings.MoreSuffix);

        ShowMessage(instruction, string.Join(Strings.Break, lines));
    }

    private static void ShowMessage(string instruction, string? content) =>
        new TaskDialog(Strings.CommandTitle)
        {
            MainInstruction = instruction,
            MainContent = content ?? string.Empty,
            CommonButtons = TaskDialogCommonButtons.Close
        }.Show();

    private sealed class SurfaceFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) => SurfaceFitter.IsSupported(element);
        /// <summary>
        /// Every reference is refused, so AllowElement is the only test during the element pick.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    /// <summary>
    /// Clears the warnings of a shape edit and rolls back only on actual errors, whose
    /// texts are kept.
    /// </summary>
    private sealed class QuietFailures : IFailuresPreprocessor
    {
        public List<string> Errors { get; } = [];

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            // Every failure whose severity is not Warning counts as an error.
            var errors = failuresAccessor.GetFailureMessages()
                .Where(failure => failure.GetSeverity() != FailureSeverity.Warning)
                .Select(failure => failure.GetDescriptionText())
                .ToList();

            // Texts are appended, so Errors keeps everything this instance has seen;
            // ProceedWithRollBack makes the commit fail.
            if (errors.Count > 0)
            {
                Errors.AddRange(errors);
                return FailureProcessingResult.ProceedWithRollBack;
            }

            // When there are only warnings, deleting them lets the transaction commit without
            // showing them.
            failuresAccessor.DeleteAllWarnings();
            return FailureProcessingResult.Continue;
        }
    }
}
