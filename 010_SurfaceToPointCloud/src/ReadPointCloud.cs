using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.PointClouds;

namespace SurfaceToPointCloud;

/// <summary>How a <see cref="PointCloudReader.Read"/> call went.</summary>
internal sealed class ReadStats
{
    /// <summary>Clouds inside the range that were read.</summary>
    public int Clouds { get; set; }

    /// <summary>Points returned by the extraction, before they are checked against the box.</summary>
    public int Returned { get; set; }

    /// <summary>The first problem hit while reading, or <c>null</c>.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// Takes points back out of an existing point cloud, inside one rectangle of the plan.
/// </summary>
internal static class PointCloudReader
{
    /// <summary>
    /// Tile side in feet, about 5 m; each tile is read on its own so that no single extraction asks
    /// for too much.
    /// </summary>
    private const double TileSize = 16.4;
    /// <summary>
    /// The most points one extraction may return for a tile; anything past it in that tile is not
    /// read.
    /// </summary>
    private const int MaxPerCall = 500_000;

    /// <summary>
    /// The ways a tile is read, in the order they are tried: whether the box is put into
    /// the cloud's own frame before reading, and whether the points are put into the model
    /// after it.
    /// </summary>
    private static readonly System.ValueTuple<bool, bool>[] Modes =
        [(false, true), (false, false), (true, true), (true, false)];

    /// <summary>The point clouds shown in the view.</summary>
    public static List<PointCloudInstance> VisibleClouds(Document document, View view)
    {
        ICollection<ElementId> shown;
        try
        {
            // Collecting by the view's id throws for views that cannot hold elements; such views
            // then give no clouds.
            shown = new HashSet<ElementId>(new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(PointCloudInstance))
                .ToElementIds());
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return [];
        }

