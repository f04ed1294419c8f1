using System.Collections;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace SurfaceToPointCloud;

using SurfaceToPointCloud.Core;

/// <summary>Settings for fitting a surface to the points, lengths in feet.</summary>
internal sealed class FitOptions
{
    /// <summary>How close to the points is wanted, in feet (20 mm).</summary>
    public double Tolerance { get; set; } = 20 / 304.8;

    /// <summary>The smallest spacing, in feet (500 mm).</summary>
    public double MinSpacing { get; set; } = 500 / 304.8;

    /// <summary>The largest spacing, in feet (5 m).</summary>
    public double MaxSpacing { get; set; } = 5000 / 304.8;

    /// <summary>How far to search, in feet (1 m).</summary>
    public double SearchDistance { get; set; } = 1000 / 304.8;

    /// <summary>The most points there are going to be.</summary>
    public int MaxPoints { get; set; } = 2500;

    /// <summary>Whether the new points are added to the existing ones.</summary>
    public bool AddPointsToExisting { get; set; } = true;

    /// <summary>1500 mm, in feet.</summary>
    public double ObjectRadius => 1500 / 304.8;

    /// <summary>200 mm, in feet.</summary>
    public double ObjectHeight => 200 / 304.8;

    /// <summary>10 mm, in feet.</summary>
    public double EdgeFallbackInset => 10 / 304.8;

    /// <summary>A quarter of the smallest spacing, kept between 75 mm and 300 mm, in feet.</summary>
    public double SampleRadius => System.Math.Min(300 / 304.8, System.Math.Max(75 / 304.8, MinSpacing / 4));

    /// <summary>40 mm, in feet.</summary>
    public double Band => 40 / 304.8;

    /// <summary>How few points a sample needs.</summary>
    public int MinPointsPerSample => 5;

    /// <summary>
    /// How far apart the points are read, in feet: a quarter of the sample radius, kept
    /// between 10 mm and 50 mm.
    /// </summary>
    public double ReadSpacing => System.Math.Min(50 / 304.8, System.Math.Max(10 / 304.8, SampleRadius / 4));

    /// <summary>Three times the largest spacing, in feet.</summary>
    public double InterpolationDistance => 3 * MaxSpacing;

    /// <summary>A fifth of the smallest spacing, at most a quarter of a foot.</summary>
    public double EdgeInset => System.Math.Min(MinSpacing * 0.2, 0.25);
}

/// <summary>What one surface's run turned out to be like.</summary>
internal sealed class FitResult
{
    public FitResult(Autodesk.Revit.DB.Element element)
    {
        Element = element;
    }

    public Autodesk.Revit.DB.Element Element { get; }
    public int PointsSet { get; set; }
    public int PointsAdded { get; set; }

    /// <summary>Points added along the edge.</summary>
    public int EdgePointsAdded { get; set; }

    /// <summary>Edge points that were left out.</summary>
    public int EdgePointsRefused { get; set; }

    /// <summary>Corners that were kept as they were.</summary>
    public int CornersKept { get; set; }

    /// <summary>The most that one point was lowered.</summary>
    public double MaxDrop { get; set; }

    /// <summary>Whether anything in it is meant to be read by a person.</summary>
    public bool IsNoteworthy =>
        Failure is not null || LimitReached || Unchanged > 0 || EdgePointsRefused > 0 || CornersKept > 0;

    public int Interpolated { get; set; }
    public int Unchanged { get; set; }
    public bool LimitReached { get; set; }
    public string? Failure { get; set; }
}

/// <summary>Fits floors, roofs, toposolids and topography surfaces to the
/// ground read from point clouds.</summary>
internal static class SurfaceFitter
{
    /// <summary>Floors, roofs, topography surfaces and toposolids.</summary>
    public static bool IsSupported(Element element) =>
        element is Floor or RoofBase or TopographySurface || IsToposolid(element);

    private static bool IsToposolid(Element element) => element is Toposolid;

