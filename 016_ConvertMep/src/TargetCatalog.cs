using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using NamedId = CreatePipe.Models.ElementChoice;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace ConvertMep;

/// <summary>
/// The types, system types and catalogue sizes a conversion can target, per kind.
/// </summary>
static class TargetCatalog
{
    /// <summary>
    /// Pipe, conduit or duct types by name; only round duct types, since the runs keep a diameter.
    /// </summary>
    public static List<NamedId> Types(Document document, MepKind kind)
        => Named(new FilteredElementCollector(document)
            .OfClass(kind == MepKind.Pipe ? typeof(PipeType) : kind == MepKind.Conduit ? typeof(ConduitType) : typeof(DuctType))
            .Cast<MEPCurveType>().Where(type => kind != MepKind.Duct || type.Shape == ConnectorProfileType.Round));

    /// <summary>Conduits have no system, so their list is empty.</summary>
    public static List<NamedId> SystemTypes(Document document, MepKind kind)
        => kind == MepKind.Conduit
            ? new List<NamedId>()
            : Named(new FilteredElementCollector(document)
                .OfClass(kind == MepKind.Pipe ? typeof(PipingSystemType) : typeof(MechanicalSystemType)).Cast<Element>());

    /// <summary>
    /// Nominal diameters in feet, ascending: a pipe type's segment sizes, the round duct sizes, or
    /// the sizes of a conduit type's standard (every standard when the type names none). A failure
    /// to read them leaves the list empty.
    /// </summary>
    public static List<double> Sizes(Document document, MepKind kind, ElementId typeId)
    {
        var sizes = new List<double>();
        try
        {
            switch (kind)
            {
                case MepKind.Pipe:
                    RoutingPreferenceManager? manager = (document.GetElement(typeId) as PipeType)?.RoutingPreferenceManager;
                    int rules = manager?.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments) ?? 0;
                    for (int i = 0; i < rules; i++)
                        if (document.GetElement(manager!.GetRule(RoutingPreferenceRuleGroupType.Segments, i).MEPPartId) is PipeSegment segment)
                            sizes.AddRange(segment.GetSizes().Select(size => size.NominalDiameter));
                    break;
                case MepKind.Conduit:
                    string? standard = document.GetElement(typeId)?.get_Parameter(BuiltInParameter.RBS_CONDUIT_STANDARD_TYPE_PARAM)?.AsValueString();
                    foreach (KeyValuePair<string, ConduitSizes> group in ConduitSizeSettings.GetConduitSizeSettings(document))
                        if (standard == null || string.Equals(group.Key, standard, StringComparison.OrdinalIgnoreCase))
                            foreach (ConduitSize size in group.Value)
                                sizes.Add(size.NominalDiameter);
                    break;
                default:
                    foreach (MEPSize size in DuctSizeSettings.GetDuctSizeSettings(document)[DuctShape.Round])
                        sizes.Add(size.NominalDiameter);
                    break;
            }
        }
        catch (ApplicationException) { }
        return sizes.Where(size => size > 0).Distinct().OrderBy(size => size).ToList();
    }

    static List<NamedId> Named(IEnumerable<Element> elements)
        => elements.Select(element => new NamedId(element.Id, element.Name))
            .OrderBy(choice => choice.Name, StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>
/// The kind, type and system chosen in the window, with the type's catalogue sizes. SystemTypeId
/// is invalid for conduits.
/// </summary>
sealed record TargetChoice(MepKind Kind, ElementId TypeId, ElementId SystemTypeId, List<double> Sizes);
