/*
 * Fits a straight pipe run to point-cloud data between two picked surface points, and reports the
 * axis end points, the measured diameter and the nearest catalog size. Solve first derives radius
 * limits and slice sizes from the pick distance and the size catalog. It then gathers deduplicated
 * points in slices along the pick line with CollectPoints and fits a circular cross-section. Next
 * it refines the cylinder axis; when the axis turned or the first fit failed, it resamples around
 * the refined axis and fits again. If axis refinement fails, a principal-direction estimate over
 * the fit's inliers may replace the axis, and the final radius must stay inside the derived
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using CreatePipe.Models;

namespace CreatePipe.Services
{
    internal class StraightPipeSolver
    {
        private readonly Document _document;
        /// <summary>
        /// One fitter instance serves every circle fit Solve makes, whether along the pick
        /// direction, the refined axis or the principal direction.
        /// </summary>
        private readonly CrossSectionCircleFitter _circleFitter = new CrossSectionCircleFitter();
        private readonly int _maxPointsPerSlice;
        private readonly PointCloudSampler _pointSampler;

        public StraightPipeSolver(
            Document document,
            View3D activeView,
            int maxPointsPerSlice)
        {
            _document = document;
            _maxPointsPerSlice = maxPointsPerSlice;
            // The sampler is bound to the view given here, so every slice gathered by
            // CollectPoints comes through that view.
            _pointSampler = new PointCloudSampler(activeView);
        }

        /// <summary>
        /// Every early exit returns with Success false and FailureReason set; only the path that
        /// reaches the end fills diameters, diagnostics and the two axis end points.
        /// </summary>
        public PipeFitResult Solve(
            PointCloudInstance pointCloud,
            IList<PickedSurfacePoint> pickedPoints,
            IList<PipeSizeOption> sizes)
        {
            var result = new PipeFitResult();

            if (pointCloud == null)
            {
                result.FailureReason = Resources.AppText.ErrSelectInstance;
                return result;
            }
            if (pickedPoints == null || pickedPoints.Count < 2)
            {
                result.FailureReason = Resources.AppText.ErrPickBoth;
                return result;
            }

            // Only the first and last entries define the run here, while the circle fits below
            // receive the first two entries.
            var firstPick = pickedPoints[0];
            var secondPick = pickedPoints[pickedPoints.Count - 1];
            var pickStart = firstPick.Point;
            var pickEnd = secondPick.Point;
            var pickDelta = pickEnd - pickStart;
            var pickLength = pickDelta.GetLength();

            // Picks closer than twice the application's short-curve tolerance are rejected before
            // pickDelta is normalised.
            if (pickLength < _document.Application.ShortCurveTolerance * 2.0)
            {
                result.FailureReason = Resources.AppText.ErrTooClose;
                return result;
            }

            // Catalog radii come from the outer diameter when it is set, otherwise from the
            // nominal diameter; zero or negative sizes drop out, and the list is sorted ascending
            // with duplicates removed.
            var knownRadii = sizes
                .Select(size => size.OuterDiameter > 0.0
                    ? size.OuterDiameter * 0.5
                    : size.NominalDiameter * 0.5)
                .Where(radius => radius > 0.0)
                .Distinct()
                .OrderBy(radius => radius)
                .ToList();

            // The lower radius bound is 70% of the smallest catalog radius but never below 2.5 mm:
            // a smallest radius of 10 mm gives 7 mm, one of 3 mm gives 2.5 mm.
            var minimumRadius = knownRadii.Count > 0
                ? Math.Max(LengthUnitConverter.MmToFeet(2.5), knownRadii.Min() * 0.70)
                : LengthUnitConverter.MmToFeet(2.5);
            var fallbackMaximumDiameter = LengthUnitConverter.MmToFeet(500.0);
            var catalogMaximumRadius = knownRadii.Count > 0
                ? knownRadii.Max() * 1.12
                : fallbackMaximumDiameter * 0.5;
            // The upper bound is 12% above the largest catalog radius, raised to at least 125 mm
            // and capped at 250 mm; a largest radius of 50 mm gives 56 mm, lifted to 125 mm, and
            // with no catalog it is 250 mm.
            var maximumRadius = Math.Min(
                Math.Max(catalogMaximumRadius, LengthUnitConverter.MmToFeet(125.0)),
                fallbackMaximumDiameter * 0.5);
            // Catalog radii outside the bounds are discarded, so knownRadii may end up empty even
            // when sizes were supplied.
            knownRadii = knownRadii.Where(radius => radius >= minimumRadius && radius <= maximumRadius).ToList();
            // Slice spacing is a tenth of the pick distance kept within 55–170 mm: picks 1000 mm
            // apart give 100 mm, and the slice allowance below becomes 65 mm.
            var pickThicknessMm = Clamp(
                LengthUnitConverter.FeetToMm(pickLength) / 10.0,
                55.0,
                170.0);
            var sectionDiameterAllowanceMm = Clamp(pickThicknessMm * 0.65, 35.0, 90.0);
            var sectionPointSpacingMm = 2.0;
            var gapToleranceMm = 4.5;
            // The lateral search extent is 2.2 times the maximum radius kept within 250–600 mm; a
            // 125 mm maximum radius gives 275 mm.
            var wideTubeSearchDiameterMm = Clamp(
                LengthUnitConverter.FeetToMm(maximumRadius * 2.2),
                250.0,
                600.0);
            var pickThickness = LengthUnitConverter.MmToFeet(pickThicknessMm);
            // Halved on conversion, so a 65 mm allowance reaches CollectPoints as a 32.5 mm half
            // thickness.
            var sectionDiameterAllowance = LengthUnitConverter.MmToFeet(sectionDiameterAllowanceMm) * 0.5;
            var sectionPointSpacing = LengthUnitConverter.MmToFeet(sectionPointSpacingMm);
            var gapTolerance = LengthUnitConverter.MmToFeet(gapToleranceMm);
            var wideSearchDiameter = LengthUnitConverter.MmToFeet(wideTubeSearchDiameterMm);

            var pickDirection = pickDelta.Normalize();
            var sectionFitSeed = 17291;
            // The axial range of the picks is widened on each side by at least 55% of the slice
            // spacing.
            var axialMargin = Math.Max(sectionDiameterAllowance, pickThickness * 0.55);

            // The first sampling follows the straight line between the picks with the wide search
            // extent, because the axis position is not yet known.
            var points = CollectPoints(
                pointCloud, pickStart, pickEnd, pickDirection,
                pickThickness, sectionDiameterAllowance,
                wideSearchDiameter, sectionPointSpacing);
            // Fewer than 30 distinct points counts as no usable cloud data.
            if (points.Count < 30)
            {
                result.FailureReason = Resources.AppText.ErrNoPoints;
                return result;
            }

            // Without catalog radii, the refiner's candidates become 24 radii spaced geometrically
            // between the bounds, so this list is never empty.
            var sectionRadii = knownRadii.Count > 0
                ? knownRadii.ToList()
                : BuildRadiusLadder(minimumRadius, maximumRadius, 24);

            // The circle fitter gets the filtered catalog radii, which may be empty, whereas the
            // refiner below gets sectionRadii.
            var sectionFit = _circleFitter.Fit(
                points,
                pickedPoints.Take(2).ToList(),
                pickDirection,
                knownRadii,
                minimumRadius,
                maximumRadius,
                gapTolerance,
                axialMargin,
                sectionFitSeed);

            var axisDirection = pickDirection;
            XYZ axisOrigin;
            double refinementRadius;
            if (sectionFit.Success)
            {
                axisOrigin = sectionFit.AxisOrigin;
                axisDirection = sectionFit.AxisDirection.Normalize();
                refinementRadius = sectionFit.Radius;
            }
            else
            {
                // Without a section fit, the axis seed is pushed from the pick midpoint along the
                // view rays by a median candidate radius, and refinementRadius receives that
                // radius.
                axisOrigin = EstimateSeedAxisOrigin(
                    firstPick, secondPick, pickDirection, sectionRadii, out refinementRadius);
            }

            var refiner = new CylinderAxisRefiner();
            var seedSegment = new List<XYZ> { pickStart, pickEnd };
            // A radius of 0 is passed when the section fit failed, so the refiner picks from the
            // candidates instead of a seed radius. It cuts the run into at most ten slices, as the
            // span is sampled (span / 10 above); it needs at least four.
            var pointRefinement = refiner.RefineBest(
                points, seedSegment, axisOrigin, axisDirection, sectionFit.Success ? refinementRadius : 0.0,
                sectionRadii, minimumRadius, maximumRadius, gapTolerance,
                sliceCount: 10,
                iterations: 12);
            // A successful refinement always replaces the axis; its radius is taken only when no
            // section fit exists to supply one.
            if (pointRefinement.Success)
            {
                axisOrigin = pointRefinement.AxisOrigin;
                axisDirection = pointRefinement.AxisDirection;
                if (!sectionFit.Success)
                    refinementRadius = pointRefinement.Radius;

                // Points are resampled around the refined axis when it turned by at least 0.75
                // degrees, or when there was no section fit, since the first sample followed the
                // pick line.
                if (pointRefinement.DirectionChangeDegrees >= 0.75 || !sectionFit.Success)
                {
                    // The narrower extent is 1.8 radii plus six gap tolerances, at least 120 mm
                    // and at most the wide extent; a 50 mm radius gives 90 + 27 = 117 mm, raised
                    // to 120 mm.
                    var refinedSearchDiameter = Math.Min(
                        wideSearchDiameter,
                        Math.Max(
                            refinementRadius * 1.8 + gapTolerance * 6.0,
                            LengthUnitConverter.MmToFeet(120.0)));
                    var refinedStart = ProjectOntoAxis(pickStart, axisOrigin, axisDirection);
                    var refinedEnd = ProjectOntoAxis(pickEnd, axisOrigin, axisDirection);
                    var refinedPoints = CollectPoints(
                        pointCloud, refinedStart, refinedEnd, axisDirection,
                        pickThickness, sectionDiameterAllowance,
                        refinedSearchDiameter, sectionPointSpacing);
                    // A resample with fewer than 30 points keeps the earlier points, and the refit
                    // below still runs on those.
                    if (refinedPoints.Count >= 30)
                        points = refinedPoints;

                    var refinedSectionFit = _circleFitter.Fit(
                        points,
                        pickedPoints.Take(2).ToList(),
                        axisDirection,
                        knownRadii,
                        minimumRadius,
                        maximumRadius,
                        gapTolerance,
                        axialMargin,
                        5387);
                    // A failed refit leaves the earlier section fit and the refined axis in place.
                    if (refinedSectionFit.Success)
                    {
                        sectionFit = refinedSectionFit;
                        axisOrigin = refinedSectionFit.AxisOrigin;
                        axisDirection = refinedSectionFit.AxisDirection.Normalize();
                        refinementRadius = refinedSectionFit.Radius;
                    }
                }

                // The second refinement only considers radii within six gap tolerances (27 mm) of
                // the current radius, with the current radius itself always first in the list.
                var optimizationRadii = NearbyRadii(
                    sectionRadii,
                    refinementRadius,
                    gapTolerance * 6.0);
                var radiusRefinement = refiner.RefineBest(
                    points, seedSegment, axisOrigin, axisDirection, refinementRadius,
                    optimizationRadii, minimumRadius, maximumRadius, gapTolerance,
                    sliceCount: 10,
                    iterations: 12);
                // A result that turns the axis by 8 degrees or more is rejected, keeping the axis
                // from the earlier step.
                if (radiusRefinement.Success &&
                    radiusRefinement.DirectionChangeDegrees < 8.0)
                {
                    axisOrigin = radiusRefinement.AxisOrigin;
                    axisDirection = radiusRefinement.AxisDirection;
                    refinementRadius = radiusRefinement.Radius;
                }
            }
            else
            {
                // With both the refinement and the section fit failed, the section fit's reason is
                // reported.
                if (!sectionFit.Success)
                {
                    result.FailureReason = sectionFit.FailureReason;
                    return result;
                }

                // The dominant spread direction of the fit's inlier points is tried as an
                // alternative axis only if it lies within 25 degrees of the current one.
                var principal = FitPrincipalDirection(
                    sectionFit.InlierPoints,
                    axisDirection,
                    maximumDeviationDegrees: 25.0);
                if (principal != null)
                {
                    var principalFit = _circleFitter.Fit(
                        points,
                        pickedPoints.Take(2).ToList(),
                        principal,
                        knownRadii,
                        minimumRadius,
                        maximumRadius,
                        gapTolerance,
                        axialMargin,
                        81701);
                    // The principal-direction fit is accepted even with a score up to 8% below the
                    // first fit.
                    if (principalFit.Success &&
                        principalFit.Score >= sectionFit.Score * 0.92)
                    {
                        sectionFit = principalFit;
                        axisOrigin = principalFit.AxisOrigin;
                        axisDirection = principalFit.AxisDirection.Normalize();
                        refinementRadius = principalFit.Radius;
                    }
                }
            }

            // The range check applies to whichever step's radius was last accepted; the message
            // reports the diameter in millimetres.
            if (refinementRadius < minimumRadius || refinementRadius > maximumRadius)
            {
                result.FailureReason = string.Format(
                    Resources.AppText.ErrDiameterRange,
                    LengthUnitConverter.FeetToMm(refinementRadius * 2.0));
                return result;
            }

            // Inlier count and residual come from the last accepted circle fit, even when the
            // refiner set the axis.
            var axis = new PipeAxis
            {
                Success = true,
                Origin = axisOrigin,
                Direction = axisDirection.Normalize(),
                InlierCount = sectionFit.InlierCount,
                RootMeanSquareResidual = sectionFit.RootMeanSquareResidual
            };
            // The end points are the picks' perpendicular feet on the fitted axis, so the run
            // length is the picks' separation along the axis, not their straight distance.
            var start = axis.ProjectOntoAxis(pickStart);
            var end = axis.ProjectOntoAxis(pickEnd);
            if (start.DistanceTo(end) <= _document.Application.ShortCurveTolerance)
            {
                result.FailureReason = Resources.AppText.ErrShortResult;
                return result;
            }

            result.MeasuredDiameter = refinementRadius * 2.0;
            // A nominal diameter is reported, chosen by the nearest outer diameter, or nominal
            // when no outer diameter is set.
            result.CatalogDiameter = NearestCatalogDiameter(sizes, result.MeasuredDiameter);
            result.Diagnostics = new PipeFitDiagnostics
            {
                PickStart = pickStart,
                PickEnd = pickEnd,
                FittedCenter = axisOrigin,
                FittedRadius = refinementRadius,
                AxialBinCount = sectionFit.AxialBinCount,
                OccupiedAxialBinCount = sectionFit.OccupiedAxialBinCount,
                RadialResidualRms = sectionFit.RootMeanSquareResidual,
                Axis = axis
            };
            result.AxisEndPoints.Add(start);
            result.AxisEndPoints.Add(end);
            result.Success = true;

            return result;
        }

        /// <summary>
        /// Samples slices at evenly spaced stations from start to end, both included, merges them
        /// through a 1.5 mm grid deduplication and caps the total at 12000 points.
        /// </summary>
        private List<XYZ> CollectPoints(
            PointCloudInstance pointCloud,
            XYZ start,
            XYZ end,
            XYZ direction,
            double stationSpacing,
            double halfThickness,
            double searchRadius,
            double averagePointDistance)
        {
            var span = end - start;
            var segmentLength = span.GetLength();
            // At least six intervals are used; a 1000 mm run with 100 mm spacing gives ten
            // intervals and eleven slices, and the 1e-6 floor keeps the division finite.
            var stationCount = Math.Max(
                6,
                (int)Math.Ceiling(segmentLength / Math.Max(stationSpacing, 1e-6)));
            var stationCells = LengthUnitConverter.MmToFeet(1.5);
            var seen = new HashSet<(long, long, long)>();
            var points = new List<XYZ>();

            for (var stationIndex = 0; stationIndex <= stationCount; stationIndex++)
            {
                var station = stationIndex / (double)stationCount;
                var stationPoint = start + span * station;
                // The caller's per-slice cap is held within 700 to 2000 points.
                var maximumSlicePoints = Math.Max(700, Math.Min(_maxPointsPerSlice, 2000));
                var slicePoints = _pointSampler.SampleOrientedSlice(
                    pointCloud,
                    stationPoint,
                    direction,
                    halfThickness,
                    searchRadius,
                    averagePointDistance,
                    maximumSlicePoints);
                foreach (var point in slicePoints)
                {
                    // Points are keyed by their 1.5 mm grid cell, so a point seen by two
                    // overlapping slices, or a second point in the same cell, is kept once, and
                    // the first occurrence wins.
                    var key = (
                        (long)Math.Round(point.X / stationCells),
                        (long)Math.Round(point.Y / stationCells),
                        (long)Math.Round(point.Z / stationCells));
                    if (!seen.Add(key)) continue;
                    points.Add(point);
                }
            }

            if (points.Count > 12000)
            {
                // Preserve the station ordering while bounding the fit cost.
                var step = points.Count / 12000.0;
                var reduced = new List<XYZ>(12000);
                for (var i = 0; i < 12000; i++)
                {
                    // Uniform stride: 18000 points give step 1.5 and source indices 0, 1, 3, 4, 6
                    // and so on, while Math.Min keeps the index in range against rounding.
                    var sourceIndex = Math.Min(points.Count - 1, (int)Math.Floor(i * step));
                    reduced.Add(points[sourceIndex]);
                }
                points = reduced;
            }
            return points;
        }

        /// <summary>
        /// Power iteration on the points' scatter matrix, started from the preferred direction.
        /// Returns null for fewer than six points, for a vanishing iterate, or for a direction more
        /// than maximumDeviationDegrees from the preferred one.
        /// </summary>
        private static XYZ FitPrincipalDirection(
            IList<XYZ> points,
            XYZ preferredDirection,
            double maximumDeviationDegrees)
        {
            if (points == null || points.Count < 6 || preferredDirection == null) return null;
            var centroid = new XYZ(
                points.Average(point => point.X),
                points.Average(point => point.Y),
                points.Average(point => point.Z));
            // Unnormalised covariance terms; the symmetric matrix needs only these six entries,
            // and skipping the division by the count leaves the eigenvector unchanged.
            double xx = 0.0, xy = 0.0, xz = 0.0, yy = 0.0, yz = 0.0, zz = 0.0;
            foreach (var point in points)
            {
                var offset = point - centroid;
                xx += offset.X * offset.X;
                xy += offset.X * offset.Y;
                xz += offset.X * offset.Z;
                yy += offset.Y * offset.Y;
                yz += offset.Y * offset.Z;
                zz += offset.Z * offset.Z;
            }

            var current = preferredDirection.Normalize();
            // Each pass multiplies by the matrix and renormalises, so after 28 passes current
            // leans toward the eigenvector of the largest eigenvalue, the long axis of an
            // elongated point set.
            for (var iteration = 0; iteration < 28; iteration++)
            {
                var next = new XYZ(
                    xx * current.X + xy * current.Y + xz * current.Z,
                    xy * current.X + yy * current.Y + yz * current.Z,
                    xz * current.X + yz * current.Y + zz * current.Z);
                if (next.GetLength() < 1e-12) return null;
                current = next.Normalize();
            }

            var direction = preferredDirection.Normalize();
            // An eigenvector's sign is arbitrary, so it is flipped to match the preferred
            // direction before the angle is measured; the dot product is clamped so Acos never
            // sees rounding beyond ±1.
            if (current.DotProduct(direction) < 0.0) current = -current;
            var deviation = Math.Acos(
                Math.Max(-1.0, Math.Min(1.0, current.DotProduct(direction)))) * 180.0 / Math.PI;
            return deviation <= maximumDeviationDegrees ? current : null;
        }

        private static double DistanceToAxis(XYZ point, XYZ origin, XYZ direction)
        {
            var unitDirection = direction.Normalize();
            var offset = point - origin;
            return (offset - unitDirection * offset.DotProduct(unitDirection)).GetLength();
        }

        /// <summary>
        /// Returns the foot of the perpendicular from point to the line; direction need not be unit
        /// length.
        /// </summary>
        private static XYZ ProjectOntoAxis(XYZ point, XYZ origin, XYZ direction)
        {
            var unitDirection = direction.Normalize();
            var amount = (point - origin).DotProduct(unitDirection);
            return origin + unitDirection * amount;
        }

        /// <summary>
        /// The picks lie on the near pipe wall, so the midpoint is moved one seed radius further
        /// along the view rays, after the part of the rays along the pipe direction is removed.
        /// </summary>
        private static XYZ EstimateSeedAxisOrigin(
            PickedSurfacePoint first,
            PickedSurfacePoint second,
            XYZ direction,
            IList<double> radiusCandidates,
            out double seedRadius)
        {
            // The seed radius is the median candidate, or 50 mm when there are none.
            seedRadius = radiusCandidates != null && radiusCandidates.Count > 0
                ? GeometryUtil.Median(radiusCandidates)
                : LengthUnitConverter.MmToFeet(50.0);
            var midpoint = (first.Point + second.Point) * 0.5;
            XYZ inward = null;
            // Both rays are summed so neither pick dominates; if only one pick has a ray, that ray
            // is used alone.
            if (first.RayDirectionIntoModel != null && second.RayDirectionIntoModel != null)
                inward = first.RayDirectionIntoModel + second.RayDirectionIntoModel;
            else if (first.RayDirectionIntoModel != null)
                inward = first.RayDirectionIntoModel;
            else if (second.RayDirectionIntoModel != null)
                inward = second.RayDirectionIntoModel;
            // With no ray or rays that cancel out, the midpoint is returned, and the check below
            // gives the same fallback for rays parallel to the pipe.
            if (inward == null || inward.GetLength() < 1e-9) return midpoint;

            var normalized = inward.Normalize();
            var perpendicular = normalized - direction.Normalize() * normalized.DotProduct(direction.Normalize());
            if (perpendicular.GetLength() < 1e-9) return midpoint;
            return midpoint + perpendicular.Normalize() * seedRadius;
        }

        /// <summary>
        /// Compares against the outer diameter when it is set, otherwise the nominal one, but
        /// returns the nominal diameter; ties go to the earlier size because OrderBy is stable, and
        /// with no sizes the measured value comes back.
        /// </summary>
        private static double NearestCatalogDiameter(IList<PipeSizeOption> sizes, double measuredDiameter)
        {
            if (sizes == null || sizes.Count == 0) return measuredDiameter;
            return sizes
                .OrderBy(x => Math.Abs((x.OuterDiameter > 0.0 ? x.OuterDiameter : x.NominalDiameter) - measuredDiameter))
                .First()
                .NominalDiameter;
        }

        /// <summary>
        /// Returns count radii in geometric progression from minimumRadius to maximumRadius; 2.5 mm
        /// to 250 mm in 24 steps uses a ratio of 100^(1/23), about 1.22. A count below two or an
        /// empty range yields one radius of at least 1e-6.
        /// </summary>
        private static List<double> BuildRadiusLadder(
            double minimumRadius,
            double maximumRadius,
            int count)
        {
            var radii = new List<double>();
            if (count < 2 || maximumRadius <= minimumRadius)
            {
                radii.Add(Math.Max(minimumRadius, 1e-6));
                return radii;
            }

            var ratio = Math.Pow(maximumRadius / minimumRadius, 1.0 / (count - 1));
            var radius = minimumRadius;
            for (var i = 0; i < count; i++)
            {
                radii.Add(radius);
                radius *= ratio;
            }
            return radii;
        }

        /// <summary>
        /// The given radius always comes first, so the result is never empty, and a candidate equal
        /// to it appears twice.
        /// </summary>
        private static List<double> NearbyRadii(
            IList<double> candidates,
            double radius,
            double window)
        {
            var nearby = new List<double> { radius };
            if (candidates == null) return nearby;
            foreach (var candidate in candidates)
            {
                if (Math.Abs(candidate - radius) <= window)
                    nearby.Add(candidate);
            }
            return nearby;
        }

        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }
    }
}
