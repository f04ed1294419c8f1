/*
 * Places one structural member for a fitted sketch and then adjusts it so its section matches the
 * sketch outline. Place creates either a point-based vertical column or a curve-driven beam or
 * column, then runs Turn, Center, SnapToFaces and, for beams, TopJustify in that order. Each of
 * these steps reads the member's current geometry through Points and Section, so every step
 * regenerates the document after it changes anything; otherwise the next step would measure stale
 * geometry. Sketch data is in millimetres, and coordinates are converted to Revit's internal feet
 * and back through the Feet constant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using FitMember.Core;

namespace FitMember;

/// <summary>
/// Places a structural member for a fitted sketch and aligns its section with it.
/// </summary>
internal static class MemberPlacer {
    /// <summary>
    /// Millimetres per foot: dividing a millimetre value by this gives Revit's internal feet, and
    /// multiplying feet by it gives millimetres.
    /// </summary>
    private const double Feet = 304.8;
    /// <summary>
    /// Largest horizontal length of the unit snap direction for which a column is still treated as
    /// upright.
    /// </summary>
    private const double VerticalTolerance = 0.002;

    /// <summary>
    /// Places one member for the request, then turns, centres and snaps it.
    /// </summary>
    public static FamilyInstance Place(Document document, PlaceRequest request) {
        // A family symbol has to be active before instances of it can be created, and the
        // regeneration makes the activation take effect.
        if (!request.Type.IsActive) {
            request.Type.Activate();
            document.Regenerate();
        }
        var (startPreview, endPreview) = request.Axis.PlacedEnds(request.Fit.Offset);
        var start = Model(startPreview);
        var end = Model(endPreview);
        // Horizontal length of the snap direction: for a direction of (0.001, 0.001, 1) this is
        // about 0.0014, which is at most 0.002, so the column is placed as upright.
        bool upright = request.Column && Math.Sqrt(request.Axis.Snap.Direction.X * request.Axis.Snap.Direction.X +
            request.Axis.Snap.Direction.Y * request.Axis.Snap.Direction.Y) <= VerticalTolerance;
        FamilyInstance instance = upright
            ? PlaceVerticalColumn(document, request, start, end)
            : document.Create.NewFamilyInstance(Line.CreateBound(start, end), request.Type, request.Level,
                request.Column ? StructuralType.Column : StructuralType.Beam);
        document.Regenerate();
        if (!request.Column) KeepLevel(document, instance, request.Level, start, end);
        if (!request.Column) {
            // Disallowing joins at both ends stops automatic joins from trimming or extending the
            // beam away from the sketched endpoints.
            StructuralFramingUtils.DisallowJoinAtEnd(instance, 0);
            StructuralFramingUtils.DisallowJoinAtEnd(instance, 1);
            // An interim justification is set here; TopJustify replaces it at the end and moves
            // the member back so its geometry stays where it was.
            SetInteger(instance, BuiltInParameter.YZ_JUSTIFICATION, 0);
            SetInteger(instance, BuiltInParameter.Y_JUSTIFICATION, 1);
            SetInteger(instance, BuiltInParameter.Z_JUSTIFICATION, 1);
        }
        // Thickness values are in millimetres and are converted to feet; names with no matching
        // parameter are skipped.
        foreach (var change in request.Thickness)
            instance.LookupParameter(change.Key)?.Set(change.Value / Feet);
        // Regenerates only when a thickness or beam setting may have changed the geometry.
        if (request.Thickness.Count > 0 || !request.Column) document.Regenerate();
        Turn(document, instance, request, upright);
        Center(document, instance, request);
        SnapToFaces(document, instance, request);
        if (!request.Column) TopJustify(document, instance, request.Axis);
        return instance;
    }

    /// <summary>
    /// Works by taking the centre of the sampled edge points before and after changing the
    /// justification, then moving the member by the difference so that only the reference line
    /// changes.
    /// </summary>
    private static void TopJustify(Document document, FamilyInstance instance, MemberAxis axis) {
        // Change the justification, then move the member back to where its geometry was.
        var target = BoxCenter(Points(instance, axis));
        SetInteger(instance, BuiltInParameter.YZ_JUSTIFICATION, 0);
        SetInteger(instance, BuiltInParameter.Y_JUSTIFICATION, 2);
        SetInteger(instance, BuiltInParameter.Z_JUSTIFICATION, 0);
        document.Regenerate();
        var result = BoxCenter(Points(instance, axis));
        if (target == null || result == null) return;
        var correction = target - result;
        // Corrections of at most 1e-6 feet are not applied.
        if (correction.GetLength() <= 1e-6) return;
        ElementTransformUtils.MoveElement(document, instance.Id, correction);
        document.Regenerate();
    }

    /// <summary>
    /// Centre of the axis-aligned box around the points; for example, X values of 0 and 4 give an X
    /// of 2. An empty list gives null, so callers can skip the move.
    /// </summary>
    private static XYZ? BoxCenter(List<XYZ> points) => points.Count == 0
        ? null : new((points.Min(point => point.X) + points.Max(point => point.X)) / 2,
            (points.Min(point => point.Y) + points.Max(point => point.Y)) / 2,
            (points.Min(point => point.Z) + points.Max(point => point.Z)) / 2);

    /// <summary>
    /// Does nothing when the reference level parameter is missing, read-only or already on the
    /// sketch level.
    /// </summary>
    private static void KeepLevel(Document document, FamilyInstance instance, Level level, XYZ start, XYZ end) {
        var parameter = instance.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
        if (parameter == null || parameter.IsReadOnly || parameter.AsElementId() == level.Id) return;
        // Restore the sketch level, then reassert the curve.
        parameter.Set(level.Id);
        document.Regenerate();
        if (instance.Location is LocationCurve location) {
            // Setting the level can shift the member, so the curve is assigned again from the
            // original sketch ends.
            location.Curve = Line.CreateBound(start, end);
            document.Regenerate();
        }
    }

    private static void SnapToFaces(Document document, FamilyInstance instance, PlaceRequest request) {
        // A tolerance of zero or less turns snapping off.
        if (request.SnapTolerance <= 0) return;
        var points = Points(instance, request.Axis).Select(point =>
            new Point3(point.X * Feet, point.Y * Feet, point.Z * Feet)).ToList();
        var outline = instance.get_BoundingBox(null);
        if (points.Count == 0 || outline == null) return;

        // Host search margin in millimetres: with a tolerance of 20 the bounding box grows by 70
        // mm, which is 70 / 304.8 feet, on every side.
        const double pad = 50;
        XYZ padding = new((request.SnapTolerance + pad) / Feet, (request.SnapTolerance + pad) / Feet,
            (request.SnapTolerance + pad) / Feet);
        ElementFilter categories = new ElementMulticategoryFilter(new List<BuiltInCategory> {
            BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Walls
        });
        var faces = new List<SnapFace>();
        // Only floors, roofs and walls whose bounding boxes touch the padded member box are
        // considered, and only those that are HostObjects.
        var hosts = new FilteredElementCollector(document).WhereElementIsNotElementType()
            .WherePasses(categories).WherePasses(new BoundingBoxIntersectsFilter(
                new Outline(new XYZ(outline.Min.X - padding.X, outline.Min.Y - padding.Y, outline.Min.Z - padding.Z),
                    new XYZ(outline.Max.X + padding.X, outline.Max.Y + padding.Y, outline.Max.Z + padding.Z)))).OfType<HostObject>();
        foreach (var host in hosts) {
            foreach (var faceReference in HostFaces(host)) {
                // Only planar faces are offered to FaceSnapper; curved faces are skipped.
                if (host.GetGeometryObjectFromReference(faceReference) is not PlanarFace planar) continue;
                var origin = planar.Origin;
                var normal = planar.FaceNormal;
                faces.Add(new SnapFace(new Point3(origin.X * Feet, origin.Y * Feet, origin.Z * Feet), new Point3(normal.X, normal.Y, normal.Z),
                    point => Covers(planar, point), host.Category?.Name + ":" + host.Id));
            }
        }
        // The member points, face origins and the tolerance are all in millimetres, so the
        // returned move is also in millimetres.
        var snap = FaceSnapper.Snap(points, request.Axis.Direction, faces, request.SnapTolerance);
        // Moves of 0.1 mm or less are ignored.
        if (snap.Move.Length <= 0.1) return;
        ElementTransformUtils.MoveElement(document, instance.Id,
            new XYZ(snap.Move.X / Feet, snap.Move.Y / Feet, snap.Move.Z / Feet));
        document.Regenerate();
    }

    /// <summary>Side faces for walls except curtain walls; bottom faces for other hosts.</summary>
    private static IList<Reference> HostFaces(HostObject host) {
        // A Revit application exception for one host yields no faces for that host instead of
        // ending the snap.
        try {
            if (host is Wall wall && wall.WallType?.Kind == WallKind.Curtain)
                return new List<Reference>();
            return host is Wall hostWall
                ? HostObjectUtils.GetSideFaces(hostWall, ShellLayerType.Exterior)
                    .Concat(HostObjectUtils.GetSideFaces(hostWall, ShellLayerType.Interior)).ToList()
                : HostObjectUtils.GetBottomFaces(host);
        } catch (Autodesk.Revit.Exceptions.ApplicationException) { return new List<Reference>(); }
    }

    /// <summary>
    /// A point counts as covered when its offset to the projection on the face runs along the face
    /// normal, meaning the cross product is at most 1e-3 feet; a projection that returns null means
    /// the face does not cover the point.
    /// </summary>
    private static bool Covers(PlanarFace face, Point3 point) {
        var xyz = new XYZ(point.X / Feet, point.Y / Feet, point.Z / Feet);
        var projected = face.Project(xyz);
        return projected != null && (xyz - projected.XYZPoint).CrossProduct(face.FaceNormal).GetLength() <= 1e-3;
    }

    private static XYZ Model(Point3 point) => new(point.X / Feet, point.Y / Feet, point.Z / Feet);

    private static FamilyInstance PlaceVerticalColumn(Document document, PlaceRequest request, XYZ start, XYZ end) {
        // The end with the lower Z becomes the base, whatever order the ends came in.
        var lower = start.Z <= end.Z ? start : end;
        var upper = start.Z <= end.Z ? end : start;
        // The column sits on the base level; its top is the highest level below the upper end.
        var instance = document.Create.NewFamilyInstance(new XYZ(lower.X, lower.Y, request.Level.ProjectElevation),
            request.Type, request.Level, StructuralType.Column);
        // For example, with levels at 0, 10 and 20 feet, a base level at 0 and an upper end at 15,
        // the top level is the one at 10 and the top offset is 5. If no level qualifies, the base
        // level is used as the top level.
        var top = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().Where(level =>
            level.ProjectElevation <= upper.Z && level.ProjectElevation > request.Level.ProjectElevation)
            .OrderByDescending(level => level.ProjectElevation).FirstOrDefault() ?? request.Level;
        instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(top.Id);
        instance.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
            ?.Set(upper.Z - top.ProjectElevation);
        var offset = instance.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
        if (offset == null) return instance;
        // Lifts the base from the level's elevation up to the lower sketch end.
        offset.Set(lower.Z - request.Level.ProjectElevation);
        return instance;
    }

    private static void SetInteger(FamilyInstance instance, BuiltInParameter name, int value) {
        var parameter = instance.get_Parameter(name);
        // Parameters that are missing or read-only are left unchanged.
        if (parameter != null && !parameter.IsReadOnly) parameter.Set(value);
    }

    /// <summary>
    /// Picks the candidate section angle that best matches the sketch, applies it,
    /// and falls back to the opposite angle when the result does not match.
    /// </summary>
    private static void Turn(Document document, FamilyInstance instance, PlaceRequest request, bool vertical) {
        // The sampled section is scored at each candidate angle without changing the model; a
        // candidate replaces the current best only when it improves the score by more than 0.01
        // mm, so earlier candidates win near-ties.
        var candidates = CrossSectionAngle.Candidates(request.Fit.Angle);
        var shape = Section(instance, request.Axis);
        if (shape.Count == 0) return;
        double best = 0;
        double bestScore = double.MaxValue;
        foreach (var angle in candidates) {
            double score = Mismatch(shape.Select(point => point.Rotated(angle)).ToList(), request);
            if (score < bestScore - 0.01) {
                bestScore = score;
                best = angle;
            }
        }
        // A best angle of zero means no rotation.
        if (Math.Abs(best) < 1e-9) return;
        double current = Apply(document, instance, vertical, best, 0);
        double actual = Mismatch(Section(instance, request.Axis), request);
        // The applied rotation is kept when the measured mismatch is within 1 mm of the predicted
        // one; otherwise the opposite angle is tried, and if that is worse the best angle is
        // applied again.
        if (actual <= bestScore + 1) return;
        current = Apply(document, instance, vertical, Normalize(-best), current);
        var fallback = Mismatch(Section(instance, request.Axis), request);
        if (fallback > actual) Apply(document, instance, vertical, best, current);
    }

    private static double Normalize(double angle) => CrossSectionAngle.Normalize(angle);

    private static double Apply(Document document, FamilyInstance instance, bool vertical,
        double angle, double current) {
        // An upright column is rotated about a vertical line through its location point by the
        // difference from the current angle, while a beam's bend direction angle is set to the
        // absolute value. The return value becomes the next call's current angle.
        if (vertical) {
            var origin = ((LocationPoint)instance.Location).Point;
            ElementTransformUtils.RotateElement(document, instance.Id,
                Line.CreateBound(origin, origin + XYZ.BasisZ), angle - current);
        } else {
            instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE)?.Set(angle);
        }
        document.Regenerate();
        return angle;
    }

    /// <summary>
    /// Shifts the shape so its middle lies on the outline's middle, then averages each point's
    /// distance to the outline in millimetres; an empty shape scores worst.
    /// </summary>
    private static double Mismatch(List<Point2> shape, PlaceRequest request) {
        if (shape.Count == 0) return double.MaxValue;
        var shapeMiddle = Middle(shape, request.Fit.Angle);
        var outlineMiddle = Middle(request.Fit.Outline, request.Fit.Angle);
        var shift = outlineMiddle - shapeMiddle;
        return shape.Select(point => point + shift).Average(point =>
            SectionOutline.Distance(request.Fit.Outline, point));
    }

    private static void Center(Document document, FamilyInstance instance, PlaceRequest request) {
        var shape = Section(instance, request.Axis);
        if (shape.Count == 0) return;
        var delta = Middle(request.Fit.Outline, request.Fit.Angle) - Middle(shape, request.Fit.Angle);
        // Offsets of 1 mm or less are not applied.
        if (Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y) <= 1) return;
        // Move along the section axes U and V by the section offset.
        var world = request.Axis.U * delta.X + request.Axis.V * delta.Y;
        ElementTransformUtils.MoveElement(document, instance.Id, new XYZ(world.X / Feet, world.Y / Feet, world.Z / Feet));
        document.Regenerate();
    }

    /// <summary>
    /// The points are rotated into the frame of the fit angle, the centre of their box is taken
    /// there, and the result is rotated back. The middle therefore follows the sketch's tilted box
    /// rather than the U and V axes.
    /// </summary>
    private static Point2 Middle(IReadOnlyList<Point2> points, double angle) {
        var world = points.Select(point => point.Rotated(-angle)).ToList();
        return new Point2((world.Min(point => point.X) + world.Max(point => point.X)) / 2,
            (world.Min(point => point.Y) + world.Max(point => point.Y)) / 2).Rotated(angle);
    }

    private static List<Point2> Section(FamilyInstance instance, MemberAxis axis) =>
        Points(instance, axis).Select(model => {
            // Converts each point to millimetres relative to the axis start and projects it onto U
            // and V to get 2D section coordinates.
            var point = new Point3(model.X * Feet, model.Y * Feet, model.Z * Feet) - axis.Start;
            return new Point2(point.Dot(axis.U), point.Dot(axis.V));
        }).ToList();

    /// <summary>
    /// Samples points along the solid edges of the member that do not run
    /// along its axis, including nested instance geometry.
    /// </summary>
    private static List<XYZ> Points(FamilyInstance instance, MemberAxis axis) {
        var list = new List<XYZ>();
        // Fine detail level is requested so the sampled edges come from the detailed geometry.
        var geometry = instance.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
        if (geometry != null) Collect(geometry, axis, list);
        return list;
    }

    private static void Collect(GeometryElement geometry, MemberAxis axis, List<XYZ> points) {
        foreach (var item in geometry) {
            // Solids with no real volume are skipped.
            if (item is Solid { Volume: > 1e-9 } solid) {
                foreach (Edge edge in solid.Edges) {
                    var polyline = edge.Tessellate();
                    var span = polyline[^1] - polyline[0];
                    var direction = new Point3(span.X, span.Y, span.Z);
                    // Edges whose chord runs mostly along the axis are skipped; when the axis
                    // direction is a unit vector, this drops edges within 60 degrees of it,
                    // leaving the section edges.
                    if (Math.Abs(direction.Dot(axis.Direction)) > 0.5 * direction.Length) continue;
                    // Each tessellated segment adds four points, at 0, 1/4, 1/2 and 3/4 of its
                    // length.
                    for (int i = 0; i + 1 < polyline.Count; i++)
                        for (int bar = 0; bar < 4; bar++) points.Add(polyline[i] +
                            (polyline[i + 1] - polyline[i]) * (bar / 4.0));
                }
            } else if (item is GeometryInstance instanceGeometry) {
                // Nested family geometry is walked recursively into the same list.
                var nested = instanceGeometry.GetInstanceGeometry();
                if (nested != null) Collect(nested, axis, points);
            }
        }
    }
}
