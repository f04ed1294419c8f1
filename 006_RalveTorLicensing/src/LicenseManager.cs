/*
 * Keeps a locally stored license code, signed lease, ledger and local state in step with a
 * licensing server, and derives the user-facing license status from them. Reads go through a
 * snapshot cached per store change stamp: signature, version, machine and ledger checks run once
 * per snapshot, while time checks run on every read against server-adjusted time. Activate,
 * takeover, refresh and deactivate run one at a time through RunOperation, which holds an
 * in-process lock and an inter-process lock and drops the cached snapshot afterwards. A release is
 * marked as releasing in the ledger before it is sent, and is sent again before later activations
 * and refreshes. Loss answers to a refresh, and an invalid-code answer to an unattended
 * activation, are acted on only when the same answer repeats after a confirmation delay. A
 * background tick advances the last-run mark, refreshes a valid lease or retries activation, and
 * guard messages queued on disk are sent only while the lease is valid.
 */
using System;
using System.Collections.Generic;
using RalveTor.Licensing.Api;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Guard;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;

namespace RalveTor.Licensing
{
    // The complete licensing lifecycle: activation, takeover, lease refresh and release.
    // All state changes happen inside the inter-process lock, so concurrent callers never interleave.
    internal sealed class LicenseManager
    {
        /// <summary>
        /// Slack allowed when comparing adjusted time with the ledger's last run and the lease's
        /// issue time in CheckTime, so small clock drift does not count as a clock set back.
        /// </summary>
        internal static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Minimum wait before a repeated loss answer from the server is acted on;
        /// ConfirmationDelayPassed measures it from the time the first answer was recorded.
        /// </summary>
        internal static readonly TimeSpan ConfirmationDelay = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Longest time RunOperation waits for the inter-process lock before it returns Busy.
        /// </summary>
        private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Minimum gap between reactivation attempts by non-startup background ticks in this
        /// process.
        /// </summary>
        private static readonly TimeSpan ReactivateRetryInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// The only lease payload version this code reads; leases of any other version report
        /// UpdateRequired or are rejected.
        /// </summary>
        private const long SupportedLeaseVersion = 1;

        private readonly LicenseStore store;
        private readonly LicenseApiClient api;
        private readonly KeyRing keys;
        private readonly MachineIdProvider machine;
        private readonly IClock clock;
        /// <summary>
        /// Cached result of LoadSnapshot, reused while the store's change stamp is unchanged; read
        /// and replaced only under cacheSync.
        /// </summary>
        private Snapshot snapshot;
        /// <summary>
        /// Serializes operations that change stored state within this process; the inter-process
        /// lock is taken inside it.
        /// </summary>
        private readonly object operationSync = new object();
        /// <summary>
        /// Guards only the cached snapshot, so status readers never wait behind an operation that
        /// holds operationSync during a network call.
        /// </summary>
        private readonly object cacheSync = new object();

        // Only this process's reactivation attempt throttle — never a system-level block.
        private DateTime lastReactivateAttempt = DateTime.MinValue;

        public LicenseManager(LicenseStore store, LicenseApiClient api, KeyRing keys,
            MachineIdProvider machine, IClock clock)
        {
            this.store = store;
            this.api = api;
            this.keys = keys;
            this.machine = machine;
            this.clock = clock;
        }

        public string LatestAddinVersion()
        {
            return api.LatestAddinVersion();
        }

