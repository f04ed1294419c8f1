using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // Where both lines go for one bend: the first is cut back to the corner on its axis, the
    // second is turned about its far end toward the corner. Angles are in radians, lengths in feet.
    internal sealed class AlignPlan
    {
        public AlignPlan(PipeEndPlan first, PipeEndPlan second, XYZ corner, double bendAngle,
            double? measuredBendAngle, double rotation2, double trimmed1)
        {
            First = first;
            Second = second;
            Corner = corner;
            BendAngle = bendAngle;
            MeasuredBendAngle = measuredBendAngle;
            Rotation2 = rotation2;
            Trimmed1 = trimmed1;
        }

        public PipeEndPlan First { get; }

        public PipeEndPlan Second { get; }

        public XYZ Corner { get; }

        public double BendAngle { get; }

        public double? MeasuredBendAngle { get; }

        // How far the second line is turned about its far end.
        public double Rotation2 { get; }

        // How much the first line is shortened.
        public double Trimmed1 { get; }
    }
}
