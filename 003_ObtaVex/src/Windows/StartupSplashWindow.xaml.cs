using System.Windows;

namespace ObtaVex.Windows;

/// <summary>
/// Startup splash window that also displays progress and status text.
/// </summary>
public partial class StartupSplashWindow : Window
{
    public StartupSplashWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sets status text under the splash progress bar. Safe to call from background threads.
    /// </summary>
    public void SetStatus(string? message)
    {
        // Off the UI thread this re-enters itself through a blocking Invoke, so the caller waits
        // until the text is set.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetStatus(message));
            return;
        }

        // A null or blank message restores the default text instead of clearing the line.
        StatusText.Text = string.IsNullOrWhiteSpace(message) ? "Working…" : message;
    }
}
