/*
 * Stores a fitted pipe axis as an origin and a direction, with fit statistics, and projects points
 * onto that line.
 */
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

/// <summary>
/// Best-fit axis of a pipe.
/// </summary>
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
        if (!Success || point == null)
        {
            return point;
        }

        // The dot product gives distance along the axis only when Direction is unit length. For
        // example, origin (0,0,0), direction (1,0,0) and point (3,4,0) give parameter 3 and
        // projection (3,0,0).
        double parameter = (point - Origin).DotProduct(Direction);
        return Origin + (Direction * parameter);
    }
}
