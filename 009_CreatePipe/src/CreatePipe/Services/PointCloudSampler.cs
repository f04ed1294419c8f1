/*
 * Collects point-cloud points that lie in a thin disk-shaped slice around a center and axis,
 * clipped to the active view's section box when one is on. SampleOrientedSlice tries four plane
 * filters in turn and returns the first non-empty result: an oriented box in model coordinates, an
 * axis-aligned cube in model coordinates, then each of these mapped into cloud coordinates. For
 * every point a filter returns, TrySample runs the slice test twice, once on the point mapped
 * through the cloud transform and once on the raw coordinates. SelectCoordinateInterpretation then
 * picks one of the two lists. It stores the choice in _preferredInterpretation, which persists for
 * the instance's lifetime, so later calls test only that interpretation. Accepted points are
 * deduplicated before they are returned.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;

namespace CreatePipe.Services
{
    internal class PointCloudSampler
    {
        /// <summary>
        /// Records which frame the point-cloud coordinates were found to be in; Unknown is the
        /// default value until a sample settles it.
        /// </summary>
        private enum CoordinateInterpretation
        {
            Unknown,
            CloudLocalNeedsTransform,
            AlreadyModelCoordinates
        }

        private readonly ViewSectionBoxContext _sectionContext;
        /// <summary>
        /// Assigned only inside SelectCoordinateInterpretation, and once it leaves Unknown it stays
        /// fixed, because the other list is no longer filled and so cannot win a later selection.
        /// </summary>
        private CoordinateInterpretation _preferredInterpretation;

        /// <summary>
        /// The section box context is built once from this view and is used by every filter and
        /// containment check below.
        /// </summary>
        public PointCloudSampler(View3D activeView)
        {
            _sectionContext = new ViewSectionBoxContext(activeView);
        }

        /// <summary>
        /// Returns points within halfThickness along the axis and searchRadius across it, each with
        /// a 10% margin; returns an empty list when every strategy fails; throws on a null cloud.
        /// </summary>
        public List<XYZ> SampleOrientedSlice(
            PointCloudInstance pointCloud,
            XYZ center,
            XYZ axis,
            double halfThickness,
            double searchRadius,
            double averagePointDistance,
            int maximumPoints)
        {
            if (pointCloud == null) throw new System.ArgumentNullException(nameof(pointCloud));

            var axisDirection = GeometryUtil.Normalize(axis);
            // u and v complete an orthonormal frame with the axis; CreateOrientedBoxPlanes needs
            // that frame to orient the slice box.
            GeometryUtil.CreatePerpendicularBasis(axisDirection, out XYZ u, out XYZ v);

            Transform cloudToModel = pointCloud.GetTransform();
            // The inverse maps model-space filter planes into the cloud frame for the third and
            // fourth strategies.
            Transform modelToCloud = cloudToModel.Inverse;
            List<Plane> modelSlicePlanes = CreateOrientedBoxPlanes(
                center,
                axisDirection,
                u,
                v,
                halfThickness,
                searchRadius);
            // Section box planes are in model coordinates here, matching the slice planes, so the
            // filter also clips to the section box.
            AppendSectionBoxPlanes(modelSlicePlanes);

            var result = TrySample(
                pointCloud,
                modelSlicePlanes,
                cloudToModel,
                center,
                axisDirection,
                halfThickness,
                searchRadius,
                averagePointDistance,
                maximumPoints,
                "Model-space slice");
            if (result.Count > 0) return result;

            // The cube ignores orientation, e.g. radius 2 and halfThickness 0.5 give a cube of
            // side 4 around center; TrySample still applies the cylindrical slice test to whatever
            // it returns.
            double boxHalf = System.Math.Max(searchRadius, halfThickness);
            var modelBoxPlanes = CreateAxisAlignedBoxPlanes(center, boxHalf);
            AppendSectionBoxPlanes(modelBoxPlanes);
            result = TrySample(
                pointCloud,
                modelBoxPlanes,
                cloudToModel,
                center,
                axisDirection,
                halfThickness,
                searchRadius,
                averagePointDistance,
                maximumPoints,
                "Model-space bounding box");
            if (result.Count > 0) return result;

            // Explicitly transform the model-space filter rather than relying only
            // on PointCloudInstance.Transform / GetTransform. This is the robust
            // half of the hybrid sampler: it ensures that both the common Revit
            // instance-transform convention and direct document filters are tested.
            var cloudSpaceSlicePlanes = TransformPlanes(modelSlicePlanes, modelToCloud);
            result = TrySample(
                pointCloud,
                cloudSpaceSlicePlanes,
                cloudToModel,
                center,
                axisDirection,
                halfThickness,
                searchRadius,
                averagePointDistance,
                maximumPoints,
                "Cloud-space slice");
            if (result.Count > 0) return result;

            // Both the cube center and the section box planes are mapped by modelToCloud, so the
            // whole filter is expressed in one frame.
            var cloudBoxPlanes = CreateAxisAlignedBoxPlanes(modelToCloud.OfPoint(center), boxHalf);
            AppendSectionBoxPlanesInCoordinates(cloudBoxPlanes, modelToCloud);
            result = TrySample(
                pointCloud,
                cloudBoxPlanes,
                cloudToModel,
                center,
                axisDirection,
                halfThickness,
                searchRadius,
                averagePointDistance,
                maximumPoints,
                "Cloud-space bounding box");
            if (result.Count > 0) return result;

            // Runs only when all four strategies returned nothing.
            ProbeWholeCloud(
                pointCloud,
                cloudToModel,
                center,
                axisDirection,
                halfThickness,
                searchRadius,
                averagePointDistance);

            // This is the empty list from the last attempt.
            return result;
        }

        /// <summary>
        /// Reads points through a multi-plane filter and splits accepted points into transformed
        /// and raw candidates; any exception yields an empty list, so the caller moves on to its
        /// next strategy.
        /// </summary>
        private List<XYZ> TrySample(
            PointCloudInstance pointCloud,
            IList<Plane> planes,
            Transform cloudToModel,
            XYZ center,
            XYZ axis,
            double halfThickness,
            double searchRadius,
            double averagePointDistance,
            int maximumPoints,
            string strategyName)
        {
            var transformedAccepted = new List<XYZ>();
            var rawAccepted = new List<XYZ>();
            // With Unknown both flags are true; a stored preference disables exactly one of them.
            bool tryTransformedCoordinates =
                _preferredInterpretation != CoordinateInterpretation.AlreadyModelCoordinates;
            bool tryRawCoordinates =
                _preferredInterpretation != CoordinateInterpretation.CloudLocalNeedsTransform;

            double cx = center.X, cy = center.Y, cz = center.Z;
            XYZ normalizedAxis = GeometryUtil.Normalize(axis);
            double ax = normalizedAxis.X, ay = normalizedAxis.Y, az = normalizedAxis.Z;
            // Limits are 10% larger than nominal, e.g. halfThickness 0.5 accepts up to 0.55 along
            // the axis; the radius is squared (2 becomes 4.84) so the test needs no square root.
            double axialLimit = halfThickness * 1.1;
            double radialLimitSquared = searchRadius * 1.1 * searchRadius * 1.1;

            // The transform's origin and basis are read once so the loop can apply origin +
            // basisX*x + basisY*y + basisZ*z directly, as Transform.OfPoint does, without building
            // an XYZ per point.
            Transform transform = cloudToModel;
            XYZ translation = transform.Origin;
            XYZ basisX = transform.BasisX;
            XYZ basisY = transform.BasisY;
            XYZ basisZ = transform.BasisZ;
            bool hasSectionFilter = _sectionContext.IsActive;

            try
            {
                using (PointCloudFilter filter =
                       PointCloudFilterFactory.CreateMultiPlaneFilter(planes))
                {
                    // averagePointDistance sets sampling density and maximumPoints caps the count
                    // returned.
                    PointCollection cloudPoints =
                        pointCloud.GetPoints(filter, averagePointDistance, maximumPoints);

                    foreach (CloudPoint point in cloudPoints)
                    {
                        double px = point.X, py = point.Y, pz = point.Z;
                        if (tryTransformedCoordinates)
                        {
                            double modelX = translation.X
                                            + basisX.X * px
                                            + basisY.X * py
                                            + basisZ.X * pz;
                            double modelY = translation.Y
                                            + basisX.Y * px
                                            + basisY.Y * py
                                            + basisZ.Y * pz;
                            double modelZ = translation.Z
                                            + basisX.Z * px
                                            + basisY.Z * py
                                            + basisZ.Z * pz;
                            if (IsInsideSlice(
                                    modelX,
                                    modelY,
                                    modelZ,
                                    cx,
                                    cy,
                                    cz,
                                    ax,
                                    ay,
                                    az,
                                    axialLimit,
                                    radialLimitSquared))
                            {
                                var modelPoint = new XYZ(modelX, modelY, modelZ);
                                // The point is rechecked against the section box with zero
                                // tolerance in model space, whatever frame the filter planes were
                                // in.
                                if (!hasSectionFilter || _sectionContext.Contains(modelPoint, 0.0))
                                    transformedAccepted.Add(modelPoint);
                            }
                        }

                        if (!tryRawCoordinates)
                            continue;

                        // The raw coordinates are tested against the same model-space slice, as if
                        // they already were model coordinates.
                        if (IsInsideSlice(
                                px,
                                py,
                                pz,
                                cx,
                                cy,
                                cz,
                                ax,
                                ay,
                                az,
                                axialLimit,
                                radialLimitSquared))
                        {
                            var rawPoint = new XYZ(px, py, pz);
                            if (!hasSectionFilter || _sectionContext.Contains(rawPoint, 0.0))
                                rawAccepted.Add(rawPoint);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // A failed filter attempt is not fatal. The next coordinate/filter
                // strategy is attempted.
                return new List<XYZ>();
            }

            // The out value is not read further here; only the chosen list continues on.
            var selectedPoints = SelectCoordinateInterpretation(
                transformedAccepted,
                rawAccepted,
                out CoordinateInterpretation selectedInterpretation);
            // Dedupes after selection, so only the returned list is scanned.
            return Deduplicate(selectedPoints);
        }

        /// <summary>
        /// Chooses between the two candidate lists and may store a preference. Example: 3
        /// transformed and 7 raw picks raw (7 &gt; 6 and 7 ≥ 3) and stores AlreadyModelCoordinates;
        /// 3 transformed and 6 raw picks transformed and stores CloudLocalNeedsTransform.
        /// </summary>
        private List<XYZ> SelectCoordinateInterpretation(
            List<XYZ> transformedAccepted,
            List<XYZ> rawAccepted,
            out CoordinateInterpretation selectedInterpretation)
        {
            // Once a preference is stored, only its list is filled, so these two branches cover
            // every later call that finds points.
            if (_preferredInterpretation == CoordinateInterpretation.CloudLocalNeedsTransform
                && transformedAccepted.Count > 0)
            {
                selectedInterpretation = _preferredInterpretation;
                return transformedAccepted;
            }

            if (_preferredInterpretation == CoordinateInterpretation.AlreadyModelCoordinates
                && rawAccepted.Count > 0)
            {
                selectedInterpretation = _preferredInterpretation;
                return rawAccepted;
            }

            // When nothing is found the stored preference stays as it was and an empty list is
            // returned.
            if (transformedAccepted.Count == 0 && rawAccepted.Count == 0)
            {
                selectedInterpretation = CoordinateInterpretation.Unknown;
                return transformedAccepted;
            }

            // Raw coordinates are used only when there are materially more of them
            // than transformed candidates.
            if (rawAccepted.Count > transformedAccepted.Count * 2 && rawAccepted.Count >= 3)
            {
                _preferredInterpretation = CoordinateInterpretation.AlreadyModelCoordinates;
                selectedInterpretation = _preferredInterpretation;
                return rawAccepted;
            }

            // Transformed becomes the preference only when it found points. For example, with 0
            // transformed and 2 raw, the 2 raw points are returned and later calls still test
            // both coordinates.
            if (transformedAccepted.Count > 0)
                _preferredInterpretation = CoordinateInterpretation.CloudLocalNeedsTransform;
            selectedInterpretation = _preferredInterpretation;
            return transformedAccepted.Count > 0 ? transformedAccepted : rawAccepted;
        }

        /// <summary>
        /// Reads up to 50000 points from the cloud's whole bounding box, clipped to the section
        /// box, and counts how many fall in the slice under each coordinate interpretation; any
        /// exception is swallowed.
        /// </summary>
        private void ProbeWholeCloud(
            PointCloudInstance pointCloud,
            Transform cloudToModel,
            XYZ center,
            XYZ axis,
            double halfThickness,
            double searchRadius,
            double averagePointDistance)
        {
            try
            {
                // Passing null asks for the element's bounding box without a view; with no box the
                // probe ends at once.
                BoundingBoxXYZ bounds = pointCloud.get_BoundingBox(null);
                if (bounds == null) return;

                var probePlanes = CreateBoxPlanes(bounds.Min, bounds.Max);
                AppendSectionBoxPlanes(probePlanes);
                int transformedNearby = 0;
                int rawNearby = 0;

                using (PointCloudFilter filter = PointCloudFilterFactory.CreateMultiPlaneFilter(probePlanes))
                {
                    // The step is the larger of the two, e.g. averagePointDistance 0.01 loses to
                    // the 25 mm floor, so the whole cloud is read coarsely.
                    double probeStep = System.Math.Max(
                        averagePointDistance,
                        LengthUnitConverter.MmToFeet(25));
                    PointCollection points = pointCloud.GetPoints(filter, probeStep, 50000);
                    _ = points.Count;
                    foreach (CloudPoint cp in points)
                    {
                        var raw = new XYZ(cp.X, cp.Y, cp.Z);
                        XYZ transformed = cloudToModel.OfPoint(raw);
                        if (IsInsideSlice(transformed, center, axis, halfThickness, searchRadius)
                            && _sectionContext.Contains(transformed, 0.0))
                        {
                            transformedNearby++;
                        }

                        if (IsInsideSlice(raw, center, axis, halfThickness, searchRadius)
                            && _sectionContext.Contains(raw, 0.0))
                        {
                            rawNearby++;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing when the list is null or no section box is active; appended planes are in
        /// model coordinates with zero expansion.
        /// </summary>
        private void AppendSectionBoxPlanes(List<Plane> planes)
        {
            if (planes == null || !_sectionContext.IsActive)
                return;

            foreach (Plane plane in _sectionContext.CreateExpandedModelPlanes(0.0))
                planes.Add(plane);
        }

        /// <summary>
        /// Same as AppendSectionBoxPlanes, but the planes are mapped into the target frame first so
        /// they match a filter built there.
        /// </summary>
        private void AppendSectionBoxPlanesInCoordinates(List<Plane> planes, Transform modelToTarget)
        {
            if (planes == null || !_sectionContext.IsActive)
                return;

            foreach (Plane plane in TransformPlanes(_sectionContext.CreateExpandedModelPlanes(0.0), modelToTarget))
                planes.Add(plane);
        }

        /// <summary>
        /// Convenience overload that normalizes the axis and applies the same 10% margins as
        /// TrySample.
        /// </summary>
        private static bool IsInsideSlice(
            XYZ modelPoint,
            XYZ center,
            XYZ axis,
            double halfThickness,
            double searchRadius)
        {
            XYZ normalizedAxis = GeometryUtil.Normalize(axis);
            return IsInsideSlice(
                modelPoint.X,
                modelPoint.Y,
                modelPoint.Z,
                center.X,
                center.Y,
                center.Z,
                normalizedAxis.X,
                normalizedAxis.Y,
                normalizedAxis.Z,
                halfThickness * 1.1,
                searchRadius * 1.1 * searchRadius * 1.1);
        }

        /// <summary>
        /// Cylinder test: the offset is projected onto the axis, and the remainder is the radial
        /// part. Example: center at origin, axis Z, point (3,4,0.2), axialLimit 0.55,
        /// radialLimitSquared 4.84 gives axial 0.2 (passes) but radial² 25 (rejected). The axis
        /// must be unit length.
        /// </summary>
        private static bool IsInsideSlice(
            double pointX,
            double pointY,
            double pointZ,
            double centerX,
            double centerY,
            double centerZ,
            double axisX,
            double axisY,
            double axisZ,
            double axialLimit,
            double radialLimitSquared)
        {
            double dx = pointX - centerX;
            double dy = pointY - centerY;
            double dz = pointZ - centerZ;
            double axial = dx * axisX + dy * axisY + dz * axisZ;
            if (axial > axialLimit || axial < -axialLimit)
                return false;

            double radialX = dx - axisX * axial;
            double radialY = dy - axisY * axial;
            double radialZ = dz - axisZ * axial;
            return radialX * radialX + radialY * radialY + radialZ * radialZ
                   <= radialLimitSquared;
        }

        /// <summary>
        /// Six planes with inward-facing normals bound a box of center ± halfThickness along w and
        /// ± searchRadius along u and v; the multi-plane filter keeps points on the positive side
        /// of every plane.
        /// </summary>
        private static List<Plane> CreateOrientedBoxPlanes(
            XYZ center,
            XYZ w,
            XYZ u,
            XYZ v,
            double halfThickness,
            double searchRadius)
        {
            return new List<Plane>
            {
                Plane.CreateByNormalAndOrigin(w, center - w * halfThickness),
                Plane.CreateByNormalAndOrigin(-w, center + w * halfThickness),
                Plane.CreateByNormalAndOrigin(u, center - u * searchRadius),
                Plane.CreateByNormalAndOrigin(-u, center + u * searchRadius),
                Plane.CreateByNormalAndOrigin(v, center - v * searchRadius),
                Plane.CreateByNormalAndOrigin(-v, center + v * searchRadius),
            };
        }

        /// <summary>
        /// Builds an axis-aligned cube of side 2 × halfExtent.
        /// </summary>
        private static List<Plane> CreateAxisAlignedBoxPlanes(XYZ center, double halfExtent)
        {
            var minimum = new XYZ(
                center.X - halfExtent,
                center.Y - halfExtent,
                center.Z - halfExtent);
            var maximum = new XYZ(
                center.X + halfExtent,
                center.Y + halfExtent,
                center.Z + halfExtent);
            return CreateBoxPlanes(minimum, maximum);
        }

        /// <summary>
        /// Each min plane faces +axis and each max plane faces −axis, so the kept region is the box
        /// between minimum and maximum.
        /// </summary>
        private static List<Plane> CreateBoxPlanes(XYZ minimum, XYZ maximum)
        {
            return new List<Plane>
            {
                Plane.CreateByNormalAndOrigin(XYZ.BasisX, minimum),
                Plane.CreateByNormalAndOrigin(-XYZ.BasisX, maximum),
                Plane.CreateByNormalAndOrigin(XYZ.BasisY, minimum),
                Plane.CreateByNormalAndOrigin(-XYZ.BasisY, maximum),
                Plane.CreateByNormalAndOrigin(XYZ.BasisZ, minimum),
                Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, maximum),
            };
        }

        /// <summary>
        /// Origins are mapped as points and normals as vectors, then normals are renormalized; a
        /// plane whose normal collapses to near zero is dropped, which removes that constraint from
        /// the filter.
        /// </summary>
        private static List<Plane> TransformPlanes(
            IEnumerable<Plane> planes,
            Transform transform)
        {
            var transformed = new List<Plane>();
            foreach (Plane plane in planes)
            {
                XYZ transformedOrigin = transform.OfPoint(plane.Origin);
                XYZ transformedNormal = transform.OfVector(plane.Normal);
                if (transformedNormal.GetLength() < 1e-12)
                    continue;

                transformed.Add(Plane.CreateByNormalAndOrigin(
                    transformedNormal.Normalize(),
                    transformedOrigin));
            }

            return transformed;
        }

        /// <summary>
        /// Keeps the first point for each key and preserves input order. Keys round coordinates to
        /// a millionth of a unit: x 1.0000004 maps to 1000000 and 1.0000006 maps to 1000001, so
        /// close points that straddle a rounding boundary stay distinct.
        /// </summary>
        private static List<XYZ> Deduplicate(IList<XYZ> input)
        {
            var output = new List<XYZ>(input.Count);
            var seen = new HashSet<(long, long, long)>();
            foreach (XYZ p in input)
            {
                var key = ((long)System.Math.Round(p.X * 1000000),
                           (long)System.Math.Round(p.Y * 1000000),
                           (long)System.Math.Round(p.Z * 1000000));
                if (seen.Add(key))
                    output.Add(p);
            }

            return output;
        }
    }
}
