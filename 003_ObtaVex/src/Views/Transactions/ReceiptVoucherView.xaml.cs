/*
 * Records a receipt from a party: it checks the input, builds a ReceiptDto and passes it to the
 * transaction engine, which returns the voucher number. The transaction and report engines are
 * resolved once in the constructor. If resolving throws, they stay null, so saving reports the
 * missing engine and the party lookup does nothing. Leaving the party id box fetches an
 * outstanding report to show the party's name and balance, and editing the amount or discount
 * recomputes the net shown. A successful save resets the form; a failure shows the whole exception
 * chain and appends it to a log file.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Views.Transactions;

public partial class ReceiptVoucherView : UserControl
{
    private readonly ITransactionEngine? _transactionEngine;
    private readonly IReportEngine? _reportEngine;

    public ReceiptVoucherView()
    {
        InitializeComponent();
        try
        {
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            _reportEngine = App.Services.GetRequiredService<IReportEngine>();
        }
        catch (Exception) { /* Services not available */ }

        VoucherDatePicker.SelectedDate = DateTime.Today;
        VoucherNoTextBox.Text = "(Auto)";
    }

    private void Amount_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateNet();
    }

    private void RecalculateNet()
    {
        // TextChanged can fire while InitializeComponent is still creating controls, so any
        // control not yet assigned stops the recalculation.
        if (NetAmountText == null || AmountTextBox == null || DiscountTextBox == null) return;
        // Text that does not parse counts as zero: an amount of 1000 with discount 50 gives a net
        // of 950, an unparseable discount gives 1000, and a discount above the amount gives a
        // negative net.
        decimal.TryParse(AmountTextBox.Text.Trim(), out var amount);
        decimal.TryParse(DiscountTextBox.Text.Trim(), out var discount);
        var net = amount - discount;
        NetAmountText.Text = $"₹ {net:N2}";
    }

    private async void PartyId_LostFocus(object sender, RoutedEventArgs e)
    {
        // A non-numeric, zero or negative id clears the party name and hides the outstanding
        // panel.
        if (!int.TryParse(PartyIdTextBox.Text.Trim(), out var partyId) || partyId <= 0)
        {
            PartyNameText.Text = "";
            OutstandingPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            if (_reportEngine != null)
            {
                // The report covers the five years up to today; its first entry supplies the party
                // name and its total supplies the balance.
                var filter = new ReportFilter { PartyId = partyId, FromDate = DateTime.Today.AddYears(-5), ToDate = DateTime.Today };
                var report = await _reportEngine.GenerateOutstanding(filter);
                if (report.Entries.Count > 0)
                {
                    PartyNameText.Text = report.Entries[0].PartyName;
                    OutstandingText.Text = $"Outstanding: ₹ {report.TotalOutstanding:N2}";
                    OutstandingPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    // With no entries the party is shown by id, with a note that nothing is
                    // outstanding.
                    PartyNameText.Text = $"Party #{partyId}";
                    OutstandingText.Text = "No outstanding balance.";
                    OutstandingPanel.Visibility = Visibility.Visible;
                }
            }
        }
        catch (Exception) { PartyNameText.Text = $"Party #{partyId}"; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_transactionEngine == null)
        {
            MessageBox.Show("Transaction engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Party id and amount must both be positive numbers; a failed check shows a warning and
        // nothing is saved.
        if (!int.TryParse(PartyIdTextBox.Text.Trim(), out var partyId) || partyId <= 0)
        {
            MessageBox.Show("Please enter a valid Party ID.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!decimal.TryParse(AmountTextBox.Text.Trim(), out var amount) || amount <= 0)
        {
            MessageBox.Show("Please enter a valid amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The discount gets no check of its own, and text that does not parse is sent as 0.
        decimal.TryParse(DiscountTextBox.Text.Trim(), out var discount);
        var mode = GetSelectedMode();

        try
        {
            // VoucherDate falls back to today when the picker has been cleared.
            var dto = new ReceiptDto
            {
                VoucherDate = VoucherDatePicker.SelectedDate ?? DateTime.Today,
                PartyId = partyId,
                Amount = amount,
                DiscountAllowed = discount,
                Narration = NarrationTextBox.Text.Trim(),
                Mode = mode
            };

            var result = await _transactionEngine.SaveReceipt(dto);
            MessageBox.Show($"Receipt saved successfully!\n\nVoucher No: {result.VoucherNo}",
                "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            // The form is cleared only after the engine returns, so an exception leaves the
            // entered values in place for another try.
            ClearForm();
        }
        catch (Exception ex)
        {
            var detail = BuildFullExceptionMessage(ex);
            MessageBox.Show($"Failed to save receipt:\n\n{detail}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            try
            {
                // The log file sits three directories above the application's base directory; any
                // error while writing it is ignored, so the dialog stays the only report.
                var logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "error.log");
                System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] RECEIPT SAVE ERROR:\n{ex}\n\n");
            }
            catch { }
        }
    }

    private static string BuildFullExceptionMessage(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(ex.Message);
        var inner = ex.InnerException;
        int depth = 0;
        // Walks at most five inner exceptions, numbered 1 to 5; only the outer exception's stack
        // trace is added.
        while (inner != null && depth < 5)
        {
            sb.AppendLine($"\n--- Inner Exception [{depth + 1}] ---");
            sb.AppendLine(inner.Message);
            inner = inner.InnerException;
            depth++;
        }
        sb.AppendLine("\n--- Stack Trace ---");
        sb.AppendLine(ex.StackTrace);
        return sb.ToString();
    }

    private PaymentMode GetSelectedMode()
    {
        // Matches on the selected ComboBoxItem's content text; no selection, or any text other
        // than the three listed, gives Cash.
        var selected = (ModeComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
        return selected switch
        {
            "Cheque" => PaymentMode.Cheque,
            "NEFT" => PaymentMode.NEFT,
            "UPI" => PaymentMode.UPI,
            _ => PaymentMode.Cash,
        };
    }

    private void ClearForm()
    {
        VoucherNoTextBox.Text = "(Auto)";
        VoucherDatePicker.SelectedDate = DateTime.Today;
        PartyIdTextBox.Text = "";
        PartyNameText.Text = "";
        AmountTextBox.Text = "";
        // The discount resets to "0" rather than empty, so the next receipt starts with no
        // discount.
        DiscountTextBox.Text = "0";
        NarrationTextBox.Text = "";
        ModeComboBox.SelectedIndex = 0;
        NetAmountText.Text = "";
        OutstandingPanel.Visibility = Visibility.Collapsed;
    }
}
