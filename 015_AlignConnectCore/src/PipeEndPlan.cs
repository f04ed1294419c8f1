using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // One line of a plan: its fixed end stays, its moving end goes from Original to Target.
    internal sealed class PipeEndPlan
    {
        public PipeEndPlan(XYZ fixedEnd, XYZ original, XYZ target, bool movesStart, bool moves)
        {
            FixedEnd = fixedEnd;
            Original = original;
            Target = target;
            MovesStart = movesStart;
            Moves = moves;
        }

        public XYZ FixedEnd { get; }

        public XYZ Original { get; }

        public XYZ Target { get; }

        // True when the moving end is the start of the line's curve.
        public bool MovesStart { get; }

        // False when the moving end stays where it is.
        public bool Moves { get; }
    }
}
