namespace CreatePipe.Services;

// The keyed message table is not in this code base. A look-up returns its key so the callers
// build and run.

/// <summary>
/// Keyed messages of the geometry and cylinder fitting code. Its table is not in this code base.
/// </summary>
internal static class MessageService
{
    public static string Text(string key) => key;
}
