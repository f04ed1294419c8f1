/*
 * Defines two enums: which set of walls to target, and which action to take.
 */
namespace RoundWalls
{
    internal enum WallScope
    {
        Exterior,
        Selection,
        All
    }
}

namespace RoundWalls.UI
{
    internal enum RoundAction
    {
        Cancel,
        Round,
        PickReference
    }
}
