/*
 * Builds the ascending list of distinct nominal conduit sizes offered for a conduit type. Sizes
 * come from the document's conduit size settings. The standard whose key matches the type's
 * standard parameter (ignoring case) is preferred, and every standard is used when none match.
 * Sizes flagged for size lists are preferred over the rest.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CreatePipe.Models;

namespace CreateConduit.Services;

internal static class ConduitSizeTable
{
    public static System.Collections.Generic.List<PipeSizeOption> Of(Document document, ConduitType conduitType)
    {
        var typeStandard = conduitType.get_Parameter(BuiltInParameter.RBS_CONDUIT_TYPE_STANDARD_PARAM)?.AsValueString();
        var matching = new System.Collections.Generic.List<ConduitSize>();
        var fallback = new System.Collections.Generic.List<ConduitSize>();

        foreach (var settings in ConduitSizeSettings.GetConduitSizeSettings(document))
        {
            foreach (var size in settings.Value)
            {
                fallback.Add(size);
                // A null or empty type standard never matches, so every size from every standard
                // ends up selected.
                if (!string.IsNullOrEmpty(typeStandard)
                    && string.Equals(settings.Key, typeStandard, System.StringComparison.OrdinalIgnoreCase))
                {
                    matching.Add(size);
                }
            }
        }

        var selected = matching.Count > 0 ? matching : fallback;
        var usable = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(selected, size => size.UsedInSizeLists));
        // When no selected size is flagged for size lists, the whole selection is kept instead of
        // returning an empty list.
        if (usable.Count == 0)
        {
            usable = selected;
        }

        // Drops non-positive nominals, then groups by nominal rounded to 8 decimals and keeps the
        // first size of each group, then sorts. For example, nominals 0.05, 0.0500000001 and 0.03
        // give two options, 0.03 and 0.05, and the 0.05 option keeps the outer diameter of the
        // size that came first.
        return System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.GroupBy(
                        System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(usable, size => size.NominalDiameter > 0d),
                            size => new PipeSizeOption
                            {
                                NominalDiameter = size.NominalDiameter,
                                OuterDiameter = size.OuterDiameter
                            }),
                        size => System.Math.Round(size.NominalDiameter, 8)),
                    group => System.Linq.Enumerable.First(group)),
                size => size.NominalDiameter));
    }
}