    /// <summary>Reads the points that form the ground.</summary>
    public static GroundSurface ReadGround(IList<PointCloudInstance> clouds, Element element, FitOptions options, ReadStats stats, Progress progress)
    {
        // The search box is widened in plan by the larger of the sample and object radii, and
        // vertically by the search distance, so that samples near the edges still find ground.
        var box = element.get_BoundingBox(null);
        var radius = options.SampleRadius;
        var span = Math.Max(radius, options.ObjectRadius);
        // Reading is reported over the first 40 percent of the progress bar.
        var min = new XYZ(box.Min.X - span, box.Min.Y - span, box.Min.Z - options.SearchDistance);
        var max = new XYZ(box.Max.X + span, box.Max.Y + span, box.Max.Z + options.SearchDistance);

        var xs = new List<double>();
        var ys = new List<double>();
        var zs = new List<double>();
        PointCloudReader.Read(clouds, min, max, options.ReadSpacing, xs, ys, zs, stats, progress.Range("Reading points", 0, 0.4));
        return new GroundSurface(xs, ys, zs, radius);
    }

    /// <summary>The ground height at a position, read from the points.</summary>
    private static Func<double, double, double> HeightOf(GroundSurface ground, FitOptions options) =>
        (x, y) => ground.Ground(x, y, options.SampleRadius, options.Band, options.MinPointsPerSample, options.ObjectRadius, options.ObjectHeight);

    /// <summary>Drops the grid positions too near a point already on the body.</summary>
    private static List<KeyValuePair<double, double>> AwayFrom(List<KeyValuePair<double, double>> grid, IList<XYZ> existing, double distance)
    {
        var away = distance * distance;
        // For every grid position, this compares the squared distance against each existing point,
        // so the cost grows with the grid size times the number of existing points.
        return grid
            .Where(p => existing.All(e => (e.X - p.Key) * (e.X - p.Key) + (e.Y - p.Value) * (e.Y - p.Value) >= away))
            .ToList();
    }

    /// <summary>Why no points came back.</summary>
    public static string NoPointsReason(ReadStats stats) =>
        stats.Returned == 0
            ? stats.Error == null ? "No points were found around it yet it is modelled from the images." : "The attached RCS file could not be read (" + stats.Error + ")."
            : $"{stats.Returned} points were found, all outside the surface's boundary.";

