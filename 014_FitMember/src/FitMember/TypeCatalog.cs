/*
 * Builds the list of structural column or framing types with section sizes in millimeters, and
 * finds which thickness parameters a placed instance lets users edit. Read first measures each
 * type from its own parameters. Types that yield nothing are placed as temporary instances inside
 * one transaction, measured again with instance parameters and name parsing allowed, and then
 * rolled back. Size picks a shape from the structural section or the name, then reads dimensions
 * through Read and Positive, which try a built-in parameter, then a fixed list of names, then any
 * name a predicate accepts. FindInstanceThickness applies the same place-and-roll-back pattern to
 * a single type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure.StructuralSections;
using FitMember.Core;

namespace FitMember;

internal static class TypeCatalog
{
    /// <summary>
    /// Millimeters per foot: Revit stores lengths in feet internally, so Positive multiplies by
    /// this to return millimeters, e.g. 0.5 ft becomes 152.4.
    /// </summary>
    private const double Feet = 304.8;

    /// <summary>
    /// The column flag picks the category and, for unresolved types, whether a point column or a
    /// beam along a 10-foot line is placed. Sorting by name while ignoring case interleaves
    /// directly resolved and instance-derived sizes.
    /// </summary>
    public static List<TypeSize> Read(Document document, bool column, Level level)
    {
        var result = new List<TypeSize>();
        var unresolved = new List<FamilySymbol>();
        foreach (var type in new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(column ? BuiltInCategory.OST_StructuralColumns : BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilySymbol>())
        {
            // The first pass gives no instance and last=false, so the name-based rectangle
            // fallback waits for the second pass.
            var size = Size(type, null, false);
            if (size != null)
                result.Add(size);
            else
                unresolved.Add(type);
        }
        // Only types with no usable size cost a transaction; if every type resolves, the document
        // is never touched.
        if (unresolved.Count > 0)
            result.AddRange(FromInstances(document, unresolved, level, column));
        return result.OrderBy(size => size.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<TypeSize> FromInstances(Document document, List<FamilySymbol> types, Level level, bool column)
    {
        var result = new List<TypeSize>();
        var instances = new Dictionary<FamilySymbol, FamilyInstance?>();
        // All placed instances live inside this one transaction until measuring is done. An
        // exception from Start or Regenerate is swallowed, and types never reached have no
        // dictionary entry, which TryGetValue below treats as no instance.
        using var transaction = new Transaction(document, Text.Get(0));
        try
        {
            transaction.Start();
            foreach (var type in types)
            {
                try
                {
                    // A type must be active before placement; a failure for one type records null
                    // and the loop moves on to the rest.
                    if (!type.IsActive) type.Activate();
                    instances[type] = column
                        ? document.Create.NewFamilyInstance(XYZ.Zero, type, level, Autodesk.Revit.DB.Structure.StructuralType.Column)
                        : document.Create.NewFamilyInstance(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type, level, Autodesk.Revit.DB.Structure.StructuralType.Beam);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { instances[type] = null; }
            }
            // Regenerates so the new instances are up to date before their parameters are read.
            document.Regenerate();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        // Measuring must happen before rollback, because the instances disappear once it is
        // undone; last=true enables the name-parsing fallback for rectangles.
        foreach (var type in types)
        {
            instances.TryGetValue(type, out var instance);
            var size = Size(type, instance, true);
            if (size != null) result.Add(size);
        }
        // Rolls back only if Start succeeded, so the document is left as it was; the returned
        // sizes refer to the types, not to the discarded instances.
        if (transaction.HasStarted()) transaction.RollBack();
        return result;
    }

    /// <summary>
    /// Returns null when no usable dimensions are found. Read then treats the type as unresolved on
    /// the first pass, and FromInstances drops it on the second.
    /// </summary>
    private static TypeSize? Size(FamilySymbol type, FamilyInstance? instance, bool last)
    {
        var shape = Shape(type);
        // When the section gives no shape, the combined family and type name is tried instead.
        if (shape == SectionShape.Unknown)
            shape = TypeNames.ShapeFromName(type.FamilyName + Text.Get(1) + type.Name);
        var height = Read(type, instance, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT,
            HeightNames, TypeNames.IsHeight);
        var width = Read(type, instance, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH,
            WidthNames, TypeNames.IsWidth);
        var diameter = Read(type, instance, BuiltInParameter.STRUCTURAL_SECTION_COMMON_DIAMETER,
            DiameterNames, null);
        // On the last pass only, a rectangle missing either dimension takes both from the type
        // name, or else from the family name; parsed values replace both, even one that was
        // already read.
        if (last && shape == SectionShape.Rectangle && (height == null || width == null))
        {
            var dimensions = TypeNames.SizeFromName(type.Name) ?? TypeNames.SizeFromName(type.FamilyName);
            if (dimensions != null) (width, height) = dimensions.Value;
        }
        // A Round shape always takes this branch, while an Unknown shape does so only when a
        // diameter exists and height or width is missing. For example, an unknown type with
        // diameter 152.4 and no width yields a round size of 152.4 by 152.4 with no thicknesses. A
        // Round shape without a diameter returns null, even if height and width exist.
        if (shape == SectionShape.Round || shape == SectionShape.Unknown && diameter != null && (height == null || width == null))
        {
            return diameter == null ? null : new TypeSize(type, Label(type), SectionShape.Round, diameter.Value, diameter.Value, null, null);
        }
        if (height == null || width == null) return null;
        // Web and flange each try their built-in parameter and fixed names, then any matching
        // name, then a shared plate thickness; they are read from the type only, never from an
        // instance.
        var plate = Find(type, TypeNames.IsPlate);
        var web = Read(type, BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS, WebNames) ?? Find(type, TypeNames.IsWeb) ?? plate;
        var flange = Read(type, BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS, FlangeNames) ?? Find(type, TypeNames.IsFlange) ?? plate;
        return new TypeSize(type, Label(type), shape, height.Value, width.Value, web, flange);
    }

    /// <summary>
    /// Ordinal sorting by name makes the pick deterministic when several parameters match; the
    /// first positive value wins.
    /// </summary>
    private static double? Find(FamilySymbol type, Func<string, bool> matches)
    {
        return type.Parameters.Cast<Parameter>()
            .Where(parameter => parameter.Definition != null && matches(parameter.Definition.Name))
            .OrderBy(parameter => parameter.Definition.Name, StringComparer.Ordinal)
            .Select(Positive)
            .FirstOrDefault(value => value != null);
    }

    private static string Label(FamilySymbol type) => type.FamilyName + Text.Get(2) + type.Name;

    /// <summary>
    /// An unlisted section shape, a null section, or a type that throws when asked all give
    /// Unknown, so Size falls back to the name.
    /// </summary>
    private static SectionShape Shape(FamilySymbol type)
    {
        StructuralSection section;
        try { section = type.GetStructuralSection(); }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return SectionShape.Unknown; }
        return section?.StructuralSectionShape switch
        {
            (StructuralSectionShape)6 or (StructuralSectionShape)7 or
            (StructuralSectionShape)8 or (StructuralSectionShape)16 => SectionShape.I,
            (StructuralSectionShape)9 or (StructuralSectionShape)10 or
            (StructuralSectionShape)20 or (StructuralSectionShape)21 or
            (StructuralSectionShape)22 => SectionShape.C,
            (StructuralSectionShape)11 or (StructuralSectionShape)23 or
            (StructuralSectionShape)24 => SectionShape.L,
            (StructuralSectionShape)17 or (StructuralSectionShape)18 or
            (StructuralSectionShape)19 or (StructuralSectionShape)33 => SectionShape.T,
            (StructuralSectionShape)2 or (StructuralSectionShape)12 or
            (StructuralSectionShape)14 or (StructuralSectionShape)31 => SectionShape.Rectangle,
            (StructuralSectionShape)5 or (StructuralSectionShape)13 or
            (StructuralSectionShape)15 or (StructuralSectionShape)35 => SectionShape.Round,
            _ => SectionShape.Unknown,
        };
    }

    private static double? Read(FamilySymbol type, BuiltInParameter builtIn, string[] names) =>
        Read(type, null, builtIn, names, null);

    /// <summary>
    /// Search order per element is the built-in parameter, then the names in array order, then the
    /// ordinally sorted names accepted by similar. The type is searched completely before the
    /// instance, so a type value always takes precedence.
    /// </summary>
    private static double? Read(FamilySymbol type, FamilyInstance? instance, BuiltInParameter builtIn,
        string[] names, Func<string, bool>? similar)
    {
        double? Value(Element element) => Positive(element.get_Parameter(builtIn)) ??
            names.Select(name => Positive(element.LookupParameter(name))).FirstOrDefault(value => value != null) ??
            (similar == null
                ? null
                : element.Parameters.Cast<Parameter>()
                    .Where(parameter => parameter.Definition != null && similar(parameter.Definition.Name))
                    .OrderBy(parameter => parameter.Definition.Name, StringComparer.Ordinal)
                    .Select(Positive).FirstOrDefault(value => value != null));
        return Value(type) ?? (instance == null ? null : Value(instance));
    }

    /// <summary>
    /// Only positive double parameters that have a value count; zero, negative, missing or
    /// non-double parameters give null, so callers can chain alternatives with ??.
    /// </summary>
    private static double? Positive(Parameter? parameter)
    {
        if (parameter == null || parameter.StorageType != StorageType.Double || !parameter.HasValue) return null;
        var value = parameter.AsDouble() * Feet;
        return value > 0 ? value : null;
    }

    /// <summary>
    /// Places a temporary instance of the type, finds the names of its editable
    /// web and flange thickness parameters, then rolls back.
    /// </summary>
    public static InstanceThickness FindInstanceThickness(Document document, FamilySymbol type, Level level, bool column)
    {
        using var transaction = new Transaction(document, Text.Get(3));
        transaction.Start();
        try
        {
            if (!type.IsActive) { type.Activate(); document.Regenerate(); }
            var instance = column
                ? document.Create.NewFamilyInstance(XYZ.Zero, type, level, Autodesk.Revit.DB.Structure.StructuralType.Column)
                : document.Create.NewFamilyInstance(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type, level, Autodesk.Revit.DB.Structure.StructuralType.Beam);
            // Returns parameter names rather than values. The finally rollback removes the
            // instance on this return path too, and a failed placement gives two nulls.
            return new InstanceThickness(Editable(instance, WebNames, TypeNames.IsWeb),
                Editable(instance, FlangeNames, TypeNames.IsFlange));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException) { return new InstanceThickness(null, null); }
        finally { transaction.RollBack(); }
    }

    /// <summary>
    /// Fixed names are tried in array order first; otherwise the ordinally first matching editable
    /// name is returned, or null if none matches.
    /// </summary>
    private static string? Editable(FamilyInstance instance, string[] names, Func<string, bool> matches) =>
        names.FirstOrDefault(name => instance.LookupParameter(name) is { } parameter && IsEditable(parameter)) ??
        instance.Parameters.Cast<Parameter>()
            .Where(parameter => parameter.Definition != null && matches(parameter.Definition.Name) && IsEditable(parameter))
            .Select(parameter => parameter.Definition.Name)
            .OrderBy(name => name, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Only checks for a writable double; unlike Positive, the current value is not examined.
    /// </summary>
    private static bool IsEditable(Parameter parameter) =>
        parameter.StorageType == StorageType.Double && !parameter.IsReadOnly;

    private static readonly string[] HeightNames =
        { Text.Get(4), Text.Get(5), Text.Get(6), Text.Get(7), Text.Get(8), Text.Get(9) };
    private static readonly string[] WidthNames =
        { Text.Get(12), Text.Get(13), Text.Get(14), Text.Get(15) };
    /// <summary>
    /// Reuses three text entries from the height and width name lists.
    /// </summary>
    private static readonly string[] DiameterNames =
        { Text.Get(16), Text.Get(17), Text.Get(9), Text.Get(5), Text.Get(12) };
    private static readonly string[] WebNames =
        { Text.Get(18), Text.Get(19), Text.Get(20) };
    private static readonly string[] FlangeNames =
        { Text.Get(21), Text.Get(22), Text.Get(23) };
}
