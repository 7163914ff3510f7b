/*
 * Builds, entirely in code, a window that connects a shop's WhatsApp Business number through Meta
 * Embedded Signup and shows whether it is connected. Status is read when the window loads and when
 * Refresh is clicked. Connect asks the API client for a signup URL, opens it in the browser and
 * starts a three-second timer that keeps re-reading status. A status read that reports a
 * connection stops the timer, and closing the window stops it too. Both the status read and
 * Connect first check CanReachApi, because no call can be made until the sync credentials are
 * configured.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Reporting;

#pragma warning disable CS8632

namespace ObtaVex.Windows;

public sealed class ConnectWhatsAppWindow : Window
{
    private readonly IMetaWhatsAppApiClient _api;
    private readonly TextBlock _statusText;
    private readonly TextBlock _detailText;
    private readonly Button _connectButton;
    /// <summary>
    /// Null whenever no polling is running. StartPoll and StopPoll make sure at most one timer
    /// exists.
    /// </summary>
    private DispatcherTimer? _pollTimer;

    public ConnectWhatsAppWindow(IMetaWhatsAppApiClient? api = null)
    {
        // A client passed by the caller is used if given. Otherwise the registered one is
        // resolved, and GetRequiredService throws if none is registered.
        _api = api ?? App.Services.GetRequiredService<IMetaWhatsAppApiClient>();

        Title = "Connect WhatsApp (Meta)";
        Width = 560;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        _detailText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray };
        _connectButton = new Button
        {
            Content = "Connect WhatsApp…",
            Width = 150,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(8, 4, 8, 4)
        };

        var refresh = new Button
        {
            Content = "Refresh status",
            Width = 120,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(8, 4, 8, 4)
        };
        // The Refresh button runs the same status read that the timer uses.
        refresh.Click += async (_, _) => await RefreshStatusAsync();

        _connectButton.Click += async (_, _) => await ConnectAsync();

        var close = new Button { Content = "Close", Width = 80, Padding = new Thickness(8, 4, 8, 4), IsCancel = true };
        close.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        // The buttons are docked to the bottom and added before the instructions, so the
        // DockPanel's last-child fill gives the instructions the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Children.Add(refresh);
        buttons.Children.Add(_connectButton);
        buttons.Children.Add(close);

        var instructions = new StackPanel();
        instructions.Children.Add(new TextBlock
        {
            Text = "Connect this shop’s WhatsApp Business number via Meta Embedded Signup. " +
                   "The client logs in with their Facebook / Meta Business — not the IXLENO TECHNOLOGIES login.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        instructions.Children.Add(new TextBlock
        {
            Text = "If Meta offers WhatsApp Business App coexistence, choose the existing Business App number. " +
                   "The firm can keep using that app while ObtaVex sends approved Utility templates through Cloud API.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkSlateBlue,
            Margin = new Thickness(0, 0, 0, 8)
        });
        instructions.Children.Add(new TextBlock
        {
            Text = "Requires ServiceHost → Mobile Sync: API endpoint, ClientCode, sync username/password (same as mobile sync).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 0, 0, 8)
        });
        instructions.Children.Add(_statusText);
        instructions.Children.Add(_detailText);

        var root = new DockPanel { Margin = new Thickness(16) };
        root.Children.Add(buttons);
        root.Children.Add(instructions);
        Content = root;

        // Status is read once the window has loaded. Closed stops any polling so the timer does
        // not keep updating a closed window.
        Loaded += async (_, _) => await RefreshStatusAsync();
        Closed += (_, _) => StopPoll();
    }

    /// <summary>
    /// Shows one of four states: not configured (red), read failure (red, with the API message),
    /// connected (green, with details) or not connected (orange, with the last error or a hint).
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        if (!_api.CanReachApi)
        {
            _statusText.Text = "Not ready — configure Mobile Sync API credentials in ServiceHost first.";
            _statusText.Foreground = Brushes.DarkRed;
            _detailText.Text = string.Empty;
            return;
        }

        _statusText.Text = "Checking…";
        // ConfigureAwait(true) resumes on the UI thread, which the TextBlock updates below need.
        var status = await _api.GetConnectionAsync().ConfigureAwait(true);
        // A failed read does not stop polling, so while signup is pending the timer keeps retrying
        // every three seconds.
        if (!status.Success)
        {
            _statusText.Text = status.Message ?? "Could not read connection status.";
            _statusText.Foreground = Brushes.DarkRed;
            _detailText.Text = string.Empty;
            return;
        }

        if (status.IsConnected)
        {
            // Polling ends at the first status that reports a connection.
            StopPoll();
            _statusText.Text = status.IsSharedSender
                ? "IXLENO TECHNOLOGIES sender connected — no shop signup needed"
                : "Connected";
            // A shared sender needs no per-shop signup, so Connect is disabled in that case. A
            // shop-owned connection leaves it enabled.
            _connectButton.IsEnabled = !status.IsSharedSender;
            _statusText.Foreground = Brushes.DarkGreen;
            _detailText.Text =
                $"Client: {status.ClientCode}\n" +
                $"Phone: {status.DisplayPhone ?? status.PhoneNumberId}\n" +
                $"WABA: {status.WabaId}\n" +
                $"Connected: {status.ConnectedUtc:yyyy-MM-dd HH:mm} UTC";
        }
        else
        {
            _connectButton.IsEnabled = true;
            _statusText.Text = "Not connected";
            _statusText.Foreground = Brushes.DarkOrange;
            // The most specific text available is shown: the last error first, then the message,
            // then a fixed hint.
            _detailText.Text = status.LastError ?? status.Message ?? "Click Connect WhatsApp to open Meta signup.";
        }
    }

    private async Task ConnectAsync()
    {
        if (!_api.CanReachApi)
        {
            System.Windows.MessageBox.Show(
                "Configure ServiceHost → Mobile Sync (Endpoint URL, ClientCode, username, password) first.\n" +
                "That ClientCode must exist as a tenant on ObtaVex.Api.",
                Title,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var start = await _api.StartEmbeddedSignupAsync().ConfigureAwait(true);
        // A successful response with a blank URL counts as a failure, because there is nothing to
        // open.
        if (!start.Success || string.IsNullOrWhiteSpace(start.SignupUrl))
        {
            System.Windows.MessageBox.Show(
                start.Message ?? "Could not start Embedded Signup.",
                Title,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return;
        }

        // The browser does not report back, so completion is detected only by the status polling
        // started below.
        MetaWhatsAppApiClient.OpenUrl(start.SignupUrl);
        _statusText.Text = "Browser opened — complete Meta signup, then wait…";
        _statusText.Foreground = Brushes.SteelBlue;
        StartPoll();
    }

    private void StartPoll()
    {
        // Stopping first means a second Connect click replaces the existing timer instead of
        // adding another one.
        StopPoll();
        // At a three-second interval, this makes about twenty status calls per minute until the
        // number is connected or the window closes.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += async (_, _) => await RefreshStatusAsync();
        _pollTimer.Start();
    }

    private void StopPoll()
    {
        // Calls made after the timer is gone do nothing.
        if (_pollTimer is null)
        {
            return;
        }

        _pollTimer.Stop();
        _pollTimer = null;
    }
}
