namespace FitMember.Core;

/// <summary>
/// A cloud point in a member's section frame: X and Y across the axis, T along it from the start.
/// </summary>
internal readonly struct SectionPoint
{
    public SectionPoint(double x, double y, double t) { X = x; Y = y; T = t; }
    public double X { get; }
    public double Y { get; }
    public double T { get; }

    /// <summary>The point in the cross-section, without its place along the axis.</summary>
    public Point2 Flat => new(X, Y);
}
