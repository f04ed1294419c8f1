namespace AutoJoin;

/// <summary>The work the add-in was opened to do across a selection or a whole model.</summary>
internal enum JoinAction
{
    /// <summary>Join every eligible pair that is not already joined.</summary>
    Join,

    /// <summary>Remove the join from every eligible pair that carries one.</summary>
    Unjoin,

    /// <summary>
    /// Swap which element's solid survives where the two overlap.
    /// </summary>
    SwitchOrder,
}
