/*
 * Lets the user pick a structural framing member and another model element, then cuts openings
 * into the member so that its end stops at the other element's face. Execute keeps asking for
 * pairs, and Trim does the work for each pair. Trim builds a frame along the member's axis,
 * chooses which end overlaps the other element, finds the face that end enters, samples a grid
 * across the section and hands it to CutOptimizer for stepped profiles. Each combination of
 * opening faces is tried in a rolled-back SubTransaction and scored, and the best one is applied
 * in a single Transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TrimToFace.Core;
using eRefFace = Autodesk.Revit.Creation.eRefFace;
using R = l.aq;
using Vec = FitMember.Core.Point3;

namespace TrimToFace
{
    /// <summary>
    /// Manual mode lets Trim open, commit or roll back its own Transaction for each picked pair.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class TrimToFaceCommand : IExternalCommand
    {
        /// <summary>
        /// A trial cut is rejected if its measured clash or removed volume exceeds 1.5 times the
        /// optimizer's prediction plus the loss tolerance.
        /// </summary>
        private const double MaxRemovedRatio = 1.5;
        /// <summary>
        /// Passed to CutOptimizer.Solve and multiplied by the solution area to get the loss
        /// tolerance used when filtering trial cuts.
        /// </summary>
        private const double MaxLeft = 0.06561679790026247;
        /// <summary>
        /// This value, MinimumCell and MaxCells are passed to SectionGrid.Edges when it splits the
        /// cross-section into cells.
        /// </summary>
        private const double MergeDistance = 0.0032808398950131233;
        private const double MinimumCell = 0.00984251968503937;
        private const int MaxCells = 80;
        /// <summary>
        /// Corner probes sit at 90% of a cell's half-width and half-height, so they stay inside the
        /// cell.
        /// </summary>
        private const double CornerInset = 0.9;
        /// <summary>
        /// Smallest magnitude allowed for the face normal's component along the trim direction
        /// before it is used as a divisor.
        /// </summary>
        private const double MinimumTowards = 0.05;
        /// <summary>
        /// Face slopes are clamped to plus or minus this value.
        /// </summary>
        private const double MaxSlope = 20;
        private const double MinimumMargin = 0.05;
        /// <summary>
        /// Used both as a perpendicular test (absolute dot below it) and as a parallel test
        /// (absolute dot within it of 1).
        /// </summary>
        private const double ParallelTolerance = 0.01;
        private const double TinyVolume = 1e-6;

        /// <summary>
        /// Returns Cancelled when the license check fails, when there is no active document, or
        /// when the view is a sheet, schedule or drafting view. Returns Succeeded when the user
        /// cancels a pick. Any other exception is shown with its type, message and stack trace and
        /// returns Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!RalveTor.Licensing.LicenseGate.Ensure(commandData)) return Result.Cancelled;
            try
            {
                UIDocument uiDocument = commandData.Application.ActiveUIDocument;
                if (uiDocument == null)
                    return Result.Cancelled;
                View view = uiDocument.ActiveView;
                if (view == null || view is ViewSheet || view is ViewSchedule || view.ViewType == ViewType.DraftingView)
                {
                    Warn(R.A(), R.a());
                    return Result.Cancelled;
                }

                Document document = uiDocument.Document;

                // Each pair is trimmed and committed on its own. The loop ends only through a
                // cancelled pick or an exception.
                while (true)
                {
                    Element first, second;
                    try
                    {
                        // The first pick accepts any non-link model element. The second filter
                        // also excludes the first element's id, so the same element cannot be
                        // picked twice.
                        first = document.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new ModelFilter(null), R.B()));
                        second = document.GetElement(uiDocument.Selection.PickObject(ObjectType.Element, new ModelFilter(first.Id), R.b()));
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Succeeded;
                    }

                    // Either pick may be the framing member. If both are framing, the first pick
                    // is trimmed against the second.
                    FamilyInstance beam = IsFraming(first) ? first as FamilyInstance
                        : IsFraming(second) ? second as FamilyInstance : null;
                    if (beam == null)
                        Warn(R.C(), R.c());
                    else
                        Trim(document, beam, beam.Id == first.Id ? second : first);
                }
            }
            catch (Exception exception)
            {
                TaskDialog dialog = new TaskDialog(R.D()) { MainInstruction = R.d(), MainContent = exception.GetType().FullName + R.E() + exception.Message, ExpandedContent = exception.ToString() };
                dialog.Show();
                message = exception.Message;
                return Result.Failed;
            }
        }

        private static void Trim(Document document, FamilyInstance beam, Element other)
        {
            // Only members located by a straight line are handled. Arcs and point-located
            // instances get a warning.
            LocationCurve location = beam.Location as LocationCurve;
            Line axis = location == null ? null : location.Curve as Line;
            if (axis == null)
            {
                Warn(R.e(), R.F()); return;
            }

            List<Solid> beamSolids = Solids(beam);
            List<Solid> otherSolids = Solids(other);
            if (beamSolids.Count == 0 || otherSolids.Count == 0)
            {
                Warn(string.Format(R.f(), beamSolids.Count == 0 ? R.g() : R.G()));
                return;
            }

            // Builds an orthonormal frame: trim along the axis, refY as the instance's BasisY with
            // its axis component removed, and refZ as their cross product.
            XYZ trim = axis.Direction.Normalize();
            Transform transform = beam.GetTransform();
            XYZ refY = (transform.BasisY - trim * trim.DotProduct(transform.BasisY)).Normalize();
            XYZ refZ = trim.CrossProduct(refY).Normalize();

            // The points are tessellated edge points, so projecting them gives the member's
            // extents in the local frame. Because the frame is orthonormal, center is the world
            // position of that box's midpoint; a trim range of 2 to 10 gives an axial component of
            // 6 and halfLength 4.
            List<XYZ> vertices = beamSolids.SelectMany(Vertices).ToList();
            var trimRange = Range(vertices, trim);
            double trimMin = trimRange.Item1, trimMax = trimRange.Item2;
            var yRange = Range(vertices, refY);
            double yMin = yRange.Item1, yMax = yRange.Item2;
            var zRange = Range(vertices, refZ);
            double zMin = zRange.Item1, zMax = zRange.Item2;
            XYZ center = trim * ((trimMin + trimMax) / 2)
                         + refY * ((yMin + yMax) / 2)
                         + refZ * ((zMin + zMax) / 2);
            double halfLength = (trimMax - trimMin) / 2;
            // Diagonal of the cross-section box, for example 0.3 by 0.4 gives 0.5. It serves as
            // the size scale for reach, margin and cell size.
            double section = Math.Sqrt((yMax - yMin) * (yMax - yMin) + (zMax - zMin) * (zMax - zMin));

            // The overlap centroid decides which end is trimmed. A non-null centre with volume
            // under TinyVolume means the solids do not intersect, so there is nothing to trim.
            var overlap = Overlap(beamSolids, otherSolids);
            double overlapVolume = overlap.Item1;
            XYZ overlapCenter = overlap.Item2;
            int side;
            if (overlapCenter != null)
            {
                if (overlapVolume < TinyVolume)
                {
                    Warn(R.H(), R.h()); return;
                }
                // A centroid 3 units past center along trim gives side +1. A centroid exactly at
                // center also gives +1.
                side = (overlapCenter - center).DotProduct(trim) >= 0 ? 1 : -1;
            }
            else
            {
                // Overlap returns a null centre only when the boolean threw, so the other
                // element's bounding-box centre is used instead.
                BoundingBoxXYZ box = other.get_BoundingBox(null);
                if (box == null)
                {
                    Warn(R.H(), R.h()); return;
                }
                side = ((box.Min + box.Max) / 2 - center).DotProduct(trim) >= 0 ? 1 : -1;
            }

            // The reach of halfLength plus section also finds faces lying a little beyond the
            // member's end.
            List<FaceHit> otherHits = Hits(otherSolids, center, trim, halfLength + section);
            if (otherHits.Count == 0)
            {
                Warn(R.I(), R.i()); return;
            }
            FaceHit? chosen = TrimPlanner.EnteringHit(otherHits, ToVec(trim), side);
            if (!chosen.HasValue)
            {
                // Picks the warning: if hits exist on the trimmed side but none qualified, a
                // different message is shown than when no hits lie on that side.
                bool underBeam = otherHits.Any(hit => hit.Along * side > 0);
                Warn(underBeam ? R.J() : R.I(),
                     underBeam ? R.j() : R.i());
                return;
            }

            // Points from the member's centre toward the end being trimmed. Grid distances in
            // Sample are measured along it.
            XYZ towards = trim * side;
            XYZ normal = ToXyz(chosen.Value.Normal).Normalize();
            double beamVolumeTotal = beamSolids.Sum(solid => solid.Volume);
            // Ten percent of the section, but at least MinimumMargin: a section of 0.3 gives 0.05,
            // and a section of 1.0 gives 0.1.
            double margin = Math.Max(section * 0.1, MinimumMargin);

            using (Transaction transaction = new Transaction(document, R.D()))
            {
                // Warnings raised by openings are deleted so they do not interrupt. Errors are
                // left to normal handling.
                FailureHandlingOptions failures = transaction.GetFailureHandlingOptions();
                failures.SetFailuresPreprocessor(new QuietWarnings());
                transaction.SetFailureHandlingOptions(failures);
                transaction.Start();

                // Must follow transaction.Start, because ReferencePlanes creates sketch planes
                // inside a SubTransaction.
                var refPlanes = SweepPlanes(ReferencePlanes(document, beam, trim, center, refY, refZ), center, refY, refZ);
                RefPlane planeAlongY = refPlanes.Item1;
                RefPlane planeAlongZ = refPlanes.Item2;
                XYZ onPlaneY = ToXyz(planeAlongY.Normal);
                XYZ onPlaneZ = ToXyz(planeAlongZ.Normal);
                // For the face plane, the shift along towards per unit move across is
                // -(n·across)/(n·towards). A normal with n·towards 0.707 and n·ny -0.707 gives
                // slopeY 1.
                double into = normal.DotProduct(towards);
                // A face nearly parallel to the axis would make the division blow up, so the
                // divisor is replaced with -0.05 and the results are clamped.
                into = Math.Abs(into) < MinimumTowards ? -MinimumTowards : into;
                double slopeY = Clamp(-normal.DotProduct(onPlaneY) / into);
                double slopeZ = Clamp(-normal.DotProduct(onPlaneZ) / into);

                SectionGrid sample = Sample(beamSolids, otherSolids, center, towards, onPlaneY, onPlaneZ, slopeY, slopeZ, vertices, section, halfLength);
                // A null grid or an unsolvable grid rolls back the empty transaction and warns.
                CutSolution solution = sample == null ? null : CutOptimizer.Solve(sample, slopeY, slopeZ, MaxLeft);
                if (sample == null || solution == null)
                {
                    transaction.RollBack();
                    Warn(R.H(), R.h()); return;
                }

                // Farthest beam end across all cells plus the margin, so the profile extends past
                // the member's end.
                double travel = Ends(sample).Max() + margin;
                double joggle = document.Application.ShortCurveTolerance * 2;
                // The row profile uses the Z cell edges and slopeZ and is drawn in the plane
                // facing Y. It is spanned by towards and the other plane's normal; the column
                // profile mirrors this.
                List<XYZ> rows = ToPlane(CutOptimizer.Profile(sample.ZEdges, solution.RowOffsets, slopeZ, travel, margin, joggle), center, planeAlongY, towards, onPlaneZ);
                List<XYZ> columns = ToPlane(CutOptimizer.Profile(sample.YEdges, solution.ColumnOffsets, slopeY, travel, margin, joggle), center, planeAlongZ, towards, onPlaneY);
                // For example, an area of 0.2 gives a tolerance of about 0.0131.
                double lossTolerance = solution.Area * MaxLeft;

                // Each profile is tried with both opening faces. A null profile contributes a
                // single null face, so at most four combinations are scored.
                eRefFace?[] both = { eRefFace.CenterY, eRefFace.CenterZ };
                eRefFace?[] single = { null };
                (eRefFace?, eRefFace?)? option = null;
                double best = double.MaxValue;
                foreach (eRefFace? rowFace in rows == null ? single : both)
                    foreach (eRefFace? columnFace in columns == null ? single : both)
                    {
                        var fit = Score(document, beam, rows, rowFace, columns, columnFace, otherSolids, beamVolumeTotal);
                        // For example, a predicted clash of 0.01 with a tolerance of 0.002 allows
                        // up to 0.017 of measured clash.
                        if (!fit.HasValue || fit.Value.Item1 > solution.Clash * MaxRemovedRatio + lossTolerance
                            || fit.Value.Item2 > solution.Removed * MaxRemovedRatio + lossTolerance)
                            continue;
                        // Clash weighs 4 and removed volume weighs 3; clash 0.002 with removed
                        // 0.05 scores 0.158. The lowest score wins.
                        double score = 3 * fit.Value.Item2 + 4 * fit.Value.Item1;
                        if (score < best)
                        {
                            best = score;
                            option = (rowFace, columnFace);
                        }
                    }

                // The chosen cut is redone for real. If no option survived or the real cut fails,
                // the transaction rolls back and the final warning is shown.
                if (option.HasValue && Cut(document, beam, rows, option.Value.Item1, columns, option.Value.Item2))
                {
                    transaction.Commit();
                    return;
                }
                transaction.RollBack();
            }
            Warn(R.K(), R.k());
        }

        /// <summary>
        /// Cuts the row opening first, then the column opening, stopping at the first failure. A
        /// null profile or null face skips its opening, and skipping both returns true.
        /// </summary>
        private static bool Cut(Document document, FamilyInstance beam, List<XYZ> rows, eRefFace? rowFace,
            List<XYZ> columns, eRefFace? columnFace)
        {
            if (rows != null && rowFace.HasValue && !TryOpening(document, beam, rows, rowFace.Value))
                return false;
            return columns == null || !columnFace.HasValue || TryOpening(document, beam, columns, columnFace.Value);
        }

        /// <summary>Cut and measure; undone. (overlap with the other part, volume removed.)</summary>
        private static (double, double)? Score(Document document, FamilyInstance beam,
            List<XYZ> rows, eRefFace? rowFace, List<XYZ> columns, eRefFace? columnFace,
            List<Solid> other, double before)
        {
            // The rollback in finally leaves the document unchanged whether the cut fails, throws
            // or succeeds. Volumes are measured from the regenerated geometry before the rollback.
            // Returns null for a failed cut or for one that removes less than TinyVolume.
            using (SubTransaction trial = new SubTransaction(document))
            {
                trial.Start();
                try
                {
                    if (!Cut(document, beam, rows, rowFace, columns, columnFace))
                        return null;
                    List<Solid> after = Solids(beam);
                    double removed = before - after.Sum(solid => solid.Volume);
                    return removed < TinyVolume ? null
                        : ((double, double)?)(other.Sum(solid => CommonVolume(after, solid)), removed);
                }
                finally { trial.RollBack(); }
            }
        }

        /// <summary>Per cell of the cross-section: how far the beam reaches and where the other part's face begins.</summary>
        private static SectionGrid Sample(List<Solid> beam, List<Solid> other, XYZ center, XYZ trim, XYZ ny, XYZ nz,
            double slopeY, double slopeZ, List<XYZ> vertices, double section, double halfLength)
        {
            // Cell size is section/32 but at least MinimumCell; a section of 0.5 gives about
            // 0.0156. Edges come from vertex offsets along ny and nz, and fewer than two edges on
            // either axis means no cells.
            double cellSize = Math.Max(section / 32, MinimumCell);
            double[] yEdges = SectionGrid.Edges(vertices.Select(point => (point - center).DotProduct(ny)),
                MergeDistance, cellSize, MaxCells);
            double[] zEdges = SectionGrid.Edges(vertices.Select(point => (point - center).DotProduct(nz)),
                MergeDistance, cellSize, MaxCells);
            if (yEdges.Length < 2 || zEdges.Length < 2)
                return null;

            SectionGrid grid = new SectionGrid(yEdges, zEdges);
            // Long enough that each probe spans past both member ends and well into the other
            // element.
            double reach = halfLength + 2 * section;
            SolidCurveIntersectionOptions options = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };

            for (int column = 0; column < grid.Columns; column++)
                for (int row = 0; row < grid.Rows; row++)
                {
                    XYZ cellCenter = center + ny * grid.YCenter(column) + nz * grid.ZCenter(row);
                    Line line = Line.CreateBound(cellCenter - trim * reach, cellCenter + trim * reach);

                    // Top is the farthest distance along trim at which this cell's centre line is
                    // still inside the beam. Cells the beam does not cross keep null End and Face.
                    double? top = null;
                    foreach (var interval in beam.SelectMany(solid => Inside(solid, line, options, center, trim)))
                        top = Math.Max(top ?? double.MinValue, interval.Item2);
                    if (top == null)
                        continue;

                    double? floor = null;
                    double halfY = (grid.YEdges[column + 1] - grid.YEdges[column]) / 2 * CornerInset;
                    double halfZ = (grid.ZEdges[row + 1] - grid.ZEdges[row]) / 2 * CornerInset;
                    // Probes the cell centre and four inset corners. Each segment of the other
                    // element that ends ahead of center has its entry shifted back to the cell
                    // centre by the slopes; with slopeY 1, deltaY 0.01 and an entry of 0.50, the
                    // result is 0.49. The smallest result is kept.
                    foreach ((double deltaY, double deltaZ) in new[] { (0d, 0d), (-halfY, -halfZ), (halfY, -halfZ),
                        (-halfY, halfZ), (halfY, halfZ) })
                    {
                        XYZ corner = cellCenter + ny * deltaY + nz * deltaZ;
                        Line probe = Line.CreateBound(corner - trim * reach, corner + trim * reach);
                        foreach (var interval in other.SelectMany(solid => Inside(solid, probe, options, center, trim)))
                        {
                            double entry = interval.Item1;
                            if (interval.Item2 > 0)
                                floor = Math.Min(floor ?? double.MaxValue,
                                    entry - slopeY * deltaY - slopeZ * deltaZ);
                        }
                    }

                    grid.End[column, row] = top;
                    // Face stays null when no probe meets the other element ahead of center.
                    grid.Face[column, row] = floor;
                }
            return grid;
        }

        /// <summary>Segments of a probe inside a solid, as distances along the trim direction.</summary>
        private static List<(double, double)> Inside(Solid solid, Line line, SolidCurveIntersectionOptions options, XYZ center, XYZ trim)
        {
            // Endpoints are measured from center along trim and ordered low to high. A Revit error
            // while intersecting yields an empty list, so that probe counts as a miss.
            List<(double, double)> result = new List<(double, double)>();
            try
            {
                SolidCurveIntersection crossing = solid.IntersectWithCurve(line, options);
                for (int index = 0; index < crossing.SegmentCount; index++)
                {
                    Curve section = crossing.GetCurveSegment(index);
                    double first = (section.GetEndPoint(0) - center).DotProduct(trim);
                    double second = (section.GetEndPoint(1) - center).DotProduct(trim);
                    result.Add((Math.Min(first, second), Math.Max(first, second)));
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            return result;
        }

        /// <summary>
        /// Yields the beam reach of every cell the beam crosses. Trim takes the maximum to set the
        /// sweep travel.
        /// </summary>
        private static IEnumerable<double> Ends(SectionGrid grid)
        {
            for (int column = 0; column < grid.Columns; column++)
                for (int row = 0; row < grid.Rows; row++)
                    if (grid.End[column, row].HasValue)
                        yield return grid.End[column, row].Value;
        }

        /// <summary>
        /// Keeps slopes within plus or minus MaxSlope: 35 becomes 20 and -50 becomes -20.
        /// </summary>
        private static double Clamp(double slope) => Math.Max(-MaxSlope, Math.Min(MaxSlope, slope));

        /// <summary>Sweep profile in a reference plane, or null when there is no profile.</summary>
        private static List<XYZ> ToPlane(List<(double, double)> profile, XYZ center, RefPlane plane,
            XYZ trim, XYZ across)
        {
            if (profile == null)
                return null;
            XYZ normal = ToXyz(plane.Normal);
            // Projects center onto the plane along its normal, so the profile lies in the plane
            // and stays level with center in the other directions. Each (along, across) point maps
            // to origin + trim·along + across·across.
            XYZ origin = center + normal * (ToXyz(plane.Origin) - center).DotProduct(normal);
            return profile.Select(point => origin + trim * point.Item1 + across * point.Item2).ToList();
        }

        /// <summary>The two perpendicular reference planes that best face the beam's Y and Z directions.</summary>
        private static (RefPlane, RefPlane) SweepPlanes(List<RefPlane> planes, XYZ center, XYZ refY, XYZ refZ)
        {
            // The Y plane is the one whose normal is most aligned with refY. The second plane must
            // be perpendicular to it; the most Z-aligned perpendicular plane is chosen. With none,
            // two planes through center facing refY and refZ are used.
            RefPlane sweepY = planes.OrderByDescending(plane => Math.Abs(plane.Normal.Dot(ToVec(refY)))).First();
            List<RefPlane> other = planes.Where(plane => Math.Abs(plane.Normal.Dot(sweepY.Normal)) < ParallelTolerance).ToList();
            if (other.Count == 0)
                return (new RefPlane(ToVec(center), ToVec(refY)), new RefPlane(ToVec(center), ToVec(refZ)));
            return (sweepY, other.OrderByDescending(plane => Math.Abs(plane.Normal.Dot(ToVec(refZ)))).First());
        }

        /// <summary>Beam centre reference planes parallel to the axis; padded with planes through the centre.</summary>
        private static List<RefPlane> ReferencePlanes(Document document, FamilyInstance beam, XYZ axis,
            XYZ center, XYZ refY, XYZ refZ)
        {
            List<RefPlane> seen = new List<RefPlane>();
            // SketchPlane.Create adds elements to the document, so it runs in a SubTransaction
            // that is rolled back afterwards. Only the plane data is kept.
            using (SubTransaction probe = new SubTransaction(document))
            {
                probe.Start();
                foreach (FamilyInstanceReferenceType type in new[] { FamilyInstanceReferenceType.CenterFrontBack,
                    FamilyInstanceReferenceType.CenterLeftRight, FamilyInstanceReferenceType.CenterElevation })
                    foreach (Reference reference in beam.GetReferences(type))
                        try
                        {
                            Plane plane = SketchPlane.Create(document, reference).GetPlane();
                            XYZ normal = plane.Normal.Normalize();
                            // Keeps planes containing the axis direction (normal perpendicular to
                            // it) and skips any parallel to one already kept. References that
                            // cannot become a sketch plane are skipped.
                            if (Math.Abs(normal.DotProduct(axis)) < ParallelTolerance
                                && !seen.Any(known => Math.Abs(Math.Abs(known.Normal.Dot(ToVec(normal))) - 1d) < ParallelTolerance))
                                seen.Add(new RefPlane(ToVec(plane.Origin), ToVec(normal)));
                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
                probe.RollBack();
            }
            // Adds planes through center facing refY and refZ when no kept plane is parallel to
            // them.
            foreach (XYZ normal in new[] { refY, refZ })
                if (!seen.Any(known => Math.Abs(Math.Abs(known.Normal.Dot(ToVec(normal))) - 1d) < ParallelTolerance))
                    seen.Add(new RefPlane(ToVec(center), ToVec(normal)));
            return seen;
        }

        /// <summary>
        /// Sums the intersection of each solid with other. A boolean that throws or returns null
        /// adds 0.
        /// </summary>
        private static double CommonVolume(List<Solid> solids, Solid other)
        {
            double volume = 0;
            foreach (Solid solid in solids)
            {
                try
                {
                    Solid common = BooleanOperationsUtils.ExecuteBooleanOperation(solid, other, BooleanOperationsType.Intersect);
                    volume += common == null ? 0 : common.Volume;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { }
            }
            return volume;
        }

        private static bool TryOpening(Document document, FamilyInstance beam, List<XYZ> points, eRefFace face)
        {
            try
            {
                // Joins each point to the next and the last back to the first, so four points make
                // four edges, the last one from point 3 to point 0.
                CurveArray rectangle = new CurveArray();
                for (int index = 0; index < points.Count; index++)
                    rectangle.Append(Line.CreateBound(points[index], points[(index + 1) % points.Count]));
                if (document.Create.NewOpening(beam, rectangle, face) == null)
                    return false;
                // Regenerates so a following opening, or the volume measurement in Score, sees the
                // cut geometry. A Revit exception or a null opening returns false.
                document.Regenerate();
                return true;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return false;
            }
        }

        private static List<FaceHit> Hits(List<Solid> solids, XYZ center, XYZ axis, double reach)
        {
            // Casts an unbound line through center along the axis, so faces on both sides are
            // found. Hits beyond reach or without a UV point are dropped. Each kept hit records
            // its distance, point and face normal.
            Line ray = Line.CreateUnbound(center, axis);
            List<FaceHit> hits = new List<FaceHit>();
            foreach (Solid solid in solids)
                foreach (Face face in solid.Faces)
                {
                    IntersectionResultArray results;
                    if (face.Intersect(ray, out results) != SetComparisonResult.Overlap || results == null)
                        continue;
                    foreach (IntersectionResult result in results)
                    {
                        XYZ point = result.XYZPoint;
                        double along = (point - center).DotProduct(axis);
                        if (Math.Abs(along) > reach || result.UVPoint == null)
                            continue;
                        XYZ normal = face.ComputeNormal(result.UVPoint).Normalize();
                        hits.Add(new FaceHit(along, ToVec(point), ToVec(normal)));
                    }
                }
            return hits;
        }

        /// <summary>Shared volume and its centre; a null centre when the boolean operation fails.</summary>
        private static (double, XYZ) Overlap(List<Solid> beam, List<Solid> other)
        {
            double volume = 0;
            XYZ centre = XYZ.Zero;
            try
            {
                foreach (Solid first in beam)
                    foreach (Solid second in other)
                    {
                        Solid common = BooleanOperationsUtils.ExecuteBooleanOperation(first, second, BooleanOperationsType.Intersect);
                        if (common == null || common.Volume <= TinyVolume)
                            continue;
                        volume += common.Volume;
                        // Centroids are weighted by volume and later divided by the total: volumes
                        // 1 and 3 with centroids at x 0 and 4 give x 3.
                        centre += common.ComputeCentroid() * common.Volume;
                    }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return (0, null); }
            // With no real overlap the centre is XYZ.Zero, not null, which Trim treats as no
            // intersection.
            return (volume, volume > TinyVolume ? centre / volume : XYZ.Zero);
        }

        private static (double, double) Range(List<XYZ> points, XYZ direction)
        {
            double from = double.MaxValue, to = double.MinValue;
            foreach (XYZ point in points)
            {
                double value = point.DotProduct(direction);
                from = Math.Min(from, value);
                to = Math.Max(to, value);
            }
            return (from, to);
        }

        /// <summary>Tessellated edge points of a solid.</summary>
        private static IEnumerable<XYZ> Vertices(Solid solid)
        {
            // Tessellating edges adds points along curved edges, not only their end vertices, so
            // extents and grid edges follow curved sections.
            foreach (Edge edge in solid.Edges)
                foreach (XYZ point in edge.Tessellate())
                    yield return point;
        }

        private static List<Solid> Solids(Element element)
        {
            List<Solid> solids = new List<Solid>();
            // Fine detail level is requested for the geometry.
            GeometryElement geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geometry != null)
                Collect(geometry, solids);
            return solids;
        }

        private static void Collect(GeometryElement geometry, List<Solid> solids)
        {
            // Nested geometry instances are collected recursively through GetInstanceGeometry.
            // Solids at or below TinyVolume are dropped.
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                if (solid != null && solid.Volume > TinyVolume)
                    solids.Add(solid);
                else if (item is GeometryInstance instance)
                    Collect(instance.GetInstanceGeometry(), solids);
            }
        }

        /// <summary>
        /// True only for family instances in the structural framing category.
        /// </summary>
        private static bool IsFraming(Element element)
        {
            return element is FamilyInstance && element.Category != null
                && element.Category.Id == new ElementId(BuiltInCategory.OST_StructuralFraming);
        }

        private static Vec ToVec(XYZ point) { return new Vec(point.X, point.Y, point.Z); }
        private static XYZ ToXyz(Vec point) { return new XYZ(point.X, point.Y, point.Z); }

        /// <summary>
        /// Content is optional, so a one-line warning shows only the main instruction.
        /// </summary>
        private static void Warn(string instruction, string content = null)
        {
            TaskDialog dialog = new TaskDialog(R.D()) { MainInstruction = instruction };
            if (content != null)
                dialog.MainContent = content;
            dialog.Show();
        }

        /// <summary>
        /// The first pick passes null, so only the model-category and non-link checks apply.
        /// AllowReference returns false, so only whole elements can be picked.
        /// </summary>
        private sealed class ModelFilter : ISelectionFilter
        {
            private readonly ElementId picked;
            public ModelFilter(ElementId picked) { this.picked = picked; }
            public bool AllowElement(Element element)
            {
                return (picked == null || element.Id != picked) && element.Category != null
                    && element.Category.CategoryType == CategoryType.Model && !(element is RevitLinkInstance);
            }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }

        private sealed class QuietWarnings : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes every warning-level failure and continues. Other severities are left to
            /// normal handling.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                        failuresAccessor.DeleteWarning(failure);
                return FailureProcessingResult.Continue;
            }
        }
    }
}
