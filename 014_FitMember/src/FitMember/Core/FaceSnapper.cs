using System.Runtime.CompilerServices;

namespace FitMember.Core;

/// <summary>A flat surface from a measured neighbour: a point it runs through with a
/// unit normal, and a test for whether a point lies over its extent.</summary>
/// <param name="origin">Any point of the surface.</param>
/// <param name="normal">Unit normal pointing away from the member.</param>
/// <param name="covers">Whether a point of the surface lies over its measured extent.</param>
/// <param name="name">What the surface was measured from.</param>
internal sealed class SnapFace(Point3 origin, Point3 normal, Func<Point3, bool> covers, string name)
{
    public Point3 Origin { get; } = origin;
    /// <summary>
    /// Normalised here, so callers may pass a normal of any length.
    /// </summary>
    public Point3 Normal { get; } = normal.Normalized();
    public Func<Point3, bool> Covers { get; } = covers;
    public string Name { get; } = name;
}

/// <summary>The chosen move and the faces it bears against, with the gap each closed.</summary>
internal sealed class SnapResult
{
    public Point3 Move { get; set; } = new(0, 0, 0);
    public List<(SnapFace Face, double Gap)> Faces { get; } = [];
}

/// <summary>
/// Laterally shifts a member so it closes the gap a measured neighbour leaves: faces running
/// along the member, each direction at most once, the nearest within the tolerance first,
/// each measured from the points as they stand after the earlier moves.
/// </summary>
internal static class FaceSnapper
{
    /// <summary>Largest sine between a face and the member for the face to count as
    /// running along it; about 2 degrees.</summary>
    public const double ParallelSine = 0.035;

    /// <summary>mm within which a face already touches and no move is made.</summary>
    public const double Touching = 0.1;

    /// <summary>mm above the nearest depth within which points count as touching the face.</summary>
    private const double SameGap = 1.0;

    /// <param name="direction">Forward unit direction of the member.</param>
    /// <param name="tolerance">Largest gap in mm that is closed.</param>
    public static SnapResult Snap(
        IReadOnlyList<Point3> points, Point3 direction,
        IEnumerable<SnapFace> faces, double tolerance)
    {
        var result = new SnapResult();
        if (points.Count == 0 || tolerance <= 0)
        {
            return result;
        }
        var axis = direction.Normalized();
        // Only faces running along the member can close a lateral gap.
        var candidates = faces.Where(face => Math.Abs(face.Normal.Dot(axis)) <= ParallelSine).ToList();
        var move = new Point3(0, 0, 0);
        var used = new List<Point3>();
        // At most four moves, one per face direction, as the loop's own cap.
        for (int pass = 0; pass < 4; pass++)
        {
            (SnapFace Face, double Gap)? best = null;
            foreach (var face in candidates)
            {
                // A face parallel or opposite to one already used would undo that move.
                if (used.Any(normal => Math.Abs(normal.Dot(face.Normal)) > 0.999))
                {
                    continue;
                }
                var (gap, nearest) = Gap(points, move, face);
                // The face must lie over the closest points, not just be a plane within reach.
                if (Math.Abs(gap) <= tolerance && nearest.Any(face.Covers))
                {
                    if (best == null || Math.Abs(gap) < Math.Abs(best.Value.Gap))
                    {
                        best = (face, gap);
                    }
                }
            }
            if (best is not { } chosen)
            {
                break;
            }
            used.Add(chosen.Face.Normal);
            if (Math.Abs(chosen.Gap) > Touching)
            {
                // Moves the member along the normal by the gap, bringing its nearest points onto
                // the face.
                move -= chosen.Face.Normal * chosen.Gap;
                result.Faces.Add(chosen);
            }
        }
        result.Move = move;
        return result;
    }

    /// <summary>The smallest depth of the moved points over a face, and the points within
    /// <see cref="SameGap"/> of it.</summary>
    private static (double Gap, List<Point3> Nearest) Gap(
        IReadOnlyList<Point3> points, Point3 move, SnapFace face)
    {
        var depths = points.Select(point => point + move)
            .Select(point => (Point: point, Depth: (point - face.Origin).Dot(face.Normal))).ToList();
        // A negative gap means the points already pass into the face, and the move pulls them
        // back.
        double gap = depths.Min(item => item.Depth);
        return (gap, depths.Where(item => item.Depth <= gap + SameGap).Select(item => item.Point).ToList());
    }
}
