using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace CreatePipe.Services;

/// <summary>
/// Wraps the active 3D view's section box. When the box is inactive, every point is reported as
/// contained and no box/model mapping is available.
/// </summary>
internal class ViewSectionBoxContext
{
    private readonly View3D _view;
    private readonly BoundingBoxXYZ _sectionBox;
    private readonly Transform _boxToModel; // local coordinate system of the section box -> model coordinates
    private readonly Transform _modelToBox;

    public ViewSectionBoxContext(View3D view)
    {
        _view = view;
        IsActive = view != null && view.IsSectionBoxActive;
        if (IsActive)
        {
            _sectionBox = view.GetSectionBox();
            if (_sectionBox != null)
            {
                // A null transform means the box frame is the model frame.
                _boxToModel = _sectionBox.Transform ?? Transform.Identity;
                // Kept so every containment test maps model points into the box frame, where Min
                // and Max are axis-aligned.
                _modelToBox = _boxToModel.Inverse;
            }
            else
            {
                // A view can report an active box with no box object; treating it as inactive
                // keeps the null checks in one place.
                IsActive = false;
            }
        }
    }

    public bool IsActive { get; private set; }

    /// <summary>True when the model-space point lies inside the section box, widened by the tolerance.</summary>
    public bool Contains(XYZ modelPoint, double tolerance)
    {
        // A missing box or point counts as inside, so callers never reject points just because no
        // box is active.
        if (!IsActive || _sectionBox == null || modelPoint == null) return true;
        XYZ local = _modelToBox.OfPoint(modelPoint);
        return local.X >= _sectionBox.Min.X - tolerance && local.X <= _sectionBox.Max.X + tolerance
               && local.Y >= _sectionBox.Min.Y - tolerance && local.Y <= _sectionBox.Max.Y + tolerance
               && local.Z >= _sectionBox.Min.Z - tolerance && local.Z <= _sectionBox.Max.Z + tolerance;
    }

    /// <summary>
    /// Returns the point's coordinates in the section box's local frame, or null when the box is inactive.
    /// </summary>
    public XYZ ToSectionLocal(XYZ modelPoint)
    {
        if (!IsActive || _sectionBox == null || modelPoint == null) return null;
        return _modelToBox.OfPoint(modelPoint);
    }

