/*
 * Reports whether pipe creation succeeded, a failure reason, and created pipe ids in a get-only
 * list that starts empty.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class PipeCreationResult
{
    public bool Success { get; set; }
    public string FailureReason { get; set; }
    public List<ElementId> PipeIds { get; } = new List<ElementId>();
}
