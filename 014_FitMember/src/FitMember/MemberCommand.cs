/*
 * Runs an interactive Revit command that fits columns or beams to an attached point cloud: the
 * user picks two points on the cloud, the points near them are fitted to an axis and a
 * cross-section, and the user reviews a ranked list of family types before a member is placed.
 * Execute checks the document, view, clouds, levels and types, shows a setup window once, then
 * loops through pick, read, review and create until the user closes or finishes. Lengths go to the
 * fitting code in millimetres and come back to Revit in feet through the shared Feet factor.
 * Subclasses choose only whether the member is a column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalveTor.Licensing;
using CreatePipe.Models;
using CreatePipe.Services;
using FitMember.Core;
using FitMember.UI;

namespace FitMember;

public abstract class MemberCommand : IExternalCommand
{
    /// <summary>
    /// Millimetres per foot: Revit coordinates are in feet, while fitting, tolerances and windows
    /// here are in millimetres, so values are multiplied or divided by this.
    /// </summary>
    private const double Feet = 304.8;
    /// <summary>
    /// Snap diameter in millimetres, divided by Feet before it reaches the picker, so 500 becomes
    /// about 1.64 feet.
    /// </summary>
    private const double SnapDiameter = 500;

    /// <summary>
    /// Set by each subclass; it picks the column or beam path for titles, tolerances, type lookup
    /// and placement.
    /// </summary>
    protected abstract bool Column { get; }

    private string Title => Column ? UiText.ColumnTitle : UiText.BeamTitle;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!LicenseGate.Ensure(commandData)) return Result.Cancelled;
        var uiDocument = commandData.Application.ActiveUIDocument;
        if (uiDocument?.Document == null || uiDocument.Document.IsFamilyDocument)
        {
            Warn(UiText.NoProject, null);
            return Result.Cancelled;
        }

        var document = uiDocument.Document;
        var view = uiDocument.ActiveView as View3D;
        if (view == null) { Warn(Title + UiText.NeedView3D, UiText.OpenView3D); return Result.Cancelled; }
        // Only point cloud instances visible in the active 3D view are collected, and picking is
        // limited to these.
        var attachedClouds = new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(PointCloudInstance))
            .ToElementIds()
            .ToList();
        if (attachedClouds.Count == 0)
        {
            Warn(UiText.NoCloud, UiText.AttachCloud);
            return Result.Cancelled;
        }

        nint ownerHandle = commandData.Application.MainWindowHandle;
        // Levels are sorted by project elevation, lowest first, before they are offered in the
        // setup window.
        var levels = new FilteredElementCollector(document).OfClass(typeof(Level))
            .Cast<Level>().OrderBy(level => level.ProjectElevation).Select(level => new NamedLevel(level)).ToList();
        if (levels.Count == 0) { Warn(UiText.NoLevel, null); return Result.Cancelled; }
        var ruler = ProjectLength(document);
        var session = SessionChoices.For(Column);
        if (Setup(ownerHandle, session, levels, ruler, document) is not { } setup) return Result.Cancelled;
        bool vertical = setup.Vertical;
        // Columns always use a fixed alignment tolerance of 10, ignoring the setup value; beams
        // use what the user chose.
        var alignTolerance = Column ? 10 : setup.AlignTolerance;
        // The chosen alignment axis is flattened to the XY plane; a null axis means no seed is
        // passed to the snapper.
        Point3? axisSeed = setup.AlignAxis == null ? null
            : new Point3(setup.AlignAxis.X, setup.AlignAxis.Y, 0);
        var baseLevel = setup.Level;
        // Types are read once for the chosen base level and reused for every member placed in this
        // run.
        var index = TypeCatalog.Read(document, Column, baseLevel);
        if (index.Count == 0) { Warn(Column ? UiText.NoColumnType : UiText.NoBeamType, UiText.LoadType); return Result.Cancelled; }

        var picker = new SurfacePointPicker(uiDocument, view, Title, UiText.PickFirst, UiText.PickSecond, 200);
        int created = 0;
        try
        {
            while (true)
            {
                // Fewer than two picked points means the user stopped picking; the loop then ends,
                // succeeding only if something was already created.
                var picked = picker.Pick(attachedClouds, SnapDiameter / Feet, out var cloud);
                if (picked.Count < 2) return created > 0 ? Result.Succeeded : Result.Cancelled;

                var read = Read(document, cloud, view, picked[0].Point, picked[1].Point, vertical,
                    alignTolerance, axisSeed, 700);
                if (read == null) { Warn(UiText.NotEnough, UiText.Retry); continue; }
                // A low-confidence fit whose axis reaches the edge of the 700 mm window is read
                // again with a 1500 mm window. The wider result replaces the first only if its
                // confidence is at least as high, which relies on the order of the FitConfidence
                // values.
                if (read.Value.Section.Confidence == FitConfidence.Low && AxisFitter.ReachesWindow(read.Value.Axis, 700))
                {
                    var grown = Read(document, cloud, view, picked[0].Point, picked[1].Point, vertical,
                        alignTolerance, axisSeed, 1500);
                    if (grown != null && grown.Value.Section.Confidence >= read.Value.Section.Confidence) read = grown;
                }
                var axis = read.Value.Axis;
                var measured = read.Value.Section;
                // The thickness callback looks up instance thickness for whichever type the user
                // selects in the review window.
                var review = Review(ownerHandle, session, axis, measured, TypeMatcher.Rank(measured, index), index, ruler,
                    size => TypeCatalog.FindInstanceThickness(document, (FamilySymbol)size.Tag, baseLevel, Column));
                // Close ends the run; any other choice places the member first, and only Create
                // also leaves the loop, so other choices go back to picking.
                if (review.Choice == ResultChoice.Close) return created > 0 ? Result.Succeeded : Result.Cancelled;
                if (Create(document, new PlaceRequest(axis, review.Fit, (FamilySymbol)review.SelectedType.Tag,
                        baseLevel, Column, review.Thickness, setup.SnapTolerance)))
                {
                    created++;
                }
                uiDocument.RefreshActiveView();
                if (review.Choice == ResultChoice.Create) break;
            }
            return created > 0 ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            Warn(Title + UiText.Failed, ex.Message);
            return Result.Failed;
        }
        finally
        {
            // Runs on every exit path, including cancel and error, telling the picker whether any
            // member was created.
            picker.Finish(created > 0);
        }
    }

    /// <summary>
    /// Shows the setup window and returns its choices, or null when it is cancelled. Kept out of
    /// Execute, as is Review, so that Execute and the licence check run even where the window
    /// classes cannot be loaded.
    /// </summary>
    private (bool Vertical, double AlignTolerance, XYZ AlignAxis, Level Level, double SnapTolerance)? Setup(
        nint owner, MemberChoices session, List<NamedLevel> levels, LengthFormat ruler, Document document)
    {
        var setup = new SetupWindow(owner, Title, Column, session, levels, ruler,
            ScopeBoxes(document), DefaultAlignTolerance(document));
        if (setup.ShowDialog() != true) return null;
        return (setup.Vertical, setup.AlignTolerance, setup.AlignAxis, setup.Level, setup.SnapTolerance);
    }

    /// <summary>Shows the result window and returns what the user chose in it.</summary>
    private (ResultChoice Choice, SectionFit Fit, TypeSize SelectedType, Dictionary<string, double> Thickness) Review(
        nint owner, MemberChoices session, MemberAxis axis, SectionResult measured, List<TypeMatch> ranked,
        List<TypeSize> index, LengthFormat ruler, Func<TypeSize, InstanceThickness> findThickness)
    {
        var review = new ResultWindow(owner, Title, Column, session, axis, measured, ranked, index, ruler, findThickness);
        review.ShowDialog();
        return (review.Choice, review.Fit, review.SelectedType, review.Thickness);
    }

    private static (MemberAxis Axis, SectionResult Section)? Read(
        Document document, PointCloudInstance cloud, View3D view, XYZ first, XYZ second,
        bool vertical, double alignTolerance, Point3? axisSeed, double windowRadius)
    {
        // Only cloud points within windowRadius of the picked points are read; the fit and section
        // analysis below use the same radius.
        var cloudPoints = CloudReader.Read(cloud, view, first, second, windowRadius);
        var grids = GridDirections(document);
        var raw = AxisFitter.Fit(cloudPoints, ToMillimeters(first), ToMillimeters(second), grids, windowRadius,
            double.PositiveInfinity, true);
        if (raw == null) return null;
        // Vertical members snap straight to vertical; others snap to grid directions, the
        // alignment tolerance and the optional seed axis.
        var axis = vertical ? raw.WithSnap(AxisSnapper.Vertical(raw.Direction))
            : raw.WithSnap(AxisSnapper.Snap(raw.Direction, raw.Length, grids, alignTolerance, axisSeed));
        // The section is analysed on each point's Flat form, as taken from the snapped axis.
        return (axis, SectionAnalyzer.Analyze(axis.Points.Select(point => point.Flat).ToList(), windowRadius, false));
    }

    private static List<Point3> GridDirections(Document document)
    {
        // Only straight grids are used; curved grids or grids without a Line curve contribute no
        // direction.
        return new FilteredElementCollector(document).OfClass(typeof(Grid))
            .Cast<Grid>().Where(grid => !grid.IsCurved && grid.Curve is Line)
            .Select(grid => ((Line)grid.Curve).Direction)
            .Select(direction => new Point3(direction.X, direction.Y, direction.Z))
            .ToList();
    }

    private static List<AlignChoice> ScopeBoxes(Document document)
    {
        // The project grid entry always comes first and has a null axis; scope boxes follow,
        // sorted by name ignoring case.
        var choices = new List<AlignChoice> { new AlignChoice(UiText.ProjectGrid, null) };
        var boxes = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_VolumeOfInterest)
            .WhereElementIsNotElementType().ToElements().OrderBy(box => box.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var box in boxes)
        {
            var edge = HorizontalEdge(box);
            // A scope box without a horizontal edge is left out of the list.
            if (edge != null) choices.Add(new AlignChoice(box.Name, edge));
        }
        return choices;
    }

    private static XYZ HorizontalEdge(Element box)
    {
        var geometry = box.get_Geometry(new Options());
        if (geometry == null) return null;
        Line edge = null;
        foreach (var candidate in geometry)
        {
            // Edges whose direction has a Z part of 1e-6 or more are skipped; of the rest, the
            // longest wins.
            if (candidate is not Line line || Math.Abs(line.Direction.Z) >= 1e-6) continue;
            if (edge == null || line.Length > edge.Length) edge = line;
        }
        // The direction is flattened and normalised, so any horizontal edge yields a unit XY
        // vector, or null if none was found.
        return edge == null ? null : new XYZ(edge.Direction.X, edge.Direction.Y, 0).Normalize();
    }

    private static double DefaultAlignTolerance(Document document)
        => document.DisplayUnitSystem == DisplayUnit.METRIC ? 10 : 12.7;

    private static LengthFormat ProjectLength(Document document)
    {
        var units = document.GetUnits();
        // Converts millimetres to feet before formatting with the project's length units, so 304.8
        // is formatted as one foot.
        string Format(double mm, bool symbol) => UnitFormatUtils.Format(units, SpecTypeId.Length, mm / Feet, symbol);
        return new LengthFormat(
            mm => Format(mm, false),
            mm => Format(mm, true),
            text => UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out var feet) ? feet * Feet : null);
    }

    private static Point3 ToMillimeters(XYZ point) => new Point3(point.X * Feet, point.Y * Feet, point.Z * Feet);

    private bool Create(Document document, PlaceRequest request)
    {
        // The using statement disposes the transaction even when Place throws an exception other
        // than a Revit ApplicationException; that exception then reaches the catch in Execute.
        using var transaction = new Transaction(document, Title);
        transaction.Start();
        try
        {
            MemberPlacer.Place(document, request);
            // Success counts only if the commit actually reports Committed.
            return transaction.Commit() == TransactionStatus.Committed;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            // Revit errors during placement roll back, so a failed member leaves the model
            // unchanged and the pick loop continues.
            transaction.RollBack();
            Warn(UiText.NotCreated, ex.Message);
            return false;
        }
    }

    private void Warn(string instruction, string content)
    {
        var dialog = new TaskDialog(Title)
        {
            MainInstruction = instruction,
            MainContent = content ?? string.Empty,
            CommonButtons = TaskDialogCommonButtons.Close
        };
        dialog.Show();
    }
}

internal sealed class NamedLevel
{
    public NamedLevel(Level level) => Level = level;
    public Level Level { get; }
    /// <summary>
    /// ToString returns the level name, so the level's name appears wherever the object is shown as
    /// text.
    /// </summary>
    public override string ToString() => Level.Name;
}

internal sealed class AlignChoice
{
    /// <summary>
    /// Axis is null for the project grid entry and a flattened unit vector for scope boxes.
    /// </summary>
    public AlignChoice(string name, XYZ axis) { Name = name; Axis = axis; }
    public string Name { get; }
    public XYZ Axis { get; }
    public override string ToString() => Name;
}

internal sealed class PlaceRequest
{
    /// <summary>
    /// Carries everything MemberPlacer needs to place one member in a single object; the type,
    /// level and flag are Revit objects, and the thickness map comes from the review window.
    /// </summary>
    public PlaceRequest(MemberAxis axis, SectionFit fit, FamilySymbol type, Level level, bool column,
        IReadOnlyDictionary<string, double> thickness, double snapTolerance)
    {
        Axis = axis; Fit = fit; Type = type; Level = level; Column = column; Thickness = thickness;
        SnapTolerance = snapTolerance;
    }
    public double SnapTolerance { get; }
    public MemberAxis Axis { get; }
    public SectionFit Fit { get; }
    public FamilySymbol Type { get; }
    public Level Level { get; }
    public bool Column { get; }
    public IReadOnlyDictionary<string, double> Thickness { get; }
}
