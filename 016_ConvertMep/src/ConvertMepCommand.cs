/*
 * Runs the Convert MEP command in Revit. It checks the licence, collects MEP centerlines from the
 * current selection or from a pick, and opens a dialog where the user picks a target kind, type
 * and system. The dialog's preview is built from connection plans that are cached per kind, and
 * the confirmed plan is handed to MepConverter.Run. Choices are remembered in static fields
 * between runs, and the outcome is reported in a TaskDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ConvertMep.Core;
using ConvertMep.UI;
using NamedId = CreatePipe.Models.ElementChoice;

namespace ConvertMep;

[Transaction(TransactionMode.Manual)]
public sealed class ConvertMepCommand : IExternalCommand
{
    private const string Title = "Convert MEP";

    /// <summary>
    /// Last chosen type and system for each kind. They are static, so they survive between command
    /// runs for as long as the class stays loaded, and they are used to pre-fill the dialog.
    /// </summary>
    private static readonly Dictionary<MepKind, ElementId> lastType = new();
    private static readonly Dictionary<MepKind, ElementId> lastSystem = new();

    // Senast valda sortsgrupp. Sparas bara i minnet för den här körningen.
    private static MepKind? lastKind;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // If the licence gate fails, the command cancels before touching any document.
        if (!RalveTor.Licensing.LicenseGate.Ensure(commandData)) return Result.Cancelled;
        UIDocument uiDocument = commandData.Application.ActiveUIDocument;
        // Needs an open project document; a missing document or a family document shows a message
        // and cancels.
        if (uiDocument?.Document == null || uiDocument.Document.IsFamilyDocument)
        {
            Show(Strings.NoProject, null);
            return Result.Cancelled;
        }
        Document document = uiDocument.Document;

        try
        {
            // Pre-selected MEP centerlines are used before asking for a pick.
            List<SourceCurve> sources = Read(
                document, uiDocument.Selection.GetElementIds());

            // Nothing usable was pre-selected, so the user is asked to pick elements instead;
            // pressing Esc during the pick cancels the command quietly.
            if (sources.Count == 0)
            {
                try
                {
                    IList<Reference> picked = uiDocument.Selection.PickObjects(
                        ObjectType.Element, new MepFilter(), Strings.Pick);
                    sources = Read(document, picked.Select(reference => reference.ElementId).ToList());
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // The pick can still yield nothing, for example when every picked element has no
            // usable geometry.
            if (sources.Count == 0)
            {
                Show(Strings.NoneFound, Strings.NonePicked);
                return Result.Cancelled;
            }

            // Beräknad plan cachas per sortsgrupp så att den inte räknas om
            // för varje ny typ.
            Dictionary<string, ConvertPlan> plans = new();
            // The plan depends only on the captured sources and the kind. Because of that,
            // previews for the same kind and the final run all share one computed plan.
            ConvertPlan Plan(MepKind kind)
            {
                string key = kind.ToString();
                if (!plans.TryGetValue(key, out ConvertPlan plan))
                {
                    plan = MepReader.Plan(sources, kind);
                    plans[key] = plan;
                }
                return plan;
            }

            // Ignores the system argument; the preview depends only on the kind and the type.
            PreviewData Refresh(MepKind kind, NamedId type, NamedId system)
                => Preview(document, Plan(kind), kind, type);

            // The dialog opens on the last used kind. On a first run it opens on Pipe only when
            // every source is a pipe; two pipes and one duct give Duct.
            var dialog = Ask(commandData.Application.MainWindowHandle,
                lastKind ?? (sources.All(source => source.Kind == MepKind.Pipe)
                    ? MepKind.Pipe
                    : MepKind.Duct),
                kind => TargetCatalog.Types(document, kind),
                kind => TargetCatalog.SystemTypes(document, kind),
                kind => lastType.TryGetValue(kind, out ElementId saved) ? saved : null,
                kind => lastSystem.TryGetValue(kind, out ElementId saved) ? saved : null,
                Refresh);

            bool confirmed = dialog.Confirmed;
            // Choices are stored before the cancel check, so even a cancelled dialog pre-fills the
            // next run.
            lastKind = dialog.Kind;
            if (dialog.Type != null) lastType[dialog.Kind] = dialog.Type.Id;
            if (dialog.SystemType != null) lastSystem[dialog.Kind] = dialog.SystemType.Id;
            // Proceeds only when the dialog was confirmed and a type was chosen.
            if (!confirmed || dialog.Type == null) return Result.Cancelled;

            // Without a chosen system, InvalidElementId is passed as the system.
            TargetChoice target = new(
                dialog.Kind,
                dialog.Type.Id,
                dialog.SystemType?.Id ?? ElementId.InvalidElementId,
                TargetCatalog.Sizes(document, dialog.Kind, dialog.Type.Id));

            // Converts using the same cached plan the user saw in the preview.
            ConvertResult result = MepConverter.Run(document, Plan(dialog.Kind), target);

            // Keeps only new ids that still resolve to elements, removes duplicates, and then
            // selects them.
            List<ElementId> newIds = result.NewIds.Where(elementId => document.GetElement(elementId) != null)
                .Distinct().ToList();
            if (newIds.Count > 0) uiDocument.Selection.SetElementIds(newIds);
            ShowResult(result, target.Kind);
            // Counts as succeeded only when at least one line was converted.
            return result.Converted > 0 ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception exception)
        {
            // Any other failure shows its message, with the full exception text in the expanded
            // section.
            Show(Strings.UnexpectedError, exception.Message, exception.ToString());
            return Result.Failed;
        }
    }

    /// <summary>
    /// Shows the dialog and returns its choices. Kept out of Execute, so that Execute and the
    /// licence check run even where the window classes cannot be loaded.
    /// </summary>
    private static (bool Confirmed, MepKind Kind, NamedId? Type, NamedId? SystemType) Ask(IntPtr owner,
        MepKind initialKind, Func<MepKind, List<NamedId>> types, Func<MepKind, List<NamedId>> systems,
        Func<MepKind, ElementId?> lastType, Func<MepKind, ElementId?> lastSystem,
        Func<MepKind, NamedId?, NamedId?, PreviewData> preview)
    {
        ConvertWindow dialog = new(owner, initialKind, types, systems, lastType, lastSystem, preview);
        // ShowDialog returns a nullable bool, so both false and null count as not confirmed.
        bool confirmed = dialog.ShowDialog() == true;
        return (confirmed, dialog.Kind, dialog.Type, dialog.SystemType);
    }

    /// <summary>
    /// Reads the selected centerlines, silently dropping elements that
    /// carry no usable geometry.
    /// </summary>
    private static List<SourceCurve> Read(Document document, ICollection<ElementId> ids)
    {
        // Skips ids that no longer resolve and elements for which MepReader.Read returns null.
        return ids.Select(id => document.GetElement(id)).Where(element => element != null)
            .Select(element => MepReader.Read(element)).Where(source => source != null)
            .Select(source => source!).ToList();
    }

    /// <summary>
    /// Translates a connection plan into the rows and summary shown in the
    /// dialog before anything is written to the model.
    /// </summary>
    private static PreviewData Preview(
        Document document, ConvertPlan plan, MepKind kind, NamedId type)
    {
        // With no type chosen the size list is empty, and each row then falls back to its source
        // diameter.
        List<double> targetSizes = type == null
            ? new List<double>()
            : TargetCatalog.Sizes(document, kind, type.Id);

        // Öppna ändar per linje och orsaken till varför.
        Dictionary<ElementId, List<string>> openReason = new();
        // Groups open ends by curve, so a line with several open ends gets one row whose reasons
        // are joined with "; ".
        foreach (OpenEnd open in plan.OpenEnds)
        {
            if (!openReason.TryGetValue(open.Curve.Id, out List<string> reasons))
            {
                reasons = new List<string>();
                openReason[open.Curve.Id] = reasons;
            }
            reasons.Add(Strings.OpenEndMarker + open.Reason);
        }

        List<PreviewRow> rows = new();
        foreach (SourceCurve source in plan.Convert)
        {
            // When SizeMatch.Nearest returns no match, the source diameter is shown as the target
            // size.
            double? matched = SizeMatch.Nearest(targetSizes, source.Diameter);
            double targetSize = matched ?? source.Diameter;
            bool openEnd = openReason.TryGetValue(source.Id, out List<string> reasons);
            rows.Add(new PreviewRow(
                source.Id.ToString(),
                Names.Kind(source.Kind) + "  " + source.TypeName,
                Names.Size(document, source.Kind, source.Diameter) + "  >  "
                    + Names.Size(document, kind, targetSize),
                openEnd ? string.Join("; ", reasons) : string.Empty,
                openEnd));
        }
        // Skipped lines also get rows, with the flag in the last argument set to true. Their size
        // column is filled only for round sources.
        foreach ((SourceCurve source, string skipReason) in plan.Skipped)
        {
            rows.Add(new PreviewRow(
                source.Id.ToString(),
                Names.Kind(source.Kind) + "  " + source.TypeName,
                source.Round ? Names.Size(document, source.Kind, source.Diameter) : string.Empty,
                Strings.KeptAsIs + skipReason,
                true));
        }

        // Placeable counts every junction that has a fitting; crossing counts only those of kind
        // Fitting, so it is a subset of placeable.
        int placeable = plan.Junctions.Count(junction => junction.FittingId != null);
        int crossing = plan.Junctions.Count(junction => junction.Kind == JunctionKind.Fitting
            && junction.FittingId != null);

        // The open-end and skipped parts are appended only when their counts are above zero.
        string summary = Count(plan.Convert.Count, Strings.Lines)
            + Strings.ConvertedSuffix + Names.Kind(kind).ToLowerInvariant() + Strings.Separator
            + Count(placeable, Strings.Junctions)
            + Strings.CrossingConversion
            + Count(crossing, Strings.Fittings) + Strings.PlacedAutomatically
            + (plan.OpenEnds.Count > 0
                ? Strings.Separator + Count(plan.OpenEnds.Count, Strings.OpenEnds) + Strings.OpenAtBadGeometry
                : string.Empty)
            + (plan.Skipped.Count > 0
                ? Strings.Separator + $"{plan.Skipped.Count}" + Strings.SkippedSuffix
                : string.Empty)
            + Strings.Period;

        // The last argument is true only when the plan has at least one line to convert.
        return new PreviewData(rows, summary, plan.Convert.Count > 0);
    }

    /// <summary>
    /// Reports the outcome. Anything not converted is listed with its reason
    /// so nothing disappears silently.
    /// </summary>
    private static void ShowResult(ConvertResult result, MepKind kind)
    {
        string instruction = result.Converted > 0
            ? Count(result.Converted, Strings.Lines) + Strings.ConvertedTo
                + Names.Kind(kind).ToLowerInvariant() + Strings.Period
            : Strings.NothingConverted;

        List<string> sections = new();
        // Connection and radius figures are shown only when something was converted.
        if (result.Converted > 0)
        {
            sections.Add(Count(result.Connected, Strings.Connections)
                + Strings.ConnectionsKept + result.RadiusMatched + Strings.UsedExactRadius);
        }
        if (result.Problems.Count > 0)
        {
            sections.Add(Count(result.Problems.Count, Strings.Problem) + Strings.NotConverted);
        }

        // Lists at most 30 problems in the details. With 45 problems, 30 are listed and a note
        // reports the other 15.
        string details =
            string.Join("\n", result.Problems.Take(30).Select(problem => "• " + problem))
            + (result.Problems.Count > 30
                ? Strings.NoteItemsAboveAreShown + (result.Problems.Count - 30) + Strings.MoreNotShown
                : string.Empty);

        Show(instruction, string.Join("\n", sections), details);
    }

    /// <summary>Formats "3 lines" with correct pluralisation of the noun.</summary>
    private static string Count(int count, string noun)
        => count == 1 ? Strings.OneLine + noun : count + Strings.CountSeparator + noun + "s";

    /// <summary>
    /// A null content or details value becomes an empty string; the dialog has only a Close button.
    /// </summary>
    private static void Show(string instruction, string? content, string? details = null)
    {
        new TaskDialog(Title)
        {
            MainInstruction = instruction,
            MainContent = content ?? string.Empty,
            ExpandedContent = details ?? string.Empty,
            CommonButtons = TaskDialogCommonButtons.Close
        }.Show();
    }

    /// <summary>
    /// Restricts picking to elements that SourceCurve.KindOf recognises. AllowReference returns
    /// false, so sub-element references are refused.
    /// </summary>
    private sealed class MepFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
            => SourceCurve.KindOf(element) != null;

        public bool AllowReference(Reference reference, XYZ position)
            => false;
    }
}
