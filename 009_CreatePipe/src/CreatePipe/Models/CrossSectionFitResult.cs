/*
 * Carries the outcome of a circular cross-section fit. On success it holds an axis line and radius
 * with quality figures such as inlier count, axial bin occupancy, RMS residual, angular coverage,
 * pick errors and score; on failure it holds a reason. InlierPoints starts empty and is filled in
 * place.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace CreatePipe.Models;

public class CrossSectionFitResult
{
    public bool Success { get; set; }
    public string FitMode { get; set; }
    public string FailureReason { get; set; }
    public XYZ AxisOrigin { get; set; }
    public XYZ AxisDirection { get; set; }
    public double Radius { get; set; }
    public int InlierCount { get; set; }
    public int AxialBinCount { get; set; }
    public int OccupiedAxialBinCount { get; set; }
    public double RootMeanSquareResidual { get; set; }
    public double AngularCoverageRadians { get; set; }
    public double PickRootMeanSquareError { get; set; }
    public double PickMaximumError { get; set; }
    public double PreferredRadiusDelta { get; set; }
    public int CandidateCount { get; set; }
    public int ProjectedPointCount { get; set; }
    public double Score { get; set; }
    public List<XYZ> InlierPoints { get; } = new();
}
