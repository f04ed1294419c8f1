namespace FitMember.Core;

/// <summary>
/// Fits a member axis to a point cloud from a chord picked along it: the chord gives the
/// ends, the cloud gives the tilt and the cross-section points of the member.
/// </summary>
internal static class AxisFitter
{
    /// <summary>Half-size, in mm, of the cross-section window kept around the axis.</summary>
    public const double WindowRadius = 700.0;

    /// <summary>The outline used when the cloud behind the chord fills the default window.</summary>
    public const double LargeWindowRadius = 1500.0;

    /// <summary>mm from the window edge within which a point counts as reaching it.</summary>
    private const double EdgeMargin = 30.0;

    /// <summary>Share of member points that must reach the window edge for the member to count.</summary>
    private const double EdgeShare = 0.01;

    /// <summary>Shortest chord, in mm, that is fitted.</summary>
    public const double MinimumLength = 200.0;

    /// <summary>
    /// At most about this many samples are scored per trial tilt; larger clouds are thinned by a
    /// stride.
    /// </summary>
    private const int MaxSearchPoints = 30000;
    /// <summary>
    /// Edge, in mm, of the square cross-section cells used to find the member's own points.
    /// </summary>
    private const double PersistCell = 8.0;
    /// <summary>
    /// Share of the bands along the member that a cell must fill to count as part of it.
    /// </summary>
    private const double PersistRatio = 0.3;

    /// <summary>Cells within this many cells of each other belong to one component.</summary>
    private const int ComponentGap = 10;

    /// <summary>
    /// A flange piece may lie at most this share of the member's own extent away from it.
    /// </summary>
    private const double BridgeRatio = 0.75;
    /// <summary>
    /// mm cap on both the tilt turn over the length and the gap bridged to a flange piece.
    /// </summary>
    private const double MaxBridge = 500.0;
    /// <summary>
    /// A flange piece must span at least this share of the member's body width.
    /// </summary>
    private const double FlangeRatio = 0.3;
    /// <summary>
    /// The member's end may be at most this share of the flange piece's span wide.
    /// </summary>
    private const double WebRatio = 0.2;

    /// <summary>Whether enough of the member's points reach the edge of the window: a member
    /// clipped to the small default window may fill it from edge to edge.</summary>
    public static bool ReachesWindow(MemberAxis axis, double windowRadius)
    {
        // With no points there is no edge to reach, and the share test below would pass on zero.
        if (axis.Points.Count == 0)
        {
            return false;
        }
        var reaching = axis.Points.Count(point =>
            Math.Abs(point.X) >= windowRadius - EdgeMargin
            || Math.Abs(point.Y) >= windowRadius - EdgeMargin);
        // For example, 2,000 points need 20 of them within 30 mm of the window edge.
        return reaching >= EdgeShare * axis.Points.Count;
    }

    /// <summary>
    /// Returns null when the chord is shorter than MinimumLength or no member points survive.
    /// </summary>
    public static MemberAxis? Fit(
        IReadOnlyList<Point3> cloud, Point3 first, Point3 second,
        IEnumerable<Point3> planDirections, double windowRadius = WindowRadius,
        double persistLength = double.PositiveInfinity, bool bridgeFlanges = false)
    {
        double chordLength = (second - first).Length;
        if (chordLength < MinimumLength)
        {
            return null;
        }
        // The second pick sets the forward sense, so the axis runs from the first pick to the
        // second.
        Point3 direction = (second - first).Normalized();
        Basis(direction, out Point3 u, out Point3 v);
        Point3 middle = (first + second) * 0.5;
        var (tiltU, tiltV) = FindTilt(cloud, middle, direction, u, v, chordLength, windowRadius);
        // The tilt is a small shear of the chord direction, renormalised; a zero tilt keeps the
        // chord.
        Point3 axisDirection = (direction + u * tiltU + v * tiltV).Normalized();
        Basis(axisDirection, out Point3 axisU, out Point3 axisV);

        // The axis runs through the line the designer picked, and ends where the member does.
        double chordStart = (first - middle).Dot(axisDirection);
        // Projects both picks onto the tilted axis, so the length is that of the chord along the
        // axis.
        double length = (second - middle).Dot(axisDirection) - chordStart;
        Point3 origin = middle + axisDirection * chordStart;

        var kept = new List<SectionPoint>();
        foreach (Point3 point in cloud)
        {
            Point3 delta = point - origin;
            double along = delta.Dot(axisDirection);
            double sectionX = delta.Dot(axisU);
            double sectionY = delta.Dot(axisV);
            // Keeps only points between the two ends and inside the square window across the axis.
            if (along >= 0 && along <= length && Math.Abs(sectionX) <= windowRadius
                && Math.Abs(sectionY) <= windowRadius)
            {
                kept.Add(new SectionPoint(sectionX, sectionY, along));
            }
        }
        // The picks in the section frame, used to choose which component of the cloud is the
        // member.
        var chord1 = new Point2((first - origin).Dot(axisU), (first - origin).Dot(axisV));
        var chord2 = new Point2((second - origin).Dot(axisU), (second - origin).Dot(axisV));
        List<SectionPoint> member = KeepMember(kept, length, chord1, chord2, persistLength, bridgeFlanges, windowRadius);
        if (member.Count == 0)
        {
            return null;
        }
        return new MemberAxis(
            origin, axisDirection, axisU, axisV, length, member,
            AxisSnapper.Snap(axisDirection, length, planDirections));
    }

