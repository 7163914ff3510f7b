/*
 * Builds a window in code that shows the Baileys gateway state, a pairing QR code and a grid of
 * WhatsApp delivery jobs. Its buttons connect Meta, link or unlink Baileys, and refresh. Every
 * gateway call goes through RefreshAsync, where a busy flag keeps calls one at a time and a
 * cancellation source stops work once the window closes. Linking starts a four-second poll that
 * ends on connection, on disconnect, or after 45 ticks (about three minutes).
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObtaVex.MobileContracts;
using ObtaVex.Services.Reporting;
using QRCoder;

namespace ObtaVex.Windows
{
    public sealed class WhatsAppDeliveryWindow : Window
    {
        private readonly IMetaWhatsAppApiClient _api;
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,8) };
        private readonly Image _qr = new() { Width = 240, Height = 240, Visibility = Visibility.Collapsed };
        private readonly DataGrid _jobs = new() { IsReadOnly = true, AutoGenerateColumns = false, MinHeight = 200 };
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// This is cancelled on close. Its token aborts API calls in flight, and RefreshAsync
        /// checks it so that nothing writes to the window afterwards.
        /// </summary>
        private readonly CancellationTokenSource _closed = new();
        private bool _busy;
        private string? _lastQr;
        private int _pollCount;
        public WhatsAppDeliveryWindow(IMetaWhatsAppApiClient? api = null)
        {
            _api = api ?? new MetaWhatsAppApiClient();
            Title = "WhatsApp connection & delivery status";
            Width = 980; Height = 740; MinWidth = 760; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new DockPanel { Margin = new Thickness(18) };
            var top = new StackPanel();
            top.Children.Add(new TextBlock { Text = "Baileys is an optional experiment. Vendor pilot access is required. Link a shop account using WhatsApp → Linked devices. Meta remains the default provider.", TextWrapping = TextWrapping.Wrap });
            var actions = new WrapPanel { Margin = new Thickness(0,10,0,0) };
            AddButton(actions, "Connect Meta", () => { new ConnectWhatsAppWindow(_api) { Owner = this }.ShowDialog(); return Task.CompletedTask; });
            AddButton(actions, "Link Baileys (QR)", () => RefreshAsync("connect"));
            AddButton(actions, "Disconnect Baileys", async () => { if (MessageBox.Show(this, "Unlink this shop's experimental WhatsApp session?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) await RefreshAsync("disconnect"); });
            AddButton(actions, "Refresh delivery status", () => RefreshAsync("status"));
            top.Children.Add(actions);
            top.Children.Add(_status);
            top.Children.Add(_qr);
            top.Children.Add(new TextBlock { Text = "Queued = awaiting dispatch. Accepted = provider accepted, not proof of delivery. Unknown / NeedsReview = check the recipient chat before choosing Manual in ServiceHost and resending the original bill. No automatic retry occurs after an uncertain send.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,10,0,10) });
            DockPanel.SetDock(top, Dock.Top); panel.Children.Add(top);
            // Each tuple holds a header, a property path on WhatsAppDeliveryStatus and a fixed
            // width. nameof keeps the bindings in step with renamed properties.
            foreach (var column in new[] { ("Created (UTC)", nameof(WhatsAppDeliveryStatus.CreatedUtc), 145), ("Provider", nameof(WhatsAppDeliveryStatus.Provider), 80), ("State", nameof(WhatsAppDeliveryStatus.State), 90), ("Recipient", nameof(WhatsAppDeliveryStatus.ToPhone), 115), ("File", nameof(WhatsAppDeliveryStatus.FileName), 140), ("Detail", nameof(WhatsAppDeliveryStatus.Detail), 280), ("Delivery ID", nameof(WhatsAppDeliveryStatus.DeliveryId), 260) })
                _jobs.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new System.Windows.Data.Binding(column.Item2), Width = column.Item3 });
            panel.Children.Add(_jobs);
            Content = panel;
            Loaded += async (_, _) => await RefreshAsync("status");
            // The count is checked before refreshing, so the 45th tick still polls once. After
            // that the timer stays stopped until a new connect resets the count.
            _timer.Tick += async (_, _) => { if (++_pollCount >= 45) _timer.Stop(); await RefreshAsync("status", loadJobs: false); };
            Closed += (_, _) => { _timer.Stop(); _closed.Cancel(); _qr.Source = null; };
        }
        private static void AddButton(Panel panel, string label, Func<Task> action)
        {
            var button = new Button { Content = label, Margin = new Thickness(0,0,8,0), Padding = new Thickness(10,6,10,6) };
            // The button stays disabled for the whole awaited action, so it cannot be clicked
            // again meanwhile. The finally block re-enables it even when the action throws.
            button.Click += async (_, _) => { button.IsEnabled = false; try { await action(); } finally { button.IsEnabled = true; } };
            panel.Children.Add(button);
        }
        private async Task RefreshAsync(string operation, bool loadJobs = true)
        {
            // A call made while another is running returns at once without queuing, so a click
            // during a timer refresh does nothing.
            if (_busy || _closed.IsCancellationRequested) return;
            _busy = true;
            try
            {
                var gateway = await _api.GatewayAsync(operation, _closed.Token);
                // The window may have closed during the await, and returning here keeps the code
                // from writing to its controls.
                if (_closed.IsCancellationRequested) return;
                _status.Text = $"Baileys: {gateway.State} {gateway.DisplayPhone} — {gateway.Message}";
                // This also handles a null code: a gateway that stops sending one clears and hides
                // the previous image.
                if (_lastQr != gateway.QrCode)
                {
                    _lastQr = gateway.QrCode; _qr.Source = null; _qr.Visibility = Visibility.Collapsed;
                    if (!string.IsNullOrWhiteSpace(gateway.QrCode))
                    {
                        using var generator = new QRCodeGenerator();
                        using var data = generator.CreateQrCode(gateway.QrCode, QRCodeGenerator.ECCLevel.M);
                        using var code = new PngByteQRCode(data); using var stream = new MemoryStream(code.GetGraphic(6));
                        // OnLoad reads the whole stream during EndInit, so the stream can be
                        // disposed when the block ends. Freeze makes the bitmap immutable.
                        var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
                        _qr.Source = bitmap; _qr.Visibility = Visibility.Visible;
                    }
                }
                // Connect restarts polling from zero. Because the stop check comes next, an
                // already connected gateway stops the timer straight away.
                if (operation == "connect") { _pollCount = 0; _timer.Start(); }
                if (gateway.IsConnected || operation == "disconnect") _timer.Stop();
                // Timer ticks skip this, so the job grid reloads only on window load and on button
                // presses.
                if (loadJobs) _jobs.ItemsSource = await _api.GetDeliveriesAsync(_closed.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { _status.Text += " Delivery status unavailable. Check API configuration and connectivity."; }
            finally { _busy = false; }
        }
    }
}
