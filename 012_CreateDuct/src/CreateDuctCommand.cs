/*
 * Places a Revit duct along a member traced in a point cloud. After checking for a 3D view,
 * visible point clouds, duct types, system types and levels, and after a setup dialog, it loops:
 * it takes two picked points, reads nearby cloud points, fits an axis, trims the axis at a size
 * change, analyses the section and shows a preview. Each accepted preview becomes a DuctRequest,
 * and DuctPlacer turns it into a duct inside its own transaction, sets its size, then rotates it
 * so its long side matches the fitted angle. DuctCatalog supplies the type list and per-profile
 * size lists. Lengths pass between this code and Revit through the 304.8 millimetres-per-foot
 * factor.
 */
using System.Diagnostics;
using System.Globalization;
using App.Strings;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using CreateDuct.Core;
using CreateDuct.UI;
using CreatePipe.Models;
using CreatePipe.Services;
using FitMember;
using FitMember.Core;
using FitMember.UI;

namespace CreateDuct;

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public sealed class CreateDuctCommand : IExternalCommand
{
    private const string Title = "Create Duct";
    /// <summary>
    /// Millimetres per foot: this code works in millimetres and Revit's internal length unit is the
    /// foot, so values are divided by this going into Revit and multiplied by it coming out.
    /// </summary>
    private const double Feet = 304.8;
    /// <summary>
    /// In millimetres; it is divided by Feet before it reaches the picker.
    /// </summary>
    private const double SnapDiameter = 500;
    /// <summary>
    /// In millimetres; it is passed to the cloud reader, the axis fitter and the section analyser.
    /// </summary>
    private const double WindowRadius = 1500;
    /// <summary>
    /// In millimetres; it is passed to the axis fitter only.
    /// </summary>
    private const double PersistLength = 1500;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A failed licence check ends the command at once, before any window is shown.
        if (!RalveTor.Licensing.LicenseGate.Ensure(commandData)) return Result.Failed;
        var ui = commandData.Application.ActiveUIDocument;
        if (ui?.Document == null || ui.Document.IsFamilyDocument) { Warn(StringTable.GetString73(), null); return Result.Failed; }
        var document = ui.Document;
        // Cloud reading and picking need a View3D, so any other active view type ends the command.
        if (ui.ActiveView is not View3D view) { Warn(StringTable.GetString74(), StringTable.GetString75()); return Result.Failed; }
        // Only point clouds collected in the active view can be picked.
        var clouds = new FilteredElementCollector(document, view.Id).OfClass(typeof(PointCloudInstance)).ToElementIds().ToList();
        if (clouds.Count == 0) { Warn(StringTable.GetString76(),
            StringTable.GetString77()); return Result.Failed; }
        var sizes = DuctCatalog.Types(document);
        if (sizes.Count == 0) { Warn(StringTable.GetString78(),
            StringTable.GetString79()); return Result.Failed; }
        // Duct.Create needs a mechanical system type and a level, so the command stops before any
        // window opens if either is missing.
        if (!new FilteredElementCollector(document).OfClass(typeof(MechanicalSystemType)).Any() ||
            !new FilteredElementCollector(document).OfClass(typeof(Level)).Any())
        {
            Warn(StringTable.GetString80(),
                StringTable.GetString81());
            return Result.Failed;
        }
        nint parent = commandData.Application.MainWindowHandle;
        // A cancelled setup ends the command as Failed with no further message.
        if (Setup(parent, document) is not { } setup) return Result.Failed;
        ElementId systemTypeId = setup.SystemTypeId;
        ElementId levelId = setup.LevelId;
        LengthFormat format = ProjectLength(document);
        // Holds per-profile size lists, filled on first request and reused by every later preview
        // in this run.
        var sizeCache = new Dictionary<DuctProfile, List<double>>();
        var picker = new SurfacePointPicker(ui, view, StringTable.GetString82(), StringTable.GetString83(), StringTable.GetString84(), 200);
        // Counts committed ducts; it sets the return value and what picker.Finish is told.
        int created = 0;
        try
        {
            while (true)
            {
                var picks = picker.Pick(clouds, SnapDiameter / Feet, out var cloud);
                // Fewer than two picks ends the loop, which is how the user stops picking.
                if (picks.Count < 2) break;
                // One stopwatch runs across all stages; the Elapsed snapshots below are subtracted
                // pairwise to time each stage for the timing text.
                var reading = Stopwatch.StartNew();
                var points = CloudReader.Read(cloud, view, picks[0].Point, picks[1].Point, WindowRadius);
                var read = reading.Elapsed;
                // Picks arrive in Revit feet and are converted to millimetres for the fitter;
                // directions of straight grids are passed in as well.
                var axis = AxisFitter.Fit(points, Millimeters(picks[0].Point), Millimeters(picks[1].Point),
                    GridDirections(document), WindowRadius, PersistLength, false);
                var centre = reading.Elapsed;
                if (axis == null)
                {
                    Warn(StringTable.GetString85(), StringTable.GetString86());
                    // A failed fit only warns and waits for a new pick; it does not end the
                    // command.
                    continue;
                }
                // Keeps the untrimmed centre points for the preview, because the axis may be
                // shortened below.
                var centrePoints = axis.Points;
                var change = DuctSizeChange.Find(axis.Points, axis.Length);
                // When a size change is found, Until shortens the axis at that position.
                if (change != null) axis = axis.Until(change.Value, GridDirections(document));
                var linear = reading.Elapsed;
                // Only each point's Flat value reaches the section analyser.
                var section = SectionAnalyzer.Analyze(axis.Points.Select(point => point.Flat).ToList(), WindowRadius, true);
                var analysed = reading.Elapsed;
                string timing = string.Format(CultureInfo.InvariantCulture,
                    StringTable.GetString87(),
                    points.Count, read.TotalSeconds, (centre - read).TotalSeconds, (linear - centre).TotalSeconds, (analysed - linear).TotalSeconds);
                // The lambda memoises: on a miss the assignment stores the list from Sizes in
                // sizeCache and also returns it.
                var preview = Preview(parent, axis, section, format, sizes, type => sizeCache.TryGetValue(type, out var found) ? found : sizeCache[type] = DuctCatalog.Sizes(document, type), change, centrePoints, timing);
                // Close leaves without creating, Create breaks after creating, and any other
                // choice creates and then loops back for another pick.
                if (preview.Choice == DuctResultChoice.Close) break;
                var request = new DuctRequest(axis, preview.Fit, preview.Profile, preview.DuctWidth, preview.DuctHeight, preview.Type.Id, systemTypeId, levelId);
                if (Create(document, request)) created++;
                ui.RefreshActiveView();
                if (preview.Choice == DuctResultChoice.Create) break;
            }
            // Returns Succeeded only if at least one duct was committed, even when the user closed
            // normally.
            return created > 0 ? Result.Succeeded : Result.Failed;
        }
        catch (Exception exception) when (exception is not Autodesk.Revit.Exceptions.OperationCanceledException)
        { Warn(StringTable.GetString88(), exception.Message, exception.ToString()); return Result.Cancelled; }
        finally { picker.Finish(created > 0); }
    }

    /// <summary>
    /// Shows the setup window and returns its choices, or null when it is cancelled. Kept out of
    /// Execute, as is Preview, so that Execute and the licence check run even where the window
    /// classes cannot be loaded.
    /// </summary>
    private static (ElementId SystemTypeId, ElementId LevelId)? Setup(nint parent, Document document)
    {
        var setup = new DuctSetupWindow(parent, document);
        return setup.ShowDialog() == true ? (setup.SystemTypeId, setup.LevelId) : null;
    }

    /// <summary>Shows the result window and returns what the user chose in it.</summary>
    private static (DuctResultChoice Choice, SectionFit? Fit, DuctProfile Profile, double DuctWidth, double DuctHeight, DuctTypeChoice? Type) Preview(
        nint parent, MemberAxis axis, SectionResult section, LengthFormat format, List<DuctTypeChoice> types,
        Func<DuctProfile, List<double>> sizes, double? change, IReadOnlyList<SectionPoint> centrePoints, string timing)
    {
        var preview = new DuctResultWindow(parent, axis, section, format, types, sizes, change, centrePoints, timing);
        preview.ShowDialog();
        return (preview.Choice, preview.Fit, preview.Profile, preview.DuctWidth, preview.DuctHeight, preview.Type);
    }

    /// <summary>
    /// Returns the unit direction vectors of every straight grid in the document, skipping curved
    /// and non-line grids; it queries the document again on each call.
    /// </summary>
    private static List<Point3> GridDirections(Document document)
    {
        return new FilteredElementCollector(document).OfClass(typeof(Grid)).Cast<Grid>()
            .Where(grid => !grid.IsCurved && grid.Curve is Line).Select(grid => ((Line)grid.Curve).Direction)
            .Select(direction => new Point3(direction.X, direction.Y, direction.Z)).ToList();
    }

    /// <summary>
    /// Wraps the project's length units for the windows: millimetre values are converted to feet
    /// and formatted, with the second formatter passing forEditing as true. Parsing returns
    /// millimetres, or null when the text does not parse.
    /// </summary>
    private static LengthFormat ProjectLength(Document document)
    {
        Units units = document.GetUnits();
        return new LengthFormat(mm => UnitFormatUtils.Format(units, SpecTypeId.Length, mm / Feet, false),
            mm => UnitFormatUtils.Format(units, SpecTypeId.Length, mm / Feet, true),
            text => UnitFormatUtils.TryParse(units, SpecTypeId.Length, text, out double feet) ? feet * Feet : null);
    }

    /// <summary>
    /// Example: a point at X = 1 foot becomes X = 304.8 mm.
    /// </summary>
    private static Point3 Millimeters(XYZ point) => new(point.X * Feet, point.Y * Feet, point.Z * Feet);
    /// <summary>
    /// Runs DuctPlacer in a single transaction. Revit application errors and the
    /// InvalidOperationException thrown by Set roll back, warn and return false. Any other
    /// exception leaves this method and reaches the handler in Execute.
    /// </summary>
    private static bool Create(Document document, DuctRequest request)
    {
        using var transaction = new Transaction(document, StringTable.GetString82());
        transaction.Start();
        try { DuctPlacer.Place(document, request); return transaction.Commit() == TransactionStatus.Committed; }
        catch (Exception exception) when (exception is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
        { transaction.RollBack(); Warn(DuctStrings.GetString89(), exception.Message); return false; }
    }

    /// <summary>
    /// Null content or details are shown as empty text.
    /// </summary>
    private static void Warn(string instruction, string? content, string? details = null)
    {
        new TaskDialog(StringTable.GetString82()) { MainInstruction = instruction, MainContent = content ?? string.Empty,
            ExpandedContent = details ?? string.Empty, CommonButtons = TaskDialogCommonButtons.Close }.Show();
    }
}

