using Autodesk.Revit.DB;
using RoundWalls.Core;

namespace RoundWalls;

/// <summary>
/// Turns each Revit wall into a WallRecord; a wall the tool cannot move still yields a record
/// carrying the reason, so it can be listed and flagged.
/// </summary>
internal static class WallReader
{
    /// <summary>
    /// Only wall instances are read, not wall types; every one gets a record, supported or not.
    /// </summary>
    public static List<WallRecord> ReadAll(Document document) =>
        new FilteredElementCollector(document)
            .OfClass(typeof(Wall))
            .WhereElementIsNotElementType()
            .Cast<Wall>()
            .Select(Read)
            .ToList();

    public static WallRecord Read(Wall wall)
    {
        var name = Name(wall);

        var reason = Unsupported(wall);
        if (reason is not null)
            return new WallRecord(wall.Id, name, reason);

        // The casts hold because Unsupported has already required a LocationCurve whose curve is a
        // Line.
        var curve = (Line)((LocationCurve)wall.Location).Curve;
        var outward = wall.Orientation;
        // The exterior face is looked for along the wall's orientation and the interior face
        // against it, so each search keeps the face lying farthest out on its own side.
        var exteriorFace = OuterFace(wall, ShellLayerType.Exterior, outward);
        var interiorFace = OuterFace(wall, ShellLayerType.Interior, outward.Negate());
        var box = wall.get_BoundingBox(null);
        // Without both faces and a bounding box the gap and the vertical extent cannot be
        // measured, so the wall is flagged rather than read.
        if (exteriorFace is null || interiorFace is null || box is null)
            return new WallRecord(wall.Id, name, Text.NoFace);

        // A pinned or grouped wall is recorded as locked.
        string? locked = wall.Pinned ? Text.Pinned
            : wall.GroupId != ElementId.InvalidElementId ? Text.InGroup
            : null;

        return new WallRecord(wall.Id, name, null)
        {
            Locked = locked,
            Start = curve.GetEndPoint(0),
            End = curve.GetEndPoint(1),
            FaceA = exteriorFace,
            FaceB = interiorFace,
            Bottom = box.Min.Z,
            Top = box.Max.Z,
            Exterior = wall.WallType is { Function: WallFunction.Exterior },
            LevelId = wall.LevelId,
        };
    }

    /// <summary>
    /// The reason a wall cannot be corrected, or null when it can. Curtain,
    /// stacked, zero length, a slanted curve or a non-vertical cross section
    /// all break the assumption that one translation is the whole job.
    /// </summary>
    public static string? Unsupported(Wall wall) =>
        wall.WallType is { Kind: WallKind.Curtain } ? Text.IsCurtain : wall.IsStackedWall || wall.IsStackedWallMember ? Text.IsStacked :
        wall.Location is not LocationCurve { Curve: Line line } || line.Length < 1e-6 ? Text.NotStraight :
        Math.Abs(line.Direction.Z) > 1e-6 ? Text.NotVertical :
        wall.CrossSection != WallCrossSection.Vertical ? Text.Variable :
        null;

    /// <summary>
    /// The origin of the side face lying farthest along <paramref name="outward"/>,
    /// among the planar side faces parallel to it; null when there is none.
    /// </summary>
    static XYZ? OuterFace(Wall wall, ShellLayerType side, XYZ outward)
    {
        IList<Reference> faces;
        try { faces = HostObjectUtils.GetSideFaces(wall, side); }
        catch (Exception) { return null; }

        XYZ? best = null;
        var depth = double.MinValue;
        foreach (var reference in faces)
        {
            // A face counts only if it is planar and its normal lies within about 0.8 degrees of
            // the outward axis, in either sense; the dot product of unit vectors is the cosine of
            // the angle between them.
            if (wall.GetGeometryObjectFromReference(reference) is not PlanarFace { FaceNormal: var normal } face ||
                Math.Abs(normal.DotProduct(outward)) <= 0.9999) continue;
            var along = face.Origin.DotProduct(outward);
            // With a tie the first face found is kept, because only a strictly farther face
            // replaces it.
            if (along <= depth) continue;
            depth = along;
            best = face.Origin;
        }
        return best;
    }

    public static string Name(Wall wall) => wall.WallType is {} type
        ? string.IsNullOrEmpty(type.FamilyName) ? type.Name : type.FamilyName + Text.Dash + type.Name
        : Text.Wall;
}
