/*
 * Collects values from a pipe fit for inspection: pick end points, fitted center and radius, axial
 * bin counts, radial RMS residual and the axis.
 */
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class PipeFitDiagnostics
{
    public XYZ PickStart { get; set; }
    public XYZ PickEnd { get; set; }
    public XYZ FittedCenter { get; set; }
    public double FittedRadius { get; set; }
    public int AxialBinCount { get; set; }
    public int OccupiedAxialBinCount { get; set; }
    public double RadialResidualRms { get; set; }
    public PipeAxis Axis { get; set; }
}