        // Collecting with the view already narrows to what the view shows; the filters below also
        // drop clouds hidden one by one, by category, or by a temporary hide or isolate.
        return new FilteredElementCollector(document)
            .OfClass(typeof(PointCloudInstance))
            .Cast<PointCloudInstance>()
            .Where(cloud => shown.Contains(cloud.Id))
            .Where(cloud => !cloud.IsHidden(view))
            .Where(cloud => cloud.Category is null || !view.GetCategoryHidden(cloud.Category.Id))
            .Where(cloud => !view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate)
                            || view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, cloud.Id))
            .ToList();
    }

    /// <summary>
    /// Points from the clouds, inside the box, in model coordinates, added onto the three
    /// lists.
    /// </summary>
    /// <param name="report">How much of the reading is done, from 0 to 1.</param>
    public static void Read(IList<PointCloudInstance> clouds, XYZ min, XYZ max, double averageDistance,
        List<double> xs, List<double> ys, List<double> zs, ReadStats stats, System.Action<double> report)
    {
        // One cell per started tile along each axis: a box 40 ft by 10 ft gives 3 by 1, so 3 cells
        // per cloud.
        int cells = (int)System.Math.Ceiling((max.X - min.X) / TileSize)
                    * (int)System.Math.Ceiling((max.Y - min.Y) / TileSize);
        // Kept at least 1 so the share is never divided by zero when there are no clouds or the
        // box is empty.
        int total = System.Math.Max(1, cells * clouds.Count);
        int done = 0;

        foreach (PointCloudInstance cloud in clouds)
        {
            stats.Clouds++;
            // Each tile of each cloud advances the count by one, so the reported share reaches 1
            // after the last tile of the last cloud.
            ReadCloud(cloud, min, max, averageDistance, xs, ys, zs, stats, () => report((double)++done / total));
        }
    }

    private static void ReadCloud(PointCloudInstance cloud, XYZ min, XYZ max, double averageDistance,
        List<double> xs, List<double> ys, List<double> zs, ReadStats stats, System.Action tileDone)
    {
        Transform toModel = cloud.GetTransform();
        Transform fromModel = toModel.Inverse;

        // The reading goes tile by tile. The mode that gave the most points inside the box
        // on the first tile that had any is kept for the rest of the cloud.
        System.ValueTuple<bool, bool>? toggle = null;

        for (double tx = min.X; tx < max.X; tx += TileSize)
        for (double ty = min.Y; ty < max.Y; ty += TileSize)
        {
            // Counted before the tile is read, so the progress moves even when reading the tile
            // fails.
            tileDone();
            var tile = new XYZ(tx, ty, min.Z);
            // The last tile in each direction is cut at the box, so no points outside it are
            // taken.
            var tileEnd = new XYZ(System.Math.Min(tx + TileSize, max.X), System.Math.Min(ty + TileSize, max.Y), max.Z);

            // Once a mode is chosen, each tile takes only one extraction instead of up to two.
            if (toggle is { } chosen)
            {
                List<CloudPoint>? points = GetPoints(cloud, tile, tileEnd,
                    chosen.Item1 ? fromModel : null, averageDistance, stats);
                if (points is not null)
                    Add(points, chosen.Item2 ? toModel : null, tile, tileEnd, xs, ys, zs);

                continue;
            }

            // Read before the loop, since both modes that leave the box as it is share this one
            // result.
            List<CloudPoint>? asIs = GetPoints(cloud, tile, tileEnd, null, averageDistance, stats);
            List<CloudPoint>? inCloudFrame = null;
            int keptOfTile = 0;

            foreach (System.ValueTuple<bool, bool> mode in Modes)
            {
                // The box is put into the cloud's frame only when it gave nothing as it is.
                if (mode.Item1 && keptOfTile > 0)
                    break;

                List<CloudPoint>? candidate = mode.Item1
                    ? (inCloudFrame ??= GetPoints(cloud, tile, tileEnd, fromModel, averageDistance, stats))
                    : asIs;

                // A failed extraction counts as no points, so that mode can never be chosen.
                int count = candidate is null ? 0 : CountInside(candidate, mode.Item2 ? toModel : null, tile, tileEnd);

                // Only a strictly larger count replaces the choice, so on a tie the earlier mode
                // in the list wins.
                if (count > keptOfTile)
                {
                    keptOfTile = count;
                    toggle = mode;
                }
            }

            // When no mode found points, nothing is chosen and the next tile tries every mode
            // again.
            if (toggle is { } found)
                Add(found.Item1 ? inCloudFrame! : asIs!, found.Item2 ? toModel : null, tile, tileEnd, xs, ys, zs);
        }
    }

    /// <summary>The points of the cloud inside one tile, or <c>null</c> when reading failed.</summary>
    private static List<CloudPoint>? GetPoints(PointCloudInstance cloud,
        XYZ tileMin, XYZ tileMax, Transform? toCloud, double averageDistance, ReadStats stats)
    {
        try
        {
            using PointCloudFilter filter = PointCloudFilterFactory.CreateMultiPlaneFilter(
                BoxPlanes(tileMin, tileMax, toCloud));
            List<CloudPoint> points = cloud.GetPoints(filter, averageDistance, MaxPerCall).ToList();
            stats.Returned += points.Count;
            return points;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { stats.Error = ex.Message; }
        catch (System.InvalidOperationException ex) { stats.Error = ex.Message; }
        // Only the latest message is kept in the stats, and the caller treats null as no points
        // from this tile.
        return null;
    }

    /// <summary>How many of the points are inside the box, once they are put into the model.</summary>
    private static int CountInside(List<CloudPoint> points, Transform? toModel, XYZ min, XYZ max)
    {
        int count = 0;

        foreach (CloudPoint point in points)
        {
            // Points are checked against the tile in model coordinates, so a mode that puts them
            // in the wrong place counts few.
            if (Inside(ToModel(point, toModel), min, max))
                count++;
        }

        return count;
    }

    /// <summary>Adds the points that are inside the box, in model coordinates, onto the lists.</summary>
    private static void Add(List<CloudPoint> points, Transform? toModel, XYZ min, XYZ max,
        List<double> xs, List<double> ys, List<double> zs)
    {
        foreach (CloudPoint point in points)
        {
            XYZ position = ToModel(point, toModel);

            if (Inside(position, min, max))
            {
                xs.Add(position.X);
                ys.Add(position.Y);
                zs.Add(position.Z);
            }
        }
    }

    private static XYZ ToModel(CloudPoint point, Transform? toModel)
    {
        var position = new XYZ(point.X, point.Y, point.Z);
        // With no transform the point's own coordinates are taken as model coordinates.
        return toModel is not null ? toModel.OfPoint(position) : position;
    }

    /// <summary>
    /// Both ends are included, so a point on the line between two tiles is added by each of them.
    /// </summary>
    private static bool Inside(XYZ p, XYZ min, XYZ max)
        => p.X >= min.X && p.X <= max.X
           && p.Y >= min.Y && p.Y <= max.Y
           && p.Z >= min.Z && p.Z <= max.Z;

    /// <summary>The six planes of the box, facing inwards, in the cloud's frame when one is given.</summary>
    private static IList<Plane> BoxPlanes(XYZ min, XYZ max, Transform? toCloud)
        => new System.ValueTuple<XYZ, XYZ>[]
            {
                (XYZ.BasisX, min), (-XYZ.BasisX, max),
                (XYZ.BasisY, min), (-XYZ.BasisY, max),
                (XYZ.BasisZ, min), (-XYZ.BasisZ, max),
            }
            .Select(p => toCloud is null
                ? Plane.CreateByNormalAndOrigin(p.Item1, p.Item2)
                : Plane.CreateByNormalAndOrigin(toCloud.OfVector(p.Item1), toCloud.OfPoint(p.Item2)))
            .ToList();
}