        /// <summary>
        /// The state is decided in order: no stored code gives NotActivated, a lease that passes
        /// all checks gives Active, and otherwise the last recorded server error decides, falling
        /// back to the reason the lease check failed.
        /// </summary>
        public LicenseStatus GetStatus()
        {
            Snapshot snap = LoadSnapshot();
            LicenseStatus status = new LicenseStatus();

            if (snap.Code == null)
            {
                status.State = LicenseState.NotActivated;
                return status;
            }

            // Code details and plan fields are filled even when the license is not active, so an
            // expired or blocked license can still show what it was.
            status.MaskedCode = LicenseCode.Mask(snap.Code);
            LeasePayload payload = snap.Payload;
            DateTime wallNow = AdjustedNow(snap.Ledger);
            LeaseCheck check = CheckTime(snap, wallNow);

            if (payload != null && payload.Version == SupportedLeaseVersion)
            {
                status.IsTrial = payload.IsTrial;
                status.Plan = payload.Plan;
                status.SeatCount = payload.SeatCount;
                status.Transferable = payload.Transferable;
                status.LicenseEndsAt = payload.LicenseEndsAt;
            }

            // A Valid check implies a verified payload of the supported version, so payload is not
            // null in this branch.
            if (check == LeaseCheck.Valid)
            {
                status.State = LicenseState.Active;
                status.ConfirmingWithServer = snap.Local.PendingErrorCode != null;
                status.OfflineUntil = payload.OfflineUntil;
                // Round up so "30.1 days left" still shows as 31.
                status.DaysLeft = Math.Max(0,
                    (int)Math.Ceiling((payload.LicenseEndsAt - wallNow).TotalDays));
                // DaysLeft is clamped at zero, so a license that ended two days ago shows 0. For
                // example, with RenewWarningDays of 14, a license ending in 13.2 days shows 14
                // days left and is due for renewal.
                status.RenewalDue = status.DaysLeft <= payload.RenewWarningDays;
                return status;
            }

            // Reached only when the lease check failed; the last server error recorded by
            // HandleError or RefreshCore takes precedence over the local check result.
            LocalState local = snap.Local;
            switch (local.LastErrorCode ?? String.Empty)
            {
                case "license_expired":
                    status.State = LicenseState.Expired;
                    // For an expired license, HandleError stores the server's licenseEndsAt in
                    // LastErrorTime, and it replaces the payload's end date when it parses.
                    status.LicenseEndsAt = ApiTime.Parse(local.LastErrorTime) ?? status.LicenseEndsAt;
                    break;
                case "license_revoked":
                    status.State = LicenseState.Revoked;
                    break;
                case "takeover_limit_reached":
                    status.State = LicenseState.TakeoverLimitReached;
                    status.OtherMachineName = local.LastErrorMachine;
                    // For this error, LastErrorTime holds the server's nextTakeoverAt value.
                    status.NextTakeoverAt = ApiTime.Parse(local.LastErrorTime);
                    break;
                case "activation_conflict":
                    status.State = LicenseState.InUseElsewhere;
                    status.OtherMachineName = local.LastErrorMachine;
                    break;
                case "unknown_lease":
                    // An unknown lease with no other machine named is reported from the local
                    // check, just like the default branch. When the server named another machine,
                    // the seat is shown as used elsewhere.
                    if (String.IsNullOrEmpty(local.LastErrorMachine))
                    {
                        switch (check)
                        {
                            case LeaseCheck.ClockInvalid:
                                status.State = LicenseState.ClockInvalid;
                                break;
                            case LeaseCheck.UnsupportedVersion:
                                status.State = LicenseState.UpdateRequired;
                                break;
                            case LeaseCheck.OfflineExpired:
                                // OfflineExpired is returned only after the static check passed,
                                // so the payload is set here. Past the license end date it shows
                                // as Expired, otherwise as needing a connection.
                                status.State = wallNow >= payload.LicenseEndsAt
                                    ? LicenseState.Expired : LicenseState.NeedsConnection;
                                status.OfflineUntil = payload.OfflineUntil;
                                break;
                            default:
                                status.State = LicenseState.NeedsConnection;
                                break;
                        }
                        return status;
                    }
                    status.State = LicenseState.InUseElsewhere;
                    status.OtherMachineName = local.LastErrorMachine;
                    break;
                default:
                    switch (check)
                    {
                        case LeaseCheck.ClockInvalid:
                            status.State = LicenseState.ClockInvalid;
                            break;
                        case LeaseCheck.UnsupportedVersion:
                            status.State = LicenseState.UpdateRequired;
                            break;
                        case LeaseCheck.OfflineExpired:
                            status.State = wallNow >= payload.LicenseEndsAt ? LicenseState.Expired : LicenseState.NeedsConnection;
                            status.OfflineUntil = payload.OfflineUntil;
                            break;
                        default:
                            status.State = LicenseState.NeedsConnection;
                            break;
                    }
                    break;
            }
            return status;
        }

        // Time-dependent check on the cached, already verified snapshot.
        internal LeaseCheck CheckLease()
        {
            // Uses the cached snapshot, so only the time-dependent part is recomputed on each
            // call.
            Snapshot snap = LoadSnapshot();
            return CheckTime(snap, AdjustedNow(snap.Ledger));
        }

        /// <summary>
        /// Static failures are returned unchanged. Otherwise the clock is rejected if adjusted now
        /// lies more than ClockTolerance before either the ledger's last run or the lease's issue
        /// time. For example, with LastRun at 10:00, an adjusted now of 09:54 gives ClockInvalid,
        /// while 09:56 passes on to the offline check.
        /// </summary>
        private static LeaseCheck CheckTime(Snapshot snapshot, DateTime adjustedNow)
        {
            if (snapshot.StaticCheck != LeaseCheck.Valid)
            {
                return snapshot.StaticCheck;
            }
            LeasePayload payload = snapshot.Payload;
            Ledger ledger = snapshot.Ledger;
            if (adjustedNow < ledger.LastRun - ClockTolerance
                || adjustedNow < payload.IssuedAt - ClockTolerance)
            {
                return LeaseCheck.ClockInvalid;
            }
            // The lease stays usable without server contact only until OfflineUntil; from that
            // moment on it is OfflineExpired.
            if (adjustedNow >= payload.OfflineUntil)
            {
                return LeaseCheck.OfflineExpired;
            }
            return LeaseCheck.Valid;
        }

        private DateTime AdjustedNow(Ledger ledger)
        {
            // Adds the offset recorded from the last server response. With no ledger, the local
            // clock is used unchanged.
            return clock.UtcNow.AddSeconds(ledger == null ? 0 : ledger.SkewSeconds);
        }

        // The verification result is reused for as long as the files are unchanged.
        private Snapshot LoadSnapshot()
        {
            lock (cacheSync)
            {
                // The stamp changes when the stored files change, so a write by another process
                // also leads to a rebuild here.
                string stamp = store.ChangeStamp();
                if (snapshot != null && snapshot.Stamp == stamp)
                {
                    return snapshot;
                }
                // Signature verification and the static checks run once per snapshot, not on every
                // status read.
                Snapshot fresh = new Snapshot
                {
                    Stamp = stamp,
                    Code = store.ReadCode(),
                    Ledger = store.ReadLedger(),
                    Local = store.ReadLocalState()
                };
                SignedLease lease = store.ReadLease();
                fresh.Payload = VerifiedPayload(lease);
                fresh.StaticCheck = StaticCheck(lease, fresh.Payload, fresh.Ledger);
                // The fresh snapshot replaces the cache only after it is fully built, so readers
                // never see a partly filled one.
                snapshot = fresh;
                return fresh;
            }
        }

        /// <summary>
        /// Forces the next LoadSnapshot to rebuild, even if the change stamp happens to look
        /// unchanged after a write.
        /// </summary>
        private void Invalidate()
        {
            lock (cacheSync)
            {
                snapshot = null;
            }
        }

