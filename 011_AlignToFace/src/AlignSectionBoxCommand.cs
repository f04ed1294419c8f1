using System;
using RalveTor.Licensing;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace AlignToFace
{
    /// <summary>
    /// Twists the active 3D view's section box so one of its faces lines up
    /// with a picked face.
    /// </summary>
    /// <remarks>
    /// The pick happens before the transaction: picking is interactive, and a
    /// pending transaction over it would only have to be rolled back if the
    /// user escaped. The box is only turned about its vertical axis, so a face
    /// that is not roughly vertical is reported rather than used.
    /// </remarks>
    [Transaction(TransactionMode.Manual)]
    public sealed class AlignSectionBoxCommand : IExternalCommand
    {
        private const string Title = "Align Section Box to Face";
        /// <summary>
        /// One degree: sin(1°) ≈ 0.01745, so a normal within about a degree of the box's vertical
        /// axis has too little horizontal part to fix a direction.
        /// </summary>
        private static readonly double MinHorizontalPart = Math.Sin(Math.PI / 180.0);
        /// <summary>
        /// Turns smaller than this, in radians, count as already aligned and leave the view
        /// untouched.
        /// </summary>
        private const double AngleTolerance = 1e-6;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Every command checks the licence first and does nothing else if it fails.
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
                Messages.Show(Strings.AlignTitle(), Strings.OpenProject(), null);
                return Result.Cancelled;
            }

            Document document = uiDocument.Document;
            if (!(document.ActiveView is View3D view3D) || view3D.IsTemplate)
            {
                Messages.Show(Strings.AlignTitle(), Strings.NeedsThreeDView(), Strings.ThreeDViewForSectionBox());
                return Result.Cancelled;
            }

            if (!view3D.IsSectionBoxActive)
            {
                Messages.Show(Strings.AlignTitle(), Strings.SectionBoxNotOnGuide(), Strings.ResetBoxInstead());
                return Result.Cancelled;
            }

            PickedFace face;
            try
            {
                face = FacePicker.Pick(uiDocument, Strings.PickAlignFace());
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (face == null)
            {
                Messages.Show(Strings.AlignTitle(), Strings.NothingPicked(), Strings.NeedsOneFace());
                return Result.Cancelled;
            }

            // The box's Min and Max are in its own frame; Transform places that frame in the
            // project.
            BoundingBoxXYZ box = view3D.GetSectionBox();
            Transform frame = box.Transform;
            XYZ up = frame.BasisZ.Normalize();

            // Only the horizontal part of the face normal can help: a box can
            // be turned about its vertical axis but not tilted about a
            // horizontal one.
            XYZ horizontal = face.Normal - up.Multiply(face.Normal.DotProduct(up));
            if (horizontal.GetLength() < MinHorizontalPart)
            {
                Messages.Show(Strings.AlignTitle(), Strings.NotAVerticalFace(), Strings.FullPlan());
                return Result.Cancelled;
            }

            // Measured against the box's X axis, but the quarter-turn reduction makes any of the
            // four vertical faces an equally good match.
            double angle = SmallestTurn(frame.BasisX.Normalize(), horizontal.Normalize(), up);
            if (Math.Abs(angle) < AngleTolerance)
            {
                Messages.Show(Strings.AlignTitle(), Strings.AlreadyAligned(), null);
                return Result.Succeeded;
            }

            // Turning about the box's own centre keeps it over the same part of the model instead
            // of swinging it around the project origin.
            XYZ pivot = frame.OfPoint((box.Min + box.Max) * 0.5);
            Transform rotation = Transform.CreateRotationAtPoint(up, angle, pivot);
            // Min and Max are kept as they are because the turn lives entirely in the transform,
            // so the box keeps its size.
            BoundingBoxXYZ turned = new BoundingBoxXYZ
            {
                Transform = rotation.Multiply(frame),
                Min = box.Min,
                Max = box.Max
            };

            using (Transaction tx = new Transaction(document, Strings.AlignTitle()))
            {
                tx.Start();
                // A rejected box is rolled back so the view is left exactly as it was.
                try { view3D.SetSectionBox(turned); }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex) { tx.RollBack(); Messages.Show(Strings.AlignTitle(), Strings.CouldNotTurnBox(), ex.Message); return Result.Cancelled; }
                tx.Commit();
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// The smallest rotation about <paramref name="axis"/> (right-handed)
        /// that carries <paramref name="boxX"/> onto <paramref name="target"/>.
        /// </summary>
        /// <remarks>
        /// Reduced modulo a quarter turn: any of the box's four vertical faces
        /// may take the face's direction, so the result lies within ±45° and
        /// the rotation is the short way round.
        /// </remarks>
        internal static double SmallestTurn(XYZ boxX, XYZ target, XYZ axis)
        {
            // Signed angle from boxX to target about axis: atan2 of the sine and cosine parts, in
            // (-π, π].
            double angle = Math.Atan2(axis.DotProduct(boxX.CrossProduct(target)), boxX.DotProduct(target));
            double quarter = Math.PI / 2.0;
            // Example: 100° gives 100° − 90° × round(1.11) = 10°, and 50° gives 50° − 90° = −40°,
            // so the result stays within ±45°.
            return angle - quarter * Math.Round(angle / quarter);
        }
    }
}
