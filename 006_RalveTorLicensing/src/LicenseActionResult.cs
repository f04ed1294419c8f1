using System;

namespace RalveTor.Licensing
{
    /// <summary>
    /// The answer to a user action (enter a code, force a takeover, release the computer).
    /// </summary>
    public sealed class LicenseActionResult
    {
        /// <summary>
        /// Internal so only licensing code creates results; the outcome is fixed at creation and
        /// the other fields are filled per outcome.
        /// </summary>
        internal LicenseActionResult(LicenseOutcome outcome)
        {
            Outcome = outcome;
        }

        /// <summary>
        /// Decides which of the optional fields below carry a value.
        /// </summary>
        public LicenseOutcome Outcome { get; private set; }

        /// <summary>The support code for errors. Null otherwise.</summary>
        public string ErrorCode { get; internal set; }

        /// <summary>The computer holding the licence, for NeedsTakeover.</summary>
        public string MachineName { get; internal set; }

        /// <summary>How many takeovers remain in the current window, for NeedsTakeover.</summary>
        public long? TakeoversRemaining { get; internal set; }

        /// <summary>When the next takeover becomes possible, for TakeoverLimitReached.</summary>
        public DateTime? Time { get; internal set; }

        /// <summary>
        /// How long to wait before asking again, for RateLimited, in seconds.
        /// Null when the server did not say.
        /// </summary>
        public long? RetryAfterSeconds { get; internal set; }

        /// <summary>The oldest usable plug-in version, for ClientTooOld.</summary>
        public string MinVersion { get; internal set; }
    }
}