    /// <summary>Floors, roofs and toposolids. Unless the shape was already
    /// edited by hand (or adding to it is asked for), points are added across
    /// the footprint and along its outline; then every point's elevation is
    /// set to the ground.</summary>
    public static void FitSlab(Document document, Element element, GroundSurface ground, FitOptions options, FitResult result, Progress progress)
    {
        SlabShapeEditor? editor = Editor(element);
        if (editor == null)
        {
            result.Failure = "The body could not be edited.";
            return;
        }
        try
        {
            // Enabling the editor can throw for bodies this tool will not change. That is reported
            // as a failure rather than being allowed to propagate.
            if (!editor.IsEnabled) editor.Enable();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            result.Failure = "The body is shared with another element in a way this tool will not change.";
            return;
        }

        var height = HeightOf(ground, options);
        // Interior vertices mean the shape has been edited before, which decides whether points
        // are added and is passed on to AdaptiveGrid.
        var edited = Vertices(editor).Any(v => v.VertexType == SlabShapeVertexType.Interior);
        if (!edited || options.AddPointsToExisting)
        {
            var footprint = TopFootprint.Of(element);
            if (footprint.IsEmpty)
            {
                result.Failure = "The footprint could not be read, so the fitted surface has nothing to conform to.";
                return;
            }
            var box = element.get_BoundingBox(null);
            var inset = options.EdgeInset;
            var existing = Vertices(editor).Select(v => v.Position).ToList();
            // Edge heights are sampled inward from the outline, in the same way as in
            // SetElevations.
            var edges = EdgePoints(footprint, (x, y) => { var (a, b) = footprint.InwardSample(x, y, options.SampleRadius); return height(a, b); }, options, existing);
            progress.Report("Choosing where points are needed", 0.4);
            var cloud = AdaptiveGrid.Build(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y,
                                           (x, y) => footprint.Contains(x, y) && footprint.Contains(x - inset, y) && footprint.Contains(x + inset, y) && footprint.Contains(x, y - inset) && footprint.Contains(x, y + inset),
                                           height,
                                           options.MaxSpacing, options.MinSpacing, options.Tolerance, options.MaxPoints, edited, out var limited);
            // Grid positions closer than half the minimum spacing to a vertex already on the body
            // are dropped.
            cloud = AwayFrom(cloud, existing, options.MinSpacing / 2);
            result.LimitReached = limited;

            if (cloud.Count > 0)
            {
                progress.Report("Adding points", 0.5);
                // New grid points start at the footprint's own height, not at the ground. The
                // elevations are set afterwards in SetElevations.
                result.PointsAdded = AddPoints(editor, cloud.Select(p => new XYZ(p.Key, p.Value, footprint.HeightAt(p.Key, p.Value, box.Max.Z))).ToList());
                // The body is regenerated here so that the edge points added next see the vertices
                // just added.
                document.Regenerate();
            }

            var report = progress.Range("Placing points on the boundary", 0.55, 0.65);
            var done = 0;
            foreach (var edge in edges)
            {
                report((double)done++ / edges.Count);
                var outside = edge.Point + edge.Outward * options.EdgeFallbackInset;
                // If the editor refuses the point on the outline, one more try is made a short way
                // along the outward direction, at the footprint's height there.
                if (AddPoint(editor, edge.Point) || AddPoint(editor, new XYZ(outside.X, outside.Y, footprint.HeightAt(outside.X, outside.Y, edge.Point.Z))))
                {
                    result.PointsAdded++;
                    result.EdgePointsAdded++;
                }
                else result.EdgePointsRefused++;
            }
            if (edges.Count > 0) document.Regenerate();
        }

        SetElevations(document, element, height, options, result, progress);
    }