        private LeasePayload VerifiedPayload(SignedLease lease)
        {
            // A missing lease or a failed signature check gives a null payload, which StaticCheck
            // treats as NoLease or Invalid.
            byte[] payloadBytes = lease == null ? null : LeaseSignature.Verify(lease, keys);
            return payloadBytes == null ? null : LeasePayload.Parse(payloadBytes);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure is returned: no lease,
        /// unverifiable payload, unsupported version, another machine, missing ledger, and any
        /// ledger mark for the activation.
        /// </summary>
        private LeaseCheck StaticCheck(SignedLease lease, LeasePayload payload, Ledger ledger)
        {
            if (lease == null)
            {
                return LeaseCheck.NoLease;
            }
            if (payload == null)
            {
                return LeaseCheck.Invalid;
            }
            if (payload.Version != SupportedLeaseVersion)
            {
                return LeaseCheck.UnsupportedVersion;
            }
            if (!MachineId.IsSameMachine(payload.Machine, machine.Get()))
            {
                return LeaseCheck.WrongMachine;
            }
            if (ledger == null)
            {
                // Fail closed: without the ledger, a signed lease must not pass as active.
                return LeaseCheck.LedgerMissing;
            }
            // Any mark counts here, including a releasing mark, so a lease is no longer valid as
            // soon as DeactivateCore starts its release, even if the server is never reached.
            if (ledger.StateOf(payload.ActivationId) != null)
            {
                return LeaseCheck.Revoked;
            }
            return LeaseCheck.Valid;
        }

        public LicenseActionResult Activate(string codeInput, bool takeover)
        {
            // A code that Normalize rejects is refused before any lock is taken or any server call
            // is made.
            string code = LicenseCode.Normalize(codeInput);
            if (code == null)
            {
                return new LicenseActionResult(LicenseOutcome.InvalidCode);
            }
            // A user-started activation passes true for userInitiated, so an invalid-code answer
            // takes effect at once instead of waiting for confirmation.
            return RunOperation(delegate { return ActivateCore(code, takeover, true); });
        }

        // A takeover is the same request as an activation, with the takeover flag set.
        public LicenseActionResult TakeOver()
        {
            // The stored code is read inside the lock, so it cannot change between the read and
            // the request.
            return RunOperation(delegate {
                string code = store.ReadCode();
                return code == null
                    ? new LicenseActionResult(LicenseOutcome.NothingToDo)
                    : ActivateCore(code, true, true);
            });
        }

        // skipIfIssuedWithin suppresses needless calls while the lease is still fresh.
        public LicenseActionResult Refresh(TimeSpan skipIfIssuedWithin, bool mayReactivate)
        {
            return RunOperation(delegate {
                return RefreshCore(skipIfIssuedWithin, mayReactivate);
            });
        }

        public LicenseActionResult Deactivate(TimeSpan? timeout, bool byUser)
        {
            return RunOperation(delegate {
                return DeactivateCore(timeout, byUser);
            });
        }

        public bool ReleasedByUser
        {
            get { return LoadSnapshot().Local.ReleasedByUser; }
        }

        /// <summary>
        /// Combines the in-process lock with the cross-process lock. If the cross-process lock is
        /// not free within LockWait, the result is Busy and the operation never runs. Storage,
        /// access and security exceptions, including those from taking the lock, become
        /// LocalStorageError with the exception message as ErrorCode; all other exceptions
        /// propagate.
        /// </summary>
        private LicenseActionResult RunOperation(System.Func<LicenseActionResult> operation)
        {
            lock (operationSync)
            {
                try
                {
                    using (InterProcessLock interLock = InterProcessLock.TryAcquire(store.Paths.MutexName, LockWait))
                    {
                        if (interLock == null)
                        {
                            return new LicenseActionResult(LicenseOutcome.Busy);
                        }
                        try
                        {
                            return operation();
                        }
                        finally
                        {
                            // Runs on success, on early return and on an exception alike, so
                            // readers never keep a snapshot made before this operation's writes.
                            Invalidate();
                        }
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                    || ex is System.Security.SecurityException)
                {
                    return new LicenseActionResult(LicenseOutcome.LocalStorageError) { ErrorCode = ex.Message };
                }
            }
        }

        private LicenseActionResult ActivateCore(string code, bool takeover, bool userInitiated)
        {
            // A machine id with no valid parts is refused before any server contact.
            MachineId machine = this.machine.Get();
            if (machine.ValidCount == 0)
            {
                return new LicenseActionResult(LicenseOutcome.MachineIdInvalid);
            }

            // Finish any earlier unconfirmed release first, otherwise the new activation may
            // collide with a machine the server still counts as active.
            LicenseActionResult pendingFlush = FinishPendingRelease(machine);
            // FinishPendingRelease returns a result only when the server was unreachable, and the
            // activation is then abandoned with that result.
            if (pendingFlush != null)
            {
                return pendingFlush;
            }

            ApiResponse response = api.Activate(code, machine, takeover);
            // An unreachable server leaves all stored state as it was.
            if (response.Unreachable)
            {
                return new LicenseActionResult(LicenseOutcome.ServerUnreachable);
            }
            if (!response.IsSuccess)
            {
                return HandleError(response, code, userInitiated);
            }
            return AcceptLease(response, code, machine);
        }

        /// <summary>
        /// Sends pending releases first, then reactivates if there is no usable lease and
        /// reactivation is allowed. While a loss answer awaits confirmation, it waits out the
        /// delay. Otherwise it skips the call when the lease is fresh enough, and finally asks the
        /// server and handles the answer.
        /// </summary>
        private LicenseActionResult RefreshCore(TimeSpan skipIfIssuedWithin, bool mayReactivate)
        {
            string code = store.ReadCode();
            if (code == null)
            {
                return new LicenseActionResult(LicenseOutcome.NothingToDo);
            }
            MachineId machine = this.machine.Get();
            if (machine.ValidCount == 0)
            {
                return new LicenseActionResult(LicenseOutcome.MachineIdInvalid);
            }
            LicenseActionResult pendingFlush = FinishPendingRelease(machine);
            if (pendingFlush != null)
            {
                return pendingFlush;
            }
            // FinishPendingRelease may just have written the ledger or deleted the lease, so the
            // snapshot is rebuilt before it is checked.
            Invalidate();
            Snapshot snap = LoadSnapshot();
            LeasePayload payload = snap.Payload;
            if (snap.StaticCheck != LeaseCheck.Valid || payload == null)
            {
                // Reactivation passes userInitiated false, so an invalid_code answer for the
                // stored code is first only recorded as pending in HandleError.
                return mayReactivate
                    ? ActivateCore(code, false, false)
                    : new LicenseActionResult(LicenseOutcome.NothingToDo);
            }
            string pending = snap.Local.PendingErrorCode;
            // While a loss answer waits for confirmation, the server is not asked again
            // before the confirmation delay is over.
            if (pending != null && !ConfirmationDelayPassed(snap.Local))
            {
                return new LicenseActionResult(LicenseOutcome.PendingConfirmation) { ErrorCode = pending };
            }
            DateTime wallNow = AdjustedNow(snap.Ledger);
            // The call is skipped only with no pending answer, a valid lease and a lease younger
            // than skipIfIssuedWithin. For example, a lease issued 10 minutes ago is kept when the
            // window is one hour. A zero window skips nothing unless the lease's issue time lies
            // ahead of adjusted now.
            if (pending == null && CheckTime(snap, wallNow) == LeaseCheck.Valid
                && wallNow - payload.IssuedAt < skipIfIssuedWithin)
            {
                return new LicenseActionResult(LicenseOutcome.Success);
            }

            // The refresh names the current activation id from the verified payload.
            ApiResponse response = api.Refresh(code, machine, payload.ActivationId);
            if (response.Unreachable)
            {
                return new LicenseActionResult(LicenseOutcome.ServerUnreachable);
            }
            if (response.IsSuccess)
            {
                return AcceptLease(response, code, machine);
            }

            // A loss answer may be false, so it is only acted on when the same answer
            // arrives again after the confirmation delay.
            if (IsLossError(response.ErrorCode) && pending != response.ErrorCode)
            {
                // Trace: the first unknown_lease answer differs from the empty pending code, so it
                // is only recorded with the current time. When the same answer comes again after
                // the delay, pending matches and the code below acts on it. A different loss
                // answer restarts the wait.
                LocalState deferred = store.ReadLocalState();
                deferred.PendingErrorCode = response.ErrorCode;
                deferred.PendingErrorAt = ApiTime.ToText(clock.UtcNow);
                store.WriteLocalState(deferred);
                return new LicenseActionResult(LicenseOutcome.PendingConfirmation) { ErrorCode = response.ErrorCode };
            }

            // Confirmed loss answers other than unknown_lease go to HandleError as user-initiated,
            // so a confirmed invalid_code is not deferred a second time.
            if (response.ErrorCode != "unknown_lease")
            {
                return HandleError(response, code, true);
            }

            // The server no longer knows this lease: it is marked revoked and dropped, then a
            // fresh activation is tried when allowed.
            Ledger unknownLedger = store.ReadOrCreateLedger();
            // The ledger mark keeps the still-signed lease from passing StaticCheck, even if
            // deleting the lease file were to fail.
            unknownLedger.Mark(payload.ActivationId, LedgerEntry.RevokedState, payload.OfflineUntil);
            store.WriteLedger(unknownLedger);
            store.DeleteLease();
            LocalState afterUnknown = store.ReadLocalState();
            afterUnknown.ClearPending();
            afterUnknown.LastErrorCode = "unknown_lease";
            // GetStatus reads this name: with a machine named, the status is InUseElsewhere,
            // otherwise it follows the local lease check.
            afterUnknown.LastErrorMachine = response.ErrorDetails == null ? null : response.ErrorDetails.GetString("otherMachineName");
            afterUnknown.LastErrorTime = null;
            store.WriteLocalState(afterUnknown);
            LicenseActionResult reactivation = mayReactivate
                ? ActivateCore(code, false, false)
                : new LicenseActionResult(LicenseOutcome.ServerUnreachable);
            // When reactivation is not allowed or the server cannot be reached, the caller gets
            // NeedsTakeover with the other machine's name instead of an unreachable result.
            return reactivation.Outcome == LicenseOutcome.ServerUnreachable
                ? new LicenseActionResult(LicenseOutcome.NeedsTakeover)
                { ErrorCode = "unknown_lease", MachineName = afterUnknown.LastErrorMachine }
                : reactivation;
        }

        // Answers that only mean the server no longer recognises this license.
        private static bool IsLossError(string errorCode)
        {
            // Loss answers are the ones RefreshCore defers for confirmation instead of acting on
            // them at once.
            return errorCode == "unknown_lease" || errorCode == "license_revoked"
                || errorCode == "license_expired" || errorCode == "invalid_code";
        }

        private bool ConfirmationDelayPassed(LocalState local)
        {
            // A missing or unparsable time counts as passed, so an odd value cannot block action
            // forever.
            DateTime? deferredAt = ApiTime.Parse(local.PendingErrorAt);
            if (deferredAt == null)
            {
                return true;
            }
            // Duration makes the gap absolute, so a clock moved back by two minutes also ends the
            // wait. For example, an answer deferred at 10:00 is confirmed by a repeat at 10:02 or
            // later, but not at 10:01.
            return (clock.UtcNow - deferredAt.Value).Duration() >= ConfirmationDelay;
        }

        /// <summary>
        /// Marks the activation as releasing before contacting the server, so a lost answer or an
        /// interrupted process leaves an entry that FinishPendingRelease sends again later.
        /// </summary>
        private LicenseActionResult DeactivateCore(TimeSpan? timeout, bool byUser)
        {
            string code = store.ReadCode();
            LeasePayload payload = VerifiedPayload(store.ReadLease());
            if (code == null || payload == null || payload.Version != SupportedLeaseVersion)
            {
                // No usable lease means there is nothing to release on the server either.
                return new LicenseActionResult(LicenseOutcome.NothingToDo);
            }
            // A payload that is not transferable is refused before the ledger is touched or the
            // server is contacted.
            if (!payload.Transferable)
            {
                return new LicenseActionResult(LicenseOutcome.TrialNotTransferable);
            }
            MachineId machine = this.machine.Get();
            Ledger ledger = store.ReadOrCreateLedger();
            // From this write on, StaticCheck reports the lease as Revoked, whatever the server
            // answers.
            ledger.Mark(payload.ActivationId, LedgerEntry.ReleasingState, payload.OfflineUntil);
            store.WriteLedger(ledger);
            LicenseActionResult outcome = SendRelease(code, machine, payload.ActivationId,
                payload.OfflineUntil, timeout);
            // A still-marked entry is retried on later actions; exactly that is the safety net.
            bool finished = outcome.Outcome == LicenseOutcome.Success
                || store.ReadLedger()?.StateOf(payload.ActivationId) != null;
            // ReleasedByUser is set after a success, or when the ledger still holds the
            // activation, for example while it stays marked as releasing after an unsent answer.
            // After a definite server refusal that cleared the mark, the flag is left unchanged.
            if (byUser && finished)
            {
                LocalState state = store.ReadLocalState();
                state.ReleasedByUser = true;
                store.WriteLocalState(state);
            }
            return outcome;
        }

        /// <summary>
        /// On success the activation is marked revoked, its lease is deleted and the last error is
        /// cleared. When the server cannot be reached, the releasing mark stays for a later retry
        /// unless the request was definitely never sent. A definite error answer clears the mark
        /// and is mapped like any other server error.
        /// </summary>
        private LicenseActionResult SendRelease(string code, MachineId machine,
            string activationId, DateTime? offlineUntil, TimeSpan? timeout)
        {
            ApiResponse response = api.Release(code, machine, activationId, timeout);
            Ledger ledger = store.ReadOrCreateLedger();
            if (response.IsSuccess)
            {
                ledger.Mark(activationId, LedgerEntry.RevokedState, offlineUntil);
                store.WriteLedger(ledger);
                // The lease is deleted only if it still belongs to this activation, because a
                // release retried later may concern an older activation.
                DeleteLeaseOf(activationId);
                LocalState state = store.ReadLocalState();
                state.ClearError();
                store.WriteLocalState(state);
                return new LicenseActionResult(LicenseOutcome.Success);
            }
            if (response.Unreachable)
            {
                // A request known never to have left this machine gets its releasing mark removed,
                // so no retry follows.
                if (response.DefinitelyNotSent)
                {
                    ledger.ClearReleasing(activationId);
                    store.WriteLedger(ledger);
                }
                return new LicenseActionResult(LicenseOutcome.ServerUnreachable);
            }
            // A definite server answer ends the release attempt; the entry is not retried.
            ledger.ClearReleasing(activationId);
            store.WriteLedger(ledger);
            // The error is mapped without HandleError, so stored code, lease and last error stay
            // as they were.
            return MapError(response);
        }

        // A "releasing" entry means the server may not have received the release. Such entries
        // are sent again before every activation and refresh.
        private LicenseActionResult FinishPendingRelease(MachineId machine)
        {
            // Returns null when there is nothing to send or when every release got through or
            // received a definite answer. It returns the unreachable result at the first release
            // that could not reach the server.
            Ledger ledger = store.ReadLedger();
            string code = store.ReadCode();
            if (ledger == null || code == null)
            {
                return null;
            }
            // The loop works on a copy of the entry list, because SendRelease writes the ledger
            // while the loop runs.
            foreach (LedgerEntry entry in new List<LedgerEntry>(ledger.Entries))
            {
                if (entry.State != LedgerEntry.ReleasingState)
                {
                    continue;
                }
                // Each retry uses the currently stored code and no timeout.
                LicenseActionResult outcome = SendRelease(code, machine, entry.ActivationId,
                    entry.OfflineUntil, null);
                if (outcome.Outcome == LicenseOutcome.ServerUnreachable)
                {
                    return outcome;
                }
            }
            return null;
        }

        // Deletes the stored lease only if it still belongs to the released activation,
        // so a newer lease survives.
        private void DeleteLeaseOf(string activationId)
        {
            LeasePayload current = VerifiedPayload(store.ReadLease());
            // A lease that is missing or fails verification is deleted too.
            if (current == null || current.ActivationId == activationId)
            {
                store.DeleteLease();
            }
        }

        /// <summary>
        /// Checks the whole response before writing anything. Then it writes, in order, the ledger
        /// with the new clock offset and revocations, the code, the lease, and the cleared local
        /// state.
        /// </summary>
        private LicenseActionResult AcceptLease(ApiResponse response, string code, MachineId machine)
        {
            SignedLease lease = SignedLease.FromJson(response.Body?.GetObject("lease"));
            LeasePayload payload = VerifiedPayload(lease);
            // The response needs a lease, a verified payload of the supported version for this
            // machine, and a server time. Body is known to be non-null after this check, because a
            // null body gives a null lease.
            if (lease == null || payload == null || response.ServerTime == null
                || payload.Version != SupportedLeaseVersion
                || !MachineId.IsSameMachine(payload.Machine, machine))
            {
                // A response that cannot be trusted must not leave a half-accepted state.
                return new LicenseActionResult(LicenseOutcome.InvalidServerResponse);
            }

            DateTime serverNow = response.ServerTime.Value;
            Ledger ledger = store.ReadOrCreateLedger();
            // The offset is server time minus local time, rounded to whole seconds. For example,
            // server 12:00:30 against local 12:00:00 gives +30, and AdjustedNow then adds 30
            // seconds to the local clock.
            ledger.SkewSeconds = (long)Math.Round((serverNow - clock.UtcNow).TotalSeconds);
            // Setting the last run to server time means a local clock later set before it, beyond
            // ClockTolerance, fails CheckTime.
            ledger.LastRun = serverNow;
            // Activations the server reports as revoked are remembered, except the current one.
            foreach (string revokedId in response.Body.GetStringArray("revokedActivationIds"))
            {
                if (revokedId != payload.ActivationId)
                {
                    // Revocations reported by the server carry no offline end.
                    ledger.Mark(revokedId, LedgerEntry.RevokedState, null);
                }
            }
            // Clears any earlier releasing or revoked mark for the new activation id, which
            // StaticCheck would otherwise count as revoked.
            ledger.Unmark(payload.ActivationId);
            ledger.Purge(serverNow);
            store.WriteLedger(ledger);

            store.WriteCode(code);
            store.WriteLease(lease);
            LocalState state = store.ReadLocalState();
            state.ClearError();
            // A new lease ends the user-release state, so later background ticks behave normally
            // again.
            state.ReleasedByUser = false;
            store.WriteLocalState(state);
            return new LicenseActionResult(LicenseOutcome.Success);
        }

        /// <summary>
        /// Decides from the stored code whether the failing code is the active one. The local
        /// license counts as lost if it is active or the current lease is not valid. Only then are
        /// the error and its details stored for GetStatus. Whatever is stored, the result comes
        /// from MapError.
        /// </summary>
        private LicenseActionResult HandleError(ApiResponse response, string code, bool userInitiated)
        {
            bool isActive = store.ReadCode() == code;
            bool lostLocally = isActive || CheckLease() != LeaseCheck.Valid;
            LocalState local = store.ReadLocalState();
            JsonObject details = response.ErrorDetails;
            switch (response.ErrorCode)
            {
                case "invalid_code":
                    // A user-started activation, or a code that is not stored, skips the
                    // confirmation step.
                    if (isActive && !userInitiated)
                    {
                        // An unattended answer is only acted on after it repeats past the
                        // confirmation delay.
                        if (local.PendingErrorCode != "invalid_code" || !ConfirmationDelayPassed(local))
                        {
                            // The pending code and its time are written only for the first answer,
                            // so a repeat before the delay does not move the start of the wait.
                            if (local.PendingErrorCode != "invalid_code")
                            {
                                local.PendingErrorCode = "invalid_code";
                                local.PendingErrorAt = ApiTime.ToText(clock.UtcNow);
                                store.WriteLocalState(local);
                            }
                            return new LicenseActionResult(LicenseOutcome.PendingConfirmation) { ErrorCode = "invalid_code" };
                        }
                    }
                    // An invalid answer for a code that is not stored changes nothing locally, so
                    // a mistyped code does not disturb the existing license.
                    if (isActive)
                    {
                        store.DeleteLease();
                        store.DeleteCode();
                        local.ClearError();
                        store.WriteLocalState(local);
                    }
                    break;
                case "license_expired":
                case "license_revoked":
                    // Storing the code with the error keeps GetStatus from reporting NotActivated.
                    // GetStatus shows Expired or Revoked instead, with licenseEndsAt stored as
                    // LastErrorTime.
                    if (lostLocally)
                    {
                        // The lease is marked revoked so it can no longer pass as valid.
                        MarkCurrentLeaseRevoked();
                        store.DeleteLease();
                        store.WriteCode(code);
                        local.ClearPending();
                        local.LastErrorCode = response.ErrorCode;
                        local.LastErrorMachine = null;
                        local.LastErrorTime = details == null ? null : details.GetString("licenseEndsAt");
                        store.WriteLocalState(local);
                    }
                    break;
                case "activation_conflict":
                case "takeover_limit_reached":
                    if (lostLocally)
                    {
                        // When the code is the active one, its lease is kept.
                        if (!isActive)
                        {
                            // The stored lease does not belong to this code.
                            store.DeleteLease();
                        }
                        store.WriteCode(code);
                        local.LastErrorCode = response.ErrorCode;
                        local.LastErrorMachine = details == null ? null : details.GetString("otherMachineName");
                        // GetStatus reads this time as the next allowed takeover when the error is
                        // takeover_limit_reached.
                        local.LastErrorTime = details == null ? null : details.GetString("nextTakeoverAt");
                        store.WriteLocalState(local);
                    }
                    break;
            }
            return MapError(response);
        }

        // Marks the stored lease's activation as revoked in the ledger, so the signed lease
        // no longer passes as valid.
        private void MarkCurrentLeaseRevoked()
        {
            LeasePayload lease = VerifiedPayload(store.ReadLease());
            Ledger ledger = store.ReadLedger();
            // Without a ledger nothing is marked, and StaticCheck already fails a lease with
            // LedgerMissing in that case.
            if (lease != null && ledger != null && lease.Version == SupportedLeaseVersion)
            {
                ledger.Mark(lease.ActivationId, LedgerEntry.RevokedState, lease.OfflineUntil);
                store.WriteLedger(ledger);
            }
        }

        private static LicenseActionResult MapError(ApiResponse response)
        {
            JsonObject err = response.ErrorDetails;
            // Error codes not listed below, including a missing one, give UnknownError, while the
            // raw code is still passed on in ErrorCode.
            LicenseOutcome outcome = LicenseOutcome.UnknownError;
            switch (response.ErrorCode)
            {
                case "invalid_code":
                    outcome = LicenseOutcome.InvalidCode;
                    break;
                case "license_expired":
                    outcome = LicenseOutcome.Expired;
                    break;
                case "license_revoked":
                    outcome = LicenseOutcome.Revoked;
                    break;
                case "activation_conflict":
                case "unknown_lease":
                    outcome = LicenseOutcome.NeedsTakeover;
                    break;
                case "takeover_limit_reached":
                    outcome = LicenseOutcome.TakeoverLimitReached;
                    break;
                case "trial_already_used_on_machine":
                    outcome = LicenseOutcome.TrialMachineUsed;
                    break;
                case "trial_machine_unavailable":
                    outcome = LicenseOutcome.TrialMachineUnsupported;
                    break;
                case "trial_code_already_bound":
                    outcome = LicenseOutcome.TrialBoundToOtherMachine;
                    break;
                case "trial_expired":
                    outcome = LicenseOutcome.TrialCodeExpired;
                    break;
                case "trial_not_transferable":
                    outcome = LicenseOutcome.TrialNotTransferable;
                    break;
                case "trial_rate_limit_exceeded":
                    outcome = LicenseOutcome.RateLimited;
                    break;
                case "client_too_old":
                    outcome = LicenseOutcome.ClientTooOld;
                    break;
                case "machine_id_invalid":
                    outcome = LicenseOutcome.MachineIdInvalid;
                    break;
            }
            // Each detail is null when the server sent no details. Time prefers licenseEndsAt and
            // falls back to nextTakeoverAt.
            LicenseActionResult result = new LicenseActionResult(outcome)
            {
                ErrorCode = response.ErrorCode,
                MachineName = err == null ? null : err.GetString("otherMachineName"),
                TakeoversRemaining = err == null ? (long?)null : err.GetLong("takeoversRemaining"),
                Time = ApiTime.Parse(err == null ? null : err.GetString("licenseEndsAt"))
                    ?? ApiTime.Parse(err == null ? null : err.GetString("nextTakeoverAt")),
                RetryAfterSeconds = err == null ? (long?)null : err.GetLong("retryAfterSeconds"),
                MinVersion = err == null ? null : err.GetString("minVersion")
            };
            return result;
        }

        // ---------------- click-time guard ----------------

        internal GuardReportQueue GuardQueue
        {
            // Each access creates a new queue object over the same directory; the queued messages
            // live in that directory, not in this object.
            get { return new GuardReportQueue(store.Paths.GuardQueueDirectory); }
        }

        internal bool QueueGuardReport(GuardMessage report)
        {
            // Without a stored code the message is not queued and false is returned.
            if (LoadSnapshot().Code == null)
            {
                return false;
            }
            GuardQueue.Enqueue(report, clock.UtcNow);
            return true;
        }

        // Sends queued guard messages while the lease is valid; stops at the first failure.
        internal GuardSendResult SendGuardReports()
        {
            // Remaining starts at the number of pending messages and drops by one for each message
            // removed. Sent and Dropped count successes and rejected reports.
            GuardReportQueue queue = GuardQueue;
            GuardSendResult result = new GuardSendResult();
            Snapshot snap = LoadSnapshot();
            List<GuardMessage> pending = queue.Pending(clock.UtcNow);
            result.Remaining = pending.Count;
            // Nothing is sent without a code, without a verified payload, or when the
            // time-dependent lease check fails; Remaining then reports the full backlog.
            if (pending.Count == 0 || snap.Code == null || snap.Payload == null
                || CheckTime(snap, AdjustedNow(snap.Ledger)) != LeaseCheck.Valid)
            {
                return result;
            }
            MachineId machine = this.machine.Get();
            foreach (GuardMessage message in pending)
            {
                // Undo messages go to a different server call; every other message is sent as a
                // report.
                ApiResponse response = message is GuardUndo
                    ? api.GuardUndo(snap.Code, machine, snap.Payload.ActivationId, message.ToJson())
                    : api.GuardReport(snap.Code, machine, snap.Payload.ActivationId, message.ToJson());
                // A report the server rejects as invalid is removed too, so it cannot block the
                // messages queued after it.
                if (response.IsSuccess || response.ErrorCode == "guard_report_invalid")
                {
                    queue.Remove(message.Id);
                    result.Remaining--;
                    if (response.IsSuccess)
                    {
                        result.Sent++;
                    }
                    else
                    {
                        result.Dropped++;
                    }
                    continue;
                }
                // The failed message and all later ones stay queued for the next send.
                result.StoppedBy = response.Unreachable ? "server_unreachable" : response.ErrorCode;
                break;
            }
            return result;
        }

        // Called by the background heartbeat. Decides on its own whether a call is worth it.
        public void BackgroundTick(bool isStartup)
        {
            // Updates the last-run mark first, then refreshes a valid lease or, when there is
            // none, retries activation within the limits below. Both paths go through Refresh and
            // so through the operation lock.
            try
            {
                TouchLastRun();
                Snapshot snap = LoadSnapshot();
                if (snap.Code == null)
                {
                    return;
                }
                if (snap.StaticCheck == LeaseCheck.Valid && snap.Payload != null)
                {
                    // Refresh at most once per refresh interval, never more often than every
                    // five minutes.
                    long refreshInterval = Math.Max(300, snap.Payload.RefreshIntervalSeconds);
                    // For example, a RefreshIntervalSeconds of 120 is raised to 300, while 3600
                    // means the server is asked only when the lease is at least an hour old. At
                    // startup the server is asked whenever the lease is older than five minutes.
                    Refresh(isStartup ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(refreshInterval), true);
                    return;
                }
                if (snap.Local.ReleasedByUser && !isStartup)
                {
                    // After a release by the user, only the startup tick tries again.
                    return;
                }
                // Otherwise retry at most once per interval within this process, and always at
                // startup; a clock set back also allows a retry.
                DateTime now = clock.UtcNow;
                // lastReactivateAttempt starts at DateTime.MinValue, so the first tick in a
                // process always qualifies.
                if (isStartup || now - lastReactivateAttempt >= ReactivateRetryInterval
                    || now < lastReactivateAttempt)
                {
                    lastReactivateAttempt = now;
                    // A zero window means the server is asked whenever the code reaches the
                    // network call.
                    Refresh(TimeSpan.Zero, true);
                }
            }
            catch (Exception)
            {
                // The background work never raises an error into the Revit session.
            }
        }

        // Moves the last-run mark forward so a clock set back later is detected.
        // Skipped while another process holds the lock.
        private void TouchLastRun()
        {
            lock (operationSync)
            {
                // A zero wait means the mark is not updated while another process holds the lock;
                // a later tick tries again.
                using (InterProcessLock interLock = InterProcessLock.TryAcquire(store.Paths.MutexName, TimeSpan.Zero))
                {
                    if (interLock == null)
                    {
                        return;
                    }
                    Ledger ledger = store.ReadLedger();
                    if (ledger == null)
                    {
                        return;
                    }
                    DateTime wallNow = AdjustedNow(ledger);
                    // The mark only moves forward, and only by more than a minute, which limits
                    // ledger writes. For example, with LastRun at 10:00 an adjusted now of
                    // 10:00:40 writes nothing, while 10:01:30 writes.
                    if (wallNow > ledger.LastRun.AddMinutes(1))
                    {
                        ledger.LastRun = wallNow;
                        store.WriteLedger(ledger);
                        Invalidate();
                    }
                }
            }
        }

        public bool ReleaseOnClose
        {
            get { return LoadSnapshot().Local.ReleaseOnClose; }
        }

        public void SetReleaseOnClose(bool value)
        {
            // The setting is stored in the local state and read back through the snapshot by
            // ReleaseOnClose.
            UpdateLocalState(delegate(LocalState local) { local.ReleaseOnClose = value; });
        }

        // True at most once per local calendar day — the renewal reminder never repeats
        // within a day, even across Revit sessions.
        public bool TryBeginRenewalReminder()
        {
            DateTime localToday = clock.UtcNow;
            // The date is taken in local time, so the day changes at local midnight; 23:30 UTC in
            // a zone two hours ahead already counts as the next day.
            localToday = localToday.ToLocalTime();
            // The invariant culture keeps the stored date format the same on every system.
            string today = localToday.ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            if (LoadSnapshot().Local.LastReminderDate == today)
            {
                return false;
            }
            // The date is stored before returning true, so other sessions reading the shared state
            // skip the reminder for the rest of the day.
            UpdateLocalState(delegate(LocalState local) { local.LastReminderDate = today; });
            return true;
        }

        /// <summary>
        /// Reads, changes and writes the local state while both locks are held, so a concurrent
        /// writer cannot overwrite the change between the read and the write. If the lock is not
        /// free within two seconds, the change is not applied and the caller is not told.
        /// </summary>
        private void UpdateLocalState(System.Action<LocalState> change)
        {
            lock (operationSync)
            {
                using (InterProcessLock interLock = InterProcessLock.TryAcquire(store.Paths.MutexName, TimeSpan.FromSeconds(2)))
                {
                    if (interLock == null)
                    {
                        return;
                    }
                    LocalState local = store.ReadLocalState();
                    change(local);
                    store.WriteLocalState(local);
                    // The snapshot is dropped, so the next read sees the new value.
                    Invalidate();
                }
            }
        }

        // Releases the seat when the last Revit closes, if release-on-close is on and the
        // lease is valid and transferable.
        public void ReleaseOnShutdown(bool isLastRevit, TimeSpan timeout)
        {
            try
            {
                Snapshot snap = LoadSnapshot();
                // The release runs only for the last closing session, with release-on-close
                // enabled and a valid, transferable lease.
                if (!isLastRevit || !snap.Local.ReleaseOnClose || snap.StaticCheck != LeaseCheck.Valid
                    || snap.Payload == null || !snap.Payload.Transferable)
                {
                    return;
                }
                // byUser is false, so the release leaves ReleasedByUser unchanged.
                Deactivate(timeout, false);
            }
            catch (Exception)
            {
                // Shutdown must continue regardless of a failed release.
            }
        }

        /// <summary>
        /// One consistent view of the store taken at one change stamp; StaticCheck holds the
        /// time-independent result computed when it was built.
        /// </summary>
        private sealed class Snapshot
        {
            /// <summary>
            /// The empty default stamp is replaced by the store's change stamp before the snapshot
            /// is cached.
            /// </summary>
            public string Stamp = string.Empty;
            public string Code;
            public LeasePayload Payload;
            public Ledger Ledger;
            public LocalState Local = new LocalState();
            public LeaseCheck StaticCheck;
        }
    }
}
