using Autodesk.Revit.DB;

namespace CreatePipe.Models
{
    /// <summary>Point selected from a surface plus ray diagnostics.</summary>
    public class PickedSurfacePoint
    {
        /// <summary>
        /// Model coordinates in feet.
        /// </summary>
        public XYZ Point { get; set; }
        public XYZ RayOrigin { get; set; }
        public XYZ RayDirectionIntoModel { get; set; }
        public double DistanceToCursorRay { get; set; }
        /// <summary>
        /// Smaller means nearer the eye; used to choose between clouds.
        /// </summary>
        public double DepthAlongRay { get; set; }
    }
}