    /// <summary>
    /// Creates six planes bounding the model-space extent of the section box, expanded by a tolerance.
    /// Returned in model space (not the local section-box frame) so callers can intersect them with a
    /// model-space axis directly.
    /// </summary>
    public IList<Plane> CreateExpandedModelPlanes(double expansion)
    {
        List<Plane> planes = new();
        if (!IsActive || _sectionBox == null) return planes;

        // Expansion is applied in the box frame, so a rotated box grows along its own axes, not
        // the model axes.
        XYZ lo = new(_sectionBox.Min.X - expansion, _sectionBox.Min.Y - expansion, _sectionBox.Min.Z - expansion);
        XYZ hi = new(_sectionBox.Max.X + expansion, _sectionBox.Max.Y + expansion, _sectionBox.Max.Z + expansion);
        XYZ mid = (lo + hi) * 0.5;

        XYZ boxXAxis = _boxToModel.OfVector(XYZ.BasisX).Normalize();
        XYZ boxYAxis = _boxToModel.OfVector(XYZ.BasisY).Normalize();
        XYZ boxZAxis = _boxToModel.OfVector(XYZ.BasisZ).Normalize();

        // Each pair: a plane perpendicular to the box's local X/Y/Z axis, on each side.
        planes.Add(Plane.CreateByNormalAndOrigin(boxXAxis, _boxToModel.OfPoint(new XYZ(lo.X, mid.Y, mid.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(-boxXAxis, _boxToModel.OfPoint(new XYZ(hi.X, mid.Y, mid.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(boxYAxis, _boxToModel.OfPoint(new XYZ(mid.X, lo.Y, mid.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(-boxYAxis, _boxToModel.OfPoint(new XYZ(mid.X, hi.Y, mid.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(boxZAxis, _boxToModel.OfPoint(new XYZ(mid.X, mid.Y, lo.Z))));
        planes.Add(Plane.CreateByNormalAndOrigin(-boxZAxis, _boxToModel.OfPoint(new XYZ(mid.X, mid.Y, hi.Z))));
        return planes;
    }

    /// <summary>
    /// Clips a model-space infinite line against the section box (which may be rotated), or against the
    /// fallback model box when the section box is inactive. Uses the slab method in the box's local frame.
    /// </summary>
    public bool TryIntersectLine(XYZ modelOrigin, XYZ modelDirection, BoundingBoxXYZ fallbackModelBox, out double minimumParameter, out double maximumParameter, out string intervalSource)
    {
        if (IsActive && _sectionBox != null)
        {
            // Only the origin and direction are mapped, so the returned parameters apply unchanged
            // to the model-space line.
            XYZ localOrigin = _modelToBox.OfPoint(modelOrigin);
            XYZ localDirection = _modelToBox.OfVector(modelDirection);
            // The section box Min and Max are axis-aligned in this frame even when the box is
            // rotated in the model.
            bool ok = TryIntersectAxisAlignedBox(localOrigin, localDirection, _sectionBox.Min, _sectionBox.Max, out minimumParameter, out maximumParameter);
            intervalSource = "section-box";
            return ok;
        }

        if (fallbackModelBox != null)
        {
            // The fallback box is assumed axis-aligned in model space, so no transform is applied.
            bool ok = TryIntersectAxisAlignedBox(modelOrigin, modelDirection, fallbackModelBox.Min, fallbackModelBox.Max, out minimumParameter, out maximumParameter);
            intervalSource = "view-bounding-box";
            return ok;
        }

        minimumParameter = 0;
        maximumParameter = 0;
        intervalSource = "none";
        return false;
    }

    public string DescribePoint(XYZ modelPoint)
    {
        if (!IsActive || _sectionBox == null || modelPoint == null) return "box inactive";
        XYZ local = _modelToBox.OfPoint(modelPoint);
        // Smallest distance to any face; negative when the point lies outside the box. Example:
        // local X 0.1 ft with Min.X 0 gives a margin of about 30.48 mm if that face is the
        // nearest.
        double margin = Math.Min(Math.Min(Math.Min(local.X - _sectionBox.Min.X, _sectionBox.Max.X - local.X),
                                         Math.Min(local.Y - _sectionBox.Min.Y, _sectionBox.Max.Y - local.Y)),
                                 Math.Min(local.Z - _sectionBox.Min.Z, _sectionBox.Max.Z - local.Z));
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "model=({0:F4}, {1:F4}, {2:F4}) in_box={3} boundary_margin_mm={4:F3}",
            local.X, local.Y, local.Z, Contains(modelPoint, 0), LengthUnitConverter.FeetToMm(margin));
    }

    /// <summary>
    /// Yields the eight corners, in model space, by taking every Min/Max combination.
    /// </summary>
    private IList<XYZ> GetModelCorners()
    {
        List<XYZ> corners = new();
        double[] xs = new[] { _sectionBox.Min.X, _sectionBox.Max.X };
        double[] ys = new[] { _sectionBox.Min.Y, _sectionBox.Max.Y };
        double[] zs = new[] { _sectionBox.Min.Z, _sectionBox.Max.Z };
        foreach (double x in xs)
        foreach (double y in ys)
        foreach (double z in zs)
            corners.Add(_boxToModel.OfPoint(new XYZ(x, y, z)));
        return corners;
    }

    private static bool TryIntersectAxisAlignedBox(XYZ origin, XYZ direction, XYZ minimum, XYZ maximum, out double minimumParameter, out double maximumParameter)
    {
        // Starting from an unbounded interval lets each slab only narrow it.
        minimumParameter = double.NegativeInfinity;
        maximumParameter = double.PositiveInfinity;

        if (!UpdateSlab(origin.X, direction.X, minimum.X, maximum.X, ref minimumParameter, ref maximumParameter)) return false;
        if (!UpdateSlab(origin.Y, direction.Y, minimum.Y, maximum.Y, ref minimumParameter, ref maximumParameter)) return false;
        if (!UpdateSlab(origin.Z, direction.Z, minimum.Z, maximum.Z, ref minimumParameter, ref maximumParameter)) return false;
        // An empty interval means the line misses the box; touching a face gives equal bounds and
        // counts as a hit.
        return maximumParameter >= minimumParameter;
    }

    private static bool UpdateSlab(double origin, double direction, double minimum, double maximum,
        ref double minimumParameter, ref double maximumParameter)
    {
        // A line parallel to this slab never crosses its faces, so it hits only if the origin
        // already lies between them; this avoids dividing by near zero.
        if (Math.Abs(direction) < 1e-12)
            return origin >= minimum && origin <= maximum;

        double t1 = (minimum - origin) / direction;
        double t2 = (maximum - origin) / direction;
        // A negative direction component reverses the entry and exit order, so the values are
        // swapped to keep t1 as the entry.
        if (t1 > t2)
        {
            double t = t1; t1 = t2; t2 = t;
        }

        if (t1 > minimumParameter) minimumParameter = t1;
        if (t2 < maximumParameter) maximumParameter = t2;
        // Returning early once the interval empties lets the caller skip the remaining axes.
        return maximumParameter >= minimumParameter;
    }
}
