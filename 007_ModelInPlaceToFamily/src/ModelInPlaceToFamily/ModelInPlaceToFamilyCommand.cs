/*
 * Converts the user's family instances into standalone family files and places them back in the
 * project. The selection, or a pick if the selection holds no family instances, is filtered to
 * instances with a model bounding box. Each one becomes a row with a unique name, a default
 * category and a remembered level, and the rows are edited in a dialog. Each accepted row is
 * written by FamilyConverter.CreateFamilyFile, then loaded and placed in its own transaction
 * inside one transaction group. A failed row gets a failure text and its loaded family is deleted
 * again. The static fields carry the template, folder and level choices from one run to the next
 * within a session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ModelInPlaceToFamily.UI;
using NamedId = CreatePipe.Models.ElementChoice;

namespace ModelInPlaceToFamily
{
    /// <summary>
    /// The command — converts family instances in the active project to standalone
    /// .rfa family files: pick instances, choose their category, levels and target folder,
    /// then each instance is written to its own family file, loaded back and placed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ModelInPlaceToFamilyCommand : IExternalCommand
    {
        private const string Title = "Convert to Family";

        /// <summary>Project unit system -> the template last chosen for it in this session.</summary>
        private static readonly Dictionary<DisplayUnit, string> lastTemplate = new Dictionary<DisplayUnit, string>();
        /// <summary>
        /// Empty until a dialog closes on a folder that exists. Until then, or if the folder is
        /// later removed, the Directory.Exists check falls back to the desktop.
        /// </summary>
        private static string lastFolder = string.Empty;
        /// <summary>
        /// Null before the first dialog in the session. An empty string means the user chose no
        /// level. Any other value is matched by exact name against the project's levels.
        /// </summary>
        private static string lastLevelName;

        /// <inheritdoc />
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // If the licence gate fails, the command only returns Cancelled and shows no message
            // of its own.
            if (!RalveTor.Licensing.LicenseGate.Ensure(commandData))
                return Result.Cancelled;
            return Run(commandData);
        }

        /// <summary>
        /// The work after the licence gate, apart from Execute so that the window's types load
        /// only once the gate has passed.
        /// </summary>
        private static Result Run(ExternalCommandData commandData)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            // Family documents are rejected because the command has to collect levels and families
            // from a project and place instances in it.
            if (uidoc?.Document == null || uidoc.Document.IsFamilyDocument)
            {
                ShowMessage(Strings.OpenProject, null);
                return Result.Cancelled;
            }

            var document = uidoc.Document;

            // Work with the current selection if it holds family instances, otherwise let
            // the user pick them.
            List<FamilyInstance> instances = uidoc.Selection.GetElementIds()
                .Select(id => document.GetElement(id)).OfType<FamilyInstance>().ToList();
            // The pick runs only when the current selection holds no family instances. Pressing
            // Esc makes PickObjects throw OperationCanceledException, which is turned into
            // Cancelled.
            if (instances.Count == 0)
            {
                try
                {
                    instances = uidoc.Selection.PickObjects(ObjectType.Element, new FamilyInstanceFilter(), Strings.PickPrompt)
                        .Select(reference => document.GetElement(reference)).OfType<FamilyInstance>().ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // Instances without a model bounding box are dropped here. If none are left, the user
            // gets a hint and the document is not touched.
            instances = instances.Where(instance => instance.get_BoundingBox(null) != null).ToList();
            if (instances.Count == 0)
            {
                ShowMessage(Strings.NoInstances, Strings.NoInstancesHint);
                return Result.Cancelled;
            }

            // Candidate categories: ones that already have a category family, plus the instances' own.
            List<CategoryOption> categories = FamilyConverter.FamilyCategories
                .Concat(instances.Select(OwnCategory).Where(category => (long)category != (long)BuiltInCategory.INVALID))
                .Distinct()
                .Select(category => new { category, name = Category.GetCategory(document, category)?.Name })
                .Where(item => item.name != null)
                .Select(item => new CategoryOption(item.category, item.name))
                .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            List<Level> levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(level => level.ProjectElevation).ToList();
            // The first choice uses the invalid id to stand for no level, and the real levels
            // follow in order of elevation.
            List<NamedId> levelChoices = new List<NamedId> { new NamedId(ElementId.InvalidElementId, Strings.NoLevel) };
            levelChoices.AddRange(levels.Select(level => new NamedId(level.Id, level.Name)));

            // Holds existing family names compared without case and is handed to the window. It is
            // not changed by the names that UniqueName hands out.
            HashSet<string> takenNames = new HashSet<string>(
                new FilteredElementCollector(document).OfClass(typeof(Family)).Select(family => family.Name),
                StringComparer.OrdinalIgnoreCase);

            // Remember the level between runs within the session.
            ElementId defaultLevel = string.IsNullOrEmpty(lastLevelName)
                ? ElementId.InvalidElementId
                : levels.FirstOrDefault(level => level.Name == lastLevelName)?.Id ?? ElementId.InvalidElementId;

            // A separate copy, so that names given to earlier rows make later rows unique without
            // changing takenNames. For example, if two instances share family "Desk" and neither
            // "Desk" plus the suffix is taken, the first row gets that name and the second gets it
            // followed by the separator and 2.
            HashSet<string> names = new HashSet<string>(takenNames, StringComparer.OrdinalIgnoreCase);
            List<ConvertRow> rows = instances.Select(instance => new ConvertRow(
                    instance,
                    UniqueName(instance.Symbol.FamilyName + Strings.CopySuffix, names),
                    DefaultCategory(instance),
                    defaultLevel))
                .ToList();

            // Each project unit system keeps its own template choice for the session.
            DisplayUnit unit = document.DisplayUnitSystem;
            // A remembered template is used only while its file still exists. Otherwise
            // FamilyConverter picks a default for the application and document.
            string template = lastTemplate.TryGetValue(unit, out string remembered) && File.Exists(remembered)
                ? remembered
                : FamilyConverter.DefaultTemplate(commandData.Application.Application, document);

            string folder = Directory.Exists(lastFolder)
                ? lastFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            ToFamilyWindow window = new ToFamilyWindow(
                commandData.Application.MainWindowHandle, rows, categories, levelChoices, template, folder, takenNames);
            bool accepted = window.ShowDialog() == true;
            // The choices are remembered before the accepted check, so cancelling the dialog still
            // keeps the template, folder and level for the next run.
            if (File.Exists(window.TemplatePath))
                lastTemplate[unit] = window.TemplatePath;
            if (Directory.Exists(window.Folder))
                lastFolder = window.Folder;
            if (window.ChosenLevel != null)
                lastLevelName = window.ChosenLevel.Id == ElementId.InvalidElementId ? string.Empty : window.ChosenLevel.Name;
            if (!accepted)
                return Result.Cancelled;

            int placed = 0;
            // The group makes all placements a single undo step through Assimilate. If nothing was
            // placed, the whole group is rolled back.
            using (TransactionGroup group = new TransactionGroup(document, Strings.ConvertToFamily))
            {
                group.Start();
                foreach (ConvertRow row in rows)
                {
                    string filePath = Path.Combine(window.Folder, row.FamilyName + Strings.FamilyFileExtension);
                    // When file creation fails the row is skipped and no removal is attempted.
                    if (!FamilyConverter.CreateFamilyFile(
                            commandData.Application.Application, document, row, window.TemplatePath, filePath, out Family loaded))
                        continue;

                    // Place the copy in its own transaction, so a failed placement can be rolled
                    // back and the loaded family removed from the project again.
                    using (Transaction transaction = new Transaction(document, Strings.ConvertToFamily))
                    {
                        transaction.Start();
                        bool success;
                        try
                        {
                            success = FamilyConverter.LoadAndPlace(document, row, filePath, loaded);
                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
                        {
                            row.Failure = Strings.FailedPlace + exception.Message + Strings.DotPeriod;
                            success = false;
                        }

                        // Commit can still return a status other than Committed. Only a committed
                        // placement is counted, and it skips the removal below.
                        if (success && transaction.Commit() == TransactionStatus.Committed)
                        {
                            placed++;
                            continue;
                        }

                        // RollBack is called only while the transaction is still Started, so it is
                        // never tried on one that Commit has already ended.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();
                        // A failure text set earlier by the converter or by the catch above is
                        // kept. Otherwise a generic message is used.
                        row.Failure ??= Strings.PlaceFailedUnknown;
                    }

                    // Reached only after a failed placement. The loaded family is deleted in a
                    // transaction of its own.
                    RemoveFamily(document, loaded);
                }

                if (placed > 0)
                    group.Assimilate();
                else
                    group.RollBack();
            }

            ShowResult(rows, placed, window.Folder);

            return placed > 0 ? Result.Succeeded : Result.Cancelled;
        }

        private static void RemoveFamily(Document document, Family family)
        {
            // The family may be null or no longer valid. The rollback above can have undone the
            // load, and then there is nothing to delete.
            if (family == null || !family.IsValidObject)
                return;
            using (Transaction transaction = new Transaction(document, Strings.ConvertToFamily))
            {
                transaction.Start();
                // If the delete throws, the transaction is rolled back and the family stays in the
                // project without any message.
                try
                {
                    document.Delete(family.Id);
                    transaction.Commit();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    transaction.RollBack();
                }
            }
        }

        /// <summary>
        /// The counter starts at 2, so the first clash becomes name, separator, 2. If both name and
        /// that form are taken, the next try is name, separator, 3. The result is added to used,
        /// and the comparison follows the set's comparer, which ignores case here.
        /// </summary>
        private static string UniqueName(string name, HashSet<string> used)
        {
            string result = name;
            int counter = 2;
            while (used.Contains(result))
                result = name + Strings.NumberSeparator + counter++;
            used.Add(result);
            return result;
        }

        /// <summary>
        /// Instances whose category is missing or has no built-in category default to Generic
        /// Models.
        /// </summary>
        private static BuiltInCategory DefaultCategory(FamilyInstance instance)
        {
            BuiltInCategory own = OwnCategory(instance);
            if ((long)own != (long)BuiltInCategory.INVALID)
                return own;
            return BuiltInCategory.OST_GenericModel;
        }

        /// <summary>
        /// A null category is reported as INVALID, so callers need only one check.
        /// </summary>
        private static BuiltInCategory OwnCategory(FamilyInstance instance) =>
            instance.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;

        /// <summary>
        /// Failed rows are listed first, with element id, family name and reason, up to ten. A
        /// count line stands for the rest. Notes are shown only for rows that did not fail, also
        /// capped at ten.
        /// </summary>
        private static void ShowResult(IList<ConvertRow> rows, int placed, string folder)
        {
            List<ConvertRow> failed = rows.Where(row => row.Failure != null).ToList();
            string title = Strings.ConvertToFamily;
            // With 3 placed the headline is "3", the many-prefix and the common suffix. With 1
            // placed it is the single form followed by the same suffix.
            string headline = placed > 0
                ? (placed == 1 ? Strings.ResultConvertedOne : placed + Strings.ResultConvertedManyPrefix) + Strings.ResultConvertedMany
                : Strings.ResultConvertedNone;

            List<string> lines = new List<string>();
            if (placed > 0)
                lines.Add(Strings.ResultPlacedIn + folder);

            foreach (ConvertRow row in failed.Take(10))
                lines.Add(row.Element.Id + Strings.ResultFailedLine2 + row.Element.Symbol.FamilyName + Strings.ResultFailedLine3 + row.Failure + Strings.ResultLineEnd);
            if (failed.Count > 10)
                lines.Add(Strings.ResultFileMore + (failed.Count - 10) + Strings.MoreRowsSuffix);

            List<ConvertRow> notes = rows.Where(row => row.Failure == null && row.Note != null).ToList();
            foreach (ConvertRow row in notes.Take(10))
                lines.Add(row.FamilyName + Strings.ResultNoteSeparator + row.Note + Strings.ResultLineEnd);
            if (notes.Count > 10)
                lines.Add(Strings.ResultFileMore + (notes.Count - 10) + Strings.MoreNotesSuffix);

            new TaskDialog(title)
            {
                MainInstruction = headline,
                MainContent = string.Join(Strings.ResultLineSeparator, lines),
                CommonButtons = TaskDialogCommonButtons.Close
            }.Show();
        }

        /// <summary>
        /// Null content is shown as an empty body.
        /// </summary>
        private static void ShowMessage(string instruction, string content)
        {
            new TaskDialog(Strings.ConvertToFamily)
            {
                MainInstruction = instruction,
                MainContent = content ?? string.Empty,
                CommonButtons = TaskDialogCommonButtons.Close
            }.Show();
        }

        /// <summary>Selects family instances.</summary>
        private sealed class FamilyInstanceFilter : ISelectionFilter
        {
            /// <summary>
            /// Any family instance can be picked. AllowReference returning false keeps sub-element
            /// references such as faces and edges from being selected.
            /// </summary>
            public bool AllowElement(Element element) => element is FamilyInstance;

            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
