/*
 * Drives the modal licence dialog: it shows the manager's current status, accepts a licence code
 * and runs the actions each state offers. The constructor fills in the fixed text and paints the
 * status the manager already holds. Once the window has loaded, a latest-version lookup and a
 * quiet status refresh start together. Every licence action goes through RunAsync, which runs the
 * manager call on a thread-pool thread, uses _busy to refuse a second action while one is running,
 * and then repaints the status and the outcome message on the dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace RalveTor.Licensing.UI
{
    /// <summary>
    /// The license window. Shows the status, takes a licence code, and offers the actions a
    /// state needs ("Move it here" when another computer holds the licence, "Renew"/"Download"
    /// when one is needed).
    /// </summary>
    internal partial class LicenseWindow : Window
    {
        private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28));
        private static readonly Brush InfoBrush = new SolidColorBrush(Color.FromRgb(55, 65, 81));
        private static readonly Brush UpdateBrush = new SolidColorBrush(Color.FromRgb(180, 83, 9));
        private readonly LicenseManager _manager;
        /// <summary>
        /// True while a RunAsync call is in flight; ShowStatus and UpdateActivateButton read it to
        /// keep the action controls disabled.
        /// </summary>
        private bool _busy;

        public LicenseWindow(LicenseManager manager, IntPtr owner)
        {
            InitializeComponent();
            _manager = manager;

            // A zero handle leaves the window without an owner; any other handle makes that host
            // window the owner, which keeps this window in front of it.
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(this).Owner = owner;

            Title = LicenseText.WindowTitle;
            ReleaseOnCloseNote.Text = LicenseText.ReleaseOnCloseNote;

            // At most one build notice is shown, and the development-server notice takes
            // precedence over the not-enforced one.
            if (LicenseEnvironment.UsesDevServer)
            {
                BuildNotice.Text = LicenseText.DevServer;
                BuildNotice.Visibility = Visibility.Visible;
            }
            else if (!LicenseEnvironment.Enforced)
            {
                BuildNotice.Text = LicenseText.NotEnforced;
                BuildNotice.Visibility = Visibility.Visible;
            }

            // Without web links, hide the links rather than open a page that is not there.
            Show(BuyButton, LicenseEnvironment.WebLinksEnabled);
            Show(AccountButton, LicenseEnvironment.WebLinksEnabled);

            // Paints the installed version and the status the manager already holds before any
            // network call, so the window has content while the checks run.
            ShowVersion(null);
            ShowStatus();

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fetched alongside the licence check, not after it.
            Task update = CheckForUpdateAsync();

            // After the user has released this computer, the automatic refresh on opening must not
            // take the licence back; Check now passes true instead.
            bool mayReactivate = !_manager.ReleasedByUser;
            // Quiet, so an unreachable server or a busy check on opening leaves no message. A
            // one-minute span is passed here, where Check now passes zero.
            await RunAsync(delegate { return _manager.Refresh(TimeSpan.FromMinutes(1), mayReactivate); }, quiet: true);
            await update;
        }

        /// <summary>
        /// Asks for the newest version and shows it. Nothing here can change the licence state,
        /// so a failure is simply not shown.
        /// </summary>
        internal async Task CheckForUpdateAsync()
        {
            string latest;
            try
            {
                // The lookup runs on a thread-pool thread and the continuation resumes on the
                // dispatcher, which ShowVersion needs because it changes controls. Any exception
                // becomes null, so only the installed version is shown.
                latest = await System.Threading.Tasks.Task.Run<string>(delegate { return _manager.LatestAddinVersion(); });
            }
            catch (Exception)
            {
                latest = null;
            }
            ShowVersion(latest);
        }

        internal void ShowVersion(string latest)
        {
            string installed = LicenseEnvironment.AddinVersion;
            if (LicenseEnvironment.IsNewerVersion(latest, installed))
            {
                VersionLine.Text = "Version " + installed + " is installed. Version " + latest + " is available.";
                VersionLine.Foreground = UpdateBrush;
                VersionLine.FontWeight = FontWeights.SemiBold;
                DownloadPageButton.Content = "Download version " + latest;
            }
            else
            {
                // The '(latest)' suffix appears only when the lookup returned a version and that
                // version is not newer than the installed one.
                VersionLine.Text = "Version " + installed + (latest == null ? string.Empty : " (latest)");
                VersionLine.Foreground = Brushes.Gray;
                VersionLine.FontWeight = FontWeights.Normal;
                DownloadPageButton.Content = "Install the latest version...";
            }
        }

        private void ShowStatus()
        {
            LicenseStatus status = _manager.GetStatus();

            Headline.Text = LicenseText.Headline(status);
            string detail = LicenseText.Detail(status);
            if (status.ConfirmingWithServer)
                detail += Environment.NewLine + LicenseText.Confirming;
            Detail.Text = detail;

            if (status.MaskedCode == null)
            {
                CodeLine.Visibility = Visibility.Collapsed;
            }
            else
            {
                // For example, plan Pro with 3 seats gives 'Licence <masked>  -  Pro  -  seats:
                // 3'; an empty plan or a single seat adds nothing.
                string plan = string.IsNullOrEmpty(status.Plan) ? string.Empty : "  -  " + status.Plan;
                string seats = status.SeatCount > 1 ? "  -  seats: " + status.SeatCount : string.Empty;
                CodeLine.Text = "Licence " + status.MaskedCode + plan + seats;
                CodeLine.Visibility = Visibility.Visible;
            }

            // Any state other than NotActivated counts as holding a grant, even Expired or
            // Revoked; this shows Check now and changes the code label.
            bool hasGrant = status.State != LicenseState.NotActivated;
            // Renew is offered only for paid licences, either expired or still usable but due for
            // renewal; a trial never gets it.
            bool offerRenew = !status.IsTrial
                              && (status.State == LicenseState.Expired
                                  || (status.IsUsable && status.RenewalDue));
            bool webOn = LicenseEnvironment.WebLinksEnabled;

            Show(MoveHereButton, status.State == LicenseState.InUseElsewhere);
            Show(RenewButton, webOn && offerRenew);
            Show(CheckNowButton, hasGrant);
            Show(DownloadButton, webOn && status.State == LicenseState.UpdateRequired);
            Show(SupportButton, webOn && (status.State == LicenseState.Revoked
                                          || status.State == LicenseState.TakeoverLimitReached));

            CodeLabel.Text = hasGrant ? "Enter a new licence code:" : "Enter your licence code:";

            // Deactivate needs a licence that is both usable and transferable. The
            // release-on-close box is disabled only for a usable licence that cannot be
            // transferred. Both stay off while an action is running.
            bool offerRelease = !status.IsUsable || status.Transferable;
            DeactivateButton.IsEnabled = !_busy && status.IsUsable && status.Transferable;
            ReleaseOnCloseBox.IsEnabled = !_busy && offerRelease;
            ReleaseOnCloseBox.IsChecked = _manager.ReleaseOnClose;

            UpdateActivateButton();
        }

        private static void Show(UIElement element, bool visible)
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateActivateButton()
        {
            ActivateButton.IsEnabled = !_busy && CodeBox.Text.Trim().Length > 0;
        }

        private void ShowMessage(string text, bool isError)
        {
            Message.Text = text;
            Message.Foreground = isError ? ErrorBrush : InfoBrush;
            Message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async System.Threading.Tasks.Task<LicenseActionResult> RunAsync(Func<LicenseActionResult> operation, bool quiet)
        {
            // A second action while one is running returns null, so every caller checks for null
            // before reading the outcome.
            if (_busy)
                return null;
            _busy = true;
            SetButtonsEnabled(false);
            if (!quiet)
                ShowMessage(LicenseText.Working, isError: false);

            LicenseActionResult result;
            try
            {
                // The manager call runs off the dispatcher thread so the window keeps responding;
                // any exception becomes a LocalStorageError result that carries the exception
                // message as its code.
                result = await System.Threading.Tasks.Task.Run<LicenseActionResult>(operation);
            }
            catch (Exception thrown)
            {
                result = new LicenseActionResult(LicenseOutcome.LocalStorageError) { ErrorCode = thrown.Message };
            }

            _busy = false;
            // If the window closed during the call, the result is returned without touching any
            // control.
            if (!IsLoaded)
                return result;

            // Order matters: _busy is cleared first, SetButtonsEnabled then enables every control,
            // and ShowStatus reapplies the state rules that disable Deactivate and the release box
            // where needed.
            SetButtonsEnabled(true);
            ShowStatus();

            // A quiet call hides only ServerUnreachable and Busy; every other outcome is shown,
            // even on the refresh that runs when the window opens.
            string text = quiet
                          && (result.Outcome == LicenseOutcome.ServerUnreachable
                              || result.Outcome == LicenseOutcome.Busy)
                          ? string.Empty
                          : LicenseText.Outcome(result);
            // Only PendingConfirmation and NeedsTakeover are shown in the neutral colour. An empty
            // text, as for Success, hides the line whatever its colour.
            bool error = result.Outcome != LicenseOutcome.PendingConfirmation
                         && result.Outcome != LicenseOutcome.NeedsTakeover;
            ShowMessage(text, error);
            return result;
        }

        private void SetButtonsEnabled(bool enabled)
        {
            // ActivateButton is not in this list because UpdateActivateButton enables it from
            // _busy and the contents of the code box.
            UIElement[] buttons = new UIElement[]
            {
                MoveHereButton, RenewButton, CheckNowButton, DownloadButton, SupportButton,
                DownloadPageButton, BuyButton, AccountButton, CodeBox, ReleaseOnCloseBox, DeactivateButton
            };
            foreach (UIElement button in buttons)
                button.IsEnabled = enabled;
            UpdateActivateButton();
        }

        private void OnCodeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateActivateButton();
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            // The code is read here on the dispatcher thread, because the delegate runs on a pool
            // thread that must not touch the text box.
            string code = CodeBox.Text;
            LicenseActionResult result = await RunAsync(delegate { return _manager.Activate(code, false); }, quiet: false);
            if (result != null && result.Outcome == LicenseOutcome.Success)
            {
                CodeBox.Clear();
                ShowMessage("Licence accepted. The RalveTor tools are ready to use.", isError: false);
            }
        }

        private async void OnMoveHere(object sender, RoutedEventArgs e)
        {
            LicenseActionResult result = await RunAsync(delegate { return _manager.TakeOver(); }, quiet: false);
            if (result != null && result.Outcome == LicenseOutcome.Success)
                ShowMessage("Licence moved to this computer.", isError: false);
        }

        private async void OnCheckNow(object sender, RoutedEventArgs e)
        {
            await RunAsync(delegate { return _manager.Refresh(TimeSpan.Zero, mayReactivate: true); }, quiet: false);
        }

        private async void OnDeactivate(object sender, RoutedEventArgs e)
        {
            LicenseActionResult result = await RunAsync(delegate { return _manager.Deactivate(null, true); }, quiet: false);
            if (result != null && result.Outcome == LicenseOutcome.Success)
                ShowMessage("This computer no longer holds the licence. It can be used on another computer now.", isError: false);
        }

        private void OnReleaseOnCloseChanged(object sender, RoutedEventArgs e)
        {
            // The box is then set from the value the manager kept, so it shows the stored setting
            // even when the manager did not accept the change.
            _manager.SetReleaseOnClose(ReleaseOnCloseBox.IsChecked == true);
            ReleaseOnCloseBox.IsChecked = _manager.ReleaseOnClose;
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            OpenWeb("/");
        }

        private void OnRenew(object sender, RoutedEventArgs e)
        {
            OpenWeb("/renew");
        }

        private void OnAccount(object sender, RoutedEventArgs e)
        {
            OpenWeb("/account");
        }

        private void OnSupport(object sender, RoutedEventArgs e)
        {
            OpenWeb("/support");
        }

        private void OnDownload(object sender, RoutedEventArgs e)
        {
            OpenWeb("/downloads");
        }

        private void OpenWeb(string path)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(LicenseEnvironment.WebLink(path).AbsoluteUri);
                // Hands the address to the shell, which opens it in the default browser instead of
                // starting it as a program.
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch (Exception thrown) when (
                thrown is System.ComponentModel.Win32Exception
                || thrown is InvalidOperationException)
            {
                // When no browser could be started, the address is shown so the user can open it
                // by hand.
                ShowMessage("Could not open the default web browser. Address: "
                            + LicenseEnvironment.WebLink(path).AbsoluteUri, isError: true);
            }
        }
    }
}
