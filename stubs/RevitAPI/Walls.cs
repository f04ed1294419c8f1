// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A wall's own solid: unless geometry was set, a box <see cref="Width"/> thick, centred on the
    /// straight location line and <see cref="Height"/> tall above it, so moving the line moves the
    /// wall's faces and bounding box with it.
    /// </summary>
    public partial class Wall
    {
        /// <summary>The wall's thickness (stand-in hook for test set-up).</summary>
        public double Width { get; set; }

        /// <summary>The wall's height above its location line (stand-in hook for test set-up).</summary>
        public double Height { get; set; }

        public override GeometryElement get_Geometry(Options options)
        {
            GeometryElement given = base.get_Geometry(options);
            if (given != null || Width <= 0 || Height <= 0 || !(Location is LocationCurve { Curve: Line line }))
            {
                return given;
            }

            XYZ side = Orientation * (Width / 2);
            XYZ[] corners = { line.GetEndPoint(0) - side, line.GetEndPoint(1) - side, line.GetEndPoint(1) + side, line.GetEndPoint(0) + side };
            var loop = new CurveLoop();
            for (int i = 0; i < corners.Length; i++)
            {
                loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]));
            }

            return new GeometryElement(new[] { GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, Height) });
        }
    }
}
