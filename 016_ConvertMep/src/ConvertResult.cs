/*
 * Holds the mutable tally of one conversion run: the counts, the problem texts with their element
 * ids, and the ids of created elements, which the command selects and reports.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ConvertMep;

/// <summary>Honest accounting for a finished conversion run.</summary>
internal sealed class ConvertResult
{
    public int Converted { get; set; }
    public int Connected { get; set; }
    public int RadiusMatched { get; set; }
    public List<string> Problems { get; } = new();
    public List<ElementId> ProblemIds { get; } = new();
    public List<ElementId> NewIds { get; } = new();
}
