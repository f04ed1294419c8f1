/*
 * Holds the outcome of a cylinder axis refinement as settable properties. These are a success
 * flag, the axis origin, direction and radius, support figures (slices, inliers, residual, pick
 * error, direction change, score) and a FailureReason string.
 */
using Autodesk.Revit.DB;
using CreatePipe.Models;

namespace CreatePipe.Services
{
    /// <summary>
    /// Result of a cylinder axis refinement.
    /// </summary>
    internal sealed class CylinderAxisRefinement
    {
        public bool Success { get; set; }
        public XYZ AxisOrigin { get; set; }
        public XYZ AxisDirection { get; set; }
        public double Radius { get; set; }
        public int UsedSliceCount { get; set; }
        public int InlierCount { get; set; }
        public double RootMeanSquareResidual { get; set; }
        public double PickMaximumError { get; set; }
        public double DirectionChangeDegrees { get; set; }
        public double Score { get; set; }
        public string FailureReason { get; set; }
    }
}
