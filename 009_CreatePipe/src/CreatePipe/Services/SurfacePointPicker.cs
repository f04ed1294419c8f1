/*
 * Lets the user click two surface points on point clouds and snaps each click onto the cloud.
 * Before a click, a temporary sketch plane facing the view is set through the section box or cloud
 * centre so a point can be picked, and it is replaced when the view has turned away. All plane
 * changes run inside one transaction group. Each click is snapped by every candidate cloud's
 * snapper and the nearest hit wins; after the first pick only that cloud is used. Finish, also
 * called by Dispose, removes the markers and either keeps the group after restoring the original
 * plane or rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CreatePipe.Models;

namespace CreatePipe.Services
{
    internal sealed class SurfacePointPicker : IDisposable
    {
        private readonly UIDocument _uiDocument;
        private readonly View3D _view;
        private readonly string _title;
        private readonly string _firstPrompt;
        private readonly string _secondPrompt;
        private readonly double _minimumDistanceMm;
        private readonly PickMarkers _markers;
        /// <summary>
        /// Opened on the first plane change and closed by Finish; null means there is nothing to
        /// keep or roll back.
        /// </summary>
        private TransactionGroup _group;
        /// <summary>
        /// The view's sketch plane before any change, put back by RestorePlane.
        /// </summary>
        private SketchPlane _originalPlane;
        private ElementId _planeId;
        /// <summary>
        /// Normal of the temporary plane now on the view, which EnsurePlane checks to decide
        /// whether the plane can be reused.
        /// </summary>
        private XYZ _planeNormal;

        public SurfacePointPicker(UIDocument uiDocument, View3D view, string title,
            string firstPrompt, string secondPrompt, double minimumDistanceMm)
        {
            _uiDocument = uiDocument;
            _view = view;
            _title = title;
            _firstPrompt = firstPrompt;
            _secondPrompt = secondPrompt;
            _minimumDistanceMm = minimumDistanceMm;
            _markers = new PickMarkers(uiDocument, view);
        }

        /// <summary>
        /// Returns up to two picks; fewer come back on cancel, after a Revit error, or when no id
        /// names a point cloud, and pointCloud stays null until a first pick succeeds.
        /// </summary>
        public List<PickedSurfacePoint> Pick(IEnumerable<ElementId> pointCloudIds,
            double maximumDiameter, out PointCloudInstance pointCloud)
        {
            pointCloud = null;
            _markers.Clear();
            var snappers = pointCloudIds
                .Select(id => _uiDocument.Document.GetElement(id))
                .OfType<PointCloudInstance>()
                .Select(cloud => new CloudSnapper(cloud,
                    new PointCloudRaySnapper(_uiDocument, cloud, maximumDiameter)))
                .ToList();
            var points = new List<PickedSurfacePoint>();
            var minimumFeet = LengthUnitConverter.MmToFeet(_minimumDistanceMm);
            while (points.Count < 2 && snappers.Count > 0)
            {
                try
                {
                    CloudSnapper picked;
                    var point = PickOne(
                        snappers,
                        points.Count == 0 ? _firstPrompt : _secondPrompt,
                        out picked);
                    // A second pick closer than the minimum distance is refused, and the second
                    // prompt repeats without counting it.
                    if (points.Count > 0 && points[0].Point.DistanceTo(point.Point) < minimumFeet)
                    {
                        ShowMessage(Resources.AppText.ErrTooClose,
                            string.Format(Resources.AppText.ErrTooCloseRange, _minimumDistanceMm));
                        continue;
                    }
                    points.Add(point);
                    _markers.Show(points.Select(item => item.Point).ToList());
                    // Later picks are restricted to the cloud that produced the first one.
                    if (points.Count == 1)
                    {
                        pointCloud = picked.Cloud;
                        snappers = new List<CloudSnapper> { picked };
                    }
                }
                catch (System.InvalidOperationException ex)
                {
                    // Snap failures from every candidate cloud land here, and the loop prompts
                    // again.
                    ShowMessage(Resources.AppText.ErrPickAgain, ex.Message + Resources.AppText.ErrTryPanning);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Cancelling ends picking and returns whatever was collected so far.
                    break;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    ShowMessage(Resources.AppText.ErrAutoplaceFailed, ex.Message + Resources.AppText.ErrContinueManual);
                    break;
                }
            }
            return points;
        }

        public void Finish(bool keepChanges)
        {
            _markers.Dispose();
            // _group is cleared before use, so a second call, such as Dispose after Finish, leaves
            // the group alone.
            if (_group == null) return;
            var group = _group;
            _group = null;
            // The temporary plane is removed inside the group before it is merged, so kept changes
            // leave no temporary plane behind; a rollback undoes the plane changes instead.
            if (keepChanges) { RestorePlane(); group.Assimilate(); }
            else group.RollBack();
            group.Dispose();
        }

        public void Dispose()
        {
            Finish(true);
        }

        private PickedSurfacePoint PickOne(List<CloudSnapper> snappers, string prompt, out CloudSnapper picked)
        {
            // PickPoint picks on the view's sketch plane, so a plane facing the view is ensured
            // first.
            EnsurePlane(snappers[0].Cloud);
            var clicked = _uiDocument.Selection.PickPoint(ObjectSnapTypes.None, prompt);
            return Nearest(snappers, clicked, out picked);
        }

        private void EnsurePlane(PointCloudInstance cloud)
        {
            // The current plane is reused while its normal stays within 60 degrees of the view
            // direction (|cos| at least 0.5), because the view may be rotated between picks.
            if (_planeNormal != null && Math.Abs(_planeNormal.DotProduct(_view.ViewDirection)) >= 0.5) return;
            var document = _uiDocument.Document;
            if (_group == null)
            {
                _originalPlane = _view.SketchPlane;
                _group = new TransactionGroup(document, _title);
                _group.Start();
            }
            using (var transaction = new Transaction(document, _title))
            {
                transaction.Start();
                var previous = _planeId;
                var plane = SketchPlane.Create(document,
                    Plane.CreateByNormalAndOrigin(_view.ViewDirection, PlaneOrigin(cloud)));
                _view.SketchPlane = plane;
                // The previous temporary plane is deleted only after the view points at the new
                // one.
                if (previous != null) document.Delete(previous);
                transaction.Commit();
                _planeId = plane.Id;
                _planeNormal = _view.ViewDirection;
            }
        }

        private void RestorePlane()
        {
            if (_planeId == null) return;
            var document = _uiDocument.Document;
            using (var transaction = new Transaction(document, _title))
                try
                {
                    transaction.Start();
                    // The original plane is restored only if it still exists; any Revit error
                    // rolls the transaction back, and the fields are cleared either way.
                    if (_originalPlane != null && _originalPlane.IsValidObject) _view.SketchPlane = _originalPlane;
                    document.Delete(_planeId);
                    transaction.Commit();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    if (transaction.HasStarted()) transaction.RollBack();
                }
            _planeId = null;
            _planeNormal = null;
        }

        private static PickedSurfacePoint Nearest(
            List<CloudSnapper> snappers, XYZ clicked, out CloudSnapper picked)
        {
            System.InvalidOperationException failure = null;
            PickedSurfacePoint nearest = null;
            picked = null;
            foreach (var item in snappers)
            {
                try
                {
                    var candidate = item.Snapper.Snap(clicked);
                    // The smallest DepthAlongRay wins, so among all clouds the hit nearest along
                    // the pick ray is kept.
                    if (nearest == null || candidate.DepthAlongRay < nearest.DepthAlongRay)
                    {
                        nearest = candidate;
                        picked = item;
                    }
                }
                catch (System.InvalidOperationException ex)
                {
                    failure = failure ?? ex;
                }
            }
            // The first snap failure is rethrown only when no cloud produced a hit.
            if (nearest == null) throw failure;
            return nearest;
        }

        private XYZ PlaneOrigin(PointCloudInstance cloud)
        {
            // Uses the centre of the active section box, or else of the cloud's bounding box,
            // mapped through the box transform into model coordinates, and the origin when there
            // is no box.
            var box = _view.IsSectionBoxActive ? _view.GetSectionBox() : cloud.get_BoundingBox(null);
            if (box != null) return box.Transform.OfPoint((box.Min + box.Max) * 0.5);
            return XYZ.Zero;
        }

        private void ShowMessage(string instruction, string content)
        {
            new TaskDialog(_title) { MainInstruction = instruction, MainContent = content }.Show();
        }

        /// <summary>
        /// Keeps a cloud together with its snapper, so the winning snap can report which cloud it
        /// hit.
        /// </summary>
        private sealed class CloudSnapper
        {
            public CloudSnapper(PointCloudInstance cloud, PointCloudRaySnapper snapper)
            {
                Cloud = cloud;
                Snapper = snapper;
            }

            public PointCloudInstance Cloud { get; }
            public PointCloudRaySnapper Snapper { get; }
        }
    }
}
