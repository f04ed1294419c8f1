/*
 * Holds the outcome of fitting a pipe run: success or a reason, measured and catalogue diameters,
 * diagnostics, and axis end points filled in place.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CreatePipe.Models;

public class PipeFitResult
{
    public bool Success { get; set; }
    public string FailureReason { get; set; }
    public double MeasuredDiameter { get; set; }
    public double CatalogDiameter { get; set; }
    public PipeFitDiagnostics Diagnostics { get; set; }
    public List<XYZ> AxisEndPoints { get; } = new();
}
