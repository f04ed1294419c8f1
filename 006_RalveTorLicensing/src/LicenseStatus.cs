using System;

namespace RalveTor.Licensing
{
    /// <summary>
    /// What a plug-in needs to know about licensing: whether it may run, and what the user should
    /// be told.
    /// </summary>
    public sealed class LicenseStatus
    {
        /// <summary>The result of the most recent check.</summary>
        public LicenseState State { get; internal set; }

        /// <summary>
        /// True when the plug-in may run right now, that is when State is Active.
        /// </summary>
        public bool IsUsable { get { return State == LicenseState.Active; } }

        /// <summary>The licence code in masked form. Null when not activated.</summary>
        public string MaskedCode { get; internal set; }

        /// <summary>True for a trial; false for any paid plan.</summary>
        public bool IsTrial { get; internal set; }

        /// <summary>The plan name. Null when none is known.</summary>
        public string Plan { get; internal set; }

        /// <summary>The number of seats on the licence.</summary>
        public long SeatCount { get; internal set; }

        /// <summary>Whether the user may release this computer from their own Licence window.</summary>
        public bool Transferable { get; internal set; }

        /// <summary>When the licence ends; null when there is no known end.</summary>
        public DateTime? LicenseEndsAt { get; internal set; }

        /// <summary>
        /// Until when the licence may be used without reaching the server, or null when there is
        /// nothing to say.
        /// </summary>
        public DateTime? OfflineUntil { get; internal set; }

        /// <summary>Whole days until the licence ends.</summary>
        public int DaysLeft { get; internal set; }

        /// <summary>
        /// Informational only ('Renewal due soon' in the window).
        /// </summary>
        public bool RenewalDue { get; internal set; }

        /// <summary>
        /// True while a server answer is being double-checked before the licence is acted on.
        /// The Licence window uses this to say "checking again".
        /// </summary>
        public bool ConfirmingWithServer { get; internal set; }

        /// <summary>The computer that holds the licence, for InUseElsewhere.</summary>
        public string OtherMachineName { get; internal set; }

        /// <summary>
        /// When the licence may be moved again. Lets the window say "you can move it at...".
        /// </summary>
        public DateTime? NextTakeoverAt { get; internal set; }
    }
}