    /// <summary>Sets the Z of every vertex of the body, filling the missing
    /// ones by interpolation and verifying that each one was applied. A
    /// toposolid's points are removed and added back at their elevations; on
    /// other bodies each vertex is moved by its offset.</summary>
    private static void SetElevations(Document document, Element element, Func<double, double, double> height, FitOptions options, FitResult result, Progress progress)
    {
        var editor = Editor(element)!;
        var before = Vertices(editor).ToList();
        if (before.Count == 0)
        {
            result.Failure = "The body has no points to adjust.";
            return;
        }
        var footprint = TopFootprint.Of(element);
        var xs = before.Select(v => v.Position.X).ToList();
        var ys = before.Select(v => v.Position.Y).ToList();
        var targets = before.Select(v =>
        {
            // With a readable footprint, the ground is sampled at a point moved inward by up to
            // the sample radius, so a vertex on the outline is not read from ground outside the
            // element.
            var (x, y) = footprint.IsEmpty ? (v.Position.X, v.Position.Y) : footprint.InwardSample(v.Position.X, v.Position.Y, options.SampleRadius);
            return height(x, y);
        }).ToArray();
        // This count is taken before FillMissing overwrites some NaN values, so subtracting the
        // number interpolated leaves the points that stay unchanged.
        var unchanged = targets.Count(double.IsNaN);
        result.Interpolated = Interpolation.FillMissing(xs, ys, targets, options.InterpolationDistance);
        result.Unchanged = unchanged - result.Interpolated;
        if (targets.All(double.IsNaN))
        {
            result.Failure = "No point could be placed on the surface.";
            return;
        }

        var original = before.Select(v => v.Position.Z).ToArray();
        // A target still NaN after interpolation falls back to the vertex's own Z, so Apply and
        // ReAdd never receive NaN here.
        for (var i = 0; i < targets.Length; i++) targets[i] = double.IsNaN(targets[i]) ? original[i] : targets[i];
        // The deepest downward move, floored at zero: original Z values 10 and 12 with targets 9.5
        // and 12.4 give max(0.5, -0.4) = 0.5.
        result.MaxDrop = Math.Max(0, original.Select((z, i) => z - targets[i]).Max());
        if (IsToposolid(element))
        {
            // The toposolid's vertices are deleted and added back at their targets instead of
            // being moved by an offset.
            ReAdd(document, element, xs, ys, targets, progress.Range("Setting the elevations", 0.65, 1.0));
            // Corners that kept their own elevation are left out of the check.
            var vertices = Index(Editor(element)!);
            // A corner whose Z still differs from its target by more than 0.001 after the re-add
            // has its target set to NaN, so the mismatch check skips it and it counts as kept.
            for (var i = 0; i < xs.Count; i++)
            {
                var v = Lookup(vertices, xs[i], ys[i]);
                if (v != null && v.VertexType == SlabShapeVertexType.Corner && Math.Abs(v.Position.Z - targets[i]) > 0.001)
                {
                    targets[i] = double.NaN;
                    result.CornersKept++;
                }
            }
        }
        else
        {
            // A zero change first, then a regenerate; the offsets are then
            // measured from the regenerated heights.
            Apply(editor, xs, ys, i => 0, progress.Range("Adding the remaining points", 0.65, 0.8));
            document.Regenerate();
            editor = Editor(element)!;
            var reset = Index(editor);
            // Vertices are looked up again by their plan position because the regenerate can
            // replace the vertex objects, and a position missing after it gives NaN, which Apply
            // then skips.
            var bases = xs.Select((x, i) => Lookup(reset, x, ys[i])?.Position.Z ?? double.NaN).ToArray();
            Apply(editor, xs, ys, i => targets[i] - bases[i], progress.Range("Setting the elevations", 0.8, 1.0));
            document.Regenerate();
        }

        var (mismatched, worst) = Mismatch(Editor(element)!, xs, ys, targets);
        if (mismatched > 0)
        {
            result.Failure = $"The SlabShapeEditor accepted {mismatched} of the changes and silently ignored the rest, with the largest difference {worst * 304.8:0.#} mm. The body was left as it was; see design Section 12.2.";
            return;
        }
        result.PointsSet = before.Count - result.Unchanged - result.CornersKept;
    }

