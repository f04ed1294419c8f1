/*
 * Holds a picked point with a ray origin, an inward ray direction, a distance to the cursor ray
 * and a depth along the ray.
 */
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class PickedSurfacePoint
{
    public XYZ Point { get; set; }
    public XYZ RayOrigin { get; set; }
    public XYZ RayDirectionIntoModel { get; set; }
    public double DistanceToCursorRay { get; set; }
    public double DepthAlongRay { get; set; }
}
