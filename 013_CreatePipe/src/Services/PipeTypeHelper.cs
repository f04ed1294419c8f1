/*
 * Lists the nominal and outer diameters that a pipe type's routing-preference segment rules allow,
 * and picks the listed size closest to a requested diameter. Size lists are cached per pipe-type
 * id in a static dictionary until ResetCache clears it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CreatePipe.Models;

namespace CreatePipe.Services;

internal static class PipeTypeHelper
{
    /// <summary>
    /// Keyed only by ElementId and shared across calls; ResetCache is the only way to empty it.
    /// </summary>
    private static readonly Dictionary<ElementId, List<PipeSizeOption>> SizeCache = new Dictionary<ElementId, List<PipeSizeOption>>();

    public static void ResetCache()
    {
        SizeCache.Clear();
    }

    public static double GetNearestAvailableDiameter(Document document, PipeType pipeType, double requestedDiameter, bool compareUsingOuterDiameter)
    {
        List<PipeSizeOption> diameters = GetAvailableDiameters(document, pipeType);
        // With no known sizes the requested diameter is returned unchanged.
        if (diameters.Count == 0)
            return requestedDiameter;

        // Measures distance by outer diameter when asked and one is known, but always returns the
        // nominal: with sizes nominal 0.0833/outer 0.0875 and nominal 0.1667/outer 0.1771, a
        // request of 0.09 by outer diameter returns 0.0833. On a tie the stable sort keeps the
        // smaller nominal.
        var nearest = diameters
            .OrderBy(x => Math.Abs((compareUsingOuterDiameter && x.OuterDiameter > 0 ? x.OuterDiameter : x.NominalDiameter) - requestedDiameter))
            .First();

        return nearest.NominalDiameter;
    }

    public static List<PipeSizeOption> GetAvailableDiameters(Document document, PipeType pipeType)
    {
        if (pipeType == null)
            return new List<PipeSizeOption>();

        List<PipeSizeOption> cached;
        if (SizeCache.TryGetValue(pipeType.Id, out cached))
            return cached;

        var diameters = new List<PipeSizeOption>();

        // Any exception ends the scan and keeps whatever sizes were gathered so far.
        try
        {
            var manager = pipeType.RoutingPreferenceManager;
            int ruleCount = manager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);

            for (int i = 0; i < ruleCount; i++)
            {
                var rule = manager.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                var segment = document.GetElement(rule.MEPPartId) as PipeSegment;
                if (segment == null)
                    continue;

                foreach (var size in segment.GetSizes())
                {
                    // Sizes with a nominal diameter of zero or below are skipped.
                    if (size.NominalDiameter > 0)
                    {
                        diameters.Add(new PipeSizeOption
                        {
                            NominalDiameter = size.NominalDiameter,
                            OuterDiameter = size.OuterDiameter,
                        });
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Sorts ascending, then merges nominals equal to 8 decimal places, keeping the first entry
        // of each group.
        var result = diameters
            .OrderBy(x => x.NominalDiameter)
            .GroupBy(x => Math.Round(x.NominalDiameter, 8))
            .Select(g => g.First())
            .ToList();

        // Cached even when empty or cut short by an exception.
        SizeCache[pipeType.Id] = result;
        return result;
    }
}