    /// <summary>Deletes each point and adds them all back at their target
    /// elevations.</summary>
    private static void ReAdd(Document document, Element element, List<double> xs, List<double> ys, double[] targets, Action<double> report)
    {
        var added = new List<XYZ>();
        for (var i = 0; i < xs.Count; i++)
        {
            report((double)i / xs.Count);
            var editor = Editor(element)!;
            var vertex = Find(editor, xs[i], ys[i]);
            // A vertex that cannot be found within the tolerance is skipped, so it is neither
            // deleted nor added back.
            if (vertex == null) continue;
            try
            {
                // A vertex is queued for re-adding only after its delete succeeds. A vertex that
                // could not be deleted keeps its old elevation.
                editor.DeletePoint(vertex);
                added.Add(new XYZ(xs[i], ys[i], targets[i]));
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
        if (added.Count > 0)
        {
            // The body is regenerated between the deletes and the adds so that the new points go
            // onto the updated shape.
            document.Regenerate();
            AddPoints(Editor(element)!, added);
            document.Regenerate();
        }
    }

    /// <summary>Moves each vertex found at the given positions by its offset.</summary>
    private static void Apply(SlabShapeEditor editor, List<double> xs, List<double> ys, Func<int, double> offset, Action<double> report)
    {
        var vertices = Index(editor);
        for (var i = 0; i < xs.Count; i++)
        {
            report((double)i / xs.Count);
            var vertex = Lookup(vertices, xs[i], ys[i]);
            var z = offset(i);
            if (vertex != null && !double.IsNaN(z)) editor.ModifySubElement(vertex, z);
        }
    }

    /// <summary>Vertices whose applied Z is not the one queued, and the
    /// largest such difference, in feet.</summary>
    private static (int count, double worst) Mismatch(SlabShapeEditor editor, List<double> xs, List<double> ys, double[] targets)
    {
        var vertices = Index(editor);
        var count = 0;
        var worst = 0.0;
        for (var i = 0; i < xs.Count; i++)
        {
            var vertex = Lookup(vertices, xs[i], ys[i]);
            if (vertex == null || double.IsNaN(targets[i])) continue;
            var diff = Math.Abs(vertex.Position.Z - targets[i]);
            // Differences up to 0.001 are accepted, the same threshold used for corners kept.
            if (diff > 0.001) { count++; worst = Math.Max(worst, diff); }
        }
        return (count, worst);
    }

    private static Dictionary<(long, long), SlabShapeVertex> Index(SlabShapeEditor editor)
    {
        var index = new Dictionary<(long, long), SlabShapeVertex>();
        // When two vertices round to the same key, the later one replaces the earlier.
        foreach (var v in Vertices(editor)) index[Key(v.Position.X, v.Position.Y)] = v;
        return index;
    }

    /// <summary>Exact key first; otherwise the nearest vertex within a small
    /// tolerance.</summary>
    private static SlabShapeVertex? Lookup(Dictionary<(long, long), SlabShapeVertex> index, double x, double y)
    {
        // When the exact key misses, for instance because a position rounds across a key boundary,
        // the lookup falls back to the closest vertex whose summed X and Y distance is below
        // 0.0001. If none is that close it returns null.
        if (index.TryGetValue(Key(x, y), out var hit)) return hit;
        SlabShapeVertex? best = null;
        var bestDist = 0.0001;
        foreach (var v in index.Values)
        {
            var d = Math.Abs(v.Position.X - x) + Math.Abs(v.Position.Y - y);
            if (d < bestDist) { bestDist = d; best = v; }
        }
        return best;
    }

    /// <summary>
    /// Positions are rounded to 1e-5 of a unit. For example, x = 1.234567 gives the key 123457, so
    /// two positions that differ by less than about half that step share a key.
    /// </summary>
    private static (long, long) Key(double x, double y) => ((long)Math.Round(x * 100000), (long)Math.Round(y * 100000));

    private static SlabShapeVertex? Find(SlabShapeEditor editor, double x, double y)
    {
        SlabShapeVertex? best = null;
        var bestDistance = 0.0001;
        foreach (var vertex in Vertices(editor))
        {
            var d = Math.Abs(vertex.Position.X - x) + Math.Abs(vertex.Position.Y - y);
            if (d < bestDistance) { bestDistance = d; best = vertex; }
        }
        return best;
    }

    private static IEnumerable<SlabShapeVertex> Vertices(SlabShapeEditor editor) => editor.SlabShapeVertices.Cast<SlabShapeVertex>();

    private static SlabShapeEditor? Editor(Element element)
    {
        if (element is Floor floor) return floor.GetSlabShapeEditor();
        if (element is Toposolid toposolid) return toposolid.GetSlabShapeEditor();
        return (element as RoofBase)?.GetSlabShapeEditor();
    }

    /// <summary>Points along the footprint's outline, spaced to follow the
    /// ground, each with its outward direction; those near an
    /// <paramref name="existing"/> point are left out.</summary>
    private static List<(XYZ Point, XYZ Outward)> EdgePoints(TopFootprint footprint, Func<double, double, double> height, FitOptions options, IList<XYZ> existing)
    {
        var away = options.MinSpacing / 2;
        var points = new List<(XYZ, XYZ)>();

        foreach (var curve in footprint.Outline())
        {
            // Unbound curves have no length to split, so they are skipped.
            if (!curve.IsBound) continue;
            var distances = EdgeRefinement.Split(curve.Length, t => height(curve.Evaluate(t, true).X, curve.Evaluate(t, true).Y), options.MinSpacing, options.MaxSpacing, options.Tolerance);
            foreach (var distance in distances)
            {
                var p = curve.Evaluate(distance, true);
                if (existing.Any(e => (e.X - p.X) * (e.X - p.X) + (e.Y - p.Y) * (e.Y - p.Y) < away * away)) continue;
                var derivatives = curve.ComputeDerivatives(distance, true);
                var tangent = derivatives.BasisX;
                var normal = new XYZ(-tangent.Y, tangent.X, 0);
                // A degenerate tangent gives a zero normal, so the outward direction becomes zero
                // and the fallback point coincides with the edge point.
                normal = normal.GetLength() < 1e-9 ? XYZ.Zero : normal.Normalize();
                var other = p + normal * options.EdgeFallbackInset;
                // The normal is flipped when the probe point lands inside the footprint, so that
                // Outward points away from the element.
                var outward = footprint.Contains(other.X, other.Y) ? normal : -normal;
                points.Add((p, outward));
            }
        }
        return points;
    }

    /// <summary>Adds one point; false when the editor refuses it.</summary>
    private static bool AddPoint(SlabShapeEditor editor, XYZ point)
    {
        try { return editor.AddPoint(point) != null; }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return false; }
    }

    private static int AddPoints(SlabShapeEditor editor, IList<XYZ> points)
    {
        var before = Vertices(editor).Count();
        // If the batch add throws, each point is retried on its own so that one refused point does
        // not lose the rest. The count returned is the number of vertices actually gained.
        try { editor.AddPoints(points); }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            foreach (var point in points)
            {
                try { editor.AddPoints(new List<XYZ> { point }); } catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
        }
        return Vertices(editor).Count() - before;
    }

    /// <summary>A topography surface: the TopographyEditScope route.</summary>
    public static void FitToposurface(Document document, TopographySurface surface, GroundSurface ground, FitOptions options, FitResult result, IFailuresPreprocessor failures, Progress progress)
    {
        var height = HeightOf(ground, options);
        progress.Report("Choosing where points are needed", 0.4);
        var existing = surface.GetPoints().ToList();
        var cloud = new List<XYZ>();
        // A surface with interior points has been edited already; points are
        // then added only when asked for.
        var edited = surface.GetInteriorPoints().Count > 0;
        if (!edited || options.AddPointsToExisting)
        {
            var box = surface.get_BoundingBox(null);
            var inset = options.EdgeInset;
            var grid = AdaptiveGrid.Build(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y,
                                          (x, y) => surface.ContainsPoint(new XYZ(x, y, 0)) && surface.ContainsPoint(new XYZ(x - inset, y, 0)) && surface.ContainsPoint(new XYZ(x + inset, y, 0)) && surface.ContainsPoint(new XYZ(x, y - inset, 0)) && surface.ContainsPoint(new XYZ(x, y + inset, 0)),
                                          height, options.MaxSpacing, options.MinSpacing, options.Tolerance, options.MaxPoints, edited, out var limited);
            result.LimitReached = limited;
            // The grid points get Z = 0 as placeholders. Their real elevation comes from targets
            // when they are added.
            cloud = AwayFrom(grid, existing, options.MinSpacing / 2).Select(p => new XYZ(p.Key, p.Value, 0)).ToList();
        }
        // The indices below gridCount are the existing points followed by the grid points.
        // Anything after that is an edge point, which is how EdgePointsAdded is counted.
        var gridCount = existing.Count + cloud.Count;
        if (!edited || options.AddPointsToExisting) cloud.AddRange(ToposurfaceEdgePoints(surface, height, options, existing));
        progress.Report("Setting the elevations", 0.6);
        var xs = existing.Select(p => p.X).Concat(cloud.Select(p => p.X)).ToList();
        var ys = existing.Select(p => p.Y).Concat(cloud.Select(p => p.Y)).ToList();
        var targets = xs.Select((x, i) => height(x, ys[i])).ToArray();
        var unchanged = targets.Count(double.IsNaN);
        result.Interpolated = Interpolation.FillMissing(xs, ys, targets, options.InterpolationDistance);
        result.Unchanged = unchanged - result.Interpolated;
        if (targets.All(double.IsNaN))
        {
            result.Failure = "No point could be placed on the surface.";
            return;
        }

        // The points of a topography surface can only be changed inside an edit scope, with a
        // transaction opened within it.
        using var scope = new TopographyEditScope(document, "Conform Topography");
        scope.Start(surface.Id);
        using (var transaction = new Transaction(document, "Conform Topography"))
        {
            transaction.Start();
            var additions = new List<XYZ>();
            for (var i = 0; i < xs.Count; i++)
            {
                if (double.IsNaN(targets[i])) continue;
                // The first existing.Count entries of xs, ys and targets are the surface's own
                // points in the same order, so index i maps back to existing[i].
                if (i < existing.Count)
                {
                    // The elevation is changed only when it moves by more than 1e-6, but the point
                    // is counted as set either way.
                    if (Math.Abs(existing[i].Z - targets[i]) > 0.000001) surface.ChangePointElevation(existing[i], targets[i]);
                    result.PointsSet++;
                }
                else
                {
                    additions.Add(new XYZ(xs[i], ys[i], targets[i]));
                    if (i >= gridCount) result.EdgePointsAdded++;
                }
            }
            if (additions.Count > 0)
            {
                surface.AddPoints(additions);
                result.PointsAdded = additions.Count;
                result.PointsSet += additions.Count;
            }
            transaction.Commit();
        }
        // If the scope commit throws, the counts are reset to zero because none of the changes
        // remain.
        try { scope.Commit(failures); }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            result.Failure = "Revit did not open the MEP subregion for the edit. The elevations were cancelled with the scope.";
            result.PointsAdded = result.EdgePointsAdded = result.PointsSet = 0;
        }
    }

