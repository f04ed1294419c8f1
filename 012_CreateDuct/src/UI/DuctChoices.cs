/*
 * Keeps duct choices in static properties, so values persist across command runs while the
 * assembly stays loaded; ids start invalid, FullLength starts true and Slice starts at 400.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using CreateDuct.Core;

namespace CreateDuct.UI;

internal static class DuctChoices
{
    public static ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
    public static ElementId LevelId { get; set; } = ElementId.InvalidElementId;
    public static Dictionary<DuctProfile, ElementId> TypeByProfile { get; } = new();
    public static bool FullLength { get; set; } = true;
    public static double Slice { get; set; } = 400;
}
