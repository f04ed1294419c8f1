namespace CreatePipe.Resources;

// The picker and solver texts are not in this code base. Each member returns its own name (a
// format member its name followed by its placeholders) so the callers build and run.

/// <summary>
/// Messages of the surface picker and the pipe solver. Its table is not in this code base.
/// </summary>
internal static class AppText
{
    public const string ErrTooClose = nameof(ErrTooClose);
    public const string ErrTooCloseRange = nameof(ErrTooCloseRange) + " {0}";
    public const string ErrPickAgain = nameof(ErrPickAgain);
    public const string ErrTryPanning = nameof(ErrTryPanning);
    public const string ErrAutoplaceFailed = nameof(ErrAutoplaceFailed);
    public const string ErrContinueManual = nameof(ErrContinueManual);
    public const string ErrSelectInstance = nameof(ErrSelectInstance);
    public const string ErrPickBoth = nameof(ErrPickBoth);
    public const string ErrNoPoints = nameof(ErrNoPoints);
    public const string ErrDiameterRange = nameof(ErrDiameterRange) + " {0}";
    public const string ErrShortResult = nameof(ErrShortResult);
}
