/*
 * Holds the pipe type, system type and level ids for creating pipes, plus a per-slice point cap.
 */
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class PipeCreationSettings
{
    public ElementId PipeTypeId { get; set; }
    public ElementId SystemTypeId { get; set; }
    public ElementId LevelId { get; set; }

    public int MaxPointsPerSlice { get; set; } = 2000;

    /// <summary>
    /// Sets only the three ids, so MaxPointsPerSlice keeps its default of 2000.
    /// </summary>
    public static PipeCreationSettings CreateAutomatic(
        ElementId pipeTypeId,
        ElementId systemTypeId,
        ElementId levelId)
    {
        return new PipeCreationSettings
        {
            PipeTypeId = pipeTypeId,
            SystemTypeId = systemTypeId,
            LevelId = levelId
        };
    }
}
