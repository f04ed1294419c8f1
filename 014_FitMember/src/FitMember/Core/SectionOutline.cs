namespace FitMember.Core;

// Canonical section outlines, and distances from points to them.
internal static class SectionOutline
{
    // Build the section's outline from a fit. Undefined dimensions take typical
    // rolled-steel proportions.
    const int CircleSides = 64;

    public static List<Point2> Build(SectionShape shape, double height, double width,
        double? web, double? flange)
    {
        // b and w are half the height and width, so the outline is centred on the origin; a 300 by
        // 150 section spans x from -75 to 75 and y from -150 to 150.
        double b = height / 2, w = width / 2;
        // Without a measured web, a 150 wide section takes a 12 thick web (150 * 0.08), and never
        // less than 4.
        double t = web ?? Math.Max(4.0, width * 0.08);
        // Without a measured flange, a 300 high section takes an 18 thick flange (300 * 0.06), and
        // never less than 5.
        double f = flange ?? Math.Max(5.0, height * 0.06);
        switch (shape)
        {
            case SectionShape.Round:
                // A regular polygon of CircleSides corners with radius w; only the width sets a
                // round section's size and the height is not used.
                return Enumerable.Range(0, CircleSides)
                    .Select(i => new Point2(w, 0).Rotated(i * Math.PI * 2 / CircleSides)).ToList();
            case SectionShape.I:
                // Vertices run in order around the perimeter from the bottom-left flange corner,
                // because Nearest joins each vertex to the next and closes the last back to the
                // first.
                return Points(
                    -w, -b, w, -b, w, -b + f, t / 2, -b + f, t / 2, b - f, w, b - f, w, b, -w, b,
                    -w, b - f, -t / 2, b - f, -t / 2, -b + f, -w, -b + f);
            case SectionShape.C:
                // The web sits against the left edge (x = -w to -w + t), so the flanges open
                // towards +x.
                return Points(
                    -w, -b, w, -b, w, -b + f, -w + t, -b + f, -w + t, b - f, w, b - f, w, b, -w, b);
            case SectionShape.L:
                // The vertical leg takes the web thickness and the horizontal leg the flange
                // thickness.
                return Points(-w, -b, w, -b, w, -b + f, -w + t, -b + f, -w + t, b, -w, b);
            case SectionShape.T:
                // The flange lies along the top edge and the stem runs down to -b.
                return Points(-w, b, -w, b - f, -t / 2, b - f, -t / 2, -b, t / 2, -b, t / 2, b - f, w, b - f, w, b);
            case SectionShape.Oval:
                return Oval(w, b);
            default: // rectangle and unknown
                return Points(-w, -b, w, -b, w, b, -w, b);
        }
    }

    // A stadium: two semicircular ends joined by straight sides along the long axis.
    static List<Point2> Oval(double w, double h)
    {
        // The ends take the smaller half-dimension as radius, so a 100 by 40 stadium (w 50, h 20)
        // has radius 20 and arc centres 30 either side of the origin.
        double radius = Math.Min(w, h);
        bool wide = w >= h;
        // span is zero when w equals h, and both arcs then share the centre to make a circle.
        double span = (wide ? w : h) - radius;
        var points = new List<Point2>();
        const int arc = 32;
        foreach (int sign in new[] { 1, -1 })
        {
            // Each arc turns through half a turn from its start; with long x, the +x end runs from
            // -90 to +90 degrees and the -x end from +90 to 270, so the points run round in one
            // direction.
            double start = wide
                ? (sign > 0 ? -Math.PI / 2 : Math.PI / 2)
                : (sign > 0 ? 0 : Math.PI);
            Point2 center = wide ? new Point2(sign * span, 0) : new Point2(0, sign * span);
            // Each end adds arc + 1 points, so the 66 points include both ends of each arc; the
            // straight sides come from the closing segments between arcs.
            for (int i = 0; i <= arc; i++)
                points.Add(center + new Point2(radius, 0).Rotated(start + i * Math.PI / arc));
        }
        return points;
    }

