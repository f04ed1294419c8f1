namespace CreateDuct;

// Entries 89, 91 and 106 of the string table that 012 shares with 016 lie past that table's end:
// their texts are not in this code base. Each accessor returns its own name; 016's encoded table
// stays as it is.

/// <summary>
/// The Create Duct texts past the end of the shared string table. Its table is not in this code
/// base.
/// </summary>
internal static class DuctStrings
{
    public static string GetString89() => nameof(GetString89);

    public static string GetString91() => nameof(GetString91);

    public static string GetString106() => nameof(GetString106);
}
