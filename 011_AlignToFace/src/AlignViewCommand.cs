using System.Collections.Generic;
using System.Linq;
using RalveTor.Licensing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace AlignToFace
{
    /// <summary>
    /// Turns the active 3D view to look perpendicular into a picked face.
    /// </summary>
    /// <remarks>
    /// Done through <see cref="View3D.SetOrientation"/>. The screen-up
    /// direction is chosen to stay as close as possible to the view the user
    /// already had.
    /// </remarks>
    [Transaction(TransactionMode.Manual)]
    public sealed class AlignViewCommand : IExternalCommand
    {
        private const string Title = "Align View to Face";

        // Above this vertical component the face is treated as horizontal, so
        // "up" keeps whatever orientation the view already has rather than
        // spinning to keep the face edges horizontal.
        private const double NearlyVertical = 0.99;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!LicenseGate.Ensure(commandData)) return Result.Cancelled;
            return Run(commandData.Application.ActiveUIDocument);
        }

        /// <summary>
        /// The work after the licence gate, apart from Execute so that tests can run it on a
        /// stand-in document.
        /// </summary>
        internal static Result Run(UIDocument uiDocument)
        {
            if (uiDocument?.Document == null)
            {
                Messages.Show(Strings.AlignViewTitle(), Strings.OpenProject(), null);
                return Result.Cancelled;
            }

            Document document = uiDocument.Document;
            if (!(document.ActiveView is View3D view3D) || view3D.IsTemplate)
            {
                Messages.Show(Strings.AlignViewTitle(), Strings.NeedsThreeDView(), Strings.CannotEditCameras());
                return Result.Cancelled;
            }

            // A locked view cannot have its orientation changed, so this is refused before the
            // user is asked to pick.
            if (view3D.IsLocked)
            {
                Messages.Show(Strings.AlignViewTitle(), Strings.ViewLocked(), Strings.UnlockFirstBody());
                return Result.Cancelled;
            }

            PickedFace face;
            try
            {
                face = FacePicker.Pick(uiDocument, Strings.PickAlignViewFace());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (face == null)
            {
                Messages.Show(Strings.AlignViewTitle(), Strings.NothingPicked(), Strings.NeedsOneFace());
                return Result.Cancelled;
            }

            // Looking along the reversed outward normal means looking into the face from outside
            // the material.
            XYZ viewDir = face.Normal.Negate();
            XYZ up = UpDirection(viewDir, view3D.GetOrientation());

            // Eye standing off the picked point along the outward normal, by a
            // distance scaled to the element.
            XYZ eye = face.Point + face.Normal.Multiply(DistanceFor(face.Element));

            using (Transaction tx = new Transaction(document, Strings.AlignViewTitle()))
            {
                tx.Start();
                // ViewOrientation3D needs up perpendicular to forward, which UpDirection makes
                // sure of.
                try { view3D.SetOrientation(new ViewOrientation3D(eye, up, viewDir)); }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex) { tx.RollBack(); Messages.Show(Strings.AlignViewTitle(), Strings.CouldNotTurn(), ex.Message); return Result.Cancelled; }
                tx.Commit();
            }

            // Zooming is a UI step and needs no transaction, so it runs after the commit.
            foreach (UIView uiView in uiDocument.GetOpenUIViews())
            {
                if (uiView.ViewId == view3D.Id)
                {
                    uiView.ZoomToFit();
                    break;
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// The candidate screen-up direction closest to the view the user
        /// already had, with vertical as the fallback for a plain view.
        /// </summary>
        private static XYZ UpDirection(XYZ forward, ViewOrientation3D current)
        {
            List<XYZ> candidates = new List<XYZ>();
            // For a face seen from almost straight above or below, world Z is nearly parallel to
            // forward and makes a poor up.
            if (System.Math.Abs(forward.DotProduct(XYZ.BasisZ)) < NearlyVertical)
                candidates.Add(XYZ.BasisZ);
            // Current forward is a candidate too: after a look straight down, the old forward
            // gives a sensible screen-up.
            candidates.Add(current.UpDirection);
            candidates.Add(current.ForwardDirection);
            candidates.Add(XYZ.BasisY);
            candidates.Add(XYZ.BasisX);

            foreach (XYZ candidate in candidates)
            {
                // Drop the part of the candidate that lies along forward; what is left is
                // perpendicular to it.
                XYZ up = candidate - forward.Multiply(candidate.DotProduct(forward));
                // Candidates nearly parallel to forward leave too short a remainder and are
                // skipped.
                if (up.GetLength() > 0.1) return up.Normalize();
            }
            // Reached only if every candidate was nearly parallel to forward.
            return XYZ.BasisZ;
        }

        private static double DistanceFor(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            // The element's bounding-box diagonal, but at least 3 feet, so small or box-less
            // elements still get a stand-off.
            return System.Math.Max(box != null ? box.Max.DistanceTo(box.Min) : 0.0, 3.0);
        }
    }
}
