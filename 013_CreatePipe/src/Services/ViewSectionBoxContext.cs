/*
 * Wraps a 3D view's section box so model points and lines can be tested against it in the box's
 * own local frame, which may be rotated. The constructor reads the box once and caches the
 * transform and its inverse. Every query first checks IsActive. When no box applies, Contains
 * returns true, ToSectionLocal returns null, CreateExpandedModelPlanes returns an empty list, and
 * TryIntersectLine uses a caller-given model box instead. Line clipping uses the slab method, with
 * UpdateSlab narrowing a parameter interval one axis at a time.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CreatePipe.Services;

internal class ViewSectionBoxContext
{
    private readonly View3D _view;
    private readonly BoundingBoxXYZ _sectionBox;
    /// <summary>
    /// Maps box-local coordinates to model coordinates. Its inverse, _modelToBox, drives the
    /// containment and intersection tests.
    /// </summary>
    private readonly Transform _boxToModel;
    private readonly Transform _modelToBox;

    public ViewSectionBoxContext(View3D view)
    {
        _view = view;
        // A null view or an inactive section box leaves IsActive false and both transforms unset.
        // The later checks on IsActive keep the transforms from being used in that state.
        IsActive = view != null && view.IsSectionBoxActive;

        if (IsActive)
        {
            _sectionBox = view.GetSectionBox();
            if (_sectionBox == null)
            {
                IsActive = false;
            }
            else
            {
                // A null box transform is treated as identity, so local and model coordinates
                // coincide.
                _boxToModel = _sectionBox.Transform ?? Transform.Identity;
                _modelToBox = _boxToModel.Inverse;
            }
        }
    }

    public bool IsActive { get; private set; }

    /// <summary>
    /// Compares box-local coordinates with Min and Max, so rotated boxes work. Tolerance widens
    /// every face outward: with Min.X 0, Max.X 10 and tolerance 0.1, local X 10.05 passes and 10.2
    /// fails. Inactive or null input counts as inside.
    /// </summary>
    public bool Contains(XYZ modelPoint, double tolerance)
    {
        if (!IsActive || _sectionBox == null || modelPoint == null)
        {
            return true;
        }

        XYZ localPoint = _modelToBox.OfPoint(modelPoint);
        return localPoint.X >= _sectionBox.Min.X - tolerance
            && localPoint.X <= _sectionBox.Max.X + tolerance
            && localPoint.Y >= _sectionBox.Min.Y - tolerance
            && localPoint.Y <= _sectionBox.Max.Y + tolerance
            && localPoint.Z >= _sectionBox.Min.Z - tolerance
            && localPoint.Z <= _sectionBox.Max.Z + tolerance;
    }

    /// <summary>
    /// Transforms a Model-space point into the Section Box's local coordinate axis.
    /// </summary>
    public XYZ? ToSectionLocal(XYZ? modelPoint)
    {
        // Unlike Contains, which answers true when no box applies, this returns null in that case.
        if (!IsActive || _sectionBox == null || modelPoint == null)
        {
            return null;
        }

        return _modelToBox.OfPoint(modelPoint);
    }

    /// <summary>
    /// Creates the six cut planes of the Section Box expressed in model coordinates,
    /// each moved outward by the given expansion.
    /// </summary>
    public IList<Plane> CreateExpandedModelPlanes(double expansion)
    {
        List<Plane> planes = new List<Plane>();
        if (!IsActive || _sectionBox == null)
        {
            return planes;
        }

        // Expansion is applied in local coordinates before transforming, so each face moves
        // outward along its own normal even for a rotated box.
        XYZ min = new XYZ(
            _sectionBox.Min.X - expansion,
            _sectionBox.Min.Y - expansion,
            _sectionBox.Min.Z - expansion);
        XYZ max = new XYZ(
            _sectionBox.Max.X + expansion,
            _sectionBox.Max.Y + expansion,
            _sectionBox.Max.Z + expansion);
        // Face centers serve as plane origins; any point on a face would define the same plane.
        XYZ middle = (min + max) * 0.5;

        // Normalizing keeps the plane normals unit length even if the box transform scales.
        XYZ xAxis = _boxToModel.OfVector(XYZ.BasisX).Normalize();
        XYZ yAxis = _boxToModel.OfVector(XYZ.BasisY).Normalize();
        XYZ zAxis = _boxToModel.OfVector(XYZ.BasisZ).Normalize();

        // Min faces use the positive axis and max faces the negative axis, so every normal points
        // into the box. A point inside is on the positive side of all six planes.
        planes.Add(Plane.CreateByNormalAndOrigin(xAxis, _boxToModel.OfPoint(new XYZ(min.X, middle.Y, middle.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(-xAxis, _boxToModel.OfPoint(new XYZ(max.X, middle.Y, middle.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(yAxis, _boxToModel.OfPoint(new XYZ(middle.X, min.Y, middle.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(-yAxis, _boxToModel.OfPoint(new XYZ(middle.X, max.Y, middle.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(zAxis, _boxToModel.OfPoint(new XYZ(middle.X, middle.Y, min.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(-zAxis, _boxToModel.OfPoint(new XYZ(middle.X, middle.Y, max.Z))));

        return planes;
    }

    /// <summary>
    /// Finds the parameter interval where modelOrigin + t * modelDirection lies inside the box. An
    /// active section box takes precedence. Otherwise fallbackModelBox is used as axis-aligned in
    /// model space, without applying its Transform. With neither, it returns false with both
    /// parameters 0. intervalSource records which case applied, even when there is no hit.
    /// </summary>
    public bool TryIntersectLine(
      XYZ modelOrigin,
      XYZ modelDirection,
      BoundingBoxXYZ? fallbackModelBox,
      out double minimumParameter,
      out double maximumParameter,
      out string intervalSource)
    {
        if (IsActive && _sectionBox != null)
        {
            // The origin maps as a point and the direction as a vector, so the t values found
            // locally are the same t values on the model line.
            XYZ localOrigin = _modelToBox.OfPoint(modelOrigin);
            XYZ localDirection = _modelToBox.OfVector(modelDirection);
            bool hit = TryIntersectAxisAlignedBox(
                localOrigin,
                localDirection,
                _sectionBox.Min,
                _sectionBox.Max,
                out minimumParameter,
                out maximumParameter);
            intervalSource = Strings.SectionBoxIntervalSource;
            return hit;
        }

        if (fallbackModelBox != null)
        {
            bool hit = TryIntersectAxisAlignedBox(
                modelOrigin,
                modelDirection,
                fallbackModelBox.Min,
                fallbackModelBox.Max,
                out minimumParameter,
                out maximumParameter);
            intervalSource = Strings.BoundingBoxIntervalSource;
            return hit;
        }

        minimumParameter = 0.0;
        maximumParameter = 0.0;
        intervalSource = Strings.NoRayIntervalSource;
        return false;
    }

    /// <summary>
    /// boundaryDistance is the smallest distance from the point to any face; it is negative when
    /// the point lies outside on some axis. For example, a box 0..10 on every axis and local point
    /// (2,5,9) give min(2,8,5,5,9,1) = 1. Local coordinates are printed unconverted, while the
    /// distance goes through FeetToMm.
    /// </summary>
    public string DescribePoint(XYZ? modelPoint)
    {
        if (!IsActive || _sectionBox == null || modelPoint == null)
        {
            return Strings.NotAvailable;
        }

        XYZ localPoint = _modelToBox.OfPoint(modelPoint);
        double boundaryDistance = Math.Min(
            Math.Min(
                Math.Min(localPoint.X - _sectionBox.Min.X, _sectionBox.Max.X - localPoint.X),
                Math.Min(localPoint.Y - _sectionBox.Min.Y, _sectionBox.Max.Y - localPoint.Y)),
            Math.Min(localPoint.Z - _sectionBox.Min.Z, _sectionBox.Max.Z - localPoint.Z));

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            Strings.SectionBoxPointTemplate,
            localPoint.X,
            localPoint.Y,
            localPoint.Z,
            Contains(modelPoint, 0.0),
            LengthUnitConverter.FeetToMm(boundaryDistance));
    }

    /// <summary>
    /// Needs an active box. It yields the eight corners in model space, with x varying slowest and
    /// z fastest, so index 0 is the Min corner and index 7 the Max corner.
    /// </summary>
    private IList<XYZ> GetModelCorners()
    {
        List<XYZ> corners = new List<XYZ>();
        double[] xs = [_sectionBox.Min.X, _sectionBox.Max.X];
        double[] ys = [_sectionBox.Min.Y, _sectionBox.Max.Y];
        double[] zs = [_sectionBox.Min.Z, _sectionBox.Max.Z];

        foreach (double x in xs)
        {
            foreach (double y in ys)
            {
                foreach (double z in zs)
                {
                    corners.Add(_boxToModel.OfPoint(new XYZ(x, y, z)));
                }
            }
        }

        return corners;
    }

    /// <summary>
    /// Starts from (-infinity, +infinity) and intersects it with each axis slab, stopping at the
    /// first empty result. Parameters may be negative, so a box behind the origin still counts. For
    /// example, origin (-5,5,5), direction (1,0,0) and a box 0..10 give t 5..15 from X, and Y and Z
    /// leave that unchanged.
    /// </summary>
    private static bool TryIntersectAxisAlignedBox(
        XYZ origin,
        XYZ direction,
        XYZ minimum,
        XYZ maximum,
        out double minimumParameter,
        out double maximumParameter)
    {
        minimumParameter = double.NegativeInfinity;
        maximumParameter = double.PositiveInfinity;

        if (!UpdateSlab(origin.X, direction.X, minimum.X, maximum.X, ref minimumParameter, ref maximumParameter))
        {
            return false;
        }

        if (!UpdateSlab(origin.Y, direction.Y, minimum.Y, maximum.Y, ref minimumParameter, ref maximumParameter))
        {
            return false;
        }

        if (!UpdateSlab(origin.Z, direction.Z, minimum.Z, maximum.Z, ref minimumParameter, ref maximumParameter))
        {
            return false;
        }

        return maximumParameter >= minimumParameter;
    }

    private static bool UpdateSlab(
        double origin,
        double direction,
        double minimum,
        double maximum,
        ref double minimumParameter,
        ref double maximumParameter)
    {
        const double tolerance = 1e-12;

        // A near-zero component means the line is parallel to this slab. It hits only if the
        // origin lies between the two faces, and the interval is left unchanged.
        if (Math.Abs(direction) < tolerance)
        {
            return origin >= minimum && origin <= maximum;
        }

        double first = (minimum - origin) / direction;
        double second = (maximum - origin) / direction;

        // A negative direction makes the maximum face the entry, so the pair is swapped to keep
        // entry before exit.
        if (first > second)
        {
            (first, second) = (second, first);
        }

        // Keeping the latest entry and earliest exit intersects this slab's interval with the
        // running one.
        if (first > minimumParameter)
        {
            minimumParameter = first;
        }

        if (second < maximumParameter)
        {
            maximumParameter = second;
        }

        return maximumParameter >= minimumParameter;
    }
}
