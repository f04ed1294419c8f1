using System;
using System.Collections.Generic;
using Vec = FitMember.Core.Point3;

namespace TrimToFace.Core
{
    /// <summary>A point where a straight ray meets a planar face.</summary>
    internal readonly struct FaceHit
    {
        public FaceHit(double along, Vec point, Vec normal)
        {
            Along = along;
            Point = point;
            Normal = normal;
        }

        /// <summary>How far along the ray the hit is, signed by the ray direction.</summary>
        public double Along { get; }
        public Vec Point { get; }
        public Vec Normal { get; }
    }

    /// <summary>A reference plane given by a point and a unit normal.</summary>
    internal readonly struct RefPlane
    {
        public RefPlane(Vec origin, Vec normal)
        {
            Origin = origin;
            Normal = normal.Normalized();
        }

        public Vec Origin { get; }
        public Vec Normal { get; }
    }

    /// <summary>Pure geometry behind the trim: nothing here touches Revit.</summary>
    internal static class TrimPlanner
    {
        /// <summary>
        /// The nearest hit strictly beyond the point the ray starts from, taken
        /// as <paramref name="along"/> times <paramref name="side"/> being
        /// positive, provided the ray enters the face there; otherwise null.
        /// </summary>
        public static FaceHit? EnteringHit(IEnumerable<FaceHit> hits, Vec axis, int side)
        {
            FaceHit? best = null;
            foreach (FaceHit hit in hits)
            {
                // Hits at or behind the start along this side are skipped, so a hit at exactly
                // zero never counts.
                if (hit.Along * side <= 0)
                    continue;
                if (best == null || Math.Abs(hit.Along) < Math.Abs(best.Value.Along))
                    best = hit;
            }
            // Only the nearest hit is tested. If the ray leaves the face there, the result is null
            // even when a farther hit would enter.
            return best != null && best.Value.Normal.Dot(axis * side) < 0 ? best : null;
        }
    }
}
