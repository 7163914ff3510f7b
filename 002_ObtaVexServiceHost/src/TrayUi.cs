/*
 * Runs tray menu actions later on a dispatcher and reports their failures through a simple modal
 * message dialog built in ShowInfo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObtaVex.ServiceHost;

internal static class TrayUi
{
    public static void ShowAfterMenu(Dispatcher dispatcher, Action action)
    {
        // Queued at ApplicationIdle priority and then delayed 250 ms so the context menu has time
        // to close before the action runs; the async lambda catches its own exceptions because
        // nothing awaits it.
        dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
        {
            try
            {
                await Task.Delay(250);
                await dispatcher.InvokeAsync(action);
            }
            catch (Exception ex)
            {
                try
                {
                    // If showing the error dialog itself fails, the exception is dropped so
                    // nothing escapes the fire-and-forget lambda.
                    ShowInfo("ServiceHost", ex.Message, isError: true);
                }
                catch
                {
                    // ignore
                }
            }
        }));
    }

    /// <summary>
    /// Blocks in a modal loop until OK or the close box dismisses the dialog, so it must be called
    /// on a UI thread.
    /// </summary>
    public static void ShowInfo(string title, string message, bool isError = false)
    {
        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16),
            FontSize = 13
        };

        var ok = new Button
        {
            Content = "OK",
            Width = 88,
            Height = 32,
            Margin = new Thickness(0, 0, 16, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
            IsDefault = true
        };

        // Docking OK to the bottom before adding the text lets the text, as the last child, fill
        // the remaining space.
        var panel = new DockPanel();
        DockPanel.SetDock(ok, Dock.Bottom);
        panel.Children.Add(ok);
        panel.Children.Add(text);

        var window = new Window
        {
            Title = title,
            Content = panel,
            Width = 460,
            Height = 280,
            MinWidth = 360,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
            Topmost = true,
            ResizeMode = ResizeMode.CanResizeWithGrip
        };

        ok.Click += (_, _) => window.Close();
        window.Loaded += (_, _) =>
        {
            window.Activate();
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
            ok.Focus();
        };

        window.ShowDialog();
    }
}
