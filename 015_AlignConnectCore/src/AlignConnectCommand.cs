using System;
using System.Collections.Generic;
using System.Linq;
using AlignConnect.Core;
using AlignConnect.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalveTor.Licensing;

namespace AlignConnect
{
    /// <summary>
    /// Aligns two pipes, ducts or conduits and connects them with an elbow.
    /// </summary>
    /// <remarks>
    /// The first line keeps its axis; the second is turned about its far end to meet it. The
    /// preview 3D view shows the result while the user chooses the elbow type.
    /// </remarks>
    [Transaction(TransactionMode.Manual)]
    public sealed class AlignConnectCommand : IExternalCommand
    {
        private const string Title = "Align and Connect";
        /// <summary>
        /// Five degrees, in radians: lines closer than that to parallel have no corner to bend at.
        /// </summary>
        private const double AngleTolerance = Math.PI / 36.0;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Every command checks the licence first and does nothing else if it fails.
            if (!LicenseGate.Ensure(commandData)) return Result.Cancelled;
            return Run(commandData);
        }

        /// <summary>
        /// The work after the licence gate. It is a method of its own so that Execute, which holds
        /// no window type, compiles and reaches the gate even where WPF cannot load.
        /// </summary>
        internal static Result Run(ExternalCommandData commandData)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            Document document = uiDocument.Document;
            List<ElementHighlight> highlights = new List<ElementHighlight>();
            try
            {
                Reference pick1 = uiDocument.Selection.PickObject(ObjectType.Element, Strings.T("pick.keep"));
                highlights.Add(ElementHighlight.Apply(document, pick1.ElementId));
                Reference pick2 = uiDocument.Selection.PickObject(ObjectType.Element, Strings.T("pick.turn"));
                highlights.Add(ElementHighlight.Apply(document, pick2.ElementId));
                MEPCurve first = document.GetElement(pick1) as MEPCurve;
                MEPCurve second = document.GetElement(pick2) as MEPCurve;
                Line axis1 = first == null ? null : AlignConnector.GetAxis(first);
                Line axis2 = second == null ? null : AlignConnector.GetAxis(second);
                if (axis1 == null || axis2 == null)
                {
                    TaskDialog.Show(Title, Strings.T("err.pick.lines"));
                    return Result.Cancelled;
                }

                string error = AxisGeometry.TryBuildOptions(axis1.GetEndPoint(0), axis1.GetEndPoint(1), axis2.GetEndPoint(0), axis2.GetEndPoint(1),
                    pick1.GlobalPoint, pick2.GlobalPoint, AngleTolerance, document.Application.ShortCurveTolerance, out List<AngleOption> options);
                if (error != null)
                {
                    TaskDialog.Show(Title, error);
                    return Result.Cancelled;
                }

                View original = uiDocument.ActiveView;
                using (PreviewSession session = new PreviewSession(document, first, second, options))
                {
                    // The preview view is shown before the first elbow is applied, while no group is open.
                    if (session.PreviewViewId != null) uiDocument.ActiveView = (View)document.GetElement(session.PreviewViewId);
                    int index = session.ApplyDefault(out error);
                    UIView preview = uiDocument.GetOpenUIViews().FirstOrDefault(view => view.ViewId == session.PreviewViewId);
                    if (preview != null && session.TryGetZoomRectangle(out XYZ corner1, out XYZ corner2)) preview.ZoomAndCenterRectangle(corner1, corner2);

                    bool accepted = Choose(commandData, session, index, error);
                    // The user's view comes back before Accept deletes the preview view.
                    uiDocument.ActiveView = original;
                    return accepted && session.Accept() ? Result.Succeeded : Result.Cancelled;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            finally
            {
                // Last applied first: a second highlight of the same element saved the first one's
                // overrides as its original.
                for (int i = highlights.Count - 1; i >= 0; i--) highlights[i]?.Restore(document);
            }
        }

        /// <summary>
        /// Shows the elbow window and tells whether the user accepted. Kept out of Run, so that Run
        /// loads no window type.
        /// </summary>
        private static bool Choose(ExternalCommandData commandData, PreviewSession session, int index, string error)
        {
            return new AlignConnectWindow(commandData.Application.MainWindowHandle, session, index, error).ShowDialog() == true;
        }
    }
}
