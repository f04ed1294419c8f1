using Autodesk.Revit.DB;

namespace ConvertMep;

/// <summary>
/// How kinds, sizes and lengths are shown. The kinds' display texts are not in this code base, so
/// each kind shows its own name; sizes and lengths follow the document's units.
/// </summary>
static class Names
{
    public static string Kind(MepKind kind) => kind.ToString();

    public static string Size(Document document, MepKind kind, double diameter)
        => UnitFormatUtils.Format(document.GetUnits(),
            kind == MepKind.Pipe ? SpecTypeId.PipeSize : kind == MepKind.Conduit ? SpecTypeId.ConduitSize : SpecTypeId.DuctSize,
            diameter, false);

    public static string Length(Document document, double length)
        => UnitFormatUtils.Format(document.GetUnits(), SpecTypeId.Length, length, false);
}
