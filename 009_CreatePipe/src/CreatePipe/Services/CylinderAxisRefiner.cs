/*
 * Fits a straight cylinder axis to a point cloud. Each pass slices the points along the current
 * axis guess, fits a fixed-radius circle centre in each slice, and fits lines through those
 * centres to correct the axis tilt and origin. RefineBest downsamples the points once and shares
 * one Workspace across several candidate radii. It ranks them with a short screening run, refines
 * the survivors fully and keeps the best-scoring fit whose picked points lie near the surface. The
 * public single-radius Refine flattens the points and allocates its own Workspace before running
 * the same private loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CreatePipe.Services;

internal class CylinderAxisRefiner
{
    /// <summary>
    /// Larger clouds are thinned by Flatten with an even stride, so every fit works on at most this
    /// many points.
    /// </summary>
    private const int MaximumWorkingPoints = 4000;
    /// <summary>
    /// Slices with more points are thinned to this many evenly spaced samples before circle
    /// fitting. This value also sizes the Workspace slice buffers.
    /// </summary>
    private const int MaximumPointsPerSlice = 220;
    private const int MaximumCenterFitPasses = 12;
    /// <summary>
    /// Passes used for the cheap ranking run, which happens only when there are more radii than
    /// ScreeningSurvivors.
    /// </summary>
    private const int ScreeningIterations = 3;
    /// <summary>
    /// Number of radii kept for full refinement. With this many radii or fewer, screening is
    /// skipped entirely.
    /// </summary>
    private const int ScreeningSurvivors = 4;

    // Screens the candidate radii with a few iterations, refines the best
    // survivors fully and keeps the highest score whose picked points stay
    // close to the fitted surface.
    public CylinderAxisRefinement RefineBest(
        IList<XYZ> points,
        IList<XYZ> pickedPoints,
        XYZ seedOrigin,
        XYZ seedDirection,
        double seedRadius,
        IList<double> candidateRadii,
        double minimumRadius,
        double maximumRadius,
        double radialTolerance,
        int sliceCount,
        int iterations)
    {
        // Shared result for every early exit here, carrying the generic reason rather than the
        // specific reasons the inner Refine sets.
        CylinderAxisRefinement failed = new CylinderAxisRefinement
        {
            Success = false,
            FailureReason = MessageService.Text("cylinder_not_detected")
        };

        // Uses the same 60-point floor as the inner fit, so clouds that could never pass are
        // rejected before any radii or buffers are built.
        if (points == null || points.Count < 60 || seedOrigin == null || seedDirection == null)
            return failed;

        // The seed radius is only required to be positive, while candidates must also lie within
        // the minimum and maximum, so the seed can fall outside that range.
        List<double> radii = BuildDistinctRadii(
            seedRadius,
            candidateRadii,
            minimumRadius,
            maximumRadius);
        if (radii.Count == 0)
            return failed;

        double[] sourceX;
        double[] sourceY;
        double[] sourceZ;
        // Null points are skipped, so the count can be below both the input size and the cap; that
        // is why it is checked against 60 again.
        int count = Flatten(points, MaximumWorkingPoints, out sourceX, out sourceY, out sourceZ);
        if (count < 60) return failed;

        // Every radius below reuses this one Workspace, and each Refine call overwrites its
        // buffers, so the calls run strictly one after another.
        Workspace workspace = new Workspace(count, sliceCount);
        List<double> shortlist;

        if (radii.Count <= ScreeningSurvivors)
        {
            shortlist = radii;
        }
        else
        {
            // Each pair maps a radius (key) to its screening score (value); radii whose preview
            // fails are left out.
            List<KeyValuePair<double, double>> scored =
                new List<KeyValuePair<double, double>>();
            foreach (double radius in radii)
            {
                CylinderAxisRefinement preview = Refine(
                    sourceX,
                    sourceY,
                    sourceZ,
                    count,
                    pickedPoints,
                    seedOrigin,
                    seedDirection,
                    radius,
                    radialTolerance,
                    sliceCount,
                    ScreeningIterations,
                    workspace);
                if (preview.Success)
                    scored.Add(new KeyValuePair<double, double>(radius, preview.Score));
            }
            if (scored.Count == 0)
                return failed;
            // Keeps the four highest screening scores. For example, six radii with two failed
            // previews leave four, and all four go on.
            shortlist = scored
                .OrderByDescending(item => item.Value)
                .Take(ScreeningSurvivors)
                .Select(item => item.Key)
                .ToList();
        }

        CylinderAxisRefinement best = null;
        foreach (double radius in shortlist)
        {
            // Each full refinement restarts from the seed axis rather than from the screening
            // result.
            CylinderAxisRefinement refined = Refine(
                sourceX,
                sourceY,
                sourceZ,
                count,
                pickedPoints,
                seedOrigin,
                seedDirection,
                radius,
                radialTolerance,
                sliceCount,
                iterations,
                workspace);
            if (!refined.Success)
                continue;

            // For example, radialTolerance 0.005 ft and radius 0.25 ft give max(0.015, 0.045) =
            // 0.045 ft, so larger pipes get a proportionally looser pick check.
            double pickTolerance = Math.Max(radialTolerance * 3.0, refined.Radius * 0.18);
            if (refined.PickMaximumError > pickTolerance)
                continue;

            // Strict comparison means a tie keeps the earlier shortlist entry: the higher-screened
            // radius, or the smaller radius when screening was skipped.
            if (best == null || refined.Score > best.Score)
                best = refined;
        }

        // If every shortlisted radius fails or breaks the pick limit, the generic reason is
        // returned, not the last specific one.
        return best ?? failed;
    }

    /// <summary>
    /// Single-radius entry point that downsamples and allocates a fresh Workspace on every call. It
    /// leaves the point-count and axis checks to the inner fit.
    /// </summary>
    public CylinderAxisRefinement Refine(
        IList<XYZ> points,
        IList<XYZ> pickedPoints,
        XYZ seedOrigin,
        XYZ seedDirection,
        double radius,
        double radialTolerance,
        int sliceCount,
        int iterations)
    {
        double[] sourceX;
        double[] sourceY;
        double[] sourceZ;
        int count = Flatten(points, MaximumWorkingPoints, out sourceX, out sourceY, out sourceZ);
        return Refine(
            sourceX,
            sourceY,
            sourceZ,
            count,
            pickedPoints,
            seedOrigin,
            seedDirection,
            radius,
            radialTolerance,
            sliceCount,
            iterations,
            new Workspace(count, sliceCount));
    }

    /// <summary>
    /// Each pass maps the gated points into (u, v, t) coordinates around the current axis, bins
    /// them into slices along t, fits one centre per slice and regresses the centres against t. The
    /// slopes tilt the axis and the intercepts shift the origin. The loop ends on convergence, on a
    /// failure, or after the requested number of passes, and the last accepted axis is then scored
    /// against all points.
    /// </summary>
    private CylinderAxisRefinement Refine(
        double[] sourceX,
        double[] sourceY,
        double[] sourceZ,
        int count,
        IList<XYZ> pickedPoints,
        XYZ seedOrigin,
        XYZ seedDirection,
        double radius,
        double radialTolerance,
        int sliceCount,
        int iterations,
        Workspace workspace)
    {
        // Each failure path writes its own reason here. A reason written by a later pass that
        // broke off is also copied into a successful result.
        CylinderAxisRefinement failed = new CylinderAxisRefinement { Success = false };
        if (count < 60)
        {
            failed.FailureReason = MessageService.Text("cylinder_not_enough_points");
            return failed;
        }
        if (seedOrigin == null || seedDirection == null || seedDirection.GetLength() < 1e-9)
        {
            failed.FailureReason = MessageService.Text("cylinder_missing_axis");
            return failed;
        }
        if (radius <= 0.0)
        {
            failed.FailureReason = MessageService.Text("cylinder_invalid_radius");
            return failed;
        }

        // The unit seed direction is kept in originalDirection so that DirectionChangeDegrees can
        // be reported at the end.
        XYZ axis = seedDirection.Normalize();
        XYZ originalDirection = axis;
        XYZ origin = seedOrigin;
        // The 1 mm floor keeps the gate, inlier, convergence and score scaling usable when
        // radialTolerance is zero or tiny.
        double radialBand = Math.Max(
            radialTolerance,
            LengthUnitConverter.MmToFeet(1));

        int usedSliceCount = 0;
        // An iterations value of zero or less still runs one pass.
        for (int attempt = 0; attempt < Math.Max(1, iterations); attempt++)
        {
            XYZ uBasis;
            XYZ vBasis;
            GeometryUtil.CreatePerpendicularBasis(axis, out uBasis, out vBasis);

            double o0 = origin.X, o1 = origin.Y, o2 = origin.Z;
            double a0 = axis.X, a1 = axis.Y, a2 = axis.Z;
            double u0 = uBasis.X, u1 = uBasis.Y, u2 = uBasis.Z;
            double v0 = vBasis.X, v1 = vBasis.Y, v2 = vBasis.Z;
            // For example, radius 0.25 ft and band 0.01 ft give 0.65 + 0.08 = 0.73 ft. Points
            // farther than that from the current axis line are dropped for this pass, which leaves
            // room for an off-centre seed.
            double gateRadius = radius * 2.6 + radialBand * 8.0;
            double gateSquared = gateRadius * gateRadius;

            int m = 0;
            for (int s = 0; s < count; s++)
            {
                double dx = sourceX[s] - o0;
                double dy = sourceY[s] - o1;
                double dz = sourceZ[s] - o2;
                double du = dx * u0 + dy * u1 + dz * u2;
                double dv = dx * v0 + dy * v1 + dz * v2;
                if (du * du + dv * dv > gateSquared) continue;
                // T is the axial position measured from the origin, and X and Y are the
                // perpendicular offsets, so slice centres come out in the u/v basis.
                workspace.T[m] = dx * a0 + dy * a1 + dz * a2;
                workspace.X[m] = du;
                workspace.Y[m] = dv;
                m++;
            }
            // This breaks rather than returns: if an earlier pass got through, usedSliceCount is
            // already at least 3 and that pass's axis is still scored.
            if (m < 60)
            {
                failed.FailureReason = MessageService.Text("cylinder_fit_insufficient_inliers");
                break;
            }

            // Sorting a copy leaves T index-aligned with X and Y.
            Array.Copy(workspace.T, workspace.SortedT, m);
            Array.Sort(workspace.SortedT, 0, m);
            // Trims 2% at each end so stray points do not stretch the length. With m = 1000 the
            // range runs from index 20 to index 980.
            double trimmedLow = workspace.SortedT[(int)(m * 0.02)];
            double trimmedLength = workspace.SortedT[Math.Min(m - 1, (int)(m * 0.98))] - trimmedLow;
            // The cloud must span at least 0.8 of the radius along the axis to fix a direction.
            if (trimmedLength < radius * 0.8)
            {
                failed.FailureReason = MessageService.Text("cylinder_fit_too_small");
                break;
            }

            // For example, length 2.0 ft, radius 0.25 ft and band 0.01 ft give 2.0 / max(0.125,
            // 0.04) = 16 slices, which a sliceCount of 12 caps to 12. The result is never below 4.
            int sliceTarget = Math.Max(4, Math.Min(
                sliceCount,
                (int)Math.Floor(trimmedLength / Math.Max(radius * 0.5, radialBand * 4.0))));
            double sliceStep = trimmedLength / sliceTarget;

            // Counting sort of the points into axial slices, reusing the
            // workspace buffers instead of allocating per slice.
            Array.Clear(workspace.BinCount, 0, sliceTarget);
            for (int s = 0; s < m; s++)
            {
                // Points in the trimmed tails get a bin below 0 or at or past sliceTarget and are
                // marked -1, so they join no slice.
                int bin = (int)Math.Floor((workspace.T[s] - trimmedLow) / sliceStep);
                if (bin < 0 || bin >= sliceTarget)
                {
                    workspace.BinOfPoint[s] = -1;
                    continue;
                }
                workspace.BinOfPoint[s] = bin;
                workspace.BinCount[bin]++;
            }
            // Prefix sums of the counts: BinStart[b] is where slice b begins in Order, and
            // BinStart[sliceTarget] is the number of binned points.
            workspace.BinStart[0] = 0;
            for (int bin = 0; bin < sliceTarget; bin++)
                workspace.BinStart[bin + 1] = workspace.BinStart[bin] + workspace.BinCount[bin];
            Array.Clear(workspace.BinCursor, 0, sliceTarget);
            // Second pass of the counting sort, which writes point indices into Order grouped by
            // slice while keeping their original order within each slice.
            for (int s = 0; s < m; s++)
            {
                int bin = workspace.BinOfPoint[s];
                if (bin < 0) continue;
                workspace.Order[workspace.BinStart[bin] + workspace.BinCursor[bin]] = s;
                workspace.BinCursor[bin]++;
            }

            List<SliceCenter> centers = new List<SliceCenter>(sliceTarget);
            for (int slice = 0; slice < sliceTarget; slice++)
            {
                int binStart = workspace.BinStart[slice];
                int binCount = workspace.BinCount[slice];
                // A sparse slice is skipped rather than failing the pass.
                if (binCount < 25) continue;

                // Even thinning: 550 points give used = 220 and ratio 2.5, so the picks are
                // positions 0, 2, 5, 7, and so on.
                int used = Math.Min(binCount, MaximumPointsPerSlice);
                double ratio = (double)binCount / used;
                for (int u = 0; u < used; u++)
                {
                    int chosen = Math.Min(binCount - 1, (int)(u * ratio));
                    int pointIndex = workspace.Order[binStart + chosen];
                    workspace.SliceX[u] = workspace.X[pointIndex];
                    workspace.SliceY[u] = workspace.Y[pointIndex];
                }

                double centerX, centerY;
                int support;
                // The search starts at (0,0), which is the current axis, with a band of 1.8 times
                // the radial band. A slice whose final annulus holds fewer than 15 samples is
                // dropped.
                if (!TryFitCenterWithFixedRadius(
                        workspace.SliceX,
                        workspace.SliceY,
                        used,
                        radius,
                        radialBand * 1.8,
                        out centerX,
                        out centerY,
                        out support) || support < 15)
                {
                    continue;
                }

                // T is set to the slice midpoint, so each centre is placed in the middle of its
                // bin for the line fit. The weight is the slice's support count.
                centers.Add(new SliceCenter
                {
                    T = trimmedLow + ((slice + 0.5) * sliceStep),
                    X = centerX,
                    Y = centerY,
                    Weight = support
                });
            }

            // Fewer than three usable slices leave no reliable line, and the shape is reported as
            // curved.
            if (centers.Count < 3)
            {
                failed.FailureReason = MessageService.Text("cylinder_fit_curved");
                break;
            }
            // This is set before the line fit, so a pass that breaks at the line fit still counts
            // and keeps the axis from the pass before.
            usedSliceCount = centers.Count;

            double slopeX, interceptX, slopeY, interceptY;
            // X and Y are fitted separately as linear functions of T. Each slope is the drift per
            // unit length, and each intercept is the offset at T = 0, the axial station of the
            // current origin.
            if (!TryFitWeightedLine(centers, true, out slopeX, out interceptX) ||
                !TryFitWeightedLine(centers, false, out slopeY, out interceptY))
            {
                failed.FailureReason = MessageService.Text("cylinder_fit_degenerate");
                break;
            }

            double slopeMagnitude = Math.Sqrt((slopeX * slopeX) + (slopeY * slopeY));
            // Caps the tilt per pass at 0.36, about 20 degrees, so one poor pass cannot swing the
            // axis far. For example, slopes (0.6, 0.8) have magnitude 1.0 and scale to (0.216,
            // 0.288).
            if (slopeMagnitude > 0.36)
            {
                double scale = 0.36 / slopeMagnitude;
                slopeX *= scale;
                slopeY *= scale;
            }

            // The origin moves only within the perpendicular plane, so it stays at the same axial
            // station.
            XYZ nextAxis = (axis + (uBasis * slopeX) + (vBasis * slopeY)).Normalize();
            XYZ nextOrigin = origin + (uBasis * interceptX) + (vBasis * interceptY);
            // Rounding can push the dot product of two unit vectors just past ±1, where Acos would
            // return NaN, so it is clamped first.
            double delta = Math.Acos(Math.Max(-1.0, Math.Min(1.0, nextAxis.DotProduct(axis)))) * 180.0 / Math.PI;
            double centerMove = Math.Sqrt((interceptX * interceptX) + (interceptY * interceptY));
            axis = nextAxis;
            origin = nextOrigin;

            // Converged when the axis turns less than 0.02 degrees and the origin moves less than
            // 5% of the band. With a band of 0.01 ft, the move must be under 0.0005 ft.
            if (delta < 0.02 && centerMove < radialBand * 0.05)
                break;
        }

        // No pass reached the line fit, so the reason from the breaking pass is kept, or the
        // generic one if none was set.
        if (usedSliceCount < 3)
        {
            if (string.IsNullOrEmpty(failed.FailureReason))
                failed.FailureReason = MessageService.Text("cylinder_not_detected");
            return failed;
        }

        // Scoring tests all points, not only those inside the gate, against an annulus around the
        // fixed input radius.
        XYZ u1Basis;
        XYZ v1Basis;
        GeometryUtil.CreatePerpendicularBasis(axis, out u1Basis, out v1Basis);
        double r0 = origin.X, r1 = origin.Y, r2 = origin.Z;
        double A0 = axis.X, A1 = axis.Y, A2 = axis.Z;
        double U0 = u1Basis.X, U1 = u1Basis.Y, U2 = u1Basis.Z;
        double V0 = v1Basis.X, V1 = v1Basis.Y, V2 = v1Basis.Z;
        // The inner limit is clamped at zero, so a band wider than the radius admits points right
        // on the axis.
        double innerLimit = radius - radialBand;
        double innerSquared = innerLimit > 0.0 ? innerLimit * innerLimit : 0.0;
        double outerLimit = radius + radialBand;
        double outerSquared = outerLimit * outerLimit;

        int inliers = 0;
        double sum = 0.0;
        List<double> finalRadii = new List<double>();
        for (int i = 0; i < count; i++)
        {
            double dx = sourceX[i] - r0;
            double dy = sourceY[i] - r1;
            double dz = sourceZ[i] - r2;
            double du = dx * U0 + dy * U1 + dz * U2;
            double dv = dx * V0 + dy * V1 + dz * V2;
            double d2 = du * du + dv * dv;
            // Squared distances are compared first, so rejected points never need a square root.
            if (d2 < innerSquared || d2 > outerSquared) continue;
            double rr = Math.Sqrt(d2);
            double rerr = rr - radius;
            if (rerr < 0.0) rerr = -rerr;
            inliers++;
            sum += rerr * rerr;
            finalRadii.Add(rr);
        }

        // Below 40 points on the annulus, the fit is not trusted.
        if (inliers < 40)
        {
            failed.FailureReason = MessageService.Text("cylinder_fit_insufficient_inliers");
            return failed;
        }

        // Picked points are measured against the input radius, not the median computed below. A
        // null list or null entries add no error.
        double maximumPickError = 0.0;
        if (pickedPoints != null)
        {
            foreach (XYZ picked in pickedPoints)
            {
                if (picked == null) continue;
                XYZ pickedDelta = picked - origin;
                XYZ projected = pickedDelta - (axis * pickedDelta.DotProduct(axis));
                maximumPickError = Math.Max(maximumPickError, Math.Abs(projected.GetLength() - radius));
            }
        }

        double rms = Math.Sqrt(sum / inliers);
        // The reported radius is the median of the inlier distances, so it can differ from the
        // candidate radius by up to the band.
        double finalRadius = finalRadii.Count > 0
            ? GeometryUtil.Median(finalRadii)
            : radius;
        double directionChangeDegrees = Math.Acos(Math.Max(-1.0, Math.Min(1.0, axis.DotProduct(originalDirection)))) * 180.0 / Math.PI;

        // Score example: 500 inliers, rms of 0.2 band and pick error of 0.5 band give 500 − 5 − 30
        // = 465, so picked-point error weighs more than the residual.
        return new CylinderAxisRefinement
        {
            Success = true,
            FailureReason = failed.FailureReason,
            AxisOrigin = origin,
            AxisDirection = axis,
            Radius = finalRadius,
            UsedSliceCount = usedSliceCount,
            InlierCount = inliers,
            RootMeanSquareResidual = rms,
            PickMaximumError = maximumPickError,
            DirectionChangeDegrees = directionChangeDegrees,
            Score = inliers - ((rms / radialBand) * 25.0) - ((maximumPickError / radialBand) * 60.0)
        };
    }

    // Fits a circle centre for a fixed radius with a weighted 2x2 normal
    // equation; samples outside the band are ignored, the rest get Huber weights.
    private static bool TryFitCenterWithFixedRadius(
        double[] xs,
        double[] ys,
        int count,
        double radius,
        double band,
        out double centerX,
        out double centerY,
        out int support)
    {
        centerX = 0.0;
        centerY = 0.0;
        support = 0;
        if (count < 8) return false;

        // Iteration stops once a step is shorter than 0.1% of the band.
        double tolerance = band * 0.001;
        // Residuals up to half the band get weight 1. Beyond that, a residual of 0.8 band gets
        // weight 0.5 / 0.8 = 0.625.
        double huber = band * 0.5;

        for (int iteration = 0; iteration < MaximumCenterFitPasses; iteration++)
        {
            double xx = 0.0, xy = 0.0, yy = 0.0, rx = 0.0, ry = 0.0;
            int used = 0;
            for (int i = 0; i < count; i++)
            {
                // The centre starts at (0,0), which in the caller's coordinates is the current
                // axis.
                double dx = centerX - xs[i];
                double dy = centerY - ys[i];
                double distanceSquared = dx * dx + dy * dy;
                // A sample sitting on the centre has no defined direction, so it is skipped to
                // avoid dividing by zero.
                if (distanceSquared < 1e-18) continue;
                double distance = Math.Sqrt(distanceSquared);
                double residual = distance - radius;
                double absoluteResidual = residual < 0.0 ? -residual : residual;
                // The band is measured from the current centre on every pass, so the set of
                // samples used changes as the centre moves.
                if (absoluteResidual > band) continue;

                double weight = absoluteResidual <= huber
                    ? 1.0
                    : huber / Math.Max(absoluteResidual, 1e-9);
                // (tx, ty) is the derivative of the distance with respect to the centre. The sums
                // build the weighted normal equations of a Gauss-Newton step on distance minus
                // radius.
                double tx = dx / distance;
                double ty = dy / distance;
                xx += weight * tx * tx;
                xy += weight * tx * ty;
                yy += weight * ty * ty;
                rx += -weight * tx * residual;
                ry += -weight * ty * residual;
                used++;
            }
            if (used < 8) return false;

            double determinant = (xx * yy) - (xy * xy);
            // The system becomes near-singular when the samples all lie in nearly one direction
            // from the centre, as with a narrow arc.
            if (Math.Abs(determinant) < 1e-14) return false;

            // Solves the 2x2 system by Cramer's rule.
            double deltaX = ((rx * yy) - (ry * xy)) / determinant;
            double deltaY = ((xx * ry) - (xy * rx)) / determinant;
            // Steps are capped at 35% of the radius. With radius 0.25 ft, a step of 0.2 ft is
            // scaled down to 0.0875 ft.
            double maximumMove = radius * 0.35;
            double moveLength = Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
            if (moveLength > maximumMove)
            {
                double scale = maximumMove / moveLength;
                deltaX *= scale;
                deltaY *= scale;
                moveLength = maximumMove;
            }

            centerX += deltaX;
            centerY += deltaY;
            // If 12 passes end without converging, the last centre is still kept.
            if (moveLength < tolerance)
                break;
        }

        double innerLimit = radius - band;
        double innerSquared = innerLimit > 0.0 ? innerLimit * innerLimit : 0.0;
        double outerLimit = radius + band;
        double outerSquared = outerLimit * outerLimit;

        // Support counts the samples within radius ± band of the final centre, with no Huber
        // weighting.
        support = 0;
        for (int i = 0; i < count; i++)
        {
            double dx = centerX - xs[i];
            double dy = centerY - ys[i];
            double distanceSquared = dx * dx + dy * dy;
            if (distanceSquared < innerSquared || distanceSquared > outerSquared)
                continue;
            support++;
        }
        return support > 0;
    }

    /// <summary>
    /// Weighted least-squares fit of value = slope·T + intercept over the slice centres. X offsets
    /// are used when useX is true, otherwise Y. Weights are the slice supports, floored at 1, and
    /// the system is solved by Cramer's rule.
    /// </summary>
    private static bool TryFitWeightedLine(
        IList<SliceCenter> centers,
        bool useX,
        out double slope,
        out double intercept)
    {
        slope = 0.0;
        intercept = 0.0;

        double sumW = 0, sumWT = 0, sumWTT = 0, sumWV = 0, sumWTV = 0;
        foreach (SliceCenter center in centers)
        {
            double value = useX ? center.X : center.Y;
            double w = Math.Max(center.Weight, 1.0);
            sumW += w;
            sumWT += w * center.T;
            sumWTT += w * center.T * center.T;
            sumWV += w * value;
            sumWTV += w * center.T * value;
        }

        double determinant = (sumW * sumWTT) - (sumWT * sumWT);
        // The determinant vanishes when every centre has the same T, which leaves no slope to fit.
        if (Math.Abs(determinant) < 1e-16) return false;
        slope = ((sumW * sumWTV) - (sumWT * sumWV)) / determinant;
        intercept = ((sumWTT * sumWV) - (sumWT * sumWTV)) / determinant;
        return true;
    }

    /// <summary>
    /// Sorts the seed and in-range candidates, then drops any value within 0.5 mm of the last kept
    /// one. For example, 10.0, 10.4 and 10.8 mm keep 10.0 and 10.8, because 10.8 is compared with
    /// 10.0. An empty result makes RefineBest fail.
    /// </summary>
    private static List<double> BuildDistinctRadii(
        double seedRadius,
        IList<double> candidateRadii,
        double minimumRadius,
        double maximumRadius)
    {
        List<double> all = new List<double>();
        if (seedRadius > 0.0) all.Add(seedRadius);
        if (candidateRadii != null)
        {
            foreach (double radius in candidateRadii)
            {
                if (radius <= 0.0 || radius < minimumRadius || radius > maximumRadius) continue;
                all.Add(radius);
            }
        }

        double tolerance = LengthUnitConverter.MmToFeet(0.5);
        List<double> result = new List<double>();
        foreach (double value in all.OrderBy(value => value))
        {
            if (result.Count == 0 || Math.Abs(result[result.Count - 1] - value) > tolerance)
                result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Even-stride downsampling into parallel coordinate arrays. For example, 10000 points with a
    /// cap of 4000 give ratio 2.5 and indices 0, 2, 5, 7, 10, and so on. Null entries are skipped,
    /// so the returned count can be below the array length. The arrays have at least one element
    /// even for empty input.
    /// </summary>
    private static int Flatten(
        IList<XYZ> points,
        int maximumCount,
        out double[] x,
        out double[] y,
        out double[] z)
    {
        int sourceCount = points == null ? 0 : points.Count;
        int target = Math.Min(sourceCount, maximumCount);
        x = new double[Math.Max(1, target)];
        y = new double[Math.Max(1, target)];
        z = new double[Math.Max(1, target)];
        if (target == 0) return 0;

        double ratio = (double)sourceCount / target;
        int n = 0;
        for (int i = 0; i < target; i++)
        {
            XYZ p = points[Math.Min(sourceCount - 1, (int)Math.Floor(i * ratio))];
            if (p == null) continue;
            x[n] = p.X;
            y[n] = p.Y;
            z[n] = p.Z;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Holds one slice's fitted centre: T is the slice midpoint along the current axis, X and Y are
    /// the centre offset in the u/v basis, and Weight is the support count.
    /// </summary>
    private sealed class SliceCenter
    {
        public double T;
        public double X;
        public double Y;
        public double Weight;
    }

    // Preallocated buffers reused across iterations and candidate radii.
    private sealed class Workspace
    {
        /// <summary>
        /// T, X and Y hold the gated points' axial and perpendicular coordinates, index-aligned for
        /// the first m entries.
        /// </summary>
        public readonly double[] T;
        public readonly double[] X;
        public readonly double[] Y;
        public readonly double[] SortedT;
        /// <summary>
        /// Order holds point indices grouped by slice, and BinOfPoint holds each point's slice, or
        /// -1 for the trimmed tails.
        /// </summary>
        public readonly int[] Order;
        public readonly int[] BinOfPoint;
        public readonly int[] BinCount;
        /// <summary>
        /// BinStart has one more entry than the bins, so its last prefix sum closes the final
        /// slice.
        /// </summary>
        public readonly int[] BinStart;
        public readonly int[] BinCursor;
        public readonly double[] SliceX;
        public readonly double[] SliceY;

        /// <summary>
        /// Point buffers are sized by the point count and bin buffers by sliceCount, both floored
        /// at 1. Slice sample buffers are fixed at MaximumPointsPerSlice.
        /// </summary>
        public Workspace(int capacity, int sliceCount)
        {
            int count = Math.Max(1, capacity);
            int bins = Math.Max(1, sliceCount);
            T = new double[count];
            X = new double[count];
            Y = new double[count];
            SortedT = new double[count];
            Order = new int[count];
            BinOfPoint = new int[count];
            BinCount = new int[bins];
            BinStart = new int[bins + 1];
            BinCursor = new int[bins];
            SliceX = new double[MaximumPointsPerSlice];
            SliceY = new double[MaximumPointsPerSlice];
        }
    }
}