    /// <summary>Points along the boundary edges of the surface's mesh, spaced
    /// to follow the ground; those near an <paramref name="existing"/> point
    /// are left out.</summary>
    private static List<XYZ> ToposurfaceEdgePoints(TopographySurface surface, Func<double, double, double> height, FitOptions options, IList<XYZ> existing)
    {
        var triangles = new List<double[]>();
        var geometry = surface.get_Geometry(new Options());
        if (geometry != null)
        {
            foreach (var mesh in geometry.OfType<Mesh>())
            {
                for (var t = 0; t < mesh.NumTriangles; t++)
                {
                    var tri = mesh.get_Triangle(t);
                    var a = tri.get_Vertex(0);
                    var b = tri.get_Vertex(1);
                    var c = tri.get_Vertex(2);
                    // Only the plan coordinates of each triangle are passed on. MeshBoundary works
                    // in two dimensions.
                    triangles.Add(new[] { a.X, a.Y, b.X, b.Y, c.X, c.Y });
                }
            }
        }

        var points = new List<XYZ>();
        var away = options.MinSpacing / 2;
        using var edges = MeshBoundary.Edges(triangles).GetEnumerator();
        while (edges.MoveNext())
        {
            var edge = edges.Current;
            var dx = edge[2] - edge[0];
            var dy = edge[3] - edge[1];
            // Here the parameter t runs from 0 to 1 along the edge and is scaled by dx and dy. The
            // returned distances are used as fractions of the edge in the same way.
            var distances = EdgeRefinement.Split(Math.Sqrt(dx * dx + dy * dy), t => height(edge[0] + t * dx, edge[1] + t * dy), options.MinSpacing, options.MaxSpacing, options.Tolerance);
            foreach (var distance in distances)
            {
                var x = edge[0] + distance * dx;
                var y = edge[1] + distance * dy;
                if (existing.Any(e => (e.X - x) * (e.X - x) + (e.Y - y) * (e.Y - y) < away * away)) continue;
                points.Add(new XYZ(x, y, 0));
            }
        }
        return points;
    }
}
