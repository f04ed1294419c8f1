/*
 * Runs a Revit command that, after a licence check and a check for an open project document, opens
 * a modal dialog for finding and joining model elements by category. The dialog and the loop
 * around it share one AutoJoinState, so choices persist from one showing to the next. When the
 * user asks to pick elements, the dialog closes and Revit's element selection runs. The dialog
 * then reopens with the picked ids and the same state. The dialog searches and applies through
 * callbacks that carry the document and view, and the command reports success only if some pass
 * changed the model.
 */
using AutoJoin.Core;
using AutoJoin.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalveTor.Licensing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoJoin
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for the command, so any model change must
    /// happen inside transactions the called code opens itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class AutoJoinCommand : IExternalCommand
    {
        private const string Title = "Auto Join";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.Ensure(commandData))
                return Result.Cancelled;

            var uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc?.Document == null || uidoc.Document.IsFamilyDocument)
            {
                ShowMessage("Auto Join works in project documents only.", null);
                return Result.Cancelled;
            }

            var document = uidoc.Document;
            var categories = JoinService.Categories(document);
            if (categories.Count == 0)
            {
                ShowMessage("No joinable model elements were found in this document.", null);
                return Result.Cancelled;
            }

            var state = new AutoJoinState();
            var preselected = uidoc.Selection.GetElementIds().ToList();
            // An existing selection seeds the picked set and switches the scope to it, so
            // preselected elements are used without picking again.
            if (preselected.Count > 0)
            {
                state.Picked.AddRange(preselected);
                state.UsePicked = true;
            }

            var view = document.ActiveView;
            // Templates, schedules and sheets do not count as usable views. In that case Find gets
            // a null view and searches the whole document.
            bool viewUsable = view != null && !view.IsTemplate
                && !(view is ViewSchedule) && !(view is ViewSheet);

            bool changed = false;
            while (true)
            {
                // Each pass shows the dialog modally. Picking has to wait until the dialog has
                // closed.
                var (anyChanged, pickRequested) = ShowWindow(commandData, categories, state, viewUsable, document, view);
                // The flag is OR-accumulated. If the first pass changes joins and the second
                // closes with no change, the command still returns Succeeded.
                changed |= anyChanged;

                if (!pickRequested)
                    break;

                try
                {
                    var references = uidoc.Selection.PickObjects(ObjectType.Element, new ModelElementFilter(), Strings.PickElements);
                    // A new pick replaces the previous one rather than adding to it. An empty pick
                    // turns UsePicked off, so the scope falls back to the chosen categories.
                    state.Picked.Clear();
                    state.Picked.AddRange(references.Select(reference => reference.ElementId));
                    state.UsePicked = state.Picked.Count > 0;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Selection cancelled, dialog reopens with the previous state.
                }
            }

            return changed ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Shows the dialog and returns what it did. Kept out of Execute, so that Execute and the
        /// licence check run even where the window classes cannot be loaded.
        /// </summary>
        private static (bool AnyChanged, bool PickRequested) ShowWindow(ExternalCommandData commandData,
            List<CategoryChoice> categories, AutoJoinState state, bool viewUsable, Document document, View view)
        {
            // Find and Apply are passed as callbacks, so the window runs searches and applies
            // changes against this document without holding it itself.
            var window = new AutoJoinWindow(
                commandData.Application.MainWindowHandle,
                categories,
                state,
                viewUsable,
                current => Find(document, current, viewUsable ? view : null),
                (pairs, action, progress) => JoinService.Apply(document, pairs, action, progress));
            window.ShowDialog();
            return (window.AnyChanged, window.PickRequested);
        }

        private static FindResult Find(Document document, AutoJoinState current, View view)
        {
            // VisibleOnly narrows the search only when a usable view was passed in. Otherwise
            // scopeView is null and the whole document is searched.
            var scopeView = current.VisibleOnly ? view : null;
            IEnumerable<Element> pool;
            if (current.UsePicked)
            {
                // Picked ids are resolved afresh on each search, and ids whose element no longer
                // exists are dropped. CategoriesA is not applied to picked elements.
                pool = current.Picked.Select(id => document.GetElement(id))
                    .Where(element => element != null)
                    .ToList();
            }
            else
            {
                var collector = scopeView != null
                    ? new FilteredElementCollector(document, scopeView.Id)
                    : new FilteredElementCollector(document);
                // Only element instances in the A categories are collected; element types are
                // excluded.
                pool = collector.WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(current.CategoriesA.ToList()))
                    .ToList();
            }

            // Cut order applies only in joined mode; otherwise Any is passed.
            return JoinService.Find(document, pool, current.CategoriesB.ToList(), current.Joined, scopeView,
                current.Joined ? current.CutOrder : CutOrder.Any);
        }

        private static void ShowMessage(string instruction, string content)
        {
            new TaskDialog(Title)
            {
                MainInstruction = instruction,
                MainContent = content ?? string.Empty,
                CommonButtons = TaskDialogCommonButtons.Close
            }.Show();
        }

        /// <summary>
        /// Only elements with a model category can be picked. AllowReference returns false, so only
        /// whole elements can be picked, not references.
        /// </summary>
        private sealed class ModelElementFilter : ISelectionFilter
        {
            public bool AllowElement(Element element) => element.Category != null && element.Category.CategoryType == CategoryType.Model;
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
