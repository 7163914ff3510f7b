/*
 * Shows the current license state, the active login seats and the delivery usage, and lets the
 * user activate a license online with a client code and activation key. RefreshAsync is the single
 * place that reloads _status and rebuilds the display; activation, online re-check, the hidden
 * extension shortcut and Continue all call it and then read _status to decide what to do next.
 * RequireValidLicense switches the window between a gate, where Continue stays disabled until the
 * license is valid and Exit is shown, and a plain viewer whose Continue button reads "Close".
 * Continue and a successful activation in gate mode close the window with DialogResult true, and
 * Exit closes it with false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class LicenseActivationWindow : Window
    {
        private readonly ILicenseManagementService _licenses;
        /// <summary>
        /// Starts as a new instance so LicenseIsValid and the click handlers have an object to read
        /// before the first refresh finishes.
        /// </summary>
        private LicenseStatus _status = new();
        /// <summary>
        /// Keeps a second shortcut press from starting another extension request while one is still
        /// pending.
        /// </summary>
        private bool _secretExtendBusy;

        /// <summary>
        /// Read by the Loaded handler, RefreshAsync and the click handlers, so it must be set
        /// before the window loads.
        /// </summary>
        public bool RequireValidLicense { get; set; }
        public bool LicenseIsValid => _status.IsValid;

        public LicenseActivationWindow()
        {
            InitializeComponent();
            _licenses = App.Services.GetRequiredService<ILicenseManagementService>();
            MachineIdText.Text = _licenses.GetMachineId();
            // The button setup waits for Loaded so that a RequireValidLicense value set after
            // construction is honoured.
            Loaded += async (_, _) =>
            {
                if (RequireValidLicense)
                {
                    ContinueButton.Content = "Continue";
                    ExitButton.Visibility = Visibility.Visible;
                }
                else
                {
                    ContinueButton.Content = "Close";
                    ExitButton.Visibility = Visibility.Collapsed;
                }
                await RefreshAsync();
            };
        }

        /// <summary>Ctrl+Alt+Shift+X</summary>
        private async void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Masks the modifiers down to Ctrl, Alt and Shift and requires all three, so
            // Ctrl+Shift+X is ignored, while Ctrl+Alt+Shift+X with the Windows key also held still
            // passes.
            if (e.Key != System.Windows.Input.Key.X || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift)) != (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift))
                return;

            // Marks the key handled before the busy check, so a repeat press during a pending
            // request is still swallowed.
            e.Handled = true;
            if (_secretExtendBusy)
                return;

            _secretExtendBusy = true;
            try
            {
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkBlue;
                ActionStatusText.Text = "…";
                // The middle value of the result is discarded; only the success flag and the
                // message are shown.
                var (ok, _, msg) = await _licenses.ApplyVendorSecretExtensionAsync();
                ActionStatusText.Foreground = ok ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkRed;
                ActionStatusText.Text = msg;
                // Reloads _status so a changed expiry appears at once.
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
                ActionStatusText.Text = ex.Message;
            }
            finally
            {
                // Cleared in finally so that a failed request does not block the shortcut for
                // good.
                _secretExtendBusy = false;
            }
        }

        private async Task RefreshAsync()
        {
            try
            {
                _status = await _licenses.GetLicenseStatusAsync();
                // Precedence is grace period, then trial, then licensed; any invalid status shows
                // "Not licensed / expired".
                StatusText.Text = _status.IsValid
                    ? _status.IsInGracePeriod ? "Grace period" : _status.IsTrial ? "Trial" : "Licensed"
                    : "Not licensed / expired";
                // Orange marks only the grace period; trial and full licenses both show green.
                StatusText.Foreground = _status.IsValid
                    ? _status.IsInGracePeriod ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.DarkGreen
                    : System.Windows.Media.Brushes.DarkRed;
                // Expiry, client code, client name and last online check appear only when they
                // have a value; message, days remaining and machine always appear.
                DetailText.Text =
                    _status.Message + "\n" +
                    (_status.ExpiresOn.HasValue ? $"Expires on: {_status.ExpiresOn:dd-MMM-yyyy}\n" : "") +
                    $"Days remaining: {_status.DaysRemaining}\n" +
                    $"Machine: {_status.MachineId}\n" +
                    (string.IsNullOrWhiteSpace(_status.ClientCode) ? "" : $"Client code: {_status.ClientCode}\n") +
                    (string.IsNullOrWhiteSpace(_status.ClientName) ? "" : $"Client: {_status.ClientName}\n") +
                    (_status.LastValidatedOnline.HasValue ? $"Last VPS check: {_status.LastValidatedOnline:dd-MMM-yyyy HH:mm}" : "");

                // The warning replaces the action text only when flagged; otherwise the last
                // activation or check message stays visible.
                if (_status.NeedsExpiryWarning)
                {
                    ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkOrange;
                    ActionStatusText.Text =
                        $"Warning: license expires on {_status.ExpiresOn:dd-MMM-yyyy} — {_status.DaysRemaining} day(s) remaining.";
                }

                // Fills the client code only into an empty box, so text the user has typed is
                // never overwritten.
                if (!string.IsNullOrWhiteSpace(_status.ClientCode) && string.IsNullOrWhiteSpace(ClientCodeText.Text))
                    ClientCodeText.Text = _status.ClientCode;

                var sessions = await _licenses.GetActiveLoginSessionsAsync();
                // For example, 3 active sessions on a license with MaxConcurrentUsers of 5 reads
                // "Currently logged in: 3 / 5 seats".
                SeatsSummaryText.Text =
                    $"Currently logged in: {sessions.Count} / {_status.MaxConcurrentUsers} seats " +
                    $"(MaxConcurrentUsers on this shop license).";
                SessionsGrid.ItemsSource = sessions;

                UsageGrid.ItemsSource = await _licenses.GetDeliveryUsageAsync();
                // In viewer mode Continue is always enabled; in gate mode only when the license is
                // valid.
                ContinueButton.IsEnabled = !RequireValidLicense || _status.IsValid;
            }
            catch (Exception ex)
            {
                // Any failure, whether in the status, session or usage call, disables Continue
                // whatever the mode, even though _status may already have been updated.
                StatusText.Text = "License check failed";
                DetailText.Text = ex.Message;
                ContinueButton.IsEnabled = false;
                ActionStatusText.Text = ex.Message;
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
            }
        }

        /// <summary>
        /// Thin async void wrapper; the work sits in a Task method so Continue_Click can await it.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e) => await RunActivateAsync();

        private async Task RunActivateAsync()
        {
            // Null text becomes empty before trimming, so the whitespace check below covers both.
            var clientCode = ClientCodeText.Text?.Trim() ?? string.Empty;
            var activationKey = ActivationKeyText.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(clientCode) || string.IsNullOrWhiteSpace(activationKey))
            {
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
                ActionStatusText.Text = "Enter both Client code and Activation key, then click Activate license.";
                MessageBox.Show(
                    ActionStatusText.Text,
                    "Activate",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Both buttons stay disabled while the server request runs, so activation cannot
                // be sent twice.
                ActivateButton.IsEnabled = false;
                ContinueButton.IsEnabled = false;
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkBlue;
                ActionStatusText.Text = "Contacting license server…";

                var (ok, msg) = await _licenses.ActivateOnlineAsync(clientCode, activationKey);
                ActionStatusText.Foreground = ok ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkRed;
                ActionStatusText.Text = msg;

                MessageBox.Show(
                    msg,
                    "Activate",
                    MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

                // Refreshes before the check below because the decision reads the newly loaded
                // _status, not just the server reply.
                await RefreshAsync();

                // Closes on its own only in gate mode; in viewer mode the window stays open to
                // show the new status.
                if (ok && _status.IsValid && RequireValidLicense)
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
                ActionStatusText.Text = ex.Message;
                MessageBox.Show(ex.Message, "Activate", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ActivateButton.IsEnabled = true;
                // Re-enables Continue by the same rule as RefreshAsync, using whatever _status is
                // now.
                ContinueButton.IsEnabled = !RequireValidLicense || _status.IsValid;
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fetches a fresh status rather than reading _status, so the choice below reflects
                // the stored license.
                var current = await _licenses.GetLicenseStatusAsync();
                // Online validation runs only for online-activated licenses that have a client
                // code; otherwise only the local refresh below runs.
                if (current.IsOnlineActivation && !string.IsNullOrWhiteSpace(current.ClientCode))
                {
                    ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkBlue;
                    ActionStatusText.Text = "Checking license…";
                    var (ok, msg) = await _licenses.ValidateOnlineAsync();
                    ActionStatusText.Foreground = ok ? System.Windows.Media.Brushes.DarkGreen : System.Windows.Media.Brushes.DarkRed;
                    ActionStatusText.Text = msg;
                }
            }
            catch (Exception ex)
            {
                ActionStatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
                ActionStatusText.Text = ex.Message;
            }

            // Sits outside the try, so the display is rebuilt even after a failed online check.
            await RefreshAsync();
        }

        private async void Continue_Click(object sender, RoutedEventArgs e)
        {
            var clientCode = ClientCodeText.Text?.Trim() ?? string.Empty;
            var activationKey = ActivationKeyText.Text?.Trim() ?? string.Empty;

            // Auto-activate if both code + key are entered but typed activation wasn't clicked.
            var sameOnlineLicense = _status.IsOnlineActivation &&
                                    !_status.IsTrial &&
                                    string.Equals(_status.ClientCode, clientCode, StringComparison.OrdinalIgnoreCase);

            // New or changed client: check via VPS even when a previous license is active.
            if (!string.IsNullOrWhiteSpace(clientCode) &&
                !string.IsNullOrWhiteSpace(activationKey) &&
                !sameOnlineLicense)
            {
                // Stops if activation left the license invalid or still on trial; the activation
                // result is already shown to the user.
                await RunActivateAsync();
                if (!_status.IsValid || _status.IsTrial)
                    return;
            }

            // In gate mode an invalid license keeps the window open with a reminder.
            if (RequireValidLicense && !_status.IsValid)
            {
                MessageBox.Show(
                    "Click Activate license after entering Client code + Activation key before continuing.",
                    "License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // False lets the caller tell a cancelled dialog apart from a successful Continue.
            DialogResult = false;
            Close();
        }
    }
}
