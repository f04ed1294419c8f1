/*
 * Pairs an element type id with a display label and a routing flag; ToString returns the label, so
 * a combo box showing these options displays the label text.
 */
using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // A choosable elbow type for the dialog combo box.
    internal sealed class ElbowTypeOption
    {
        public ElbowTypeOption(ElementId typeId, string label, bool isRouting)
        {
            TypeId = typeId;
            Label = label;
            IsRouting = isRouting;
        }

        public ElementId TypeId { get; }

        public string Label { get; }

        public bool IsRouting { get; }

        public override string ToString()
        {
            return Label;
        }
    }
}
