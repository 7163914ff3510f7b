/*
 * Provides the entry and view screen for a receipt voucher, where an amount is recorded from a
 * party less any discount allowed, optionally split across that party's outstanding bills. On load
 * it fills the series, party and payment-mode pickers. It then either starts a blank entry or
 * binds a stored voucher, in which case edit mode makes every field read-only. Picking a party, or
 * a series while a party is chosen, reloads the party's outstanding balance and its bill-to-bill
 * pending bills into the shared allocation collection behind the grid. Saving sends the form as a
 * ReceiptDto to the transaction engine and hands the saved document's id to the print, preview,
 * export and refresh actions.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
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

public partial class ReceiptVoucherEditControl : UserControl
{
    /// <summary>
    /// The voucher being shown; null on a new entry, and replaced by the saved voucher after a save
    /// or by a fresh copy on refresh.
    /// </summary>
    private ReceiptVoucher? _existing;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    private readonly IAccountingEngine _accountingEngine;
    /// <summary>
    /// When true the voucher is view-only: saving returns early, the Save button is hidden and the
    /// common save and close shortcuts are skipped.
    /// </summary>
    private bool _isEditMode;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// The grid's item source; the grid shows whatever this instance holds, so the loaders clear
    /// and refill it rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<BillAllocationLineItem> _billAllocations = new();
    private TransactionAccountPostingHost? _accountPostingHost;
    private readonly OutstandingBillService _outstandingBillService;
    /// <summary>
    /// Id of the last saved document; print, preview, export and refresh fall back to it when
    /// _existing is null, and 0 means nothing has been saved.
    /// </summary>
    private int _lastSavedDocumentId;
    /// <summary>
    /// Set only while BindExisting assigns the party, so the party handler skips its bill reload
    /// and the stored allocations stay in the grid.
    /// </summary>
    private bool _isBindingExisting;

    public ReceiptVoucherEditControl(
        ReceiptVoucher? existing,
        IDatabaseManager databaseManager,
        ITransactionEngine transactionEngine,
        bool isEditMode,
        Action? onSaveCallback,
        Action? onCloseCallback)
    {
        InitializeComponent();
        TransactionEntryUiHelper.ConfigureSimpleEntryGridPersistence(
            BillAllocationsGrid, "ReceiptVoucherBillAllocations");
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "Receipt");

        _existing = existing;
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        // The accounting engine is resolved from the application's service provider rather than
        // passed in; it is used only for the party outstanding figure.
        _accountingEngine = App.Services.GetRequiredService<IAccountingEngine>();
        _isEditMode = isEditMode;
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;
        _outstandingBillService = new OutstandingBillService(databaseManager);

        BillAllocationsGrid.ItemsSource = _billAllocations;

        AccountingVoucherEntrySupport.BindPaymentModes(ModeCombo);

        if (_isEditMode)
        {
            // A stored voucher is view-only here, so the save action is hidden from the toolbar.
            EditToolbar.ShowSave = false;
        }
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        using var context = _databaseManager.GetActiveYearContext();
        // Runs before any series or voucher query so the active-year database has the expected
        // schema.
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
        using var master = _databaseManager.GetMasterContext();
        AccountingVoucherEntrySupport.LoadDocumentSeries(
            SeriesCombo, context, DocumentType.Receipt, PreviewVoucherNumber);
        AccountingVoucherEntrySupport.LoadParties(PartyCombo, master);
        AccountingVoucherEntrySupport.AttachPartyHelp(PartyCombo, master);
        _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
        _accountPostingHost.Mount(AccountPostingBorder);

        if (_existing is null)
        {
            VoucherDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            // The previewed number depends on the selected series, so it runs after
            // LoadDocumentSeries has filled SeriesCombo.
            PreviewVoucherNumber();
            _accountPostingHost.ShowNewEntryPlaceholder();
            PartyCombo.Focus();
            return;
        }

        BindExisting(_existing);
        // Fire-and-forget: the posting panel fills in after the form is already bound.
        _ = RefreshAccountPostingsAsync();
    }

    private void BindExisting(ReceiptVoucher voucher)
    {
        VoucherNoText.Text = voucher.VoucherNo;
        VoucherDateText.Text = DateEntryService.ToDisplayString(voucher.VoucherDate);
        TransactionEntryUiHelper.ApplySeriesSelection(
            SeriesCombo, voucher.DocumentSeriesId, isEditMode: true);
        // The SelectedValue setter raises PartyCombo_SelectionChanged synchronously, and that
        // handler reads this flag before its first await, so the flag only needs to last across
        // this one assignment.
        _isBindingExisting = true;
        PartyCombo.SelectedValue = voucher.PartyId;
        _isBindingExisting = false;
        AmountText.Text = voucher.Amount.ToString("N2");
        DiscountText.Text = voucher.DiscountAllowed.ToString("N2");
        AccountingVoucherEntrySupport.BindPaymentModes(ModeCombo, voucher.Mode);
        NarrationText.Text = voucher.Narration ?? string.Empty;
        RecalculateNet();

        // Stored allocations hold only bill number, date and allocated amount; the pending,
        // received and ageing columns are filled only when bills are loaded for a new entry.
        _billAllocations.Clear();
        foreach (var alloc in voucher.BillAllocations)
        {
            _billAllocations.Add(new BillAllocationLineItem
            {
                BillNumber = alloc.BillNumber,
                BillDate = alloc.BillDate,
                AllocatedAmount = alloc.AllocatedAmount
            });
        }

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
        if (_accountPostingHost is null || _existing is null)
            return;

        // The panel is keyed by document type and id, so it is only loaded once a voucher exists.
        await _accountPostingHost.RefreshAsync(DocumentType.Receipt, _existing.Id);
    }

    private void PreviewVoucherNumber()
    {
        AccountingVoucherEntrySupport.PreviewVoucherNumber(
            VoucherNoText,
            _databaseManager,
            DocumentType.Receipt,
            SeriesCombo.SelectedValue as int?);
    }

    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A stored voucher keeps its own number; only a new entry previews the next number for the
        // chosen series.
        if (_existing is null)
            PreviewVoucherNumber();

        TransactionEntryUiHelper.ApplySeriesEffectHint(StatusTextBlock, SeriesCombo, string.Empty);

        // The bill scope depends on the series, so a series change reloads the bills for the party
        // that is already chosen.
        if (PartyCombo.SelectedValue is int partyId && partyId > 0)
            _ = ReloadBillsIfBillToBillAsync(partyId);
    }

    private async Task ReloadBillsIfBillToBillAsync(int partyId)
    {
        using var master = _databaseManager.GetMasterContext();
        var party = await master.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partyId);
        // Only parties with the BillToBill balance type allocate against bills; any other party,
        // or a missing one, leaves the grid empty.
        if (party is null || party.BalanceType != BalanceType.BillToBill)
        {
            _billAllocations.Clear();
            return;
        }

        await LoadOutstandingBillsAsync(partyId);
    }

    /// <summary>
    /// Async void event handler: the try/catch keeps a failed load inside the handler and shows a
    /// message box.
    /// </summary>
    private async void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            {
                OutstandingText.Text = string.Empty;
                _billAllocations.Clear();
                return;
            }

            // Copied before the first await, while BindExisting still has the flag set; reading it
            // after the await would find it already cleared.
            var bindingExisting = _isBindingExisting;
            var outstanding = await AccountingVoucherEntrySupport.LoadPartyOutstandingAsync(_accountingEngine, partyId);
            OutstandingText.Text = $"₹ {outstanding:N2}";
            // When an existing voucher is bound, only the outstanding figure is refreshed, so the
            // stored allocations are not overwritten by pending bills.
            if (bindingExisting)
                return;

            using var master = _databaseManager.GetMasterContext();
            var party = await master.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partyId);
            if (party is null || party.BalanceType != BalanceType.BillToBill)
            {
                _billAllocations.Clear();
                return;
            }

            await LoadOutstandingBillsAsync(partyId);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to load party outstanding:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadOutstandingBillsAsync(int partyId)
    {
        // Clearing first empties the grid at once while the query is still running.
        _billAllocations.Clear();
        var seriesId = SeriesCombo.SelectedValue as int?;
        var stockScope = TransactionEntryUiHelper.ResolveStockOnlyBillScope(_databaseManager, seriesId);
        var bills = await _outstandingBillService.GetReceivableBillsAsync(partyId, stockOnlyScope: stockScope);
        // A party or series change during the await starts its own load, so a load whose party or
        // series is no longer selected adds nothing, and the current one replaces the list.
        if (!Equals(PartyCombo.SelectedValue, partyId) || SeriesCombo.SelectedValue as int? != seriesId)
            return;
        // Cleared again because another load may have added rows between the first clear and this
        // point.
        _billAllocations.Clear();
        decimal cumulative = 0;

        // Bills with nothing pending are skipped, and the rest run oldest first, with bill number
        // breaking ties on the same date.
        foreach (var bill in bills
                     .Where(b => b.PendingAmount > 0)
                     .OrderBy(b => b.BillDate)
                     .ThenBy(b => b.BillNo))
        {
            // Running total of pending amounts: bills pending 1,000 and then 500 show cumulative
            // 1,000 and 1,500.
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

    private void Amount_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateNet();
    }

    private void RecalculateNet()
    {
        // TextChanged can be raised while the XAML is still loading, before every named element is
        // assigned, so the method skips until all three exist.
        if (NetAmountText is null || AmountText is null || DiscountText is null)
            return;

        // A failed parse leaves 0, so amount "abc" with discount "50" shows a net of -50.00; the
        // net is only shown here, while SaveAsync checks the values itself.
        decimal.TryParse(AmountText.Text.Trim(), out var amount);
        decimal.TryParse(DiscountText.Text.Trim(), out var discount);
        NetAmountText.Text = $"₹ {amount - discount:N2}";
    }

    private void DateField_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // The parsed date is discarded here; the check only stops the user leaving the field with
        // a bad date, and SaveAsync parses it again.
        if (!AccountingVoucherEntrySupport.TryParseDate(VoucherDateText, out _))
        {
            MessageBox.Show("Enter a valid voucher date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            VoucherDateText.Focus();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Save and close shortcuts apply only to a new entry, but print and preview below work in
        // both modes.
        if (!_isEditMode)
        {
            AccountingVoucherEntrySupport.HandleCommonShortcuts(
                e,
                () => _ = SaveAsync(),
                CloseEntry);
        }

        TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
            e,
            () => Print_Click(sender, new RoutedEventArgs()),
            () => Preview_Click(sender, new RoutedEventArgs()));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _ = SaveAsync();
    }

    private async Task SaveAsync()
    {
        // Guards the keyboard path too, since the shortcut route reaches this method without the
        // hidden button.
        if (_isEditMode)
            return;

        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
        {
            MessageBox.Show("Please select a party (F1).", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!AccountingVoucherEntrySupport.TryParseDate(VoucherDateText, out var voucherDate))
        {
            MessageBox.Show("Enter a valid voucher date.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Zero or negative amounts are refused, but the discount below is not checked; an
        // unparsable discount is saved as 0.
        if (!decimal.TryParse(AmountText.Text.Trim(), out var amount) || amount <= 0)
        {
            MessageBox.Show("Enter a valid amount.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The discount is not compared with the amount, so a discount larger than the amount still
        // saves.
        decimal.TryParse(DiscountText.Text.Trim(), out var discount);

        try
        {
            var dto = new ReceiptDto
            {
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                VoucherDate = voucherDate,
                PartyId = partyId,
                Amount = amount,
                DiscountAllowed = discount,
                Narration = NarrationText.Text.Trim(),
                Mode = AccountingVoucherEntrySupport.ParsePaymentMode(ModeCombo),
                BillAllocations = _billAllocations
                    .Where(b => b.AllocatedAmount > 0)
                    .Select(b => new BillAllocationDto
                    {
                        BillNumber = b.BillNumber,
                        BillDate = b.BillDate,
                        AllocatedAmount = b.AllocatedAmount
                    })
                    .ToList()
            };

            var saved = await _transactionEngine.SaveReceipt(dto);
            _lastSavedDocumentId = saved.Id;
            // Storing the saved voucher lets print, preview, export and refresh find the document
            // if the form stays open.
            _existing = saved;
            // The helper handles the success message and any requested print or Telegram send, and
            // is given the list-refresh, close and reset callbacks.
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
            {
                ScreenKey = "Receipt",
                DocumentId = saved.Id,
                SuccessMessage = $"Receipt saved successfully.\n\nVoucher No: {saved.VoucherNo}",
                PrintRequested = PrintAfterSaveCheck?.IsChecked ?? false,
                TelegramRequested = TelegramAfterSaveCheck?.IsChecked ?? false,
                OnListRefresh = _onSaveCallback,
                OnClose = CloseEntry,
                OnResetForNew = ResetForNewEntry
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save receipt:\n{ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResetForNewEntry()
    {
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "Receipt");
        if (TelegramAfterSaveCheck is not null) TelegramAfterSaveCheck.IsChecked = false;
        _isEditMode = false;
        _existing = null;
        _lastSavedDocumentId = 0;
        EditToolbar.ShowSave = true;
        // Clearing the party runs the party handler's empty branch, which also blanks the
        // outstanding text and the allocations.
        PartyCombo.SelectedValue = null;
        AmountText.Text = string.Empty;
        // Discount restarts at 0 while Amount is left blank, so the net shows only the amount once
        // it is typed.
        DiscountText.Text = "0";
        NarrationText.Text = string.Empty;
        OutstandingText.Text = string.Empty;
        _billAllocations.Clear();
        VoucherDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
        PreviewVoucherNumber();
        RecalculateNet();
        // The host may be null if the control has not loaded yet.
        _accountPostingHost?.ShowNewEntryPlaceholder();
        PartyCombo.Focus();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the last saved id, which is 0 when the form has never been saved.
        TransactionEntryPostSaveHelper.TryPrintDocument("Receipt", _existing?.Id ?? _lastSavedDocumentId);
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        TransactionEntryPostSaveHelper.TryPreviewDocument(
            "Receipt",
            _existing?.Id ?? _lastSavedDocumentId,
            context: this);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var documentId = _existing?.Id ?? _lastSavedDocumentId;
        // An id of 0 or less means nothing saved yet, so there is nothing to export.
        if (documentId <= 0)
        {
            MasterEditToolbarHelper.ShowVoucherExportNotAvailable("Receipt Voucher");
            return;
        }

        try
        {
            var export = App.Services.GetRequiredService<TransactionBillExportService>().ExportWithDialog("Receipt", documentId);
            // A cancelled dialog is recognised by its error text and ends silently; any other
            // failure is reported.
            if (!export.Success && !string.Equals(export.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(export.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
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
            MasterEditToolbarHelper.ShowNothingToRefresh("receipt voucher");
            return;
        }

        try
        {
            using var context = _databaseManager.GetActiveYearContext();
            // Reloaded without change tracking and with its bill allocations, which BindExisting
            // needs to rebuild the grid.
            var fresh = context.ReceiptVouchers
                .Include(v => v.BillAllocations)
                .AsNoTracking()
                .FirstOrDefault(v => v.Id == id);
            if (fresh is null)
            {
                MessageBox.Show(
                    "Receipt voucher not found.",
                    "Refresh",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _existing = fresh;
            // A refreshed voucher is shown as a stored one, so BindExisting also makes the fields
            // read-only.
            _isEditMode = true;
            BindExisting(fresh);
            _ = RefreshAccountPostingsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Refresh failed:\n{ex.Message}", "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseEntry();
    }

    private void CloseEntry()
    {
        // Closing is left to the MDI helper, which gets the caller's close callback.
        MdiNavigationHelper.CloseHostedContent(this, _onCloseCallback);
    }

}
