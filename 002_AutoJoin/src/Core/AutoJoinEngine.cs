namespace AutoJoin.Core;

/// <summary>Which geometry of a join pair cuts the other.</summary>
internal enum CutOrder
{
    /// <summary>No particular order is required.</summary>
    Any,

    /// <summary>The first pair element cuts the second.</summary>
    ACutsB,

    /// <summary>The second pair element cuts the first.</summary>
    BCutsA,
}

/// <summary>What ended a batch.</summary>
internal enum BatchOutcome
{
    /// <summary>
    /// Listed first, so an unset or default BatchOutcome reads as Committed; reordering changes
    /// that.
    /// </summary>
    Committed,
    RolledBack,
    Cancelled,
}
