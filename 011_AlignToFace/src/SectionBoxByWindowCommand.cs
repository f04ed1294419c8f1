using System;
using System.Linq;
using RalveTor.Licensing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace AlignToFace
{
    /// <summary>
    /// Sets the active 3D view's section box to the box a user drags out in a
    /// plan view, turns the box on, and switches to that view.
    /// </summary>
    /// <remarks>
    /// A plan view has no vertical range, so the window defines footprint
    /// only. Height comes from the model: the lowest/highest geometry
    /// actually inside the window is measured off real clippings of each
    /// element's solids, so an element reaching beyond the window does not
    /// stretch the box any further than the model inside it goes.
    /// </remarks>
    [Transaction(TransactionMode.Manual)]
    public sealed class SectionBoxByWindowCommand : IExternalCommand
    {
        private const string Title = "Section Box by Window";

        /// <summary>Below this a drag is treated as a stray click.</summary>
        private const double MinSize = 0.01;

        /// <summary>Margin above and below the measured geometry.</summary>
        private const double Offset = 1.0;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.Ensure(commandData)) return Result.Cancelled;
            return Run(commandData.Application);
        }

        /// <summary>
        /// The work after the licence gate, apart from Execute so that tests can run it on a
        /// stand-in document.
        /// </summary>
        internal static Result Run(UIApplication uiApplication)
        {
            UIDocument uiDocument = uiApplication.ActiveUIDocument;
            if (uiDocument?.Document == null)
            {
                Messages.Show(Strings.SectionBoxByWindowTitle(), Strings.OpenProject(), null);
                return Result.Cancelled;
            }

            Document document = uiDocument.Document;
            // Unlike the other checks, this one ends quietly; the ribbon gating normally keeps it
            // from being reached.
            if (!(document.ActiveView is ViewPlan plan) || plan.IsTemplate) return Result.Cancelled;

            PickedBox box;
            try
            {
                box = uiDocument.Selection.PickBox(PickBoxStyle.Directional, Strings.PromptWindowForSectionBox());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // The window is measured along the view's own horizontal axes, so
            // a rotated plan gives a box square to the view.
            XYZ viewRight = new XYZ(plan.RightDirection.X, plan.RightDirection.Y, 0.0);
            // A view whose right direction has no horizontal part falls back to world X.
            if (viewRight.IsZeroLength()) viewRight = XYZ.BasisX;
            XYZ alongX = viewRight.Normalize();
            // Z × X gives the horizontal Y axis of a right-handed frame, so both axes stay level.
            XYZ alongY = XYZ.BasisZ.CrossProduct(alongX);

            // Projecting onto the view axes turns the dragged corners into view-aligned
            // coordinates.
            double minX = box.Min.DotProduct(alongX), maxX = box.Max.DotProduct(alongX);
            double minY = box.Min.DotProduct(alongY), maxY = box.Max.DotProduct(alongY);
            if (Math.Abs(minX - maxX) < MinSize || Math.Abs(minY - maxY) < MinSize)
            {
                Messages.Show(Strings.SectionBoxByWindowTitle(), Strings.WindowTooSmall(), Strings.WindowTooSmallDetail());
                return Result.Cancelled;
            }

            // A directional drag can run in any direction, so the ends are sorted.
            double left = Math.Min(minX, maxX); double right = Math.Max(minX, maxX);
            double front = Math.Min(minY, maxY); double back = Math.Max(minY, maxY);

            WindowExtents heights = PlanHeights.Measure(plan, left, right, front, back, alongX, alongY);
            if (heights.IsEmpty)
            {
                Messages.Show(Strings.SectionBoxByWindowTitle(), Strings.EmptyWindowTitle(), Strings.EmptyWindow());
                return Result.Cancelled;
            }

            Transform align = CreateTransform(alongX, alongY);
            // Min and Max are in the aligned frame, and the transform rotates the box into place
            // in the project.
            BoundingBoxXYZ worldBox = new BoundingBoxXYZ
            {
                Transform = align,
                Min = new XYZ(left, front, heights.MinZ - Offset),
                Max = new XYZ(right, back, heights.MaxZ + Offset)
            };

            View3D view3D;
            using (Transaction tx = new Transaction(document, Strings.SectionBoxByWindowTitle()))
            {
                tx.Start();
                try
                {
                    string userName = uiApplication.Application.Username;
                    // An open unlocked 3D view is reused first, then one found by name, and only
                    // then is a new one made.
                    view3D = Find3DView(uiDocument, userName) ?? Create3DView(document, userName);
                    if (view3D == null)
                    {
                        tx.RollBack();
                        Messages.Show(Strings.SectionBoxByWindowTitle(), Strings.Cannot3DTitle(), Strings.Cannot3DContent());
                        return Result.Cancelled;
                    }
                    // The box is turned on before it is set.
                    view3D.IsSectionBoxActive = true;
                    view3D.SetSectionBox(worldBox);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex) { tx.RollBack(); Messages.Show(Strings.SectionBoxByWindowTitle(), Strings.CouldNotApply(), ex.Message); return Result.Cancelled; }
                tx.Commit();
            }

            // Switching views is done after the commit, outside the transaction.
            uiDocument.ActiveView = view3D;
            foreach (UIView uiView in uiDocument.GetOpenUIViews())
            {
                if (uiView.ViewId == view3D.Id) { uiView.ZoomToFit(); break; }
            }
            return Result.Succeeded;
        }

        private static Transform CreateTransform(XYZ axisX, XYZ axisY)
        {
            Transform transform = Transform.Identity;
            transform.BasisX = axisX;
            transform.BasisY = axisY;
            transform.BasisZ = XYZ.BasisZ;
            return transform;
        }

        /// <summary>Finds a 3D view this user can drive, preferring an open one.</summary>
        private static View3D Find3DView(UIDocument uiDocument, string userName)
        {
            Document document = uiDocument.Document;
            foreach (UIView uiView in uiDocument.GetOpenUIViews())
            {
                // The first open 3D view that is neither a template nor locked wins.
                if (document.GetElement(uiView.ViewId) is View3D open && !open.IsTemplate && !open.IsLocked) return open;
            }

            string[] names =
            {
                Strings.ConsultedBy() + userName + Strings.In(),
                Strings.Plain3DName()
            };
            foreach (string name in names)
            {
                // Names compare ignoring case.
                View3D existing = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(view => !view.IsTemplate && !view.IsLocked && string.Equals(view.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null) return existing;
            }
            return null;
        }

        private static View3D Create3DView(Document document, string userName)
        {
            ViewFamilyType type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(item => item.ViewFamily == ViewFamily.ThreeDimensional);
            if (type == null) return null;

            View3D view3D = View3D.CreateIsometric(document, type.Id);
            // Workshared projects get a per-user name so users do not take over each other's view.
            try { view3D.Name = document.IsWorkshared ? Strings.ConsultedBy() + userName + Strings.In() : Strings.Plain3DName(); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* name already taken: keep the generated one */ }
            return view3D;
        }
    }
}
