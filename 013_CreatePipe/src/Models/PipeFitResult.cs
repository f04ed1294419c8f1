/*
 * Reports a pipe fit outcome with measured and catalog diameters, optional diagnostics, and axis
 * end points in a get-only list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class PipeFitResult
{
    public bool Success { get; set; }
    public string FailureReason { get; set; }
    public double MeasuredDiameter { get; set; }
    public double CatalogDiameter { get; set; }
    public PipeFitDiagnostics? Diagnostics { get; set; }

    public List<XYZ> AxisEndPoints { get; } = new List<XYZ>();
}
