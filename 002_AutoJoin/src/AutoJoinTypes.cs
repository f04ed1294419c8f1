/*
 * Holds the plain data passed between the command, the dialog and the join service. These are
 * category choices with element counts, display rows for elements, groups of a main element with
 * its partners, found id pairs, and the tallies from applying an action.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace AutoJoin
{
    internal sealed class CategoryChoice
    {
        public CategoryChoice(ElementId id, string name, int count)
        {
            Id = id;
            Name = name;
            Count = count;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public int Count { get; }

        /// <summary>
        /// Shows the name, three spaces, then the count, for example "Walls   12".
        /// </summary>
        public override string ToString() => $"{Name}   {Count}";
    }

    internal sealed class ElementRow
    {
        public ElementRow(Element element)
        {
            Id = element.Id;
            Category = element.Category?.Name ?? string.Empty;
            // When an element has no type element, Family stays empty and Type falls back to the
            // element's own name.
            var type = element.Document.GetElement(element.GetTypeId()) as ElementType;
            Family = type?.FamilyName ?? string.Empty;
            Type = type?.Name ?? element.Name;
        }

        public ElementId Id { get; }
        public string Category { get; }
        public string Family { get; }
        public string Type { get; }
        /// <summary>
        /// This is the only row property that can be set after construction, and it starts empty.
        /// </summary>
        public string Cuts { get; set; } = string.Empty;
    }

    internal sealed class JoinGroup
    {
        public JoinGroup(ElementRow main)
        {
            Main = main;
        }

        public ElementRow Main { get; }
        public List<ElementRow> Others { get; } = new List<ElementRow>();
    }

    internal sealed class FindResult
    {
        public List<JoinGroup> Groups { get; } = new List<JoinGroup>();
        public List<KeyValuePair<ElementId, ElementId>> Pairs { get; } = new List<KeyValuePair<ElementId, ElementId>>();
    }

    internal sealed class ApplyResult
    {
        /// <summary>
        /// Changed and Failed are derived from the pair lists, so counting happens by adding pairs.
        /// Unchanged and LostJoins are set directly.
        /// </summary>
        public int Changed => ChangedPairs.Count;
        public int Unchanged { get; set; }
        public int Failed => FailedPairs.Count;
        public int LostJoins { get; set; }
        public bool Cancelled { get; set; }
        public List<KeyValuePair<ElementId, ElementId>> ChangedPairs { get; } = new List<KeyValuePair<ElementId, ElementId>>();
        public List<KeyValuePair<ElementId, ElementId>> FailedPairs { get; } = new List<KeyValuePair<ElementId, ElementId>>();
    }
}
