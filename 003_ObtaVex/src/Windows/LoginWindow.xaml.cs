/*
 * Signs a user in by checking credentials through IUserAuthenticationService and, when a license
 * management service is registered, checking whether this user may log in on this machine. On
 * success it creates a session, stores it in the shared UserSessionContext, remembers the username
 * for this workstation and writes a login activity entry. Services are resolved from App.Services
 * in the constructor. Callers read LoginSucceeded, or the ShowDialog result, once the window
 * closes. Switch-user mode changes the title and hint and does not prefill the last username.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class LoginWindow : Window
{
    private readonly IUserAuthenticationService _authService;
    private readonly UserSessionContext _sessionContext;
    /// <summary>
    /// Prevents overlapping attempts: Enter and the button both call Login_Click, and a second
    /// press while an await is pending would otherwise start another sign-in.
    /// </summary>
    private bool _isLoggingIn;

    /// <summary>True when the user successfully logged in by this window.</summary>
    public bool LoginSucceeded { get; private set; }

    /// <summary>
    /// Opens in normal sign-in mode.
    /// </summary>
    public LoginWindow() : this(isSwitchUser: false) { }

    public LoginWindow(bool isSwitchUser)
    {
        InitializeComponent();
        AppBrandingService.ApplyWindowIcon(this);
        _authService   = App.Services.GetRequiredService<IUserAuthenticationService>();
        _sessionContext = App.Services.GetRequiredService<UserSessionContext>();

        if (isSwitchUser)
        {
            Title = "ObtaVex — Switch User";
            HintText.Text = "Enter the username and password for the user you want to switch to.";
        }
        else
        {
            var lastUser = LoginWorkstationPreferencesService.GetLastUsername();
            // Prefills the last saved username, and otherwise the fixed name "Vip".
            UsernameBox.Text = !string.IsNullOrWhiteSpace(lastUser) ? lastUser : "Vip";
            ShowDefaultAdminHintIfNeeded();
        }

        // Focuses the field again once the window has loaded, because focus set before the window
        // is shown may not stick; SelectAll lets typing replace the prefilled name.
        Loaded += (_, _) =>
        {
            UsernameBox.Focus();
            UsernameBox.SelectAll();
        };

        // Ensure focus works when shown via ShowDialog
        UsernameBox.Focus();
    }

    /// <summary>
    /// Replaces the hint with the first-time account list only when no users exist yet. It opens
    /// its own master database context, which is disposed at the end of the block. Any exception is
    /// ignored and the default hint stays.
    /// </summary>
    private void ShowDefaultAdminHintIfNeeded()
    {
        try
        {
            using var db = Data.MasterDbContextFactory.Create();
            if (!UserSeedService.AnyUsersExist(db))
            {
                HintText.Text =
                    "First-time login — Admin: admin / admin123 · Also: Vip / Vips321 · Manager: man / man123 · Operator: 001 / 001. Change passwords after signing in.";
            }
        }
        catch
        {
            // ignore — login still works if DB is unreachable
        }
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            "A forgotten password is reset by an administrator.\n\n" +
            "1. Sign in with an administrator account.\n" +
            "2. Open Utilities → User Management.\n" +
            "3. Select the user and click Reset Password.\n\n" +
            "Three wrong passwords lock that account for 15 minutes. Reset Password clears the lock. " +
            "Unlock does the same and keeps the current password.",
            "Forgot password", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Escape closes without setting DialogResult, so ShowDialog returns false and LoginSucceeded
    /// stays false.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Login_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            LoginSucceeded = false;
            Close();
            e.Handled = true;
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard; it is cleared in the finally block.
        if (_isLoggingIn) return;

        ErrorText.Text = string.Empty;

        var username = UsernameBox.Text?.Trim() ?? "";
        var password = PasswordBox.Password;

        // The username is trimmed, but the password is used exactly as typed; a password of only
        // whitespace is rejected.
        if (string.IsNullOrWhiteSpace(username))
        {
            ErrorText.Text = "Please enter your username.";
            UsernameBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            ErrorText.Text = "Please enter your password.";
            PasswordBox.Focus();
            return;
        }

        _isLoggingIn = true;
        LoginButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            var result = await _authService.AuthenticateAsync(username, password);

            // On failure only the password is cleared, and the username stays for a retry.
            if (!result.Success || result.User is null)
            {
                ErrorText.Text = result.Message ?? "Login failed.";
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            // Check licence limits
            var machineId = SoftwareLicenseService.GetMachineId();
            // GetService returns null when no license service is registered, and the login limit
            // check is then skipped.
            var licenseMgmt = App.Services.GetService<Services.Interfaces.ILicenseManagementService>();
            if (licenseMgmt is not null)
            {
                var (canLogin, limitMsg) = await licenseMgmt.CanUserLoginAsync(result.User.Id, machineId);
                if (!canLogin)
                {
                    ErrorText.Text = limitMsg;
                    PasswordBox.Clear();
                    PasswordBox.Focus();
                    return;
                }
            }

            // A session is created only after authentication and the license check both pass,
            // recording this machine's name and id.
            var sessionId = await _authService.CreateSessionAsync(
                result.User.Id, Environment.MachineName, machineId, "127.0.0.1");

            // The shared session is set before the username is saved and the activity is logged,
            // so anything that reads UserSessionContext later sees the new user.
            _sessionContext.SetSession(result.User, sessionId);
            LoginWorkstationPreferencesService.SaveLastUsername(result.User.Username);
            UserActivityLogWriter.Write(
                "Login",
                userId: result.User.Id,
                username: result.User.Username,
                description: "Logged in");

            LoginSucceeded = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Errors from authentication, the license check or session creation are shown inline,
            // and the entered password is kept.
            ErrorText.Text = $"Login error: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the early returns after an await, so the button and
            // cursor are always restored.
            _isLoggingIn = false;
            LoginButton.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }
    }
}
