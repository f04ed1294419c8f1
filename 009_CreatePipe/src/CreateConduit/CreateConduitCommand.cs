/*
 * Runs a Revit command that checks the licence, the open project, the active 3D view, its visible
 * point clouds and the available conduit types. It then asks for a conduit type and level, and
 * loops on pairs of points picked on the point cloud. For each pair, StraightPipeSolver fits a
 * straight run against the type's catalogue sizes, and ConduitCreator builds the conduit. The loop
 * ends when a pick returns fewer than two points or the pick is cancelled. The result is Succeeded
 * only if at least one conduit was created, and picker.Finish runs on every exit from the loop.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using RalveTor.Licensing;
using CreateConduit.Services;
using CreateConduit.UI;
using CreatePipe.Models;
using CreatePipe.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreateConduit;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class CreateConduitCommand : IExternalCommand
{
    private const string Title = "Create Conduit";
    /// <summary>
    /// Passed to the picker as a raw millimetre value, unlike the search diameter, which is
    /// converted to feet before use.
    /// </summary>
    private const double MinimumPickDistanceMm = 20.0;
    /// <summary>
    /// Handed to the solver's constructor as its cap on points per slice.
    /// </summary>
    private const int MaxPointsPerSlice = 2000;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A failed gate cancels the command without showing a message here.
        if (!LicenseGate.Ensure(commandData))
            return Result.Cancelled;
        return Run(commandData, ref message);
    }

    /// <summary>
    /// The work after the licence gate, kept out of Execute so that Execute and the gate run even
    /// where the window classes cannot be loaded.
    /// </summary>
    private static Result Run(ExternalCommandData commandData, ref string message)
    {
        UIDocument uiDocument = commandData.Application.ActiveUIDocument;
        // Stops when there is no active UI document or when the family editor is active.
        if (uiDocument?.Document == null || uiDocument.Document.IsFamilyDocument)
        {
            ShowMessage("Open a Revit project document.", null);
            return Result.Cancelled;
        }

        Document document = uiDocument.Document;
        if (uiDocument.ActiveView is not View3D view3D)
        {
            ShowMessage("Open a 3D view.", "Switch to a 3D view that shows the point cloud and run the command again.");
            return Result.Cancelled;
        }

        // The collector is scoped to the view, so only point clouds visible in it are offered to
        // each pick.
        List<ElementId> pointCloudIds = new FilteredElementCollector(document, view3D.Id)
            .OfClass(typeof(PointCloudInstance))
            .ToElementIds()
            .ToList();
        if (pointCloudIds.Count == 0)
        {
            ShowMessage("No point cloud was found in the active 3D view.", "Link a point cloud or make it visible in this view.");
            return Result.Cancelled;
        }

        // Checked before the window opens, so the type list in the dialog is not empty.
        if (!new FilteredElementCollector(document).OfClass(typeof(ConduitType)).Any())
        {
            ShowMessage("This project does not contain conduit types.", "Load or create a conduit type and run the command again.");
            return Result.Cancelled;
        }

        CreateConduitUI setupWindow = new(document);
        if (setupWindow.ShowDialog() != true)
            return Result.Cancelled;

        // Re-fetching by id guards against the chosen type no longer resolving to a ConduitType.
        if (document.GetElement(setupWindow.SelectedConduitType.Id) is not ConduitType conduitType)
        {
            ShowMessage("The selected conduit type is no longer available.", "Run the command again and choose another conduit type.");
            return Result.Cancelled;
        }

        // The same size list feeds both the search diameter below and every solve in the loop.
        List<PipeSizeOption> conduitSizes = ConduitSizeTable.Of(document, conduitType);
        // Start search diameter: the largest catalogue size clamped to 100–500 mm, or 500 mm when
        // the catalogue has no positive sizes. Example: a largest size of 50 mm gives 100 mm.
        double searchDiameter = LengthUnitConverter.MmToFeet(500.0);
        // The outer diameter is preferred, and the nominal diameter is used when the outer one is
        // not positive; a size with neither positive is dropped.
        List<double> diameters = conduitSizes
            .Select(size => size.OuterDiameter > 0 ? size.OuterDiameter : size.NominalDiameter)
            .Where(value => value > 0)
            .ToList();
        if (diameters.Count > 0)
            searchDiameter = Math.Min(
                LengthUnitConverter.MmToFeet(500.0),
                Math.Max(LengthUnitConverter.MmToFeet(100.0), diameters.Max()));

        SurfacePointPicker picker = new(uiDocument, view3D, Title,
            "Pick the first conduit point on the point cloud, or press ESC to exit.",
            "Pick the second conduit point on the point cloud, or press ESC to exit.",
            MinimumPickDistanceMm);

        int createdCount = 0;
        try
        {
            // Created inside the try, so a failure while constructing them still reaches the catch
            // blocks and the finally.
            StraightPipeSolver solver = new(document, view3D, MaxPointsPerSlice);
            ConduitCreator creator = new(document, conduitType.Id, setupWindow.SelectedLevel.Id);

            while (true)
            {
                List<PickedSurfacePoint> pickedPoints = picker.Pick(pointCloudIds, searchDiameter, out PointCloudInstance pointCloudInstance);
                // Fewer than two points ends the session; the result depends only on whether
                // anything was created.
                if (pickedPoints.Count < 2)
                    return createdCount > 0 ? Result.Succeeded : Result.Cancelled;

                PipeFitResult fit = solver.Solve(pointCloudInstance, pickedPoints, conduitSizes);
                if (!fit.Success)
                {
                    // A failed fit or creation only reports and loops back, so one bad pair never
                    // ends the session.
                    ShowMessage("Could not solve the conduit from the picked point pair.", fit.FailureReason + " Pick the next conduit point pair.");
                    continue;
                }

                // A null return signals failure, with the reason given through the out parameter.
                if (creator.Create(fit, out string failureReason) == null)
                {
                    ShowMessage("Conduit creation failed.", failureReason + " Pick the next conduit point pair.");
                    continue;
                }

                createdCount++;
                // Clear the selection before the next pick.
                uiDocument.Selection.SetElementIds(new List<ElementId>());
                // Redraws so the new conduit is visible before the next pick.
                uiDocument.RefreshActiveView();
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Cancelling a pick ends the session the same way a short pick does.
            return createdCount > 0 ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception error)
        {
            // Revit shows this message for a Failed result, alongside the dialog below.
            message = error.Message;
            ShowMessage("Create Conduit failed.", error.Message);
            return Result.Failed;
        }
        finally
        {
            // Runs after every return inside the loop as well as after the catch blocks.
            picker.Finish(createdCount > 0);
        }
    }

    private static void ShowMessage(string instruction, string content)
    {
        TaskDialog dialog = new(Title)
        {
            MainInstruction = instruction
        };
        // A null or empty content leaves the dialog with only its main instruction.
        if (!string.IsNullOrEmpty(content))
            dialog.MainContent = content;
        dialog.Show();
    }
}
