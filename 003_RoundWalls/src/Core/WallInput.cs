namespace RoundWalls.Core;

/// <summary>
/// One straight wall reduced to what the core needs: its location line in
/// plan, a point on each of its two faces, and its base and top.
/// </summary>
public sealed class WallInput(
    double x0, double y0, double x1, double y1,
    double faceAx, double faceAy, double faceBx, double faceBy,
    double z0, double z1, bool reference, bool locked = false)
{
    public double X0 { get; } = x0;
    public double Y0 { get; } = y0;
    public double X1 { get; } = x1;
    public double Y1 { get; } = y1;
    public double FaceAx { get; } = faceAx;
    public double FaceAy { get; } = faceAy;
    public double FaceBx { get; } = faceBx;
    public double FaceBy { get; } = faceBy;
    /// <summary>
    /// Base and top are sorted here, so Z0 &lt;= Z1 holds whichever order they are passed in.
    /// </summary>
    public double Z0 { get; } = Math.Min(z0, z1);
    public double Z1 { get; } = Math.Max(z0, z1);

    /// <summary>The wall is a reference wall.</summary>
    public bool Reference { get; } = reference;

    /// <summary>
    /// The wall must not be moved, for instance because it is pinned or grouped.
    /// </summary>
    public bool Locked { get; } = locked;

    /// <summary>Length on plan.</summary>
    public double Length => Math.Sqrt((X1 - X0) * (X1 - X0) + (Y1 - Y0) * (Y1 - Y0));
}
