/*
 * Lets the user click two points in a 3D view and moves each click onto point cloud data. Pick
 * builds one snapper per point cloud element and then loops. In each pass, PickOne makes sure a
 * sketch plane facing the view exists, takes a click on it, and Nearest keeps the snap that lies
 * shallowest along the view ray. After the first point is accepted, only the cloud that produced
 * it is searched. Every document change runs inside one transaction group that is opened lazily,
 * so Finish or Dispose must end it, either by merging the changes or by rolling them back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CreatePipe.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CreatePipe.Services
{
    /// <summary>
    /// Picks two surface points on loaded point clouds.  Each click lands on a
    /// temporary sketch plane facing the 3D view and is snapped to the cloud
    /// hit first along the view ray; once the first point is found, only that
    /// cloud is used for the second.  The sketch plane is removed when the
    /// pick is finished, or all changes are rolled back.
    /// </summary>
    internal sealed class SurfacePointPicker : IDisposable
    {
        private readonly UIDocument _uiDocument;
        private readonly View3D _view;
        private readonly string _title;
        private readonly string _firstPrompt;
        private readonly string _secondPrompt;
        /// <summary>
        /// The minimum spacing is given in millimetres and is converted to feet only inside Pick.
        /// </summary>
        private readonly double _minimumDistanceMm;
        private readonly PickMarkers _markers;
        /// <summary>
        /// Started by the first EnsurePlane call. While it is null the document has not been
        /// touched, and Finish only disposes the markers.
        /// </summary>
        private TransactionGroup _group;
        /// <summary>
        /// The view's sketch plane as it was before any temporary plane was set. RestorePlane puts
        /// it back.
        /// </summary>
        private SketchPlane _originalPlane;
        /// <summary>
        /// The temporary plane now set on the view, and the view direction it was built for. Both
        /// are null when no temporary plane exists.
        /// </summary>
        private ElementId _planeId;
        private XYZ _planeNormal;

        public SurfacePointPicker(
            UIDocument uiDocument,
            View3D view,
            string title,
            string firstPrompt,
            string secondPrompt,
            double minimumDistanceMm)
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
        /// Returns the points accepted so far. That is two on success, and fewer if the user
        /// cancels or a Revit error ends the loop. The list is empty, with pointCloud left null,
        /// when no id resolves to a PointCloudInstance.
        /// </summary>
        public List<PickedSurfacePoint> Pick(
            IEnumerable<ElementId> pointCloudIds,
            double maximumDiameter,
            out PointCloudInstance pointCloud)
        {
            pointCloud = null;
            _markers.Clear();
            // Ids of other element kinds are dropped here. Every snapper gets the same
            // maximumDiameter.
            var snappers = pointCloudIds
                .Select(id => _uiDocument.Document.GetElement(id))
                .OfType<PointCloudInstance>()
                .Select(cloud => new CloudSnapper(cloud,
                    new PointCloudRaySnapper(_uiDocument, cloud, maximumDiameter)))
                .ToList();
            var points = new List<PickedSurfacePoint>();
            // For example, 10 mm becomes 10 / 304.8 ≈ 0.0328 ft.
            double minimum = LengthUnitConverter.MmToFeet(_minimumDistanceMm);

            while (points.Count < 2 && snappers.Count > 0)
            {
                try
                {
                    CloudSnapper picked;
                    var point = PickOne(snappers, points.Count == 0 ?
                        _firstPrompt : _secondPrompt, out picked);
                    // Only a second click is checked, and only against the first point. A rejected
                    // click adds nothing, so the loop asks again with the second prompt.
                    if (points.Count > 0 && points[0].Point.DistanceTo(point.Point) < minimum)
                    {
                        ShowMessage(Resources.Text.FX,
                            string.Format(Resources.Text.GX, _minimumDistanceMm));
                        continue;
                    }
                    points.Add(point);
                    _markers.Show(points.Select(item => item.Point).ToList());
                    // Narrowing the list to the cloud that was hit means the second point is taken
                    // from the same cloud, and its plane is centred on it.
                    if (points.Count == 1)
                    {
                        pointCloud = picked.Cloud;
                        snappers = new List<CloudSnapper> { picked };
                    }
                }
                catch (System.InvalidOperationException ex)
                {
                    // No cloud could snap this click. The message is shown and the same prompt
                    // repeats.
                    ShowMessage(Resources.Text.HX, ex.Message + Resources.Text.HXMessage);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Esc during PickPoint ends picking without a message and keeps the points
                    // already accepted.
                    break;
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    ShowMessage(Resources.Text.IX, ex.Message + Resources.Text.IXMessage);
                    break;
                }
            }
            return points;
        }

        /// <summary>
        /// The group is cleared before it is used, so a later call such as Dispose after
        /// Finish(false) returns right after disposing the markers.
        /// </summary>
        public void Finish(bool keepChanges)
        {
            _markers.Dispose();
            if (_group == null) return;

            var group = _group;
            _group = null;
            if (keepChanges)
            {
                // The original plane is restored and the temporary one deleted inside the group,
                // before Assimilate merges all of the group's transactions into one undo step.
                RestorePlane();
                group.Assimilate();
            }
            else
            {
                // Rolling back also undoes the plane creation and the view's plane change, so
                // RestorePlane is not needed here.
                group.RollBack();
            }
            group.Dispose();
        }

        public void Dispose()
        {
            // A using block without an explicit Finish therefore keeps the changes and restores
            // the original plane.
            Finish(true);
        }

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

        private PickedSurfacePoint PickOne(
            List<CloudSnapper> snappers,
            string prompt,
            out CloudSnapper picked)
        {
            // On the second pick the list holds only the first point's cloud, so the plane is
            // centred on that cloud.
            EnsurePlane(snappers[0].Cloud);
            // PickPoint places the click on the view's active sketch plane, and no object snapping
            // is applied.
            var clicked = _uiDocument.Selection.PickPoint(ObjectSnapTypes.None, prompt);
            return Nearest(snappers, clicked, out picked);
        }

        private void EnsurePlane(PointCloudInstance cloud)
        {
            // The current plane is reused while the view direction stays within 60° of its normal,
            // since |dot| ≥ 0.5 means cos 60° or more. If the user orbits 70° between picks, the
            // dot is about 0.34 and a new plane is built.
            if (_planeNormal != null &&
                Math.Abs(_planeNormal.DotProduct(_view.ViewDirection)) >= 0.5)
            {
                return;
            }

            var document = _uiDocument.Document;
            // The original plane is captured before the first temporary plane replaces it, and the
            // group is opened before the first transaction so that every plane transaction nests
            // inside it.
            if (_group == null)
            {
                _originalPlane = _view.SketchPlane;
                _group = new TransactionGroup(document, _title);
                _group.Start();
            }

            using (var transaction = new Transaction(document, _title))
            {
                transaction.Start();
                var oldPlane = _planeId;
                var plane = SketchPlane.Create(document,
                    Plane.CreateByNormalAndOrigin(_view.ViewDirection,
                        PlaneOrigin(cloud)));
                // The new plane is set on the view before the previous temporary plane is deleted,
                // so the view holds a plane at every step.
                _view.SketchPlane = plane;
                if (oldPlane != null) document.Delete(oldPlane);
                transaction.Commit();
                _planeId = plane.Id;
                _planeNormal = _view.ViewDirection;
            }
        }

        /// <summary>
        /// If deletion raises a Revit error, only this transaction is rolled back. The id and
        /// normal are cleared either way, so the work is not attempted again.
        /// </summary>
        private void RestorePlane()
        {
            if (_planeId == null) return;
            var document = _uiDocument.Document;
            using (var transaction = new Transaction(document, _title))
            {
                try
                {
                    transaction.Start();
                    if (_originalPlane != null && _originalPlane.IsValidObject)
                    {
                        _view.SketchPlane = _originalPlane;
                    }
                    document.Delete(_planeId);
                    transaction.Commit();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException)
                {
                    if (transaction.HasStarted()) transaction.RollBack();
                }
            }
            _planeId = null;
            _planeNormal = null;
        }
        /// <summary>
        /// Snaps the click against every cloud and keeps the result with the smallest
        /// DepthAlongRay, which is the surface met first along the view ray. For example, depths of
        /// 12.0 and 8.5 pick the second. A failing cloud is skipped. Only when none succeeds is the
        /// first caught error rethrown.
        /// </summary>
        private static PickedSurfacePoint Nearest(
            List<CloudSnapper> snappers,
            XYZ clicked,
            out CloudSnapper picked)
        {
            System.InvalidOperationException lastError = null;
            PickedSurfacePoint best = null;
            picked = null;
            foreach (CloudSnapper snapper in snappers)
            {
                try
                {
                    PickedSurfacePoint point = snapper.Snapper.Snap(clicked);
                    if (best == null ||
                        point.DepthAlongRay < best.DepthAlongRay)
                    {
                        best = point;
                        picked = snapper;
                    }
                }
                catch (System.InvalidOperationException ex)
                {
                    lastError = lastError ?? ex;
                }
            }
            return best ?? throw lastError;
        }
        /// <summary>
        /// Centre of the active section box, otherwise of the cloud's bounding box, mapped through
        /// the box transform. Min (0,0,0) and Max (10,4,2) with an identity transform give (5,2,1).
        /// When there is no box, the model origin is used.
        /// </summary>
        private XYZ PlaneOrigin(PointCloudInstance cloud)
        {
            var sectionBox = _view.IsSectionBoxActive ? _view.GetSectionBox() : cloud.get_BoundingBox(null);
            return sectionBox != null ?
                sectionBox.Transform.OfPoint((sectionBox.Min + sectionBox.Max) * 0.5) :
                XYZ.Zero;
        }

        private void ShowMessage(string instruction, string content)
        {
            new TaskDialog(_title)
            {
                MainInstruction = instruction,
                MainContent = content
            }.Show();
        }
    }
}
