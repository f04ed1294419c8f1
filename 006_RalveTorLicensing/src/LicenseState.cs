namespace RalveTor.Licensing
{
    /// <summary>
    /// The state of the licence on this computer, as the last check found it.
    /// </summary>
    public enum LicenseState
    {
        NotActivated,
        Active,
        Expired,
        Revoked,
        InUseElsewhere,
        TakeoverLimitReached,
        NeedsConnection,
        OfflineExpired,
        ClockInvalid,
        UpdateRequired
    }

    /// <summary>
    /// The outcome of a user action (activate, take over, check now, release).
    /// </summary>
    public enum LicenseOutcome
    {
        Success,
        NothingToDo,
        Busy,
        LocalStorageError,
        InvalidCode,
        MachineIdInvalid,
        ServerUnreachable,
        PendingConfirmation,
        NeedsTakeover,
        Expired,
        Revoked,
        TakeoverLimitReached,
        TrialMachineUsed,
        TrialMachineUnsupported,
        TrialBoundToOtherMachine,
        TrialCodeExpired,
        TrialNotTransferable,
        RateLimited,
        ClientTooOld,
        InvalidServerResponse,
        UnknownError
    }

    /// <summary>
    /// The result of checking the stored lease: the first failing check, or Valid.
    /// </summary>
    internal enum LeaseCheck
    {
        Valid,
        NoLease,
        Invalid,
        UnsupportedVersion,
        WrongMachine,
        LedgerMissing,
        Revoked,
        ClockInvalid,
        OfflineExpired
    }
}