    static List<Point2> Points(params double[] values)
    {
        var points = new List<Point2>();
        // Values are read as x, y pairs; an odd trailing value is dropped.
        for (int i = 0; i + 1 < values.Length; i += 2) points.Add(new Point2(values[i], values[i + 1]));
        return points;
    }

    // Distance from a point to the outline.
    public static double Distance(IReadOnlyList<Point2> outline, Point2 point)
        => Math.Sqrt(Nearest(outline, point, out _));

    // Squared distance from a point to the outline, and the nearest point on it.
    public static double Nearest(IReadOnlyList<Point2> outline, Point2 point, out Point2 nearest)
    {
        double best = double.MaxValue; nearest = point;
        for (int i = 0; i < outline.Count; i++)
        {
            // The modulo closes the outline, so the last vertex joins the first.
            Point2 a = outline[i], b = outline[(i + 1) % outline.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y, length2 = dx * dx + dy * dy;
            // A zero-length segment, such as two repeated vertices, is treated as the single point
            // a.
            double u = length2 == 0 ? 0 : ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / length2;
            // Clamping u to 0..1 keeps the nearest point on the segment rather than on its
            // infinite line.
            u = u < 0 ? 0 : u > 1 ? 1 : u;
            Point2 p = new Point2(a.X + dx * u, a.Y + dy * u);
            double ddx = point.X - p.X, ddy = point.Y - p.Y, d = ddx * ddx + ddy * ddy;
            if (d < best) { best = d; nearest = p; }
        }
        return best;
    }
}

internal sealed class SectionFit
{
    public SectionFit(List<Point2> outline, double angle, Point2 offset,
        double meanDistance, double matchRatio)
    {
        Outline = outline; Angle = angle; Offset = offset;
        MeanDistance = meanDistance; MatchRatio = matchRatio;
    }
    public List<Point2> Outline { get; }
    public double Angle { get; }
    public Point2 Offset { get; }
    public double MeanDistance { get; }
    public double MatchRatio { get; }
}

// Fits a canonical section outline to the measured points.
internal static class SectionFitter
{
    public const double MatchLimit = 5.0;
    public const double PartialLimit = 15.0;
    const double DistanceCap = 25.0;     // far points are outliers - don't let them drag the fit
    const int MaxPoints = 1500;
    const int Iterations = 8;
    const double TrimShare = 0.01;       // ignore the outermost 1% of points for the bounding box

    // Fits the canonical outline to the measured points, trying each quarter turn from the
    // given angle. With a web centre, the offset's component along the section's axis
    // is held at the web centre's.
    public static SectionFit? Fit(IReadOnlyList<Point2> points, List<Point2> canonical,
        double angle, Point2? webCenter = null)
    {
        var sample = Sample(points);
        // web is a unit vector along the fit's starting angle; it is set only when a web centre is
        // given.
        Point2? web = webCenter == null ? null : new Point2(Math.Cos(angle), Math.Sin(angle));
        // The trimmed box is measured once from the sample and reused for every quarter turn.
        var measured = Trimmed(sample);
        SectionFit? best = null;

        for (int quarter = 0; quarter < 4; quarter++)         // 90-degree symmetries
        {
            double turned = angle + quarter * Math.PI / 2;
            var outline = canonical.Select(point => point.Rotated(turned)).ToList();
            var box = Box(outline);
            // Start from the centre and from each corner of the points' trimmed box: the
            // points may cover only part of the perimeter.
            var offsets = new[] {
                new Point2((measured.L + measured.R - box.L - box.R) / 2,
                           (measured.B + measured.T - box.B - box.T) / 2),
                new Point2(measured.L - box.L, measured.B - box.B),
                new Point2(measured.R - box.R, measured.B - box.B),
                new Point2(measured.L - box.L, measured.T - box.T),
                new Point2(measured.R - box.R, measured.T - box.T)
            };
            foreach (var start in offsets)
            {
                // Refining from all five starts and keeping the lowest mean guards against
                // converging onto the wrong side when only part of the outline was scanned.
                Point2 offset = Refine(sample, outline, start);
                if (web is { } normal && webCenter is { } anchor)
                    offset = Refine(sample, outline, Lock(offset, anchor, normal), normal, anchor);
                var placed = outline.Select(point => point + offset).ToList();
                double total = 0; int inside = 0;
                foreach (var point in sample)
                {
                    // Capping each distance at 25 bounds one stray point's share of the mean.
                    double distance = Math.Min(DistanceCap, SectionOutline.Distance(placed, point));
                    total += distance;
                    if (distance <= MatchLimit) inside++;
                }
                // An empty point list divides by zero here; Trimmed already needs at least one
                // point.
                double mean = total / sample.Count;
                // A new fit must beat the best by more than 1e-9, so on a near tie the earlier
                // quarter turn and start stay.
                if (best == null || mean < best.MeanDistance - 1e-9)
                    best = new SectionFit(placed, turned, offset, mean, (double)inside / sample.Count);
            }
        }
        return best;
    }

