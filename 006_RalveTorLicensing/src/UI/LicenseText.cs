/*
 * Builds the words the licence window shows, from a LicenseStatus or a LicenseActionResult, and
 * keeps the fixed labels as constants. Headline and Detail each switch on the status state,
 * Outcome switches on the outcome of a user action, and the small formatters at the end turn day
 * counts, UTC times, machine names and retry seconds into words. A state not listed gives an empty
 * string from Headline and Detail, while an outcome not listed falls back to a generic failure
 * line that carries the error code.
 */
using System;
using System.Globalization;

namespace RalveTor.Licensing.UI
{
    /// <summary>
    /// The words the Licence window shows a user. Kept apart from the window so the wording
    /// can be checked without a screen.
    ///
    /// Time is shown in the user's own clock; the server speaks in UTC.
    /// </summary>
    internal static class LicenseText
    {
        public const string WindowTitle = "GalreNor License";

        public const string Working = "Contacting the license server...";

        /// <summary>
        /// Also returned by Outcome for PendingConfirmation, and appended to the detail text by the
        /// window while ConfirmingWithServer is set.
        /// </summary>
        public const string Confirming =
            "The license server reported a problem. Checking again in a few minutes; you can keep working.";

        public const string NotEnforced =
            "License checks are turned off in this build. The tools run without a license.";

        public const string DevServer =
            "DEVELOPMENT BUILD: using the test license server on this computer.";

        public const string ReleaseOnCloseNote =
            "When this is on, Revit needs an internet connection each time it starts.";

        public const string GateError = "The license could not be checked. The command was not run.";

        public const string TrialEndIs = "Your trial ends soon: ";

        public const string LicenseRunsOut = "Your license runs out soon: ";

        public const string RenewalTrial = "Order a license to keep using the tools after the trial.";

        public const string RenewalPaid = "Renew your license to keep using the tools without a break.";

        public const string OrderLicense = "Order a license";

        public const string RenewLicense = "Renew the license";

        /// <summary>
        /// Short title for the state. Trial and paid licences are worded differently only for
        /// Active and Expired, and any state not listed yields an empty string.
        /// </summary>
        public static string Headline(LicenseStatus status)
        {
            switch (status.State)
            {
                case LicenseState.NotActivated:
                    return "No licence is set up on this computer";
                case LicenseState.Active:
                    return status.IsTrial ? "Trial active" : "Licence active";
                case LicenseState.Expired:
                    return status.IsTrial ? "Trial over" : "Licence expired";
                case LicenseState.Revoked:
                    return "Licence cancelled";
                case LicenseState.InUseElsewhere:
                    return "Licence in use on " + MachineName(status.OtherMachineName);
                case LicenseState.TakeoverLimitReached:
                    return "This computer has activated too recently";
                case LicenseState.OfflineExpired:
                case LicenseState.NeedsConnection:
                    return "Connect to the internet to check your licence";
                case LicenseState.ClockInvalid:
                    return "To check your licence, the date and time on this computer must be correct.";
                case LicenseState.UpdateRequired:
                    return "This version is too old to check the licence";
                default:
                    return string.Empty;
            }
        }