    /// <summary>Two unit vectors spanning the plane perpendicular to a forward direction.</summary>
    private static void Basis(Point3 direction, out Point3 u, out Point3 v)
    {
        var seed = new Point3(0, 0, 1);
        Point3 cross = seed.Cross(direction);
        // For a near-vertical direction the cross with Z vanishes, so X is projected off the
        // direction instead.
        u = cross.Length < 0.01
            ? (new Point3(1, 0, 0) - direction * direction.X).Normalized()
            : cross.Normalized();
        // Both inputs are unit and perpendicular, so v is unit without normalising.
        v = direction.Cross(u);
    }

    /// <summary>
    /// Finds the tilt that packs the cloud around the chord into the fewest cross-section
    /// cells: a member seen along its true axis is most compact. Tilts are capped so a slice
    /// of unrelated structure cannot skew it.
    /// </summary>
    private static (double U, double V) FindTilt(
        IReadOnlyList<Point3> cloud, Point3 middle, Point3 direction,
        Point3 u, Point3 v, double length, double windowRadius)
    {
        double half = length / 2.0;
        var samples = new List<(double U, double V, double Along)>();
        foreach (Point3 point in cloud)
        {
            Point3 delta = point - middle;
            double along = delta.Dot(direction);
            // Drops the last 5% at each end, where the member may meet other structure.
            if (Math.Abs(along) > half * 0.95)
            {
                continue;
            }
            double du = delta.Dot(u);
            double dv = delta.Dot(v);
            // Keeps a disc of radius window times root two, the corners of the square window.
            if (du * du + dv * dv > windowRadius * windowRadius * 2)
            {
                continue;
            }
            samples.Add((du, dv, along));
        }
        // Too few samples give no reliable shape, so the chord is kept as picked.
        if (samples.Count < 50)
        {
            return (0, 0);
        }

        // The tilt is capped so the member turns by at most MaxBridge mm over its length.
        double limit = Math.Min(0.25, MaxBridge / length);
        // For example, 90,000 samples give stride 3, scoring 30,000 of them.
        int stride = Math.Max(1, samples.Count / MaxSearchPoints);

        // A turn costs 2% of the area per tilt limit, so only a real gain moves it off straight.
        double StableArea(double a, double b, double cell)
        {
            // At the tilt limit on both axes the area is raised by 4%.
            double penalty = 1.0 + 0.02 * (Math.Abs(a) + Math.Abs(b)) / limit;
            return Occupied(samples, stride, a, b, cell) * penalty;
        }

        var best = (0.0, 0.0);
        // Coarse search of 9 by 9 steps over the full limit, then refined around the best.
        double step = limit / 4;
        int reach = 4;
        while (true)
        {
            // Cells grow with the step so that a tilt step moves a point about one cell at the
            // ends.
            double cell = Math.Max(5.0, step * length * 0.5);
            var center = best;
            double bestArea = double.MaxValue;
            for (int m = -reach; m <= reach; m++)
            {
                for (int n = -reach; n <= reach; n++)
                {
                    double a = center.Item1 + m * step;
                    double b = center.Item2 + n * step;
                    double area = StableArea(a, b, cell);
                    if (area < bestArea)
                    {
                        bestArea = area;
                        best = (a, b);
                    }
                }
            }
            // Stops once one step turns the member by under 1.5 mm over its length.
            if (step * length < 1.5)
            {
                return best;
            }
            step /= 2;
            // Each refinement halves the step and searches 5 by 5 around the best so far.
            reach = 2;
        }
    }

