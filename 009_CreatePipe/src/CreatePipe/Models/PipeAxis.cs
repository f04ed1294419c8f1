/*
 * Holds a fitted axis line with its fit statistics; ProjectOntoAxis returns the closest point on
 * that line.
 */
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class PipeAxis
{
    public bool Success { get; set; }
    public XYZ Origin { get; set; }
    public XYZ Direction { get; set; }
    public int InlierCount { get; set; }
    public double RootMeanSquareResidual { get; set; }
    public string FailureReason { get; set; }

    public XYZ ProjectOntoAxis(XYZ point)
    {
        // A failed axis returns the input point unchanged.
        if (!Success || point == null)
            return point;

        // Assumes Direction has unit length; otherwise the projected point is scaled wrongly.
        double t = (point - Origin).DotProduct(Direction);
        return Origin + Direction * t;
    }
}
