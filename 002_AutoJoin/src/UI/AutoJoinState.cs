using System.Collections.Generic;
using Autodesk.Revit.DB;
using AutoJoin.Core;

namespace AutoJoin.UI;

/// <summary>
/// The settings that carry from one use of Add Joins to the next.
/// </summary>
internal sealed class AutoJoinState
{
    /// <summary>True while the elements to pull up are the picked ones.</summary>
    public bool UsePicked { get; set; }

    /// <summary>
    /// The categories the pulled-up elements come from, when they are not the picked ones.
    /// </summary>
    public HashSet<ElementId> CategoriesA { get; } = [];

    /// <summary>
    /// What A is joined to. Separate from A, so one category can be pulled up against another --
    /// walls against floors, framing against walls.
    /// </summary>
    public HashSet<ElementId> CategoriesB { get; } = [];

    /// <summary>
    /// True to look for pairs that are already joined, which is what Unjoin All works on. False
    /// to look for pairs that touch but are not, which is what Add Joins works on.
    /// </summary>
    public bool Joined { get; set; }

    /// <summary>Which element cuts which -- only meaningful while Joined is on.</summary>
    public CutOrder CutOrder { get; set; }

    /// <summary>
    /// True to limit the search to the active view rather than the whole model.
    /// </summary>
    public bool VisibleOnly { get; set; }
    /// <summary>
    /// Join, Unjoin or SwitchOrder, applied to the pairs found.
    /// </summary>
    public JoinAction Action { get; set; }

    /// <summary>The elements pulled up, when UsePicked is on.</summary>
    public List<ElementId> Picked { get; } = [];
}