        public static string Detail(LicenseStatus status)
        {
            switch (status.State)
            {
                case LicenseState.NotActivated:
                    // Without web links the user is told to ask for a code instead of being sent
                    // to the website.
                    if (!LicenseEnvironment.WebLinksEnabled)
                        return "Ask GalreNor for your licence code and type it below.";
                    return "Buy a licence, or start the 30-day trial, on the website.";

                case LicenseState.Active:
                    // Joins the end date and the remaining days, then adds the offline limit.
                    // Either date may be null and then reads as 'an unknown time'; DaysLeft 12
                    // gives '(12 days left). '.
                    string ends = (status.IsTrial ? "The trial ends " : "Your licence carries on to ")
                                  + Date(status.LicenseEndsAt)
                                  + " (" + Days(status.DaysLeft) + "). ";
                    string offline = "You can keep working offline until " + Date(status.OfflineUntil) + ".";
                    return ends + offline;

                case LicenseState.Expired:
                    if (!status.IsTrial)
                        return "The licence ran to the end of " + Date(status.LicenseEndsAt)
                               + ". Renew it to carry on working.";
                    return "The 30-day trial has ended. Buy a licence to carry on working.";

                case LicenseState.Revoked:
                    return "This licence has been stopped. GalreNor can tell you why, or whether "
                           + "you were treated as using more seats than were paid for.";

                case LicenseState.InUseElsewhere:
                    return "Only one computer can hold a licence at a time, so every computer does "
                           + "exactly what you tell it to.";

                case LicenseState.TakeoverLimitReached:
                    string wait = "The licence was last moved to " + MachineName(status.OtherMachineName)
                                  + ". Moving the licence too often is not allowed.";
                    // The wait time is added only when the status carries a next-takeover moment;
                    // otherwise the text stops after the reason.
                    if (status.NextTakeoverAt.HasValue)
                        wait += " You can move it again at " + Date(status.NextTakeoverAt) + ".";
                    return wait;

                case LicenseState.OfflineExpired:
                    return "The licence after this could not be checked since " + Date(status.OfflineUntil)
                           + ". Connect to the internet.";

                case LicenseState.NeedsConnection:
                    return "The licence after this is checked on the computer each time a guest opens it.";

                case LicenseState.ClockInvalid:
                    return "To check your licence, the date and time on this computer must be correct.";

                case LicenseState.UpdateRequired:
                    return "An update was downloaded but is not active yet. Close Revit and reopen it.";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Message for the result of a user action. Success and NothingToDo give an empty string,
        /// which the window uses to hide its message line.
        /// </summary>
        public static string Outcome(LicenseActionResult result)
        {
            switch (result.Outcome)
            {
                case LicenseOutcome.Success:
                case LicenseOutcome.NothingToDo:
                    return string.Empty;
                case LicenseOutcome.InvalidCode:
                    return "That licence code was not recognised. Check it and try again; "
                           + "the recovery phrase is not the licence code and is not used here.";
                case LicenseOutcome.NeedsTakeover:
                    return "Licence in use on " + MachineName(result.MachineName) + ".";
                case LicenseOutcome.PendingConfirmation:
                    return Confirming;
                case LicenseOutcome.TakeoverLimitReached:
                    return "There have been too many recent moves of this licence.";
                case LicenseOutcome.Expired:
                    return "That licence has ended, so it cannot be used.";
                case LicenseOutcome.Revoked:
                    return "That licence has been stopped and cannot be used.";
                case LicenseOutcome.TrialMachineUsed:
                    return "A trial has already been used on this computer.";
                case LicenseOutcome.TrialMachineUnsupported:
                    return "This computer does not provide a stable identifier for the trial file.";
                case LicenseOutcome.TrialBoundToOtherMachine:
                    return "That trial is already bound to another computer.";
                case LicenseOutcome.TrialCodeExpired:
                    return "The trial offer has ended. Buy a licence from the website or contact GalreNor.";
                case LicenseOutcome.TrialNotTransferable:
                    return "This computer has already used its trial. Trials cannot move to another computer.";
                case LicenseOutcome.RateLimited:
                    // Retry seconds are rounded up to whole minutes by Minutes, which also covers
                    // a missing value.
                    return "Requests are arriving too quickly. This computer will ask again in about "
                           + Minutes(result.RetryAfterSeconds) + ".";
                case LicenseOutcome.ClientTooOld:
                    return "This version of the add-in is too old to check the licence. "
                           + "Download the current version.";
                case LicenseOutcome.MachineIdInvalid:
                    return "This computer cannot be recognised. GalreNor can issue a trial that "
                           + "does not depend on the computer.";
                case LicenseOutcome.ServerUnreachable:
                    return "Could not reach the license server. You can keep working; "
                           + "the check will try again later.";
                case LicenseOutcome.InvalidServerResponse:
                    return "The license server's reply was not genuine. The tools stay blocked until "
                           + "a genuine reply arrives.";
                case LicenseOutcome.Busy:
                    return "Another copy of the tools is checking the licence at the same moment. Try again shortly.";
                case LicenseOutcome.LocalStorageError:
                    // ErrorCode may be null; string concatenation then adds nothing after
                    // 'Reference: '.
                    return "This computer could not keep its RalveTor files just now. Reference: " + result.ErrorCode;
                default:
                    // Any outcome not listed above falls back to this generic line with the
                    // support code.
                    return "The licence check failed. Reference: " + result.ErrorCode + ".";
            }
        }

        /// <summary>
        /// Singular only for exactly 1; zero and negative counts use the plural form, so 0 gives '0
        /// days left'.
        /// </summary>
        public static string Days(int days)
        {
            if (days == 1)
                return "1 day left";
            return days.ToString(CultureInfo.InvariantCulture) + " days left";
        }

        /// <summary>
        /// Null reads as 'an unknown time'. ToLocalTime converts a Utc or Unspecified value to the
        /// local clock, treating Unspecified as UTC, and leaves a Local value as it is. The
        /// invariant culture gives English month names and a 24-hour clock whatever the user's
        /// regional settings: day, full month name, four-digit year, then hours and minutes.
        /// </summary>
        public static string Date(DateTime? utc)
        {
            if (!utc.HasValue)
                return "an unknown time";
            DateTime local = utc.Value.ToLocalTime();
            return local.ToString("d MMMM yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null or empty names become 'another computer', so no headline or message ends on a
        /// blank.
        /// </summary>
        private static string MachineName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "another computer";
            return name;
        }

        /// <summary>
        /// Rounds seconds up to whole minutes, using 60 when the server gave no value, with a floor
        /// of one minute. For example, 61 gives (61 + 59) / 60 = 2, so '2 minutes'; null gives 119
        /// / 60 = 1; 0 gives 59 / 60 = 0, which is raised to 1.
        /// </summary>
        private static string Minutes(long? seconds)
        {
            long minutes = Math.Max(1L, ((seconds ?? 60L) + 59L) / 60L);
            if (minutes == 1L)
                return "1 minute";
            return minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
        }
    }
}
