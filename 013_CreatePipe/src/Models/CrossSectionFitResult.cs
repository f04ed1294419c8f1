/*
 * Carries the outcome of fitting a circle to a cross-section: a success flag with failure text,
 * the fitted axis and radius, and counts, errors and a score for judging the fit.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

/// <summary>
/// Result of fitting a circular cross-section.
/// </summary>
public class CrossSectionFitResult
{
    public bool Success { get; set; }
    public string FitMode { get; set; }
    public string FailureReason { get; set; }
    public XYZ? AxisOrigin { get; set; }
    public XYZ? AxisDirection { get; set; }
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
    /// <summary>
    /// Get-only and created empty with each result, so callers add points rather than replace the
    /// list.
    /// </summary>
    public List<XYZ> InlierPoints { get; } = new List<XYZ>();
}
