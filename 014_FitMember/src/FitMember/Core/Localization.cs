namespace FitMember.Core;

// The section reading's message table is not in this code base. Get returns its key so the
// callers build and run.

/// <summary>
/// The section reading's messages by key. Its table is not in this code base: a look-up returns
/// its key.
/// </summary>
internal static class Localization
{
    public static string Get(string key) => key;
}

/// <summary>
/// The type-name words and patterns. Its table is not in this code base: a look-up returns its key.
/// </summary>
internal static class FitMemberStrings
{
    public static string b(string key) => key;
}
