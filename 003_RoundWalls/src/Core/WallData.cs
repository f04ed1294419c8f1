namespace RoundWalls.Core;

/// <summary>
/// A line of walls within a direction group, with the move of each wall on it.
/// </summary>
public sealed class WallLine
{
    /// <summary>
    /// Groups the walls of one line by index and records how far each one moves.
    /// </summary>
    internal WallLine(int index) { Index = index; }

    public int Index { get; }

    /// <summary>The wall whose move is the line's <see cref="Move"/>; -1 when none.</summary>
    public int Anchor { get; internal set; } = -1;

    /// <summary>The distance the line's anchor wall is moved.</summary>
    public double Move => MoveOf(Anchor);

    /// <summary>Moves by wall index; a wall absent here moves zero.</summary>
    public double MoveOf(int wall) => moves.TryGetValue(wall, out var v) ? v : 0;

    /// <summary>Every wall on the line with its translation.</summary>
    public IReadOnlyDictionary<int, double> Moves => moves;

    internal readonly Dictionary<int, double> moves = new();
    internal List<int> Members { get; } = new();
    public List<int> Walls { get; } = new();

    public bool HasReference { get; internal set; }

    /// <summary>
    /// Starts at double.MaxValue so that the first value compared against it is always lower.
    /// </summary>
    internal double Lo { get; set; } = double.MaxValue;

    public bool Fixed { get; internal set; }

    public WallGap? Via { get; internal set; }

    public bool Root { get; internal set; }

    public int? Grid { get; internal set; }

    public bool Reached { get; internal set; }
}

/// <summary>
/// Two lines of one direction group and the gap between them.
/// </summary>
public sealed class WallGap
{
    internal WallGap(WallLine low, WallLine high, int lowWall, int highWall, double old, bool offset = false)
    {
        Low = low; High = high; LowWall = lowWall; HighWall = highWall; Old = old;
        Offset = offset;
    }

    public bool Offset { get; }

    /// <summary>The line lower in the group's own direction.</summary>
    public WallLine Low { get; }

    /// <summary>The line higher in the group's own direction.</summary>
    public WallLine High { get; }

    /// <summary>The wall on the lower line the gap is measured from.</summary>
    public int LowWall { get; }
    /// <summary>The wall on the higher line the gap is measured to.</summary>
    public int HighWall { get; }
    /// <summary>Current signed gap along the group's direction.</summary>
    public double Old { get; }

    /// <summary>The same gap after the moves of its two walls.</summary>
    public double New => Old + High.MoveOf(HighWall) - Low.MoveOf(LowWall);
}

/// <summary>
/// Walls sharing a direction in the model plane, together with their lines
/// and the gaps between them.
/// </summary>
public sealed class DirectionGroup
{
    internal DirectionGroup(double angle)
    {
        Angle = angle;
        // The unit normal is the direction turned a quarter turn anticlockwise; for angle 0 (walls
        // along x) it is (0, 1), so offsets between lines are measured along y.
        Nx = -Math.Sin(angle);
        Ny = Math.Cos(angle);
    }

    /// <summary>The shared angle of the group's walls.</summary>
    public double Angle { get; }

    /// <summary>The line normal, (-sin θ, cos θ).</summary>
    public double Nx { get; }
    public double Ny { get; }

    public List<int> Walls { get; } = new();
    public List<WallLine> Lines { get; } = new();
    public List<WallGap> Gaps { get; } = new();

    /// <summary>
    /// True when any line of the group has a reference.
    /// </summary>
    public bool HasReference => Lines.Any(line => line.HasReference);
}
