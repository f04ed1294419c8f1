/*
 * Reads the cross-section of a member from a 2D cloud of points around the window centre and
 * returns a SectionResult with its shape, size, orientation, confidence and, where found, plate
 * thicknesses. Analyze first tries circle fits on a thinned copy of the points: a random
 * three-point search at two tolerances, then a banded least-squares fit, plus, for ducts, a fit of
 * the part nearest the origin and a partial-perimeter fit. It returns the first fit that succeeds.
 * Otherwise it rotates the points so their faces run along the axes, collects horizontal and
 * vertical Segment runs from density peaks, and peels off faces judged to be background. Classify
 * then picks a box, I, T, C or L from which outer and middle faces survive, and MeasurePlates
 * sizes the web and flanges. Ducts that do not read as round are also tried as a flat oval and as
 * a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FitMember.Core
{
    /// <summary>
    /// Holds no mutable static state; every helper works only on the lists passed to it and on the
    /// constants below, which are compared directly with point coordinates.
    /// </summary>
    internal static class SectionAnalyzer
    {
        /// <summary>
        /// A straight run of points found by FindSegments in the rotated frame. When Horizontal is
        /// true the run lies along X, Position is the mean Y of its points, and From and To bound
        /// it in X; otherwise X and Y swap roles. Covered sums only the lengths of the pieces Span
        /// kept, so gaps inside From..To do not count. Instances are mutable: ExtendToBackground
        /// edits own faces in place.
        /// </summary>
        private sealed class Segment
        {
            public bool Horizontal { get; set; }
            public double Position { get; set; }
            public double From { get; set; }
            public double To { get; set; }
            public double Covered { get; set; }
        }

        /// <summary>
        /// Fewest points any fit or face search accepts; Analyze, TryOval, EndCenter, EndCircle and
        /// the circle fits all give up below it.
        /// </summary>
        private const int MinimumPoints = 30;
        /// <summary>
        /// Caps for Thin: the face search works on up to MaximumPoints points, and the circle and
        /// oval fits work on the sparser MaximumCirclePoints copy.
        /// </summary>
        private const int MaximumPoints = 40000;
        private const int MaximumCirclePoints = 3000;
        /// <summary>
        /// Shortest piece Span keeps, smallest box dimension Classify and DuctBox accept, and the
        /// slack used when comparing face ends.
        /// </summary>
        private const double MinimumSegment = 25;
        /// <summary>
        /// Largest gap between neighbouring values that still joins them into one piece in Span,
        /// and the furthest ExtendToBackground stretches a face end to meet a floor.
        /// </summary>
        private const double SegmentGap = 40;
        /// <summary>
        /// HasPlate and Plate need at least MinimumPlate between two plate faces; HasPlate also
        /// allows at most MaximumPlate or MaximumPlateRatio of the box across them, whichever is
        /// smaller.
        /// </summary>
        private const double MinimumPlate = 2.5;
        private const double MaximumPlate = 60;
        private const double MaximumPlateRatio = 0.35;
        /// <summary>
        /// Distance between parallel faces beyond which Oversized, IsLeftover, BetweenWalls and
        /// BesideStrongerFace treat them as separate lines.
        /// </summary>
        private const double ForeignGap = 80;
        /// <summary>
        /// At most this many rounds of background peeling run in Analyze.
        /// </summary>
        private const int MaximumBackgroundPasses = 3;
        /// <summary>
        /// Width-to-height ratio beyond which a T reading drops to low confidence.
        /// </summary>
        private const double MaximumTeeRatio = 2.5;

        // Round sections that lost parts of their perimeter.
        private const double ProfileBand = 0.25;
        /// <summary>
        /// TryRoundProfile needs this share of all points inside the band. ProfileCoverage is in
        /// degrees and is compared with bins times ten, since each angular bin spans ten degrees.
        /// ProfileTolerance is the relative error allowed for a bin's median radius.
        /// </summary>
        private const double ProfileInside = 0.85;
        private const double ProfileCoverage = 150;
        private const double ProfileTolerance = 0.10;

        /// <summary>
        /// A face is strong at 40% of the strongest coverage, and parallel duct faces must be at
        /// least 50 apart. Crossing walls may stand 25% of a face's length past its ends. An
        /// opposite face covering 75% counts even when the walls do not meet it. DuctMinimumGap is
        /// also the smallest radius the profile fits accept.
        /// </summary>
        private const double DuctStrongShare = 0.4;
        private const double DuctMinimumGap = 50;
        private const double DuctOverhang = 0.25;
        private const double DuctFullShare = 0.75;

        /// <summary>
        /// TryOval needs the long span at least 1.2 times the short one, and needs 4% of the
        /// sampled points in the rounded ends. It accepts an oval only when its mean deviation is
        /// at most half the box's, and caps each point's deviation at OvalCap so strays cannot
        /// dominate the averages.
        /// </summary>
        private const double OvalMinimumRatio = 1.2;
        private const double OvalEndShare = 0.04;
        private const double OvalBetter = 0.5;
        private const double OvalCap = 25;

        /// <summary>
        /// FlatOvalCell serves as a general 10-unit tolerance: the grid size in NearestCurve, the
        /// looser TryRound tolerance, the smallest circle radius TryRound samples, and the distance
        /// OnFace uses to strip a face's points.
        /// </summary>
        private const double FlatOvalCell = 10;
        /// <summary>
        /// Share of points the picked part must hold, least coverage share for a face in
        /// MeasurePlates, and half-width of the web band there.
        /// </summary>
        private const double FlatOvalShare = 0.3;
        private const double FlatOvalBand = 15;
        private const double FlatOvalMinimumRadius = 40;
        private const double FlatOvalMaximumRadius = 800;
        /// <summary>
        /// TryRoundPartly needs at least this share of its filled angular bins to match the circle.
        /// </summary>
        private const double PartlyGoodShare = 0.75;

        /// <summary>
        /// Distance from the window edge within which a face counts as reaching it; also the least
        /// overlap HasPlate needs between two plate faces.
        /// </summary>
        private const double WindowMargin = 30;

        /// <summary>
        /// WebSide counts points between WebSideFrom and WebSideTo off the face. One side must hold
        /// WebSideRatio times, and WebSideMargin more, points than the other. Span also uses
        /// WebSideRatio as the length trimmed from each piece end.
        /// </summary>
        private const double WebSideFrom = 3;
        private const double WebSideTo = 25;
        private const double WebSideRatio = 1.5;
        private const int WebSideMargin = 20;

        /// <summary>
        /// Expects points in a frame centred on the window, since ReachesWindow compares face ends
        /// with windowRadius directly. Always returns a result; it is Unknown with a reason when
        /// there are under MinimumPoints points or no own faces survive. The duct flag enables the
        /// duct-only fits and filters.
        /// </summary>
        public static SectionResult Analyze(
            IReadOnlyList<Point2> points,
            double windowRadius,
            bool duct = false)
        {
            if (points.Count < MinimumPoints)
                return new SectionResult { Shape = SectionShape.Unknown, Reason = Localization.Get("error_no_section") };

            // Both thinning steps keep the input order and sample evenly: 80,000 points become
            // about 40,000 by taking every second one, and detail then takes roughly every 13th of
            // those for the costlier circle searches.
            points = Thin(points, MaximumPoints);
            var detail = Thin(points, MaximumCirclePoints);

            // Curved shapes are checked before the box search. The search is made
            // to survive a couple of small projection marks, and that would turn a
            // cylinder into a rectangle with rounded corners.
            var round = TryRound(detail, 5);
            // The strict tolerance of 5 is tried before the looser 10, so a clean circle is
            // measured tightly; each later fit runs only when all earlier ones returned null.
            if (round == null)
            {
                round = TryRound(detail, FlatOvalCell);
                if (round == null)
                {
                    // Duct-only fits: the picked part nearest the origin comes first, and the
                    // partial-perimeter fit comes only after the general profile fit fails.
                    round = duct ? TryDuctAlone(points) : null;
                    if (round == null)
                        round = TryRoundProfile(detail) ?? (duct ? TryRoundPartly(detail) : null);
                }
            }
            if (round != null) return round;

            // Rotating by minus the face angle lays the faces along the axes, so FindSegments can
            // work on plain X and Y; every centre found in this frame is rotated back by the same
            // angle.
            double angle = FaceAngle(points);
            var flat = points.Select(p => p.Rotated(-angle)).ToList();
            // Horizontal and vertical faces share one list, and each Segment keeps its own
            // orientation flag.
            var segments = FindSegments(flat, true).Concat(FindSegments(flat, false)).ToList();

            // Section boxes also show the faces of everything standing behind them
            // or seen edge on. The deeper faces are peeled off one group at a time,
            // then the box is measured from the survivors.
            var background = new List<Segment>();
            // floors holds only the first pass's faces; later passes look for leftovers beside
            // these, not beside one another.
            var floors = new List<Segment>();
            var own = segments;
            // Each pass removes the points of the faces it marks and reruns FindSegments, so the
            // next pass and the classification see only the faces that remain.
            for (int pass = 0; pass < MaximumBackgroundPasses; pass++)
            {
                // First pass: faces that reach the window edge or are Oversized. For ducts, a
                // window-reaching face that LongDuctFace picks is not marked unless it is also
                // Oversized, and any candidate beside a stronger parallel face or between two
                // walls is dropped. Later passes: faces that IsLeftover ties to a first-pass
                // floor.
                var found = pass == 0
                    ? own.Where(segment => (ReachesWindow(segment, windowRadius)
                            && (!duct || !LongDuctFace(segment, own, windowRadius)))
                            || Oversized(segment, own))
                        .Where(segment => !duct || (!BesideStrongerFace(segment, own) && !BetweenWalls(segment, own)))
                        .ToList()
                    : own.Where(segment => floors.Any(face => IsLeftover(segment, face))).ToList();
                // An empty pass ends peeling early; if the first pass finds nothing there is no
                // background at all.
                if (found.Count == 0) break;
                background.AddRange(found);
                if (pass == 0) floors.AddRange(found);
                // OnFace ignores From and To, so every point within 10 of the face's line is
                // removed across the whole window, not only along the face.
                flat = flat.Where(point => !found.Any(segment => OnFace(segment, point))).ToList();
                // Too few remaining points leave no own faces, which leads to the error_foreign
                // result below.
                own = flat.Count < MinimumPoints
                    ? new List<Segment>()
                    : FindSegments(flat, true).Concat(FindSegments(flat, false)).ToList();
            }

            bool hasBackground = background.Count > 0;
            if (hasBackground)
            {
                // Drops own faces that BeyondFloor flags against a parallel first-pass floor,
                // judged by the median of the points left after removal.
                own = own.Where(segment => !BeyondFloor(segment, floors, flat)).ToList();
                // Stretches own faces to meet crossing floors, then, except for ducts, restores
                // member faces lying under a floor.
                ExtendToBackground(own, floors);
                if (!duct) AddHiddenFaces(own, floors);
            }

            if (own.Count == 0)
                return new SectionResult { Shape = SectionShape.Unknown, Reason = Localization.Get("error_foreign") };

            // hasBackground is passed as the leaning flag, which changes the I, C and open-side
            // choices in Classify.
            var result = Classify(own, angle, hasBackground);
            // The closure holds the background list and the angle, so a caller can later test any
            // original-frame point against the removed faces.
            result.IsForeign = point => IsOnBackground(background, point, angle);
            // WebFace is set only when a lone web face was found. WebSide then looks at the
            // remaining points, rotated back to the original frame, along the direction of the
            // result's angle.
            if (result.WebFace.HasValue)
            {
                var face = result.WebFace.Value;
                result.WebInto = WebSide(
                    flat.Select(point => point.Rotated(angle)).ToList(),
                    face,
                    new Point2(Math.Cos(result.Angle), Math.Sin(result.Angle)));
            }

            // Ducts that did not read as round are also tried as a flat oval and as a box.
            if (duct && result.Shape != SectionShape.Round)
            {
                // For ducts a flat oval is preferred over a box, and both take over the foreign
                // test from Classify's result.
                var oval = TryOval(flat, angle);
                if (oval != null)
                {
                    oval.IsForeign = result.IsForeign;
                    return oval;
                }
                var box = DuctBox(own, angle, result);
                if (box != null)
                {
                    box.IsForeign = result.IsForeign;
                    return box;
                }
            }

            return result;
        }

        // A duct read as a box from its faces in each direction. It is less sure
        // when a span is not bounded by two opposite faces.
        private static SectionResult DuctBox(List<Segment> segments, double angle, SectionResult basis)
        {
            // Width comes from vertical faces, whose positions are X values, and height from
            // horizontal ones, whose positions are Y values.
            var width = DuctSpan(segments, false);
            var height = DuctSpan(segments, true);
            if (width == null || height == null
                || width.Value.High - width.Value.Low < MinimumSegment
                || height.Value.High - height.Value.Low < MinimumSegment)
                return null;

            // Closed spans on both axes give High confidence and keep Classify's reason; otherwise
            // the result is Medium with the glance reason.
            bool exact = width.Value.Full && height.Value.Full;
            return new SectionResult
            {
                Shape = SectionShape.Rectangle,
                Confidence = exact ? FitConfidence.High : FitConfidence.Medium,
                Angle = angle,
                Center = new Point2(
                    (width.Value.Low + width.Value.High) / 2,
                    (height.Value.Low + height.Value.High) / 2).Rotated(angle),
                Width = width.Value.High - width.Value.Low,
                Height = height.Value.High - height.Value.Low,
                Reason = exact ? basis.Reason : Localization.Get("error_duct_glance"),
            };
        }

        /// <summary>
        /// Returns the low and high positions that bound the duct across the given faces, and
        /// whether both bounds came from real faces. Parallel faces give positions directly;
        /// crossing faces run the same way, so their From and To are in the same coordinate.
        /// </summary>
        private static (double Low, double High, bool Full)? DuctSpan(List<Segment> segments, bool horizontal)
        {
            var faces = segments.Where(item => item.Horizontal == horizontal).ToList();
            var across = segments.Where(item => item.Horizontal != horizontal).ToList();
            // With no parallel face, the bounds are the extreme ends of the crossing faces
            // covering at least 40% of the strongest, and the span is marked not full.
            if (faces.Count == 0)
            {
                if (across.Count == 0) return null;
                var strong = across.Where(item => item.Covered >= across.Max(other => other.Covered) * DuctStrongShare).ToList();
                return (strong.Min(item => item.From), strong.Max(item => item.To), false);
            }

            // The strongest face, the crossing faces standing along it, and the
            // strongest parallel face opposite it.
            var main = faces.OrderByDescending(item => item.Covered).First();
            // Example: a main face from -200 to 200 gives reach max(50, 100) = 100, so crossing
            // faces positioned between -300 and 300 stand along it.
            double reach = Math.Max(DuctMinimumGap, (main.To - main.From) * DuctOverhang);
            var standing = across.Where(item => item.Position >= main.From - reach
                && item.Position <= main.To + reach).ToList();
            // An opposite face must be at least 50 away and at least 40% as covered, and must lie
            // within the main span plus reach. It must also either cover 75% of the main face or
            // be reached by the standing walls. The strongest such face wins.
            var opposite = faces.Where(item => Math.Abs(item.Position - main.Position) >= DuctMinimumGap
                && item.Covered >= main.Covered * DuctStrongShare
                && item.From >= main.From - reach && item.To <= main.To + reach
                && (item.Covered >= main.Covered * DuctFullShare || WallsMeet(standing, main.Position, item.Position)))
                .OrderByDescending(item => item.Covered).FirstOrDefault();
            if (opposite != null)
                return (Math.Min(main.Position, opposite.Position), Math.Max(main.Position, opposite.Position), true);

            // Without an opposite face the span is one-sided. The strongest standing wall shows
            // which side the duct lies on, and WallsEnd, given a non-empty list here, says how far
            // it goes. The main face stays as the other bound, clamped so the span is never
            // inverted.
            if (standing.Count == 0) return null;
            bool above = Above(standing.OrderByDescending(item => item.Covered).First(), main.Position);
            double end = WallsEnd(standing, above).Value;
            return above
                ? (main.Position, Math.Max(end, main.Position), false)
                : (Math.Min(end, main.Position), main.Position, false);
        }

        // How far the walls that stand with this wall really go. Only the ones
        // with a comparable standing length are asked where they end.
        private static double? WallsEnd(List<Segment> standing, bool above)
        {
            if (standing.Count == 0) return null;
            double strongest = standing.Max(item => item.Covered);
            var strong = standing.Where(item => item.Covered >= strongest * DuctStrongShare).ToList();
            // Only the outermost two strong walls by position are consulted; with a single strong
            // wall both ends come from it.
            var lowEnd = strong.OrderBy(item => item.Position).First();
            var highEnd = strong.OrderByDescending(item => item.Position).First();
            // Above takes the further To of the two, below the lower From. Example: walls ending
            // at 180 and 210 give 210 when above.
            return above ? Math.Max(lowEnd.To, highEnd.To) : Math.Min(lowEnd.From, highEnd.From);
        }

        // Whether the standing walls reach the opposite face.
        private static bool WallsMeet(List<Segment> standing, double position, double opposite)
        {
            // With no standing walls the faces count as meeting. Otherwise the walls must end
            // within 50 of the opposite face. Example: main at 0 and opposite at 300 meet with
            // walls reaching 260.
            bool above = opposite > position;
            double? end = WallsEnd(standing, above);
            return !end.HasValue
                || (above ? end.Value >= opposite - DuctMinimumGap : end.Value <= opposite + DuctMinimumGap);
        }

        /// <summary>
        /// A wall is above a position when at least as much of it lies past the position as before
        /// it. Example: a wall from -20 to 180 is above 0, since 180 is at least 20.
        /// </summary>
        private static bool Above(Segment segment, double position)
        {
            return segment.To - position >= position - segment.From;
        }

        // A flat oval, sized from the point extents and the circles of its two
        // rounded ends, and taken when the ends match an oval better than a box.
        private static SectionResult TryOval(List<Point2> flat, double angle)
        {
            if (flat.Count < MinimumPoints) return null;
            var xs = flat.Select(point => point.X).OrderBy(value => value).ToList();
            var ys = flat.Select(point => point.Y).OrderBy(value => value).ToList();
            // Ignores the lowest and highest 0.5% of the X and Y values as strays; 1000 points
            // drop 5 values at each end.
            int strays = flat.Count / 200;
            double lowX = xs[strays], highX = xs[xs.Count - 1 - strays];
            double lowY = ys[strays], highY = ys[ys.Count - 1 - strays];
            double spanX = highX - lowX, spanY = highY - lowY;
            double longer = Math.Max(spanX, spanY), shorter = Math.Min(spanX, spanY);
            // Rejects thin extents and near-square ones. Example: 300 by 200 passes, since 300 is
            // at least 1.2 × 200 = 240.
            if (shorter < MinimumSegment || longer < shorter * OvalMinimumRatio) return null;

            // straight is half the length of the flat sides, the distance from the centre to each
            // end circle's centre. Example: spans of 500 by 200 give straight 150.
            bool wide = spanX >= spanY;
            var center = new Point2((lowX + highX) / 2, (lowY + highY) / 2);
            double straight = (longer - shorter) / 2;
            // Side 1 fits the end beyond +straight and side -1 the end beyond -straight.
            var low = EndCircle(flat, center, wide, straight, 1);
            var high = EndCircle(flat, center, wide, straight, -1);
            // When both end circles are found and their radii differ by at most 15% of the larger,
            // the size is rebuilt from them. Example: radii 100 and 110 give shorter 210, and
            // centres 300 apart give longer 510. The centre moves to the midpoint of the two
            // circle centres.
            if (low != null && high != null
                && Math.Abs(low.Value.Item2 - high.Value.Item2) <= 0.15 * Math.Max(low.Value.Item2, high.Value.Item2))
            {
                double meanRadius = (low.Value.Item2 + high.Value.Item2) / 2;
                double measured = wide
                    ? Math.Abs(low.Value.Item1.X - high.Value.Item1.X)
                    : Math.Abs(low.Value.Item1.Y - high.Value.Item1.Y);
                center = (low.Value.Item1 + high.Value.Item1) * 0.5;
                shorter = meanRadius * 2;
                longer = measured + shorter;
                straight = measured / 2;
                spanX = wide ? longer : shorter;
                spanY = wide ? shorter : longer;
            }

            // An oval and a rectangle of the same size are built by SectionOutline and moved to
            // the centre, so the rounded ends can be scored against both.
            var drawn = SectionOutline.Build(SectionShape.Oval, spanY, spanX, null, null)
                .Select(point => point + center).ToList();
            var square = SectionOutline.Build(SectionShape.Rectangle, spanY, spanX, null, null)
                .Select(point => point + center).ToList();

            // Only the points beyond the straight part are compared.
            int step = Math.Max(1, flat.Count / MaximumCirclePoints);
            double roundDeviation = 0, squareDeviation = 0;
            int inspected = 0, aboveWalls = 0, belowWalls = 0;
            for (int index = 0; index < flat.Count; index += step)
            {
                var point = flat[index];
                double along = wide ? point.X - center.X : point.Y - center.Y;
                if (Math.Abs(along) <= straight) continue;
                inspected++;
                aboveWalls += along > 0 ? 1 : 0;
                belowWalls += along < 0 ? 1 : 0;
                roundDeviation += Math.Min(OvalCap, SectionOutline.Distance(drawn, point));
                squareDeviation += Math.Min(OvalCap, SectionOutline.Distance(square, point));
            }
            // expected is the number of sampled points, rounded up.
            int expected = (flat.Count + step - 1) / step;

            // Needs at least 10 end points, or 4% of the sample if that is more; 3000 samples need
            // 120.
            if (inspected < Math.Max(FlatOvalCell, expected * OvalEndShare)) return null;
            double roundAverage = roundDeviation / inspected;
            double squareAverage = squareDeviation / inspected;
            // The oval must fit at most half as badly as the box, and its average must stay within
            // 6, or 5% of the short side if that is larger. Example: shorter 200 allows 10.
            if (roundAverage > squareAverage * OvalBetter || roundAverage > Math.Max(6, shorter * 0.05)) return null;

            // High confidence needs each end to hold at least a fifth of the inspected points;
            // evidence from mostly one end gives Medium with the oval reason.
            bool strong = Math.Min(aboveWalls, belowWalls) >= inspected * 0.2;
            return new SectionResult
            {
                Shape = SectionShape.Oval,
                Confidence = strong ? FitConfidence.High : FitConfidence.Medium,
                Angle = angle,
                Center = center.Rotated(angle),
                Height = spanY,
                Width = spanX,
                Reason = strong ? null : Localization.Get("error_oval"),
            };
        }

        // Whether a face lies on the side of a parallel floor face where most
        // points are, or closer to it than a cell on the other side.
        private static bool BeyondFloor(Segment segment, List<Segment> floors, List<Point2> points)
        {
            // Returns true when a parallel floor has the face on the far side from the median of
            // the remaining points, or on the median's side but less than 10 from it; Analyze
            // drops such faces. Example: floor at Y=0, median at Y=80: faces at 5 and -30 are
            // dropped, one at 40 is kept. A median exactly on a floor flags nothing.
            return floors.Where(floor => floor.Horizontal == segment.Horizontal)
                .Any(floor =>
                {
                    var orders = points.Select(point => segment.Horizontal ? point.Y : point.X)
                        .OrderBy(value => value).ToList();
                    if (orders.Count == 0) return false;
                    double middle = orders[orders.Count / 2];
                    double sign = Math.Sign(middle - floor.Position);
                    return sign != 0 && (segment.Position - floor.Position) * sign < FlatOvalCell;
                });
        }

        /// <summary>
        /// Rotates an original-frame point into the face frame, where the background faces are
        /// stored. The point matches when it lies within 10 of any background face line.
        /// </summary>
        private static bool IsOnBackground(List<Segment> background, Point2 point, double angle)
        {
            var flat = point.Rotated(-angle);
            return background.Any(segment => OnFace(segment, flat));
        }

        /// <summary>
        /// Parallel faces within 25 of a floor always count. Up to 80 away they count only when
        /// covering at least half as much as the floor. Example: floor covering 400, face 60 away
        /// covering 250 counts.
        /// </summary>
        private static bool IsLeftover(Segment segment, Segment face)
        {
            double distance = Math.Abs(segment.Position - face.Position);
            return segment.Horizontal == face.Horizontal
                && (distance <= MinimumSegment || (distance <= ForeignGap && segment.Covered >= face.Covered * 0.5));
        }

        /// <summary>
        /// Returns the input itself when it is already within the limit. Otherwise it takes points
        /// at fractional steps of count over limit, truncated to indices, so the result keeps the
        /// input order and holds about limit points.
        /// </summary>
        private static IReadOnlyList<Point2> Thin(IReadOnlyList<Point2> points, int limit)
        {
            if (points.Count <= limit) return points;
            var thinned = new List<Point2>(limit + 1);
            double step = (double)points.Count / limit;
            for (double index = 0; index < points.Count; index += step)
                thinned.Add(points[(int)index]);
            return thinned;
        }

        // A duct picked on its own. The part nearest the origin is fitted as a
        // circle, or as a flat oval grown from its strongest face.
        private static SectionResult TryDuctAlone(IReadOnlyList<Point2> points)
        {
            // With no picked part every point is used and none is foreign; otherwise points
            // outside the picked cells are the foreign ones.
            var picked = PickedPart(points);
            var inPlane = picked == null ? points.ToList() : points.Where(picked).ToList();
            var nearby = picked == null ? (Func<Point2, bool>)(point => false) : point => !picked(point);
            var detail = Thin(inPlane, MaximumCirclePoints).ToList();
            if (detail.Count < MinimumPoints) return null;

            // The same two circle tolerances as in Analyze are tried on the picked part first.
            var curved = TryRound(detail, 5) ?? TryRound(detail, FlatOvalCell);
            if (curved != null)
            {
                curved.IsForeign = nearby;
                return curved;
            }

            double angle = FaceAngle(detail);
            var flat = detail.Select(point => point.Rotated(-angle)).ToList();
            var faces = FindSegments(flat, true).Concat(FindSegments(flat, false));
            var main = faces.OrderByDescending(item => item.Covered).FirstOrDefault();
            if (main == null) return null;

            // The points are measured from the strongest face, on the side where they lie.
            double side = flat.Average(point => main.Horizontal ? point.Y : point.X) >= main.Position ? 1 : -1;
            // local puts X along the main face and Y as the distance from its line towards the
            // points, so the member lies at positive Y with the face at Y = 0 and the far wall at
            // Y = 2r.
            var local = flat.Select(point => main.Horizontal
                ? (X: point.X, Y: side * (point.Y - main.Position))
                : (X: point.Y, Y: side * (point.X - main.Position))).ToList();
            // middle splits the points into the two ends that EndCenter measures.
            double middle = (main.From + main.To) / 2;
            double fit = double.MaxValue, bestRadius = 0, bestLow = 0, bestHigh = 0;
            // Tries every radius from 40 to 800 in steps of 2. It keeps the one whose flat oval
            // has the lowest mean capped distance to all local points, and skips radii whose end
            // centres are missing or cross.
            for (double radius = FlatOvalMinimumRadius; radius <= FlatOvalMaximumRadius; radius += 2)
            {
                var low = EndCenter(local, radius, middle, -1);
                var high = EndCenter(local, radius, middle, 1);
                if (low == null || high == null || high < low) continue;
                double deviation = local.Average(point =>
                    Math.Min(OvalCap, FlatOvalDistance(point, radius, low.Value, high.Value)));
                if (deviation >= fit) continue;
                (fit, bestRadius, bestLow, bestHigh) = (deviation, radius, low.Value, high.Value);
            }
            // Zero means no radius produced two usable end centres.
            if (bestRadius == 0) return null;

            // The rounded ends must match an oval better than a box.
            double shorter = bestRadius * 2;
            // longer runs across both rounded ends: end centres at 0 and 300 with radius 60 give
            // 420.
            double longer = bestHigh - bestLow + shorter;
            // The points past the end centres, in the rounded caps, are scored against the oval
            // and against a box of the same size. With no such points, roundFit 25 against
            // squareFit 0 rejects the fit.
            var straight = local.Where(point => point.X < bestLow || point.X > bestHigh).ToList();
            double roundFit = straight.Count == 0 ? OvalCap
                : straight.Average(point => Math.Min(OvalCap, FlatOvalDistance(point, bestRadius, bestLow, bestHigh)));
            double squareFit = straight.Count == 0 ? 0
                : straight.Average(point => Math.Min(OvalCap, BoxDistance(point, bestLow - bestRadius, bestHigh + bestRadius, shorter)));
            if (roundFit > squareFit * OvalBetter) return null;

            // High confidence needs at least 30 points along the straight part within 15 of the
            // far wall at Y = 2r, so the second long side is seen too.
            bool strong = local.Count(point => point.X >= bestLow && point.X <= bestHigh
                && Math.Abs(point.Y - shorter) <= FlatOvalBand) >= MinimumPoints;
            // The centre lies one radius from the main face towards the points and halfway between
            // the end centres; it is rotated back to the original frame.
            double measuredOffset = main.Position + side * bestRadius;
            double measuredMiddle = (bestLow + bestHigh) / 2;
            return new SectionResult
            {
                Shape = SectionShape.Oval,
                Confidence = strong ? FitConfidence.High : FitConfidence.Medium,
                Angle = angle,
                Center = (main.Horizontal
                    ? new Point2(measuredMiddle, measuredOffset)
                    : new Point2(measuredOffset, measuredMiddle)).Rotated(angle),
                Width = main.Horizontal ? longer : shorter,
                Height = main.Horizontal ? shorter : longer,
                Reason = strong ? null : Localization.Get("error_duct_alone"),
                IsForeign = nearby,
            };
        }

        // Whether a point belongs to the part nearest the origin, when that part
        // holds enough of the points.
        internal static Func<Point2, bool> PickedPart(IReadOnlyList<Point2> points)
        {
            // seen is filled by NearestCurve. The returned closure tests a point by its 10-unit
            // grid cell, so points in single-point cells or outside the group are excluded.
            var seen = new HashSet<(int, int)>();
            var component = NearestCurve(points, out seen);
            // The group must hold at least 30% of all points, else there is no picked part.
            if (component.Count < points.Count * FlatOvalShare) return null;
            return point => seen.Contains(CurveCell(point));
        }

        /// <summary>
        /// Math.Floor keeps cells consistent across zero: X = -0.5 maps to cell -1, not 0.
        /// </summary>
        private static (int, int) CurveCell(Point2 point)
        {
            return ((int)Math.Floor(point.X / FlatOvalCell), (int)Math.Floor(point.Y / FlatOvalCell));
        }

        // The centre of one rounded end of a flat oval, measured from the points
        // past the middle of its long face.
        private static double? EndCenter(List<(double X, double Y)> local, double radius, double middle, int side)
        {
            // Uses points past middle on this side that lie more than 15 from both long walls.
            // Each gives the centre X at which a circle of this radius, centred at height radius,
            // would pass through it, and the median is taken. Example: radius 50, point (300, 50)
            // on the high side gives 250. Fewer than 30 points give null.
            var outside = local
                .Where(point => side * (point.X - middle) > 0
                    && point.Y > FlatOvalBand && point.Y < radius * 2 - FlatOvalBand)
                .Select(point => point.X - side * Math.Sqrt(Math.Max(0, radius * radius
                    - (point.Y - radius) * (point.Y - radius))))
                .OrderBy(value => value)
                .ToList();
            return outside.Count < MinimumPoints ? null : outside[outside.Count / 2];
        }

        /// <summary>
        /// Between the end centres the distance is to the nearer wall at Y = 0 or Y = 2r; past them
        /// it is the distance from the end circle centred at height r. Example: r 50, ends 0 and
        /// 100, point (130, 50) gives |30 - 50| = 20.
        /// </summary>
        private static double FlatOvalDistance((double X, double Y) point, double radius, double low, double high)
        {
            if (point.X >= low && point.X <= high)
                return Math.Min(Math.Abs(point.Y), Math.Abs(point.Y - radius * 2));
            double across = point.X - (point.X < low ? low : high);
            double up = point.Y - radius;
            return Math.Abs(Math.Sqrt(across * across + up * up) - radius);
        }

        /// <summary>
        /// Distance to a box spanning low..high in X and 0..height in Y: outside the box it is the
        /// straight-line distance to it, inside it is the distance to the nearest side. Example:
        /// box 0..100 by 0..50 gives about 14.1 for (110, 60) and 10 for (50, 10).
        /// </summary>
        private static double BoxDistance((double X, double Y) point, double low, double high, double height)
        {
            double clampedX = Math.Max(Math.Max(low - point.X, point.X - high), 0);
            double clampedY = Math.Max(Math.Max(-point.Y, point.Y - height), 0);
            if (clampedX > 0 || clampedY > 0)
                return Math.Sqrt(clampedX * clampedX + clampedY * clampedY);
            return Math.Min(Math.Min(point.X - low, high - point.X), Math.Min(point.Y, height - point.Y));
        }

        // The connected group of points around the one nearest the origin, grouped
        // on a grid. Returned along with every cell the group holds, so a point can
        // be asked whether it is in it.
        private static List<Point2> NearestCurve(
            IReadOnlyList<Point2> points, out HashSet<(int, int)> seen)
        {
            // Points are grouped into 10-unit grid cells keyed by CurveCell.
            var cells = new Dictionary<(int, int), List<Point2>>();
            foreach (var point in points)
            {
                var key = CurveCell(point);
                if (!cells.TryGetValue(key, out var list))
                {
                    list = new List<Point2>();
                    cells[key] = list;
                }
                list.Add(point);
            }

            // Cells holding a single point are left out.
            foreach (var key in cells.Where(pair => pair.Value.Count < 2).Select(pair => pair.Key).ToList())
                cells.Remove(key);

            var component = new List<Point2>();
            seen = new HashSet<(int, int)>();
            if (cells.Count == 0) return component;

            // The start cell is that of the point nearest the origin among the points in kept
            // cells.
            var start = CurveCell(cells.SelectMany(pair => pair.Value)
                .OrderBy(point => point.X * point.X + point.Y * point.Y).First());
            seen.Add(start);
            var queue = new Queue<(int, int)>();
            queue.Enqueue(start);
            // Breadth-first fill over the eight neighbouring cells; seen.Add both tests and marks
            // a cell, so each cell is queued once.
            while (queue.Count > 0)
            {
                var (cellX, cellY) = queue.Dequeue();
                component.AddRange(cells[(cellX, cellY)]);
                for (int x = -1; x <= 1; x++)
                    for (int y = -1; y <= 1; y++)
                    {
                        var next = (cellX + x, cellY + y);
                        if (cells.ContainsKey(next) && seen.Add(next))
                            queue.Enqueue(next);
                    }
            }
            return component;
        }

        // A round duct whose projected outline is gone on part of the perimeter.
        // The part that is still there is still a circle, so the fit is done on it.
        private static SectionResult TryRoundPartly(IReadOnlyList<Point2> points)
        {
            // Starts from a fit to all points and refines up to four times.
            var fit = LeastSquaresCircle(points.ToList());
            for (int pass = 0; pass < 4 && fit != null; pass++)
            {
                var (center, radius) = fit.Value;
                // The band keeps points within 25% of the radius, so radius 100 keeps distances 75
                // to 125.
                var near = points.Where(point => Math.Abs(Distance(point, center) - radius) <= radius * ProfileBand).ToList();
                if (near.Count < MinimumPoints) return null;

                var good = GoodBins(near, center, radius, out int bins, out int goodBins);
                // Coverage is bins times ten degrees, so at least 15 filled bins are needed, with
                // 75% of them good. On a first-pass failure the circle is refitted to the band
                // points and tried again; a failure on any later pass ends with null.
                if (bins == 0 || goodBins * 10 < ProfileCoverage || goodBins < bins * PartlyGoodShare || good.Count < MinimumPoints)
                {
                    fit = pass == 0 ? LeastSquaresCircle(near) : null;
                    continue;
                }
                // Refits to the good bins only, and stops once a pass after the first moves the
                // radius by less than 1.
                fit = LeastSquaresCircle(good);
                if (fit != null && pass >= 1 && Math.Abs(fit.Value.Item2 - radius) < 1) break;
            }

            // The radius must lie between 50 and 800.
            if (fit == null || fit.Value.Item2 < DuctMinimumGap || fit.Value.Item2 > FlatOvalMaximumRadius) return null;
            var (finalCenter, finalRadius) = fit.Value;
            // The coverage checks are repeated on all points within the band of the final circle.
            GoodBins(points.Where(point => Math.Abs(Distance(point, finalCenter) - finalRadius) <= finalRadius * ProfileBand).ToList(),
                finalCenter, finalRadius, out int coveredBins, out int coveredGoodBins);
            if (coveredBins == 0 || coveredGoodBins * 10 < ProfileCoverage || coveredGoodBins < coveredBins * PartlyGoodShare) return null;
            return new SectionResult
            {
                Shape = SectionShape.Round,
                Confidence = FitConfidence.Medium,
                Center = finalCenter,
                Height = finalRadius * 2,
                Width = finalRadius * 2,
                Reason = Localization.Get("error_circular_duct"),
            };
        }

        // The points of the angular bins whose median distance matches the circle
        // within the profile tolerance, along with how many bins are filled and how
        // many of them are good.
        private static List<Point2> GoodBins(
            List<Point2> points, Point2 center, double radius, out int bins, out int goodBins)
        {
            // 36 bins of 10 degrees each, counted from the angle -π. An angle of exactly π would
            // give bin 36, and Math.Min folds it into bin 35.
            var groups = Enumerable.Range(0, 36).Select(_ => new List<Point2>()).ToArray();
            foreach (var point in points)
            {
                int bin = (int)Math.Floor((Math.Atan2(point.Y - center.Y, point.X - center.X) + Math.PI) / (2 * Math.PI) * 36);
                groups[Math.Min(bin, 35)].Add(point);
            }
            // A bin is filled with at least 5 points, or a fifth of the even share per bin if that
            // is more; 1800 points need 10.
            int least = Math.Max(5, points.Count / 36 / 5);

            var good = new List<Point2>();
            bins = 0;
            goodBins = 0;
            foreach (var group in groups.Where(group => group.Count >= least))
            {
                bins++;
                var distances = group.Select(point => Distance(point, center)).OrderBy(value => value).ToList();
                // A bin is good when its median distance is within 10% of the radius; radius 100
                // accepts medians from 90 to 110.
                if (Math.Abs(distances[distances.Count / 2] - radius) / radius <= ProfileTolerance)
                {
                    goodBins++;
                    good.AddRange(group);
                }
            }
            return good;
        }

        // A round member whose outline is broken in places. The circle is fitted
        // to the points within a wide band around it, and it counts when most
        // points stay in the band and every covered part of the perimeter
        // matches the circle.
        private static SectionResult TryRoundProfile(IReadOnlyList<Point2> points)
        {
            // Four passes, each keeping points within 25% of the radius and refitting; afterwards
            // inliers holds the band of the circle before the last refit.
            var fit = LeastSquaresCircle(points.ToList());
            var inliers = points.ToList();
            for (int pass = 0; pass < 4 && fit != null; pass++)
            {
                var (center, radius) = fit.Value;
                inliers = points
                    .Where(point => Math.Abs(Distance(point, center) - radius) <= radius * ProfileBand)
                    .ToList();
                fit = inliers.Count >= MinimumPoints ? LeastSquaresCircle(inliers) : null;
            }

            // The radius must lie between 50 and 800, and at least 85% of all points must fall in
            // the band.
            if (fit == null || fit.Value.Item2 < DuctMinimumGap
                || fit.Value.Item2 > FlatOvalMaximumRadius
                || inliers.Count < points.Count * ProfileInside)
                return null;

            var (circleCenter, circleRadius) = fit.Value;
            double deviation = ProfileDeviation(inliers, circleCenter, circleRadius, out int bins);
            // Needs at least 15 filled bins, and no filled bin's median may be off by more than
            // 10%.
            if (bins * 10 < ProfileCoverage || deviation > ProfileTolerance) return null;

            return new SectionResult
            {
                Shape = SectionShape.Round,
                Confidence = FitConfidence.Medium,
                Center = circleCenter,
                Height = circleRadius * 2,
                Width = circleRadius * 2,
            };
        }

        // How far the points stray from a circle, measured per group of points
        // around it. The worst median of the groups is returned.
        private static double ProfileDeviation(List<Point2> points, Point2 center, double radius, out int bins)
        {
            var groups = Enumerable.Range(0, 36).Select(_ => new List<double>()).ToArray();
            foreach (var point in points)
            {
                var angle = Math.Atan2(point.Y - center.Y, point.X - center.X);
                var bin = (int)Math.Floor((angle + Math.PI) / (2 * Math.PI) * 36);
                groups[Math.Min(bin, 35)].Add(Distance(point, center));
            }
            // Uses the same bins and fill rule as GoodBins.
            int least = Math.Max(5, points.Count / 36 / 5);

            double worst = 0;
            bins = 0;
            foreach (var group in groups.Where(group => group.Count >= least))
            {
                bins++;
                group.Sort();
                // Each filled bin's median is taken as a relative error; median 108 for radius 100
                // gives 0.08.
                worst = Math.Max(worst, Math.Abs(group[group.Count / 2] - radius) / radius);
            }
            return worst;
        }

        // Round member silhouettes are roughly circular, with chord edges where the
        // curve was seen in plan or along a gutter, so extent ratios are not a good split.
        private static SectionResult TryRound(IReadOnlyList<Point2> points, double tolerance)
        {
            // The fixed seed makes the random search pick the same circle for the same points on
            // every call.
            var random = new Random(1);
            (Point2 Center, double Radius) bestCircle = default;
            int bestCount = 0;

            // Runs 400 random triples, possibly with a point repeated, which Circle rejects. Each
            // circle with a radius from 10 to 800 is scored by how many points lie within the
            // limit of it. The highest count wins, and ties keep the earlier circle.
            for (int attempt = 0; attempt < 400; attempt++)
            {
                var third = points[random.Next(points.Count)];
                var first = points[random.Next(points.Count)];
                var second = points[random.Next(points.Count)];
                var circle = Circle(third, first, second);
                if (circle == null || circle.Value.Item2 < FlatOvalCell || circle.Value.Item2 > FlatOvalMaximumRadius) continue;

                double limit = RoundLimit(tolerance, circle.Value.Item2);
                int count = points.Count(point => Math.Abs(Distance(point, circle.Value.Item1) - circle.Value.Item2) <= limit);
                if (count <= bestCount) continue;

                bestCount = count;
                bestCircle = circle.Value;
            }

            // At least 80% of the points must lie on the best circle.
            if (bestCount < points.Count * 0.8) return null;

            double bestLimit = RoundLimit(tolerance, bestCircle.Radius);
            var best = points.Where(point => Math.Abs(Distance(point, bestCircle.Center) - bestCircle.Radius) <= bestLimit).ToList();
            // Refines with a least-squares fit to the inliers, falling back to the sampled circle.
            // The refined circle must still hold 80% of the best count.
            var fitted = LeastSquaresCircle(best) ?? bestCircle;
            double fittedLimit = RoundLimit(tolerance, fitted.Radius);
            if (points.Count(point => Math.Abs(Distance(point, fitted.Center) - fitted.Radius) <= fittedLimit) < bestCount * 0.8)
                return null;
            // Coverage is in degrees of 5-degree bins: under 100 is rejected, and 160 or more
            // gives High.
            double coverage = ArcCoverage(best, fitted.Center);
            if (coverage < 100) return null;

            return new SectionResult
            {
                Shape = SectionShape.Round,
                Confidence = coverage >= 160 ? FitConfidence.High : FitConfidence.Medium,
                Center = fitted.Center,
                Height = fitted.Radius * 2,
                Width = fitted.Radius * 2,
            };
        }

        /// <summary>
        /// Caps the band at 12% of the radius, so small circles are judged more tightly: tolerance
        /// 5 at radius 30 gives 3.6.
        /// </summary>
        private static double RoundLimit(double tolerance, double radius)
        {
            return Math.Min(tolerance, 0.12 * radius);
        }

        // The centre of the circle drawn through one rounded end of an oval, with
        // the straight part of the centreline left out of the fit.
        private static (Point2, double)? EndCircle(List<Point2> flat, Point2 center, bool wide, double straight, int side)
        {
            // Keeps points beyond straight on the chosen side and needs 30 of them. It refines
            // three times, each time keeping points within max(5, 10% of the radius), and returns
            // null if too few remain.
            var outside = flat.Where(point => side * (wide ? point.X - center.X : point.Y - center.Y) > straight).ToList();
            if (outside.Count < MinimumPoints) return null;
            var fit = LeastSquaresCircle(outside);
            for (int pass = 0; pass < 3 && fit.HasValue; pass++)
            {
                var (fitCenter, radius) = fit.Value;
                var inliers = outside.Where(point =>
                    Math.Abs(Distance(point, fitCenter) - radius) <= Math.Max(5, radius * ProfileTolerance)).ToList();
                fit = inliers.Count < MinimumPoints ? null : LeastSquaresCircle(inliers);
            }
            return fit;
        }

        /// <summary>
        /// Circumcircle of three points. d is zero for collinear or repeated points, which return
        /// null; the centre uses the standard circumcentre formula and the radius is the distance
        /// to a.
        /// </summary>
        private static (Point2 Center, double Radius)? Circle(Point2 a, Point2 b, Point2 c)
        {
            double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-6) return null;

            double ax = a.X * a.X + a.Y * a.Y;
            double bx = b.X * b.X + b.Y * b.Y;
            double cx = c.X * c.X + c.Y * c.Y;
            var center = new Point2(
                (ax * (b.Y - c.Y) + bx * (c.Y - a.Y) + cx * (a.Y - b.Y)) / d,
                (ax * (c.X - b.X) + bx * (a.X - c.X) + cx * (b.X - a.X)) / d);
            return (center, Distance(a, center));
        }

        /// <summary>
        /// Algebraic circle fit. Coordinates are taken relative to the mean, the centre solves a 2
        /// by 2 linear system built from second and third moments, and the radius follows from the
        /// centre and the mean squared spread. The list must be non-empty, since Average throws on
        /// empty input. A vanishing determinant, as for collinear points, returns null.
        /// </summary>
        private static (Point2 Center, double Radius)? LeastSquaresCircle(List<Point2> points)
        {
            double meanX = points.Average(point => point.X);
            double meanY = points.Average(point => point.Y);
            double suu = 0, svv = 0, suv = 0, suuu = 0, svvv = 0, suvv = 0, svuu = 0;
            foreach (var point in points)
            {
                double u = point.X - meanX;
                double v = point.Y - meanY;
                suu += u * u;
                svv += v * v;
                suv += u * v;
                suuu += u * u * u;
                svvv += v * v * v;
                suvv += u * v * v;
                svuu += v * u * u;
            }

            double determinant = suu * svv - suv * suv;
            if (Math.Abs(determinant) < 1e-9) return null;
            double u0 = (suuu + suvv) / 2;
            double v0 = (svvv + svuu) / 2;
            double cu = (u0 * svv - v0 * suv) / determinant;
            double cv = (v0 * suu - u0 * suv) / determinant;
            double radius = Math.Sqrt(cu * cu + cv * cv + (suu + svv) / points.Count);
            return (new Point2(cu + meanX, cv + meanY), radius);
        }

        // Approximate arc of the circle that the supplied points cover.
        private static double ArcCoverage(List<Point2> points, Point2 center)
        {
            // Counts distinct 5-degree bins that hold at least one point and returns 5 per bin, so
            // points spread over a quarter circle give about 90.
            var bins = new HashSet<int>();
            foreach (var point in points)
                bins.Add((int)Math.Floor((Math.Atan2(point.Y - center.Y, point.X - center.X) + Math.PI) / (2 * Math.PI) * 72));
            return bins.Count * 5;
        }

        // The direction the faces run in, found by a coarse sweep over a quarter
        // turn and a finer one around the best angle.
        private static double FaceAngle(IReadOnlyList<Point2> points)
        {
            // A quarter turn suffices because Sharpness scores both rotated axes, so an angle and
            // that angle plus 90 degrees score alike up to bin boundaries. The fine sweep covers
            // ±2 degrees around the coarse best in 0.25-degree steps, and a later angle replaces
            // the best only when strictly better.
            double best = 0, bestScore = double.MinValue;
            void Evaluate(double degrees)
            {
                double score = Sharpness(points, degrees * Math.PI / 180.0);
                if (score <= bestScore) return;
                bestScore = score;
                best = degrees;
            }

            for (double degrees = 0; degrees < 90; degrees += 2) Evaluate(degrees);
            double coarse = best;
            for (double degrees = coarse - 2; degrees <= coarse + 2; degrees += 0.25) Evaluate(degrees);
            return best * Math.PI / 180.0;
        }

        /// <summary>
        /// Projects each point onto the two rotated axes in 4-unit bins and sums the squared bin
        /// counts. The sum peaks when points stack into few bins, as they do when faces line up
        /// with an axis. Example: 100 points in one bin score 10,000, while the same points spread
        /// over 25 bins of 4 score 400.
        /// </summary>
        private static double Sharpness(IReadOnlyList<Point2> points, double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            // Grid square counts rather than a density profile, so the achievable
            // value does not shrink as the footprint becomes sparse with distance.
            var u = new Dictionary<int, int>();
            var v = new Dictionary<int, int>();
            foreach (var point in points)
            {
                Count(u, (int)Math.Floor((point.X * cos + point.Y * sin) / 4));
                Count(v, (int)Math.Floor((point.Y * cos - point.X * sin) / 4));
            }
            return u.Values.Sum(value => (double)value * value)
                + v.Values.Sum(value => (double)value * value);
        }

        /// <summary>
        /// TryGetValue leaves count at 0 for a new key.
        /// </summary>
        private static void Count(Dictionary<int, int> bins, int key)
        {
            bins.TryGetValue(key, out int count);
            bins[key] = count + 1;
        }

        /// <summary>
        /// Builds a 1-unit histogram of positions across the face direction, finds its peaks as
        /// face lines, and turns the along-coordinates of each peak's points into a Segment via
        /// Span.
        /// </summary>
        private static List<Segment> FindSegments(List<Point2> points, bool horizontal)
        {
            var positions = points.Select(point => horizontal ? point.Y : point.X).ToArray();
            var along = points.Select(point => horizontal ? point.X : point.Y).ToArray();

            // offset leaves 20 empty bins below the lowest position, and the array length leaves
            // about 20 above the highest, so smoothing and peak checks have room at both ends.
            double offset = positions.Min() - 20;
            var density = new double[(int)(positions.Max() - offset) + 21];
            foreach (double position in positions) density[(int)(position - offset)]++;
            // A first smoothing at sigma 1.5 lets Noise estimate the line spread, and the final
            // smoothing and capture half-width scale with that spread. Example: spread 2 gives
            // sigma max(1.5, 1.4) = 1.5 and half-width max(4, 5) = 5.
            double raw = Noise(Smooth(density, 1.5));
            double[] smoothed = Smooth(density, Math.Max(1.5, 0.7 * raw));
            double width = Math.Max(4, 2.5 * raw);

            var peaks = Peaks(smoothed);
            var segments = new List<Segment>();
            for (int index = 0; index < peaks.Count; index++)
            {
                // Each peak owns the bins between the valleys to its neighbours, with the first
                // and last peaks unbounded outward, and takes only points within width of its
                // centre.
                double from = index == 0 ? double.MinValue : Valley(smoothed, peaks[index - 1], peaks[index]);
                double to = index == peaks.Count - 1 ? double.MaxValue : Valley(smoothed, peaks[index], peaks[index + 1]);
                double center = peaks[index] + 0.5;
                var extent = new List<double>();
                double sum = 0;
                for (int point = 0; point < positions.Length; point++)
                {
                    double bin = positions[point] - offset;
                    if (bin < from || bin >= to || Math.Abs(bin - center) > width) continue;
                    extent.Add(along[point]);
                    sum += positions[point];
                }
                // Fewer than 6 points, or no piece at least 25 long, gives no segment.
                if (extent.Count < 6) continue;
                var segment = Span(extent);
                if (segment == null) continue;
                segment.Horizontal = horizontal;
                // Position is the mean of the real positions, not the bin centre.
                segment.Position = sum / extent.Count;
                segments.Add(segment);
            }
            return segments;
        }

        // Gaussian smooth with unit bins; empty bins are skipped as sources.
        private static double[] Smooth(double[] values, double sigma)
        {
            // The kernel reaches three sigma and is not normalised, so its centre weight is 1 and
            // the output is a scaled sum rather than an average. Each non-empty bin adds its
            // kernel into its neighbours.
            int radius = (int)Math.Ceiling(sigma * 3);
            var kernel = new double[radius * 2 + 1];
            for (int offset = -radius; offset <= radius; offset++)
                kernel[offset + radius] = Math.Exp(-0.5 * offset * offset / (sigma * sigma));

            var result = new double[values.Length];
            for (int index = 0; index < values.Length; index++)
            {
                if (values[index] == 0) continue;
                for (int offset = -radius; offset <= radius; offset++)
                {
                    if (index + offset < 0 || index + offset >= values.Length) continue;
                    result[index + offset] += values[index] * kernel[offset + radius];
                }
            }
            return result;
        }

        // Gaussian sigma backed out of the run a line of bins spans at half height.
        private static double Noise(double[] density)
        {
            // Walks from the highest bin outwards until the value drops to half, and takes that
            // run as the full width at half height, which is 2.355 sigma for a Gaussian. The 1.5
            // smoothing is then removed in quadrature and the result is clamped to 0.5..6.
            // Example: a run of 6 gives sigma 2.55, then sqrt(6.5 - 2.25), about 2.06.
            int peak = Array.IndexOf(density, density.Max());
            double half = density[peak] / 2;
            int from = peak;
            while (from > 0 && density[from] > half) from--;
            int to = peak;
            while (to < density.Length - 1 && density[to] > half) to++;
            double sigma = (to - from) / 2.355;
            return Math.Min(6, Math.Sqrt(Math.Max(0.25, sigma * sigma - 1.5 * 1.5)));
        }

        private static List<int> Peaks(double[] density)
        {
            // Candidates are bins at least 6% of the highest and not lower than either neighbour,
            // so a flat top yields several adjacent candidates.
            double limit = density.Max() * 0.06;
            var candidates = new List<int>();
            for (int index = 1; index < density.Length - 1; index++)
            {
                if (density[index] < limit) continue;
                if (density[index] < density[index - 1] || density[index] < density[index + 1]) continue;
                candidates.Add(index);
            }

            // Two neighbouring peaks that the dip between them barely separates
            // are the same line seen twice, so only the higher one is kept.
            var peaks = new List<int>();
            foreach (int candidate in candidates)
            {
                if (peaks.Count > 0)
                {
                    int previous = peaks[peaks.Count - 1];
                    // Merges with the last kept peak when the lowest point between them stays
                    // above 70% of the lower peak. Example: peaks 100 and 80 with a dip of 60
                    // merge, since 60 > 56, and 100 is kept.
                    if (density[(int)Valley(density, previous, candidate)] > 0.7 * Math.Min(density[previous], density[candidate]))
                    {
                        if (density[candidate] > density[previous]) peaks[peaks.Count - 1] = candidate;
                        continue;
                    }
                }
                peaks.Add(candidate);
            }
            return peaks;
        }

        private static double Valley(double[] density, int from, int to)
        {
            // Index of the lowest bin from from to to inclusive, with the first winning ties;
            // returned as a double because FindSegments uses it as a bound on fractional bins.
            int valley = from;
            for (int index = from; index <= to; index++) if (density[index] < density[valley]) valley = index;
            return valley;
        }

        /// <summary>
        /// Sorts the list in place and splits it into pieces at gaps over 40. Each piece loses, at
        /// both ends, as many points as about 1.5 units of it hold on average, never fewer than one
        /// or two left. A piece is kept if it is then at least 25 long. Example: 200 points over
        /// 100 units lose 3 at each end.
        /// </summary>
        private static Segment Span(List<double> along)
        {
            along.Sort();
            double? start = null, end = null;
            double covered = 0;
            int first = 0;
            for (int index = 1; index <= along.Count; index++)
            {
                if (index < along.Count && along[index] - along[index - 1] <= SegmentGap) continue;
                int count = index - first;
                int trim = Math.Min((count - 1) / 2,
                    (int)(count * WebSideRatio / Math.Max(WebSideRatio, along[index - 1] - along[first])));
                double low = along[first + trim];
                double high = along[index - 1 - trim];
                if (high - low >= MinimumSegment)
                {
                    start ??= low;
                    end = high;
                    covered += high - low;
                }
                first = index;
            }
            return start == null ? null : new Segment { From = start.Value, To = end.Value, Covered = covered };
        }

        /// <summary>
        /// Each own face moves to the nearest crossing floor line at its To end if that is within
        /// 40, else at its From end if within 40; only one end moves. Covered changes by the same
        /// amount, shrinking if the floor line lies inside the face. Example: To 180 with a floor
        /// at 200 becomes 200 and Covered grows by 20.
        /// </summary>
        private static void ExtendToBackground(List<Segment> segments, List<Segment> background)
        {
            foreach (var segment in segments)
            {
                var faces = background.Where(face => face.Horizontal != segment.Horizontal).ToList();
                var end = faces.OrderBy(face => Math.Abs(face.Position - segment.To)).FirstOrDefault();
                var start = faces.OrderBy(face => Math.Abs(face.Position - segment.From)).FirstOrDefault();
                if (end != null && Math.Abs(end.Position - segment.To) <= SegmentGap)
                {
                    segment.Covered += end.Position - segment.To;
                    segment.To = end.Position;
                }
                else if (start != null && Math.Abs(start.Position - segment.From) <= SegmentGap)
                {
                    segment.Covered += segment.From - start.Position;
                    segment.From = start.Position;
                }
            }
        }

        // Where all the member's faces along a floor face lie on one side of it,
        // a little way off, the floor face is taken as the member's own face and
        // spans as far as the nearest of them.
        private static void AddHiddenFaces(List<Segment> segments, List<Segment> floors)
        {
            // Looks at own faces parallel to each floor whose span overlaps the floor's within 25.
            foreach (var floor in floors)
            {
                var others = segments.Where(item => item.Horizontal == floor.Horizontal
                    && item.From < floor.To + MinimumSegment
                    && item.To > floor.From - MinimumSegment).ToList();
                if (others.Count == 0) continue;

                // onHigh means every such face lies below the floor's position, onLow every one
                // above.
                bool onHigh = others.All(item => item.Position < floor.Position);
                bool onLow = others.All(item => item.Position > floor.Position);
                if (!onHigh && !onLow) continue;

                // nearest is the position closest to the floor; level gathers the faces within 10
                // of it, whose combined span becomes the new face's extent.
                double nearest = onHigh ? others.Max(item => item.Position) : others.Min(item => item.Position);
                double distance = Math.Abs(floor.Position - nearest);
                var level = others.Where(item => Math.Abs(item.Position - nearest) <= FlatOvalCell).ToList();
                double from = level.Min(item => item.From);
                double to = level.Max(item => item.To);
                // Skips floors within 10 of nearest or more than 60 from it.
                if (distance <= FlatOvalCell || distance > MaximumPlate) continue;
                // Skips when another parallel face 10 to 60 from nearest overlaps the level span
                // by at least 25.
                if (segments.Any(item => item.Horizontal == floor.Horizontal
                    && Math.Abs(item.Position - nearest) > FlatOvalCell
                    && Math.Abs(item.Position - nearest) <= MaximumPlate
                    && Math.Min(item.To, to) - Math.Max(item.From, from) >= MinimumSegment)) continue;
                // Skips floors lying inside the level span with more than 25 to spare at both
                // ends.
                if (floor.From > from + MinimumSegment && floor.To < to - MinimumSegment) continue;

                // The added face takes the floor's position with the level's extent and summed
                // coverage. Example: faces at Y=100 spanning -80..80 under a floor at Y=140 add a
                // face at 140 from -80 to 80.
                segments.Add(new Segment
                {
                    Horizontal = floor.Horizontal,
                    Position = floor.Position,
                    From = from,
                    To = to,
                    Covered = level.Sum(item => item.Covered),
                });
            }
        }

        // A face far longer than the member: twice as covered as a distant
        // parallel face and reaching past it both ways, or, lacking one, lying
        // beyond the ends of all crossing faces and well past them along its length.
        private static bool Oversized(Segment segment, List<Segment> segments)
        {
            // Example: a face covering 900 from -450 to 450 is oversized against a parallel face
            // 80 or more away covering 300 from -150 to 150.
            var full = segments.Where(item => item.Horizontal == segment.Horizontal
                && Math.Abs(item.Position - segment.Position) >= ForeignGap)
                .OrderByDescending(item => item.Covered).FirstOrDefault();
            if (full != null)
            {
                return segment.Covered >= full.Covered * 2
                    && segment.From < full.From - MinimumSegment
                    && segment.To > full.To + MinimumSegment;
            }

            // Without such a face, crossing faces covering at least 50 must all end within 25 on
            // one side of this face's line, and must sit at least 80 inside both its ends. This
            // face must also cover at least 2.5 times their combined extent.
            var others = segments.Where(item => item.Horizontal != segment.Horizontal
                && item.Covered >= DuctMinimumGap).ToList();
            if (others.Count == 0) return false;
            bool oneSided = others.All(item => item.To <= segment.Position + MinimumSegment)
                || others.All(item => item.From >= segment.Position - MinimumSegment);
            bool wide = others.Min(item => item.Position) >= segment.From + ForeignGap
                && others.Max(item => item.Position) <= segment.To - ForeignGap;
            return oneSided && wide && segment.Covered >= (others.Max(item => item.To) - others.Min(item => item.From)) * 2.5;
        }

        private static bool OnFace(Segment segment, Point2 point)
        {
            double flat = segment.Horizontal ? point.Y : point.X;
            return Math.Abs(flat - segment.Position) <= FlatOvalCell;
        }

        // A face counts as reaching the window when it comes within the margin
        // of the window's edge in either direction.
        private static bool ReachesWindow(Segment segment, double radius)
        {
            // Positions are relative to the window centre: radius 500 counts faces with To at
            // least 470 or From at most -470.
            return segment.To >= radius - WindowMargin || -segment.From >= radius - WindowMargin;
        }

        // A face that does not reach the window on both sides and is the longest of all.
        private static bool LongDuctFace(Segment segment, List<Segment> segments, double radius)
        {
            // Faces reaching both sides are never picked, and a tie for the highest coverage still
            // counts as longest.
            if (segment.To >= radius - WindowMargin && -segment.From >= radius - WindowMargin) return false;
            return segments.All(other => other.Covered <= segment.Covered);
        }

        // A face with strong crossing faces standing at both of its ends, so it
        // sits between walls rather than capping the section.
        private static bool BetweenWalls(Segment segment, List<Segment> segments)
        {
            // Walls are crossing faces at least 40% as covered whose span comes within 80 of this
            // face's line, and one must stand within 80 of each end.
            var walls = segments.Where(other => other.Horizontal != segment.Horizontal
                && other.Covered >= segment.Covered * DuctStrongShare
                && other.From <= segment.Position + ForeignGap
                && other.To >= segment.Position - ForeignGap).ToList();
            return walls.Any(wall => Math.Abs(wall.Position - segment.From) <= ForeignGap)
                && walls.Any(wall => Math.Abs(wall.Position - segment.To) <= ForeignGap);
        }

        // A face with a parallel one close by that covers at least twice as much.
        private static bool BesideStrongerFace(Segment segment, List<Segment> segments)
        {
            // Example: a face covering 100 with a parallel face 50 away covering 200 qualifies.
            return segments.Any(other => ReferenceEquals(other, segment) == false
                && other.Horizontal == segment.Horizontal
                && Math.Abs(other.Position - segment.Position) <= ForeignGap
                && other.Covered >= segment.Covered * 2);
        }

        /// <summary>
        /// leaning is true when background was found. It turns a one-edge reading with a middle
        /// face into a Medium I, and lets a three-edge box be a High rectangle rather than a C.
        /// </summary>
        private static SectionResult Classify(List<Segment> segments, double angle, bool leaning)
        {
            var (xMin, xMax) = Extent(segments, false);
            var (yMin, yMax) = Extent(segments, true);
            double width = xMax - xMin;
            double height = yMax - yMin;
            // Bands near each extreme are 22% of the size, at least 15; width 400 gives 88.
            double bandX = Math.Max(FlatOvalBand, 0.22 * width);
            double bandY = Math.Max(FlatOvalBand, 0.22 * height);

            // An outer face needs 45% of the size it runs along; the middle faces below need 40%.
            bool top = segments.Any(item => item.Horizontal && item.Position >= yMax - bandY && item.Covered >= 0.45 * width);
            bool bottom = segments.Any(item => item.Horizontal && item.Position <= yMin + bandY && item.Covered >= 0.45 * width);
            bool left = segments.Any(item => !item.Horizontal && item.Position <= xMin + bandX && item.Covered >= 0.45 * height);
            bool right = segments.Any(item => !item.Horizontal && item.Position >= xMax - bandX && item.Covered >= 0.45 * height);
            bool middleV = segments.Any(item => !item.Horizontal && item.Position > xMin + bandX && item.Position < xMax - bandX && item.Covered >= DuctStrongShare * height);
            bool middleH = segments.Any(item => item.Horizontal && item.Position > yMin + bandY && item.Position < yMax - bandY && item.Covered >= DuctStrongShare * width);
            bool plate = HasPlate(segments, width, height);

            // rotation counts quarter turns added to angle. Odd values swap Height and Width, so
            // the result is measured in its own orientation.
            int edges = (top ? 1 : 0) + (bottom ? 1 : 0) + (left ? 1 : 0) + (right ? 1 : 0);
            int rotation = 0;
            bool heightFloor = false, widthFloor = false;
            var alternatives = new List<SectionShape>();
            string reason = null;

            SectionShape shape;
            FitConfidence confidence;
            // Either size under 25 reads as a sliver of Unknown shape.
            if (Math.Min(width, height) < MinimumSegment)
            {
                shape = SectionShape.Unknown;
                confidence = FitConfidence.Low;
                reason = Localization.Get("error_sliver");
                alternatives.AddRange([SectionShape.Rectangle, SectionShape.I, SectionShape.C, SectionShape.L, SectionShape.T]);
            }
            else if (edges == 4)
            {
                shape = SectionShape.Rectangle;
                confidence = FitConfidence.High;
                // A box is turned so the reported height is the larger size.
                rotation = width > height ? 1 : 0;
            }
            else if (top && bottom && middleV)
            {
                shape = SectionShape.I;
                confidence = FitConfidence.High;
            }
            else if (left && right && middleH)
            {
                shape = SectionShape.I;
                confidence = FitConfidence.High;
                rotation = 1;
            }
            else if (edges == 1 && (middleV || middleH) && leaning)
            {
                shape = SectionShape.I;
                confidence = FitConfidence.Medium;
                rotation = top || bottom ? 0 : 1;
                alternatives.Add(SectionShape.T);
                reason = Localization.Get("error_leaning");
            }
            else if (edges == 1 && (middleV || middleH))
            {
                shape = SectionShape.T;
                rotation = top ? 0 : left ? 1 : bottom ? 2 : 3;
                bool elongated = rotation % 2 == 0 ? width / height > MaximumTeeRatio : height / width > MaximumTeeRatio;
                confidence = elongated ? FitConfidence.Low : FitConfidence.High;
                reason = elongated ? Localization.Get("error_elongated") : null;
            }
            else if (edges == 3)
            {
                // The missing side sets the turn: right missing gives 0, top 1, left 2, bottom 3.
                rotation = !right ? 0 : !top ? 1 : !left ? 2 : 3;
                // Without background, a plate pair makes it a C. Otherwise it is a rectangle, High
                // with background and Medium without, and in that case the open direction is
                // marked as a lower bound.
                if (!leaning && plate)
                {
                    shape = SectionShape.C;
                    confidence = FitConfidence.High;
                    alternatives.AddRange([SectionShape.Rectangle, SectionShape.I]);
                }
                else
                {
                    shape = SectionShape.Rectangle;
                    confidence = leaning ? FitConfidence.High : FitConfidence.Medium;
                    if (!leaning)
                    {
                        alternatives.Add(SectionShape.C);
                        reason = Localization.Get("error_open_side");
                        // An open side leaves the size across it a lower bound.
                        widthFloor = !left || !right;
                        heightFloor = !top || !bottom;
                    }
                    rotation = width > height ? 1 : 0;
                }
            }
            else if (edges == 2 && (top != bottom))
            {
                // One horizontal and one vertical outer face form a corner: bottom-left gives 0,
                // bottom-right 1, top-right 2, top-left 3.
                rotation = bottom && left ? 0 : bottom && right ? 1 : top && right ? 2 : 3;
                if (plate)
                {
                    shape = SectionShape.L;
                    confidence = FitConfidence.Medium;
                    alternatives.Add(SectionShape.Rectangle);
                }
                else
                {
                    shape = SectionShape.Rectangle;
                    confidence = FitConfidence.Low;
                    alternatives.Add(SectionShape.L);
                    rotation = width > height ? 1 : 0;
                }
                reason = Localization.Get("error_two_open");
            }
            else if (edges == 2)
            {
                // Only two opposite outer faces were found, so the box is a low-confidence guess.
                shape = SectionShape.Rectangle;
                confidence = FitConfidence.Low;
                rotation = width > height ? 1 : 0;
                alternatives.AddRange([SectionShape.I, SectionShape.C]);
                reason = Localization.Get("error_box_open");
            }
            else
            {
                shape = SectionShape.Unknown;
                confidence = FitConfidence.Low;
                reason = Localization.Get("error_no_edges");
                alternatives.AddRange([SectionShape.Rectangle, SectionShape.I, SectionShape.C, SectionShape.L, SectionShape.T]);
            }

            // The centre is taken in the rotated frame and rotated back, and the lower-bound flags
            // swap along with the sizes for odd turns.
            var result = new SectionResult
            {
                Shape = shape,
                Confidence = confidence,
                Angle = angle + rotation * Math.PI / 2,
                Center = new Point2((xMin + xMax) / 2, (yMin + yMax) / 2).Rotated(angle),
                Height = rotation % 2 == 0 ? height : width,
                Width = rotation % 2 == 0 ? width : height,
                HeightAtLeast = rotation % 2 == 0 ? heightFloor : widthFloor,
                WidthAtLeast = rotation % 2 == 0 ? widthFloor : heightFloor,
                Reason = reason,
            };
            result.Alternatives.AddRange(alternatives);
            // MeasurePlates gets the unrotated box centre because segment positions are in the
            // rotated frame.
            MeasurePlates(segments, result, new Point2((xMin + xMax) / 2, (yMin + yMax) / 2), rotation, angle);
            return result;
        }

        /// <summary>
        /// With vertical false this gives the X range: the positions of vertical faces together
        /// with the ends of horizontal faces, pulled 2 inward. Example: vertical faces at -100 and
        /// 100 and a horizontal face from -105 to 95 give -103 to 100. With no faces at all it
        /// returns MaxValue to MinValue.
        /// </summary>
        private static (double Min, double Max) Extent(List<Segment> segments, bool vertical)
        {
            var own = segments.Where(item => item.Horizontal == vertical).ToList();
            var across = segments.Where(item => item.Horizontal != vertical).ToList();
            double from = own.Count > 0 ? own.Min(item => item.Position) : double.MaxValue;
            double to = own.Count > 0 ? own.Max(item => item.Position) : double.MinValue;
            if (across.Count > 0)
            {
                double first = across.Min(item => item.From);
                double last = across.Max(item => item.To);
                from = Math.Min(from, first + 2);
                to = Math.Max(to, last - 2);
            }
            return (from, to);
        }

        // A plate shows as two parallel faces a plate's thickness apart that
        // overlap along their length.
        private static bool HasPlate(List<Segment> segments, double width, double height)
        {
            // The positive gap means each unordered pair is checked once, with b above a. The
            // faces must overlap by at least 30 along their length. Example: height 200 limits the
            // gap between horizontal faces to min(60, 70) = 60.
            foreach (var a in segments)
                foreach (var b in segments)
                {
                    double gap = b.Position - a.Position;
                    double face = a.Horizontal ? height : width;
                    if (a.Horizontal == b.Horizontal && gap >= MinimumPlate
                        && gap <= Math.Min(MaximumPlate, face * MaximumPlateRatio)
                        && Overlap(a, b) >= WindowMargin)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Negative when the spans do not meet.
        /// </summary>
        private static double Overlap(Segment a, Segment b)
        {
            return Math.Min(a.To, b.To) - Math.Max(a.From, b.From);
        }

        // Measures the web and flange thickness from the faces found where the
        // web and flanges of the classified shape should be.
        private static void MeasurePlates(List<Segment> segments, SectionResult result, Point2 center, int quarters, double angle)
        {
            // across collects offsets of faces parallel to the web, and along those parallel to
            // the flanges, both signed to read in the result's turned frame. held maps each signed
            // offset back to its raw offset from the centre.
            var across = new List<double>();
            var along = new List<double>();
            var held = new Dictionary<double, double>();
            foreach (var segment in segments)
            {
                double offset = segment.Position - (segment.Horizontal ? center.Y : center.X);
                // depth is true for faces that run along the result's height: vertical faces for
                // an even turn, horizontal ones for an odd turn.
                bool depth = segment.Horizontal == (quarters % 2 != 0);
                // Faces covering under 30% of the size they run along are skipped.
                if (segment.Covered < FlatOvalShare * (depth ? result.Height : result.Width)) continue;

                int direction = quarters % 4;
                // The sign flips horizontal faces for turns 2 and 3 and vertical faces for turns 1
                // and 2, matching where the result's axes point after the turn.
                double toward = (segment.Horizontal ? direction == 2 || direction == 3 : direction == 1 || direction == 2) ? -1 : 1;
                (depth ? across : along).Add(offset * toward);
                if (depth) held[offset * toward] = offset;
            }
            double half = result.Width / 2, far = result.Height / 2;

            switch (result.Shape)
            {
                case SectionShape.I:
                case SectionShape.T:
                    // The web is the spread of the faces within 30% of the width either side of
                    // the centre. The web centre is midway between the outermost two, converted
                    // back through held.
                    result.Web = Plate(across, -FlatOvalShare * result.Width, FlatOvalShare * result.Width);
                    if (result.Web != null)
                    {
                        var ends = across.Where(item => item >= -FlatOvalShare * result.Width && item <= FlatOvalShare * result.Width).ToList();
                        double middle = (held[ends.Min()] + held[ends.Max()]) / 2;
                        var offset = quarters % 2 == 0
                            ? new Point2(center.X + middle, center.Y)
                            : new Point2(center.X, center.Y + middle);
                        result.WebCenter = offset.Rotated(angle);
                    }
                    else
                    {
                        // Otherwise, faces in the band lying closer together than 2.5 form one web
                        // face, whose line is stored as WebFace for WebSide.
                        var ends = across.Where(item => item >= -FlatOvalShare * result.Width && item <= FlatOvalShare * result.Width).ToList();
                        if (ends.Count > 0 && ends.Max() - ends.Min() < MinimumPlate)
                        {
                            double middle = held[ends[0]];
                            var offset = quarters % 2 == 0
                                ? new Point2(center.X + middle, center.Y)
                                : new Point2(center.X, center.Y + middle);
                            result.WebFace = offset.Rotated(angle);
                        }
                    }
                    break;
                case SectionShape.C:
                case SectionShape.L:
                    // C and L webs are looked for on the negative side, from 5 past the edge to
                    // 40% of the width inward.
                    result.Web = Plate(across, -half - 5, -half + DuctStrongShare * result.Width);
                    break;
            }

            double? upper = null, lower = null;
            if (result.Shape == SectionShape.I || result.Shape == SectionShape.C || result.Shape == SectionShape.T)
                upper = Plate(along, far - MaximumPlateRatio * result.Height, far + 5);
            if (result.Shape == SectionShape.I || result.Shape == SectionShape.C || result.Shape == SectionShape.L)
                lower = Plate(along, -far - 5, -far + MaximumPlateRatio * result.Height);
            result.Flange = upper == null || lower == null
                ? upper ?? lower
                : (upper.Value + lower.Value) / 2;
        }

        // Which side of a lone web face the nearby points crowd on, as a
        // direction, when one side clearly outweighs the other.
        private static Point2? WebSide(IReadOnlyList<Point2> points, Point2 face, Point2 across)
        {
            // across is a unit vector along the result's angle; depth is each point's signed
            // distance from the face along it.
            int positive = 0, negative = 0;
            foreach (var point in points)
            {
                double depth = (point.X - face.X) * across.X + (point.Y - face.Y) * across.Y;
                double offset = Math.Abs(depth);
                // Only points 3 to 25 from the face count.
                if (offset < WebSideFrom || offset > WebSideTo) continue;
                if (depth > 0) positive++;
                else negative++;
            }
            // Returns the direction pointing away from the crowded side. Example: 60 points on the
            // positive side and 20 on the negative give minus across, since 60 ≥ 30 and 40 ≥ 20.
            if (positive >= WebSideRatio * negative && positive - negative >= WebSideMargin)
                return new Point2(-across.X, -across.Y);
            if (negative >= WebSideRatio * positive && negative - positive >= WebSideMargin)
                return across;
            return null;
        }

        // The spread of the face positions within the range, taken as a plate
        // thickness when it is at least a minimum plate and fits the range.
        private static double? Plate(List<double> positions, double from, double to)
        {
            // Example: positions -8, -1 and 40 with range -30..30 keep -8 and -1, giving 7.
            var near = positions.Where(item => item >= from && item <= to).OrderBy(item => item).ToList();
            if (near.Count < 2) return null;
            double thickness = near[near.Count - 1] - near[0];
            if (thickness < MinimumPlate || thickness > to - from) return null;
            return thickness;
        }

        private static double Distance(Point2 a, Point2 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
