namespace AutoJoin;

// The Auto Join texts of the service and the pick prompt are not in this code base. Each member
// returns its own name; the real table replaces this file in a release build.

/// <summary>
/// Transaction names, progress words and the pair key connector. Its texts are not in this
/// code base.
/// </summary>
internal static class Str
{
    public const string AddJoins = nameof(AddJoins);
    public const string ChangeOrder = nameof(ChangeOrder);
    public const string ChangingOrderWord = nameof(ChangingOrderWord);
    public const string CheckingPairs = nameof(CheckingPairs);
    public const string ConnectorPair = nameof(ConnectorPair);
    public const string JoiningWord = nameof(JoiningWord);
    public const string Unjoin = nameof(Unjoin);
    public const string UnjoiningWord = nameof(UnjoiningWord);
}

/// <summary>
/// The prompt shown while picking elements. Its text is not in this code base.
/// </summary>
internal static class Strings
{
    public const string PickElements = nameof(PickElements);
}
