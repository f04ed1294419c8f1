/*
 * Fits a pipe cross-section circle to a point cloud in the plane perpendicular to a given axis,
 * anchored to two picked wall points. Fit checks its inputs and projects the cloud into a 2D frame
 * centred on the pick midpoint. It keeps only points inside an axial slab and a radial margin. A
 * seeded sampling loop then builds circles from three points each and scores them with
 * EvaluateFast, which reuses preallocated scratch arrays. Evaluate re-scores the best hypothesis
 * on the full projected cloud, GeometricRefine polishes it and IsBetterOrEquivalent decides
 * whether the polished circle is kept. Hard gates on inliers, axial bins, arc coverage and pick
 * error then choose between a failure message and a world-space result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CreatePipe.Models;

namespace CreatePipe.Services
{
    /// <summary>
    /// Robust RANSAC/local-refinement cross-section fitter for straight traced pipe.
    /// Given the topology-free projected cloud and picked wall witnesses, it searches
    /// for the most visibly supported circle in the plane perpendicular to the user's
    /// measured direction. Candidates are scored by residual, axial support, angular
    /// coverage, preferred-radius closeness and pick consistency.
    /// Reports failure when there is no credible supported circle.
    /// </summary>
    internal class CrossSectionCircleFitter
    {
        /// <summary>
        /// One filtered cloud point. Source is the original world point, returned if it is an
        /// inlier. X and Y are its offsets along u and v from the pick midpoint, and T is its
        /// signed offset along the axis, later mapped to an axial bin.
        /// </summary>
        private sealed class ProjectedPoint
        {
            public XYZ Source;
            public double X;
            public double Y;
            public double T;
        }

        /// <summary>
        /// A pick projected into the same u/v frame. The frame origin is the midpoint of the two
        /// picks, so the two projections are always negatives of each other.
        /// </summary>
        private sealed class ProjectedPick
        {
            public double X;
            public double Y;
        }

        /// <summary>
        /// A circle hypothesis in u/v coordinates plus its support statistics. EvaluateFast or
        /// Evaluate fill the statistics, and ComputeScore reads them, so Score is always set last.
        /// </summary>
        private sealed class Candidate
        {
            public double CenterX;
            public double CenterY;
            public double Radius;
            public int InlierCount;
            public int AxialBinCount;
            public int OccupiedAxialBinCount;
            public int AngularBinCount;
            public int OccupiedAngularBinCount;
            public double RootMeanSquareResidual;
            public double PickRootMeanSquareError;
            public double PickMaximumError;
            public double AngularCoverage;
            public double PreferredRadiusDelta;
            public double Score;
            public List<XYZ> Inliers = new List<XYZ>();

            /// <summary>
            /// Copies every scalar field; Inliers stays the new empty list from the field
            /// initializer. The search reuses one Candidate for all hypotheses, so the best one
            /// must be snapshotted this way or the next hypothesis would overwrite it.
            /// </summary>
            public Candidate CloneWithoutInliers()
            {
                return new Candidate
                {
                    CenterX = CenterX,
                    CenterY = CenterY,
                    Radius = Radius,
                    InlierCount = InlierCount,
                    AxialBinCount = AxialBinCount,
                    OccupiedAxialBinCount = OccupiedAxialBinCount,
                    AngularBinCount = AngularBinCount,
                    OccupiedAngularBinCount = OccupiedAngularBinCount,
                    RootMeanSquareResidual = RootMeanSquareResidual,
                    PickRootMeanSquareError = PickRootMeanSquareError,
                    PickMaximumError = PickMaximumError,
                    AngularCoverage = AngularCoverage,
                    PreferredRadiusDelta = PreferredRadiusDelta,
                    Score = Score
                };
            }
        }

        private struct Point2
        {
            public double X;
            public double Y;

            public Point2(double x, double y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Returns a result with Success false and a FailureReason at the first failing check.
        /// Otherwise it returns a success result with the world-space axis origin, the normalized
        /// axis, the radius and the fit statistics. randomSeed makes sampling repeat exactly for
        /// the same inputs and point order.
        /// </summary>
        public CrossSectionFitResult Fit(
            IList<XYZ> cloudPoints,
            IList<PickedSurfacePoint> picks,
            XYZ preferredAxisDirection,
            IList<double> preferredRadii,
            double minimumRadius,
            double maximumRadius,
            double radialTolerance,
            double axialMargin,
            int randomSeed)
        {
            CrossSectionFitResult result = new CrossSectionFitResult
            {
                Success = false,
                FitMode = Localization.s.CrossSectionFitRansac
            };

            // At least 20 cloud points are needed before any projection is tried. Null entries
            // still count here and are dropped later, so the count is checked again after
            // filtering.
            if (cloudPoints == null || cloudPoints.Count < 20)
            {
                result.FailureReason = Localization.s.ErrCrossSectionNoCloudSupport;
                return result;
            }

            // Only the first two picks are used; every later use goes through Take(2) or
            // pickProjection, so further picks are ignored.
            if (picks == null || picks.Count < 2 || picks[0].Point == null || picks[1].Point == null)
            {
                result.FailureReason = Localization.s.ErrCrossSectionMissingPicks;
                return result;
            }

            // A zero-length axis cannot be normalized, so it is rejected before Normalize.
            if (preferredAxisDirection == null || preferredAxisDirection.GetLength() < 1e-9)
            {
                result.FailureReason = Localization.s.ErrCrossSectionInvalidAxis;
                return result;
            }

            // Requires 0 < minimumRadius < maximumRadius; these bounds gate every hypothesis and
            // every refinement step.
            if (minimumRadius <= 0.0 || maximumRadius <= minimumRadius)
            {
                result.FailureReason = Localization.s.ErrCrossSectionInvalidRadiusBounds;
                return result;
            }

            XYZ axis = preferredAxisDirection.Normalize();
            // The pick midpoint becomes the origin of the 2D frame, so hypothesis centres and the
            // centre-offset limit are measured from it.
            XYZ baseOrigin = (picks[0].Point + picks[1].Point) * 0.5;

            XYZ u;
            XYZ v;
            // u and v receive the in-plane directions. Dot products with them give each point's 2D
            // cross-section coordinates, while the dot product with axis gives its position along
            // the pipe.
            GeometryUtil.CreatePerpendicularBasis(axis, out u, out v);

            List<ProjectedPick> pickProjection = picks.Take(2).Select(pick =>
            {
                XYZ delta = pick.Point - baseOrigin;
                return new ProjectedPick { X = delta.DotProduct(u), Y = delta.DotProduct(v) };
            }).ToList();

            // The slab runs from the lower to the higher pick position along the axis, widened by
            // axialMargin at both ends; a negative margin counts as zero. Example: picks 0.4 apart
            // along the axis sit at t = -0.2 and 0.2, and a margin of 0.5 gives the slab -0.7 to
            // 0.7, a range of 1.4.
            double axialStart = picks.Take(2)
                .Select(pick => (pick.Point - baseOrigin).DotProduct(axis))
                .Min() - Math.Max(0.0, axialMargin);
            double axialEnd = picks.Take(2)
                .Select(pick => (pick.Point - baseOrigin).DotProduct(axis))
                .Max() + Math.Max(0.0, axialMargin);
            double axialRange = axialEnd - axialStart;

            // With both picks at the same axial position and no margin, the slab has no thickness
            // and axial binning has nothing to divide, so the fit fails here.
            if (axialRange < 1e-6)
            {
                result.FailureReason = Localization.s.ErrCrossSectionZeroAxialRange;
                return result;
            }

            // Discard points lying too far from the pick midpoint to belong to any
            // plausible wall.
            double radialMargin = maximumRadius * 2.45 + radialTolerance * 4.0;
            // Example: maximumRadius 0.5 and radialTolerance 0.01 keep points within 0.5 × 2.45 +
            // 0.04 = 1.265 of the midpoint in the plane.
            List<ProjectedPoint> projected = new List<ProjectedPoint>(cloudPoints.Count);
            // Null points are skipped. The rest must pass the axial slab test first, then the
            // in-plane distance test.
            foreach (XYZ original in cloudPoints)
            {
                if (original == null)
                {
                    continue;
                }
                XYZ delta = original - baseOrigin;
                double t = delta.DotProduct(axis);
                if (t < axialStart || t > axialEnd)
                {
                    continue;
                }
                double x = delta.DotProduct(u);
                double y = delta.DotProduct(v);
                if (Math.Sqrt(x * x + y * y) > radialMargin)
                {
                    continue;
                }
                projected.Add(new ProjectedPoint { Source = original, X = x, Y = y, T = t });
            }

            // Filtering can leave fewer points than the raw count, so the 20-point minimum is
            // applied again.
            if (projected.Count < 20)
            {
                result.FailureReason = Localization.s.ErrCrossSectionNoCloudSupport;
                return result;
            }

            // Search iterations are deterministic. Sampling from more points with a
            // deterministic Random keeps UI work bounded while retaining a global-ish
            // scene-wide wall search instead of trying to connect visible fragments.
            List<ProjectedPoint> search = Downsample(projected, 1000);
            // The sampled coordinates are copied into flat arrays so the hot loop below reads only
            // arrays.
            int count = search.Count;
            double[] px = new double[count];
            double[] py = new double[count];
            int[] axialBinOfPoint = new int[count];
            Random random = new Random(randomSeed);
            // Downsample caps count at 1000, so count * 2 is at most 2000 and the budget works out
            // to 4500 iterations. The adaptive stop below can shorten it, but never below 1200.
            int iterations = Math.Min(
                14000,
                Math.Max(4500, count * 2));
            // Bins aim at a length of about 0.85 × maximumRadius (or six tolerances if that is
            // larger), clamped to 6..20. Example: range 1.4 and maximumRadius 0.5 give 1.4 / 0.425
            // ≈ 3.3, rounded to 3 and raised to 6.
            int axialBins = Math.Max(
                6,
                Math.Min(20, (int)Math.Round(axialRange / Math.Max(maximumRadius * 0.85, radialTolerance * 6.0))));
            // Loose search gate on how far either pick may lie off a hypothesis circle. With
            // tolerance 0.01 and maximumRadius 0.5 it is max(0.05, 0.15) = 0.15; the final
            // acceptance check uses a tighter limit.
            double maximumPickError = Math.Max(radialTolerance * 5.0, maximumRadius * 0.30);
            // Centres farther than this from the pick midpoint are rejected. The limit is kept
            // squared so it can be compared with squared distances without a square root.
            double maximumCenterOffset = maximumRadius * 1.55 + radialTolerance * 5.0;
            double maximumCenterOffsetSq = maximumCenterOffset * maximumCenterOffset;
            // Guarded span used as the divisor for axial binning; axialRange was already checked
            // to be at least 1e-6.
            double axialSpan = Math.Max(1e-9, axialEnd - axialStart);

            // Axial bins depend only on the point, so they are computed once here. The clamp
            // catches t equal to axialEnd, which would otherwise land in bin axialBins.
            for (int i = 0; i < count; i++)
            {
                ProjectedPoint point = search[i];
                px[i] = point.X;
                py[i] = point.Y;
                int axialBin = (int)Math.Floor((point.T - axialStart) / axialSpan * axialBins);
                if (axialBin < 0) axialBin = 0;
                if (axialBin >= axialBins) axialBin = axialBins - 1;
                axialBinOfPoint[i] = axialBin;
            }

            // Scratch flags shared by every EvaluateFast call, which clears them on entry. Angular
            // support uses 36 bins of 10 degrees each, the same count later passed to Evaluate and
            // GeometricRefine.
            bool[] occupiedAxial = new bool[axialBins];
            bool[] occupiedAngularSearch = new bool[36];
            // bestSearch is overwritten by each hypothesis. best holds a detached copy of the
            // highest-scoring one, or stays null if none reaches minimumSearchInliers.
            Candidate bestSearch = new Candidate();
            Candidate best = null;
            int candidateCount = 0;
            // count is at most 1000, so count / 100 is at most 10 and the search floor is 24
            // inliers. The acceptance threshold later is computed on the full projected cloud
            // instead.
            int minimumSearchInliers = Math.Max(24, count / 100);
            // The adaptive stop never cuts the loop below 1200 iterations.
            int minimumIterations = Math.Min(iterations, 1200);
            int totalIterations = iterations;

            for (int iteration = 0; iteration < totalIterations; iteration++)
            {
                // Mix hypotheses: 60% one pick plus two cloud points, 20% both picks
                // plus one cloud point, 20% three cloud points.
                int sampleRule = iteration % 10;
                double ax;
                double ay;
                double bx;
                double by;
                double cx;
                double cy;

                // Pick-anchored sample: iteration % 2 alternates between pick 0 and pick 1,
                // because pickProjection always holds two entries. The two cloud indices may
                // coincide; the three points are then degenerate and TryCircleFromThreePoints
                // rejects them.
                if (sampleRule < 6)
                {
                    ProjectedPick pickA = pickProjection[iteration % pickProjection.Count];
                    ax = pickA.X;
                    ay = pickA.Y;
                    int i1 = random.Next(count);
                    int i2 = random.Next(count);
                    bx = px[i1];
                    by = py[i1];
                    cx = px[i2];
                    cy = py[i2];
                }
                else if (sampleRule == 6 || sampleRule == 7)
                {
                    // Both picks plus one cloud point. The picks are symmetric about the origin,
                    // so every such circle has its centre on the line through the origin
                    // perpendicular to the pick chord.
                    ax = pickProjection[0].X;
                    ay = pickProjection[0].Y;
                    bx = pickProjection[1].X;
                    by = pickProjection[1].Y;
                    int i1 = random.Next(count);
                    cx = px[i1];
                    cy = py[i1];
                }
                else
                {
                    // Three cloud points give hypotheses that need not pass through either pick;
                    // the pick-error gate below still applies to them.
                    int i1 = random.Next(count);
                    int i2 = random.Next(count);
                    int i3 = random.Next(count);
                    ax = px[i1];
                    ay = py[i1];
                    bx = px[i2];
                    by = py[i2];
                    cx = px[i3];
                    cy = py[i3];
                }

                double centerX;
                double centerY;
                double radius;
                // Collinear or repeated points have no circumcircle; the iteration is spent
                // without producing a candidate.
                if (!TryCircleFromThreePoints(ax, ay, bx, by, cx, cy, out centerX, out centerY, out radius))
                {
                    continue;
                }

                // Cheap geometric gates run in order (radius bounds, centre offset, pick error)
                // before the full scoring pass over every point. candidateCount counts only
                // hypotheses that pass all three.
                if (radius < minimumRadius || radius > maximumRadius)
                {
                    continue;
                }

                if (centerX * centerX + centerY * centerY > maximumCenterOffsetSq)
                {
                    continue;
                }

                double pickError = ComputeMaximumPickError(pickProjection, centerX, centerY, radius);
                if (pickError > maximumPickError)
                {
                    continue;
                }

                candidateCount++;
                bestSearch.CenterX = centerX;
                bestSearch.CenterY = centerY;
                bestSearch.Radius = radius;
                // Writes inlier count, bins, coverage, pick errors, preferred-radius delta and
                // score into bestSearch in place.
                EvaluateFast(
                    bestSearch, px, py, axialBinOfPoint, count, pickProjection, preferredRadii,
                    radialTolerance, axialBins, 36, occupiedAxial, occupiedAngularSearch);

                // Hypotheses with too little support are never compared by score.
                if (bestSearch.InlierCount < minimumSearchInliers)
                {
                    continue;
                }

                // A strictly greater score is required, so among ties the first hypothesis found
                // is kept.
                if (best == null || bestSearch.Score > best.Score)
                {
                    best = bestSearch.CloneWithoutInliers();

                    // Adaptive top-up: once strong wall support is established, make
                    // divergence extremely unlikely without spending the full budget.
                    double inlierFraction = Math.Min(0.95, best.InlierCount / (double)count);
                    if (inlierFraction > 0.02)
                    {
                        double missProbability = Math.Max(1e-12, 1.0 - inlierFraction * inlierFraction);
                        // This is the number of trials after which a good sample is found with
                        // probability 0.9999, taking a sample as good with probability fraction
                        // squared, padded by 1.5. Example: fraction 0.3 gives miss 0.91 and
                        // ln(0.0001) / ln(0.91) ≈ 97.7, × 1.5 ≈ 147, so the budget drops to the
                        // 1200 floor. A later best with a lower fraction can raise it again, never
                        // above iterations. If the loop is already past the new total, it ends at
                        // once.
                        double requiredIterations = Math.Log(1.0 - 0.9999) / Math.Log(missProbability) * 1.5;
                        if (requiredIterations < iterations)
                        {
                            totalIterations = Math.Max(
                                minimumIterations,
                                Math.Min(iterations, (int)Math.Ceiling(requiredIterations)));
                        }
                    }
                }
            }

            // No hypothesis passed the gates with enough support; the counts are still reported to
            // show how far the search got.
            if (best == null)
            {
                result.FailureReason = Localization.s.ErrCrossSectionNoCloudSupport;
                result.CandidateCount = candidateCount;
                result.ProjectedPointCount = projected.Count;
                return result;
            }

            // Recompute target bins against the full projected cloud using the robust fit.
            Evaluate(
                best, projected, pickProjection, preferredRadii, radialTolerance,
                axialStart, axialEnd, axialBins, 36, retainInliers: true);
            // GeometricRefine returns null when the radius leaves its bounds. Otherwise the
            // refined circle replaces best only if its support, bins, pick error, residual and
            // score stay close to the Evaluate figures computed just above.
            Candidate refined = GeometricRefine(
                best,
                projected,
                pickProjection,
                preferredRadii,
                minimumRadius,
                maximumRadius,
                radialTolerance,
                axialStart,
                axialEnd,
                axialBins,
                36);
            if (refined != null && IsBetterOrEquivalent(refined, best, radialTolerance))
            {
                best = refined;
            }

            // Acceptance gates are checked in this order, and the first failure is reported.
            // Occupied axial bins must reach 55% of the bin count and at least 4: 6 bins need 4,
            // 20 bins need 11.
            int requiredOccupiedAxialBins = Math.Max(4, (int)Math.Ceiling(best.AxialBinCount * 0.55));
            // The inlier floor scales with the full projected cloud: 12000 points need 100
            // inliers, and fewer than 3600 points need 30.
            int requiredInliers = Math.Max(30, projected.Count / 120);
            // A radius within 1.5 tolerances of a preferred radius needs only 22 degrees of arc,
            // otherwise 35. With no preferred radii the distance is 0, so 22 degrees applies.
            double coverageRequired = PreferredRadiusDistance(best.Radius, preferredRadii) <= radialTolerance * 1.5
                ? 22.0 * Math.PI / 180.0
                : 35.0 * Math.PI / 180.0;
            // Final pick limit, tighter than the search gate: for radius 0.5 and tolerance 0.01 it
            // is max(0.0275, 0.08) = 0.08.
            double maximumAllowedPickError = Math.Max(radialTolerance * 2.75, best.Radius * 0.16);
            if (best.InlierCount < requiredInliers)
            {
                result.FailureReason = string.Format(
                    Localization.s.ErrCrossSectionWeakCloudSupport,
                    best.InlierCount,
                    requiredInliers);
                return result;
            }
            if (best.OccupiedAxialBinCount < requiredOccupiedAxialBins)
            {
                result.FailureReason = string.Format(
                    Localization.s.ErrCrossSectionInsufficientAxialSupport,
                    best.OccupiedAxialBinCount,
                    best.AxialBinCount);
                return result;
            }
            if (best.AngularCoverage < coverageRequired)
            {
                result.FailureReason = string.Format(
                    Localization.s.ErrCrossSectionInsufficientArcSupport,
                    best.AngularCoverage * 180.0 / Math.PI);
                return result;
            }
            if (best.PickMaximumError > maximumAllowedPickError)
            {
                // The factor 304.8 converts feet to millimetres, so the message reports the pick
                // error taking the fit's lengths as feet.
                result.FailureReason = string.Format(
                    Localization.s.ErrCrossSectionPickInconsistent,
                    best.PickMaximumError * 304.8);
                return result;
            }

            // The 2D centre is mapped back through the same basis, so AxisOrigin lies in the
            // cross-section plane through the pick midpoint.
            XYZ centerWorld = baseOrigin + u * best.CenterX + v * best.CenterY;
            CrossSectionFitResult success = new CrossSectionFitResult
            {
                Success = true,
                FitMode = Localization.s.CrossSectionFitRansac,
                AxisOrigin = centerWorld,
                AxisDirection = axis,
                Radius = best.Radius,
                InlierCount = best.InlierCount,
                AxialBinCount = best.AxialBinCount,
                OccupiedAxialBinCount = best.OccupiedAxialBinCount,
                RootMeanSquareResidual = best.RootMeanSquareResidual,
                AngularCoverageRadians = best.AngularCoverage,
                PickRootMeanSquareError = best.PickRootMeanSquareError,
                PickMaximumError = best.PickMaximumError,
                PreferredRadiusDelta = best.PreferredRadiusDelta,
                CandidateCount = candidateCount,
                ProjectedPointCount = projected.Count,
                Score = best.Score
            };
            // Inliers come from the last Evaluate run with retainInliers on the full projected
            // cloud, whether that run was for best or for the refined circle.
            foreach (XYZ inlier in best.Inliers)
            {
                success.InlierPoints.Add(inlier);
            }
            return success;
        }

        /// <summary>
        /// Returns a copy of the list when it already fits. Otherwise it takes maximumCount points
        /// at evenly spaced indices, in their existing order. Example: 2500 points give step 2.5
        /// and indices 0, 2, 5, 7, 10 and so on. The result depends on input order, not on the
        /// random seed.
        /// </summary>
        private static List<ProjectedPoint> Downsample(IList<ProjectedPoint> points, int maximumCount)
        {
            if (points.Count <= maximumCount)
            {
                return points.ToList();
            }
            List<ProjectedPoint> sampled = new List<ProjectedPoint>(maximumCount);
            double step = points.Count / (double)maximumCount;
            for (int sample = 0; sample < maximumCount; sample++)
            {
                int index = Math.Min(points.Count - 1, (int)Math.Floor(sample * step));
                sampled.Add(points[index]);
            }
            return sampled;
        }

        /// <summary>
        /// Computes the circumcircle of three points and returns false for near-collinear or
        /// repeated points. Example: (1,0), (0,1), (-1,0) give den = 4, centre (0, 0) and radius 1.
        /// </summary>
        private static bool TryCircleFromThreePoints(
            double ax, double ay,
            double bx, double by,
            double cx, double cy,
            out double centerX, out double centerY, out double radius)
        {
            centerX = 0.0;
            centerY = 0.0;
            radius = 0.0;

            // Fully expanded determinant form of the circumcenter.
            double den = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            // den is four times the signed triangle area, so it vanishes for collinear or
            // coincident points. The threshold also rejects nearly flat triangles, whose centre
            // would lie extremely far away.
            if (Math.Abs(den) < 1e-11)
            {
                return false;
            }
            double a2 = ax * ax + ay * ay;
            double b2 = bx * bx + by * by;
            double c2 = cx * cx + cy * cy;
            centerX = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / den;
            centerY = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / den;
            radius = Math.Sqrt((ax - centerX) * (ax - centerX) + (ay - centerY) * (ay - centerY));
            // The final check rejects NaN or infinite radii that extreme coordinates could
            // produce.
            return !double.IsNaN(radius) && !double.IsInfinity(radius) && radius > 0.0;
        }

        /// <summary>
        /// Allocation-free hot-path scorer used only while seeking global candidates.
        /// Scores each wall hypothesis by RANSAC inliers and by how many DISTINCT
        /// axial/angular bins the support actually touches (support-sheet occupancy).
        /// Distinct-bin scoring prefers evenly wrapped and evenly axial sheets over
        /// duplicated visits and nearby detail.
        /// </summary>
        private static void EvaluateFast(
            Candidate candidate,
            double[] pointX, double[] pointY, int[] axialBinOfPoint, int count,
            IList<ProjectedPick> picks,
            IList<double> preferredRadii,
            double tolerance,
            int axialBins,
            int angularBins,
            bool[] occupiedAxial,
            bool[] occupiedAngular)
        {
            // The flag arrays are shared across calls, so they are cleared first; only the first
            // axialBins and angularBins entries are used.
            System.Array.Clear(occupiedAxial, 0, axialBins);
            System.Array.Clear(occupiedAngular, 0, angularBins);

            double cX = candidate.CenterX;
            double cY = candidate.CenterY;
            double radius = candidate.Radius;
            // Inliers lie in the annulus radius ± tolerance, tested on squared distances so
            // rejected points need no square root. When tolerance exceeds radius, the inner bound
            // becomes 0.
            double innerSearch = radius - tolerance;
            double innerSq = innerSearch > 0 ? innerSearch * innerSearch : 0.0;
            double outerSearch = radius + tolerance;
            double outerSq = outerSearch * outerSearch;
            double angleBinScale = angularBins / (2.0 * Math.PI);
            int inlierCount = 0;
            double residualAccumulator = 0.0;

            for (int i = 0; i < count; i++)
            {
                double dx = pointX[i] - cX;
                double dy = pointY[i] - cY;
                double d2 = dx * dx + dy * dy;
                if (d2 < innerSq || d2 > outerSq)
                {
                    continue;
                }

                double radial = Math.Sqrt(d2) - radius;
                if (radial < 0.0)
                {
                    radial = -radial;
                }
                inlierCount++;
                residualAccumulator += radial * radial;

                occupiedAxial[axialBinOfPoint[i]] = true;
                // FastAtan2 returns roughly -π..π. Adding π and scaling by 36 / 2π maps the angle
                // to bins 0..35, and the clamps absorb approximation error at the ends.
                int angularBin = (int)((FastAtan2(dy, dx) + Math.PI) * angleBinScale);
                if (angularBin < 0) angularBin = 0;
                if (angularBin >= angularBins) angularBin = angularBins - 1;
                occupiedAngular[angularBin] = true;
            }

            int occupiedAxialCount = 0;
            for (int i = 0; i < axialBins; i++)
            {
                if (occupiedAxial[i])
                {
                    occupiedAxialCount++;
                }
            }
            int occupiedAngularCount = 0;
            for (int i = 0; i < angularBins; i++)
            {
                if (occupiedAngular[i])
                {
                    occupiedAngularCount++;
                }
            }

            candidate.InlierCount = inlierCount;
            candidate.RootMeanSquareResidual = inlierCount > 0
                ? Math.Sqrt(residualAccumulator / inlierCount)
                : double.MaxValue;
            candidate.AxialBinCount = axialBins;
            candidate.OccupiedAxialBinCount = occupiedAxialCount;
            candidate.AngularBinCount = angularBins;
            candidate.OccupiedAngularBinCount = occupiedAngularCount;
            candidate.AngularCoverage = ComputeAngularCoverageFromBins(occupiedAngular);
            candidate.PickRootMeanSquareError = ComputePickRmsError(picks, candidate);
            candidate.PickMaximumError = ComputeMaximumPickError(picks, candidate);
            candidate.PreferredRadiusDelta = PreferredRadiusDistance(candidate.Radius, preferredRadii);
            candidate.Score = ComputeScore(candidate, tolerance, axialBins, angularBins);
        }

        /// <summary>
        /// Polynomial arctangent approximation, accurate enough for assigning angular
        /// bins and cheaper than Math.Atan2 inside the search loop.
        /// </summary>
        private static double FastAtan2(double y, double x)
        {
            // The tiny offset keeps the denominators nonzero at the origin. Each branch corrects
            // π/4 or 3π/4 by a cubic in r, which lies in -1..1. Example: x = 1, y = 0 gives r ≈ 1
            // and angle ≈ 0; x = 0, y = 1 gives r = -1 and angle ≈ π/2.
            double absY = (y < 0 ? -y : y) + 1e-15;
            double angle;
            if (x >= 0.0)
            {
                double r = (x - absY) / (x + absY);
                angle = 0.7853981633974483 + (0.1963 * r * r - 0.9817) * r;
            }
            else
            {
                double r = (x + absY) / (absY - x);
                angle = 2.356194490192345 + (0.1963 * r * r - 0.9817) * r;
            }
            // The sign is restored from y, giving a result in about -π..π.
            return y < 0 ? -angle : angle;
        }

        /// <summary>
        /// Ranks wall candidates by what is geometrically visible, not only by how many
        /// filled cloud points happen to fall near a hypothesis circle. Occupied axial
        /// bins reward continuous support along the pipe; occupied angular bins reward
        /// support across the wrapped wall without demanding a closed arc; pick-recovery
        /// and preferred-diameter closeness anchor the result to the user's measurement.
        /// </summary>
        private static double ComputeScore(Candidate candidate, double tolerance, int axialBins, int angularBins)
        {
            // Tolerance is floored at 1e-9, so the error terms, measured in tolerances, never
            // divide by zero.
            double safeTolerance = Math.Max(tolerance, 1e-9);
            double axialOccupancy = candidate.OccupiedAxialBinCount / (double)Math.Max(1, axialBins);
            double angularSpan = Math.Min(1.0, candidate.AngularCoverage / Math.PI);
            double angularOccupancy = candidate.OccupiedAngularBinCount / (double)Math.Max(1, angularBins);
            double preferenceError = candidate.PreferredRadiusDelta <= 0.0
                ? 0.0
                : candidate.PreferredRadiusDelta / safeTolerance;

            // Example with tolerance t: 200 inliers, 6 of 6 axial bins, 180° coverage, 18 of 36
            // angular bins, residual RMS 0.3t, pick RMS 0.2t, pick max 0.3t and preferred delta
            // 2t. These score 200 + 132 + 120 + 95 + 22.5 − 8.4 − 18 − 10.5 − 7 = 525.6. Arc
            // coverage stops adding once it reaches 180 degrees.
            return candidate.InlierCount
                + candidate.OccupiedAxialBinCount * 22.0
                + axialOccupancy * 120.0
                + angularSpan * 95.0
                + angularOccupancy * 45.0
                - candidate.RootMeanSquareResidual / safeTolerance * 28.0
                - candidate.PickRootMeanSquareError / safeTolerance * 90.0
                - candidate.PickMaximumError / safeTolerance * 35.0
                - preferenceError * 3.5;
        }

        /// <summary>
        /// Full-detail counterpart of EvaluateFast over ProjectedPoint objects. It allocates its
        /// own bin arrays, uses exact Math.Atan2, recomputes axial bins from minimumT and maximumT
        /// and can keep the source points of all inliers. Its inlier test, |distance − radius| ≤
        /// tolerance, is the same annulus as the fast path. It is run on the search winner over the
        /// full projected cloud and on the refined circle.
        /// </summary>
        private static void Evaluate(
            Candidate candidate,
            IList<ProjectedPoint> points,
            IList<ProjectedPick> picks,
            IList<double> preferredRadii,
            double tolerance,
            double minimumT,
            double maximumT,
            int axialBins,
            int angularBins,
            bool retainInliers)
        {
            int inlierCount = 0;
            double residualSquaredSum = 0.0;
            bool[] occupiedAxial = new bool[axialBins];
            bool[] occupiedAngular = new bool[angularBins];
            List<XYZ> inliers = retainInliers ? new List<XYZ>() : null;

            foreach (ProjectedPoint point in points)
            {
                double dx = point.X - candidate.CenterX;
                double dy = point.Y - candidate.CenterY;
                double residual = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - candidate.Radius);
                if (residual > tolerance)
                {
                    continue;
                }

                inlierCount++;
                residualSquaredSum += residual * residual;
                if (retainInliers)
                {
                    inliers.Add(point.Source);
                }

                int axialBin = (int)Math.Floor((point.T - minimumT) / Math.Max(1e-9, maximumT - minimumT) * axialBins);
                if (axialBin < 0) axialBin = 0;
                if (axialBin >= axialBins) axialBin = axialBins - 1;
                occupiedAxial[axialBin] = true;

                int angularBin = (int)Math.Floor(((Math.Atan2(dy, dx) + Math.PI) / (2.0 * Math.PI)) * angularBins);
                if (angularBin < 0) angularBin = 0;
                if (angularBin >= angularBins) angularBin = angularBins - 1;
                occupiedAngular[angularBin] = true;
            }

            int occupiedAxialCount = 0;
            foreach (bool value in occupiedAxial)
            {
                if (value) occupiedAxialCount++;
            }
            int occupiedAngularCount = 0;
            foreach (bool value in occupiedAngular)
            {
                if (value) occupiedAngularCount++;
            }

            candidate.InlierCount = inlierCount;
            candidate.RootMeanSquareResidual = inlierCount > 0
                ? Math.Sqrt(residualSquaredSum / inlierCount)
                : double.MaxValue;
            candidate.AxialBinCount = axialBins;
            candidate.OccupiedAxialBinCount = occupiedAxialCount;
            candidate.AngularBinCount = angularBins;
            candidate.OccupiedAngularBinCount = occupiedAngularCount;
            candidate.AngularCoverage = ComputeAngularCoverageFromBins(occupiedAngular);
            candidate.PickRootMeanSquareError = ComputePickRmsError(picks, candidate);
            candidate.PickMaximumError = ComputeMaximumPickError(picks, candidate);
            candidate.PreferredRadiusDelta = PreferredRadiusDistance(candidate.Radius, preferredRadii);
            // Without retained inliers the candidate gets an empty list rather than null.
            candidate.Inliers = inliers ?? new List<XYZ>();
            candidate.Score = ComputeScore(candidate, tolerance, axialBins, angularBins);
        }

        /// <summary>
        /// Runs up to 8 Gauss-Newton steps on centre and radius, minimizing weighted squared radial
        /// residuals of the gated cloud points plus both picks. Returns null if a step takes the
        /// radius outside its bounds. Otherwise it returns a freshly evaluated candidate at the
        /// final circle, even when the loop stopped early.
        /// </summary>
        private static Candidate GeometricRefine(
            Candidate initial,
            IList<ProjectedPoint> allPoints,
            IList<ProjectedPick> picks,
            IList<double> preferredRadii,
            double minimumRadius,
            double maximumRadius,
            double tolerance,
            double minimumT,
            double maximumT,
            int axialBins,
            int angularBins)
        {
            double centerX = initial.CenterX;
            double centerY = initial.CenterY;
            double radius = initial.Radius;
            // The initial gate is max(1.8 tolerances, 3 × RMS). Example: tolerance 0.01 and RMS
            // 0.004 give 0.018. After each step it shrinks by 0.72 with a floor of 1.25
            // tolerances, so 0.01296, then 0.0125.
            double gate = Math.Max(tolerance * 1.8, initial.RootMeanSquareResidual * 3.0);

            for (int iteration = 0; iteration < 8; iteration++)
            {
                // The normal equations are rebuilt from scratch each iteration around the current
                // circle.
                double[,] normal = new double[3, 3];
                double[] right = new double[3];
                int activeCount = 0;

                foreach (ProjectedPoint point in allPoints)
                {
                    double dx = centerX - point.X;
                    double dy = centerY - point.Y;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    // A point at the current centre has no radial direction and is skipped.
                    if (distance < 1e-9)
                    {
                        continue;
                    }

                    double residual = distance - radius;
                    if (Math.Abs(residual) > gate)
                    {
                        continue;
                    }

                    double absResidual = Math.Abs(residual);
                    // Huber-style weight: full weight inside max(tolerance, 0.45 × gate), then
                    // limit / |residual|. With limit 0.01, a residual of 0.015 gets a weight of
                    // about 0.67.
                    double huberLimit = Math.Max(tolerance, gate * 0.45);
                    double weight = absResidual <= huberLimit
                        ? 1.0
                        : huberLimit / Math.Max(absResidual, 1e-9);
                    // These are the derivatives of residual = |centre − point| − radius with
                    // respect to centre x, centre y and radius. right accumulates −Jᵀ W r, so the
                    // solved step moves the circle to reduce the residuals.
                    double[] jacobian = { dx / distance, dy / distance, -1.0 };

                    for (int row = 0; row < 3; row++)
                    {
                        right[row] += weight * jacobian[row] * (-residual);
                        for (int column = 0; column < 3; column++)
                        {
                            normal[row, column] += weight * jacobian[row] * jacobian[column];
                        }
                    }
                    activeCount++;
                }

                // Picks enter every iteration with fixed weight 6 and no gate, pulling the circle
                // through both picks; they are not counted in activeCount.
                foreach (ProjectedPick pick in picks)
                {
                    double dx = centerX - pick.X;
                    double dy = centerY - pick.Y;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance < 1e-9)
                    {
                        continue;
                    }
                    double residual = distance - radius;
                    const double pickWeight = 6.0;
                    double[] jacobian = { dx / distance, dy / distance, -1.0 };
                    for (int row = 0; row < 3; row++)
                    {
                        right[row] += pickWeight * jacobian[row] * (-residual);
                        for (int column = 0; column < 3; column++)
                        {
                            normal[row, column] += pickWeight * jacobian[row] * jacobian[column];
                        }
                    }
                }

                // With fewer than 10 gated cloud points the loop stops, and the current circle is
                // evaluated as it stands.
                if (activeCount < 10)
                {
                    break;
                }

                double[] delta;
                // A singular system also ends the loop, keeping the circle from the previous step.
                if (!TrySolve3x3(normal, right, out delta))
                {
                    break;
                }

                // Bound the step so robust outliers cannot yank the center across the
                // global candidate. Radius is allowed a modest excursion.
                double maximumCenterStep = Math.Max(tolerance * 1.5, radius * 0.10);
                // Example: radius 0.5 and tolerance 0.01 cap the centre step at length 0.05. Both
                // components are scaled together, so the step keeps its direction; the radius step
                // is capped at 0.05 separately, keeping its sign.
                double stepMagnitude = Math.Sqrt(delta[0] * delta[0] + delta[1] * delta[1]);
                if (stepMagnitude > maximumCenterStep)
                {
                    double scale = maximumCenterStep / stepMagnitude;
                    delta[0] *= scale;
                    delta[1] *= scale;
                }
                double maximumRadiusStep = Math.Max(tolerance * 1.5, radius * 0.10);
                if (Math.Abs(delta[2]) > maximumRadiusStep)
                {
                    delta[2] = Math.Sign(delta[2]) * maximumRadiusStep;
                }

                centerX += delta[0];
                centerY += delta[1];
                radius += delta[2];

                // Leaving the radius bounds abandons the refinement entirely, and Fit then keeps
                // the search result.
                if (radius < minimumRadius || radius > maximumRadius)
                {
                    return null;
                }

                gate = Math.Max(tolerance * 1.25, gate * 0.72);
                double stepNorm = Math.Abs(delta[0]) + Math.Abs(delta[1]) + Math.Abs(delta[2]);
                // Convergence test on the L1 norm of the applied step.
                if (stepNorm < 1e-7)
                {
                    break;
                }
            }

            Candidate refined = new Candidate { CenterX = centerX, CenterY = centerY, Radius = radius };
            Evaluate(refined, allPoints, picks, preferredRadii, tolerance, minimumT, maximumT,
                axialBins, angularBins, retainInliers: true);
            return refined;
        }

        private static bool IsBetterOrEquivalent(
            Candidate refined,
            Candidate original,
            double tolerance)
        {
            if (refined == null)
            {
                return false;
            }

            // All five conditions must hold: at least 92% of the inliers, no fewer occupied axial
            // bins, pick max within 1.2× (or 1.25 tolerances), RMS within 1.25× (or one tolerance)
            // and a score of at least 94% of the original. Example: 400 original inliers require
            // 368.
            bool supportOk = refined.InlierCount >= original.InlierCount * 0.92;
            bool axialOk = refined.OccupiedAxialBinCount >= original.OccupiedAxialBinCount;
            bool pickOk = refined.PickMaximumError <= Math.Max(original.PickMaximumError * 1.2, tolerance * 1.25);
            bool residualOk = refined.RootMeanSquareResidual <= Math.Max(original.RootMeanSquareResidual * 1.25, tolerance);
            bool objectiveOk = refined.Score >= original.Score * 0.94;

            return supportOk && axialOk && pickOk && residualOk && objectiveOk;
        }

        /// <summary>
        /// Returns the RMS of the pick distances from the circle, or 0 when there are no picks.
        /// </summary>
        private static double ComputePickRmsError(IList<ProjectedPick> picks, Candidate candidate)
        {
            if (picks == null || picks.Count == 0) return 0.0;
            double sum = 0.0;
            foreach (ProjectedPick pick in picks)
            {
                double dx = pick.X - candidate.CenterX;
                double dy = pick.Y - candidate.CenterY;
                double r = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - candidate.Radius);
                sum += r * r;
            }
            return Math.Sqrt(sum / picks.Count);
        }

        private static double ComputeMaximumPickError(IList<ProjectedPick> picks, Candidate candidate)
        {
            return ComputeMaximumPickError(picks, candidate.CenterX, candidate.CenterY, candidate.Radius);
        }

        /// <summary>
        /// Returns the largest absolute gap between a pick's distance from the centre and the
        /// radius, or 0 with no picks. It serves as a search gate, a score penalty and a final
        /// acceptance check.
        /// </summary>
        private static double ComputeMaximumPickError(
            IList<ProjectedPick> picks,
            double centerX,
            double centerY,
            double radius)
        {
            if (picks == null || picks.Count == 0) return 0.0;
            double maximum = 0.0;
            for (int i = 0; i < picks.Count; i++)
            {
                double dx = picks[i].X - centerX;
                double dy = picks[i].Y - centerY;
                double residual = Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius);
                if (residual > maximum) maximum = residual;
            }
            return maximum;
        }

        /// <summary>
        /// Returns the distance from radius to the nearest preferred radius. Example: preferred
        /// radii 0.25 and 0.333 with radius 0.3 give 0.033. A null or empty list returns 0, which
        /// scores and gates as an exact match.
        /// </summary>
        private static double PreferredRadiusDistance(double radius, IList<double> preferredRadii)
        {
            if (preferredRadii == null || preferredRadii.Count == 0)
            {
                return 0.0;
            }

            double bestDistance = double.MaxValue;
            for (int i = 0; i < preferredRadii.Count; i++)
            {
                double delta = preferredRadii[i] - radius;
                if (delta < 0.0)
                {
                    delta = -delta;
                }
                if (delta < bestDistance)
                {
                    bestDistance = delta;
                }
            }
            return bestDistance;
        }

        private static double ComputeAngularCoverage(IList<double> angles)
        {
            if (angles == null || angles.Count < 2)
            {
                return 0.0;
            }

            List<double> sorted = angles.OrderBy(value => value).ToList();
            double largestGap = 0.0;
            for (int i = 1; i < sorted.Count; i++)
            {
                largestGap = Math.Max(largestGap, sorted[i] - sorted[i - 1]);
            }
            largestGap = Math.Max(largestGap, sorted[0] + 2.0 * Math.PI - sorted[sorted.Count - 1]);
            return Math.Max(0.0, 2.0 * Math.PI - largestGap);
        }

        /// <summary>
        /// Measures the wrapped arc covered by support as the full circle minus the
        /// largest run of empty angular bins, instead of the span from the first to the
        /// last touched bin.
        /// </summary>
        private static double ComputeAngularCoverageFromBins(bool[] occupiedAngular)
        {
            int angularBins = occupiedAngular.Length;
            if (angularBins == 0)
            {
                return 0.0;
            }

            int occupiedCount = 0;
            for (int i = 0; i < angularBins; i++)
            {
                if (occupiedAngular[i])
                {
                    occupiedCount++;
                }
            }
            // No support gives 0, and all bins occupied short-circuits to a full 2π.
            if (occupiedCount == 0)
            {
                return 0.0;
            }
            if (occupiedCount == angularBins)
            {
                return 2.0 * Math.PI;
            }

            // Example with 36 bins: if only bins 0..8 are occupied, the empty run is 27 bins, or
            // 270°, so coverage is 90°. A single occupied bin yields 10°, since each occupied bin
            // counts as fully covered.
            int longestRun = 0;
            int currentRun = 0;
            // The sector array is circular, so scan twice and wrap runs that cross bin 0.
            for (int step = 0; step < angularBins * 2; step++)
            {
                int index = step % angularBins;
                if (!occupiedAngular[index])
                {
                    currentRun++;
                    if (step >= angularBins)
                    {
                        // Example: with bins 5..30 occupied, the run 31..35 continues into 0..4 on
                        // the second pass and is measured as 10 bins, giving 260° of coverage.
                        longestRun = Math.Max(longestRun, Math.Min(currentRun, angularBins));
                    }
                    else
                    {
                        longestRun = Math.Max(longestRun, currentRun);
                    }
                }
                else
                {
                    currentRun = 0;
                }
            }

            double binWidth = 2.0 * Math.PI / angularBins;
            double largestGap = longestRun * binWidth;
            return Math.Max(0.0, 2.0 * Math.PI - largestGap);
        }

        /// <summary>
        /// Works on a copy, so the inputs are left unchanged. Returns false when the largest
        /// available pivot in a column is below 1e-14; solution is then still all zeros.
        /// </summary>
        private static bool TrySolve3x3(double[,] matrix, double[] right, out double[] solution)
        {
            solution = new double[3];
            // Gaussian elimination with partial pivoting on a small augmented matrix.
            double[,] augmented = new double[3, 4];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    augmented[i, j] = matrix[i, j];
                }
                augmented[i, 3] = right[i];
            }

            for (int column = 0; column < 3; column++)
            {
                int pivotRow = column;
                for (int row = column + 1; row < 3; row++)
                {
                    if (Math.Abs(augmented[row, column]) > Math.Abs(augmented[pivotRow, column]))
                    {
                        pivotRow = row;
                    }
                }
                if (Math.Abs(augmented[pivotRow, column]) < 1e-14)
                {
                    return false;
                }
                if (pivotRow != column)
                {
                    for (int k = column; k < 4; k++)
                    {
                        double swap = augmented[column, k];
                        augmented[column, k] = augmented[pivotRow, k];
                        augmented[pivotRow, k] = swap;
                    }
                }

                // Each pivot row is scaled to a leading 1, and its column is cleared from every
                // other row, above and below. Column 3 then holds the solution directly, with no
                // back-substitution.
                double scale = augmented[column, column];
                for (int k = column; k < 4; k++)
                {
                    augmented[column, k] /= scale;
                }
                for (int row = 0; row < 3; row++)
                {
                    if (row == column)
                    {
                        continue;
                    }
                    double factor = augmented[row, column];
                    for (int k = column; k < 4; k++)
                    {
                        augmented[row, k] -= factor * augmented[column, k];
                    }
                }
            }

            for (int i = 0; i < 3; i++)
            {
                solution[i] = augmented[i, 3];
            }
            return true;
        }
    }
}