    /// <summary>Number of cross-section cells the samples fill when sheared by a tilt.</summary>
    private static int Occupied(
        List<(double U, double V, double Along)> samples, int stride, double a, double b, double cell)
    {
        var filled = new HashSet<long>();
        for (int i = 0; i < samples.Count; i += stride)
        {
            (double u, double v, double along) = samples[i];
            // Shearing by the tilt times the distance along undoes a tilted axis; a true axis
            // stacks points into few cells.
            long cu = (long)Math.Floor((u - a * along) / cell);
            long cv = (long)Math.Floor((v - b * along) / cell);
            // Packs the cell pair into one key; distinct cells can share a key only for very large
            // indices.
            filled.Add(cu * 1000003 + cv);
        }
        return filled.Count;
    }

    /// <summary>
    /// Keeps the connected band of cells along the member that lies nearest the chord ends;
    /// everything else in the window belongs to another structure. Flange pieces may be
    /// joined to it when asked.
    /// </summary>
    private static List<SectionPoint> KeepMember(
        List<SectionPoint> points, double length, Point2 first, Point2 second,
        double persistLength, bool bridgeFlanges, double windowRadius)
    {
        // 6 to 40 bands, one per MinimumLength, so every band fits one bit of a ulong.
        int bands = Math.Max(6, Math.Min(40, (int)(length / MinimumLength)));
        var bandMasks = new Dictionary<(int, int), ulong>();
        foreach (SectionPoint point in points)
        {
            var cell = Cell(point.X, point.Y);
            // The clamp puts a point lying exactly at the far end into the last band.
            int band = Math.Min(bands - 1, (int)(point.T / length * bands));
            // Records which bands along the member each cross-section cell has points in.
            bandMasks[cell] = bandMasks.GetValueOrDefault(cell) | (1UL << band);
        }
        // A cell counts when its points occupy enough bands along the member: a share of
        // them, or the persist length, whichever is fewer.
        int needed = Math.Max(
            1, (int)Math.Ceiling(Math.Min(bands * PersistRatio, persistLength / (length / bands))));
        // Cells met only in a few bands are clutter crossing the window, not the member running
        // through it.
        var components = Components(new HashSet<(int, int)>(
            bandMasks.Where(item => BitCount(item.Value) >= needed).Select(item => item.Key)));
        // The component nearest either chord end is the member.
        var member = components
            .OrderBy(cells => cells.Min(cell =>
                Math.Min(Distance((cell.Item1 + 0.5) * PersistCell, (cell.Item2 + 0.5) * PersistCell, first),
                         Distance((cell.Item1 + 0.5) * PersistCell, (cell.Item2 + 0.5) * PersistCell, second))))
            .FirstOrDefault() ?? [];
        // Joining flange pieces grows the chosen member set in place before the points are
        // filtered.
        if (bridgeFlanges)
        {
            BridgeFlanges(member, components, windowRadius);
        }

        // An empty member set keeps no points, and Fit then returns null.
        var kept = new List<SectionPoint>();
        foreach (SectionPoint point in points)
        {
            if (member.Contains(Cell(point.X, point.Y)))
            {
                kept.Add(point);
            }
        }
        return kept;
    }

    private static (int, int) Cell(double x, double y)
        => ((int)Math.Floor(x / PersistCell), (int)Math.Floor(y / PersistCell));

