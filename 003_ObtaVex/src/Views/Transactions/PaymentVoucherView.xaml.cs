/*
 * Code-behind for a payment voucher form. It shows a live net figure (amount minus discount) as
 * the user types, and looks up the party's payable balance when the party ID box loses focus. On
 * save it validates the inputs, builds a PaymentDto, passes it to the transaction engine and then
 * resets the form. Both services are resolved in the constructor; if resolution throws, the fields
 * stay null, and each handler that uses one checks for that first.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Transactions;

public partial class PaymentVoucherView : UserControl
{
    private readonly ITransactionEngine _transactionEngine;
    private readonly IReportEngine _reportEngine;

    public PaymentVoucherView()
    {
        InitializeComponent();
        try
        {
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            _reportEngine = App.Services.GetRequiredService<IReportEngine>();
        }
        catch (Exception) { }

        VoucherDatePicker.SelectedDate = DateTime.Today;
        VoucherNoTextBox.Text = "(Auto)";
    }

    private void Amount_TextChanged(object sender, TextChangedEventArgs e) => RecalculateNet();

    private void RecalculateNet()
    {
        // TextChanged can fire while InitializeComponent is still building the tree, when controls
        // named later in the XAML are still null.
        if (NetAmountText == null || AmountTextBox == null || DiscountTextBox == null) return;
        // A failed parse leaves zero, so blank or non-numeric input counts as 0: amount "1000"
        // with discount "abc" shows ₹ 1,000.00. Nothing clamps the result, so a discount larger
        // than the amount shows a negative net.
        decimal.TryParse(AmountTextBox.Text.Trim(), out decimal amount);
        decimal.TryParse(DiscountTextBox.Text.Trim(), out decimal discount);
        var net = amount - discount;
        NetAmountText.Text = $"₹ {net:N2}";
    }

    private async void PartyId_LostFocus(object sender, RoutedEventArgs e)
    {
        // A non-numeric, zero or negative ID clears the party name and hides the balance panel
        // instead of querying.
        if (!int.TryParse(PartyIdTextBox.Text.Trim(), out int partyId) || partyId <= 0)
        {
            PartyNameText.Text = "";
            OutstandingPanel.Visibility = Visibility.Collapsed;
            return;
        }

        try
        {
            // With no report engine, the name and panel are left exactly as they were.
            if (_reportEngine != null)
            {
                // The outstanding report is asked for a five-year window ending today.
                var filter = new ReportFilter
                {
                    PartyId = partyId,
                    FromDate = DateTime.Today.AddYears(-5),
                    ToDate = DateTime.Today
                };

                var data = await _reportEngine.GenerateOutstanding(filter);
                // The party name comes from the first entry, while the payable figure is the
                // report's overall total.
                if (data.Entries.Count > 0)
                {
                    PartyNameText.Text = data.Entries[0].PartyName;
                    OutstandingText.Text = $"Payable: ₹ {data.TotalOutstanding:N2}";
                    OutstandingPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    // With no entries, a placeholder name is shown and the panel still appears,
                    // stating there is no balance.
                    PartyNameText.Text = $"Party #{partyId}";
                    OutstandingText.Text = "No outstanding balance.";
                    OutstandingPanel.Visibility = Visibility.Visible;
                }
            }
        }
        catch (Exception)
        {
            // On a lookup error only the name is replaced; the panel keeps whatever visibility it
            // had.
            PartyNameText.Text = $"Party #{partyId}";
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_transactionEngine == null)
        {
            MessageBox.Show("Transaction engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Party ID must parse and be positive, and amount must be strictly positive. The discount
        // is not validated, and an unparseable discount is saved as 0.
        if (!int.TryParse(PartyIdTextBox.Text.Trim(), out int partyId) || partyId <= 0)
        {
            MessageBox.Show("Please enter a valid Party ID.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!decimal.TryParse(AmountTextBox.Text.Trim(), out decimal amount) || amount <= 0)
        {
            MessageBox.Show("Please enter a valid amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        decimal.TryParse(DiscountTextBox.Text.Trim(), out decimal discount);

        var mode = GetSelectedMode();

        try
        {
            // A cleared date picker falls back to today.
            var dto = new PaymentDto
            {
                VoucherDate = VoucherDatePicker.SelectedDate ?? DateTime.Today,
                PartyId = partyId,
                Amount = amount,
                DiscountReceived = discount,
                Narration = NarrationTextBox.Text.Trim(),
                Mode = mode
            };

            var voucher = await _transactionEngine.SavePayment(dto);

            MessageBox.Show(
                $"Payment saved successfully!\n\n" +
                $"Voucher No: {voucher.VoucherNo}",
                "Success", MessageBoxButton.OK, MessageBoxImage.Information);

            // The form is cleared only after a successful save; on an exception the entries stay
            // so the user can retry.
            ClearForm();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to save payment: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private PaymentMode GetSelectedMode()
    {
        var selectedItem = ModeComboBox.SelectedItem as ComboBoxItem;
        // Maps on the selected item's displayed text. No selection, or any text other than the
        // three listed, gives Cash.
        var modeStr = selectedItem?.Content?.ToString() ?? "Cash";
        return modeStr switch
        {
            "Cheque" => PaymentMode.Cheque,
            "NEFT" => PaymentMode.NEFT,
            "UPI" => PaymentMode.UPI,
            _ => PaymentMode.Cash
        };
    }

    private void ClearForm()
    {
        VoucherNoTextBox.Text = "(Auto)";
        VoucherDatePicker.SelectedDate = DateTime.Today;
        PartyIdTextBox.Text = "";
        PartyNameText.Text = "";
        AmountTextBox.Text = "";
        DiscountTextBox.Text = "0";
        NarrationTextBox.Text = "";
        ModeComboBox.SelectedIndex = 0;
        NetAmountText.Text = "";
        OutstandingPanel.Visibility = Visibility.Collapsed;
    }
}
