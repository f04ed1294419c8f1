/*
 * Holds a 3D view's section box and answers questions about points and lines in the box's own
 * frame, where the box is axis-aligned. The constructor captures the box and both directions of
 * its transform. IsActive is true only for a non-null view whose section box is on and could be
 * read. Every query maps model input through _modelToBox and compares it with Min and Max. When
 * the box is inactive, Contains accepts every point, ToSectionLocal returns null, the plane list
 * is empty, and TryIntersectLine uses the caller's model-space box instead.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using Text = CreatePipe.Resources.Text;

namespace CreatePipe.Services
{
    /// <summary>
    /// Reads the section box of a 3D view and tests, clips and describes
    /// model-space points against it.
    /// </summary>
    internal class ViewSectionBoxContext
    {
        private readonly View3D _view;
        private readonly BoundingBoxXYZ _sectionBox;
        /// <summary>
        /// Box-local to model transform, with identity used when the box has none. Its inverse is
        /// computed once here rather than per query.
        /// </summary>
        private readonly Transform _boxToModel;
        private readonly Transform _modelToBox;

        public ViewSectionBoxContext(View3D view)
        {
            _view = view;
            // A null view is treated the same as a view with no section box.
            IsActive = view != null && view.IsSectionBoxActive;
            if (IsActive)
            {
                _sectionBox = view.GetSectionBox();
                if (_sectionBox != null)
                {
                    _boxToModel = _sectionBox.Transform ?? Transform.Identity;
                    _modelToBox = _boxToModel.Inverse;
                }
                else
                {
                    // Marking the box inactive here routes every query to its no-box result.
                    IsActive = false;
                }
            }
        }
        public bool IsActive { get; private set; }

        /// <summary>
        /// The tolerance is in feet and widens every face outward. With Min.X 0, Max.X 10 and a
        /// tolerance of 0.1, a local X of 10.05 passes. When inactive it returns true, so callers
        /// that filter points keep them all.
        /// </summary>
        public bool Contains(XYZ modelPoint, double tolerance)
        {
            if (!IsActive || _sectionBox == null || modelPoint == null) return true;
            XYZ p = _modelToBox.OfPoint(modelPoint);
            return p.X >= _sectionBox.Min.X - tolerance &&
                   p.X <= _sectionBox.Max.X + tolerance &&
                   p.Y >= _sectionBox.Min.Y - tolerance &&
                   p.Y <= _sectionBox.Max.Y + tolerance &&
                   p.Z >= _sectionBox.Min.Z - tolerance &&
                   p.Z <= _sectionBox.Max.Z + tolerance;
        }

        public XYZ ToSectionLocal(XYZ modelPoint)
        {
            return (IsActive && _sectionBox != null && modelPoint != null) ?
                _modelToBox.OfPoint(modelPoint) : null;
        }

        /// <summary>
        /// Builds six planes, one through the centre of each face of the box grown by expansion on
        /// every side. Each normal points toward the interior, so the inside lies on the positive
        /// side of all six. With Min.X 0, Max.X 10 and an expansion of 1, the X faces sit at local
        /// -1 and 11.
        /// </summary>
        public IList<Plane> CreateExpandedModelPlanes(double expansion)
        {
            var planes = new List<Plane>();
            if (!IsActive || _sectionBox == null) return planes;

            XYZ min = new XYZ(_sectionBox.Min.X - expansion,
                _sectionBox.Min.Y - expansion,
                _sectionBox.Min.Z - expansion);
            XYZ max = new XYZ(_sectionBox.Max.X + expansion,
                _sectionBox.Max.Y + expansion,
                _sectionBox.Max.Z + expansion);
            XYZ center = (min + max) * 0.5;
            // The axes are normalized so the plane normals stay unit length even if the box
            // transform scales.
            XYZ axisX = _boxToModel.OfVector(XYZ.BasisX).Normalize();
            XYZ axisY = _boxToModel.OfVector(XYZ.BasisY).Normalize();
            XYZ axisZ = _boxToModel.OfVector(XYZ.BasisZ).Normalize();

            planes.Add(Plane.CreateByNormalAndOrigin(axisX,
                _boxToModel.OfPoint(new XYZ(min.X, center.Y, center.Z))));
            planes.Add(Plane.CreateByNormalAndOrigin(-axisX,
                _boxToModel.OfPoint(new XYZ(max.X, center.Y, center.Z))));
            planes.Add(Plane.CreateByNormalAndOrigin(axisY,
                _boxToModel.OfPoint(new XYZ(center.X, min.Y, center.Z))));
            planes.Add(Plane.CreateByNormalAndOrigin(-axisY,
                _boxToModel.OfPoint(new XYZ(center.X, max.Y, center.Z))));
            planes.Add(Plane.CreateByNormalAndOrigin(axisZ,
                _boxToModel.OfPoint(new XYZ(center.X, center.Y, min.Z))));
            planes.Add(Plane.CreateByNormalAndOrigin(-axisZ,
                _boxToModel.OfPoint(new XYZ(center.X, center.Y, max.Z))));
            return planes;
        }

        /// <summary>
        /// Finds the parameters t along origin + t·direction where the line is inside the box. The
        /// values can be negative, since the line is unbounded. intervalSource names which box was
        /// used.
        /// </summary>
        public bool TryIntersectLine(
            XYZ modelOrigin,
            XYZ modelDirection,
            BoundingBoxXYZ fallbackModelBox,
            out double minimumParameter,
            out double maximumParameter,
            out string intervalSource)
        {
            if (IsActive && _sectionBox != null)
            {
                XYZ origin = _modelToBox.OfPoint(modelOrigin);
                // The direction goes through OfVector so no translation is applied. Because the
                // transform is rigid, t keeps the same meaning on the model line.
                XYZ direction = _modelToBox.OfVector(modelDirection);
                bool result = TryIntersectAxisAlignedBox(origin, direction,
                    _sectionBox.Min, _sectionBox.Max,
                    out minimumParameter, out maximumParameter);
                intervalSource = Text.PX;
                return result;
            }

            if (fallbackModelBox != null)
            {
                // The fallback box is treated as axis-aligned in model space, and its own
                // transform is not applied.
                bool result = TryIntersectAxisAlignedBox(modelOrigin, modelDirection,
                    fallbackModelBox.Min, fallbackModelBox.Max,
                    out minimumParameter, out maximumParameter);
                intervalSource = Text.PP;
                return result;
            }

            // With neither box there is no interval, so the result is false with both parameters
            // set to zero.
            minimumParameter = 0;
            maximumParameter = 0;
            intervalSource = "no interval source";
            return false;
        }

        /// <summary>
        /// The margin is the smallest distance from the local point to any face, and it is negative
        /// outside. Local point (2,5,1) in box (0,0,0)-(10,10,10) gives face distances 2,8,5,5,1,9,
        /// so the margin is 1 ft or 304.8 mm. InvariantCulture keeps a dot as the decimal mark in
        /// every locale.
        /// </summary>
        public string DescribePoint(XYZ modelPoint)
        {
            if (!IsActive || _sectionBox == null || modelPoint == null)
                return Text.PQ;
            XYZ p = _modelToBox.OfPoint(modelPoint);
            double margin = Math.Min(Math.Min(Math.Min(
                p.X - _sectionBox.Min.X, _sectionBox.Max.X - p.X),
                Math.Min(p.Y - _sectionBox.Min.Y, _sectionBox.Max.Y - p.Y)),
                Math.Min(p.Z - _sectionBox.Min.Z, _sectionBox.Max.Z - p.Z));
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                Text.PR, p.X, p.Y, p.Z, Contains(modelPoint, 0),
                LengthUnitConverter.FeetToMm(margin));
        }
        private IList<XYZ> GetModelCorners()
        {
            var corners = new List<XYZ>();
            double[] xs = { _sectionBox.Min.X, _sectionBox.Max.X };
            double[] ys = { _sectionBox.Min.Y, _sectionBox.Max.Y };
            double[] zs = { _sectionBox.Min.Z, _sectionBox.Max.Z };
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
        /// Slab method: the interval starts as the whole line, and each axis can only narrow it.
        /// The method returns as soon as it becomes empty.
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

            if (!UpdateSlab(origin.X, direction.X, minimum.X, maximum.X,
                    ref minimumParameter, ref maximumParameter))
            {
                return false;
            }
            if (!UpdateSlab(origin.Y, direction.Y, minimum.Y, maximum.Y,
                    ref minimumParameter, ref maximumParameter))
            {
                return false;
            }
            if (!UpdateSlab(origin.Z, direction.Z, minimum.Z, maximum.Z,
                    ref minimumParameter, ref maximumParameter))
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
            // A direction this close to zero means the line runs parallel to the slab, so it lies
            // wholly inside or outside it and the interval is unchanged.
            if (Math.Abs(direction) < 1e-12)
            {
                return origin >= minimum && origin <= maximum;
            }

            // These are the crossings of the two face planes. A negative direction reverses them:
            // origin 2, direction -1, min 0 and max 10 give 2 and -8, which are swapped to -8..2.
            double first = (minimum - origin) / direction;
            double second = (maximum - origin) / direction;
            if (first > second)
            {
                double value = first;
                first = second;
                second = value;
            }
            if (first > minimumParameter) minimumParameter = first;
            if (second < maximumParameter) maximumParameter = second;
            return maximumParameter >= minimumParameter;
        }
    }
}
