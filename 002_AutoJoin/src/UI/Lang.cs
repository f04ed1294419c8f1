namespace RalveTor.Localization;

// The dialog texts are not in this code base. Each look-up returns its key, and a format look-up
// its key followed by its argument, so the windows build and run; the real table replaces this
// file in a release build.

/// <summary>
/// The Auto Join dialog texts, looked up by key. Its table is not in this code base.
/// </summary>
internal static class Lang
{
    public static string t(string key) => key;

    public static string tf(string key, object arg) => key + " " + arg;
}
