using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // Pure axis-line geometry shared by the elbow solvers.
    internal static class AxisGeometry
    {
        private const double PointEpsilon = 1e-9;
        private const double RightAngle = Math.PI / 2;

        // Five degrees, in radians.
        public const double SideTieTolerance = 0.08726646259971647;

        // Nearest points of two infinite axis lines, in the same order as the arguments. Returns
        // false when the lines are parallel within the angle tolerance, which has no unique foot.
        public static bool TryClosestPoints(XYZ p1, XYZ d1, XYZ p2, XYZ d2,
            double angleTolerance, out XYZ onLine1, out XYZ onLine2)
        {
            // d1 and d2 must be unit vectors: the dot product is then the cosine, and 1 - cos² is
            // the squared sine of the angle between the lines.
            double cos = d1.DotProduct(d2);
            double denominator = 1 - cos * cos;
            double sinTolerance = Math.Sin(angleTolerance);
            // Compares squared sines so no square root is needed; with a tolerance of five
            // degrees, lines closer than that to parallel are rejected.
            if (denominator < sinTolerance * sinTolerance)
            {
                onLine1 = p1;
                onLine2 = p2;
                return false;
            }

            XYZ difference = p1 - p2;
            double e1 = d1.DotProduct(difference);
            double e2 = d2.DotProduct(difference);
            // Solves the two normal equations for the parameters along each line. Example: d1 = X,
            // d2 = Y, p1 = (0,0,1), p2 = (5,0,0) gives t1 = 5, t2 = 0, so the feet are (5,0,1) and
            // (5,0,0).
            double t1 = (cos * e2 - e1) / denominator;
            double t2 = (e2 - cos * e1) / denominator;
            onLine1 = p1 + t1 * d1;
            onLine2 = p2 + t2 * d2;
            return true;
        }

        // Every bend that yields a plan: the free-corner plan first, then each standard bend
        // angle, ordered by rotation. Returns an error message when the lines run parallel,
        // when no end of the second axis sits off the first axis, or when no bend yields a
        // plan; null on success.
        public static string TryBuildOptions(XYZ a0, XYZ a1, XYZ b0, XYZ b1, XYZ pick1, XYZ pick2,
            double angleTolerance, double shortCurveTolerance, out List<AngleOption> options)
        {
            options = new List<AngleOption>();

            XYZ d1 = (a1 - a0).Normalize();
            XYZ d2 = (b1 - b0).Normalize();
            // The corner kept is the point on the second axis nearest the first axis; it splits
            // the second axis into its possible far ends.
            if (!TryClosestPoints(a0, d1, b0, d2, angleTolerance, out _, out XYZ corner))
                return AlignConnect.Strings.T("err.axis.parallel");

            // One frame per candidate far end of the second axis; the end matching the pick
            // on the second pipe is marked as preferred.
            var frames = new List<Frame>();
            // Worked out once, before the loop, so every frame is compared against the same
            // preferred end.
            bool endIsTravelStart = IsPreferredFarEndStart(b0, b1, d2, corner, pick2, shortCurveTolerance);
            foreach (bool end1IsStart in GetFarEndOptions(b0, b1, d2, corner, shortCurveTolerance))
            {
                XYZ end1 = end1IsStart ? b0 : b1;
                XYZ end2 = end1IsStart ? b1 : b0;
                // Projection of the far end onto the first axis; height is its perpendicular
                // distance from that axis.
                XYZ foot = a0 + (end1 - a0).DotProduct(d1) * d1;
                double height = (end1 - foot).GetLength();
                if (height < shortCurveTolerance) continue;   // the end already sits on the axis
                // Normal of the plane holding the first axis and the far end; the near end is
                // flattened into this plane so the bend stays planar.
                XYZ planeNormal = d1.CrossProduct(end1 - a0).Normalize();
                // Direction from the far end toward the flattened near end, i.e. the way the
                // second run heads in that plane.
                XYZ flatSide = end2 - planeNormal.DotProduct(end2 - a0) * planeNormal - end1;

                // Free corner: where the line from the far end along the flat side meets the
                // first axis, provided it lies ahead of the far end.
                XYZ free = null;
                if (flatSide.GetLength() >= shortCurveTolerance)
                {
                    XYZ flatDirection = flatSide.Normalize();
                    if (TryClosestPoints(a0, d1, end1, flatDirection, angleTolerance, out XYZ axisPoint, out _)
                        && (axisPoint - end1).DotProduct(flatDirection) >= shortCurveTolerance)
                    {
                        free = axisPoint;
                    }
                }
                // A frame is preferred when its far end is the one the pick on the second pipe
                // points to.
                bool preferred = end1IsStart == endIsTravelStart;
                frames.Add(new Frame(end1IsStart, end1, end2, foot, height, free, preferred));
            }

            if (frames.Count == 0)
                return AlignConnect.Strings.T("err.axis.no_orthogonal");

            var side = ChooseSide(frames, a0, a1, d1, pick1, shortCurveTolerance);
            var candidates = new List<AngleOption>();

            // Plans are built only for the chosen side when one exists, so every option uses the
            // same travel direction.
            var straight = BuildPlan(null, frames, side, a0, a1, d1, pick1, shortCurveTolerance);
            if (straight != null) candidates.Add(new AngleOption(null, straight));

            foreach (double degrees in StandardBendDegrees)
            {
                // Degrees are converted to radians because BuildPlan and GetAngle work in radians.
                var plan = BuildPlan(degrees * Math.PI / 180.0, frames, side, a0, a1, d1, pick1, shortCurveTolerance);
                if (plan != null) candidates.Add(new AngleOption(degrees, plan));
            }

            // Smallest rotation first; ties keep the order in which the plans were built.
            options = candidates
                .OrderBy(option => option.Plan.Rotation2)
                .ToList();
            return options.Count == 0
                ? AlignConnect.Strings.T("err.axis.no_elbow")
                : null;
        }

        // The travel side: a frame with a free corner and the end of the first axis it is
        // measured from. Among the sides whose excess beyond a right angle lies within
        // SideTieTolerance of the smallest, the one matching the picks wins, then the smaller
        // excess. Null when no side qualifies.
        private static (Frame Frame, bool Far1IsStart)? ChooseSide(
            List<Frame> frames, XYZ a0, XYZ a1, XYZ d1, XYZ pick1, double tolerance)
        {
            var scored = new List<(Frame Frame, bool Far1IsStart, double Excess, int Preference)>();
            foreach (Frame frame in frames)
            {
                if (frame.FreeCorner == null) continue;
                foreach (bool far1IsStart in new[] { true, false })
                {
                    XYZ start = far1IsStart ? a0 : a1;
                    XYZ inward = (far1IsStart ? 1.0 : -1.0) * d1;
                    // Skips an end of the first axis when the free corner does not lie at least
                    // the tolerance inside it along the axis.
                    if ((frame.FreeCorner - start).DotProduct(inward) < tolerance) continue;

                    // Bend angle at the free corner beyond a right angle.
                    double excess = Math.Max(0.0,
                        GetAngle(inward, (frame.Far2 - frame.FreeCorner).Normalize()) - RightAngle);

                    // Preference ranges 0 to 2: one point for matching the pick on the first pipe
                    // and one for the preferred far end.
                    int preference = (far1IsStart == IsPreferredFarEndStart(a0, a1, d1, frame.FreeCorner, pick1, tolerance) ? 1 : 0)
                        + (frame.IsPreferred ? 1 : 0);
                    scored.Add((frame, far1IsStart, excess, preference));
                }
            }

            if (scored.Count == 0)
                return null;

            double minExcess = scored.Min(s => s.Excess);
            // Excess values within five degrees of the best count as a tie, so the picks decide
            // instead of tiny geometric differences.
            var best = scored
                .Where(s => s.Excess <= minExcess + SideTieTolerance)
                .OrderByDescending(s => s.Preference)
                .ThenBy(s => s.Excess)
                .First();
            return (best.Frame, best.Far1IsStart);
        }

        // One plan for a bend angle; with targetAngle null the bend runs to each frame's free
        // corner. Only the chosen side is tried when there is one. Among the trials within
        // SideTieTolerance of the smallest rotation, the one matching the picks wins.
        private static AlignPlan BuildPlan(double? targetAngle, List<Frame> frames,
            (Frame Frame, bool Far1IsStart)? side, XYZ a0, XYZ a1, XYZ d1, XYZ pick1, double tolerance)
        {
            var trials = new List<Trial>();
            foreach (var frame in frames)
                foreach (bool far1IsStart in new[] { true, false })
                    if (!side.HasValue || (ReferenceEquals(side.Value.Frame, frame) && side.Value.Far1IsStart == far1IsStart))
                    {
                        XYZ start = far1IsStart ? a0 : a1;
                        double inwardSign = far1IsStart ? 1.0 : -1.0;
                        XYZ inward = inwardSign * d1;

                        // Bend angle at the free corner, when that corner lies ahead of the start.
                        double? freeCornerAngle = null;
                        if (frame.FreeCorner != null && (frame.FreeCorner - start).DotProduct(inward) >= tolerance)
                            freeCornerAngle = GetAngle(inward, (frame.Far2 - frame.FreeCorner).Normalize());

                        // The bend corner on the first axis: set back from the foot by the
                        // height over the tangent of the target angle, or the free corner.
                        XYZ end;
                        double bendAngle, rotation;
                        if (targetAngle.HasValue)
                        {
                            // For a target angle θ the corner is set back from the foot by
                            // height·cot θ. Example: height 2 at 45° sets it back by 2; at 90° the
                            // cotangent is 0 and the corner sits on the foot.
                            double cotangent = Math.Cos(targetAngle.Value) / Math.Sin(targetAngle.Value);
                            end = frame.Foot - inwardSign * frame.Height * cotangent * d1;
                            bendAngle = targetAngle.Value;
                        }
                        else if (frame.FreeCorner != null && freeCornerAngle.HasValue)
                        {
                            end = frame.FreeCorner;
                            bendAngle = freeCornerAngle.Value;
                        }
                        else
                            continue;

                        // Rejects a corner that is not at least the tolerance inward from the
                        // start of the first axis.
                        if ((end - start).DotProduct(inward) < tolerance)
                            continue;
                        // Rotation is the angle between the second axis as it stands and the
                        // direction from its far end to the corner; it orders the options.
                        rotation = GetAngle((frame.Near2 - frame.Far2).Normalize(), (end - frame.Far2).Normalize());

                        int preference = (far1IsStart == IsPreferredFarEndStart(a0, a1, d1, end, pick1, tolerance) ? 1 : 0)
                            + (frame.IsPreferred ? 1 : 0);
                        trials.Add(new Trial(frame, far1IsStart, end, bendAngle, freeCornerAngle, rotation, preference));
                    }

            if (trials.Count == 0)
                return null;

            double minRotation = trials.Min(t => t.Rotation);
            var chosen = trials
                .Where(t => t.Rotation <= minRotation + SideTieTolerance)
                .OrderByDescending(t => t.Preference)
                .ThenBy(t => t.Rotation)
                .First();
            return Finalize(chosen, a0, a1, tolerance);
        }

        private static AlignPlan Finalize(Trial chosen, XYZ a0, XYZ a1, double tolerance)
        {
            XYZ newStart = chosen.Far1IsStart ? a0 : a1;
            XYZ newEnd = chosen.Far1IsStart ? a1 : a0;
            XYZ candidateEnd = chosen.Frame.Far2;
            XYZ minimalStart = chosen.Frame.Near2;
            XYZ corner = chosen.Corner;

            // First axis: cut back to the corner when it reaches past it; the cut length is
            // the chamfer run.
            XYZ lineStart = newEnd;
            bool lineStartIsCorner = false;
            double chamferRun = 0.0;
            // Positive when the first axis reaches beyond the corner. Example: length 10 with the
            // corner 7 from the kept start gives a chamfer run of 3.
            double startSpan = (newEnd - newStart).GetLength() - (corner - newStart).GetLength();
            if (startSpan > tolerance)
            {
                lineStart = corner;
                lineStartIsCorner = true;
                chamferRun = startSpan;
            }

            // Second axis: ends at the corner when it is longer than the distance to the
            // corner; otherwise keeps its length, turned toward the corner.
            double maxSpan = (candidateEnd - minimalStart).GetLength();
            double chosenSpan = (corner - candidateEnd).GetLength();
            // The second pipe keeps its length when the corner is farther away than that; it is
            // only shortened, never extended.
            XYZ newStart2 = maxSpan > chosenSpan + tolerance
                ? corner
                : candidateEnd + maxSpan * (corner - candidateEnd).Normalize();
            // When the new end is within PointEpsilon of the old one, the original point is kept
            // so no tiny change is recorded.
            bool newStart2IsMax = newStart2.DistanceTo(minimalStart) > PointEpsilon;
            if (!newStart2IsMax)
                newStart2 = minimalStart;

            var plan = new AlignPlan(
                new PipeEndPlan(newStart, newEnd, lineStart, !chosen.Far1IsStart, lineStartIsCorner),
                new PipeEndPlan(candidateEnd, minimalStart, newStart2, !chosen.Frame.Far2IsStart, newStart2IsMax),
                corner,
                chosen.BendAngle,
                chosen.Measured,
                chosen.Rotation,
                chamferRun);
            return plan;
        }

        // The far ends to solve: both when the corner lies between the ends; otherwise only
        // the end farther from the corner.
        private static bool[] GetFarEndOptions(XYZ start, XYZ end, XYZ direction, XYZ corner, double tolerance)
        {
            // Signed positions of both ends along the second axis, measured from the corner.
            double startProjection = (start - corner).DotProduct(direction);
            double endProjection = (end - corner).DotProduct(direction);
            if (startProjection < -tolerance && endProjection > tolerance)
                return new[] { true, false };

            // With both ends on one side of the corner, only the end farther from it can be the
            // far end.
            return new[] { Math.Abs(startProjection) >= Math.Abs(endProjection) };
        }

        private static bool IsPreferredFarEndStart(
            XYZ start,
            XYZ end,
            XYZ direction,
            XYZ corner,
            XYZ pick,
            double tolerance)
        {
            double startProjection = (start - corner).DotProduct(direction);
            double endProjection = (end - corner).DotProduct(direction);
            // The pick decides only when the corner lies between the ends and the pick is not at
            // the corner; a negative projection means the pick is on the start side.
            if (startProjection < -tolerance && endProjection > tolerance && pick != null)
            {
                double pickProjection = (pick - corner).DotProduct(direction);
                if (Math.Abs(pickProjection) > tolerance)
                    return pickProjection < 0;
            }

            return Math.Abs(startProjection) >= Math.Abs(endProjection);
        }

        private static double GetAngle(XYZ u, XYZ v)
        {
            // Atan2 of |u×v| and u·v keeps full precision near 0 and π, unlike Acos of the dot
            // product.
            return Math.Atan2(u.CrossProduct(v).GetLength(), u.DotProduct(v));
        }

        // Standard elbow angles, in the order they are tried.
        public static readonly double[] StandardBendDegrees = { 90, 60, 45, 30, 22.5, 11.25 };

        // One far end of the second axis: the end kept, the other end, its foot on the first
        // axis, its distance from that axis and the optional free corner.
        private sealed class Frame
        {
            public Frame(bool far2IsStart, XYZ far2, XYZ near2, XYZ foot, double height, XYZ freeCorner, bool isPreferred)
            {
                Far2IsStart = far2IsStart;
                Far2 = far2;
                Near2 = near2;
                Foot = foot;
                Height = height;
                FreeCorner = freeCorner;
                IsPreferred = isPreferred;
            }

            public bool Far2IsStart { get; }
            public XYZ Far2 { get; }
            public XYZ Near2 { get; }
            public XYZ Foot { get; }
            public double Height { get; }
            public XYZ FreeCorner { get; }
            public bool IsPreferred { get; }
        }

        private sealed class Trial
        {
            public Trial(Frame frame, bool far1IsStart, XYZ corner, double bendAngle,
                double? measured, double rotation, int preference)
            {
                Frame = frame;
                Far1IsStart = far1IsStart;
                Corner = corner;
                BendAngle = bendAngle;
                Measured = measured;
                Rotation = rotation;
                Preference = preference;
            }

            public Frame Frame { get; }
            public bool Far1IsStart { get; }
            public XYZ Corner { get; }
            public double BendAngle { get; }
            public double? Measured { get; }
            public double Rotation { get; }
            public int Preference { get; }
        }
    }
}
