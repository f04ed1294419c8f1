/*
 * Turns detail or model lines in a flat view into a Revit fill pattern that repeats them as a
 * tile. Run takes the selected curves, or asks the user to pick them, then asks for two points
 * that bound one tile. It flattens the curves into view-plane segments, moves them so the tile
 * corner sits at the origin, and has PatternBuilder turn them into grids. PatternWindow previews
 * the result through the build delegate, and the choice it returns is rebuilt and saved as a
 * FillPatternElement. The last drafting or model choice is kept in a static field so the next run
 * in the session starts with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalveTor.Licensing;
using CreatePattern.Core;
using CreatePattern.UI;
using Localization;

namespace CreatePattern
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CreatePatternCommand : IExternalCommand
    {
        private const string Title = "Create Pattern";
        /// <summary>
        /// Lengths are in Revit internal units. The drafting tolerance is half the model one, and
        /// the drafting minimum offset is one fifth of the model one; Run multiplies both drafting
        /// values by the view scale.
        /// </summary>
        private const double ModelTolerance = 0.00032808398950131233;
        private const double DraftingTolerance = 0.00016404199475065617;
        private const double ModelMinOffset = 0.0032808398950131233;
        private const double DraftingMinOffset = 0.0006561679790026247;
        private const int MaxRepeat = 50;
        /// <summary>
        /// Static, so it outlives one command run and seeds the window's drafting choice the next
        /// time. It is written even when the dialog is cancelled.
        /// </summary>
        private static bool lastDrafting;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check comes before any document access, so an unlicensed run touches
            // nothing.
            if (!LicenseGate.Ensure(commandData))
            {
                return Result.Cancelled;
            }

            return Run(commandData);
        }

        /// <summary>
        /// The work after the licence gate. It is a method of its own so that Execute, which holds
        /// no window type, compiles and reaches the gate even where WPF cannot load.
        /// </summary>
        private static Result Run(ExternalCommandData commandData)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            // Family documents are turned away as well as missing ones, because the pattern is
            // saved into a project document.
            if (uiDocument?.Document == null || uiDocument.Document.IsFamilyDocument)
            {
                Show(StringTable.LookupString00(), null);
                return Result.Cancelled;
            }

            Document document = uiDocument.Document;
            View view = document.ActiveView;
            if (!IsFlatView(view))
            {
                Show(StringTable.LookupString01(), StringTable.LookupString02());
                return Result.Cancelled;
            }

            // A selection that was already made counts only for curves the filter accepts, so
            // other selected elements are dropped silently instead of failing the command.
            List<CurveElement> selected = Selected(uiDocument, view);
            if (selected.Count == 0)
            {
                try
                {
                    selected = uiDocument.Selection
                        .PickObjects(ObjectType.Element, new CurveFilter(view), StringTable.LookupString03())
                        .Select(reference => document.GetElement(reference))
                        .OfType<CurveElement>()
                        .ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            // PickObjects can end with nothing chosen, which would leave no lines to build from.
            if (selected.Count == 0)
            {
                return Result.Cancelled;
            }

            if (!PickTile(uiDocument, view, out XYZ first, out XYZ second))
            {
                return Result.Cancelled;
            }

            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            // Curved elements are tessellated here, so `raw` holds every chord. The bounds below
            // are worked out from straight endpoint-to-endpoint lines of bound curves only.
            List<PatternLine> raw = Lines(selected, XYZ.Zero, right, up);
            TileSnap.Snap(
                selected
                    .Select(element => element.GeometryCurve)
                    .Where(curve => curve != null && curve.IsBound)
                    .Select(curve => new PatternLine(
                        curve.GetEndPoint(0).DotProduct(right),
                        curve.GetEndPoint(0).DotProduct(up),
                        curve.GetEndPoint(1).DotProduct(right),
                        curve.GetEndPoint(1).DotProduct(up)))
                    .ToList(),
                first.DotProduct(right),
                first.DotProduct(up),
                second.DotProduct(right),
                second.DotProduct(up),
                out double minX,
                out double minY,
                out double maxX,
                out double maxY);

            double width = maxX - minX;
            double height = maxY - minY;
            // Two clicks on the same horizontal or vertical line give a zero side, and a tile with
            // a zero side cannot repeat.
            if (width < 1e-6 || height < 1e-6)
            {
                Show(StringTable.LookupString04(), StringTable.LookupString05());
                return Result.Cancelled;
            }

            // Shifting by the tile minimum puts its lower-left corner at (0,0). For example, with
            // minX 10 a segment starting at x 12 now starts at 2.
            List<PatternLine> lines = raw
                .Select(line => new PatternLine(line.StartX - minX, line.StartY - minY, line.EndX - minX, line.EndY - minY))
                .ToList();
            int scale = Math.Max(1, view.Scale);
            // Drafting patterns are measured at paper size while these lines are in model size.
            // The tolerance and minimum offset are therefore scaled up to model size here, and
            // scaled back down by 1/scale when the pattern is written.
            Func<bool, PatternResult> build = drafting => PatternBuilder.Build(
                lines,
                width,
                height,
                drafting ? DraftingTolerance * scale : ModelTolerance,
                MaxRepeat,
                drafting ? DraftingMinOffset * scale : ModelMinOffset);
            Units units = document.GetUnits();
            Func<double, string> format = value => UnitFormatUtils.Format(units, SpecTypeId.Length, value, false);
            Func<string, bool, bool> exists = (name, drafting) =>
                FillPatternElement.GetFillPatternElementByName(document, drafting ? FillPatternTarget.Drafting : FillPatternTarget.Model, name) != null;

            PatternWindow window = new PatternWindow(
                commandData.Application.MainWindowHandle,
                build,
                width,
                height,
                scale,
                lines.Count,
                lastDrafting,
                format,
                exists,
                DefaultName(document));
            // A dialog closed without a result counts as not accepted.
            bool accepted = window.ShowDialog().GetValueOrDefault();
            lastDrafting = window.Drafting;
            if (!accepted)
            {
                return Result.Cancelled;
            }

            // The pattern is rebuilt with the final drafting choice, because the window may have
            // switched modes since its last preview.
            PatternResult result = build(window.Drafting);

            using (Transaction transaction = new Transaction(document, StringTable.LookupString06()))
            {
                transaction.Start();
                try
                {
                    // For drafting, every length is divided by the view scale. At scale 50, a 1.0
                    // tile side becomes 0.02.
                    FillPatternElement.Create(document, ToFillPattern(window.PatternName, window.Drafting, result, window.Drafting ? 1.0 / scale : 1.0));
                    transaction.Commit();
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException e)
                {
                    // An API failure, such as one caused by the name, leaves nothing behind and is
                    // shown to the user.
                    transaction.RollBack();
                    Show(StringTable.LookupString07(), e.Message);
                    return Result.Cancelled;
                }
            }

            string instruction = StringTable.LookupString08() + window.PatternName + StringTable.LookupString09();
            // The grid-count word gets a plural suffix unless exactly one grid was produced.
            Show(instruction, (window.Drafting ? StringTable.LookupString11() : StringTable.LookupString10()) + StringTable.LookupString12() + result.Grids.Count + StringTable.LookupString13() + (result.Grids.Count == 1 ? string.Empty : StringTable.LookupString14()) + StringTable.LookupString15() + StringTable.LookupString16());
            return Result.Succeeded;
        }

        private static bool IsFlatView(View view)
        {
            // Only the view types listed here are accepted. 3D views, schedules and sheets fail,
            // because the tile is measured on the view's right and up axes.
            ViewType type = view.ViewType;
            return type == ViewType.FloorPlan
                || type == ViewType.CeilingPlan
                || type == ViewType.Elevation
                || type == ViewType.DraftingView
                || type == ViewType.Legend
                || type == ViewType.EngineeringPlan
                || type == ViewType.AreaPlan
                || type == ViewType.Section
                || type == ViewType.Detail;
        }

        private static List<CurveElement> Selected(UIDocument uiDocument, View view)
        {
            CurveFilter filter = new CurveFilter(view);
            // The Cast cannot fail, because AllowElement only lets CurveElement instances through.
            return uiDocument.Selection.GetElementIds()
                .Select(id => uiDocument.Document.GetElement(id))
                .Where(filter.AllowElement)
                .Cast<CurveElement>()
                .ToList();
        }

        private static bool PickTile(UIDocument uiDocument, View view, out XYZ first, out XYZ second)
        {
            first = XYZ.Zero;
            second = XYZ.Zero;
            Document document = uiDocument.Document;
            // The group is rolled back on every path, success included. Any sketch plane made just
            // for picking is discarded and the view is left as it was.
            using (TransactionGroup group = new TransactionGroup(document, StringTable.LookupString06()))
            {
                group.Start();
                // PickPoint needs a work plane. Drafting views and legends are skipped here, and
                // other views get a temporary plane through the view origin that faces the viewer.
                if (view.SketchPlane == null && view.ViewType != ViewType.DraftingView && view.ViewType != ViewType.Legend)
                {
                    using (Transaction transaction = new Transaction(document, StringTable.LookupString06()))
                    {
                        transaction.Start();
                        try
                        {
                            view.SketchPlane = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin));
                            transaction.Commit();
                        }
                        catch (Autodesk.Revit.Exceptions.ApplicationException)
                        {
                            // If the plane cannot be made, picking is still tried. Any resulting
                            // InvalidOperationException is reported below.
                            transaction.RollBack();
                        }
                    }
                }

                try
                {
                    // Snapping to endpoints and intersections lets the tile corners land exactly
                    // on the drawn geometry.
                    first = uiDocument.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections, StringTable.LookupString17());
                    second = uiDocument.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Intersections, StringTable.LookupString18());
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    group.RollBack();
                    return false;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                {
                    group.RollBack();
                    Show(StringTable.LookupString19(), e.Message + StringTable.LookupString20());
                    return false;
                }

                // The picked coordinates stay valid after the rollback, because they are plain
                // values.
                group.RollBack();
                return true;
            }
        }

        private static List<PatternLine> Lines(IEnumerable<CurveElement> curves, XYZ corner, XYZ right, XYZ up)
        {
            List<PatternLine> lines = new List<PatternLine>();
            foreach (CurveElement element in curves)
            {
                Curve curve = element.GeometryCurve;
                if (curve == null)
                {
                    continue;
                }

                // A straight line becomes one segment. Any other curve becomes the chords of its
                // tessellation, so arcs turn into polylines.
                IList<XYZ> points = curve is Line
                    ? new[] { curve.GetEndPoint(0), curve.GetEndPoint(1) }
                    : curve.Tessellate();
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    XYZ start = points[i] - corner;
                    XYZ end = points[i + 1] - corner;
                    // Dotting with the view's right and up vectors gives 2D view coordinates. With
                    // right (1,0,0) and up (0,0,1) in an elevation, the point (3,7,5) becomes
                    // (3,5).
                    lines.Add(new PatternLine(
                        start.DotProduct(right),
                        start.DotProduct(up),
                        end.DotProduct(right),
                        end.DotProduct(up)));
                }
            }

            return lines;
        }

        private static FillPattern ToFillPattern(string name, bool drafting, PatternResult result, double factor)
        {
            FillPattern pattern = new FillPattern(
                name,
                drafting ? FillPatternTarget.Drafting : FillPatternTarget.Model,
                drafting ? FillPatternHostOrientation.ToView : FillPatternHostOrientation.ToHost);
            List<FillGrid> grids = new List<FillGrid>();
            foreach (PatternGrid source in result.Grids)
            {
                // The angle is not scaled, because only lengths change size between model and
                // paper units.
                FillGrid grid = new FillGrid
                {
                    Angle = source.Angle,
                    Origin = new UV(source.OriginX * factor, source.OriginY * factor),
                    Offset = source.Offset * factor,
                    Shift = source.Shift * factor
                };
                // Segments are set only when some exist, so a grid with no segments stays a
                // continuous line.
                if (source.Segments.Length > 0)
                {
                    grid.SetSegments(source.Segments.Select(length => length * factor).ToList());
                }

                grids.Add(grid);
            }

            pattern.SetFillGrids(grids);
            return pattern;
        }

        private static string DefaultName(Document document)
        {
            // The comparison ignores case, so an existing name that differs only in letter case
            // still counts as taken.
            HashSet<string> names = new HashSet<string>(
                new FilteredElementCollector(document)
                    .OfClass(typeof(FillPatternElement))
                    .Select(element => element.Name),
                StringComparer.OrdinalIgnoreCase);
            int number = 1;
            // The first unused number wins. If suffixes 1 and 2 are taken, the default ends in 3.
            while (names.Contains(StringTable.LookupString21() + number))
            {
                number++;
            }

            return StringTable.LookupString21() + number;
        }

        private static void Show(string instruction, string content)
        {
            TaskDialog dialog = new TaskDialog(StringTable.LookupString06())
            {
                MainInstruction = instruction,
                MainContent = content ?? string.Empty,
                CommonButtons = TaskDialogCommonButtons.Close
            };
            dialog.Show();
        }

        private sealed class CurveFilter : ISelectionFilter
        {
            private readonly View view;

            public CurveFilter(View view)
            {
                this.view = view;
            }

            public bool AllowElement(Element element)
            {
                // Detail curves must belong to the active view. Model curves have no owner view,
                // so they pass as well, which means curves drawn in other views are left out.
                return element is CurveElement curve
                    && (curve.CurveElementType == CurveElementType.DetailCurve || curve.CurveElementType == CurveElementType.ModelCurve)
                    && (curve.OwnerViewId == view.Id || curve.OwnerViewId == ElementId.InvalidElementId);
            }

            /// <summary>
            /// Returning false refuses sub-element references, so only whole curve elements can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
