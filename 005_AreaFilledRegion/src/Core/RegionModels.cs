/*
 * Plain data passed between the command, RegionTotals and the window. RegionShape holds a region's
 * sampled boundary loops and area, keyed by id strings. RegionEntry records how Summarize
 * classified one shape, and LevelTotal and RegionSummary hold the per-level and overall results.
 */
namespace AreaFilledRegion.Core;

public readonly struct PlanPoint
{
    public PlanPoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}

public sealed class RegionShape
{
    public RegionShape(string id, string level, double area,
        IReadOnlyList<IReadOnlyList<PlanPoint>> loops)
    {
        Id = id;
        Level = level;
        Area = area;
        Loops = loops;
    }

    public string Id { get; }
    public string Level { get; }
    public double Area { get; }
    /// <summary>
    /// Each inner list is one loop, treated as closed: the last point connects back to the first.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<PlanPoint>> Loops { get; }
}

public sealed class RegionEntry
{
    internal RegionEntry(RegionShape shape, RegionShape? duplicateOf,
        RegionShape? sameShapeOtherLevel)
    {
        Shape = shape;
        DuplicateOf = duplicateOf;
        SameShapeOtherLevel = sameShapeOtherLevel;
    }

    public RegionShape Shape { get; }

    /// <summary>
    /// Set to the earlier counted shape on the same level that this one matches; such an entry adds
    /// nothing to the area.
    /// </summary>
    public RegionShape? DuplicateOf { get; }

    public RegionShape? SameShapeOtherLevel { get; }

    public bool Counted => DuplicateOf is null;
}

public sealed class LevelTotal
{
    private readonly List<RegionEntry> entries = new();

    internal LevelTotal(string level) => Level = level;

    public string Level { get; }
    public IReadOnlyList<RegionEntry> Entries => entries;
    /// <summary>
    /// Regions counts every entry, duplicates included, while Area sums only the counted entries.
    /// </summary>
    public int Regions { get; internal set; }
    public int Duplicates { get; internal set; }
    public double Area { get; internal set; }

    internal void Add(RegionEntry entry) => entries.Add(entry);
}

public sealed class RegionSummary
{
    internal RegionSummary(IReadOnlyList<LevelTotal> levels, int sameShapeOtherLevel)
    {
        Levels = levels;
        SameShapeOtherLevel = sameShapeOtherLevel;
    }

    public IReadOnlyList<LevelTotal> Levels { get; }

    /// <summary>
    /// These totals are recomputed from Levels on every access.
    /// </summary>
    public int Regions => Levels.Sum(level => level.Regions);

    public int Duplicates => Levels.Sum(level => level.Duplicates);
    public double Area => Levels.Sum(level => level.Area);

    public int SameShapeOtherLevel { get; }
}
