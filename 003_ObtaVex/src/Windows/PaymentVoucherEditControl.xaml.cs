/*
 * Runs the entry and view screen for a payment voucher: it collects party, date, amount, discount,
 * payment mode, narration and bill allocations, and passes them to the transaction engine to be
 * saved. The constructor wires services and the allocation grid, and UserControl_Loaded fills the
 * lookups and then either prepares a blank voucher or binds an existing one. Choosing a party or
 * series reloads that party's outstanding bills when the party balances bill-to-bill. A saved or
 * reloaded voucher becomes _existing, so print, preview, export and refresh can find its id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows;

public partial class PaymentVoucherEditControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Voucher on screen, or null for a new entry. Save puts the saved voucher here, refresh puts
    /// the reloaded one here, and ResetForNewEntry clears it.
    /// </summary>
    private PaymentVoucher? _existing;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    private readonly IAccountingEngine _accountingEngine;
    /// <summary>
    /// True means view-only: Save is hidden, SaveAsync returns at once, the save and close
    /// shortcuts are skipped, and BindExisting locks the fields. It is not readonly because
    /// Refresh_Click sets it and ResetForNewEntry clears it.
    /// </summary>
    private bool _isEditMode;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// Rows of BillAllocationsGrid. On save, only rows with a positive AllocatedAmount are sent.
    /// </summary>
    private readonly ObservableCollection<BillAllocationLineItem> _billAllocations = new();
    /// <summary>
    /// Created in UserControl_Loaded, so it is null until then; later uses guard against that.
    /// </summary>
    private TransactionAccountPostingHost? _accountPostingHost;
    private readonly OutstandingBillService _outstandingBillService;
    /// <summary>
    /// Id of the last saved voucher, used as a fallback when _existing is null; zero means nothing
    /// has been saved.
    /// </summary>
    private int _lastSavedDocumentId;
    /// <summary>
    /// Set only while BindExisting assigns the party. PartyCombo_SelectionChanged then shows the
    /// outstanding balance but leaves the stored allocations alone instead of loading fresh bills.
    /// </summary>
    private bool _isBindingExisting;

    public PaymentVoucherEditControl(PaymentVoucher? existing, IDatabaseManager databaseManager,
        ITransactionEngine transactionEngine, bool isEditMode, Action? onSaveCallback, Action? onCloseCallback)
    {
        InitializeComponent();
        TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(BillAllocationsGrid, "PaymentVoucherBillAllocations");
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, DocumentType.Payment.ToString());
        _existing = existing;
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        // The accounting engine comes from the application's service container, not from the
        // constructor's parameters.
        _accountingEngine = App.Services.GetRequiredService<IAccountingEngine>();
        _isEditMode = isEditMode;
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
        _outstandingBillService = new OutstandingBillService(databaseManager);

        BillAllocationsGrid.ItemsSource = _billAllocations;
        AccountingVoucherEntrySupport.BindPaymentModes(ModeCombo, PaymentMode.Cash);
        if (_isEditMode)
        {
            EditToolbar.ShowSave = false;
        }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Both contexts live until this handler ends, and the year schema is brought up to date
        // before document series are read from it.
        using var year = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
        using var master = _databaseManager.GetMasterContext();
        AccountingVoucherEntrySupport.LoadDocumentSeries(SeriesCombo, year, DocumentType.Payment, PreviewVoucherNumber);
        AccountingVoucherEntrySupport.LoadParties(PartyCombo, master);
        AccountingVoucherEntrySupport.AttachPartyHelp(PartyCombo, master);
        _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
        _accountPostingHost.Mount(AccountPostingBorder);
        // For a new voucher: today's date, a number preview for the selected series and a
        // placeholder in the postings panel. The return skips binding.
        if (_existing == null)
        {
            VoucherDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewVoucherNumber();
            _accountPostingHost.ShowNewEntryPlaceholder();
            return;
        }

        BindExisting(_existing);
        // Not awaited, so the postings panel fills in after the form is already shown.
        _ = RefreshAccountPostingsAsync();
    }

    private void BindExisting(PaymentVoucher voucher)
    {
        VoucherNoText.Text = voucher.VoucherNo;
        VoucherDateText.Text = DateEntryService.ToDisplayString(voucher.VoucherDate);
        TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, voucher.DocumentSeriesId, isEditMode: true);
        // The flag is raised only around this assignment, because setting SelectedValue raises
        // PartyCombo_SelectionChanged synchronously.
        _isBindingExisting = true;
        PartyCombo.SelectedValue = voucher.PartyId;
        _isBindingExisting = false;
        // N2 adds group separators, for example 1500 becomes "1,500.00" in an en-US culture;
        // decimal.TryParse in RecalculateNet and SaveAsync accepts that form.
        AmountText.Text = voucher.Amount.ToString("N2");
        DiscountText.Text = voucher.DiscountReceived.ToString("N2");
        AccountingVoucherEntrySupport.BindPaymentModes(ModeCombo, voucher.Mode);
        NarrationText.Text = voucher.Narration ?? string.Empty;
        RecalculateNet();

        // Stored allocations carry only number, date and allocated amount, so the bill, pending
        // and cumulative columns stay at their defaults.
        _billAllocations.Clear();
        foreach (var allocation in voucher.BillAllocations)
            _billAllocations.Add(new BillAllocationLineItem
            {
                BillNumber = allocation.BillNumber,
                BillDate = allocation.BillDate,
                AllocatedAmount = allocation.AllocatedAmount
            });

        // Locking happens only in view-only mode. Combos are disabled, and text boxes are made
        // read-only so their text can still be selected.
        if (_isEditMode)
            SetReadOnly(true);
    }

    private void SetReadOnly(bool readOnly)
    {
        SeriesCombo.IsEnabled = !readOnly;
        PartyCombo.IsEnabled = !readOnly;
        AmountText.IsReadOnly = readOnly;
        DiscountText.IsReadOnly = readOnly;
        ModeCombo.IsEnabled = !readOnly;
        NarrationText.IsReadOnly = readOnly;
        BillAllocationsGrid.IsReadOnly = readOnly;
        VoucherDateText.IsReadOnly = readOnly;
    }

    private async Task RefreshAccountPostingsAsync()
    {
        // Does nothing before Loaded has created the host, or for an unsaved voucher.
        if (_accountPostingHost != null && _existing != null)
            await _accountPostingHost.RefreshAsync(DocumentType.Payment, _existing.Id);
    }

    private void PreviewVoucherNumber()
    {
        AccountingVoucherEntrySupport.PreviewVoucherNumber(
            VoucherNoText,
            _databaseManager,
            DocumentType.Payment,
            SeriesCombo.SelectedValue as int?);
    }

    private void SeriesCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only a new voucher gets a fresh number preview; a saved voucher keeps its own number.
        if (_existing == null)
            PreviewVoucherNumber();

        TransactionEntryUiHelper.ApplySeriesEffectHint(StatusTextBlock, SeriesCombo, string.Empty);

        // Bills are reloaded because the bill scope used in LoadOutstandingBillsAsync depends on
        // the selected series.
        if (PartyCombo.SelectedValue is int pid && pid > 0)
            _ = ReloadBillsIfBillToBillAsync(pid);
    }

    private async Task ReloadBillsIfBillToBillAsync(int partyId)
    {
        using var master = _databaseManager.GetMasterContext();
        var party = await master.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partyId);
        // A party that is missing or not bill-to-bill gets an empty allocation list.
        if (party?.BalanceType != BalanceType.BillToBill)
        {
            _billAllocations.Clear();
            return;
        }

        await LoadOutstandingBillsAsync(partyId);
    }

    private async void PartyCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            return;

        // Captured before the await. The handler runs synchronously only up to that await, and
        // BindExisting has reset the flag to false by the time the await resumes.
        var bindingExisting = _isBindingExisting;
        OutstandingText.Text = $"₹ {await AccountingVoucherEntrySupport.LoadPartyOutstandingAsync(_accountingEngine, partyId):N2}";
        if (bindingExisting)
            return;

        using var master = _databaseManager.GetMasterContext();
        // Same bill-to-bill rule as ReloadBillsIfBillToBillAsync: load the bills if it matches,
        // otherwise clear the list.
        var party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
        if (party?.BalanceType == BalanceType.BillToBill)
        {
            await LoadOutstandingBillsAsync(partyId);
            return;
        }

        _billAllocations.Clear();
    }

    private async Task LoadOutstandingBillsAsync(int partyId)
    {
        // Cleared before the await so bills from the previous party disappear while the new ones
        // load.
        _billAllocations.Clear();
        // Series captured before the await so the guard below can spot a series change.
        var seriesId = SeriesCombo.SelectedValue as int?;
        var billScope = TransactionEntryUiHelper.ResolveStockOnlyBillScope(_databaseManager, seriesId);

        var bills = await _outstandingBillService.GetPayableBillsAsync(partyId, stockOnlyScope: billScope);
        // A party or series change during the await starts its own load, so a load whose party or
        // series is no longer selected adds nothing, and the current one replaces the list.
        if (!Equals(PartyCombo.SelectedValue, partyId) || SeriesCombo.SelectedValue as int? != seriesId)
            return;
        // Cleared again because another load may have added rows while this one was waiting.
        _billAllocations.Clear();
        decimal cumulative = 0;
        // Only bills still pending are shown, oldest first, with ties ordered by bill number.
        // Cumulative is a running total: pending amounts of 100, 250 and 50 give 100, 350 and 400.
        foreach (var bill in bills
                     .Where(b => b.PendingAmount > 0)
                     .OrderBy(b => b.BillDate)
                     .ThenBy(b => b.BillNo))
        {
            cumulative += bill.PendingAmount;
            _billAllocations.Add(new BillAllocationLineItem
            {
                BillNumber = bill.BillNo,
                BillDate = bill.BillDate,
                BillAmount = bill.BillAmount,
                ReceivedAmount = bill.ReceivedAmount,
                PendingAmount = bill.PendingAmount,
                Days = bill.Days,
                Age = bill.Age,
                CumulativeAmount = cumulative
            });
        }
    }

    private void Amount_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RecalculateNet();
    }

    private void RecalculateNet()
    {
        // This can run from TextChanged before every named control is connected during XAML
        // loading, so null controls are skipped.
        if (NetAmountText == null || AmountText == null || DiscountText == null) return;

        // A failed parse leaves 0. Amount "1000" with discount "abc" shows ₹ 1,000.00, and amount
        // 100 with discount 150 shows ₹ -50.00.
        decimal.TryParse(AmountText.Text.Trim(), out var amount);
        decimal.TryParse(DiscountText.Text.Trim(), out var disc);
        NetAmountText.Text = $"₹ {amount - disc:N2}";
    }

private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In view-only mode the save and close shortcuts are not handled, but print and preview
        // always are.
        if (!_isEditMode)
        {
            AccountingVoucherEntrySupport.HandleCommonShortcuts(e,
                () => _ = SaveAsync(),
                CloseEntry);
        }

        TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
            e,
            () => Print_Click(sender, new RoutedEventArgs()),
            () => Preview_Click(sender, new RoutedEventArgs()));
    }

    private void Save_Click(object sender, RoutedEventArgs e) => _ = SaveAsync();

    private async Task SaveAsync()
    {
        if (_isEditMode) return;
        // Validation order is party first, then date and a strictly positive amount; each failure
        // shows a warning and returns.
        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
        {
            MessageBox.Show("Please select a party (F1).", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!AccountingVoucherEntrySupport.TryParseDate(VoucherDateText, out var date) ||
            !decimal.TryParse(AmountText.Text.Trim(), out var amount) || amount <= 0)
        {
            MessageBox.Show("Enter valid date and amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An unparsable discount becomes 0, and its sign is not checked.
        decimal.TryParse(DiscountText.Text.Trim(), out var discount);

        try
        {
            // The series may be null. Allocations with a zero or negative amount are left out.
            var voucher = await _transactionEngine.SavePayment(new PaymentDto
            {
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                VoucherDate = date,
                PartyId = partyId,
                Amount = amount,
                DiscountReceived = discount,
                Narration = NarrationText.Text.Trim(),
                Mode = AccountingVoucherEntrySupport.ParsePaymentMode(ModeCombo),
                BillAllocations = _billAllocations.Where(b => b.AllocatedAmount > 0)
                    .Select(b => new BillAllocationDto
                    {
                        BillNumber = b.BillNumber,
                        BillDate = b.BillDate,
                        AllocatedAmount = b.AllocatedAmount
                    }).ToList()
            });
            // Keeping the saved id and voucher lets print, preview, export and refresh target the
            // document that was just saved.
            _lastSavedDocumentId = voucher.Id;
            _existing = voucher;
            // The post-save helper receives callbacks for refreshing the list, closing the screen
            // and resetting for a new entry, plus the print-after-save choice.
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
            {
                ScreenKey = DocumentType.Payment.ToString(),
                DocumentId = voucher.Id,
                SuccessMessage = $"Payment saved successfully.\n\nVoucher No: {voucher.VoucherNo}",
                OnListRefresh = _onSaveCallback,
                OnClose = CloseEntry,
                OnResetForNew = ResetForNewEntry,
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save payment:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResetForNewEntry()
    {
        // Puts the control back into new-entry mode. Clearing the party raises
        // PartyCombo_SelectionChanged, which returns early because the value is not an int.
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, DocumentType.Payment.ToString());
        _isEditMode = false;
        _existing = null;
        _lastSavedDocumentId = 0;
        EditToolbar.ShowSave = true;
        PartyCombo.SelectedValue = null;
        AmountText.Text = string.Empty;
        // Discount restarts at "0" while amount restarts empty, so RecalculateNet shows ₹ 0.00.
        DiscountText.Text = "0";
        NarrationText.Text = string.Empty;
        OutstandingText.Text = string.Empty;
        _billAllocations.Clear();
        VoucherDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
        PreviewVoucherNumber();
        RecalculateNet();
        _accountPostingHost?.ShowNewEntryPlaceholder();
        PartyCombo.Focus();
    }

    /// <summary>
    /// Uses the bound voucher's id, else the last saved id, which is 0 when nothing has been saved.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
        => TransactionEntryPostSaveHelper.TryPrintDocument(DocumentType.Payment.ToString(), _existing?.Id ?? _lastSavedDocumentId);

    private void Preview_Click(object sender, RoutedEventArgs e)
        => TransactionEntryPostSaveHelper.TryPreviewDocument(DocumentType.Payment.ToString(), _existing?.Id ?? _lastSavedDocumentId, context: this);

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var id = _existing?.Id ?? _lastSavedDocumentId;
        // Export requires a positive id, meaning a voucher that has been saved or loaded.
        if (id <= 0)
        {
            MasterEditToolbarHelper.ShowVoucherExportNotAvailable("Payment Voucher");
            return;
        }

        try
        {
            var result = App.Services.GetRequiredService<TransactionBillExportService>().ExportWithDialog(DocumentType.Payment.ToString(), id);
            // A cancelled export, matched by its message without regard to case, shows no warning.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        var id = _existing?.Id ?? _lastSavedDocumentId;
        if (id <= 0)
        {
            MasterEditToolbarHelper.ShowNothingToRefresh("payment voucher");
            return;
        }

        try
        {
            using var dbRead = _databaseManager.GetActiveYearContext();
            // Reads the voucher and its allocations without tracking, then shows it view-only
            // through BindExisting.
            var reloaded = dbRead.PaymentVouchers.Include(v => v.BillAllocations).AsNoTracking()
                .FirstOrDefault(v => v.Id == id);
            if (reloaded == null)
            {
                MessageBox.Show("Payment voucher not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _existing = reloaded;
            _isEditMode = true;
            BindExisting(reloaded);
            _ = RefreshAccountPostingsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseEntry();

    /// <summary>
    /// Closes through the host's navigation helper, which receives the close callback.
    /// </summary>
    private void CloseEntry() => MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);
}
