// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections;
using Autodesk.Revit.DB.PointClouds;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A point cloud placed in the model. Its points (in the cloud's own coordinates, which its
    /// transform takes to the model) are the ones it was constructed with; reading them applies
    /// the filter and the point limit and nothing else.
    /// </summary>
    public partial class PointCloudInstance : Instance
    {
        private readonly List<CloudPoint> points;

        public PointCloudInstance(Document document, IEnumerable<CloudPoint> points)
            : base(document)
        {
            this.points = points?.ToList() ?? new List<CloudPoint>();
        }

        public PointCollection GetPoints(PointCloudFilter filter, double averageDistance, int numPoints)
        {
            if (filter == null || numPoints <= 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is missing or the point count is not positive.");
            }

            return new PointCollection(points.Where(filter.Accepts).Take(numPoints));
        }
    }
}

namespace Autodesk.Revit.DB.PointClouds
{
    /// <summary>A point of a point cloud.</summary>
    public struct CloudPoint
    {
        public CloudPoint(float x, float y, float z, int color)
        {
            X = x;
            Y = y;
            Z = z;
            Color = color;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        public int Color { get; set; }
    }

    /// <summary>Which points a read returns.</summary>
    public partial class PointCloudFilter : IDisposable
    {
        private readonly List<Plane> planes;

        internal PointCloudFilter(IEnumerable<Plane> planes)
        {
            this.planes = planes.ToList();
        }

        public bool IsValidObject { get; private set; } = true;

        public void Dispose()
        {
            IsValidObject = false;
        }

        /// <summary>Whether a point is on the normal side of (or on) every plane.</summary>
        internal bool Accepts(CloudPoint point)
        {
            var xyz = new XYZ(point.X, point.Y, point.Z);
            return planes.All(plane => plane.SignedDistance(xyz) >= -1e-9);
        }
    }

    /// <summary>Makes point cloud filters.</summary>
    public static partial class PointCloudFilterFactory
    {
        /// <summary>A filter that keeps the points on the normal side of all the planes.</summary>
        public static PointCloudFilter CreateMultiPlaneFilter(IList<Plane> planes)
        {
            if (planes == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("planes is null.");
            }

            return new PointCloudFilter(planes);
        }
    }

    /// <summary>The points a read returned.</summary>
    public partial class PointCollection : IEnumerable<CloudPoint>
    {
        private readonly List<CloudPoint> points;

        internal PointCollection(IEnumerable<CloudPoint> points)
        {
            this.points = points.ToList();
        }

        public int Count => points.Count;

        public IEnumerator<CloudPoint> GetEnumerator() => points.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
