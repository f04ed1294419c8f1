using Autodesk.Revit.DB;

namespace CreatePipe.Models;

/// <summary>
/// One picked point on a surface, with the pick ray it was found along.
/// </summary>
public class PickedSurfacePoint
{
    public XYZ Point { get; set; }
    public XYZ RayOrigin { get; set; }
    /// <summary>
    /// The direction points from the eye into the model, so a larger depth means farther from the
    /// viewer.
    /// </summary>
    public XYZ RayDirectionIntoModel { get; set; }
    public double DistanceToCursorRay { get; set; }
    public double DepthAlongRay { get; set; }
}
