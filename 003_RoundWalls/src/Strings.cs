namespace RoundWalls;

// The Round Walls texts are not in this code base. Each member returns its own name, a keyed
// look-up its key, and a format member that followed by its arguments; the real table replaces
// this file in a release build.

/// <summary>
/// Wall notes and window texts. Its table is not in this code base.
/// </summary>
internal static class Text
{
    public const string AllLevels = nameof(AllLevels);
    public const string Cancelling = nameof(Cancelling);
    public const string Dash = nameof(Dash);
    public const string InGroup = nameof(InGroup);
    public const string IsCurtain = nameof(IsCurtain);
    public const string IsStacked = nameof(IsStacked);
    public const string NoFace = nameof(NoFace);
    public const string NotStraight = nameof(NotStraight);
    public const string NotVertical = nameof(NotVertical);
    public const string Pinned = nameof(Pinned);
    public const string Variable = nameof(Variable);
    public const string Wall = nameof(Wall);

    /// <summary>The label of the selection scope, with the number of selected elements.</summary>
    public static string Selection(int count) => nameof(Selection) + " " + count;
}

/// <summary>
/// Move texts looked up by key, filled with their arguments. Its table is not in this code base.
/// </summary>
internal static class Strings
{
    public static string Get(string key, params object[] args)
        => args.Length == 0 ? key : key + " " + string.Join(" ", args);
}
