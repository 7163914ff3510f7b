/*
 * Collects how a retail sale's net total is split across payment modes, as a modal dialog. The
 * constructor normalizes the configured payment slots, fills default ledgers and loads them into
 * the payment panel. If no lines load, it rebuilds the default slots with Online/UPI, Card and
 * Bank switched off, then overlays any existing document amounts. OK, F10 and the panel's
 * navigation completion all go through one validation step that fills PaymentLines and closes with
 * a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class RetailPaymentCaptureWindow : Window
    {
        /// <summary>
        /// Stays an empty list unless TryAccept passes validation, so a cancelled dialog leaves no
        /// lines here.
        /// </summary>
        public List<RetailPaymentLineDto> PaymentLines { get; private set; } = new();

        public RetailPaymentCaptureWindow(
            TransactionEntrySettings settings,
            decimal netTotal,
            IList<RetailPaymentLineDto>? existingLines = null)
        {
            InitializeComponent();

            NetTotalText.Text = netTotal.ToString("N2");

            int? cashLedger = null;
            // Any failure to resolve the cash ledger is swallowed, leaving cashLedger null for the
            // default-ledger step.
            try { cashLedger = App.Services.GetRequiredService<ISystemLedgerAccountService>().GetPartyId(Models.Enums.SystemLedgerRole.CashAccount); }
            catch { }

            // Always fill General Ledger rows for cash / bank slots.
            var slots = RetailPaymentAllocationHelper.NormalizeSlots(settings.RetailPaymentSlots);
            RetailPaymentAllocationHelper.ApplyDefaultLedgers(slots, cashLedger, null);
            settings.RetailPaymentSlots = slots;

            PaymentPanel.LoadFromSettings(settings, netTotal);

            // A slot configuration that yields no lines would leave nothing to allocate against.
            if (!PaymentPanel.HasLines)
            {
                settings.RetailPaymentModesEnabled = true;
                settings.RetailPaymentSlots = RetailPaymentAllocationHelper.NormalizeSlots(null);
                RetailPaymentAllocationHelper.ApplyDefaultLedgers(settings.RetailPaymentSlots, cashLedger, null);
                foreach (var slot in settings.RetailPaymentSlots)
                {
                    if (string.Equals(slot.Label, "Online/UPI", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(slot.Label, "Card", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(slot.Label, "Bank", System.StringComparison.OrdinalIgnoreCase))
                    {
                        slot.IsActive = false;
                    }
                }

                PaymentPanel.LoadFromSettings(settings, netTotal);
            }

            // Document amounts override the loaded defaults only when at least one existing line
            // is given.
            if (existingLines != null && existingLines.Count > 0)
            {
                PaymentPanel.ApplyDocumentAmounts(existingLines, netTotal);
            }

            PaymentPanel.NavigationCompleted += () => TryAccept();

            Loaded += (_, _) =>
            {
                // Queued at Input priority, so it runs after the pending layout and render work
                // that has a higher priority.
                Dispatcher.BeginInvoke(() => PaymentPanel.FocusFirstAmount(),
                    System.Windows.Threading.DispatcherPriority.Input);
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => TryAccept();

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
                TryAccept();
            }
        }

        private void TryAccept()
        {
            // Strips thousands separators from the displayed text, so "1,250.00" becomes 1250.00.
            // Text that fails to parse gives 0.
            decimal.TryParse(NetTotalText.Text?.Replace(",", ""), out var net);
            PaymentPanel.SyncNetTotal(net, resetToCashFirst: false);

            if (!PaymentPanel.TryValidate(out var error))
            {
                MessageBox.Show(error ?? "Invalid payment allocation.", "Payment",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // The dialog stays open on invalid input.
                PaymentPanel.FocusFirstAmount();
                return;
            }

            // Lines are captured before DialogResult is set, because setting DialogResult on a
            // modal window closes it.
            PaymentLines = PaymentPanel.ToDto();
            DialogResult = true;
            Close();
        }
    }
}
