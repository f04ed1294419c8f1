/*
 * Runs an external command that checks a licence, requires an active 3D view that shows point
 * cloud instances, and asks for pipe type, system type and level in a dialog. It then loops: the
 * user picks points on the point cloud, StraightPipeSolver fits a straight pipe to them, and
 * PipeCreator builds that pipe. The loop ends when a pick returns fewer than two points or the
 * user cancels; a failed fit or create shows a message and goes back to picking. Once the loop
 * stage is entered, picker.Finish runs on every exit and is told whether any pipe was made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CreatePipe.Models;
using CreatePipe.Services;
using CreatePipe.UI;

namespace CreatePipe
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public sealed class CreatePipeCommand : IExternalCommand
    {
        private const string Title = "Create Pipe";
        private const double MinimumPickDistanceMm = 20.0;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // If the gate refuses, the command ends as Cancelled before the document or view is
            // read.
            if (!RalveTor.Licensing.LicenseGate.Ensure(commandData))
                return Result.Cancelled;
            return Run(commandData, ref message);
        }

        /// <summary>
        /// The work after the licence gate, kept out of Execute so that Execute and the gate run
        /// even where the window classes cannot be loaded.
        /// </summary>
        private static Result Run(ExternalCommandData commandData, ref string message)
        {
            var uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null || uiDocument.Document == null)
            {
                ShowMessage(Obf.DoNotActivateProject(), null);
                return Result.Cancelled;
            }

            var document = uiDocument.Document;
            // The as cast gives null for plan, section and other non-3D views, so only a 3D view
            // gets past this check.
            var view = uiDocument.ActiveView as View3D;
            if (view == null)
            {
                ShowMessage(Obf.Activate3DForPlacement(), Obf.UseProjectionOperate());
                return Result.Cancelled;
            }

            // The collector is scoped to the view, so it only counts point clouds visible in this
            // view, not every point cloud in the document.
            var pointCloudIds = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(PointCloudInstance))
                .Select(element => element.Id)
                .ToList();
            if (pointCloudIds.Count == 0)
            {
                ShowMessage(Obf.PointCloudNotFound(), Obf.ImportPointCloudFirst());
                return Result.Cancelled;
            }

            // The dialog result is only checked inside the try below, so a cancelled dialog still
            // passes through the finally and calls picker.Finish(false).
            var ui = new CreatePipeUI(document);
            var dialogResult = ui.ShowDialog();
            var picker = new SurfacePointPicker(
                uiDocument,
                view,
                Title,
                Obf.EscToFinishPipe(),
                Obf.DoneActionText(),
                MinimumPickDistanceMm);
            var createdPipeIds = new List<ElementId>();

            try
            {
                PipeTypeHelper.ResetCache();

                if (!dialogResult.GetValueOrDefault()) return Result.Cancelled;

                var pipeTypeId = ui.SelectedPipeType.Id;
                var systemTypeId = ui.SelectedSystemType.Id;
                var levelId = ui.SelectedLevel.Id;
                var settings = PipeCreationSettings.CreateAutomatic(pipeTypeId, systemTypeId, levelId);
                var pipeType = document.GetElement(settings.PipeTypeId) as PipeType;
                if (pipeType == null)
                {
                    ShowMessage(Obf.PipeTypeNotFound(), Obf.LoadPipeFirst());
                    return Result.Cancelled;
                }

                var availableDiameters = PipeTypeHelper.GetAvailableDiameters(document, pipeType);
                // The offset is the largest positive diameter clamped to 100–500 mm, kept in feet.
                // For example, a largest size of 150 mm gives 150 mm, 50 mm gives 100 mm, and 600
                // mm gives 500 mm. If no size has a positive diameter, it stays at 500 mm.
                var defaultOffsetFeet = LengthUnitConverter.MmToFeet(500.0);
                // Uses the outer diameter and falls back to the nominal one when the outer is not
                // positive. Sizes where both are zero or negative are dropped.
                var targetDiameters = availableDiameters
                    .Select(size => size.OuterDiameter > 0 ? size.OuterDiameter : size.NominalDiameter)
                    .Where(value => value > 0)
                    .ToList();
                if (targetDiameters.Count > 0)
                    defaultOffsetFeet = Math.Min(
                        LengthUnitConverter.MmToFeet(500.0),
                        Math.Max(LengthUnitConverter.MmToFeet(100.0), targetDiameters.Max()));

                var solver = new StraightPipeSolver(document, view, settings.MaxPointsPerSlice);
                var creator = new PipeCreator(document, settings);

                // Each pass places one pipe run. The loop is left only by a return or an
                // exception.
                while (true)
                {
                    var picks = picker.Pick(pointCloudIds, defaultOffsetFeet, out var instance);
                    // Fewer than two points ends the command. It returns Succeeded if earlier
                    // passes created pipes, otherwise Cancelled.
                    if (picks.Count < 2)
                        return createdPipeIds.Count > 0 ? Result.Succeeded : Result.Cancelled;

                    var fit = solver.Solve(instance, picks, availableDiameters);
                    if (!fit.Success)
                    {
                        ShowMessage(Obf.CannotGenerateIns(), fit.FailureReason + Obf.RecheckAlignmentIns());
                        // Going back to picking keeps the pipes already created and the total in
                        // createdPipeIds.
                        continue;
                    }

                    var result = creator.Create(fit);
                    if (!result.Success)
                    {
                        ShowMessage(Obf.CannotCreateBillboard(), result.FailureReason + Obf.RetryPointSelectionIns());
                        continue;
                    }

                    createdPipeIds.AddRange(result.PipeIds);
                    // Clearing the selection and refreshing makes the new pipe visible before the
                    // next pick starts.
                    uiDocument.Selection.SetElementIds(new List<ElementId>());
                    uiDocument.RefreshActiveView();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling mid-pick returns Succeeded if pipes were created, and the
                // finally block still reports those pipes to the picker.
                return createdPipeIds.Count > 0 ? Result.Succeeded : Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Setting message hands the error text back to Revit along with the Failed result.
                message = ex.Message;
                ShowMessage(Obf.PipeFailedBillboard(), ex.Message);
                return Result.Failed;
            }
            finally
            {
                picker.Finish(createdPipeIds.Count > 0);
            }
        }

        /// <summary>
        /// If content is null or empty, the dialog shows only the main instruction.
        /// </summary>
        private static void ShowMessage(string instruction, string content)
        {
            var dialog = new TaskDialog(Title)
            {
                MainInstruction = instruction
            };
            if (!string.IsNullOrEmpty(content)) dialog.MainContent = content;
            dialog.Show();
        }
    }
}