/// <summary>
/// One selectable duct type; ToString returns Name so list controls display the combined name.
/// </summary>
internal sealed class DuctTypeChoice
{
    public DuctTypeChoice(ElementId id, string name, DuctProfile profile) { Id = id; Name = name; Profile = profile; }
    public ElementId Id { get; } public string Name { get; } public DuctProfile Profile { get; }
    public override string ToString() => Name;
}

internal static class DuctCatalog
{
    private const double Feet = 304.8;

    /// <summary>
    /// Lists only duct types whose shape maps to a DuctProfile, ordered by name ignoring case.
    /// </summary>
    public static List<DuctTypeChoice> Types(Document document)
    {
        var result = new List<DuctTypeChoice>();
        foreach (DuctType type in new FilteredElementCollector(document).OfClass(typeof(DuctType)).Cast<DuctType>())
            if (Profile(type.Shape) is { } profile) result.Add(new DuctTypeChoice(type.Id, Name(type), profile));
        return result.OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns nominal diameters in millimetres for the matching DuctShape. An ApplicationException
    /// from the size settings keeps whatever was gathered so far, which may be nothing.
    /// </summary>
    public static List<double> Sizes(Document document, DuctProfile profile)
    {
        var all = new List<(double Millimeters, bool Preferred)>();
        try
        {
            foreach (MEPSize size in DuctSizeSettings.GetDuctSizeSettings(document)[Shape(profile)])
                if (size.NominalDiameter > 0) all.Add((size.NominalDiameter * Feet, size.UsedInSizeLists));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        // Project size lists are the sizes Revit offers by default; when no list is marked, retain
        // the loaded sizes so a custom duct type cannot lose every choice.
        var preferred = all.Where(size => size.Preferred).Select(size => size.Millimeters).ToList();
        // Drops duplicates and sorts sizes in ascending order.
        return (preferred.Count > 0 ? preferred : all.Select(size => size.Millimeters)).Distinct().OrderBy(size => size).ToList();
    }

    /// <summary>
    /// Other connector shapes give null, so Types skips those duct types.
    /// </summary>
    private static DuctProfile? Profile(ConnectorProfileType shape) => shape switch
    {
        ConnectorProfileType.Round => DuctProfile.Round,
        ConnectorProfileType.Rectangular => DuctProfile.Rectangular,
        ConnectorProfileType.Oval => DuctProfile.Oval,
        _ => null,
    };

    /// <summary>
    /// Anything other than Round or Oval maps to Rectangular.
    /// </summary>
    private static DuctShape Shape(DuctProfile profile) => profile switch
    { DuctProfile.Round => DuctShape.Round, DuctProfile.Oval => DuctShape.Oval, _ => DuctShape.Rectangular };

    private static string Name(DuctType type)
    {
        string self = type.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
        if (string.IsNullOrWhiteSpace(self)) self = type.Name;
        string family = type.FamilyName;
        // Example: family "Rectangular Duct" and type "Mitered" give "Rectangular Duct — Mitered";
        // an empty family name, or one equal to the type name, gives the type name alone.
        return !string.IsNullOrWhiteSpace(family) && family != self ? $"{family} — {self}" : self;
    }
}

/// <summary>
/// Holds everything DuctPlacer needs for one duct; Width and Height are in millimetres, and Width
/// is the diameter for round ducts.
/// </summary>
internal sealed class DuctRequest
{
    public DuctRequest(MemberAxis axis, SectionFit fit, DuctProfile profile, double width, double height, ElementId typeId, ElementId systemTypeId, ElementId levelId)
    { Axis = axis; Fit = fit; Profile = profile; Width = width; Height = height; TypeId = typeId; SystemTypeId = systemTypeId; LevelId = levelId; }
    public MemberAxis Axis { get; } public SectionFit Fit { get; } public DuctProfile Profile { get; }
    public double Width { get; } public double Height { get; } public ElementId TypeId { get; }
    public ElementId SystemTypeId { get; } public ElementId LevelId { get; }
}

internal static class DuctPlacer
{
    private const double Feet = 304.8;

    private const double AngleTolerance = 0.008726646259971648;

    /// <summary>
    /// Creates the duct between the axis ends shifted by the fit offset and sets its size. It then
    /// turns the duct about its own centre line until the longest cross-edge lies at the fitted
    /// angle.
    /// </summary>
    public static Duct Place(Document document, DuctRequest request)
    {
        var (start, end) = request.Axis.PlacedEnds(request.Fit.Offset);
        var a = Model(start); var b = Model(end);
        var duct = Duct.Create(document, request.SystemTypeId, request.TypeId, request.LevelId, a, b);
        // Round ducts need no rotation, so they return once the diameter is set.
        if (request.Profile == DuctProfile.Round) { Set(duct, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, request.Width); document.Regenerate(); return duct; }
        Set(duct, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, request.Width);
        Set(duct, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, request.Height);
        // Regenerates so the geometry read by LongSideAngle reflects the new width and height.
        document.Regenerate();
        // A square section's long side is no longer a unique signed angle.
        double period = Math.Abs(request.Width - request.Height) < 0.5 ? Math.PI / 2 : Math.PI;
        // The fit angle describes the long side; when height exceeds width, the long side is the
        // height edge, a quarter turn away.
        double wanted = request.Width >= request.Height ? request.Fit.Angle : request.Fit.Angle + Math.PI / 2;
        // If no edge can be measured, the duct is left unrotated.
        if (LongSideAngle(duct, request.Axis) is not { } before) return duct;
        // Example with period π: wanted 0.3 and before 0.1 give delta 0.2 rad; wanted 3.0 and
        // before 0.0 wrap to about -0.14 rad.
        double delta = Wrap(wanted - before, period);
        if (Math.Abs(delta) < AngleTolerance) return duct;
        var rotationLine = Line.CreateBound(a, b);
        // The line from a to b may point against the axis direction, and the rotation sense
        // follows the line, so the sign keeps delta measured in the axis frame.
        int sign = rotationLine.Direction.DotProduct(new XYZ(request.Axis.Direction.X, request.Axis.Direction.Y, request.Axis.Direction.Z)) >= 0 ? 1 : -1;
        ElementTransformUtils.RotateElement(document, duct.Id, rotationLine, sign * delta);
        document.Regenerate();

        // If the angle is still off after the turn, the rotation went the wrong way; turning back
        // by twice delta gives a net turn of minus delta.
        if (LongSideAngle(duct, request.Axis) is { } first && Math.Abs(Wrap(wanted - first, period)) >= AngleTolerance)
        { ElementTransformUtils.RotateElement(document, duct.Id, rotationLine, -2 * sign * delta); document.Regenerate(); }
        return duct;
    }

    private static void Set(Duct duct, BuiltInParameter name, double millimeters)
    {
        var parameter = duct.get_Parameter(name);
        // Throws when the parameter is missing or read-only; Create catches this and rolls back.
        if (parameter == null || parameter.IsReadOnly) throw new InvalidOperationException(DuctStrings.GetString91());
        parameter.Set(millimeters / Feet);
    }

    /// <summary>
    /// Maps angle into (-period/2, period/2]. The % operator keeps the sign of its left operand, so
    /// both branches are needed. Example with period π: 2.0 becomes about -1.14, and -2.0 becomes
    /// about 1.14.
    /// </summary>
    private static double Wrap(double angle, double period)
    { angle %= period; if (angle > period / 2) angle -= period; else if (angle <= -period / 2) angle += period; return angle; }

    /// <summary>
    /// Returns the direction, in the axis's U-V frame, of the longest straight edge whose dot
    /// product with the axis is at most 0.05. It returns null when there is no geometry or no such
    /// edge. An edge and its reverse differ by π, which the period in Wrap absorbs.
    /// </summary>
    private static double? LongSideAngle(Duct duct, MemberAxis axis)
    {
        var geometry = duct.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
        if (geometry == null) return null;
        var axial = axis.Direction;
        double longest = 0; double? angle = null;
        foreach (var solid in Solids(geometry))
            foreach (Edge edge in solid.Edges)
                if (edge.AsCurve() is Line line)
                {
                    var direction = new Point3(line.Direction.X, line.Direction.Y, line.Direction.Z);
                    // Edge lengths are in feet, but they are only compared with each other.
                    if (Math.Abs(direction.Dot(axial)) > 0.05 || line.Length <= longest) continue;
                    longest = line.Length;
                    angle = Math.Atan2(direction.Dot(axis.V), direction.Dot(axis.U));
                }
        return angle;
    }

    private static IEnumerable<Solid> Solids(GeometryElement geometry)
    {
        // Skips solids of near-zero volume and recurses into instance geometry.
        foreach (GeometryObject item in geometry)
            if (item is Solid solid && solid.Volume > 1e-9) yield return solid;
            else if (item is GeometryInstance instance && instance.GetInstanceGeometry() is { } inner)
                foreach (var nested in Solids(inner)) yield return nested;
    }

    /// <summary>
    /// Reverses Millimeters, turning millimetres into Revit feet.
    /// </summary>
    private static XYZ Model(Point3 point) => new(point.X / Feet, point.Y / Feet, point.Z / Feet);
}
