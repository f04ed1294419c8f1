using System;
using System.Collections.Generic;

namespace AutoJoin.Core;

// The pieces of joining that are not the join call itself, kept as plain data.
internal static class JoinPlan
{
    // Works through the items in packets of batchSize, never dropping one.
    public static bool RunBatches<T>(IReadOnlyList<T> items, int batchSize, Func<List<T>, BatchOutcome> run, Action<T> onFailed)
    {
        // A batchSize of zero or less would never advance start, so callers must pass a positive
        // size.
        for (var start = 0; start < items.Count; start += batchSize)
        {
            var batch = new List<T>();
            for (var i = start; i < Math.Min(items.Count, start + batchSize); i++)
            {
                batch.Add(items[i]);
            }

            if (!Split(batch, run, onFailed))
            {
                return false;
            }
        }

        return true;
    }

    // Retries a batch that failed by halving it, until each piece holds one
    // item that still fails - that one is reported, so a single bad pair does
    // not take the work beside it down. False once cancelled.
    public static bool Split<T>(List<T> items, Func<List<T>, BatchOutcome> run, Action<T> onFailed)
    {
        if (items.Count == 0)
        {
            return true;
        }

        // A batch that fails is tried again as two halves; a single item that fails is reported
        // through onFailed. A batch of n costs at most about 2n runs.
        var outcome = run(items);
        if (outcome == BatchOutcome.Cancelled)
        {
            return false;
        }

        if (outcome == BatchOutcome.Committed)
        {
            return true;
        }

        if (items.Count == 1)
        {
            onFailed(items[0]);
            return true;
        }

        var half = items.Count / 2;
        // Short-circuits, so once a cancel comes back the second half is never run.
        return Split(items.GetRange(0, half), run, onFailed)
            && Split(items.GetRange(half, items.Count - half), run, onFailed);
    }

    // Whether a pair fits the chosen cut order, by which of its two
    // elements carries the cut.
    public static bool Matches(CutOrder order, bool? aCutsB)
    {
        switch (order)
        {
            case CutOrder.ACutsB:
                // A null aCutsB, with no known cutter, matches only Any.
                return aCutsB == true;
            case CutOrder.BCutsA:
                return aCutsB == false;
            default:
                return true;
        }
    }

    public static string CutsText(bool? aCutsB)
    {
        if (aCutsB == true)
        {
            return "A";
        }

        if (aCutsB == false)
        {
            return "B";
        }

        // Unknown cut direction shows as a blank cell.
        return string.Empty;
    }

    // An element pair as an order-free string.
    public static string Key(string a, string b)
    {
        return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
    }

    // Joins an element had before the change and no longer has afterwards,
    // except those the change meant to remove - keyed by Key(). Those are
    // joins lost as a side effect.
    public static HashSet<string> LostJoins(
        IReadOnlyDictionary<string, HashSet<string>> before,
        IReadOnlyDictionary<string, HashSet<string>> after,
        ISet<string> intendedRemovals)
    {
        var lost = new HashSet<string>();

        foreach (var entry in before)
        {
            // An element missing from after counts as having lost all its joins.
            after.TryGetValue(entry.Key, out var now);
            foreach (var other in entry.Value)
            {
                // Each join appears from both ends in before; the order-free key and the set make
                // it count once.
                var key = Key(entry.Key, other);
                if ((now == null || !now.Contains(other)) && !intendedRemovals.Contains(key))
                {
                    lost.Add(key);
                }
            }
        }

        return lost;
    }
}
