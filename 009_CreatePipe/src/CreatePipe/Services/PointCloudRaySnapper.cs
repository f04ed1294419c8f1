/*
 * Snaps a point clicked in a Revit 3D view onto a nearby point of a point cloud. Snap casts a
 * viewing ray, clips it to the cloud's bounds and any active section box, and queries a prism of
 * planes around the ray with a growing radius until at least three points come back or the cap is
 * reached. Accepted points are grouped into clusters by depth from the viewer. The nearest cluster
 * with enough points supplies the point closest to the ray. The choice between the transformed and
 * raw coordinate frame is kept in _preferTransformedCoordinates and reused on later Snap calls.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.UI;
using CreatePipe.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CreatePipe.Services
{
    internal class PointCloudRaySnapper
    {
        private readonly PointCloudInstance _pointCloud;
        private readonly View3D _view;
        /// <summary>
        /// Raised to at least 20 mm in the constructor. It sets the sample spacing, the capture
        /// radii and the depth gap used in Snap.
        /// </summary>
        private readonly double _maximumDiameter;
        /// <summary>
        /// Used three ways: to clip the ray, to add filter planes to each query, and to reject
        /// points outside the box in TryAddCandidate.
        /// </summary>
        private readonly ViewSectionBoxContext _sectionContext;
        /// <summary>
        /// Null until the first ReadQuery that does not throw. After that it holds the frame chosen
        /// last time, so later clicks keep reading points in the same frame.
        /// </summary>
        private bool? _preferTransformedCoordinates;
        private int _snapSequence;

        public PointCloudRaySnapper(UIDocument uiDocument, PointCloudInstance pointCloud, double maximumDiameter)
        {
            if (uiDocument == null) throw new ArgumentNullException("uiDocument");
            if (pointCloud == null) throw new ArgumentNullException("pointCloud");

            // Any active view that is not a View3D casts to null, so the constructor throws before
            // any field that depends on the view is set.
            _view = uiDocument.ActiveView as View3D;
            if (_view == null)
                throw new InvalidOperationException("PickCenter robotic snapping requires the active Revit view to be a 3D/perspective view.");

            _pointCloud = pointCloud;
            // For example, a maximumDiameter of 15 mm is raised to 20 mm, so the size-derived
            // values in Snap never fall below that floor.
            _maximumDiameter = Math.Max(LengthUnitConverter.MmToFeet(20.0), maximumDiameter);
            _sectionContext = new ViewSectionBoxContext(_view);
        }

        public PickedSurfacePoint Snap(XYZ clickedPoint)
        {
            _snapSequence++;

            XYZ rayOrigin;
            XYZ rayDirection;
            // In perspective the ray runs from the eye through the clicked point. The length check
            // keeps Normalize from being called on a near-zero vector.
            if (_view.IsPerspective)
            {
                rayOrigin = _view.Origin;
                XYZ dir = clickedPoint - rayOrigin;
                if (dir.GetLength() < 1e-9)
                    throw new InvalidOperationException("The selected point is too close to the active viewer origin.");
                rayDirection = dir.Normalize();
            }
            else
            {
                // Orthographic rays are parallel, so the ray starts at the click itself.
                rayOrigin = clickedPoint;
                // Rays travel into the model, opposite to the view direction.
                rayDirection = (-_view.ViewDirection).Normalize();
            }

            BoundingBoxXYZ cloudBounds = _pointCloud.get_BoundingBox(null);
            if (cloudBounds == null)
                throw new InvalidOperationException("The selected point cloud has no accessible bounding box.");

            double rayStart;
            double rayEnd;
            string rayIntervalSource;
            // On success rayStart and rayEnd are distances along the unit ray direction that bound
            // the part of the ray inside the cloud bounds and the section box.
            if (!_sectionContext.TryIntersectLine(rayOrigin, rayDirection, cloudBounds, out rayStart, out rayEnd, out rayIntervalSource))
            {
                throw new InvalidOperationException(_sectionContext.IsActive
                    ? "None of the active 3D section box remains along that viewing ray. Adjust or disable the section box."
                    : "The point-cloud bounding box does not intersect the viewing ray.");
            }

            // Pads both ends of the interval by 30 mm, so a surface lying exactly on the clipped
            // boundary is still inside the query prism.
            double rayPadding = LengthUnitConverter.MmToFeet(30.0);
            rayStart -= rayPadding;
            rayEnd += rayPadding;

            // Worked values: at the 20 mm floor diameter, spacing is 20/60 = 0.33 mm raised to 1.5
            // mm, base radius is 8 mm raised to 18 mm, and the cap is 25 mm raised to 45 mm. At
            // 300 mm, spacing is 5 mm cut to 4 mm, base is 120 mm cut to 45 mm, and the cap is 375
            // mm cut to 150 mm.
            double sampleSpacing = Clamp(_maximumDiameter / 60.0, LengthUnitConverter.MmToFeet(1.5), LengthUnitConverter.MmToFeet(4.0));
            double baseRadius = Clamp(_maximumDiameter * 0.4, LengthUnitConverter.MmToFeet(18.0), LengthUnitConverter.MmToFeet(45.0));
            double maximumRadius = Clamp(_maximumDiameter * 1.25, LengthUnitConverter.MmToFeet(45.0), LengthUnitConverter.MmToFeet(150.0));
            List<RayCandidate> candidates = null;
            double radius = baseRadius;
            int attempt = 0;

            // Widen the capture prism step by step until enough points are found or the maximum radius is reached.
            while (true)
            {
                attempt++;
                candidates = QueryRayPrism(rayOrigin, rayDirection, rayStart, rayEnd, radius, sampleSpacing, attempt);
                // Fewer than three points keeps widening the prism. Once the cap is reached the
                // loop stops even with zero to two points.
                if (candidates.Count >= 3 || radius >= maximumRadius - 1e-9)
                    break;

                // Growth by 1.75: an 18 mm base becomes 31.5 mm, then 45 mm, because 55.1 mm is
                // capped at 45 mm. That is three attempts at most. The following check ends the
                // loop if growth stalls.
                double nextRadius = Math.Min(maximumRadius, radius * 1.75);
                if (nextRadius <= radius + 1e-9)
                    break;
                radius = nextRadius;
            }

            if (candidates == null || candidates.Count == 0)
            {
                throw new InvalidOperationException(_sectionContext.IsActive
                    ? "No scan point was found inside the active section box along the viewing ray. Widen the cursor capture area or adjust the 3D section box."
                    : "No scan point was found near the viewing ray. Rotate the viewer or widen the cursor capture area.");
            }

            double nearestPerpendicular = candidates.Min(x => x.Perpendicular);
            // TryAddCandidate accepts points up to 1.05 times the current radius. This check
            // therefore fires only when every captured point sits in that 5% margin beyond the
            // cap.
            if (nearestPerpendicular > maximumRadius)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "No connected visible scan surface was found within the final capture cap. Nearest captured point is {0:0.0} mm from the cursor; cap is {1:0.0} mm.",
                    LengthUnitConverter.FeetToMm(nearestPerpendicular),
                    LengthUnitConverter.FeetToMm(maximumRadius)));
            }

            // Connected-component approximation: cluster along depth with a maximum gap derived from
            // point spacing and the maximum diameter.
            double rayBase = Math.Max(sampleSpacing * 4.0, LengthUnitConverter.MmToFeet(6.0));
            // The band keeps only points close to the best one. Example: with 1.5 mm spacing,
            // rayBase is max(6, 6) = 6 mm. A nearest distance of 3 mm gives max(9, 14) = 14 mm,
            // limited by the cap.
            double strictRayBand = Math.Min(maximumRadius, Math.Max(nearestPerpendicular + rayBase, LengthUnitConverter.MmToFeet(14.0)));
            List<RayCandidate> candidatePool = candidates
                .Where(x => x.Perpendicular <= strictRayBand)
                .OrderBy(x => x.Depth)
                .ToList();
            if (candidatePool.Count == 0)
                throw new InvalidOperationException("Captured points are too far from the cursor ray to meet the robotic snap tolerance.");

            // Example: with 4 mm spacing and a 300 mm diameter, the gap is max(20, 36) = 36 mm,
            // clamped to 25 mm.
            double maximumDepthGap = Clamp(Math.Max(sampleSpacing * 5.0, _maximumDiameter * 0.12), LengthUnitConverter.MmToFeet(8.0), LengthUnitConverter.MmToFeet(25.0));
            List<DepthCluster> clusters = BuildDepthClusters(candidatePool, maximumDepthGap);
            int maxClusterCount = clusters.Max(x => x.Candidates.Count);
            // Clusters are built in ascending depth, so this picks the nearest cluster that is not
            // sparse and skips thin returns in front of the surface. Example: with a pool of 50
            // and a largest cluster of 40, the threshold is max(3, ceil(6)) = 6.
            int minimumPopulatedCount = Math.Max(candidatePool.Count >= 20 ? 3 : 2, (int)Math.Ceiling(maxClusterCount * 0.15));
            DepthCluster selectedCluster = clusters.FirstOrDefault(x => x.Candidates.Count >= minimumPopulatedCount);
            // The pool is non-empty, so at least one cluster exists and clusters[0], the nearest
            // one, can serve as the fallback.
            if (selectedCluster == null) selectedCluster = clusters[0];

            // The score adds distance to the ray and 0.15 of the offset from the cluster median. A
            // point 2 mm off the ray and 20 mm off the median scores 5. A point 4 mm off the ray
            // at the median scores 4 and wins.
            RayCandidate selected = selectedCluster.Candidates
                .OrderBy(x => x.Perpendicular + Math.Abs(x.Depth - selectedCluster.MedianDepth) * 0.15)
                .First();

            return new PickedSurfacePoint
            {
                Point = selected.Point,
                RayOrigin = rayOrigin,
                RayDirectionIntoModel = rayDirection,
                DistanceToCursorRay = selected.Perpendicular,
                DepthAlongRay = selected.Depth
            };
        }

        /// <summary>
        /// Builds one set of filter planes from the ray prism and the section context, then runs up
        /// to two reads, first with model-space planes and then with the same planes moved into the
        /// cloud's own frame. Returns the chosen candidates with duplicates removed.
        /// </summary>
        private List<RayCandidate> QueryRayPrism(XYZ rayOrigin, XYZ rayDirection, double intervalMinimum, double intervalMaximum, double radius, double sampleSpacing, int attempt)
        {
            XYZ u;
            XYZ v;
            GeometryUtil.CreatePerpendicularBasis(rayDirection, out u, out v);
            IList<Plane> modelPlanes = CreateRayPrismPlanes(rayOrigin, rayDirection, u, v, intervalMinimum, intervalMaximum, radius);
            // The section context's planes are appended, so a single multi-plane filter clips to
            // both the prism and the box.
            foreach (Plane bounded in _sectionContext.CreateExpandedModelPlanes(0.0))
                modelPlanes.Add(bounded);

            Transform cloudToModel = _pointCloud.GetTransform();
            Transform modelToCloud = cloudToModel.Inverse;

            // Caps the number of points returned by each GetPoints call.
            int maximumPoints = 120000;

            // Strategy 1: feed PointCloudFilterFactory exactly the model-space planes.
            QueryResult result = ReadQuery(modelPlanes, cloudToModel, rayOrigin, rayDirection, intervalMinimum, intervalMaximum, radius, sampleSpacing, maximumPoints, "model");
            // The cloud-frame planes are tried only when the model-space read selects nothing, and
            // their result is used only if it selects more points.
            if (result.SelectedCandidates.Count == 0)
            {
                // Strategy 2: transform the planes into LCS and convert resulting returned point coordinates back to model space.
                IList<Plane> lcsPlanes = TransformPlanes(modelPlanes, modelToCloud);
                QueryResult lcsPlaneResult = ReadQuery(lcsPlanes, cloudToModel, rayOrigin, rayDirection, intervalMinimum, intervalMaximum, radius, sampleSpacing, maximumPoints, "lcs");
                if (lcsPlaneResult.SelectedCandidates.Count > result.SelectedCandidates.Count)
                    result = lcsPlaneResult;
            }

            return DeduplicateCandidates(result.SelectedCandidates);
        }

        /// <summary>
        /// Reads the points once and tests each one twice: as returned, and after applying
        /// cloudToModel. The two accepted sets go into separate lists, and one of them becomes
        /// SelectedCandidates.
        /// </summary>
        private QueryResult ReadQuery(IList<Plane> filterPlanes, Transform cloudToModel, XYZ rayOrigin, XYZ rayDirection, double intervalMinimum, double intervalMaximum, double radius, double sampleSpacing, int maximumPoints, string strategy)
        {
            QueryResult result = new QueryResult { Strategy = strategy };
            int transformedOutside = 0;
            int rawOutside = 0;

            try
            {
                using (PointCloudFilter filter = PointCloudFilterFactory.CreateMultiPlaneFilter(filterPlanes))
                {
                    PointCollection points = _pointCloud.GetPoints(filter, sampleSpacing, maximumPoints);
                    result.RawCollectionCount = points.Count;
                    foreach (CloudPoint cp in points)
                    {
                        XYZ raw = new XYZ(cp.X, cp.Y, cp.Z);
                        XYZ transformed = cloudToModel.OfPoint(raw);

                        TryAddCandidate(transformed, rayOrigin, rayDirection, intervalMinimum, intervalMaximum, radius, result.TransformedCandidates, ref transformedOutside);
                        TryAddCandidate(raw, rayOrigin, rayDirection, intervalMinimum, intervalMaximum, radius, result.RawCandidates, ref rawOutside);
                    }
                }

                result.TransformedOutsideSection = transformedOutside;
                result.RawOutsideSection = rawOutside;
            }
            catch (Exception)
            {
                result.TransformedOutsideSection = transformedOutside;
                result.RawOutsideSection = rawOutside;
                // Keep diagnostics deterministic. The caller will decide whether a fallback is enough.
                return result;
            }

            bool useTransformed;
            // A remembered frame is kept unless it yields nothing while the other frame yields
            // points. In that case this call switches, and the new frame is stored as the
            // preference.
            if (_preferTransformedCoordinates.HasValue)
            {
                useTransformed = _preferTransformedCoordinates.Value;

                // If the preferred coordinate frame disappears on a later click, allow the other valid frame.
                if (useTransformed && result.TransformedCandidates.Count == 0 && result.RawCandidates.Count > 0)
                    useTransformed = false;
                else if (!useTransformed && result.RawCandidates.Count == 0 && result.TransformedCandidates.Count > 0)
                    useTransformed = true;
            }
            else
            {
                // Ties go to transformed/model coordinates.
                useTransformed = result.TransformedCandidates.Count >= result.RawCandidates.Count;
            }

            // The choice is stored even when both lists are empty. In that case the tie rule
            // selects transformed.
            _preferTransformedCoordinates = useTransformed;
            // SelectedCandidates refers to one of the two lists rather than a copy.
            result.SelectedCandidates = useTransformed ? result.TransformedCandidates : result.RawCandidates;
            result.CoordinateMode = useTransformed ? "transformed/model" : "raw/LCS";
            return result;
        }

        /// <summary>
        /// Applies the checks in this order: inside the section box (counted when it fails), ray
        /// parameter within the interval plus or minus 3 mm, distance to the ray at most 1.05 times
        /// the radius, and, in perspective only, a positive depth.
        /// </summary>
        private void TryAddCandidate(XYZ point, XYZ rayOrigin, XYZ rayDirection, double intervalMinimum, double intervalMaximum, double radius, List<RayCandidate> destination, ref int outsideSectionCount)
        {
            if (!_sectionContext.Contains(point, 0.0))
            {
                outsideSectionCount++;
                return;
            }

            // rayDirection is normalized by Snap, so this is the signed distance along the ray
            // from rayOrigin.
            double rayParameter = (point - rayOrigin).DotProduct(rayDirection);
            double rayPadding = LengthUnitConverter.MmToFeet(3.0);
            if (rayParameter < intervalMinimum - rayPadding || rayParameter > intervalMaximum + rayPadding)
                return;

            XYZ projection = rayOrigin + rayDirection * rayParameter;
            double perpendicular = point.DistanceTo(projection);
            // The prism has a square cross-section, so its corners reach about 1.41 times the
            // radius from the ray. This check trims the prism back to roughly a cylinder.
            if (perpendicular > radius * 1.05)
                return;

            double depth = GetDepthFromViewer(point);
            // Points behind the eye are rejected in perspective. Orthographic depth is a signed
            // projection, so zero or negative values are kept there.
            if (depth <= 0.0 && _view.IsPerspective)
                return;

            destination.Add(new RayCandidate
            {
                Point = point,
                Perpendicular = perpendicular,
                Depth = depth,
                RayParameter = rayParameter
            });
        }

        /// <summary>
        /// Expects candidates in ascending depth. A new cluster starts whenever the step from the
        /// previous depth is larger than maximumDepthGap. Example with a 25 mm gap: depths 10, 15
        /// and 40 form one cluster (the step 40-15 = 25 is not larger), and 41 would start a
        /// second.
        /// </summary>
        private List<DepthCluster> BuildDepthClusters(IList<RayCandidate> sortedCandidates, double maximumDepthGap)
        {
            List<DepthCluster> clusters = new List<DepthCluster>();
            DepthCluster current = null;
            double previousDepth = 0.0;

            foreach (RayCandidate candidate in sortedCandidates)
            {
                if (current == null || candidate.Depth - previousDepth > maximumDepthGap)
                {
                    current = new DepthCluster
                    {
                        Index = clusters.Count,
                        MinimumDepth = candidate.Depth,
                        MaximumDepth = candidate.Depth,
                        MinimumPerpendicular = candidate.Perpendicular
                    };
                    clusters.Add(current);
                }

                candidate.ClusterIndex = current.Index;
                current.Candidates.Add(candidate);
                current.MaximumDepth = candidate.Depth;
                if (candidate.Perpendicular < current.MinimumPerpendicular)
                    current.MinimumPerpendicular = candidate.Perpendicular;
                previousDepth = candidate.Depth;
            }

            foreach (DepthCluster cluster in clusters)
            {
                List<double> depths = cluster.Candidates.Select(x => x.Depth).OrderBy(x => x).ToList();
                // Example: depths [1, 2, 3, 4] give a median of (2 + 3) / 2 = 2.5, and [1, 2, 3]
                // give 2.
                cluster.MedianDepth = depths.Count % 2 == 1 ? depths[depths.Count / 2] : (depths[(depths.Count / 2) - 1] + depths[depths.Count / 2]) * 0.5;
            }

            return clusters;
        }

        /// <summary>
        /// In perspective this is the straight-line distance from the eye. Otherwise it is the
        /// signed distance from the view origin along the direction into the model, matching the
        /// orthographic ray direction.
        /// </summary>
        private double GetDepthFromViewer(XYZ point)
        {
            if (_view.IsPerspective)
                return point.DistanceTo(_view.Origin);

            XYZ viewDirection = (-_view.ViewDirection).Normalize();
            return (point - _view.Origin).DotProduct(viewDirection);
        }

        /// <summary>
        /// Builds six planes whose normals all point into a box. The box spans the ray interval
        /// lengthwise and has a square cross-section of side 2 × radius centred on the ray.
        /// </summary>
        private static IList<Plane> CreateRayPrismPlanes(XYZ rayOrigin, XYZ rayDirection, XYZ u, XYZ v, double minimumParameter, double maximumParameter, double radius)
        {
            XYZ near = rayOrigin + rayDirection * minimumParameter;
            XYZ far = rayOrigin + rayDirection * maximumParameter;
            XYZ center = (near + far) * 0.5;

            List<Plane> planes = new List<Plane>();
            planes.Add(Plane.CreateByNormalAndOrigin(rayDirection, near));
            planes.Add(Plane.CreateByNormalAndOrigin(-rayDirection, far));
            planes.Add(Plane.CreateByNormalAndOrigin(u, center - u * radius));
            planes.Add(Plane.CreateByNormalAndOrigin(-u, center + u * radius));
            planes.Add(Plane.CreateByNormalAndOrigin(v, center - v * radius));
            planes.Add(Plane.CreateByNormalAndOrigin(-v, center + v * radius));
            return planes;
        }

        /// <summary>
        /// Moves each origin with OfPoint and each normal with OfVector, then renormalizes, because
        /// a scaling transform would change the normal's length. A normal that collapses to near
        /// zero is dropped.
        /// </summary>
        private static IList<Plane> TransformPlanes(IEnumerable<Plane> planes, Transform transform)
        {
            List<Plane> transformed = new List<Plane>();
            foreach (Plane plane in planes)
            {
                XYZ origin = transform.OfPoint(plane.Origin);
                XYZ normal = transform.OfVector(plane.Normal);
                if (normal.GetLength() < 1e-12) continue;
                transformed.Add(Plane.CreateByNormalAndOrigin(normal.Normalize(), origin));
            }
            return transformed;
        }

        /// <summary>
        /// Points that agree to one millionth of a foot on every axis share a key. The first
        /// occurrence is kept and input order is preserved.
        /// </summary>
        private static List<RayCandidate> DeduplicateCandidates(IList<RayCandidate> input)
        {
            List<RayCandidate> output = new List<RayCandidate>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (RayCandidate c in input)
            {
                string key = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.000},{1:0.000},{2:0.000}",
                    Math.Round(c.Point.X * 1000000.0),
                    Math.Round(c.Point.Y * 1000000.0),
                    Math.Round(c.Point.Z * 1000000.0));
                if (seen.Add(key))
                    output.Add(c);
            }
            return output;
        }

        private static double DistancePointToLine(XYZ point, XYZ lineOrigin, XYZ lineDirection)
        {
            double t = (point - lineOrigin).DotProduct(lineDirection);
            XYZ projection = lineOrigin + lineDirection * t;
            return point.DistanceTo(projection);
        }

        private static string FormatPoint(XYZ point)
        {
            if (point == null) return "n/a";
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Checks the minimum first, so if minimum exceeds maximum a value below the minimum
        /// returns the minimum.
        /// </summary>
        private static double Clamp(double value, double minimum, double maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        /// <summary>
        /// One accepted scan point, holding its distance to the cursor ray and its depth from the
        /// viewer in the frame it was read in.
        /// </summary>
        private sealed class RayCandidate
        {
            public XYZ Point { get; set; }
            public double Perpendicular { get; set; }
            public double Depth { get; set; }
            public double RayParameter { get; set; }
            public int ClusterIndex { get; set; }
        }

        /// <summary>
        /// A run of candidates that are consecutive in depth. MedianDepth is filled only after
        /// every candidate has been assigned to its cluster.
        /// </summary>
        private sealed class DepthCluster
        {
            public DepthCluster()
            {
                Candidates = new List<RayCandidate>();
            }

            public int Index { get; set; }
            public double MinimumDepth { get; set; }
            public double MaximumDepth { get; set; }
            public double MedianDepth { get; set; }
            public double MinimumPerpendicular { get; set; }
            public List<RayCandidate> Candidates { get; private set; }
        }

        /// <summary>
        /// The outcome of one GetPoints pass. It holds both coordinate interpretations plus counts
        /// of points rejected by the section box in each frame.
        /// </summary>
        private sealed class QueryResult
        {
            public QueryResult()
            {
                TransformedCandidates = new List<RayCandidate>();
                RawCandidates = new List<RayCandidate>();
                SelectedCandidates = new List<RayCandidate>();
            }

            public string Strategy { get; set; }
            public int RawCollectionCount { get; set; }
            public int TransformedOutsideSection { get; set; }
            public int RawOutsideSection { get; set; }
            public string CoordinateMode { get; set; }
            public List<RayCandidate> TransformedCandidates { get; private set; }
            public List<RayCandidate> RawCandidates { get; private set; }
            public List<RayCandidate> SelectedCandidates { get; set; }
        }
    }
}
