using Autodesk.Revit.DB;

namespace CreatePipe.Models;

/// <summary>
/// Process-local memory of the last settings used in this Revit session.
/// </summary>
public static class LastUsedSettings
{
    /// <summary>
    /// Static, so values persist only for the process lifetime and are shared by all documents.
    /// InvalidElementId means nothing has been remembered yet.
    /// </summary>
    public static ElementId PipeTypeId { get; set; } = ElementId.InvalidElementId;
    public static ElementId SystemTypeId { get; set; } = ElementId.InvalidElementId;
    public static ElementId LevelId { get; set; } = ElementId.InvalidElementId;
}