    private static int BitCount(ulong value)
    {
        int count = 0;
        // Clears the lowest set bit each round, so the loop runs once per set bit.
        for (; value != 0; value &= value - 1)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Unions the member with components lying beyond either end of its cross-section that
    /// are wide and short like a flange, where the member's end meets them within their width.
    /// </summary>
    private static void BridgeFlanges(
        HashSet<(int, int)> member, List<HashSet<(int, int)>> components, double windowRadius)
    {
        // The member itself is a component too and is left out by reference.
        var loose = components.Where(cells => cells != member).ToList();
        bool grew = true;
        // Repeats until nothing joins, since a joined piece changes the member's extent for the
        // rest.
        while (grew)
        {
            grew = false;
            foreach (HashSet<(int, int)> cells in loose.ToList())
            {
                if (Bridges(member, cells, vertical: true, windowRadius)
                    || Bridges(member, cells, vertical: false, windowRadius))
                {
                    member.UnionWith(cells);
                    loose.Remove(cells);
                    grew = true;
                }
            }
        }
    }

    private static bool Bridges(
        HashSet<(int, int)> member, HashSet<(int, int)> other, bool vertical, double windowRadius)
    {
        // Vertical tests pieces above or below the member; horizontal tests those to its sides.
        int Along((int, int) cell) => vertical ? cell.Item2 : cell.Item1;
        int Across((int, int) cell) => vertical ? cell.Item1 : cell.Item2;
        int memberLow = member.Min(Along), memberHigh = member.Max(Along);
        int otherLow = other.Min(Along), otherHigh = other.Max(Along);
        int otherAcrossLow = other.Min(Across), otherAcrossHigh = other.Max(Across);
        int length = memberHigh - memberLow + 1;
        int width = otherHigh - otherLow + 1;
        int thickness = otherAcrossHigh - otherAcrossLow + 1;
        int body = BodyWidth(member, Along, Across, windowRadius);

        bool below = otherHigh < memberLow;
        // A piece overlapping the member along this axis cannot sit beyond its end.
        if (!below && otherLow <= memberHigh)
        {
            return false;
        }
        int gap = below ? memberLow - otherHigh : otherLow - memberHigh;
        // At least 10 cells, at most MaxBridge mm, otherwise three quarters of the member's
        // extent.
        double bandLimit = Math.Max(10, Math.Min(MaxBridge / PersistCell, BridgeRatio * length));
        // The other piece must be at least twice as wide across as it is long, and span a
        // fair share of the member's body.
        if (gap > bandLimit || width * 2 > thickness || thickness < FlangeRatio * body)
        {
            return false;
        }
        // The member's end is its last 5% of cells along, at least two cells deep.
        int band = Math.Max(2, (int)Math.Ceiling(0.05 * length));
        List<int> edge = member.Where(cell => below ? Along(cell) < memberLow + band : Along(cell) > memberHigh - band)
            .Select(Across).ToList();
        int edgeLow = edge.Min(), edgeHigh = edge.Max();
        // The end must be narrow against the piece and lie within its span, like a web meeting a
        // flange.
        return edgeHigh - edgeLow + 1 <= WebRatio * thickness
            && edgeLow >= otherAcrossLow && edgeHigh <= otherAcrossHigh;
    }

    /// <summary>Width of the solid band within the member cells, ignoring cells lying on the
    /// window edge: that is a neighbour cut off by the clip, not surface detail.</summary>
    private static int BodyWidth(
        HashSet<(int, int)> member, Func<(int, int), int> along,
        Func<(int, int), int> across, double windowRadius)
    {
        double limit = windowRadius - EdgeMargin;
        // A cell touches when it reaches within EdgeMargin of the window edge on either side.
        bool Touches(int k) => (k + 1) * PersistCell >= limit || k * PersistCell <= -limit;
        var touching = new HashSet<int>(
            member.Where(cell => Touches(cell.Item1) || Touches(cell.Item2)).Select(along));
        // Rows holding an edge cell are dropped whole so a clipped neighbour does not widen the
        // body.
        List<int> interior = member.Where(cell => !touching.Contains(along(cell))).Select(across).ToList();
        if (interior.Count > 0)
        {
            return interior.Max() - interior.Min() + 1;
        }
        // When every row touches the edge, the whole extent is used.
        return member.Max(across) - member.Min(across) + 1;
    }

    /// <summary>Groups cells lying within <see cref="ComponentGap"/> cells of each other.</summary>
    private static List<HashSet<(int, int)>> Components(HashSet<(int, int)> cells)
    {
        var remaining = new HashSet<(int, int)>(cells);
        var components = new List<HashSet<(int, int)>>();
        while (remaining.Count > 0)
        {
            (int, int) seed = remaining.First();
            remaining.Remove(seed);
            var component = new HashSet<(int, int)> { seed };
            var queue = new Queue<(int, int)>();
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                (int i, int j) = queue.Dequeue();
                // Cells within the bridging gap of each other form one piece of the member.
                for (int di = -ComponentGap; di <= ComponentGap; di++)
                {
                    for (int dj = -ComponentGap; dj <= ComponentGap; dj++)
                    {
                        // Remove succeeds only once per cell, so each cell joins one component and
                        // is queued once.
                        if (remaining.Remove((i + di, j + dj)))
                        {
                            component.Add((i + di, j + dj));
                            queue.Enqueue((i + di, j + dj));
                        }
                    }
                }
            }
            components.Add(component);
        }
        return components;
    }

    private static double Distance(double x, double y, Point2 point)
    {
        double dx = x - point.X;
        double dy = y - point.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
