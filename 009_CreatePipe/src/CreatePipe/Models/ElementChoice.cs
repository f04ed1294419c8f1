/*
 * Pairs an element id with a non-null display name, and ToString returns that name for list
 * controls.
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

    public override string ToString()
    {
        return Name;
    }
}
