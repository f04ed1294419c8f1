/*
 * Gates each Revit command on a usable license before it runs. Ensure reads the status from the
 * shared manager and forces a refresh when the license needs a connection or its offline period
 * has expired. If the license is still not usable it opens the license window and checks again. A
 * usable license may also bring up a renewal reminder, and any exception is shown in a Revit task
 * dialog and blocks the command.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using RalveTor.Licensing.UI;

namespace RalveTor.Licensing
{
    public static class LicenseGate
    {
        private const string Title = "GalreNor";

        public static bool Ensure(ExternalCommandData commandData)
        {
            // With enforcement off every command is allowed without touching the manager.
            if (!LicenseService.IsEnforced) return true;
            var owner = commandData.Application.MainWindowHandle;

            try
            {
                var manager = LicenseService.Manager;
                var status = manager.GetStatus();

                if (status.State == LicenseState.NeedsConnection
                    || status.State == LicenseState.OfflineExpired)
                {
                    // The status is read again after refreshing because the earlier snapshot
                    // reflects the state before the refresh.
                    manager.Refresh(TimeSpan.Zero, true);
                    status = manager.GetStatus();
                }

                if (status.IsUsable)
                {
                    RemindIfRenewalDue(manager, status);
                    return true;
                }

                LicenseService.ShowWindow(owner);

                // The result comes from a fresh status read after the window, so a license
                // activated there lets this command continue.
                return manager.GetStatus().IsUsable;
            }
            catch (Exception ex)
            {
                // Errors block the command; the user sees type and message, with the full
                // exception text in the expanded section.
                new TaskDialog(Title)
                {
                    MainInstruction = LicenseText.GateError,
                    MainContent = ex.GetType().FullName + ": " + ex.Message,
                    ExpandedContent = ex.ToString()
                }.Show();

                return false;
            }
        }

        private static void RemindIfRenewalDue(
            LicenseManager manager, LicenseStatus status)
        {
            // Nothing is shown unless renewal is due and the manager agrees to start a reminder
            // now.
            if (!status.RenewalDue || !manager.TryBeginRenewalReminder())
                return;

            var dialog = new TaskDialog(Title)
            {
                MainInstruction = ((status.IsTrial
                    ? LicenseText.TrialEndIs
                    : LicenseText.LicenseRunsOut) + LicenseText.Days(status.DaysLeft)) + ".",
                MainContent = status.IsTrial
                    ? LicenseText.RenewalTrial
                    : LicenseText.RenewalPaid,
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.Close
            };

            if (LicenseEnvironment.WebLinksEnabled)
            {
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    status.IsTrial ? LicenseText.OrderLicense : LicenseText.RenewLicense);
            }

            // Only the command link returns CommandLink1; closing the dialog opens nothing.
            if (dialog.Show() == TaskDialogResult.CommandLink1)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(
                        LicenseEnvironment.WebLink(
                            status.IsTrial ? WebPaths.TrialLicense : WebPaths.License).AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
            }
        }
    }

    internal sealed class GuardSendResult
    {
        public int Sent { get; set; }
        public int Dropped { get; set; }
        public int Remaining { get; set; }
        public string StoppedBy { get; set; }
    }
}
