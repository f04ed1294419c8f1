/*
 * Collects point cloud points lying in a square-section box around the segment between two model
 * points, and returns them in millimetres. The segment, extended by 100 mm at both ends, is cut
 * into 2000 mm chunks. Each chunk's box planes, plus any section-box planes, form a multi-plane
 * filter. Up to four combinations of mapping planes into the cloud frame and mapping points back
 * are tried until one fits, and that choice is reused for every later chunk. Only points inside
 * both the chunk box and the section box are kept.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;
using Autodesk.Revit.Exceptions;
using CreatePipe.Services;
using FitMember.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FitMember
{
    internal static class CloudReader
    {
        /// <summary>
        /// Feet is millimetres per foot. ChunkLength and Spacing are in millimetres. MaxPerChunk
        /// caps each GetPoints call.
        /// </summary>
        private const double Feet = 304.8, ChunkLength = 2000, Spacing = 4;
        private const int MaxPerChunk = 200000;

        /// <summary>
        /// Negate maps the filter planes into the cloud frame with the inverse transform. Transform
        /// maps the returned points into the model with the cloud transform.
        /// </summary>
        private static readonly (bool Negate, bool Transform)[] Modes =
        {
            (false, true), (false, false), (true, true), (true, false)
        };

        public static List<Point3> Read(
            PointCloudInstance cloud, View3D view,
            XYZ first, XYZ second, double windowRadius = 700)
        {
            var section = new ViewSectionBoxContext(view);
            Transform toModel = cloud.GetTransform();
            Transform toCloud = toModel.Inverse;
            XYZ a = (second - first).Normalize();
            XYZ u, v;
            GeometryUtil.CreatePerpendicularBasis(a, out u, out v);
            // The half-width across the segment is windowRadius × 1.25. The default of 700 gives
            // 875 mm, about 2.87 ft.
            double radius = windowRadius * 1.25 / Feet, length = second.DistanceTo(first);
            double margin = 100 / Feet, step = ChunkLength / Feet;
            var result = new List<Point3>();
            (bool Negate, bool Transform)? mode = null;
            // For a 4500 mm segment the chunks run -100..1900, 1900..3900 and 3900..4600, the last
            // one clipped by Math.Min.
            for (double start = -margin; start < length + margin; start += step)
            {
                double end = Math.Min(start + step, length + margin);
                XYZ center = first + a * ((start + end) / 2);
                var box = new Box(center, a, u, v, (end - start) / 2, radius);
                var planes = box.Planes();
                // An expansion of 0 uses the exact section faces. With no section box this adds
                // nothing.
                foreach (Plane sectionPlane in section.CreateExpandedModelPlanes(0))
                    planes.Add(sectionPlane);
                if (mode.HasValue)
                    Add(GetPoints(cloud, planes, mode.Value.Negate ?
                        toCloud : null), mode.Value.Transform ? toModel : null, box, section, result);
                else
                {
                    // A mode is fixed only when some candidate accepts at least one point.
                    // Otherwise mode stays null, nothing is added for this chunk, and the next
                    // chunk tries all four again.
                    int bestCount = 0;
                    List<CloudPoint> best = null;
                    foreach (var candidate in Modes)
                    {
                        var read = GetPoints(cloud, planes, candidate.Negate ?
                            toCloud : null);
                        int accepted = read == null ? 0 : read.Count(point =>
                            Accept(point, candidate.Transform ? toModel : null, box, section));
                        if (accepted > bestCount)
                        {
                            bestCount = accepted;
                            best = read;
                            mode = candidate;
                        }
                        // A candidate is taken without trying the rest once at least half of what
                        // it read passes. For example, 600 of 1000 points is enough.
                        if (read != null && read.Count > 0 && accepted >= read.Count * 0.5)
                            break;
                    }
                    if (mode.HasValue)
                        Add(best, mode.Value.Transform ? toModel : null, box, section, result);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null on Revit or invalid-operation errors, which callers count as zero accepted
        /// and nothing added. The 4 mm spacing is converted to feet.
        /// </summary>
        private static List<CloudPoint> GetPoints(
            PointCloudInstance cloud, IList<Plane> planes, Transform toCloud)
        {
            try
            {
                var localPlanes = toCloud == null ? planes : planes.Select(plane =>
                    Plane.CreateByNormalAndOrigin(toCloud.OfVector(plane.Normal),
                        toCloud.OfPoint(plane.Origin))).ToList();
                using (var filter = PointCloudFilterFactory.CreateMultiPlaneFilter(localPlanes))
                    return cloud.GetPoints(filter, Spacing / Feet, MaxPerChunk).ToList();
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is System.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps points inside the chunk box and the section box, and converts them from feet to
        /// millimetres.
        /// </summary>
        private static void Add(List<CloudPoint> read, Transform toModel,
            Box box, ViewSectionBoxContext section, List<Point3> points)
        {
            if (read == null) return;
            foreach (var p in read)
            {
                XYZ q = ToModel(p, toModel);
                if (box.Contains(q) && section.Contains(q, 0))
                    points.Add(new Point3(q.X * Feet, q.Y * Feet, q.Z * Feet));
            }
        }

        private static bool Accept(CloudPoint point, Transform toModel,
            Box box, ViewSectionBoxContext section)
        {
            var value = ToModel(point, toModel);
            return box.Contains(value) && section.Contains(value, 0);
        }

        private static XYZ ToModel(CloudPoint point, Transform toModel)
        {
            var p = new XYZ(point.X, point.Y, point.Z);
            return toModel == null ? p : toModel.OfPoint(p);
        }

        /// <summary>
        /// An oriented box with a square cross-section. Contains allows 0.1% slack on each
        /// half-extent so points on a face survive rounding. Planes returns the six inward-facing
        /// faces used as the filter.
        /// </summary>
        private sealed class Box
        {
            public Box(XYZ center, XYZ direction, XYZ u, XYZ v, double halfLength, double radius)
            {
                this.center = center;
                this.direction = direction;
                this.u = u;
                this.v = v;
                this.halfLength = halfLength;
                this.radius = radius;
            }
            public bool Contains(XYZ point)
            {
                XYZ q = point - center;
                return Math.Abs(q.DotProduct(direction)) <= halfLength * 1.001 &&
                       Math.Abs(q.DotProduct(u)) <= radius * 1.001 &&
                       Math.Abs(q.DotProduct(v)) <= radius * 1.001;
            }
            public IList<Plane> Planes()
            {
                return new List<Plane> {
                    Plane.CreateByNormalAndOrigin(direction, center - direction * halfLength),
                    Plane.CreateByNormalAndOrigin(-direction, center + direction * halfLength),
                    Plane.CreateByNormalAndOrigin(u, center - u * radius),
                    Plane.CreateByNormalAndOrigin(-u, center + u * radius),
                    Plane.CreateByNormalAndOrigin(v, center - v * radius),
                    Plane.CreateByNormalAndOrigin(-v, center + v * radius) };
            }
            private readonly XYZ center, direction, u, v;
            private readonly double halfLength, radius;
        }
    }
}
