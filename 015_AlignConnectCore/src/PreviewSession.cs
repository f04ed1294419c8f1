/*
 * Runs one preview session that connects two MEP lines with an elbow and lets the user compare
 * fitting types before keeping or discarding the change. The constructor snapshots both line axes,
 * collects candidate elbow types and creates a dedicated 3D preview view. ApplyDefault or
 * ApplyType drive Evaluate, which calls Apply once per angle option until one succeeds. Each
 * successful Apply leaves its changes in an open transaction group held in _attempt, and every new
 * Apply first rolls back the previous one. Accept assimilates that group and deletes the preview
 * view, while Dispose only rolls the open group back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // Owns one wizard run: every candidate lives in its own transaction group so Cancel can roll it back.
    // Accept assimilates the same group.
    internal sealed class PreviewSession : IDisposable
    {
        /// <summary>
        /// Converts the internal length unit to millimetres for the shortened-length line, e.g. 0.5
        /// × 304.8 = 152.4 mm.
        /// </summary>
        private const double FeetToMillimeters = 304.8;
        /// <summary>
        /// Largest distance, in model units, an axis end point may move from its snapshot before
        /// Apply refuses to preview.
        /// </summary>
        private const double OriginalAxisTolerance = 0.000001;
        /// <summary>
        /// While false, ApplyType never copies the skipped-angle lines into InfoLines, though
        /// Evaluate still records them.
        /// </summary>
        private static readonly bool ShowSkippedAngles = false;
        private readonly MEPCurve _first;
        private readonly MEPCurve _second;
        /// <summary>
        /// Axis end points read at construction, compared before every attempt to detect edits made
        /// outside the session; empty when the line had no axis.
        /// </summary>
        private readonly XYZ[] _originalAxis1;
        private readonly XYZ[] _originalAxis2;
        private readonly IReadOnlyList<AngleOption> _angleOptions;
        private readonly double _viewMargin;
        private readonly double _zoomRadius;
        /// <summary>
        /// Centre of the zoom rectangle, moved to the corner of the last successful plan.
        /// </summary>
        private XYZ _focus;
        /// <summary>
        /// The open group holding the currently shown connection; null when nothing is applied,
        /// which is what HasResult reports.
        /// </summary>
        private TransactionGroup _attempt;
        /// <summary>
        /// Per-type cache so switching back to an evaluated type retries only its known working
        /// angle instead of all angles.
        /// </summary>
        private readonly Dictionary<ElbowTypeOption, Evaluation> _evaluations = new Dictionary<ElbowTypeOption, Evaluation>();
        private sealed class Evaluation                                                              // type's best result, or why none was found
        {
            public AngleOption Angle { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// One localized line per rejected angle, in the order the angles were tried.
            /// </summary>
            public List<string> Skipped { get; } = new List<string>();
        }

        /// <summary>
        /// Replaced with a fresh list on every Apply, so it describes only the attempt currently
        /// shown.
        /// </summary>
        public System.Collections.Generic.IList<string> InfoLines { get; private set; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Needs at least one angle option, because the first option's corner seeds the focus and
        /// the preview view.
        /// </summary>
        public PreviewSession(Document doc, MEPCurve first, MEPCurve second, List<AngleOption> angleOptions)
        {
            Document = doc;
            _first = first;
            _second = second;
            _originalAxis1 = ReadAxis(first);
            _originalAxis2 = ReadAxis(second);
            _angleOptions = angleOptions;
            ElbowTypes = CollectElbowTypes(doc, first, second);
            // Both sizes scale with the first line's section but never go below a floor, e.g.
            // section 0.5 gives margin max(1.5, 3.0) = 3.0 and zoom max(0.8, 1.5) = 1.5, while
            // section 0.1 gives 1.5 and 0.8.
            double section = AlignConnector.GetSectionSize(first);
            _viewMargin = Math.Max(1.5, 6.0 * section);
            _zoomRadius = Math.Max(0.8, 3.0 * section);
            _focus = angleOptions[0].Plan.Corner;
            // The view is created and committed in its own transaction outside any attempt group,
            // so a later rollback does not remove it.
            PreviewViewId = CreatePreviewView(angleOptions[0].Plan.Corner);
        }

        public Document Document { get; }
        public IReadOnlyList<ElbowTypeOption> ElbowTypes { get; }
        public ElementId PreviewViewId { get; }
        public bool HasResult { get { return _attempt != null; } }

        // Tries each routing fitting type and finishes with the one that needs the smallest rotation of the
        // second line. Types that find no working angle are not chosen.
        public int ApplyDefault(out string error)
        {
            // When no routing type exists, the first entry is the placeholder CollectElbowTypes
            // always adds, so the list is never empty here.
            var candidates = ElbowTypes.Where(type => type.IsRouting).ToList();
            if (candidates.Count == 0)
            {
                candidates.Add(ElbowTypes[0]);
            }

            var bestType = candidates[0];
            double bestRotation = double.MaxValue;
            foreach (var type in candidates)
            {
                // Each Evaluate call applies angles to the model, so after the loop the model
                // shows the last evaluated type, not necessarily the best one.
                var evaluation = Evaluate(type);
                // The small epsilon makes a type win only with a clearly smaller rotation, so on
                // ties the earlier candidate stays chosen.
                if (evaluation.Angle != null && evaluation.Angle.Plan.Rotation2 < bestRotation - 0.000000001)
                {
                    bestType = type;
                    bestRotation = evaluation.Angle.Plan.Rotation2;
                }
            }

            // Reapplies the winner from its cached angle; if no candidate worked, bestType is
            // still the first candidate and its stored error is returned.
            error = ApplyType(bestType);
            // Returns the winner's index in ElbowTypes for selection in a list; 0 is the fallback
            // if no reference matches.
            for (int i = 0; i < ElbowTypes.Count; i++)
            {
                if (ReferenceEquals(ElbowTypes[i], bestType))
                {
                    return i;
                }
            }

            return 0;
        }

        // Finds the first angle this fitting type will accept. An angle that the fitting cannot reach is recorded
        // as skipped and the session moves on to the next angle.
        private Evaluation Evaluate(ElbowTypeOption elbowType)
        {
            var evaluation = new Evaluation();
            foreach (var angle in _angleOptions)
            {
                string reason;
                // Apply rolls back any earlier attempt before trying, so a failed angle leaves
                // nothing applied.
                string error = Apply(angle, elbowType, out reason);
                if (error == null)
                {
                    evaluation.Angle = angle;
                    break;
                }

                // Keeps only the first failure's message as the type's error; later failures are
                // recorded just as skipped lines.
                if (evaluation.Error == null)
                {
                    evaluation.Error = $"{Loc.Get("preview_error")}{Environment.NewLine}{Environment.NewLine}{error}";
                }

                // Uses the connector's specific reason when it gave one, otherwise the general
                // error text.
                evaluation.Skipped.Add(string.Format(CultureInfo.CurrentCulture, "{0} — {1}", angle.ShortLabel, reason ?? error));
            }

            _evaluations[elbowType] = evaluation;
            return evaluation;
        }

        // Applies a fitting type with its first working angle. A type that was evaluated before is applied again
        // from its cached angle; a type without a working angle leaves the model untouched.
        public string ApplyType(ElbowTypeOption elbowType)
        {
            Evaluation cached;
            // A type seen for the first time is evaluated here, and that evaluation already leaves
            // its working angle applied.
            if (!_evaluations.TryGetValue(elbowType, out cached) || cached == null)
            {
                cached = Evaluate(elbowType);
            }
            else if (cached.Angle != null)
            {
                // A cached angle worked before, but the apply can still fail now, for example when
                // a line was moved in the meantime.
                string error = Apply(cached.Angle, elbowType, out string reason);
                if (error != null)
                {
                    return error;
                }
            }
            else
            {
                // Cached with no working angle: the shown attempt is removed so the model matches
                // the type reported as failing.
                RollBackAttempt();
                InfoLines = new System.Collections.Generic.List<string>();
            }

            if (cached.Angle != null)
            {
                if (ShowSkippedAngles && cached.Skipped.Count > 0)
                {
                    InfoLines.Add(Loc.Get("info_skipped"));
                    foreach (var line in cached.Skipped)
                    {
                        InfoLines.Add(line);
                    }
                }

                return null;
            }

            // Falls back to the generic preview error if the evaluation recorded no message.
            return cached.Error ?? Loc.Get("preview_error");
        }

        private string Apply(AngleOption angle, ElbowTypeOption elbowType, out string reason)
        {
            reason = null;
            // Rolling back first restores the lines to their state at session start, so the axis
            // check below compares untouched geometry.
            RollBackAttempt();
            InfoLines = new System.Collections.Generic.List<string>();
            // Both lines are checked; the first mismatch found is returned and no transaction
            // group is opened.
            string error = CheckOriginalAxis(_first, _originalAxis1, Loc.Get("line_moving"))
                ?? CheckOriginalAxis(_second, _originalAxis2, "porovnávané");
            if (error != null) return error;

            TransactionGroup attempt = new TransactionGroup(Document, Loc.Get("transaction_preview"));
            attempt.Start();
            try
            {
                // If the group is rolled back, every change made by the connection disappears together.
                ConnectResult result = AlignConnector.Execute(Document, _first, _second, angle.Plan, elbowType.TypeId);
                // A missing fitting id counts as failure even without an error message.
                if (result.Error != null || result.FittingId == null)
                {
                    // The failed group is rolled back and disposed here; _attempt was already
                    // cleared at the start, so HasResult stays false.
                    attempt.RollBack();
                    attempt.Dispose();
                    reason = result.Reason;
                    return result.Error ?? Loc.Get("connection_error");
                }

                // Only a successful attempt moves the focus, updates the view and replaces the
                // info lines.
                _focus = angle.Plan.Corner;
                UpdatePreviewView(angle.Plan.Corner, result.FittingId);
                InfoLines = DescribeResult(angle.Plan, result.FittingTypeName);
                // The group is left open, not assimilated, so a later Apply, ApplyType or Dispose
                // can still roll the whole attempt back.
                _attempt = attempt;
                return null;
            }
            catch
            {
                // Any exception rolls back the group only if it is still running, then is rethrown
                // to the caller unchanged.
                if (attempt.HasStarted() && !attempt.HasEnded())
                {
                    attempt.RollBack();
                }

                attempt.Dispose();
                throw;
            }
        }

        private static XYZ[] ReadAxis(MEPCurve curve)
        {
            Line axis = AlignConnector.GetAxis(curve);
            // A curve without a line axis yields an empty array, which CheckOriginalAxis always
            // treats as changed geometry.
            return axis == null ? Array.Empty<XYZ>() : new[] { axis.GetEndPoint(0), axis.GetEndPoint(1) };
        }

        private static string CheckOriginalAxis(MEPCurve curve, XYZ[] original, string label)
        {
            XYZ[] current = ReadAxis(curve);
            // Fails when either axis is missing or either end point moved beyond the tolerance;
            // end points are compared in order, so a reversed axis also fails.
            if (current.Length != 2 || original.Length != 2 || current[0].DistanceTo(original[0]) > OriginalAxisTolerance || current[1].DistanceTo(original[1]) > OriginalAxisTolerance)
            {
                return string.Format(CultureInfo.CurrentCulture, "The geometry of the {0} line has changed after opening the panel. Close the panel and start again so that the preview does not show the wrong section.", label);
            }

            return null;
        }

        /// <summary>
        /// Projects a cube of half-size _zoomRadius around the focus onto the view plane and
        /// returns its bounding rectangle there; returns false, with both corners at the focus, for
        /// a missing or perspective view.
        /// </summary>
        public bool TryGetZoomRectangle(out XYZ corner1, out XYZ corner2)
        {
            corner1 = _focus;
            corner2 = _focus;
            View3D view = PreviewViewId == null ? null : Document.GetElement(PreviewViewId) as View3D;
            if (view == null || view.IsPerspective)
            {
                return false;
            }

            XYZ origin = view.Origin;
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            double minRight = double.MaxValue;
            double maxRight = double.MinValue;
            double minUp = double.MaxValue;
            double maxUp = double.MinValue;
            // Checks all eight cube corners, e.g. origin at zero, right (1,0,0), up (0,0,1), focus
            // (10,0,0), radius 0.8 give right 9.2 to 10.8 and up −0.8 to 0.8.
            foreach (double sx in new[] { -_zoomRadius, _zoomRadius })
                foreach (double sy in new[] { -_zoomRadius, _zoomRadius })
                    foreach (double sz in new[] { -_zoomRadius, _zoomRadius })
                    {
                        var vector = _focus + new XYZ(sx, sy, sz) - origin;
                        double r = vector.DotProduct(right);
                        double u = vector.DotProduct(up);
                        minRight = Math.Min(minRight, r);
                        maxRight = Math.Max(maxRight, r);
                        minUp = Math.Min(minUp, u);
                        maxUp = Math.Max(maxUp, u);
                    }

            // The corners lie in the plane through the view origin spanned by its right and up
            // directions.
            corner1 = origin + minRight * right + minUp * up;
            corner2 = origin + maxRight * right + maxUp * up;
            return true;
        }

        // Keeps the preview model exactly as it appears on screen and leaves no obsolete Revit 3D view behind.
        public bool Accept()
        {
            // Returns false when no successful attempt is open, so nothing is committed.
            if (_attempt == null) return false;
            // Assimilate merges all transactions of the attempt into one undoable step.
            _attempt.Assimilate();
            _attempt.Dispose();
            _attempt = null;

            // The view is deleted in a separate transaction after the attempt is committed.
            if (PreviewViewId != null)
            {
                using (Transaction t = new Transaction(Document, Loc.Get("transaction_preview_cleanup")))
                {
                    t.Start();
                    Document.Delete(PreviewViewId);
                    t.Commit();
                }
            }

            return true;
        }

        // Full rollback: every line position, the fitting and any freshly created types are removed.
        public void Dispose()
        {
            // Only the open attempt is rolled back; the preview view is not deleted here.
            RollBackAttempt();
        }

        private void RollBackAttempt()
        {
            if (_attempt == null) return;
            // Rollback is skipped for a group that never started or already ended, but the group
            // is always disposed and cleared.
            if (_attempt.HasStarted() && !_attempt.HasEnded())
            {
                _attempt.RollBack();
            }

            _attempt.Dispose();
            _attempt = null;
        }

        private static System.Collections.Generic.IList<string> DescribeResult(AlignPlan plan, string fittingTypeName)
        {
            var result = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(fittingTypeName))
            {
                result.Add(string.Format(CultureInfo.CurrentCulture, Loc.Get("info_fitting"), fittingTypeName));
            }

            // Plan angles are in radians and shown in degrees with up to two decimals.
            result.Add(string.Format(CultureInfo.CurrentCulture, "Bend:  {0:0.##} °", ToDegrees(plan.BendAngle)));
            if (plan.MeasuredBendAngle.HasValue)
            {
                result.Add(string.Format(CultureInfo.CurrentCulture, "From the fitting connectors:  {0:0.##} °", ToDegrees(plan.MeasuredBendAngle.Value)));
            }

            double twist = ToDegrees(plan.Rotation2);
            // A twist under 0.05 degrees is reported as no rotation.
            result.Add(twist < 0.05 ? "Line section rotation:  no rotation" : string.Format(CultureInfo.CurrentCulture, "Line section rotation by {0:0.##} °", twist));
            // The shortening line appears only for a positive trim.
            if (plan.Trimmed1 > 0.0)
            {
                result.Add(string.Format(CultureInfo.CurrentCulture, "Shortened by {0:0.#} mm", plan.Trimmed1 * FeetToMillimeters));
            }

            return result;
        }

        private static double ToDegrees(double radians) { return radians * 180.0 / Math.PI; }

        // First the elbow types from the routing preferences, then every other elbow type of the matching
        // pipe, conduit or duct fitting category.
        private static IReadOnlyList<ElbowTypeOption> CollectElbowTypes(Document doc, MEPCurve first, MEPCurve second)
        {
            // Routing types come first and are flagged as routing, which is what ApplyDefault
            // filters on.
            var result = new List<ElbowTypeOption>();
            var routingIds = GetRoutingElbowTypeIds(doc, first, second);
            foreach (ElementId id in routingIds)
            {
                FamilySymbol symbol = doc.GetElement(id) as FamilySymbol;
                if (symbol != null)
                {
                    result.Add(new ElbowTypeOption(
                        id,
                        string.Format(CultureInfo.CurrentCulture, Loc.Get("elbow_main"), symbol.FamilyName, symbol.Name),
                        true));
                }
            }

            // Guarantees at least one entry: a placeholder with no type id when no routing elbow
            // resolved to a family symbol.
            if (result.Count == 0)
            {
                result.Add(new ElbowTypeOption(null, Loc.Get("elbow_no_main"), false));
            }

            // Only pipes, conduits and ducts get the extra elbow list; any other category returns
            // the routing entries or the placeholder.
            BuiltInCategory? category = first.Category?.BuiltInCategory;
            if (category != BuiltInCategory.OST_PipeCurves
                && category != BuiltInCategory.OST_Conduit
                && category != BuiltInCategory.OST_DuctCurves)
            {
                return result;
            }

            BuiltInCategory fittingCategory = category == BuiltInCategory.OST_PipeCurves ? BuiltInCategory.OST_PipeFitting
                : category == BuiltInCategory.OST_Conduit ? BuiltInCategory.OST_ConduitFitting
                : BuiltInCategory.OST_DuctFitting;
            // Other elbows of the matching fitting category, excluding routing types already
            // listed, sorted by label ignoring case.
            var others = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(fittingCategory)
                .Cast<FamilySymbol>()
                .Where(symbol => IsElbow(symbol) && !routingIds.Contains(symbol.Id))
                .Select(symbol => new ElbowTypeOption(
                    symbol.Id,
                    string.Format(CultureInfo.CurrentCulture, Loc.Get("elbow_other"), symbol.FamilyName, symbol.Name),
                    false))
                .OrderBy(option => option.Label, StringComparer.CurrentCultureIgnoreCase);
            result.AddRange(others);
            return result;
        }

        private static List<ElementId> GetRoutingElbowTypeIds(Document doc, MEPCurve first, MEPCurve second)
        {
            var ids = new List<ElementId>();
            try
            {
                // Reads the rules of both lines' types in order, so the first line's elbows come
                // first and duplicates are added once.
                foreach (MEPCurve curve in new[] { first, second })
                {
                    MEPCurveType curveType = doc.GetElement(curve.GetTypeId()) as MEPCurveType;
                    var manager = curveType?.RoutingPreferenceManager;
                    if (manager == null) continue;
                    int rules = manager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows);
                    for (int i = 0; i < rules; i++)
                    {
                        ElementId id = manager.GetRule(RoutingPreferenceRuleGroupType.Elbows, i).MEPPartId;
                        // Invalid ids are skipped.
                        if (id != ElementId.InvalidElementId && !ids.Contains(id)) ids.Add(id);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Routing preferences are optional for the family search.
            }

            // After a Revit API exception the ids gathered so far are still returned.
            return ids;
        }

        private static bool IsElbow(FamilySymbol symbol)
        {
            // A family without this part-type parameter never counts as an elbow.
            Parameter placement = symbol.Family?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
            return placement != null && placement.AsInteger() == 5;
        }

        private ElementId CreatePreviewView(XYZ corner)
        {
            try
            {
                using (Transaction t = new Transaction(Document, Loc.Get("transaction_preview_cleanup")))
                {
                    t.Start();
                    View3D view = null;
                    // Duplicating is tried only for a non-template active 3D view that allows
                    // duplication.
                    if (Document.ActiveView is View3D active && !active.IsTemplate && active.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    {
                        // Keeps the active 3D view's type, level range and view template.
                        view = Document.GetElement(active.Duplicate(ViewDuplicateOption.Duplicate)) as View3D;
                    }

                    if (view == null)
                    {
                        // Fallback: a new isometric view from the first 3D view family type, set
                        // to fine detail and shaded; without such a type no view is made.
                        ViewFamilyType type = new FilteredElementCollector(Document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(candidate => candidate.ViewFamily == ViewFamily.ThreeDimensional);
                        if (type == null)
                        {
                            t.RollBack();
                            return null;
                        }

                        view = View3D.CreateIsometric(Document, type.Id);
                        view.DetailLevel = ViewDetailLevel.Fine;
                        view.DisplayStyle = DisplayStyle.Shading;
                    }

                    // The section box limits the view to a cube around the corner, and the box
                    // outline itself is hidden.
                    view.SetSectionBox(GetSectionBox(corner));
                    var sectionBoxCategory = new ElementId(BuiltInCategory.OST_SectionBox);
                    if (view.CanCategoryBeHidden(sectionBoxCategory))
                    {
                        view.SetCategoryHidden(sectionBoxCategory, true);
                    }
                    // Returns null when the commit does not succeed or a Revit API exception
                    // occurs, and every caller checks for a null view id.
                    return t.Commit() == TransactionStatus.Committed ? view.Id : null;
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs inside the open attempt group, so rolling back the attempt also undoes this section
        /// box move and highlight.
        /// </summary>
        private void UpdatePreviewView(XYZ corner, ElementId fittingId)
        {
            View3D view = PreviewViewId == null ? null : Document.GetElement(PreviewViewId) as View3D;
            if (view == null) return;
            try
            {
                using (Transaction t = new Transaction(Document, Loc.Get("transaction_preview_cleanup")))
                {
                    t.Start();
                    // Any Revit API failure here is ignored, so a view problem never fails a
                    // connection that succeeded.
                    view.SetSectionBox(GetSectionBox(corner));
                    view.SetElementOverrides(fittingId, GetFittingHighlight());
                    t.Commit();
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // The section box and the highlight are only a view helper.
            }
        }

        private OverrideGraphicSettings GetFittingHighlight()
        {
            var highlightColor = new Color(0, 110, 220);
            var settings = new OverrideGraphicSettings();
            settings.SetProjectionLineColor(highlightColor);
            // Uses the first solid fill pattern found; without one the fitting gets only the
            // coloured projection lines.
            FillPatternElement solid = new FilteredElementCollector(Document)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill);
            if (solid != null)
            {
                settings.SetSurfaceForegroundPatternId(solid.Id);
                settings.SetSurfaceForegroundPatternColor(highlightColor);
            }

            return settings;
        }

        private BoundingBoxXYZ GetSectionBox(XYZ corner)
        {
            var margin = new XYZ(_viewMargin, _viewMargin, _viewMargin);
            // A cube centred on the corner with half-size _viewMargin on each axis.
            return new BoundingBoxXYZ { Min = corner - margin, Max = corner + margin };
        }
    }
}