    static List<Point2> Sample(IReadOnlyList<Point2> points)
    {
        // The stride keeps roughly MaxPoints; 4000 points give step 2 and a 2000-point sample,
        // since integer division rounds the step down.
        int step = Math.Max(1, points.Count / MaxPoints);
        var sample = new List<Point2>();
        for (int i = 0; i < points.Count; i += step) sample.Add(points[i]);
        return sample;
    }

    // Sets the offset's component along the normal to the web's, keeping the rest.
    static Point2 Lock(Point2 offset, Point2 web, Point2 normal)
    {
        // slide is the gap between web and offset projected on the unit normal; adding it moves
        // only that component.
        double slide = (web.X - offset.X) * normal.X + (web.Y - offset.Y) * normal.Y;
        return new Point2(offset.X + normal.X * slide, offset.Y + normal.Y * slide);
    }

    // Iterative closest point: each round snaps every point to its nearest outline
    // segment and shifts to the mean displacement, trimming the worst 20%.
    static Point2 Refine(List<Point2> points, List<Point2> outline, Point2 start,
        Point2? locked = null, Point2? web = null)
    {
        Point2 offset = start;
        for (int round = 0; round < Iterations; round++)
        {
            var placed = outline.Select(point => point + offset).ToList();
            var residuals = new List<(double Square, Point2 Shift)>(points.Count);
            foreach (var point in points)
            {
                double square = SectionOutline.Nearest(placed, point, out var closest);
                residuals.Add((square, point - closest));
            }
            residuals.Sort((a, b) => a.Square.CompareTo(b.Square));
            // At least one residual is kept, so a single point still moves the offset.
            int keep = Math.Max(1, (int)(residuals.Count * 0.8));
            double dx = 0, dy = 0;
            for (int i = 0; i < keep; i++)
            {
                dx += residuals[i].Shift.X; dy += residuals[i].Shift.Y;
            }
            // The shift is the mean of point-minus-closest over the kept residuals, moving the
            // outline towards the points.
            offset += new Point2(dx / keep, dy / keep);
            if (locked is { } normal && web is { } anchor) offset = Lock(offset, anchor, normal);
        }
        return offset;
    }

    static (double L, double R, double B, double T) Trimmed(IReadOnlyList<Point2> points)
    {
        var xs = points.Select(point => point.X).OrderBy(value => value).ToList();
        var ys = points.Select(point => point.Y).OrderBy(value => value).ToList();
        // With 250 points, drop is 2, so the box skips the two lowest and two highest values on
        // each axis; under 100 points nothing is dropped.
        int drop = (int)(points.Count * TrimShare);
        return (xs[drop], xs[points.Count - 1 - drop], ys[drop], ys[points.Count - 1 - drop]);
    }

    static (double L, double R, double B, double T) Box(IReadOnlyList<Point2> points)
        => (points.Min(point => point.X), points.Max(point => point.X),
            points.Min(point => point.Y), points.Max(point => point.Y));
}
