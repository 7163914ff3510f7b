/*
 * Checks for a release as soon as the window loads, and again on Check. A release is kept only
 * when UpdateProtocol accepts it for the installed version, and that enables Install. Install asks
 * the main window whether open work allows an update, downloads with progress, asks again, starts
 * the installer, then closes this window and the application. _busy guards against overlapping
 * operations, and _cancellation holds the token of the current one so closing the window can
 * cancel it.
 */
using System.ComponentModel;
using System.Windows;
using ObtaVex.Services.Updates;

namespace ObtaVex.Windows;

/// <summary>
/// Help → Check for Updates: checks the signed release feed, downloads and verifies the installer,
/// then hands over to the updater once the main window has no open work.
/// </summary>
public partial class ApplicationUpdateWindow : Window
{
    /// <summary>
    /// Created per window rather than passed in.
    /// </summary>
    private readonly ApplicationUpdateService _updateService = new();
    /// <summary>
    /// Replaced at the start of each check or download; Window_Closing cancels whichever one is
    /// current.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// _release and _envelope are set together, and only after EnsureCanInstall accepts the
    /// release; Install needs both.
    /// </summary>
    private UpdateRelease? _release;
    private string? _envelope;
    /// <summary>
    /// Guards against a second check or install starting while one is running, and is also read by
    /// SetBusy.
    /// </summary>
    private bool _busy;

    public ApplicationUpdateWindow()
    {
        InitializeComponent();
        InstalledVersionText.Text = "Installed version: " + ApplicationUpdateService.InstalledVersion;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e) => await CheckAsync();

    private async void Check_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    private async Task CheckAsync()
    {
        // A Check click while the load-time check is still running is simply ignored.
        if (_busy)
            return;

        SetBusy(true, "Checking for updates…");
        // Cleared first, so a failed or rejected check leaves Install disabled instead of keeping
        // an earlier release.
        _release = null;
        _envelope = null;
        AvailableVersionText.Text = string.Empty;
        NotesText.Text = string.Empty;
        DownloadProgress.Value = 0;
        try
        {
            _cancellation = new CancellationTokenSource();
            var (release, envelope) = await _updateService.CheckAsync(_cancellation.Token);
            AvailableVersionText.Text = "Available version: " + release.Version;
            NotesText.Text = release.Notes;
            try
            {
                // A rejected release throws InvalidOperationException; its message is shown, while
                // the version and notes stay visible.
                UpdateProtocol.EnsureCanInstall(release, ApplicationUpdateService.InstalledVersion);
                _release = release;
                _envelope = envelope;
                StatusText.Text = "A new version is available.";
            }
            catch (InvalidOperationException ex)
            {
                StatusText.Text = ex.Message;
            }
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Check cancelled.";
        }
        catch (Exception ex)
        {
            // Any other failure during the check ends up as a status message.
            StatusText.Text = "Could not check for updates: " + ex.Message;
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _release == null || _envelope == null)
            return;

        // Prefers the owner and falls back to the application's main window. When neither is a
        // MainWindow, the open-work check is skipped and the application is shut down directly.
        var mainWindow = Owner as MainWindow ?? Application.Current.MainWindow as MainWindow;
        if (mainWindow != null && !mainWindow.CanInstallApplicationUpdate(this))
            return;

        SetBusy(true, "Downloading update…");
        try
        {
            _cancellation = new CancellationTokenSource();
            // Progress created on the UI thread posts its callbacks back to that thread, so
            // updating the bar from it is allowed.
            var progress = new Progress<double>(percent => DownloadProgress.Value = percent);
            var session = await _updateService.DownloadAsync(_release, _envelope, progress, _cancellation.Token);

            // Work may have been opened while the download ran, so the check is repeated before
            // the updater is allowed to close the application.
            if (mainWindow != null && !mainWindow.CanInstallApplicationUpdate(this))
            {
                StatusText.Text = "The update is downloaded. Close open work and choose Download and install again.";
                // The downloaded session is not kept, so a second Install runs the download again.
                return;
            }

            StatusText.Text = "Starting the updater…";
            await _updateService.StartInstallerAsync(session, _cancellation.Token);
            _busy = false;
            // Close raises Window_Closing, which cancels the token, but the installer has already
            // been started by then.
            Close();
            if (mainWindow != null)
                mainWindow.CloseForApplicationUpdate();
            else
                Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Update cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Update failed: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including the early return after the repeated check, so the
            // buttons are re-enabled.
            SetBusy(false, null);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Closing while a check or download runs cancels it.
        _cancellation?.Cancel();
    }

    private void SetBusy(bool busy, string? status)
    {
        _busy = busy;
        if (status != null)
            StatusText.Text = status;
        CheckButton.IsEnabled = !busy;
        // Install is enabled only when idle and when a check has accepted a release.
        InstallButton.IsEnabled = !busy && _release != null;
    }
}
