/*
 * Pairs an element id with a display name, storing a null name as empty so ToString never returns
 * null.
 */
using Autodesk.Revit.DB;

namespace CreatePipe.Models;

public class ElementChoice
{
    public ElementChoice(ElementId id, string name)
    {
        Id = id;
        Name = name ?? string.Empty;
    }

    public ElementId Id { get; }
    public string Name { get; }

    public override string ToString() => Name;
}
